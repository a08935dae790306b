/*
 * Gives each chat sender a one-letter badge with a background colour taken from a fixed table of
 * 26 colours, one per letter A to Z. The badges are built once and shared.
 */
using System.Windows.Media;
namespace DorreRio.App.Services;
public sealed class CustomerChatAvatar
{
    private static readonly CustomerChatAvatar[] Styles = CreateStyles();
    public string Letter { get; }
    public Brush Background { get; }
    private CustomerChatAvatar(char letter, uint rgb)
    {
        Letter = letter.ToString();
        // Takes the red, green and blue bytes from bits 16–23, 8–15 and 0–7. Freezing lets the
        // shared brush be used from any thread.
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        Background = brush;
    }
    /// <summary>
    /// Uses the first ASCII letter in the name, ignoring case. For example, "3bob" yields 'b',
    /// index 1, badge "B". Names with no ASCII letter, or null, get the "A" badge.
    /// </summary>
    public static CustomerChatAvatar FromSender(string? sender)
    {
        foreach (var character in sender ?? "")
        {
            if (character >= 'A' && character <= 'Z') return Styles[character - 'A'];
            if (character >= 'a' && character <= 'z') return Styles[character - 'a'];
        }
        return Styles[0];
    }
    private static CustomerChatAvatar[] CreateStyles() =>
        new uint[]
        {
            0x2563EB, 0x047857, 0xC2410C, 0x7C3AED, 0x0E7490, 0xBE185D, 0x4338CA, 0xB91C1C, 0x4D7C0F, 0x0369A1,
            0xA21CAF, 0x92400E, 0x0F766E, 0x6D28D9, 0xBE123C, 0x1D4ED8, 0x15803D, 0x9A3412, 0x6B21A8, 0x155E75,
            0x9D174D, 0x3730A3, 0x991B1B, 0x3F6212, 0x075985, 0x475569,
        }
            .Select((rgb, index) => new CustomerChatAvatar((char)('A' + index), rgb))
            .ToArray();
}
