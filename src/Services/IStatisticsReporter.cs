using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

/// <summary>
/// Contract for reporting install and code-redemption events for a user, asynchronously and
/// disposably.
/// </summary>
public interface IStatisticsReporter : IDisposable
{
    Task RecordInstallAsync(UserAccount user);
    Task RecordRedemptionAsync(UserAccount user, string code);
}
