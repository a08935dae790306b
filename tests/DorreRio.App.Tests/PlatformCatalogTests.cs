using System.Text.Json;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public sealed class PlatformCatalogTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "dorrerio-tests", Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    private PlatformCatalog Catalog(HttpClient client) =>
        new(new PlatformCache(root), client, () => [new PlatformEntry("本地平台", 1, "bendipingtai", "bdpt")], entries => entries);

    [Fact]
    public async Task RefreshReplacesTheCachedListAndAFailedOneKeepsIt()
    {
        await using (var server = await StubHost.StartAsync())
        {
            server.State.PlatformsJson = JsonSerializer.Serialize(new[]
            {
                new PlatformEntry("新平台", 7, "xinpingtai", "xpt"),
                new PlatformEntry("未知玩法", 999, "weizhiwanfa", "wzwf"),
            });
            using var catalog = Catalog(server.Client());
            await catalog.LoadCachedAsync(CancellationToken.None);
            Assert.Equal("本地平台", Assert.Single(catalog.Entries).Name);

            var refreshed = await catalog.RefreshOnceAsync(CancellationToken.None);

            Assert.Equal(new PlatformRefreshResult(true, null), refreshed);
            // Two entries are served, but only 新平台 with type 7 remains; the type-999 entry is
            // dropped.
            Assert.Equal("新平台", Assert.Single(catalog.Entries).Name);
        }

        using var offline = Catalog(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") });
        await offline.LoadCachedAsync(CancellationToken.None);
        var failed = await offline.RefreshOnceAsync(CancellationToken.None);

        Assert.False(failed.Updated);
        Assert.NotNull(failed.Warning);
        // The offline catalog shares root, so it still shows the list saved by the earlier
        // refresh.
        Assert.Equal("新平台", Assert.Single(offline.Entries).Name);
    }
}
