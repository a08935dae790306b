/*
 * Normalizes pasted redemption text, picks a code out of it, and derives the membership tier and
 * an uppercase channel prefix from that code. Every method runs its input through Normalize first,
 * so null becomes empty and spacing and case never matter.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace DorreRio.App.Models;

/// <summary>Formats codes by removing whitespace and lowercasing them; code shape is never validated.</summary>
public static class RedemptionRules
{
    public static string Normalize(string value) => new string((value ?? "").Where(static c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Returns the first lowercase alphanumeric token longer than ten characters that contains at least one separator
    /// ('3', '7', 'x' or 'y'); otherwise the normalized text is returned unchanged.
    /// </summary>
    public static string Extract(string value)
    {
        var text = Normalize(value);
        // The pattern alone accepts ten-character tokens, and the length check below raises the
        // minimum to eleven. For example, "ab3defghij" is skipped while "ab3defghijk" is returned.
        foreach (Match match in Regex.Matches(text, "[a-z][a-z0-9]{9,}"))
            if (match.Value.Length > 10 && match.Value.Any(static c => c is '3' or '7' or 'x' or 'y')) return match.Value;
        return text;
    }

    /// <summary>
    /// Anything not ending in "svip", including empty text, counts as Vip.
    /// </summary>
    public static MembershipTier Tier(string code) => Normalize(code).EndsWith("svip", StringComparison.Ordinal)
        ? MembershipTier.Svip : MembershipTier.Vip;

    public static string Channel(string code)
    {
        var text = Normalize(code);
        var separator = text.IndexOfAny(['3', '7', 'x', 'y']);
        // Example: "ab7cd" gives "AB". With no separator, the whole normalized text is uppercased.
        return (separator >= 0 ? text[..separator] : text).ToUpperInvariant();
    }
}
