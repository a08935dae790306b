/*
 * Contract for a live capture of one window, read by polling its latest frame and counters.
 */
using DorreRio.App.Models;

namespace DorreRio.App.Services;

// 选定窗口取帧会话：IsRunning / FramesReceived / LastFrameSize / TryReadLatestFrame / Dispose
public interface IWindowCaptureSession : IDisposable
{
    bool IsRunning { get; }

    long FramesReceived { get; }

    (int Width, int Height) LastFrameSize { get; }

    WindowCaptureFrame? TryReadLatestFrame();
}
