/*
 * Sends install and redemption statistics as JSON POSTs and keeps a JSON state file under the
 * given root recording whether the install was reported. Both record methods check state under one
 * lock and then hand a payload to SendAsync, which retries failed attempts with a fixed wait.
 * Dispose cancels a shared lifetime token so pending sends and waits end quietly.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using DorreRio.App.Models;

namespace DorreRio.App.Services;

/// <summary>Serialized, bounded-retry reporter for install and redemption analytics.</summary>
public sealed class StatisticsReporter : IStatisticsReporter, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly HttpClient client;
    private readonly bool ownsClient;
    private readonly string statePath;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private bool installRecorded;
    private bool disposed;

    public StatisticsReporter(
        string root,
        HttpClient? client = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        statePath = Path.Combine(root, "statistics-state.json");
        ownsClient = client is null;
        this.client = client ?? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(10) });
        // Only fills in a base address when the given client has none, so the relative
        // "api/Statistics" path resolves.
        this.client.BaseAddress ??= ServerAddress.Resolve("https://stats.example/");
        if (ownsClient) this.client.Timeout = TimeSpan.FromSeconds(30);
        this.delay = delay ?? Task.Delay;
        try
        {
            // A missing, unreadable or malformed state file leaves installRecorded false, so the
            // install is reported again.
            installRecorded = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath))?.InstallRecorded ?? false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
    }

    public Task RecordInstallAsync(UserAccount user)
    {
        lock (gate)
        {
            if (disposed || installRecorded || string.IsNullOrWhiteSpace(user.IdCode)) return Task.CompletedTask;
            // Set before the send, so later calls do nothing even if every attempt of this send
            // fails.
            installRecorded = true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
                // Writing to a unique temp file and then moving it over the target replaces the
                // state file whole; the finally removes the temp file if the move did not happen.
                var temp = statePath + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(new InstallState(true)), new UTF8Encoding(false));
                    File.Move(temp, statePath, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
            // SendAsync runs synchronously only up to its first await, so the lock covers the
            // checks and the start of the send, not the retries.
            return SendAsync(new StatisticsRequest("Z", "0", user.IdCode, null, "1"), 5);
        }
    }

    public Task RecordRedemptionAsync(UserAccount user, string code)
    {
        lock (gate)
        {
            if (disposed) return Task.CompletedTask;
            var normal = RedemptionRules.Normalize(code);
            return SendAsync(new StatisticsRequest(RedemptionRules.Channel(normal), "1", user.IdCode ?? "", normal, "1"), 10);
        }
    }

    private async Task SendAsync(StatisticsRequest payload, int retryCount)
    {
        var cancellationToken = lifetime.Token;
        try
        {
            // With retryCount n there are n+1 attempts. For example, 10 for redemptions gives 11
            // tries and 10 waits, because no wait follows the last try.
            for (var attempt = 0; attempt <= retryCount; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, "api/Statistics")
                    {
                        Content = JsonContent.Create(payload, options: JsonOptions)
                    };
                    using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    // An attempt succeeds only with a 2xx status and a body of exactly "1"; any
                    // other answer moves on to the next attempt.
                    if (response.IsSuccessStatusCode && await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false) == "1")
                        return;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                catch (HttpRequestException) { }
                catch (IOException) { }
                if (attempt < retryCount) await delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) when (lifetime.IsCancellationRequested) { }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Cancelling first stops in-flight sends and delays before the owned client is
            // disposed.
            lifetime.Cancel();
            if (ownsClient) client.Dispose();
        }
    }

    private sealed record InstallState([property: JsonPropertyName("install_recorded")] bool InstallRecorded);
    private sealed record StatisticsRequest(
        string Tag,
        string Value1,
        string Value2,
        string? Value3 = null,
        string Value5 = "1");
}
