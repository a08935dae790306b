/*
 * Turns text into a lowercase pinyin string and an initials string by looking up each
 * non-whitespace character in a syllable map that is loaded on first use. Characters without a map
 * entry pass through unchanged. A separate map feeds AndroidPinyin, which keeps whitespace and
 * converts only ideographs in the range it checks.
 */
using System.Text;

namespace DorreRio.App.Services;

internal sealed record PlatformTextIndex(string Pinyin, string Initials)
{
    private static readonly Lazy<Dictionary<string, string>> Syllables =
        new(() => Resources.ReadJson<Dictionary<string, string>>("pinyin-map"));
    private static readonly Lazy<Dictionary<string, string>> AndroidSyllables =
        new(() => Resources.ReadJson<Dictionary<string, string>>("android-pinyin-map"));

    /// <summary>
    /// Works on UTF-16 chars, so a character outside the basic plane is never matched and passes
    /// through as its two halves.
    /// </summary>
    internal static string AndroidPinyin(string text) => string.Concat(text.Select(c =>
        c is >= '\u4e00' and <= '\u9fa5' ?
            AndroidSyllables.Value.GetValueOrDefault(c.ToString(), c.ToString()) : c.ToString()));

    public static PlatformTextIndex Create(string text)
    {
        var pinyin = new StringBuilder();
        var initials = new StringBuilder();
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
                continue;
            var character = rune.ToString();
            var syllable = Syllables.Value.GetValueOrDefault(character, character);
            pinyin.Append(syllable);
            // The initials take the first character of each syllable, so a mapped ideograph
            // contributes its whole syllable to Pinyin but one letter to Initials, while an
            // unmapped "X" adds "x" to both after lowercasing.
            initials.Append(syllable[0]);
        }
        return new PlatformTextIndex(pinyin.ToString().ToLowerInvariant(), initials.ToString().ToLowerInvariant());
    }
}
