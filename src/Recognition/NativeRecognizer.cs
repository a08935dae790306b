/*
 * Wraps one native recognition session behind a managed API. The constructor checks the library's
 * build-info string against the pinned core and template fingerprints before it creates the
 * session handle. Init and Config check a template file, then push options through a begin, put,
 * commit sequence. Read repacks a captured window buffer into tightly packed RGBA and hands it to
 * ProcessImage, which turns the core's JSON result into a string map. Every session call takes the
 * same lock and checks for disposal first, and every buffer the core returns is freed with wc_free
 * in a finally block.
 */
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.IO;

namespace DorreRio.App.Recognition;

/// P/Invoke bridge to the native recognition core in `DorreRioNative.dll`.
/// Every call into a session is serialized by a single lock.
public sealed class NativeRecognizer : ICardImageRecognizer, IFrameSkipState
{
    // Pinned fingerprints of the native core and the recognition template; the build info
    // reported by the native library must carry exactly these values.
    public const string ExpectedCore = "5136ba76a4d36d14237a01ff0431fc76c318ce0288a6b41aa1eef32bf4229e7d";
    public const string ExpectedTemplate = "E467DF43DF2C072D9C3D23267FB6558126CAD6C9FE812DCF74D23B5EB070D8D2";
    /// <summary>
    /// Guards _handle and _disposed, so native calls on one session never overlap and none can run
    /// during or after Dispose.
    /// </summary>
    private readonly object _lock = new();
    private readonly NativeHandle _handle;
    /// <summary>
    /// Starts as Constants.Path. Init replaces it with any non-blank argument, and Config replaces
    /// it with a jsonPath option that passed ValidateTemplate. Config resends it whenever the
    /// options omit jsonPath.
    /// </summary>
    private string _templatePath;
    private bool _disposed;
    public string BuildInfo { get; }
    /// <summary>
    /// Set only by ProcessImage: true when the core returned 1 for the last frame, in which case
    /// the result is null rather than an exception.
    /// </summary>
    public bool FrameSkipped { get; private set; }
    public NativeRecognizer(RecognitionRules rules) : this(rules, null) { }
    internal NativeRecognizer(RecognitionRules rules, NativeMembershipSession? membership)
    {
        _templatePath = Constants.Path;
        try
        {
            BuildInfo = Marshal.PtrToStringUTF8(wc_build_info()) ?? "";

            // The build info must equal this exact pipe-joined string. A mismatch throws before
            // any session is created, so there is no handle to release.
            if (BuildInfo != "4|4.9.0|" + ExpectedCore + "|" + ExpectedTemplate)
                throw new RecognitionException("识别组件版本不匹配，需要同源核心和 OpenCV 4.9.0。");

            // With a membership entitlement the session is created from its native handle;
            // otherwise a plain session is created.
            _handle = membership is null ? wc_create() : wc_create_for_member(membership.Handle);
            if (_handle.IsInvalid)
            {
                // The constructor is about to fail, so nothing else would ever own this handle.
                _handle.Dispose();
                throw new RecognitionException("无法创建识别会话。");
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // Only loader failures are translated here. The RecognitionExceptions thrown inside
            // the try pass through unchanged because the filter does not match them.
            throw new RecognitionException("无法加载 Windows x64 识别组件，请重新安装完整程序。", exception);
        }
    }

    public void SetContext(object context) { /* No-op on Windows. */ }

    public void Init(string jsonPath)
    {
        // A blank argument keeps the current path, so Init("") reloads the default or the last
        // template.
        if (!string.IsNullOrWhiteSpace(jsonPath))
            _templatePath = jsonPath;
        // This fails fast before Config takes the lock; Config validates the same path again.
        ValidateTemplate(_templatePath);
        Config(new Dictionary<string, string> { ["jsonPath"] = _templatePath });
    }

    /// <summary>
    /// Checks only a minimum length of 32 bytes and the four-byte magic W, C, T, 1; the core judges
    /// the rest. File.ReadAllBytes throws its own IO exceptions for a missing file, and those are
    /// not wrapped.
    /// </summary>
    private static void ValidateTemplate(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 32 || bytes[0] != 'W' || bytes[1] != 'C' || bytes[2] != 'T' || bytes[3] != '1')
            throw new RecognitionException("Recognition template is missing or invalid.");
    }

