/*
 * Ranks platform entries against a free-text query by splitting the query into tokens, scoring
 * every entry per token, and returning only entries with a positive score, highest first. Each
 * token is checked as typed against the entry name and a combined text field, and as pinyin
 * against phonetic forms that PlatformTextIndex builds. The combined text and its phonetics are
 * computed lazily once per entry object and cached.
 */
using System.Text;
using System.Runtime.CompilerServices;

namespace DorreRio.App.Services;

public static class PlatformSearch
{
    /// <summary>
    /// Keyed by object reference rather than record equality, so a copy made with "with" gets its
    /// own cache entry, and an entry's cached fields go away once the entry is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Models.PlatformEntry, SearchFields> Indexes = new();

    public static IReadOnlyList<Models.PlatformEntry> Search(IReadOnlyList<Models.PlatformEntry> entries, string query)
    {
        var keys = Split(query)
            .Select(text => (Text: text, Pinyin: PlatformTextIndex.Create(text).Pinyin)).ToArray();
        // An empty or whitespace-only query yields no tokens and therefore no results, rather than
        // every entry.
        if (keys.Length == 0)
            return [];
        return entries
            .Select(entry =>
            {
                var fields = Indexes.GetValue(entry, item =>
                {
                    var text = item.Aliases + item.Name + item.SearchTypeName + item.ConfigurationPath;
                    return new SearchFields(text, PlatformTextIndex.Create(text));
                });
                // Per token, a name hit adds 30 and a combined-text hit adds 10; the phonetic
                // checks add 2 for pinyin or else 1 for initials. For example, a token found in
                // the name and in the pinyin scores 30 + 10 + 2 = 42.
                var score = 0;
                foreach (var key in keys)
                {
                    if (Contains(entry.Name, key.Text)) score += 30;
                    if (Contains(fields.Text, key.Text)) score += 10;
                    // The initials are compared against the raw token, not its pinyin, and only
                    // when no pinyin match was found.
                    if (Contains(fields.Phonetics.Pinyin, key.Pinyin) || Contains(entry.Pinyin, key.Pinyin)) score += 2;
                    else if (Contains(fields.Phonetics.Initials, key.Text) || Contains(entry.Initials, key.Text)) score++;
                }
                return (Entry: entry, Score: score);
            }).Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score).Select(result => result.Entry).ToArray();
    }

    private static bool Contains(string text, string key) => text.Contains(key, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tokens break at whitespace and wherever the character class changes, and each CJK ideograph
    /// becomes its own token: "Xbox360" gives "Xbox" and "360", and "原神 pc" gives "原", "神" and
    /// "pc".
    /// </summary>
    private static IEnumerable<string> Split(string query)
    {
        var buffer = new StringBuilder();
        // -1 空白。0 非 CJK 字母、1 CJK、2 其他，分类之间强制分词，使
        // “Xbox360”这类无空格混合查询仍可同时匹配每个 token。
        var previousType = -1;
        foreach (var rune in query.EnumerateRunes())
        {
            var type = Rune.IsWhiteSpace(rune) ? -1 :
                Rune.IsLetter(rune) ? rune.Value is >= '\u4e00' and <= '\u9fff' ? 1 : 0 :
                2;
            if (type == -1 || type == 1 || type != previousType)
            {
                if (buffer.Length > 0) { yield return buffer.ToString(); buffer.Clear(); }
                if (type == 1) yield return rune.ToString();
                else if (type != -1) buffer.Append(rune);
            }
            else buffer.Append(rune);
            previousType = type;
        }
        if (buffer.Length > 0) yield return buffer.ToString();
    }

    private sealed record SearchFields(string Text, PlatformTextIndex Phonetics);
}
