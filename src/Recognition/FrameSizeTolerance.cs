/*
 * Treats a frame size as changed when no positive baseline exists or either side moved by more
 * than five pixels.
 */
namespace DorreRio.App.Recognition;

/// Decides whether a frame size differs from a baseline by more than a few pixels,
/// or whether no baseline has been set yet.
internal static class FrameSizeTolerance
{
    internal const int Pixels = 5;

    /// <summary>
    /// With a baseline of 1920x1080, a width of 1925 is unchanged (a difference of 5) and 1926 is
    /// changed; a baseline of (0,0) always reports a change.
    /// </summary>
    internal static bool HasChanged((int Width, int Height) baseline, int width, int height) =>
        baseline.Width <= 0 || baseline.Height <= 0
        || Math.Abs(width - baseline.Width) > Pixels || Math.Abs(height - baseline.Height) > Pixels;
}