    public void Config(IReadOnlyDictionary<string, string>? options)
    {
        // A null map is a no-op and does not touch the session, even after disposal.
        if (options is null) return;
        lock (_lock)
        {
            EnsureOpen();
            // The path is validated before it is assigned, so a rejected file leaves the previous
            // path in place.
            if (options.TryGetValue("jsonPath", out var templatePath))
            {
                ValidateTemplate(templatePath);
                _templatePath = templatePath;
            }
            // An error from any put throws out of the loop before commit runs.
            Check(wc_config_begin(_handle));
            foreach (var item in options) Check(wc_config_put(_handle, item.Key, item.Value));
            // jsonPath is always part of a commit; it comes from _templatePath when the caller
            // left it out.
            if (!options.ContainsKey("jsonPath")) Check(wc_config_put(_handle, "jsonPath", _templatePath));
            Check(wc_config_commit(_handle));
        }
    }

    public void Set(string key, string value)
    {
        // Unlike Config, this sends a single key without the begin and commit steps.
        lock (_lock) { EnsureOpen(); Check(wc_set(_handle, key, value)); }
    }

    public IReadOnlyDictionary<string, string>? ProcessImage(AndroidNativeImage image)
    {
        lock (_lock)
        {
            EnsureOpen();
            var resultPointer = IntPtr.Zero;
            try
            {
                // A null RgbaData is passed with length 0.
                var result = wc_process(_handle, image.RgbaData, image.RgbaData?.Length ?? 0,
                    image.Width, image.Height, image.RowStride, image.PixelStride, image.Orientation,
                    image.Uid, image.BarTop, image.BarBottom, image.BarLeft, image.BarRight, out resultPointer);
                // Return code 1 means the core skipped the frame and is not an error; any other
                // nonzero code throws through Check.
                FrameSkipped = result == 1;
                if (FrameSkipped) return null;
                Check(result);
                // A null result string is read as an empty JSON object, which gives an empty map.
                var json = Marshal.PtrToStringUTF8(resultPointer) ?? "{}";
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            }
            finally { if (resultPointer != IntPtr.Zero) wc_free(resultPointer); }
        }
    }

