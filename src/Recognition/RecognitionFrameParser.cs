/*
 * Turns a recognizer's string map, or JSON text holding one, into a RecognitionFrame. The map's
 * "cards" entry is itself JSON: an array of rows, each an array of card objects, which are read
 * into candidates and checked against the image bounds. The other keys give frame size, timestamp,
 * flags and uid. Each of these is read through lenient helpers that fall back to defaults instead
 * of throwing, so parsing fails only on malformed JSON.
 */
using System.Globalization;
using System.Text.Json;

namespace DorreRio.App.Recognition;

public static class RecognitionFrameParser
{
    /// <summary>
    /// Deserialization throws JsonException on bad JSON or any non-string value, and a literal null
    /// document is reported the same way.
    /// </summary>
    public static RecognitionFrame Parse(string json, int width, int height)
        => Parse(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? throw new JsonException("Empty recognition result"), width, height);

    public static RecognitionFrame Parse(IReadOnlyDictionary<string, string> map, int width, int height)
    {
        var rows = new List<IReadOnlyList<RecognitionCandidate>>();
        if (map.TryGetValue("cards", out var cardsJson) && !string.IsNullOrWhiteSpace(cardsJson))
        {
            using var doc = JsonDocument.Parse(cardsJson);
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                var candidates = new List<RecognitionCandidate>();
                foreach (var item in row.EnumerateArray())
                {
                    var name = GetString("name", item);
                    var rect = ImageRect.Xywh(GetDouble("x", item), GetDouble("y", item), GetDouble("w", item), GetDouble("h", item));
                    // A candidate is skipped if it has no name or an empty rect, or if its rect
                    // starts above or left of the image or ends more than one pixel past the width
                    // or height; for width 100, a Right of 101 passes and 101.5 does not.
                    if (name.Length == 0 || rect.IsEmpty || rect.Left < 0 || rect.Top < 0 || rect.Right > width + 1 || rect.Bottom > height + 1) continue;
                    // A numeric reliable is truncated (2.9 gives 2), JSON true gives 1, and
                    // strings, false or a missing key give 0.
                    var reliable = item.TryGetProperty("reliable", out var reliableElement) ? reliableElement.ValueKind switch
                    {
                        JsonValueKind.Number => (int)reliableElement.GetDouble(),
                        JsonValueKind.True => 1,
                        _ => 0,
                    } : 0;
                    candidates.Add(new RecognitionCandidate(name, GetString("originalName", item), rect, (int)GetDouble("efs", item), (int)GetDouble("red", item), reliable, GetString("white", item) is "1" or "true" or "True", (int)GetDouble("pfrt", item), (int)GetDouble("index", item)));
                }
                // Rows whose candidates were all filtered out are dropped, so row positions may
                // not match the input.
                if (candidates.Count > 0) rows.Add(candidates.ToArray());
            }
        }
        // Sequence is the timestamp rounded to a long, so t of 12.6 gives 13; w and h fall back to
        // the caller's size when missing or not integers.
        var timestamp = Number("t", 0d, map);
        return new RecognitionFrame(Number("w", width, map), Number("h", height, map), (long)Math.Round(timestamp), Flag("isBlack", map), rows, timestamp, Flag("ro", map), map.TryGetValue("uid", out var uid) ? uid : AndroidNativeContract.DefaultUid);
    }

    private static int Number(string key, int fallback, IReadOnlyDictionary<string, string> map)
        => map.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;

    private static double Number(string key, double fallback, IReadOnlyDictionary<string, string> map)
        => map.TryGetValue(key, out var value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed) ? parsed : fallback;

    /// <summary>
    /// Accepts 1, true or yes in any letter case, ignoring surrounding spaces; anything else,
    /// including a missing key, is false.
    /// </summary>
    private static bool Flag(string key, IReadOnlyDictionary<string, string> map)
        => map.TryGetValue(key, out var value) && value.Trim().ToLowerInvariant() is "1" or "true" or "yes";

    private static string GetString(string key, JsonElement element)
        => element.TryGetProperty(key, out var value) ? value.ToString() : "";

    /// <summary>
    /// Missing keys, non-numeric text and infinities all read as 0; numbers written as JSON strings
    /// also parse, because GetString returns the raw text.
    /// </summary>
    private static double GetDouble(string key, JsonElement element)
        => double.TryParse(GetString(key, element), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : 0;
}
