/*
 * Pins a WPF window to a fixed width and a height capped by its monitor's work area, working in
 * device-independent units converted with the window's DPI. The constructor hooks window events
 * and applies a first height from the primary work area. Once the native handle exists, the frame
 * strips resize and maximize styles and installs a message hook. Every load, move, state, setting,
 * display or DPI notification goes through ScheduleFit, which queues one Fit on the dispatcher.
 * Fit resizes and clamps the window only when the monitor, work area or DPI changed, and Dispose
 * detaches everything.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DorreRio.App.Infrastructure;

/// <summary>
/// Keeps small dialogs at a single DPI-correct size even when Windows' resize command, borders or
/// maximize gesture attempts to change them.
/// </summary>
public sealed class FixedWindowFrame : IDisposable
{
    public const double PreferredWidth = 360;
    public const double PreferredHeight = 760;
    private readonly Window window;
    private HwndSource? source;
    /// <summary>
    /// fitting stops rescheduling while Fit itself moves the window; scheduled merges requests into
    /// one queued fit; disposed cancels any fit still pending.
    /// </summary>
    private bool fitting, scheduled, disposed;
    /// <summary>
    /// Holds the monitor handle, work-area edges and DPI from the last Fit. An unchanged tuple
    /// makes Fit return early, so a move within the same monitor neither resizes nor repositions
    /// the window.
    /// </summary>
    private (nint, int, int, int, int, uint) lastArea;

    public FixedWindowFrame(Window window)
    {
        this.window = window;
        window.SourceInitialized += SourceInitialized;
        window.LocationChanged += LocationChanged;
        window.StateChanged += StateChanged;
        window.Loaded += Loaded;
        SetHeight(HeightForWorkArea(SystemParameters.WorkArea.Height));
    }

    /// <summary>
    /// Leaves a 24-unit margin, caps the height at PreferredHeight and never goes below 1. For
    /// example, a 1040 work area gives 760, 500 gives 476, and 10 gives 1.
    /// </summary>
    public static double HeightForWorkArea(double availableHeight) => Math.Max(1, Math.Min(PreferredHeight, Math.Floor(availableHeight - 24)));

    private void SourceInitialized(object? sender, EventArgs e)
    {
        // Runs once the native handle exists, which the hook and the style changes both need.
        source = (HwndSource)PresentationSource.FromVisual(window)!;
        source.AddHook(WindowMessage);
        const int GWL_STYLE = -16;
        var styles = Native.GetWindowLongPtr(source.Handle, GWL_STYLE).ToInt64();
        styles = (styles | 0x00020000 | 0x00080000) & ~0x00050000;   // keep minimize; remove resize and maximize
        Native.SetWindowLongPtr(source.Handle, GWL_STYLE, new IntPtr(styles));
        // Graying the menu items shows Size and Maximize as unavailable, and the hook below still
        // swallows those commands if they are sent.
        var menu = Native.GetSystemMenu(source.Handle, false);
        Native.EnableMenuItem(menu, Native.SC_SIZE, Native.MenuGrayed);
        Native.EnableMenuItem(menu, Native.SC_MAXIMIZE, Native.MenuGrayed);
        ScheduleFit();
    }

    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Maximize and size system commands and title-bar double-clicks are marked handled, so
        // Windows never acts on them. SC_MASK drops the low four bits that Windows uses internally
        // in system command values.
        if (message == Native.WM_SYSCOMMAND && (wParam.ToInt64() & Native.SC_MASK) is Native.SC_MAXIMIZE or Native.SC_SIZE
            || message == Native.WM_NCLBUTTONDBLCLK)
            handled = true;

        if (message is 0x001A or 0x007E or 0x02E0)   // setting/display/DPI change
            ScheduleFit();
        // Returning 0 with handled left false lets every other message proceed normally.
        return 0;
    }

    private void Loaded(object? sender, RoutedEventArgs e) => ScheduleFit();
    private void LocationChanged(object? sender, EventArgs e) => ScheduleFit();
    private void StateChanged(object? sender, EventArgs e)
    {
        // A maximize that gets past the hook is reverted here.
        if (window.WindowState == WindowState.Maximized) window.WindowState = WindowState.Normal;
        ScheduleFit();
    }

    /// <summary>Coalesces move, display and DPI notifications into a single fit.</summary>
    private void ScheduleFit()
    {
        if (scheduled || fitting || disposed) return;
        scheduled = true;
        // Loaded priority runs after pending layout work, so a burst of notifications produces a
        // single Fit.
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            scheduled = false;
            if (!disposed) Fit();
        });
    }

    private void Fit()
    {
        // Minimized windows are left alone; restoring them raises StateChanged, which schedules a
        // fit again.
        if (source is null || window.WindowState == WindowState.Minimized) return;
        // Flag 2 asks for the nearest monitor, so a window lying partly off screen still gets one.
        var monitor = Native.MonitorFromWindow(source.Handle, 2);
        var info = new Native.MonitorInfo { Size = Marshal.SizeOf<Native.MonitorInfo>() };
        if (!Native.GetMonitorInfo(monitor, ref info)) return;
        var dpi = Native.GetDpiForWindow(source.Handle);
        // Zero is replaced with 96, the one-to-one scale, so the conversions below never divide by
        // zero.
        if (dpi == 0) dpi = 96;
        var area = (monitor, info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom, dpi);
        if (area == lastArea) return;
        lastArea = area;

        fitting = true;
        try
        {
            const double dip = 96.0;
            // The work area can leave no useful height on very small desktops; never request a negative size.
            SetHeight(HeightForWorkArea((info.Work.Bottom - info.Work.Top) * dip / dpi));
            window.MinWidth = window.MaxWidth = window.Width = PreferredWidth;
            // Converts units to physical pixels, rounding up: at 144 DPI, a width of 360 becomes
            // 540 and a height of 664 becomes 996.
            var physicalWidth = (int)Math.Ceiling(PreferredWidth * dpi / dip);
            var physicalHeight = (int)Math.Ceiling(window.Height * dpi / dip);
            if (!Native.GetWindowRect(source.Handle, out var rect)) return;
            // Keeps the whole window inside the work area. The Max keeps the clamp range valid
            // when the window is larger than the area, pinning it to the left or top edge.
            var left = Math.Clamp(rect.Left, info.Work.Left, Math.Max(info.Work.Left, info.Work.Right - physicalWidth));
            var top = Math.Clamp(rect.Top, info.Work.Top, Math.Max(info.Work.Top, info.Work.Bottom - physicalHeight));
            // Flags 0x0004 and 0x0010 keep the z-order and leave activation unchanged.
            Native.SetWindowPos(source.Handle, 0, left, top, physicalWidth, physicalHeight, 0x0004 | 0x0010);
        }
        finally
        {
            fitting = false;
        }
    }

    private void SetHeight(double height)
    {
        // The limits are opened before the height is assigned and then locked to it, so the new
        // height is never bounded by the previous limits.
        window.MinHeight = 0;
        window.MaxHeight = double.PositiveInfinity;
        window.Height = height;
        window.MinHeight = window.MaxHeight = height;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        source?.RemoveHook(WindowMessage);
        window.SourceInitialized -= SourceInitialized;
        window.LocationChanged -= LocationChanged;
        window.StateChanged -= StateChanged;
        window.Loaded -= Loaded;
    }

    private static class Native
    {
        public const uint SC_SIZE = 0xF000, SC_MAXIMIZE = 0xF030, MenuGrayed = 0x1, SC_MASK = 0xFFF0;
        public const int WM_SYSCOMMAND = 0x0112, WM_NCLBUTTONDBLCLK = 0x00A3;

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(nint hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")] public static extern nint GetSystemMenu(nint hwnd, bool revert);

        [DllImport("user32.dll", EntryPoint = "EnableMenuItem")]
        public static extern uint EnableMenuItem(nint menu, uint item, uint flags);

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] public static extern uint GetDpiForWindow(nint hwnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")] public static extern bool GetWindowRect(nint hwnd, out Rect rect);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Size must hold the struct size before the GetMonitorInfo call, as Fit sets it.
        /// </summary>
        public struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }
        public struct Rect { public int Left, Top, Right, Bottom; }
    }
}
