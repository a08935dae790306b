/*
 * What an AI session needs from the shell: the AI key cache, the SVIP check, the key renewal that
 * runs before each request, and optionally the prediction client to use instead of AlphaAiClient.
 */
using DorreRio.App.Services;

namespace DorreRio.App.AI;

public sealed class AlphaRuntime(AlphaKeyManager keys, Func<bool> hasActiveSvip, Func<Task>? refreshMembership = null)
{
    public AlphaKeyManager Keys { get; } = keys;
    public Func<bool> HasActiveSvip { get; } = hasActiveSvip;
    public Func<Task>? EnsureKey { get; } = refreshMembership;
    public Func<IAlphaAiClient>? ClientFactory { get; init; }
}

public static class AlphaRetry
{
    /// <summary>
    /// A valid key the service does not know yet becomes active shortly after renewal, so the
    /// request waits two seconds before it is sent again.
    /// </summary>
    public static Task WaitActiveAsync(CancellationToken cancellationToken, Func<TimeSpan, CancellationToken, Task> delay) =>
        delay(TimeSpan.FromSeconds(2), cancellationToken);
}
