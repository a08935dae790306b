/*
 * An identity is valid only with a defined source and an id of "win_" followed by exactly 32
 * lowercase hex digits; uppercase letters are rejected, and IsValid is kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace DorreRio.App.Models;

public sealed record DeviceIdentity(string DeviceId, DeviceIdentitySource Source)
{
    [JsonIgnore]
    public bool IsValid => Enum.IsDefined(Source)
        && DeviceId is { Length: 36 }
        && DeviceId.StartsWith("win_", StringComparison.Ordinal)
        && !DeviceId.AsSpan(4).ContainsAnyExcept("0123456789abcdef");
}
