/*
 * Reports whether window capture is usable: Windows 10.0 build 17763 or later, or any major
 * version above 10. It also checks whether the cursor-capture property exists at runtime.
 */
namespace DorreRio.App.Services;

/// <summary>Checks Windows build and API support for Windows.Graphics.Capture.</summary>
internal static class WindowsCaptureCompatibility
{
    private const int MinimumBuild = 17763;

    internal static bool IsSupportedWindows() => IsSupportedBuild(Environment.OSVersion.Version);
    /// <summary>
    /// For example, 10.0.19045 passes, while 10.0.17134 and 6.3.9600 fail.
    /// </summary>
    internal static bool IsSupportedBuild(Version version) =>
        version.Major > 10 || version.Major == 10 && version.Minor == 0 && version.Build >= MinimumBuild;
    /// <summary>
    /// A non-null argument is returned as given, in place of the runtime metadata query.
    /// </summary>
    internal static bool HasCursorCaptureSetting(bool? propertyAvailable = null) =>
        propertyAvailable ?? Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled");
}
