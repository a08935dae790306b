/*
 * Keeps one JSON file per owner and peer conversation, and one JPEG-named file per image keyed by
 * its SHA-256, under a "customer-service" folder. Load checks a saved conversation and moves a bad
 * file aside. Save writes through a temporary file. Update chains the two under one lock, and
 * MarkRead uses Update to re-read the file before changing it. Images are decoded, bounded in
 * size, and either re-encoded until small enough (PrepareImageAsync) or stored as received
 * (ImportImage). PersistImage writes them under the same lock as the conversations.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace DorreRio.App.Services;
public sealed class CustomerChatStore
{
    /// <summary>
    /// Reading ignores property-name case, so files whose names differ only in casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
    private readonly string root;
    private readonly string imageRoot;
    /// <summary>
    /// One lock guards every conversation and image file write. Monitor locks are re-entrant, so
    /// Update can call Load and Save while it already holds the lock.
    /// </summary>
    private readonly object gate = new();
    public CustomerChatStore(string root)
    {
        this.root = Path.Combine(root, "customer-service");
        imageRoot = Path.Combine(this.root, "images");
    }
    public CustomerChatSnapshot Load(string owner, string peer)
    {
        lock (gate)
        {
            var path = ConversationPath(owner, peer);
            try
            {
                if (File.Exists(path))
                {
                    var loaded = JsonSerializer.Deserialize<CustomerChatSnapshot>(File.ReadAllText(path), JsonOptions);
                    // A file is accepted only if owner and peer match the request, Cursor,
                    // LastUserSend (when set) and each DisplayTime lie in the same numeric range,
                    // every message is non-null with matching owner and peer, a non-blank LocalId
                    // and non-null Type and Content, and no LocalId repeats.
                    if (loaded is not null && loaded.Owner is not null && loaded.Peer is not null && loaded.Messages is not null &&
                        loaded.Owner == owner && loaded.Peer == peer && loaded.Cursor is >= 0 and <= 253402299000000 &&
                        loaded.LastUserSend is null or >= 0 and <= 253402299000000 &&
                        loaded.Messages.All(m => m is not null && m.Owner == owner && m.Peer == peer &&
                         !string.IsNullOrWhiteSpace(m.LocalId) && m.Type is not null && m.Content is not null &&
                         m.DisplayTime is >= 0 and <= 253402299000000) &&
                        loaded.Messages.Select(m => m.LocalId).Distinct().Count() == loaded.Messages.Count)
                    {
                        // A null Draft becomes "". Messages are re-sorted by DisplayTime, and
                        // OrderBy keeps equal times in their saved order.
                        return loaded with { Draft = loaded.Draft ?? "", Messages = loaded.Messages.OrderBy(m => m.DisplayTime).ToArray() };
                    }
                    throw new JsonException("Invalid chat cache");
                }
            }
            catch (JsonException)
            {
                // The rejected file is renamed with a ".invalid-" and GUID suffix rather than
                // deleted, so the next Load falls through to an empty conversation. Errors other
                // than JsonException, such as IO failures, still propagate.
                File.Move(path, path + ".invalid-" + Guid.NewGuid().ToString("N"));
            }
            // A missing or rejected file gives a conversation with no messages, a zero cursor and
            // an empty draft.
            return new CustomerChatSnapshot(owner, peer, 0, false, null, [], "");
        }
    }
    public void Save(CustomerChatSnapshot snapshot)
    {
        lock (gate)
        {
            Directory.CreateDirectory(root);
            var path = ConversationPath(snapshot.Owner, snapshot.Peer);
            var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // Writes UTF-8 without a byte-order mark to a unique temporary name. The
                // overwriting Move then replaces the conversation file in one step.
                File.WriteAllText(temporary, JsonSerializer.Serialize(snapshot, JsonOptions), new UTF8Encoding(false));
                File.Move(temporary, path, true);
            }
            finally
            {
                // Removes the temporary file if the write or the move failed. Errors from that
                // cleanup are swallowed so they cannot hide the original exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }
    }
    public CustomerChatSnapshot Update(string owner, string peer, Func<CustomerChatSnapshot, CustomerChatSnapshot> update)
    {
        lock (gate)
        {
            var current = Load(owner, peer);
            var updated = update(current);
            // If the callback's result matches the loaded data, no write happens and the loaded
            // instance is returned.
            if (updated.SameData(current)) return current;
            Save(updated);
            return updated;
        }
    }
    public CustomerChatSnapshot MarkRead(CustomerChatSnapshot snapshot)
    {
        // Only incoming message ids from the caller's snapshot are marked. Messages that reached
        // the file after that snapshot was taken stay unread.
        var seen = snapshot.Messages.Where(m => !m.IsMine).Select(m => m.LocalId).ToHashSet();
        // Update reloads from disk, so the change is applied to the current file and not to a
        // possibly stale snapshot.
        return Update(snapshot.Owner, snapshot.Peer, current =>
            current.Messages.Any(m => !m.Read && seen.Contains(m.LocalId))
                ? current with { Messages = current.Messages.Select(m => seen.Contains(m.LocalId) ? m with { Read = true } : m).ToArray() }
                : current);
    }
    public async Task<string> PrepareImageAsync(string source, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The image is first scaled down so its longest side is at most 2048 pixels.
            var decoded = LoadImage(source, 2048);
            while (true)
            {
                // Each size is tried at falling JPEG quality until the bytes fit in 153600.
                // Cancellation is checked before each encode.
                foreach (var quality in new[] { 85, 70, 55, 40, 25, 15 })
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var bytes = EncodeJpeg(decoded, quality);
                    if (bytes.Length <= 153600) return PersistImage(bytes);
                }
                // When no quality fits, both sides shrink to 75% (2048×1536 becomes 1536×1152) and
                // the loop repeats. It stops with an error once the longest side is 32 pixels or
                // less.
                if (Math.Max(decoded.PixelWidth, decoded.PixelHeight) <= 32)
                    throw new InvalidDataException("图片压缩后仍然过大。");
                decoded = Resize(decoded, Math.Max(1, (int)(decoded.PixelWidth * 0.75)),
                    Math.Max(1, (int)(decoded.PixelHeight * 0.75)));
            }
        }, cancellationToken).ConfigureAwait(false);
    }
    public string ImportImage(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        // Accepts 1 to 10485760 decoded bytes. A bad base64 string throws FormatException before
        // this check.
        if (bytes.Length == 0 || bytes.Length > 10485760)
            throw new InvalidDataException("客服图片无效。");
        var key = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var existing = ImagePath(key);
        // If a file with the same hash and length already exists, decoding and writing are
        // skipped.
        if (File.Exists(existing) && new FileInfo(existing).Length == bytes.Length) return key;
        // Decodes only to reject data that is not an image or is too large. The original bytes are
        // stored unchanged.
        LoadImage(bytes);
        return PersistImage(bytes);
    }
    public string ImagePath(string key)
    {
        // Only exactly 64 hex digits (either case) are accepted, so a key always maps to a plain
        // file name inside imageRoot.
        if (key.Length != 64 || !key.All(Uri.IsHexDigit)) throw new InvalidDataException("图片文件标识无效。");
        return Path.Combine(imageRoot, key + ".jpg");
    }
    private string PersistImage(byte[] bytes)
    {
        var key = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        lock (gate)
        {
            Directory.CreateDirectory(imageRoot);
            var path = ImagePath(key);
            // An existing file of the right length is trusted and kept, so storing the same bytes
            // twice writes once.
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
            {
                var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllBytes(temporary, bytes);
                    File.Move(temporary, path, true);
                }
                finally
                {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }
        return key;
    }
    private static BitmapSource LoadImage(string path, int maximum)
    {
        using var stream = File.OpenRead(path);
        // OnLoad reads the whole stream during decoding, so the stream can be disposed on return.
        // Only the first frame is used.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        ValidateImage(frame);
        // The scale never exceeds 1, so images are only ever shrunk. For example, 4000×3000 with a
        // maximum of 2048 gives 0.512, which yields 2048×1536.
        var scale = Math.Min(1.0, maximum / (double)Math.Max(frame.PixelWidth, frame.PixelHeight));
        return Resize(frame, Math.Max(1, (int)(frame.PixelWidth * scale)), Math.Max(1, (int)(frame.PixelHeight * scale)));
    }
    private static BitmapSource LoadImage(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        ValidateImage(decoder.Frames[0]);
        return decoder.Frames[0];
    }
    private static void ValidateImage(BitmapSource source)
    {
        // The long cast keeps width × height from overflowing int before it is compared with
        // 40,000,000.
        if (source.PixelWidth <= 0 || source.PixelHeight <= 0 || (long)source.PixelWidth * source.PixelHeight > 40_000_000)
            throw new InvalidDataException("图片尺寸过大，请选择较小的图片。");
    }
    private static BitmapSource Resize(BitmapSource source, int width, int height)
    {
        var transformed = new TransformedBitmap(source, new ScaleTransform(width / (double)source.PixelWidth, height / (double)source.PixelHeight));
        // Freezing lets the bitmap be used away from the thread that created it, such as the
        // Task.Run worker.
        transformed.Freeze();
        return transformed;
    }
    private static byte[] EncodeJpeg(BitmapSource source, int quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
    /// <summary>
    /// The newline between the two ids keeps pairs like ("ab","c") and ("a","bc") on different
    /// files, and hashing keeps the ids out of the file name.
    /// </summary>
    private string ConversationPath(string owner, string peer) => Path.Combine(root, Hash(owner + "\n" + peer) + ".json");
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
