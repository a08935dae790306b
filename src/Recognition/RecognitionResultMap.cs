/*
 * Turns a RecognitionFrame back into the flat string map that the parser reads, with candidate
 * rows serialized as a JSON string under "cards". FromFrame keeps the frame's own metadata.
 * FromNativeFrame starts from that map and overrides size, timestamp, flags and uid for the native
 * bridge.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DorreRio.App.Recognition;

public static class RecognitionResultMap
{
    public static IReadOnlyDictionary<string, string> FromFrame(RecognitionFrame frame, bool rotated = false)
    {
        // Each candidate's width is written one less than its rect width, floored at 0, so 10
        // becomes 9 and 0 stays 0; height is written as is. white is always "1", and all numbers
        // use the invariant culture.
        var cards = frame.Candidates.Select(row => row.Select(candidate => new Dictionary<string,string>{
            ["originalName"] = candidate.OriginalName,
            ["w"] = AndroidNativeContract.FormatNumber(Math.Max(0, candidate.Rect.Width - 1)),
            ["h"] = AndroidNativeContract.FormatNumber(candidate.Rect.Height),
            ["efs"] = candidate.Efs.ToString(CultureInfo.InvariantCulture),
            ["x"] = AndroidNativeContract.FormatNumber(candidate.Rect.Left),
            ["red"] = candidate.Red.ToString(CultureInfo.InvariantCulture),
            ["index"] = candidate.Index.ToString(CultureInfo.InvariantCulture),
            ["y"] = AndroidNativeContract.FormatNumber(candidate.Rect.Top),
            ["pfrt"] = candidate.Pfrt.ToString(CultureInfo.InvariantCulture),
            ["reliable"] = candidate.Reliable.ToString(CultureInfo.InvariantCulture),
            ["name"] = candidate.Name,
            ["white"] = "1",
        }).ToArray()).ToArray();
        // t keeps up to eight decimals, so 1.5 stays "1.5" and 2.0 becomes "2"; ro is true if
        // either the caller or the frame says rotated.
        return new Dictionary<string, string>(StringComparer.Ordinal) {
            ["cards"] = JsonSerializer.Serialize(cards),
            ["w"] = frame.Width.ToString(CultureInfo.InvariantCulture),
            ["h"] = frame.Height.ToString(CultureInfo.InvariantCulture),
            ["t"] = frame.Timestamp.ToString("0.########", CultureInfo.InvariantCulture),
            ["isBlack"] = frame.IsBlack ? "true" : "false",
            ["ro"] = rotated || frame.Rotated ? "true" : "false",
            ["uid"] = frame.Uid,
        };
    }

    public static IReadOnlyDictionary<string,string> FromNativeFrame(RecognitionFrame frame, string uid, int? nativeWidth = null, int? nativeHeight = null)
    {
        var values = new Dictionary<string,string>(FromFrame(frame), StringComparer.Ordinal);
        values["w"] = (nativeWidth ?? frame.Width).ToString(CultureInfo.InvariantCulture);
        values["h"] = (nativeHeight ?? frame.Height).ToString(CultureInfo.InvariantCulture);
        // The native map carries the integer Sequence as t in place of the fractional timestamp.
        values["t"] = frame.Sequence.ToString(CultureInfo.InvariantCulture);
        values["isBlack"] = "0";
        values["ro"] = "0";
        // A null uid becomes an empty string, so every value in the map is non-null.
        values["uid"] = uid ?? string.Empty;
        return values;
    }
}
