/*
 * Draws the AI hint above the card bar with AiAdviceLayout: a status line, the bid with both win
 * rates, or up to three recommended plays, each with its index, its cards and its win rate.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DorreRio.App.AI;

namespace DorreRio.App.Controls;

public sealed class AiAdviceText : FrameworkElement
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(nameof(Hint), typeof(AlphaHint),
        typeof(AiAdviceText), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IsLightProperty = DependencyProperty.Register(nameof(IsLight), typeof(bool),
        typeof(AiAdviceText), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(AiAdviceText),
        new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public AlphaHint? Hint { get => (AlphaHint?)GetValue(HintProperty); set => SetValue(HintProperty, value); }
    public bool IsLight { get => (bool)GetValue(IsLightProperty); set => SetValue(IsLightProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    protected override void OnRender(DrawingContext context)
    {
        if (Hint is not { } hint) return;
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var brush = IsLight ? new SolidColorBrush(Color.FromRgb(0x41, 0x51, 0x63)) : Brushes.White;
        var padding = AiAdviceLayout.HorizontalPadding;
        var top = padding;
        FormattedText Text(string text, double scale = 1, bool bold = false) =>
            AiAdviceLayout.Format(text, FontSize * scale, brush, IsLight, bold, dip);
        void Line(params FormattedText[] parts)
        {
            var left = padding;
            foreach (var part in parts)
            {
                context.DrawText(part, new Point(left, top + (FontSize - part.Height) / 2));
                left += part.WidthIncludingTrailingWhitespace + AiAdviceLayout.CardMetricGap;
            }
            top += FontSize * 1.5;
        }
        static string Rate(double? rate) => rate is { } value ? $"胜率 {value:P0}" : "";

        switch (hint.Kind)
        {
            case AlphaHintKind.Recommendations:
                foreach (var (item, index) in hint.Recommendations.Take(3).Select((item, index) => (item, index)))
                    Line(Text($"{index + 1}  ", .8), AiAdviceLayout.Cards(item, FontSize, IsLight, dip, brush), Text(Rate(item.WinRate), 1, true));
                break;
            case AlphaHintKind.Landlord:
                Line(Text($"建议叫{hint.Bid}分", 1, true));
                Line(Text("地主" + Rate(hint.LandlordWinRate)), Text("农民" + Rate(hint.FarmerWinRate)));
                break;
            default:
                Line(Text(hint.StatusText, 1, true));
                break;
        }
    }
}
