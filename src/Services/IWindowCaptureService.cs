/*
 * Picks a window for the given owner handle and starts a capture session; a cancelled pick gives
 * null.
 */
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public interface IWindowCaptureService
{
    Task<IWindowCaptureSession?> PickAndStartAsync(nint owner, Action<string> stopped, CancellationToken cancellationToken);
}
