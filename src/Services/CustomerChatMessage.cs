/*
 * Describes one chat message, derives its display text, time and send status, compares messages by
 * content, and encodes message text as Base64 UTF-8.
 */
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace DorreRio.App.Services;

public sealed record CustomerChatMessage(
    string LocalId,
    long? ServerId,
    string Owner,
    string Peer,
    string From,
    string To,
    string Type,
    string Content,
    long? CreatedAt,
    long LocalTime,
    string State,
    string ImageFileKey,
    bool Read,
    long BaselineTime = 0,
    long[]? BaselineIds = null)
{
    [JsonIgnore] public bool IsMine => From == Owner;

    [JsonIgnore] public bool IsPending => State is "sending" or "unknown";

    [JsonIgnore] public bool IsFailed => State == "failed";

    /// <summary>
    /// The pattern applies only to State, so this reads as IsMine &amp;&amp; (State is "unknown" or
    /// "failed").
    /// </summary>
    [JsonIgnore] public bool CanCheck => IsMine && State is "unknown" or "failed";

    /// <summary>
    /// Falls back to LocalTime while CreatedAt is null.
    /// </summary>
    [JsonIgnore] public long DisplayTime => CreatedAt ?? LocalTime;

    /// <summary>
    /// Text content is decoded from Base64, and a fixed fallback string is shown when decoding
    /// fails.
    /// </summary>
    [JsonIgnore]
    public string DisplayText => Type switch
    {
        "text" => CustomerChatContent.Decode(Content) ?? "消息解析失败",
        "image" => ImageFilePath is null ? "图片不可用" : "",
        _ => "暂不支持的消息"
    };

    [JsonIgnore] public string StatusText => CanCheck ? "发送失败" : "";

    /// <summary>
    /// Treats DisplayTime as Unix milliseconds and formats it in the machine's local time zone.
    /// </summary>
    [JsonIgnore] public string TimeText => DateTimeOffset.FromUnixTimeMilliseconds(DisplayTime).ToLocalTime().ToString("MM-dd HH:mm");

    [JsonIgnore] public string? ImageFilePath { get; init; }

    /// <summary>
    /// Record equality compares arrays by reference, so BaselineIds is cleared for that comparison
    /// and then compared element by element, with null counting as empty.
    /// </summary>
    internal bool SameData(CustomerChatMessage other) =>
        this with { BaselineIds = null } == other with { BaselineIds = null } &&
        (BaselineIds ?? Array.Empty<long>()).SequenceEqual(other.BaselineIds ?? Array.Empty<long>());
}

internal static class CustomerChatContent
{
    internal static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    internal static string? Decode(string value)
    {
        try
        {
            // throwOnInvalid is true, so invalid UTF-8 throws DecoderFallbackException instead of
            // producing replacement characters.
            return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value));
        }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException)
        {
            return null;
        }
    }
}
