/*
 * Contract for sending named fields to an AI endpoint, with cancellation.
 */
using System.Net.Http;

namespace DorreRio.App.AI;

public interface IAlphaAiClient
{
    Task<AlphaResult> RequestAsync(
        string endpoint,
        IReadOnlyDictionary<string, string> fields,
        CancellationToken cancellationToken);
}
