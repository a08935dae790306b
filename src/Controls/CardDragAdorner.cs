/*
 * The card that follows the pointer while the poker order is dragged, and the blue line that shows
 * where it will land. IsDragging dims the source card while it is away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorreRio.App.Controls;

public sealed class CardDragAdorner : Adorner, IDisposable
{
    public static readonly DependencyProperty IsDraggingProperty = DependencyProperty.RegisterAttached("IsDragging", typeof(bool),
        typeof(CardDragAdorner), new PropertyMetadata(false, (value, e) => { if (value is UIElement element) element.Opacity = (bool)e.NewValue ? .35 : 1; }));

    public static void SetIsDragging(DependencyObject value, bool dragging) => value.SetValue(IsDraggingProperty, dragging);

    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(41, 141, 255));
    private readonly AdornerLayer layer;
    private readonly Size size;
    private readonly string label;
    private readonly Point grabOffset;
    private Point position;
    private Rect? target;
    private bool insertAfter;

    public CardDragAdorner(UIElement adornedElement, Button source, string label, Point grabOffset, AdornerLayer layer) : base(adornedElement)
    {
        this.layer = layer;
        this.label = label;
        this.grabOffset = grabOffset;
        size = source.RenderSize;
        IsHitTestVisible = false;
        layer.Add(this);
    }

    /// <summary>The pointer's position in the adorned element.</summary>
    public void Move(Point point)
    {
        position = point;
        InvalidateVisual();
    }

    /// <summary>The card under the pointer, and whether the dragged card goes after it; null hides the line.</summary>
    public void ShowTarget(Rect? target, bool insertAfter)
    {
        this.target = target;
        this.insertAfter = insertAfter;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        if (target is { } rect)
        {
            var x = insertAfter ? rect.Right + 2 : rect.Left - 2;
            context.DrawRectangle(Line, null, new Rect(x - 1.5, rect.Top, 3, rect.Height));
        }
        var card = new Rect(position.X - grabOffset.X, position.Y - grabOffset.Y, size.Width, size.Height);
        context.PushOpacity(.85);
        context.DrawRoundedRectangle(Brushes.White, new Pen(Line, 1.5), card, 6, 6);
        var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Microsoft YaHei UI"), 18, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        context.DrawText(text, new Point(card.Left + (card.Width - text.Width) / 2, card.Top + (card.Height - text.Height) / 2));
        context.Pop();
    }

    public void Dispose() => layer.Remove(this);
}
