/*
 * Holds an API key string together with its expiration text.
 */
namespace DorreRio.App.Services;

public sealed record AlphaApiKey(string ApiKey, string Expiration);
