/*
 * Shows a non-activating, topmost helper window above a toolbar and keeps it sized and placed
 * inside the work area of the monitor it sits on. ShowAbove works out a spot in physical pixels
 * from the toolbar and the current DPI, and ShowBar places the window there before and after
 * showing it. Fit scales the window down to the monitor's work area, clamps it inside, and pins it
 * topmost. Resizes, display or DPI messages and the end of a drag all go through ScheduleFit,
 * which runs at most one deferred Fit at a time. A Win32 hook suppresses activation, resizing,
 * minimising and maximising, and the drag handlers move the window by raw cursor deltas.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using DorreRio.App.ViewModels;

namespace DorreRio.App.Views;

public partial class AiAdviceWindow : Window
{
    /// <summary>
    /// Screen position in physical pixels; two ints laid out like a Win32 POINT, so it is passed
    /// straight to MonitorFromPoint and GetCursorPos.
    /// </summary>
    public readonly record struct PixelPoint(int X, int Y);
    HwndSource? source;
    /// <summary>
    /// fitting blocks re-entry, because Fit sets Width and Height, which raises SizeChanged and so
    /// ScheduleFit. scheduled merges repeated requests into one pending fit, and closed stops work
    /// that is already queued.
    /// </summary>
    bool dragging, fitting, scheduled, closed;
    /// <summary>
    /// Cursor position and window top-left at drag start, both in physical pixels.
    /// </summary>
    PixelPoint dragCursor, dragOrigin;
    public CardBarViewModel ViewModel { get; }
    public AiAdviceWindow(CardBarViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel; DataContext = viewModel;
        SourceInitialized += (_, _) => {
            source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WindowMessage);
            // Reads the extended style (GWL_EXSTYLE), adds WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW,
            // and removes WS_EX_APPWINDOW, so clicks do not take focus and the window stays off
            // the taskbar. This needs the handle, so it runs here before the first show.
            var styles = Native.GetWindowLongPtr(source.Handle, -20).ToInt64();
            Native.SetWindowLongPtr(source.Handle, -20, new((styles | 0x08000080L) & ~0x00040000L));
        };
        SizeChanged += (_, _) => ScheduleFit();
        Closed += (_, _) => { closed = true; dragging = false; source?.RemoveHook(WindowMessage); };
    }
    public PixelPoint? ReadPosition()
        => source is not null && Native.GetWindowRect(source.Handle, out var area)
            ? new(area.Left, area.Top)
            : null;
    public void ShowAbove(CardBarWindow bar, PixelPoint? position)
    {
        var anchor = new WindowInteropHelper(bar).Handle;
        if (position is null && bar.ReadPosition() is { } anchorPoint)
        {
            // DPI below 96 is treated as 96, so scale is at least 1. At 144 DPI with
            // AiWindowHeight 120, the window goes (120+8)*1.5 = 192 pixels above the toolbar's top
            // edge.
            var scale = Math.Max(96u, Native.GetDpiForWindow(anchor)) / 96.0;
            position = new(anchorPoint.X, anchorPoint.Y - (int)Math.Ceiling((ViewModel.AiWindowHeight + 8) * scale));
        }
        ShowBar(anchor, position);
    }
    public void ShowBar(nint anchor, PixelPoint? position)
    {
        // Creating the handle raises SourceInitialized, which sets source before SetWindowPos
        // dereferences it below.
        new WindowInteropHelper(this).EnsureHandle();
        var monitor = position is { } point
            ? Native.MonitorFromPoint(point, 2)
            : Native.MonitorFromWindow(anchor, 2);
        if (TryWorkArea(monitor, out var work))
        {
            // With no position, the window starts at the work area's top-left, and Fit(true) then
            // centres it near the bottom. Flags 21 keep the size and z-order and do not activate.
            Native.SetWindowPos(source!.Handle, 0, position?.X ?? work.Left, position?.Y ?? work.Top, 0, 0, 21);
            Fit(position is null);
        }
        Show();
        // Refits once visible at the current spot, clamping it into the work area.
        Fit(false);
    }
    public void ScheduleFit()
    {
        if (scheduled || fitting || closed || source is null) return;
        scheduled = true;
        // Loaded priority lets pending layout finish first. A drag skips the fit, and FinishDrag
        // schedules it again.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => { scheduled = false; if (!closed && !dragging) Fit(); });
    }
    void Fit(bool initial = false)
    {
        if (fitting || closed || source is null ||
            !TryWorkArea(Native.MonitorFromWindow(source.Handle, 2), out var work))
            return;
        fitting = true;
        try
        {
            var scale = Math.Max(96u, Native.GetDpiForWindow(source.Handle)) / 96.0;
            // One factor, the smallest of 1 and the width and height ratios in DIPs, keeps the
            // aspect ratio. A 1280x720 px area at 1.5 is 853x480 DIPs, so a 1000x300 design gives
            // factor 0.853 and a size of 853x256.
            Width = ViewModel.AiWindowWidth * Math.Min(1, Math.Min(
                (work.Right - work.Left) / scale / ViewModel.AiWindowWidth,
                (work.Bottom - work.Top) / scale / ViewModel.AiWindowHeight));
            Height = ViewModel.AiWindowHeight * Math.Min(1, Math.Min(
                (work.Right - work.Left) / scale / ViewModel.AiWindowWidth,
                (work.Bottom - work.Top) / scale / ViewModel.AiWindowHeight));
            var width = (int)Math.Ceiling(Width * scale);
            var height = (int)Math.Ceiling(Height * scale);
            if (!Native.GetWindowRect(source.Handle, out var area)) return;
            var x = initial ? work.Left + ((work.Right - work.Left) - width) / 2 : area.Left;
            var y = initial ? work.Bottom - height - (int)(24 * scale) : area.Top;
            // Math.Max keeps the upper bound at or above the lower one when the window is larger
            // than the area, which pins it to the left or top instead of letting Clamp throw.
            x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
            y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));
            // Makes the window topmost (HWND_TOPMOST) at the pixel size without activating it.
            Native.SetWindowPos(source.Handle, new(-1), x, y, width, height, 0x0010);
            UpdateLayout();
        }
        finally { fitting = false; }
    }
    nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == 0x0021)
        {
            handled = true;
            // Answers WM_MOUSEACTIVATE with MA_NOACTIVATE, so a click never focuses the window.
            return 3;
        }
        // Setting, display or DPI changes can alter the work area or scale.
        if (message is 0x001A or 0x007E or 0x02E0) ScheduleFit();
        // Swallows WM_SYSCOMMAND size, minimise and maximise; the low four bits are masked off
        // first.
        if (message == 0x0112 && (wParam.ToInt64() & 0xFFF0) is 0xF000 or 0xF020 or 0xF030)
            handled = true;
        return 0;
    }
    void BeginDrag(object sender, MouseButtonEventArgs e)
    {
        if (source is null) return;
        if (!Native.GetCursorPos(out dragCursor) || !Native.GetWindowRect(source.Handle, out var area)) return;
        dragOrigin = new(area.Left, area.Top);
        // Only a successful capture starts a drag.
        dragging = BarSurface.CaptureMouse();
        e.Handled = true;
    }
    void ContinueDrag(object sender, MouseEventArgs e)
    {
        if (!dragging || source is null) return;
        // A release the window never saw as MouseUp ends the drag here.
        if (e.LeftButton != MouseButtonState.Pressed) { FinishDrag(); return; }
        // The new position is the origin plus the cursor delta: from origin (100,200), a cursor
        // moving from (500,500) to (530,480) places the window at (130,180).
        if (Native.GetCursorPos(out var cursor))
            Native.SetWindowPos(source.Handle, 0, dragOrigin.X + cursor.X - dragCursor.X,
                dragOrigin.Y + cursor.Y - dragCursor.Y, 0, 0, 21);
        e.Handled = true;
    }
    void EndDrag(object sender, MouseButtonEventArgs e)
    {
        if (!dragging) return;
        FinishDrag();
        e.Handled = true;
    }
    void DragCaptureLost(object sender, MouseEventArgs e)
    {
        if (!dragging) return;
        // Capture is already gone, so only the state is cleared.
        dragging = false;
        ScheduleFit();
    }
    void FinishDrag()
    {
        // Clearing the flag first makes the LostMouseCapture raised by the release return at once.
        dragging = false;
        BarSurface.ReleaseMouseCapture();
        ScheduleFit();
    }
    static bool TryWorkArea(nint monitor, out Native.Rect work)
    {
        // Size must be set before the call. On failure, work holds whatever info contained, so
        // callers check the result.
        var info = new Native.MonitorInfo { Size = Marshal.SizeOf<Native.MonitorInfo>() };
        var ok = Native.GetMonitorInfo(monitor, ref info);
        work = info.Work;
        return ok;
    }
    static class Native
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(nint hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
        [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
        [DllImport("user32.dll")] public static extern nint MonitorFromPoint(PixelPoint point, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint hwnd);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out Rect rect);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out PixelPoint point);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
        public struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }
        public struct Rect { public int Left, Top, Right, Bottom; }
    }
}
