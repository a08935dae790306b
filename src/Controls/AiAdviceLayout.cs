/*
 * Builds formatted text for card recommendations and computes an advice window width wide enough
 * for the widest content at a given font size and border. Cards styles the segments of a single
 * FormattedText in place. WindowWidth measures every rank through Cards and caches the total for
 * each font and border pair.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DorreRio.App.AI;
using DorreRio.App.Support;
using DorreRio.App.ViewModels;

namespace DorreRio.App.Controls;

/// <summary>Text metrics used to size the advice windows to their content.</summary>
internal static class AiAdviceLayout
{
    public const double HorizontalPadding = 8;
    public const double CardMetricGap = 8;
    /// <summary>
    /// Cache of computed window widths, keyed by font size and border thickness.
    /// </summary>
    private static readonly ConcurrentDictionary<(double Font, double Border), double> Widths = new();

    /// <summary>
    /// Bold takes precedence over light, and light maps to Medium weight.
    /// </summary>
    public static FormattedText Format(string text, double size, Brush color, bool light, bool bold, double pixelsPerDip) => new(
        text, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
        new Typeface(CardBarFonts.Regular, FontStyles.Normal, bold ? FontWeights.Bold : light ? FontWeights.Medium : FontWeights.Normal, FontStretches.Normal),
        size, color, pixelsPerDip);

    /// <summary>Colors emphasized segments red and draws segments containing '王' in the label font.</summary>
    public static FormattedText Cards(AlphaRecommendation item, double size, bool light, double pixelsPerDip, Brush passBrush)
    {
        // An empty action is drawn as the bold pass text in passBrush.
        if (item.Action.Length == 0) return Format("不要", size, passBrush, light, true, pixelsPerDip);
        var segments = AlphaSupport.CardSegments(item);
        var text = Format(string.Concat(segments.Select(static r => r.Text)), size,
            new SolidColorBrush(Color.FromRgb(0, 153, 102)), light, true, pixelsPerDip);
        // offset tracks where each segment starts in the concatenated text, so each style range
        // covers exactly its own segment.
        var offset = 0;
        foreach (var segment in segments)
        {
            if (segment.Style == AlphaHintStyle.Emphasis) text.SetForegroundBrush(Brushes.Red, offset, segment.Text.Length);
            if (segment.Text.Contains('王'))
            {
                text.SetFontFamily(CardBarFonts.Label, offset, segment.Text.Length);
                text.SetFontWeight(FontWeights.Normal, offset, segment.Text.Length);
            }
            offset += segment.Text.Length;
        }
        return text;
    }

    public static double WindowWidth(double fontSize, double border)
        => Widths.GetOrAdd((fontSize, border), static key =>
        {
            // Widest single rank, measured at scale 1 with ranks preserved.
            var card = "3456789TJQKA2XD".Max(token => Cards(new(token.ToString()) { PreserveCardRanks = true }, key.Font, false, 1, Brushes.Black).WidthIncludingTrailingWhitespace);
            // Widest of the index prefixes 1 to 3 at 80% of the font size, measured in both
            // weights.
            var winRate = new[] { false, true }.Max(light => Enumerable.Range(1, 3).Max(index =>
                Format($"{index}  ", key.Font * .8, Brushes.Black, light, false, 1).WidthIncludingTrailingWhitespace));
            var footer = Format("胜率 100%", key.Font, Brushes.Black, false, true, 1).WidthIncludingTrailingWhitespace;
            // Example: winRate 20, card 12, footer 70 and border 1 give ceil(20 + 180 + 8 + 70 +
            // 16 + 2 + 2) = 298.
            return Math.Ceiling(winRate + card * 15 + CardMetricGap + footer + HorizontalPadding * 2 + key.Border * 2 + 2);
        });
}
