/*
 * Exposes one fixed ApiCredentials value built from two constant strings.
 */
namespace DorreRio.App.Services;

internal static class AndroidApiCredentials
{
    internal static ApiCredentials Value { get; } = new(
        "YOUR_APP_ID",
        "YOUR_CLIENT_SECRET");
}
