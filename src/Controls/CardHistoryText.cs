/*
 * Draws one line of colored text runs that shrinks its font to fit the width and, if it is still
 * too wide, drops characters from the start behind a leading ellipsis. OnRender joins the runs'
 * text and builds a FormattedText with each run's brush and font over its range. It then picks a
 * size with ResolveFontSize or the CompleteCentered scaling and binary-searches how many leading
 * characters to drop. The parent sets the width, since measuring asks for none.
 */
using System.Windows;
using System.Windows.Media;
using DorreRio.App.ViewModels;

namespace DorreRio.App.Controls;

public sealed class CardHistoryText : FrameworkElement
{
    public static readonly DependencyProperty RunsProperty = DependencyProperty.Register(nameof(Runs), typeof(IReadOnlyList<CardBarTextRun>), typeof(CardHistoryText), new FrameworkPropertyMetadata(default(IReadOnlyList<CardBarTextRun>), FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(CardHistoryText), new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty IsLightProperty = DependencyProperty.Register(nameof(IsLight), typeof(bool), typeof(CardHistoryText), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CompleteCenteredProperty = DependencyProperty.Register(nameof(CompleteCentered), typeof(bool), typeof(CardHistoryText), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public IReadOnlyList<CardBarTextRun> Runs { get => (IReadOnlyList<CardBarTextRun>)GetValue(RunsProperty); set => SetValue(RunsProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public bool IsLight { get => (bool)GetValue(IsLightProperty); set => SetValue(IsLightProperty, value); }
    public bool CompleteCentered { get => (bool)GetValue(CompleteCenteredProperty); set => SetValue(CompleteCenteredProperty, value); }

    /// <summary>
    /// Scales the base size by the ratio of usable width (four units less) to the width measured at
    /// base size, clamped between 4 and baseSize. For example, width 100, measured 192 and base 14
    /// give 14 × 96 / 192 = 7. A zero or negative width returns baseSize.
    /// </summary>
    internal static double ResolveFontSize(double width, double measuredWidth, double baseSize) => measuredWidth <= 0 || width <= 0 ? baseSize : Math.Max(4, Math.Min(baseSize, baseSize * Math.Max(0, width - 4) / measuredWidth));

    /// <summary>
    /// Asks for zero width so the parent decides the line's width, and for font height plus 2,
    /// capped by the available height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, Math.Min(availableSize.Height, FontSize + 2));

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var runs = Runs;
        if (runs is null || runs.Count <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
        var text = string.Concat(runs.Select(run => run.Text));
        if (text.Length == 0) return;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The value is either the whole text (skip 0) or an ellipsis followed by the text from
        // index skip on. The first run's brush colors everything, including the ellipsis, and then
        // each run recolors the characters it has left, shifted one place past the ellipsis.
        // Example: runs "AB" and "CDE" with skip 3 give "…DE"; the first run has nothing left, and
        // the second covers positions 1–2.
        FormattedText Format(string value, double size, int skip)
        {
            var result = new FormattedText(value, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, new Typeface(CardBarFonts.Regular, FontStyles.Normal, IsLight ? FontWeights.Medium : FontWeights.Normal, FontStretches.Normal), size, (Brush)new BrushConverter().ConvertFromString(runs[0].Color)!, pixelsPerDip);
            var start = skip != 0 ? 1 : 0;
            var textIndex = 0;
            foreach (var run in runs)
            {
                var runSkip = Math.Max(skip - textIndex, 0);
                var count = run.Text.Length - runSkip;
                textIndex += run.Text.Length;
                if (count <= 0) continue;
                result.SetForegroundBrush((Brush)new BrushConverter().ConvertFromString(run.Color)!, start, count);
                // Label-font runs reset the weight to Normal, overriding the Medium weight that
                // IsLight sets.
                if (run.UseLabelFont) { result.SetFontFamily(CardBarFonts.Label, start, count); result.SetFontWeight(FontWeights.Normal, start, count); }
                start += count;
            }
            return result;
        }
        var measured = Format(text, FontSize, 0);
        // Centered mode scales by the smaller of the width and height ratios, never above FontSize
        // or below 0.1. Otherwise only the width counts, and centered text is never trimmed.
        var size = CompleteCentered ? Math.Max(0.1, FontSize * Math.Min(1, Math.Min(Math.Max(0, ActualWidth - 4) / Math.Max(0.1, measured.WidthIncludingTrailingWhitespace), ActualHeight / Math.Max(0.1, measured.Height)))) : ResolveFontSize(ActualWidth, measured.WidthIncludingTrailingWhitespace, FontSize);
        var formatted = Format(text, size, 0);
        if (!CompleteCentered && formatted.WidthIncludingTrailingWhitespace > ActualWidth)
        {
            // Finds the fewest leading characters, at least one, whose removal lets the ellipsis
            // plus the rest fit, assuming a shorter tail is never wider. If nothing fits, low
            // reaches text.Length and only the ellipsis is drawn.
            var low = 1;
            var high = text.Length;
            while (low < high)
            {
                var middle = (low + high) / 2;
                if (Format("…" + text[middle..], size, middle).WidthIncludingTrailingWhitespace > ActualWidth) low = middle + 1; else high = middle;
            }
            formatted = Format("…" + text[low..], size, low);
        }
        // The clip keeps text that is still too wide inside the element's bounds.
        drawingContext.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        drawingContext.DrawText(formatted, new Point(CompleteCentered ? Math.Max(0, (ActualWidth - formatted.WidthIncludingTrailingWhitespace) / 2) : 0, Math.Max(0, (ActualHeight - formatted.Height) / 2)));
        drawingContext.Pop();
    }
}
