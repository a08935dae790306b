/*
 * Holds the screen regions and reading settings for one platform, built either from a split text
 * row by Parse or from player-count defaults, then converted with ToPixels for a given frame size.
 */
using System.Globalization;
using DorreRio.App.Recognition;

namespace DorreRio.App.Models;

public sealed record PlatformRecognitionConfig(
    ImageRect Top, ImageRect Left, ImageRect Right, ImageRect Bottom, ImageRect MingPaiLine,
    ImageRect ShouPaiLine, int Program, double ChupaiRate, int Graysets, string Prevent, int ColorOffset,
    string CardDes, int Bomb3, int IsblackRed, int IsblueGreenBg, int Kingchange)
{
    public static PlatformRecognitionConfig? Parse(string[] f)
    {
        int Int(int i) => i < f.Length && int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
        // Rows must have 16 to 19 fields; f[0], f[1] and f[11] are never read, and a 16-field row
        // leaves the last three ints 0 through Int.
        if (f.Length is < 16 or > 19) return null;
        var rects = new ImageRect[6];
        for (int i = 0; i < 6; i++) if (!ImageRect.TryParse(f[i + 2], out rects[i])) return null;
        // A missing, non-finite or non-positive rate falls back to 1.0.
        double rate = double.TryParse(f[9], NumberStyles.Float, CultureInfo.InvariantCulture, out double r) && double.IsFinite(r) && r > 0 ? r : 1.0;
        return new PlatformRecognitionConfig(rects[0], rects[1], rects[2], rects[3], rects[4], rects[5], Int(8), rate, Int(10), f[12], Int(13), f[14], Int(15), Int(16), Int(17), Int(18));
    }

    public static PlatformRecognitionConfig Default(int players, bool ddz)
    {
        ImageRect top = default, left = default, right = default;
        ImageRect bottom, my, shou;
        // Any count other than 2 or 3 gets the four-player layout; two-player leaves Left and
        // Right default, and ddz only moves the top region and MingPaiLine edge from 1 to 8.
        if (players == 2)
        {
            top = new(10, ddz ? 8 : 1, 90, 36);
            bottom = new(20, 38, 80, 60);
            (my, shou) = (new ImageRect(1, 0, 99, ddz ? 8 : 1), new ImageRect(1, 50, 99, 90));
        }
        else if (players == 3)
        { left = new(9, 10, 38, 62); right = new(62, 10, 91, 62); bottom = new(40, 32, 60, 61); (my, shou) = (new ImageRect(1, 0, 99, 10), new ImageRect(1, 50, 99, 92)); }
        else
        { top = new(38, 2, 80, 32); left = new(9, 15, 38, 55); right = new(62, 15, 91, 55); bottom = new(40, 30, 60, 70); (my, shou) = (new ImageRect(1, 0, 99, 2), new ImageRect(1, 40, 99, 92)); }
        return new PlatformRecognitionConfig(top, left, right, bottom, my, shou, 0, 1.0, 0, "", 0, "0", 0, 0, 0, 0);
    }

    /// <summary>
    /// Only the six regions go through ImageRect.Scale; every other setting is copied unchanged by
    /// the with expression.
    /// </summary>
    public PlatformRecognitionConfig ToPixels(int width, int height) => this with { Top = Top.Scale(width, height), Left = Left.Scale(width, height), Right = Right.Scale(width, height), Bottom = Bottom.Scale(width, height), MingPaiLine = MingPaiLine.Scale(width, height), ShouPaiLine = ShouPaiLine.Scale(width, height) };
}

/// <summary>
/// Reads platforms.txt: one platform a line, its fields separated by '|' (name, type, the six
/// regions as {x,y,w,h}, then the reading settings PlatformRecognitionConfig.Parse takes). Blank
/// lines, lines starting with '#' and rows that don't parse are skipped.
/// </summary>
public static class PlatformConfigParser
{
    public static IEnumerable<PlatformEntry> Parse(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var row = line.Trim();
            if (row.Length == 0 || row.StartsWith('#')) continue;
            var fields = row.Split('|').Select(field => field.Trim()).ToArray();
            if (fields.Length >= 2 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var type)
                && PlatformRecognitionConfig.Parse(fields) is { } config)
                yield return new PlatformEntry(fields[0], type, "", "", "", config);
        }
    }
}
