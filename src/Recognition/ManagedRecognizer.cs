/*
 * Turns a captured 4-byte-per-pixel frame into a list of card-label candidates by gray conversion,
 * dark-shape extraction and template matching. ProcessImage and ProcessImageToBitmap repack an
 * externally supplied buffer, rotate it upright if needed, and then either run Read or return a
 * plain 3-byte bitmap. Read fills the shared per-pixel gray and colour buffers. It then runs
 * Components once per threshold from GrayUnits and scores each shape in CandidatesFor against
 * 20×20 templates that LoadTemplates decodes and caches per path. Config, Set, Init and
 * ResetDefaults adjust the size, threshold and background settings that Read consults on every
 * frame.
 */
using System.IO;
using System.Text.Json;
using System.Globalization;
using System.Buffers;

namespace DorreRio.App.Recognition;

/// <summary>
/// Holds pooled per-frame buffers and mutable settings on the instance, so one instance should
/// serve one caller at a time; only the template cache is shared and locked.
/// </summary>
public sealed class ManagedRecognizer : ICardImageRecognizer, IDisposable
{
    private static readonly object TemplateLock = new();
    /// <summary>
    /// Shared by every instance and keyed by file path without regard to case, so a path is parsed
    /// at most once per process and later edits to that file are not reread.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<Template>> TemplateCache = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<Template> _templates;
    private bool _disposed;
    /// <summary>
    /// Gray level per pixel from the latest Read, indexed y * width + x; rented from the pool, so
    /// its length can exceed the current pixel count.
    /// </summary>
    private byte[] _gray = Array.Empty<byte>();
    /// <summary>
    /// Receives byte 2 of each Read pixel; ChannelAt reports it as Red.
    /// </summary>
    private byte[] _blue = Array.Empty<byte>();
    /// <summary>
    /// Receives byte 0 of each Read pixel; ChannelAt reports it as Green.
    /// </summary>
    private byte[] _green = Array.Empty<byte>();
    private int _maxW = 200;
    private int _maxH = 200;
    private int _minH;
    private long _frameId;
    private bool _selfMoreCard;
    private bool _king;
    private int _playGameType;
    private int _specialMode;
    /// <summary>
    /// Cycles 1, 2, 0 across Read calls, so InGameEndBand can take effect only on every third
    /// frame.
    /// </summary>
    private int _frameCounter;
    private int _width;
    private int _height;
    private int _minGray = AndroidNativeContract.DefaultGrayThresholds[0];
    private int _midGray = AndroidNativeContract.DefaultGrayThresholds[1];
    private int _maxGray = AndroidNativeContract.DefaultGrayThresholds[2];
    /// <summary>
    /// Lower y limit used by InGameEndBand; stays null until Set receives a positive
    /// "setShouPaiMaxY".
    /// </summary>
    private int? _shouPaiMaxY;
    private bool _gameEnded;
    private bool _guandanCheck;
    private int _ver;
    private double _ratioMin;
    private double _ratioMax;
    private string _templatePath;
    private bool _isRedBlack;
    private bool _blueGreenBg;

    /// <summary>
    /// The rules argument is not read; the bundled template file must exist and yield at least one
    /// template, or construction throws.
    /// </summary>
    public static string TemplatePath { get; } = Path.Combine(AppContext.BaseDirectory, "Assets", "Recognition", "hl.json");

    public ManagedRecognizer(RecognitionRules rules)
    {
        var path = TemplatePath;
        if (!File.Exists(path)) throw new RecognitionException("缺少识别模板，请重新安装完整程序。");
        _templates = LoadTemplates(path);
        if (_templates.Count == 0) throw new RecognitionException("识别模板为空，请重新安装完整程序。");
        _templatePath = path;
        // The first-init reset sets size limits to 180 and enables selfMoreCard and king; later
        // resets leave limits and thresholds as they are.
        ResetDefaults(true);
    }

    public void SetContext(object context)
    {
    }

