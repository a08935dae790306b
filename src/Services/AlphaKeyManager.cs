/*
 * Caches a premium API key per device in alpha-key.json and renews it in the background.
 * CheckAsync decides whether a refresh is due and starts at most one RefreshAsync at a time,
 * handing the running task to later callers. RefreshAsync merges the fetched key into the cache
 * under the lock, writes the file and raises Changed. Dispose cancels a fetch in flight and stops
 * later checks and writes.
 */
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public sealed class AlphaKeyManager : IDisposable
{
    private readonly string path;
    private readonly Func<string, CancellationToken, Task<AlphaApiKey?>> fetch;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private Task? pending;
    private Cache? cache;
    private bool disposed;

    public AlphaKeyManager(string root, Func<string, CancellationToken, Task<AlphaApiKey?>> fetch)
    {
        path = Path.Combine(root, "alpha-key.json");
        this.fetch = fetch;
        // A missing or unreadable file leaves the cache null, so the first due CheckAsync fetches
        // a key.
        try { if (File.Exists(path)) cache = System.Text.Json.JsonSerializer.Deserialize<Cache>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
    }

    public string Current
    {
        get
        {
            lock (gate)
            {
                // The key is returned only while its parsed expiry is later than local now;
                // otherwise the result is an empty string.
                return MembershipDisplay.ParseExpiry(cache?.Expiration) is { } date && date > DateTime.Now
                    ? cache!.ApiKey : "";
            }
        }
    }

    public static bool NeedsRefresh(string? key, string? expiry, DateTime now)
    {
        if (string.IsNullOrEmpty(key) || MembershipDisplay.ParseExpiry(expiry) is not { } date) return true;
        // For example, an expiry three days ahead needs no refresh. Two days or less, an empty key
        // or an unparseable date all do.
        return date - now <= TimeSpan.FromDays(2);
    }

    public Task CheckAsync(string? deviceId, bool enabled, bool svip, DateTime now)
    {
        lock (gate)
        {
            if (disposed || deviceId is null) return Task.CompletedTask;
            // A cache for another device is dropped, so switching devices forces a fetch.
            if (cache?.DeviceId != deviceId) cache = null;
            if (!enabled || !svip || !NeedsRefresh(cache?.ApiKey ?? "", cache?.Expiration, now))
                return Task.CompletedTask;
            var active = pending;
            // Concurrent callers get the running task, so only one fetch is made.
            if (active is not null && !active.IsCompleted) return pending;
            pending = active = Task.Run(() => RefreshAsync(deviceId, lifetime.Token));
            return active;
        }
    }

    public event Action? Changed;

    private async Task RefreshAsync(string deviceId, CancellationToken cancellationToken)
    {
        try
        {
            var value = await fetch(deviceId, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested || string.IsNullOrEmpty(value?.ApiKey)) return;
            lock (gate)
            {
                if (disposed) return;
                // The device is checked again under the lock because the cache may have changed
                // while the fetch was awaited.
                if (cache?.DeviceId != deviceId)
                    cache = null;
                var merged = AlphaKeyUpdate.Merge(cache?.ApiKey, cache?.Expiration, value.ApiKey, value.Expiration);
                cache = new Cache(deviceId, merged.Key, merged.Expiry);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path,
                        System.Text.Json.JsonSerializer.Serialize(cache, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                        System.Text.Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
            }
            // Raised outside the lock on a background thread.
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException
            and not StackOverflowException)
        {
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Because disposed is set under the lock, a refresh finishing later returns before
            // writing.
            disposed = true;
            lifetime.Cancel();
        }
    }

    private sealed record Cache(string DeviceId, string ApiKey, string Expiration);
}

public static class AlphaKeyUpdate
{
    /// <summary>
    /// The fetched key replaces the cached one, unless the cached key stays valid longer.
    /// </summary>
    public static (string Key, string Expiry) Merge(string? oldKey, string? oldExpiry, string newKey, string newExpiry) =>
        !string.IsNullOrEmpty(oldKey) && MembershipDisplay.ParseExpiry(oldExpiry) is { } cached
            && (MembershipDisplay.ParseExpiry(newExpiry) is not { } fetched || cached > fetched)
            ? (oldKey, oldExpiry!) : (newKey, newExpiry);
}
