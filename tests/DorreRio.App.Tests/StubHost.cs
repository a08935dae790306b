using DorreRio.App.Services;
using DorreRio.Stubs;
using Microsoft.AspNetCore.Builder;

namespace DorreRio.App.Tests;

/// <summary>The stand-in server, started on a free loopback port for one test.</summary>
public sealed class StubHost : IAsyncDisposable
{
    private readonly WebApplication app;

    private StubHost(WebApplication app, StubState state) { this.app = app; State = state; }

    public StubState State { get; }
    public Uri Address => new(app.Urls.First() + "/");

    public static async Task<StubHost> StartAsync()
    {
        var state = new StubState();
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0"], state);
        await app.StartAsync();
        return new StubHost(app, state);
    }

    public HttpClient Client() => new() { BaseAddress = Address };

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}

/// <summary>A test with its own data root and a stand-in server, both gone when it ends.</summary>
public abstract class ServerTest : IAsyncLifetime
{
    protected readonly string root = Path.Combine(Path.GetTempPath(), "dorrerio-tests", Guid.NewGuid().ToString("N"));
    protected StubHost server = null!;

    public async Task InitializeAsync() => server = await StubHost.StartAsync();

    protected sealed class FixedHardware(string smbios, string machineGuid) : IDeviceHardwareReader
    {
        public string ReadSmbiosUuid() => smbios;
        public string ReadMachineGuid() => machineGuid;
    }

    /// <summary>The account session as the shell builds it, for one device, on the test's data root and the stand-in unless others are given.</summary>
    protected AccountSession Open(string smbios = "4C4C4544-0037-3010-8052-B4C04F4E3732", string? at = null, HttpClient? client = null) =>
        new(new AccountStore(at ?? root), new DeviceIdentityProvider(new FixedHardware(smbios, "")),
            new AccountApi(client ?? server.Client()), new StatisticsReporter(at ?? root, client ?? server.Client()));

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }
}