    /// <summary>
    /// A null or blank path keeps the current templates; a path that is given but missing throws
    /// before any state changes.
    /// </summary>
    public void Init(string? jsonPath)
    {
        if (!string.IsNullOrWhiteSpace(jsonPath) && !File.Exists(jsonPath))
            throw new RecognitionException("recognition template path does not exist");
        if (!string.IsNullOrWhiteSpace(jsonPath))
        {
            _templatePath = jsonPath;
            _templates = LoadTemplates(jsonPath);
            if (_templates.Count == 0) throw new RecognitionException("识别模板为空，请重新安装完整程序。");
        }
        // Clears selfMoreCard, king, game type, special mode, stored size and frame id, but keeps
        // limits, thresholds and background flags.
        ResetDefaults(false);
    }

    /// <summary>
    /// An empty or null map returns at once and changes nothing. Otherwise the partial reset runs
    /// first, so flags absent from the map fall back to false or zero rather than keeping earlier
    /// values.
    /// </summary>
    public void Config(IReadOnlyDictionary<string, string> options)
    {
        if (options == null || options.Count == 0) return;
        ResetDefaults(false);
        foreach (var item in options)
        {
            switch (item.Key)
            {
                case "selfMoreCard": _selfMoreCard = ParseBool(item.Value); break;
                case "guandanCheck": _guandanCheck = TruthString(item.Value); break;
                case "makerCheckBlack": break;
                case "king": _king = item.Value is "1" or "true"; break;
                // Numeric keys that fail invariant-culture parsing leave the field at its reset
                // value.
                case "ver": if (int.TryParse(item.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ver)) _ver = ver; break;
                case "type": case "playGameType": if (int.TryParse(item.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var type)) _playGameType = type; break;
                case "specialGame": if (int.TryParse(item.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mode)) _specialMode = mode; break;
                // Expects one packed integer; see ParseGrayProfile.
                case "grays": ParseGrayProfile(item.Value); break;
                case "m": if (double.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var min)) _ratioMin = min; break;
                case "s": if (double.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var max)) _ratioMax = max; break;
                case "isblackRed": _isRedBlack = item.Value == "1"; break;
                case "isblueGreenBg": _blueGreenBg = item.Value == "1"; break;
                // Unlike Init, a missing file here is skipped silently and an empty template list
                // is accepted.
                case "jsonPath":
                    if (!string.IsNullOrWhiteSpace(item.Value) && File.Exists(item.Value))
                    {
                        _templatePath = item.Value;
                        _templates = LoadTemplates(item.Value);
                    }
                    break;
            }
        }
        _width = _height = 0;
    }

    /// <summary>
    /// The buffer must hold at least RowStride * Height bytes, with a PixelStride of at least 4.
    /// Any extra bytes beyond the first four of each pixel are dropped.
    /// </summary>
    public IReadOnlyDictionary<string, string> ProcessImage(AndroidNativeImage image)
    {
        if (image.RgbaData == null ||
            image.Width <= 0 ||
            image.Height <= 0 ||
            image.PixelStride < 4 ||
            image.RowStride < image.Width * image.PixelStride ||
            image.RgbaData.Length < (long)image.RowStride * image.Height)
        {
            throw new RecognitionException("Android processImage image arguments are invalid");
        }

        // Pooled arrays may be longer than asked for, so the exact byte count is passed to Read
        // explicitly; checked arithmetic throws on overflow instead of renting a short buffer.
        var rgba = ArrayPool<byte>.Shared.Rent(checked(image.Width * image.Height * 4));
        byte[]? oriented = null;
        try
        {
            for (var y = 0; y < image.Height; y++)
            {
                var sourceRow = y * image.RowStride;
                var destinationRow = y * image.Width * 4;
                for (var x = 0; x < image.Width; x++)
                {
                    var source = sourceRow + x * image.PixelStride;
                    var destination = destinationRow + x * 4;
                    // Swaps bytes 0 and 2 while packing rows tightly at 4 bytes per pixel,
                    // removing any row padding.
                    rgba[destination] = image.RgbaData[source + 2];
                    rgba[destination + 1] = image.RgbaData[source + 1];
                    rgba[destination + 2] = image.RgbaData[source];
                    rgba[destination + 3] = image.RgbaData[source + 3];
                }
            }

            var bytes = rgba;
            var width = image.Width;
            var height = image.Height;
            if (image.Orientation is 90 or 180 or 270)
            {
                // A quarter turn swaps the dimensions; for example, a 1080×2400 frame at 90
                // becomes 2400 wide and 1080 high.
                width = image.Orientation is 90 or 270 ? image.Height : image.Width;
                height = image.Orientation is 90 or 270 ? image.Width : image.Height;
                oriented = ArrayPool<byte>.Shared.Rent(checked(width * height * 4));
                RotateToUpright(rgba, image.Width, image.Height, oriented, image.Orientation);
                bytes = oriented;
            }

            var frame = Read(bytes, width * height * 4, width, height, width * 4);
            _width = width;
            _height = height;
            // The timestamp is set to the frame sequence number, and the stored size is passed
            // through with the caller's uid, or an empty string when none is given.
            return RecognitionResultMap.FromNativeFrame(
                frame with { Timestamp = frame.Sequence },
                image.Uid ?? string.Empty,
                _width,
                _height);
        }
        finally
        {
            if (oriented != null)
                ArrayPool<byte>.Shared.Return(oriented, true);
            ArrayPool<byte>.Shared.Return(rgba, true);
        }
    }

    /// <summary>
    /// A threshold from 0 to 255 yields a black-and-white image in which pixels with gray above it
    /// become 255. Any other value, including the default -1, yields the colour bytes unchanged.
    /// </summary>
    public AndroidNativeBitmap ProcessImageToBitmap(AndroidNativeImage image, int thresholdGray = -1)
    {
        if (image.RgbaData == null ||
            image.Width <= 0 ||
            image.Height <= 0 ||
            image.PixelStride < 4 ||
            image.RowStride < image.Width * image.PixelStride ||
            image.RgbaData.Length < (long)image.RowStride * image.Height)
        {
            throw new RecognitionException("Android processImageToBitmap image arguments are invalid");
        }

        var rgba = ArrayPool<byte>.Shared.Rent(checked(image.Width * image.Height * 4));
        byte[]? oriented = null;
        try
        {
            for (var y = 0; y < image.Height; y++)
            {
                var sourceRow = y * image.RowStride;
                var destinationRow = y * image.Width * 4;
                for (var x = 0; x < image.Width; x++)
                {
                    var source = sourceRow + x * image.PixelStride;
                    var destination = destinationRow + x * 4;
                    rgba[destination] = image.RgbaData[source + 2];
                    rgba[destination + 1] = image.RgbaData[source + 1];
                    rgba[destination + 2] = image.RgbaData[source];
                    rgba[destination + 3] = image.RgbaData[source + 3];
                }
            }

            var bytes = rgba;
            var width = image.Width;
            var height = image.Height;
            if (image.Orientation is 90 or 180 or 270)
            {
                width = image.Orientation is 90 or 270 ? image.Height : image.Width;
                height = image.Orientation is 90 or 270 ? image.Width : image.Height;
                oriented = ArrayPool<byte>.Shared.Rent(checked(width * height * 4));
                RotateToUpright(rgba, image.Width, image.Height, oriented, image.Orientation);
                bytes = oriented;
            }

            var rgb = new byte[checked(width * height * 3)];
            for (var pixel = 0; pixel < width * height; pixel++)
            {
                var rgbaOffset = pixel * 4;
                var rgbOffset = pixel * 3;
                // Here the weights are applied to bytes 0, 1 and 2 of the swapped buffer, which
                // are the source's bytes 2, 1 and 0.
                var gray = (byte)Math.Clamp((int)Math.Round(0.114 * bytes[rgbaOffset] +
                    0.587 * bytes[rgbaOffset + 1] + 0.299 * bytes[rgbaOffset + 2]), 0, 255);
                var value = thresholdGray is >= 0 and <= 255
                    ? (gray > thresholdGray ? (byte)255 : (byte)0)
                    : gray;
                if (thresholdGray is >= 0 and <= 255)
                {
                    rgb[rgbOffset] = rgb[rgbOffset + 1] = rgb[rgbOffset + 2] = value;
                }
                else
                {
                    // Reading the swapped buffer backwards undoes the earlier swap, so each output
                    // pixel carries the source's first three bytes in their original order.
                    rgb[rgbOffset] = bytes[rgbaOffset + 2];
                    rgb[rgbOffset + 1] = bytes[rgbaOffset + 1];
                    rgb[rgbOffset + 2] = bytes[rgbaOffset];
                }
            }
            return new AndroidNativeBitmap(rgb, width, height, 3);
        }
        finally
        {
            if (oriented != null)
                ArrayPool<byte>.Shared.Return(oriented, true);
            ArrayPool<byte>.Shared.Return(rgba, true);
        }
    }

    /// <summary>
    /// Expects 4 bytes per pixel with the row step in stride; length must cover stride * height and
    /// must not exceed the array. Throws after Dispose.
    /// </summary>
    public RecognitionFrame Read(byte[] pixels, int length, int width, int height, int stride)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ManagedRecognizer));
        if (pixels is null || width < 1 || height < 1 || stride < width * 4L || length < (long)stride * height || length > pixels.Length)
            throw new RecognitionException("窗口图像缓冲区无效，请重新开始记牌。");

        var pixelCount = checked(width * height);
        _frameCounter = (_frameCounter + 1) % 3;
        // Buffers grow only, so a later smaller frame reuses the larger arrays; the old ones are
        // returned before renting.
        if (_gray.Length < pixelCount)
        {
            if (_gray.Length != 0) ArrayPool<byte>.Shared.Return(_gray, true);
            if (_blue.Length != 0) ArrayPool<byte>.Shared.Return(_blue, true);
            if (_green.Length != 0) ArrayPool<byte>.Shared.Return(_green, true);
            _gray = ArrayPool<byte>.Shared.Rent(pixelCount);
            _blue = ArrayPool<byte>.Shared.Rent(pixelCount);
            _green = ArrayPool<byte>.Shared.Rent(pixelCount);
        }
        var blackDots = 0L;
        var whiteDots = 0L;
        for (var y = 0; y < height; y++)
        {
            var src = y * stride;
            var dst = y * width;
            for (var x = 0; x < width; x++)
            {
                var p = src + x * 4;
                var b = pixels[p + 0];
                var g = pixels[p + 1];
                var r = pixels[p + 2];
                // With the blue-green background flag set, a pixel whose byte 1 or byte 0 exceeds
                // both other channels by more than 28 becomes white. For example, bytes (40, 120,
                // 60) qualify, because 120 exceeds 40 + 28 and 60 + 28.
                if (_blueGreenBg && ((g > r + 28 && g > b + 28) || (b > r + 28 && b > g + 28)))
                {
                    const int white = 255;
                    b = g = r = white;
                }
                // Weights 0.114, 0.587 and 0.299 are applied to bytes 0, 1 and 2 respectively, as
                // in ProcessImageToBitmap, then rounded and clamped to 0–255.
                var v = (byte)Math.Clamp((int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b), 0, 255);
                _gray[dst + x] = v;
                _blue[dst + x] = r;
                _green[dst + x] = b;
                if (v < 18) blackDots++;
                if (v > 245) whiteDots++;
            }
        }

        var units = GrayUnits();
        var byRect = new Dictionary<(int X, int Y, int W, int H), IReadOnlyList<RecognitionCandidate>>();
        // Each threshold pass can find the same shape again; byRect keeps one candidate list per
        // exact bounding box.
        foreach (var unit in units)
        foreach (var component in Components(width, height, unit.Threshold))
        {
            // Adds checks that Components does not apply: width of at least 3, height of at least
            // 4, and a bottom edge below y = 2.
            if (component.Area < 8 || component.Width < 3 || component.Height < Math.Max(4, _minH)) continue;
            if (component.Width > _maxW || component.Height > _maxH || component.Top + component.Height <= 2) continue;
            if (InGameEndBand(component.Top + component.Height)) continue;
            var candidates = CandidatesFor(component, width, height, unit.Channel);
            if (candidates.Count == 0) continue;
            var key = (component.Left, component.Top, component.Width, component.Height);
            // On a duplicate box, the list whose first candidate has the lower Efs replaces the
            // earlier one; ties keep the first pass's list.
            if (!byRect.TryGetValue(key, out var prior) || candidates[0].Efs < prior[0].Efs)
                byRect[key] = candidates;
        }

        // Orders results top to bottom, then left to right, by each list's first rectangle.
        var ranked = byRect.Values
            .OrderBy(x => x[0].Rect.Top)
            .ThenBy(x => x[0].Rect.Left)
            .ToArray();
        return new RecognitionFrame(width, height, ++_frameId, false, ranked, 0, false, AndroidNativeContract.DefaultUid);
    }

    /// <summary>
    /// Unknown keys are ignored, and after Dispose every key is ignored without error.
    /// </summary>
    public void Set(string key, string value)
    {
        if (_disposed) return;
        switch (key)
        {
            case "setMaxH":
                // Expects "width+height", for example "120+150"; both parts must exceed 10 or
                // neither limit changes.
                var parts = value.Split('+');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mw) &&
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mh) &&
                    mw > 10 && mh > 10)
                {
                    _maxW = mw;
                    _maxH = mh;
                }
                break;
            case "setMinH":
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minT) && minT > 0)
                    _minH = minT;
                break;
            case "setShouPaiMaxY":
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var shou) && shou > 0)
                    _shouPaiMaxY = shou;
                break;
            case "setGameEnd":
                _gameEnded = TruthString(value);
                break;
            case "setGuandanCheck":
            case "guandanCheck":
                _guandanCheck = TruthString(value);
                break;
            case "isblueGreenBg":
                _blueGreenBg = TruthString(value);
                break;
            case "isblackRed":
                _isRedBlack = value == "1";
                break;
            case "makerCheckBlack":
                break;
        }
    }

    /// <summary>
    /// Rejects shapes whose bottom edge lies below the stored limit, but only while the game has
    /// not ended, a positive limit is set, and the frame counter is at 0.
    /// </summary>
    private bool InGameEndBand(int y)
    {
        return !_gameEnded && _frameCounter == 0 && _shouPaiMaxY is > 0 && y > _shouPaiMaxY.Value;
    }

    private void ResetDefaults(bool firstInit = false)
    {
        if (firstInit)
        {
            _maxW = 180; _maxH = 180; _minH = 0; _shouPaiMaxY = null; _frameCounter = 0;
            _gameEnded = false; _guandanCheck = false; _ver = 0; _ratioMin = 0; _ratioMax = 0;
            _isRedBlack = false; _blueGreenBg = false;
            _minGray = AndroidNativeContract.DefaultGrayThresholds[0];
            _midGray = AndroidNativeContract.DefaultGrayThresholds[1];
            _maxGray = AndroidNativeContract.DefaultGrayThresholds[2];
        }
        _selfMoreCard = firstInit;
        _king = firstInit;
        _playGameType = 0;
        _specialMode = 0;
        _width = _height = 0;
        _frameId = 0;
    }

    /// <summary>
    /// Packs three values as min * 1000000 + mid * 1000 + max. For example, 60120200 gives min 60,
    /// mid 120 and max 200. A leading part of 0 or less, or text that does not parse, leaves all
    /// three unchanged.
    /// </summary>
    private void ParseGrayProfile(string value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var encoded)) return;
        var min = encoded / 1000000;
        if (min <= 0) return;
        _minGray = min;
        _midGray = (encoded / 1000) % 1000;
        _maxGray = encoded % 1000;
    }

    /// <summary>
    /// Only the first non-blank character counts, so "yes", "True" and "10" are true, while "0",
    /// "no" and "" are false.
    /// </summary>
    private static bool ParseBool(string value)
    {
        var text = value.Trim();
        if (text.Length == 0) return false;
        var lead = char.ToLowerInvariant(text[0]);
        return lead == 'y' || lead == 't' || (lead is >= '1' and <= '9');
    }

    /// <summary>
    /// Mid and min fall back to the defaults when outside 0–255. A max from 51 to 255 adds a third
    /// pass; without it, the two passes swap their channel tags.
    /// </summary>
    private (int Threshold, int Channel)[] GrayUnits()
    {
        var min = _minGray is >= 0 and < 256 ? _minGray : AndroidNativeContract.DefaultGrayThresholds[0];
        var mid = _midGray is >= 0 and < 256 ? _midGray : AndroidNativeContract.DefaultGrayThresholds[1];
        var max = _maxGray;
        return max is > 50 and < 256
            ? [(min, 0), (mid, 1), (max, 0)]
            : [(min, 1), (mid, 0)];
    }

    private List<RecognitionCandidate> CandidatesFor(
        Component component,
        int width,
        int height,
        int channel)
    {
        // The template filter keeps only names in the native map, excludes "wj" unless king is
        // set, and requires aspect ratios within a factor of e^1.25 (about 3.5). For example, a
        // 10×20 shape (ratio 0.5) admits template ratio 1.5, since ln 3 ≈ 1.10, but rejects 2.0,
        // since ln 4 ≈ 1.39.
        var ratio = (double)component.Width / component.Height;
        // The colour at the shape's centre pixel is sampled once and shared by every match.
        var white = ChannelAt(component.Left + component.Width / 2, component.Top + component.Height / 2, width);
        var matches = _templates
            .Where(t => AndroidNativeContract.NativeMapNamesWithKing.Contains(t.Name, StringComparer.Ordinal) &&
                       (_king || t.Name != "wj") &&
                       t.Ratio > 0.05 && t.Ratio < 8 &&
                       Math.Abs(Math.Log(Math.Max(0.05, t.Ratio) / Math.Max(0.05, ratio))) < 1.25)
            .Select(t => (Template: t,
                Score: Mismatch(component.Mask, t.Bits),
                White: white))
            .OrderBy(x => x.Score)
            .Take(4)
            .ToArray();
        // Up to four best matches are kept, ordered by mismatched cells out of 400; if even the
        // best exceeds 165, the shape yields nothing.
        if (matches.Length == 0 || matches[0].Score > 165) return [];
        var candidates = new List<RecognitionCandidate>(matches.Length);
        foreach (var m in matches)
        {
            var name = AndroidNativeContract.NativeNameMap.TryGetValue(m.Template.Name, out var mapped)
                ? mapped
                : m.Template.Name;
            var nativeCode = Array.IndexOf(AndroidNativeContract.NativeMapNamesWithKing, m.Template.Name);
            // Suit names and "j"/"wj" are flagged uncertain when the centre's byte 2 exceeds its
            // byte 0 by more than 28.
            var suitUncertain = (name.StartsWith("suit_", StringComparison.Ordinal) ||
                                 name is "j" or "wj") &&
                                m.White.Red > m.White.Green + 28;
            var uncertain = suitUncertain
                ? 1
                : 0;
            var rect = ImageRect.Xywh(component.Left, component.Top, component.Width, component.Height);
            candidates.Add(new RecognitionCandidate(name, name, rect, m.Score, uncertain,
                Math.Max(0, m.Score), true, channel, Math.Max(0, nativeCode)));
        }
        return candidates;
    }

    /// <summary>
    /// Labels 4-connected pixels darker than the threshold with a breadth-first flood fill. Seeds
    /// are taken only from pixels at least 2 away from each edge, but a fill may spread to the
    /// border.
    /// </summary>
    private List<Component> Components(int width, int height, int threshold)
    {
        var mask = ArrayPool<byte>.Shared.Rent(width * height);
        Array.Clear(mask, 0, width * height);
        try
        {
            for (var i = 0; i < width * height; i++) mask[i] = (byte)(_gray[i] < threshold ? 1 : 0);
            var result = new List<Component>();
            // The queue holds at most 300000 entries; once it is full, further neighbours are
            // still cleared from the mask but not visited, so area and bounds cover only the
            // visited pixels.
            var queue = new int[Math.Min(width * height, 300_000)];
            for (var sy = 2; sy < height - 2; sy++)
            for (var sx = 2; sx < width - 2; sx++)
            {
                var start = sy * width + sx;
                if (mask[start] == 0) continue;
                var head = 0;
                var tail = 0;
                queue[tail++] = start;
                // Clearing a pixel when it is queued ensures each pixel is counted once and never
                // seeds a second shape.
                mask[start] = 0;
                int left = sx, right = sx, top = sy, bottom = sy, area = 0;
                while (head < tail)
                {
                    var item = queue[head++];
                    var y = item / width;
                    var x = item - y * width;
                    area++;
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                    foreach (var n in new[] { x > 0 ? item - 1 : -1, x < width - 1 ? item + 1 : -1, item - width, item + width })
                    {
                        if (n < 0 || n >= width * height || mask[n] == 0) continue;
                        mask[n] = 0;
                        if (tail < queue.Length) queue[tail++] = n;
                    }
                }
                var componentW = right - left + 1;
                var componentH = bottom - top + 1;
                // Tiny, oversized or too-short shapes are dropped here, before their 20×20 masks
                // are built.
                if (area >= 8 && componentW <= _maxW && componentH <= _maxH && componentH >= _minH)
                    result.Add(new Component(left, top, componentW, componentH, area,
                        CropMask(left, top, componentW, componentH, width)));
                // Scanning stops once more than 4000 shapes have been collected for this
                // threshold.
                if (result.Count > 4000) return result;
            }
            return result;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(mask, true);
        }
    }

    /// <summary>
    /// Coordinates are clamped into the buffers so a centre sample cannot index outside them.
    /// </summary>
    private (int Red, int Green, int Gray) ChannelAt(int x, int y, int width)
    {
        var index = Math.Clamp(y, 0, Math.Max(0, _gray.Length / Math.Max(1, width) - 1)) * width +
                    Math.Clamp(x, 0, width - 1);
        return (_blue[index], _green[index], _gray[index]);
    }

    /// <summary>
    /// Resamples the shape's box onto a 20×20 grid by taking the pixel at each cell centre, with a
    /// fixed cut at gray 128 rather than the pass threshold. For example, with w = 10, column 0
    /// reads offset 0 and column 19 reads offset 9.
    /// </summary>
    private byte[] CropMask(int left, int top, int w, int h, int stride)
    {
        const int size = AndroidNativeContract.NativeTemplateGridSize;
        var output = new byte[AndroidNativeContract.NativeTemplateBitCount];
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            var sx = left + Math.Clamp((int)((x + .5) * w / size), 0, w - 1);
            var sy = top + Math.Clamp((int)((y + .5) * h / size), 0, h - 1);
            output[y * size + x] = (byte)(_gray[sy * stride + sx] < 128 ? 1 : 0);
        }
        return output;
    }

    /// <summary>
    /// Both arrays must hold at least 400 cells; the result is the count of differing cells.
    /// </summary>
    private static int Mismatch(byte[] a, byte[] b)
    {
        var score = 0;
        for (var i = 0; i < AndroidNativeContract.NativeTemplateBitCount; i++) if (a[i] != b[i]) score++;
        return score;
    }

    /// <summary>
    /// Only exact "1", "true", "TRUE", "yes" or "YES" after trimming count as true; "True" is false
    /// here, unlike ParseBool.
    /// </summary>
    private static bool TruthString(string value)
    {
        var text = value.Trim();
        return text == "1" || text == "true" || text == "TRUE" || text == "yes" || text == "YES";
    }

    /// <summary>
    /// Walks every source pixel and writes it to its rotated position in a buffer that is
    /// sourceHeight wide for 90 and 270. For example, at 90 a 4×2 source's pixel (0,0) lands at
    /// (1,0) in the 2×4 result.
    /// </summary>
    private static void RotateToUpright(
        byte[] source,
        int sourceWidth,
        int sourceHeight,
        byte[] destination,
        int orientation)
    {
        for (var outY = 0; outY < sourceHeight; outY++)
        {
            for (var outX = 0; outX < sourceWidth; outX++)
            {
                var (inX, inY) = orientation switch
                {
                    90 => (sourceHeight - 1 - outY, outX),
                    180 => (sourceWidth - 1 - outX, sourceHeight - 1 - outY),
                    270 => (outY, sourceWidth - 1 - outX),
                    _ => (outX, outY),
                };
                var sourceOffset = (outY * sourceWidth + outX) * 4;
                var destinationOffset = (inY * (orientation is 90 or 270 ? sourceHeight : sourceWidth) + inX) * 4;
                source.AsSpan(sourceOffset, 4).CopyTo(destination.AsSpan(destinationOffset, 4));
            }
        }
    }

    private static IReadOnlyList<Template> LoadTemplates(string path)
    {
        lock (TemplateLock)
        {
            if (TemplateCache.TryGetValue(path, out var cached)) return cached;
            // Each top-level property name becomes a template name, and each nested array under it
            // becomes one template; other rows are skipped.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var loaded = new List<Template>();
            foreach (var item in document.RootElement.EnumerateObject())
            {
                foreach (var row in item.Value.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Array) continue;
                    var values = row.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                    var cells = new byte[AndroidNativeContract.NativeTemplateBitCount];
                    var index = 0;
                    foreach (var value in values)
                    {
                        // Run-length decoding: a positive value writes that many 1 cells and a
                        // negative one that many 0 cells. For example, [3,-2,1] gives 1,1,1,0,0,1.
                        // Runs past 400 cells are cut, and unfilled cells stay 0.
                        var count = Math.Abs(value);
                        var bit = (byte)(value > 0 ? 1 : 0);
                        for (var i = 0; i < count && index < cells.Length; i++) cells[index++] = bit;
                    }
                    var filled = cells.Count(x => x != 0);
                    // Templates with fewer than 2 set cells are discarded.
                    if (filled < 2) continue;
                    loaded.Add(new Template(item.Name, cells, filled, Aspect(cells)));
                }
            }
            // The cached list is stored even when empty; callers other than Config then throw on
            // an empty list.
            TemplateCache[path] = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// Returns the width-to-height ratio of the set cells' bounding box. For example, cells
    /// spanning x 5–14 and y 2–17 give 10/16 = 0.625; a grid with no set cells returns 1.
    /// </summary>
    private static double Aspect(byte[] cells)
    {
        const int size = AndroidNativeContract.NativeTemplateGridSize;
        int minX = size, maxX = 0, minY = size, maxY = 0;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            if (cells[y * size + x] == 0) continue;
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
        }
        return maxY >= minY ? (maxX - minX + 1.0) / (maxY - minY + 1.0) : 1;
    }

    /// <summary>
    /// Returns the pooled buffers once; later calls do nothing, Read throws and Set ignores input.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_gray.Length != 0) ArrayPool<byte>.Shared.Return(_gray, true);
        if (_blue.Length != 0) ArrayPool<byte>.Shared.Return(_blue, true);
        if (_green.Length != 0) ArrayPool<byte>.Shared.Return(_green, true);
        _gray = Array.Empty<byte>();
        _blue = Array.Empty<byte>();
        _green = Array.Empty<byte>();
    }

    /// <summary>
    /// Bits is a 20×20 grid indexed y * 20 + x, Filled counts its set cells, and Ratio comes from
    /// Aspect.
    /// </summary>
    private sealed record Template(string Name, byte[] Bits, int Filled, double Ratio);
    /// <summary>
    /// Mask is the shape's 20×20 resample from CropMask, in the same layout as Template.Bits.
    /// </summary>
    private sealed record Component(int Left, int Top, int Width, int Height, int Area, byte[] Mask);
}
