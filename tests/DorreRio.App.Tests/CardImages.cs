using System.Text.Json;
using DorreRio.App.Recognition;

namespace DorreRio.App.Tests;

/// <summary>Draws cards' glyphs from the shipped templates into white BGRA frames.</summary>
public static class CardImages
{
    private static readonly Lazy<Dictionary<string, bool[]>> Glyphs = new(() =>
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(ManagedRecognizer.TemplatePath));
        return document.RootElement.EnumerateObject().ToDictionary(glyph => glyph.Name, glyph =>
            glyph.Value[0].EnumerateArray().SelectMany(run => Enumerable.Repeat(run.GetInt32() > 0, Math.Abs(run.GetInt32()))).ToArray());
    });

    public static byte[] Blank(int width, int height) => Enumerable.Repeat((byte)255, width * height * 4).ToArray();

    /// <summary>Draws a glyph at its template's 20×20 grid, each cell scale pixels wide.</summary>
    public static void Draw(byte[] frame, int width, string glyph, int left, int top, int scale = 2)
    {
        var cells = Glyphs.Value[glyph];
        for (var y = 0; y < 20 * scale; y++)
        for (var x = 0; x < 20 * scale; x++)
            if (cells[y / scale * 20 + x / scale])
                frame.AsSpan(((top + y) * width + left + x) * 4, 3).Clear();
    }
}
