using System.Text.RegularExpressions;
namespace DorreRio.App.Services;
public sealed record CustomerChatLink(int Start, int Length, Uri Uri);
public static class CustomerChatLinks
{
    /// <summary>
    /// The lookbehind blocks matches that start inside a word, after "@" or after "/". A match ends
    /// at whitespace, angle brackets, a double quote or common full-width punctuation. Matching
    /// times out after 100 ms.
    /// </summary>
    private static readonly Regex WebLinks = new(@"(?<![A-Za-z0-9_@/])(?:https?://|www\.)[^\s<>""\u3000，。！？；：、（）【】《》“”‘’]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    public static IReadOnlyList<CustomerChatLink> Find(string text)
    {
        var links = new List<CustomerChatLink>();
        try
        {
            foreach (Match match in WebLinks.Matches(text))
            {
                var value = TrimSentenceEnd(match.Value);
                var candidate = value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + value : value;
                var valid = Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && IsWebUri(uri) &&
                    uri.HostNameType is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6;
                if (valid && !uri!.Host.Equals("www.", StringComparison.OrdinalIgnoreCase)) links.Add(new(match.Index, value.Length, uri));
            }
        }
        catch (RegexMatchTimeoutException) { return []; }
        return links;
    }
    public static bool IsWebUri(Uri uri) => uri.IsAbsoluteUri && uri.Host.Length > 0 &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    private static string TrimSentenceEnd(string value)
    {
        // Each counter ends negative when the value has more closers than openers of that kind.
        var parentheses = 0;
        var brackets = 0;
        var braces = 0;
        foreach (var character in value)
        {
            switch (character)
            {
                case '(': parentheses++; break;
                case ')': parentheses--; break;
                case '[': brackets++; break;
                case ']': brackets--; break;
                case '{': braces++; break;
                case '}': braces--; break;
            }
        }
        var end = value.Length;
        while (end > 0)
        {
            var character = value[end - 1];
            if (".,;:!?…'".Contains(character)) { end--; continue; }
            if (character == ')' && parentheses < 0) { parentheses++; end--; continue; }
            if (character == ']' && brackets < 0) { brackets++; end--; continue; }
            if (character == '}' && braces < 0) { braces++; end--; continue; }
            break;
        }
        return value[..end];
    }
}
