/*
 * Contract for a disposable catalog of platform entries that is loaded from cache and refreshed
 * once per call, each refresh returning a result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public interface IPlatformCatalog : IDisposable
{
    IReadOnlyList<PlatformEntry> Entries { get; }
    Task LoadCachedAsync(CancellationToken cancellationToken);
    Task<PlatformRefreshResult> RefreshOnceAsync(CancellationToken cancellationToken);
}
