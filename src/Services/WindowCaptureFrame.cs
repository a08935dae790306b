/*
 * Holds one copied BGRA frame with its size, stride and capture time. When the array is rented
 * from the shared ArrayPool, which may hand out a longer array, Pixels exposes only stride times
 * height bytes; otherwise it exposes the whole array.
 */
namespace DorreRio.App.Services;

/// <summary>One private BGRA frame copied from a capture surface before pixel analysis.</summary>
public sealed class WindowCaptureFrame : IDisposable
{
    private byte[]? buffer;
    private readonly bool pooled;
    private readonly int length;

    public WindowCaptureFrame(int width, int height, int stride, TimeSpan timestamp, byte[] pixels, bool pooled = false)
    { Width = width; Height = height; Stride = stride; Timestamp = timestamp; buffer = pixels; this.pooled = pooled; length = pooled ? checked(stride * height) : pixels.Length; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public TimeSpan Timestamp { get; }
    public ReadOnlyMemory<byte> Pixels => buffer is null ? ReadOnlyMemory<byte>.Empty : buffer.AsMemory(0, length);
    public void Dispose()
    {
        // Swapping the field to null makes a second Dispose a no-op, so a pooled array is returned
        // only once, and Pixels is empty afterwards.
        var rented = Interlocked.Exchange(ref buffer, null);
        if (pooled && rented is not null) System.Buffers.ArrayPool<byte>.Shared.Return(rented, true);
    }
}

/// <summary>User-safe Windows.Graphics.Capture failure detail.</summary>
public sealed class WindowCaptureException(string message, Exception? inner = null) : Exception(message, inner);
