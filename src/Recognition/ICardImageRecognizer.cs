/*
 * Defines a card recognizer: it turns a raw pixel buffer into a RecognitionFrame and accepts
 * string settings. Every other member has a default body that routes through Read, Set or Dispose,
 * so an implementation needs only those three; the named setters call Set with fixed keys.
 */
namespace DorreRio.App.Recognition;

public interface ICardImageRecognizer : IDisposable
{
    RecognitionFrame Read(byte[] pixels, int length, int width, int height, int stride);
    void Set(string key, string value);
    void SetContext(object? context) { }
    void Init(string jsonPath) { }
    void Release() => Dispose();
    void Config(IReadOnlyDictionary<string, string> options)
    {
        if (options is null) return;
        foreach (var pair in options) Set(pair.Key, pair.Value);
    }
    void SetMaxH(string value) => Set("setMaxH", value);
    void SetMinH(string value) => Set("setMinH", value);
    void SetShouPaiMaxY(string value) => Set("setShouPaiMaxY", value);
    void SetGameEnd(string value) => Set("setGameEnd", value);
    void SetGuandanCheck(string value) => Set("setGuandanCheck", value);
    void SetMakerCheckBlack(string value) => Set("setMakerCheckBlack", value);
    /// <summary>
    /// Returns null when the image has no pixels; otherwise it reads the whole buffer with the
    /// image's row stride and tags the result with the image's uid.
    /// </summary>
    IReadOnlyDictionary<string,string> ProcessImage(AndroidNativeImage image)
        => image.RgbaData is null ? null! : RecognitionResultMap.FromNativeFrame(Read(image.RgbaData, image.RgbaData.Length, image.Width, image.Height, image.RowStride), image.Uid);
    AndroidNativeBitmap? ProcessImageToBitmap(AndroidNativeImage image, int thresholdGray = -1) => null;
}

public sealed class RecognitionException : Exception
{
    public RecognitionException(string message, Exception? inner = null) : base(message, inner) { }
}
