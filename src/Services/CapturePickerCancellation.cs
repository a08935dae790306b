/*
 * Finds system capture-picker windows that belong to a given owner window and closes them. The
 * constructor reads the owner's title and records the picker windows already open. Dismiss
 * enumerates again and posts message 0x0010 only to windows missing from that record. A window
 * counts as a picker only if three things hold: its class is ApplicationFrameWindow, its title
 * ends with the owner's title, and it has a CoreWindow child titled "CapturePicker".
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DorreRio.App.Services;

// WinRT picker windows are owned out-of-process; Dismiss closes only the pickers
// that appeared after this instance was created.
internal sealed class CapturePickerCancellation
{
    private delegate bool EnumWindowsCallback(nint window, nint parameter);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsCallback callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder text, int capacity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int capacity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string className, string title);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    private readonly string ownerTitle;
    private readonly HashSet<nint> existing;
    internal CapturePickerCancellation(nint owner)
    {
        ownerTitle = WindowText(owner);
        // The snapshot is taken once, here, so pickers opened for other purposes before
        // construction are never closed by Dismiss.
        existing = FindPickers();
    }
    internal void Dismiss()
    {
        foreach (var window in FindPickers())
            if (!existing.Contains(window)) PostMessage(window, 0x0010, 0, 0);
    }
    private HashSet<nint> FindPickers()
    {
        var result = new HashSet<nint>();
        // With an empty owner title every frame window would pass the EndsWith test, so an empty
        // set is returned instead. In that case Dismiss finds nothing and posts nothing.
        if (string.IsNullOrEmpty(ownerTitle)) return result;
        EnumWindows((window, _) =>
        {
            var text = new StringBuilder(128);
            GetClassName(window, text, text.Capacity);
            // All three conditions must hold, and they are checked in order, so the child-window
            // lookup runs only for frame windows whose title already matches.
            if (text.ToString() == "ApplicationFrameWindow" &&
                WindowText(window).EndsWith(ownerTitle, StringComparison.Ordinal) &&
                FindWindowEx(window, 0, "Windows.UI.Core.CoreWindow", "CapturePicker") != 0) result.Add(window);
            // Returning true keeps the enumeration going across every top-level window.
            return true;
        }, 0);
        return result;
    }
    private static string WindowText(nint window)
    {
        var value = new StringBuilder(512);
        // The return value is ignored, so a failed read yields an empty string, and titles longer
        // than 511 characters are cut off.
        GetWindowText(window, value, value.Capacity);
        return value.ToString();
    }
}
