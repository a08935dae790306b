/*
 * The platforms the home page searches. LoadCachedAsync takes the list kept under the data root,
 * else the bundled one. RefreshOnceAsync fetches the list from the platform service once, keeps
 * only the types the game rules know, gives each entry its recognition defaults, and replaces the
 * list and the cache when it differs; a failure keeps the list and reports a warning.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public sealed record PlatformRefreshResult(bool Updated, string? Warning);

/// <summary>platforms.json under the data root, written through a temporary file.</summary>
public sealed class PlatformCache(string root)
{
    public string FilePath { get; } = Path.Combine(root, "platforms.json");

    /// <summary>Null when there is no usable cache.</summary>
    public IReadOnlyList<PlatformEntry>? Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<PlatformEntry>>(File.ReadAllText(FilePath)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }

    public void Save(IReadOnlyList<PlatformEntry> entries)
    {
        var temporary = FilePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(temporary, JsonSerializer.Serialize(entries), new System.Text.UTF8Encoding(false));
            File.Move(temporary, FilePath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

public sealed partial class PlatformCatalog : IPlatformCatalog
{
    private readonly PlatformCache cache;
    private readonly HttpClient client;
    private readonly bool ownsClient;
    private readonly Func<IReadOnlyList<PlatformEntry>> bundled;
    private readonly Func<IReadOnlyList<PlatformEntry>, IReadOnlyList<PlatformEntry>> withDefaults;

    public PlatformCatalog(PlatformCache cache, HttpClient? client, Func<IReadOnlyList<PlatformEntry>> bundled,
        Func<IReadOnlyList<PlatformEntry>, IReadOnlyList<PlatformEntry>> withDefaults)
    {
        this.cache = cache;
        ownsClient = client is null;
        this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        this.client.BaseAddress ??= ServerAddress.Resolve("https://platforms.example/");
        this.bundled = bundled;
        this.withDefaults = withDefaults;
    }

    public IReadOnlyList<PlatformEntry> Entries { get; private set; } = [];

    public async Task LoadCachedAsync(CancellationToken cancellationToken) =>
        Entries = await Task.Run(() => cache.Load() ?? bundled(), cancellationToken).ConfigureAwait(false);

    public async Task<PlatformRefreshResult> RefreshOnceAsync(CancellationToken cancellationToken)
    {
        try
        {
            var fetched = await client.GetFromJsonAsync<List<PlatformEntry>>("api/platforms", cancellationToken).ConfigureAwait(false) ?? [];
            var entries = withDefaults([.. fetched.Where(entry => GameRules.FromType(entry.Type) is not null)]);
            if (entries.Count == 0) return new(false, "平台列表为空，已使用本地列表。");
            if (JsonSerializer.Serialize(entries) == JsonSerializer.Serialize(Entries)) return new(false, null);
            await Task.Run(() => cache.Save(entries), cancellationToken).ConfigureAwait(false);
            Entries = entries;
            return new(true, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or UnauthorizedAccessException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new(false, "平台列表更新失败，已使用本地列表。");
        }
    }

    public void Dispose()
    {
        if (ownsClient) client.Dispose();
    }
}
