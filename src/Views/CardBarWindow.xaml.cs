/*
 * Hosts a floating bar whose size follows the view model's preferred size, scaled down to fit the
 * current monitor's work area, and whose position is set in physical pixels through user32 calls.
 * Once the handle exists, a message hook stops clicks from activating the window, blocks system
 * size, minimize and maximize commands, and refits when displays, settings or DPI change. ShowBar
 * places the bar on the monitor of a saved point or of an anchor window, then Fit sizes and clamps
 * it. Later refits go through ScheduleFit, so size changes and drag ends merge into one deferred
 * pass. Dragging captures the mouse and moves the window by the cursor's offset from its starting
 * corner, then refits to pull the bar back inside the work area.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using DorreRio.App.Infrastructure;
using DorreRio.App.ViewModels;

namespace DorreRio.App.Views;

public partial class CardBarWindow : Window
{
    /// <summary>
    /// Also the DataContext; its PreferredWidth and PreferredHeight are what Fit scales.
    /// </summary>
    public CardBarViewModel ViewModel { get; }
    /// <summary>
    /// Raised by the refresh button; the window does no refreshing of its own.
    /// </summary>
    public event EventHandler? RefreshRequested;

    /// <summary>
    /// Set when the handle is created; members that need the handle return early while it is null.
    /// </summary>
    private HwndSource? source;
    private bool dragging;
    /// <summary>
    /// Fit's own resize raises SizeChanged, and ScheduleFit ignores that while this is set, which
    /// prevents a refit loop.
    /// </summary>
    private bool fitting;
    /// <summary>
    /// Keeps at most one fit queued on the dispatcher.
    /// </summary>
    private bool scheduled;
    private bool closed;
    /// <summary>
    /// Screen cursor and window top-left at drag start, both in physical pixels.
    /// </summary>
    private PixelPoint dragCursor;
    private PixelPoint dragOrigin;

    public CardBarWindow(CardBarViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        // Sets the tool-window and no-activate extended bits and clears the app-window bit before
        // the window is first shown.
        SourceInitialized += (_, _) =>
        {
            source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source!.AddHook(WindowMessage);
            var style = Native.GetWindowLongPtr(source.Handle, Native.GwlExStyle).ToInt64();
            Native.SetWindowLongPtr(source.Handle, Native.GwlExStyle, new(
                (style | Native.ToolWindow | Native.ExNoActivate) & ~Native.AppWindow));
        };
        SizeChanged += (_, _) => ScheduleFit();
        Loaded += (_, _) => UpdateActionVisibility();
        Closed += (_, _) =>
        {
            closed = true;
            dragging = false;
            source?.RemoveHook(WindowMessage);
        };
    }

    /// <summary>
    /// Top-left corner in physical pixels, in the form ShowBar accepts; null before the handle
    /// exists or if the rect can't be read.
    /// </summary>
    public PixelPoint? ReadPosition()
    {
        if (source is null || !Native.GetWindowRect(source.Handle, out var bounds)) return null;
        return new(bounds.Left, bounds.Top);
    }

    public void ShowBar(nint anchor, PixelPoint? position)
    {
        // Creating the handle here raises SourceInitialized, so source is set before the lines
        // below use it.
        new WindowInteropHelper(this).EnsureHandle();
        var monitor = position is { } saved
            ? Native.MonitorFromPoint(saved, Native.MonitorDefaultToNearest)
            : Native.MonitorFromWindow(anchor, Native.MonitorDefaultToNearest);
        // If monitor info can't be read, the bar is shown wherever it already is and only the
        // later Fit(false) runs.
        if (TryWorkArea(monitor, out var work))
        {
            Native.SetWindowPos(source!.Handle, 0,
                position?.X ?? work.Left, position?.Y ?? work.Top, 0, 0,
                Native.NoSize | Native.NoZOrder | Native.NoActivate);
            // Only a bar with no saved position is centred near the bottom; a saved one keeps its
            // point and is just clamped.
            Fit(position is null);
        }
        Show();
        // Refits after Show so the clamp uses the shown size.
        Fit(false);
        UpdateActionVisibility();
    }

    private void MousePresenceChanged(object sender, MouseEventArgs e) => UpdateActionVisibility();

    private void UpdateActionVisibility()
    {
        if (closed) return;
        // Requires both the mouse-over flag and a position inside the render bounds.
        var visible = IsVisible &&
                      BarSurface.IsMouseOver &&
                      new Rect(BarSurface.RenderSize).Contains(Mouse.GetPosition(BarSurface));
        BarActions.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        BarActions.IsHitTestVisible = visible;
    }

    public void ScheduleFit()
    {
        if (scheduled || fitting || closed || source is null) return;
        scheduled = true;
        // Loaded priority runs the fit after pending layout; a fit that comes due mid-drag is
        // dropped, and FinishDrag queues another.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            scheduled = false;
            if (!closed && !dragging) Fit(false);
        });
    }

    private void Fit(bool initial)
    {
        if (fitting || closed || source is null) return;
        if (!TryWorkArea(Native.MonitorFromWindow(source.Handle, Native.MonitorDefaultToNearest), out var work))
            return;
        fitting = true;
        try
        {
            // Window units are scaled by this factor to get pixels. E.g. at 144 dpi on a 1920×1040
            // work area with preferred 1600×100: dpi 1.5, max 1280×693.3, scale 0.8, size 1280×80
            // units, 1920×120 pixels, initial x 0, y 1040−120−36 = 884.
            var dpi = Math.Max(96, Native.GetDpiForWindow(source.Handle)) / 96.0;
            var maxWidth = (work.Right - work.Left) / dpi;
            var maxHeight = (work.Bottom - work.Top) / dpi;
            var scale = Math.Min(1, Math.Min(maxWidth / ViewModel.PreferredWidth, maxHeight / ViewModel.PreferredHeight));
            Width = ViewModel.PreferredWidth * scale;
            Height = ViewModel.PreferredHeight * scale;
            var width = (int)Math.Ceiling(Width * dpi);
            var height = (int)Math.Ceiling(Height * dpi);
            // If the rect can't be read, the new Width and Height stay set but the window isn't
            // moved.
            if (!Native.GetWindowRect(source.Handle, out var current)) return;
            var x = initial ? work.Left + (work.Right - work.Left - width) / 2 : current.Left;
            var y = initial ? work.Bottom - height - (int)(24 * dpi) : current.Top;
            // Math.Max keeps the clamp bounds ordered, so a bar larger than the work area pins to
            // the left or top edge.
            x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
            y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));
            // -1 as the insert-after handle puts the bar topmost.
            Native.SetWindowPos(source.Handle, new(-1), x, y, width, height,
                Native.NoActivate);
            UpdateLayout();
            UpdateActionVisibility();
        }
        finally
        {
            fitting = false;
        }
    }

    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int WmMouseActivate = 33, SysCommand = 274;
        const int DisplayChange = 126, SettingChange = 26, DpiChanged = 736;
        // Answering no-activate keeps clicks from taking focus from other windows.
        if (message == WmMouseActivate)
        {
            handled = true;
            return Native.MouseActivateNoActivate;
        }
        if (message is DisplayChange or SettingChange or DpiChanged) ScheduleFit();
        // The low four bits of wParam are masked off before comparing with the command values.
        if (message == SysCommand &&
            (wParam.ToInt64() & 0xFFF0L) is Native.SysSize or Native.SysMinimize or Native.SysMaximize)
            handled = true;
        return 0;
    }

    private void BeginDrag(object sender, MouseButtonEventArgs e)
    {
        // Presses on the action buttons are left to the buttons.
        if (DesktopTree.IsWithin(e.OriginalSource as DependencyObject, BarActions)) return;
        if (source is null ||
            !Native.GetCursorPos(out dragCursor) ||
            !Native.GetWindowRect(source.Handle, out var bounds))
            return;
        dragOrigin = new(bounds.Left, bounds.Top);
        // Dragging starts only if capture succeeds.
        dragging = BarSurface.CaptureMouse();
        e.Handled = true;
    }

    private void ContinueDrag(object sender, MouseEventArgs e)
    {
        if (!dragging || source is null)
        {
            UpdateActionVisibility();
            return;
        }
        // The button came up without a MouseUp reaching the surface, so the drag ends here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            FinishDrag();
            return;
        }
        // Screen cursor is used because the window moves under the mouse. E.g. corner (100,900),
        // cursor from (500,950) to (540,930) gives (140,880).
        if (Native.GetCursorPos(out var cursor))
            Native.SetWindowPos(source.Handle, 0,
                dragOrigin.X + cursor.X - dragCursor.X,
                dragOrigin.Y + cursor.Y - dragCursor.Y,
                0, 0, Native.NoSize | Native.NoZOrder | Native.NoActivate);
        UpdateActionVisibility();
        e.Handled = true;
    }

    private void EndDrag(object sender, MouseButtonEventArgs e)
    {
        if (!dragging) return;
        FinishDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Capture taken away by the system ends the drag without releasing again; FinishDrag's own
    /// release also lands here but finds dragging already false.
    /// </summary>
    private void DragCaptureLost(object? sender, MouseEventArgs e)
    {
        if (!dragging) return;
        dragging = false;
        UpdateActionVisibility();
        ScheduleFit();
    }

    private void FinishDrag()
    {
        dragging = false;
        BarSurface.ReleaseMouseCapture();
        UpdateActionVisibility();
        ScheduleFit();
    }

    private void CloseBar(object sender, RoutedEventArgs e) => Close();

    private void RefreshBar(object sender, RoutedEventArgs e)
        => RefreshRequested?.Invoke(this, EventArgs.Empty);

    private static bool TryWorkArea(nint monitor, out Native.Rect work)
    {
        // Size must be set before the call; on failure work still receives whatever the struct
        // holds.
        var info = new Native.MonitorInfo { Size = Marshal.SizeOf<Native.MonitorInfo>() };
        var ok = Native.GetMonitorInfo(monitor, ref info);
        work = info.Work;
        return ok;
    }

    /// <summary>
    /// Two ints in order, so it marshals directly as a point for GetCursorPos and MonitorFromPoint.
    /// </summary>
    public readonly record struct PixelPoint(int X, int Y);

    private static class Native
    {
        public const int GwlExStyle = -20;
        public const int NoSize = 0x0001, NoZOrder = 0x0004, NoActivate = 0x0010;
        public const long ToolWindow = 0x00000080, ExNoActivate = 0x08000000, AppWindow = 0x00040000;
        public const uint MonitorDefaultToNearest = 2;
        public const nint MouseActivateNoActivate = 3;
        public const long SysSize = 0xF000, SysMinimize = 0xF020, SysMaximize = 0xF030;

        /// <summary>
        /// Field order matches the user32 layouts these calls read and write.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct MonitorInfo
        {
            public int Size;
            public Rect Monitor;
            public Rect Work;
            public uint Flags;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        public static extern nint GetWindowLongPtr(nint hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        public static extern nint MonitorFromWindow(nint hwnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
        public static extern nint MonitorFromPoint(PixelPoint point, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
        public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        public static extern uint GetDpiForWindow(nint hwnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        public static extern bool GetWindowRect(nint hwnd, out Rect rect);
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        public static extern bool GetCursorPos(out PixelPoint point);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    }
}
