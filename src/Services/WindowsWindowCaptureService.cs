/*
 * Window capture with Windows.Graphics.Capture (Windows 10 1809 and later). PickAndStartAsync shows
 * the system picker for the owner window; a cancelled token dismisses it, and a cancelled pick
 * gives null. The session copies each arrived frame from a free-threaded Direct3D11 frame pool into
 * a pooled BGRA buffer, so that TryReadLatestFrame hands out the newest one. The item's closing
 * stops the session and reports why. Direct3D comes through Vortice.Direct3D11.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace DorreRio.App.Services;

public sealed class WindowsWindowCaptureService : IWindowCaptureService
{
    /// <summary>
    /// Throws WindowCaptureException when the system can't capture, and throws if the token is
    /// already cancelled before the picker opens. Otherwise it returns a running session, or null
    /// when the user closes the picker without choosing or the token is cancelled while the picker
    /// is open.
    /// </summary>
    public async Task<IWindowCaptureSession?> PickAndStartAsync(nint owner, Action<string> stopped, CancellationToken cancellationToken)
    {
        if (!WindowsCaptureCompatibility.IsSupportedWindows() || !GraphicsCaptureSession.IsSupported())
            throw new WindowCaptureException("当前系统不支持窗口捕获，请升级到 Windows 10 1809 或更高版本。");
        cancellationToken.ThrowIfCancellationRequested();
        var picker = new GraphicsCapturePicker();
        // A desktop process has no core window, so the WinRT picker has to be tied to the owner's
        // window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, owner);
        var cancellation = new CapturePickerCancellation(owner);
        GraphicsCaptureItem? item;
        // The registration is disposed as soon as the pick completes, so a cancellation after that
        // no longer reaches the picker.
        using (cancellationToken.Register(cancellation.Dismiss))
            item = await picker.PickSingleItemAsync().AsTask().ConfigureAwait(true);
        // A window picked in the same moment the token was cancelled is dropped here, and no
        // session is started for it.
        if (item is null || cancellationToken.IsCancellationRequested) return null;
        return new Session(item, stopped);
    }

    /// <summary>
    /// Owns the Direct3D device, the frame pool and the capture session. FrameArrived runs on the
    /// pool's worker threads, so gate guards running, latest, lastFrameSize, poolSize and staging
    /// against the UI thread.
    /// </summary>
    private sealed class Session : IWindowCaptureSession
    {
        /// <summary>
        /// Wraps the DXGI device as a WinRT IInspectable. The returned pointer carries a reference
        /// that the caller must release.
        /// </summary>
        [DllImport("d3d11.dll", ExactSpelling = true)]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

        private readonly object gate = new();
        private readonly GraphicsCaptureItem item;
        private readonly Action<string> stopped;
        private readonly ID3D11Device device;
        private readonly ID3D11DeviceContext context;
        private readonly IDirect3DDevice direct3D;
        private readonly Direct3D11CaptureFramePool pool;
        private readonly GraphicsCaptureSession session;
        private Windows.Graphics.SizeInt32 poolSize;
        private ID3D11Texture2D? staging;
        private WindowCaptureFrame? latest;
        private long framesReceived;
        private (int Width, int Height) lastFrameSize;
        private bool running = true;

        public Session(GraphicsCaptureItem item, Action<string> stopped)
        {
            this.item = item;
            this.stopped = stopped;
            // Asks for a hardware device at feature level 11.0, falling back to 10.0. CheckError
            // turns a failing HRESULT into an exception, so the constructor throws and no session
            // exists.
            D3D11.D3D11CreateDevice(0, DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0, FeatureLevel.Level_10_0],
                out device!, out context!).CheckError();
            using var dxgi = device.QueryInterface<IDXGIDevice>();
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable));
            // FromAbi takes its own reference, so the raw pointer's reference is released in every
            // case.
            try { direct3D = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
            finally { Marshal.Release(inspectable); }
            poolSize = item.Size;
            // Two buffers at the window's current size. Each frame returns its buffer when it is
            // disposed in OnFrameArrived, so a slow copy makes the pool drop frames rather than
            // queue them.
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(direct3D, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, poolSize);
            // Both handlers are attached before StartCapture, so neither the first frame nor an
            // early close is missed.
            pool.FrameArrived += OnFrameArrived;
            item.Closed += OnClosed;
            session = pool.CreateCaptureSession(item);
            if (WindowsCaptureCompatibility.HasCursorCaptureSetting()) session.IsCursorCaptureEnabled = false;
            session.StartCapture();
        }

        public bool IsRunning { get { lock (gate) return running; } }
        /// <summary>
        /// The counter is written under gate but read without it; Interlocked.Read keeps the 64-bit
        /// read whole on 32-bit processes.
        /// </summary>
        public long FramesReceived => Interlocked.Read(ref framesReceived);
        public (int Width, int Height) LastFrameSize { get { lock (gate) return lastFrameSize; } }

        /// <summary>Hands over the newest frame once; the caller disposes it.</summary>
        public WindowCaptureFrame? TryReadLatestFrame()
        {
            lock (gate)
            {
                var frame = latest;
                // Clearing latest makes a second call return null until another frame is copied,
                // and the frame belongs to the caller from here on.
                latest = null;
                return frame;
            }
        }

        private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
        {
            using var frame = sender.TryGetNextFrame();
            if (frame is null) return;
            lock (gate)
            {
                // Once the window has closed or the session is disposed, arriving frames are only
                // returned to the pool.
                if (!running) return;
                var size = frame.ContentSize;
                // The pool follows the window's size, so later frames come at the new size.
                if (size.Width != poolSize.Width || size.Height != poolSize.Height)
                {
                    poolSize = size;
                    sender.Recreate(direct3D, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                }
                // The frame that reports the new size still has the old surface, so both
                // dimensions are clamped to what the surface holds. If an 800x600 window grows to
                // 1000x700, this frame copies 800x600; if it shrinks to 640x480, the top-left
                // 640x480 is copied.
                var copy = Copy(frame.Surface, Math.Min(size.Width, (int)frame.Surface.Description.Width), Math.Min(size.Height, (int)frame.Surface.Description.Height), frame.SystemRelativeTime);
                if (copy is null) return;
                // Only the newest frame is kept, so a frame nobody has read yet is disposed and
                // replaced.
                latest?.Dispose();
                latest = copy;
                lastFrameSize = (copy.Width, copy.Height);
                // Counts copied frames only, not frames dropped as empty or after stopping.
                framesReceived++;
            }
        }

        /// <summary>Copies the surface through a CPU-readable texture into a pooled, tightly packed BGRA buffer.</summary>
        private WindowCaptureFrame? Copy(IDirect3DSurface surface, int width, int height, TimeSpan timestamp)
        {
            // A minimized or zero-sized window gives null, and the arrived frame is skipped.
            if (width <= 0 || height <= 0) return null;
            var unknown = WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(surface);
            try
            {
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, typeof(IDirect3DDxgiInterfaceAccess).GUID, out var accessPointer));
                using var access = new IDirect3DDxgiInterfaceAccess(accessPointer);
                using var texture = access.GetInterface<ID3D11Texture2D>();
                var description = texture.Description;
                // The CPU-readable staging copy is recreated only when the texture size changes.
                // It keeps the texture's format but takes staging usage and read access, which Map
                // needs.
                if (staging is null || staging.Description.Width != description.Width || staging.Description.Height != description.Height)
                {
                    staging?.Dispose();
                    staging = device.CreateTexture2D(description with
                    {
                        Usage = ResourceUsage.Staging,
                        BindFlags = BindFlags.None,
                        CPUAccessFlags = CpuAccessFlags.Read,
                        MiscFlags = ResourceOptionFlags.None,
                    });
                }
                context.CopyResource(staging, texture);
                // Without a no-wait flag, Map blocks until the GPU copy above has finished.
                var mapped = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    // The driver may pad each mapped row, so RowPitch can exceed width * 4 and
                    // rows are copied one by one. For width 1000 with a RowPitch of 4096, row 2 is
                    // read from byte 8192 and written at byte 8000. The rented array can be longer
                    // than stride * height.
                    var stride = width * 4;
                    var pixels = ArrayPool<byte>.Shared.Rent(stride * height);
                    for (var row = 0; row < height; row++)
                        Marshal.Copy(mapped.DataPointer + row * (int)mapped.RowPitch, pixels, row * stride, stride);
                    return new WindowCaptureFrame(width, height, stride, timestamp, pixels, pooled: true);
                }
                finally { context.Unmap(staging, 0); }
            }
            finally { Marshal.Release(unknown); }
        }

        private void OnClosed(GraphicsCaptureItem sender, object args)
        {
            lock (gate)
            {
                if (!running) return;
                running = false;
            }
            // Only the first close reports. The callback runs outside the lock, so it doesn't hold
            // the gate that frame handling waits on.
            stopped("所选窗口已关闭，请重新选择。");
        }

        public void Dispose()
        {
            // Marking the session stopped first makes any handler that takes the lock afterwards
            // return at once, before the pool and session are torn down.
            lock (gate)
            {
                running = false;
                latest?.Dispose();
                latest = null;
            }
            item.Closed -= OnClosed;
            pool.FrameArrived -= OnFrameArrived;
            session.Dispose();
            pool.Dispose();
            // Staging is released under the gate because a handler that was already inside Copy
            // may still be using it.
            lock (gate)
            {
                staging?.Dispose();
                staging = null;
            }
            // The device goes last because the WinRT device, the context and the pool were all
            // created from it.
            direct3D.Dispose();
            context.Dispose();
            device.Dispose();
        }
    }
}
