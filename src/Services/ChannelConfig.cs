/*
 * Reads sales-channel settings from the install folder. Load tries channel.json and then
 * data.json, and returns the first file whose root is an object with non-blank string "channel"
 * and "wx" values. An invalid OnlineCustomer is replaced with null rather than rejecting the file.
 * Missing, unreadable or malformed files fall through to the next one, and then to Default.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorreRio.App.Services
{
    /// <summary>
    /// Installation-bound sales channel configuration.
    /// </summary>
    /// <remarks>
    /// <paramref name="Wechat"/> and <paramref name="OnlineCustomer"/> are independent
    /// delivery instructions; this application recognizes either one.
    /// </remarks>
    public sealed record ChannelConfig(string Channel, string Tag,
        [property: JsonPropertyName("wx")] string Wechat,
        [property: JsonPropertyName("OnlineCustomer")] string? OnlineCustomer = null)
    {
        /// <summary>Non-sensitive defaults used when a binding file is absent or invalid.</summary>
        public static ChannelConfig Default { get; } = new("default", "", "example_wx");

        /// <summary>
        /// Gets a valid dedicated customer-service name only when the binder supplied one.
        /// </summary>
        public string? ValidOnlineCustomer
        {
            get
            {
                var trimmed = OnlineCustomer?.Trim();
                // Worked examples: " agent01 " trims to "agent01" and is returned. "a" is too
                // short and "ab cd" contains a space, so both return null.
                if (trimmed is not { Length: >= 2 and <= 128 } ||
                    trimmed.Any(char.IsWhiteSpace) || trimmed.Any(char.IsControl)) return null;
                return trimmed;
            }
        }

        /// <summary>
        /// Loads <c>channel.json</c> from the installation root, then compatible fallback
        /// <c>data.json</c>. Malformed bindings are ignored fail-soft.
        /// </summary>
        public static ChannelConfig Load(string? baseDirectory = null)
        {
            string root = baseDirectory ?? AppContext.BaseDirectory;
            foreach (string name in new[] { "channel.json", "data.json" })
            {
                try
                {
                    string path = Path.Combine(root, name);
                    // A missing file is skipped without any exception.
                    if (!File.Exists(path)) continue;

                    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                    if (document.RootElement.ValueKind != JsonValueKind.Object) continue;

                    // Field compares names case-insensitively and takes the first property with a
                    // string value, so "Channel" also matches. Properties with non-string values
                    // count as absent.
                    var channel = Field("channel");
                    var wechat = Field("wx");
                    // Both values are required; otherwise the loop goes on to the next file. A
                    // missing tag becomes an empty string.
                    if (!string.IsNullOrWhiteSpace(channel) && !string.IsNullOrWhiteSpace(wechat))
                    {
                        var parsed = new ChannelConfig(channel, Field("tag") ?? "", wechat.Trim(),
                            Field("OnlineCustomer"));
                        // Invalid customer names become null here, so callers reading
                        // OnlineCustomer only ever see a trimmed, valid value or null.
                        return parsed with { OnlineCustomer = parsed.ValidOnlineCustomer };
                    }

                    string? Field(string field) => document.RootElement.EnumerateObject()
                        .Where(p => string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase) &&
                            p.Value.ValueKind == JsonValueKind.String)
                        .Select(p => p.Value.GetString()).FirstOrDefault();
                }
                catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or JsonException)
                {
                    // Malformed or temporarily unavailable: fail soft to the next file.
                }
            }

            // Reached when neither file yields a usable binding.
            return Default;
        }
    }
}