    public RecognitionFrame Read(byte[] pixels, int length, int width, int height, int stride)
    {
        // The bounds are compared as long, so stride * height cannot wrap around. For example,
        // width 100 needs a stride of at least 400 and a length of at least 400 * height.
        if (width <= 0 || height <= 0 || stride < (long)width * 4 || length < (long)stride * height || length > pixels.Length)
            throw new RecognitionException("窗口图像缓冲区无效。");
        // checked throws OverflowException instead of allocating a wrapped-around size.
        var rgba = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Row padding is dropped. With width 2 and stride 12, pixel (1,1) reads from
                // source 16 and writes to target 12.
                var source = y * stride + x * 4;
                var target = (y * width + x) * 4;
                // Bytes 0 and 2 of each pixel are swapped and byte 3 is kept, so a pixel stored as
                // B,G,R,A comes out as R,G,B,A.
                rgba[target] = pixels[source + 2];
                rgba[target + 1] = pixels[source + 1];
                rgba[target + 2] = pixels[source];
                rgba[target + 3] = pixels[source + 3];
            }
        // The repacked buffer has no padding: row stride is width * 4 and pixel stride is 4.
        // Orientation and the bar offsets are zero, and uid is fixed.
        var map = ProcessImage(new AndroidNativeImage(rgba, width, height, width * 4, 4, 0,
            AndroidNativeContract.DefaultUid, 0, 0, 0, 0));
        // A skipped frame gives an empty frame of the same size instead of null.
        return map is not null
            ? RecognitionFrameParser.Parse(map, width, height)
            : new RecognitionFrame(width, height, 0, false, Array.Empty<IReadOnlyList<RecognitionCandidate>>(), 0, false, AndroidNativeContract.DefaultUid);
    }

    public AndroidNativeBitmap? ProcessImageToBitmap(AndroidNativeImage image, int thresholdGray = -1)
    {
        lock (_lock)
        {
            EnsureOpen();
            var bitmapPointer = IntPtr.Zero;
            try
            {
                // thresholdGray is passed through unchanged, including the default of -1.
                var result = wc_bitmap(_handle, image.RgbaData, image.RgbaData?.Length ?? 0,
                    image.Width, image.Height, image.RowStride, image.PixelStride, image.Orientation,
                    thresholdGray, out bitmapPointer, out var width, out var height, out var rowStride, out var byteCount);
                // Code 1 returns null, as in ProcessImage, but this method leaves FrameSkipped
                // unchanged.
                if (result == 1) return null;
                Check(result);
                // An empty bitmap also returns null. A byteCount above int.MaxValue throws
                // OverflowException in the checked cast.
                if (byteCount == 0) return null;
                var bytes = new byte[checked((int)byteCount)];
                // The bytes are copied into managed memory before the finally block frees the
                // native buffer.
                Marshal.Copy(bitmapPointer, bytes, 0, bytes.Length);
                return new AndroidNativeBitmap(bytes, width, height, rowStride);
            }
            finally
            {
                if (bitmapPointer != IntPtr.Zero) wc_free(bitmapPointer);
            }
        }
    }

    private void EnsureOpen() => ObjectDisposedException.ThrowIf(_disposed, this);

    private void Check(int result)
    {
        // The message is read from the session's own error text, so Check needs a live handle.
        if (result != 0) throw new RecognitionException("识别处理失败：" + Marshal.PtrToStringUTF8(wc_error(_handle)));
    }

    public void Release() => Dispose();

    public void Dispose()
    {
        lock (_lock)
        {
            // Repeat calls return early. After the first call, every session method throws
            // ObjectDisposedException through EnsureOpen.
            if (_disposed) return;
            _disposed = true;
            _handle.Dispose();
        }
    }

    /// <summary>
    /// Owns the session pointer. Zero or -1 counts as invalid, and a valid pointer is passed to
    /// wc_destroy once, when the handle is released.
    /// </summary>
    private sealed class NativeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public NativeHandle() : base(ownsHandle: true) { }
        protected override bool ReleaseHandle() { wc_destroy(handle); return true; }
    }

    private const string Library = "DorreRioNative.dll";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr wc_build_info();
    /// <summary>
    /// Returning NativeHandle lets the marshaller wrap the raw pointer directly.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern NativeHandle wc_create();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern NativeHandle wc_create_for_member(SafeNativeContext entitlement);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void wc_destroy(IntPtr session);
    /// <summary>
    /// Frees the buffers the core hands back from wc_process and wc_bitmap.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void wc_free(IntPtr pointer);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr wc_error(NativeHandle session);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int wc_config_begin(NativeHandle session);
    /// <summary>
    /// Keys and values are marshalled as UTF-8 strings.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int wc_config_put(NativeHandle session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int wc_config_commit(NativeHandle session);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int wc_set(NativeHandle session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int wc_process(NativeHandle session,
        byte[] rgbaData, long length, int width, int height, int rowStride, int pixelStride, int orientation,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? uid, double barTop, double barBottom, double barLeft, double barRight, out IntPtr result);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int wc_bitmap(NativeHandle session,
        byte[] pixels, long length, int width, int height, int rowStride, int pixelStride,
        int orientation, int thresholdGray, out IntPtr bitmapPointer, out int outputWidth,
        out int outputHeight, out int outputRowStride, out long byteCount);
}

/// <summary>
/// The native core's recognition template, shipped beside the program with the core.
/// </summary>
internal static class Constants
{
    internal static string Path { get; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Recognition", "cards.wct");
}
