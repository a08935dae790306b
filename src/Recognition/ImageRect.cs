/*
 * Immutable rectangle stored as edges, with helpers for overlap, union, padding, percent-to-pixel
 * scaling and parsing of an x,y,w,h text form; Scale treats each edge as a percentage, so 10 and
 * 50 on a width of 200 become 20 and 100.
 */
using System.Globalization;

namespace DorreRio.App.Recognition;

/// Recognition layer geometry primitive
public readonly record struct ImageRect
{
    public double Left { get; init; }
    public double Top { get; init; }
    public double Right { get; init; }
    public double Bottom { get; init; }

    public ImageRect(double Left, double Top, double Right, double Bottom)
    {
        this.Left = Left; this.Top = Top; this.Right = Right; this.Bottom = Bottom;
    }

    /// <summary>
    /// Width and Height are clamped to zero, so an inverted rectangle counts as empty rather than
    /// negative.
    /// </summary>
    public double Width => Math.Max(0, Right - Left);
    public double Height => Math.Max(0, Bottom - Top);
    public double Area => Width * Height;
    public double CenterX => (Left + Right) / 2;
    public double CenterY => (Top + Bottom) / 2;
    public bool IsEmpty => Area <= 0;

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not intersect.
    /// </summary>
    public bool Intersects(ImageRect other) =>
        Left < other.Right && other.Left < Right && Top < other.Bottom && other.Top < Bottom;

    public ImageRect Intersection(ImageRect other)
    {
        // Returns the all-zero default when there is no overlap, which IsEmpty reports as empty.
        if (!Intersects(other)) return default;
        return new ImageRect(
            Math.Max(Left, other.Left),
            Math.Max(Top, other.Top),
            Math.Min(Right, other.Right),
            Math.Min(Bottom, other.Bottom));
    }

    /// <summary>
    /// An empty side acts as the identity, so its edges never stretch the result.
    /// </summary>
    public ImageRect Union(ImageRect other) => IsEmpty ? other :
        other.IsEmpty ? this : new ImageRect(
            Math.Min(Left, other.Left), Math.Min(Top, other.Top),
            Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));

    /// <summary>
    /// Negative padding shrinks the rectangle; Width and Height clamp at zero.
    /// </summary>
    public ImageRect Expand(double x, double y) =>
        new(Left - x, Top - y, Right + x, Bottom + y);

    /// Convert percentage coordinates to pixels on a width x height image.
    public ImageRect Scale(double width, double height) =>
        new(Left * width / 100, Top * height / 100, Right * width / 100, Bottom * height / 100);

    /// <summary>
    /// Builds a rectangle from an origin and a size, so (1,2,3,4) has Right 4 and Bottom 6.
    /// </summary>
    public static ImageRect Xywh(double x, double y, double w, double h) =>
        new(x, y, x + w, y + h);

    /// Parses `{x,y,w,h}`, ignoring the braces
    public static bool TryParse(string value, out ImageRect rect)
    {
        rect = default;
        var parts = value.Replace("{", "", StringComparison.Ordinal)
            .Replace("}", "", StringComparison.Ordinal).Split(',');
        // Anything other than exactly four comma-separated values is rejected.
        if (parts.Length != 4) return false;
        var values = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || !double.IsFinite(values[i])) return false;
        rect = Xywh(values[0], values[1], values[2], values[3]);
        // rect is already filled in when a negative width or height makes this return false.
        return values[2] >= 0 && values[3] >= 0;
    }

    public void Deconstruct(out double Left, out double Top, out double Right, out double Bottom)
    {
        Left = this.Left; Top = this.Top; Right = this.Right; Bottom = this.Bottom;
    }
}
