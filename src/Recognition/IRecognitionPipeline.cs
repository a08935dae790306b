/*
 * Declares the lifecycle of a recognition pipeline that reads from a window capture session; the
 * two reconcile hooks default to doing nothing.
 */
using DorreRio.App.Services;

namespace DorreRio.App.Recognition;

/// Single entry point for the DorreRio frame -> candidate pipeline.
public interface IRecognitionPipeline : IDisposable
{
    Task StartAsync(IWindowCaptureSession capture, CancellationToken cancellationToken);
    void Activate();
    Task RefreshAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Default no-ops, so implementations only override the hooks they need.
    /// </summary>
    void ReconcileAiEntitlement() { }
    void ReconcileMembershipIdentity() { }
}
