using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public sealed class AccountSessionTests : ServerTest
{
    private sealed class FixedHardware(string smbios, string machineGuid) : IDeviceHardwareReader
    {
        public string ReadSmbiosUuid() => smbios;
        public string ReadMachineGuid() => machineGuid;
    }

    private AccountSession Open(string smbios = "4C4C4544-0037-3010-8052-B4C04F4E3732") =>
        new(new AccountStore(root), new DeviceIdentityProvider(new FixedHardware(smbios, "")),
            new AccountApi(server.Client()), new StatisticsReporter(root, server.Client()));

    [Fact]
    public async Task FirstOpenSignsInAndCachesThenTheNextReusesAndRefreshes()
    {
        UserAccount first;
        using (var session = Open())
        {
            var opened = await session.OpenAsync(CancellationToken.None);
            Assert.False(opened.FromCache);
            first = session.Current!;
            Assert.True(first.IsValid);
            Assert.False(string.IsNullOrEmpty(first.IdCode));
            Assert.Null(first.VipExpiry);
            Assert.True(session.Identity!.IsValid);
            Assert.Equal(DeviceIdentitySource.Smbios, session.Identity.Source);
            // The install statistic goes out in the background while the session lives.
            for (var wait = 0; wait < 50 && server.State.Statistics.IsEmpty; wait++) await Task.Delay(100);
        }

        using (var session = Open())
        {
            var opened = await session.OpenAsync(CancellationToken.None);
            Assert.True(opened.FromCache);
            Assert.Equal(first, session.Current);
            Assert.Null(await session.RefreshAsync(CancellationToken.None));
            Assert.Equal(first.Id, session.Current!.Id);
        }

        await Task.Delay(300);
        var install = Assert.Single(server.State.Statistics);
        Assert.Equal("Z", install.GetProperty("Tag").GetString());
        Assert.Equal(first.IdCode, install.GetProperty("Value2").GetString());
    }

    [Fact]
    public async Task RefusedCodeKeepsMembershipAndRegisteredCodeExtendsItsTier()
    {
        using var session = Open();
        await session.OpenAsync(CancellationToken.None);
        Assert.Null(await session.GetAlphaKeyAsync(session.Identity!.DeviceId, CancellationToken.None));

        var refused = await Assert.ThrowsAsync<AccountApiException>(
            () => session.RedeemAsync("ab7cdefghijsvip", CancellationToken.None));
        Assert.Equal("兑换码无效或已被使用", refused.Message);
        Assert.Null(session.Current!.VipExpiry);

        server.State.RegisterCode("ab7cdefghijsvip", 30);
        var redeemed = await session.RedeemAsync("兑换码：AB7C DEFG HIJ SVIP", CancellationToken.None);

        Assert.Equal(MembershipTier.Svip, redeemed.Tier);
        var expiry = MembershipDisplay.ParseExpiry(session.Current!.VipExpiry)!.Value;
        Assert.InRange(expiry, DateTime.Now.AddDays(29.9), DateTime.Now.AddDays(30.1));
        Assert.Null(session.Current.MembershipExpiry);
        // The AI key is renewed for the new SVIP, as the shell's key manager asks for it.
        using var keys = new AlphaKeyManager(root, session.GetAlphaKeyAsync);
        await keys.CheckAsync(session.Identity.DeviceId, true, true, DateTime.Now);
        Assert.Equal(DorreRio.App.Support.AlphaSupport.KeyLength, keys.Current.Length);
    }

    [Fact]
    public async Task IdentityFallsBackToMachineGuidThenToThePreviousOne()
    {
        var fromGuid = await new DeviceIdentityProvider(new FixedHardware("00000000-0000-0000-0000-000000000000", "6f1c2e0a-0b7d-4c2e-9a55-2b3f4d5e6a7b"))
            .ResolveAsync(null, CancellationToken.None);
        Assert.Equal(DeviceIdentitySource.MachineGuid, fromGuid.Source);
        Assert.True(fromGuid.IsValid);

        var unreadable = new DeviceIdentityProvider(new FixedHardware("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", " "));
        Assert.Equal(fromGuid, await unreadable.ResolveAsync(fromGuid, CancellationToken.None));
        await Assert.ThrowsAsync<DeviceIdentityException>(() => unreadable.ResolveAsync(null, CancellationToken.None));
    }
}
