using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public sealed class AccountSessionTests : ServerTest
{
    [Fact]
    public async Task FirstOpenSignsInAndCachesThenTheNextReusesAndRefreshes()
    {
        UserAccount first;
        // The first session is disposed before the second opens on the same root, so the second
        // session's FromCache depends on what the first one saved.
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

        UserAccount refreshed;
        using (var session = Open())
        {
            var opened = await session.OpenAsync(CancellationToken.None);
            // The account saved by the first session comes back as an equal value, without signing
            // in again.
            Assert.True(opened.FromCache);
            Assert.Equal(first, session.Current);
            // This gives the background sender time to run. Assert.Single then shows the cached
            // open did not send a second install statistic.
            await Task.Delay(300);
            var install = Assert.Single(server.State.Statistics);
            Assert.Equal("Z", install.GetProperty("Tag").GetString());
            // The install statistic carries tag Z and the account's IdCode as Value2.
            Assert.Equal(first.IdCode, install.GetProperty("Value2").GetString());

            // The same device redeems an SVIP code in another install; the refresh brings it here.
            server.State.RegisterCode("ab7cdefghijsvip", 30);
            // Same default SMBIOS reading, different data root: the assertion below shows both
            // sessions land on the same account Id.
            using var elsewhere = Open(at: Path.Combine(root, "elsewhere"));
            await elsewhere.OpenAsync(CancellationToken.None);
            await elsewhere.RedeemAsync("ab7cdefghijsvip", CancellationToken.None);
            // A successful refresh returns null. The refreshed account keeps first's Id and takes
            // the VipExpiry that the other install obtained.
            Assert.Null(await session.RefreshAsync(CancellationToken.None));
            refreshed = session.Current!;
            Assert.Equal((first.Id, elsewhere.Current!.VipExpiry), (refreshed.Id, refreshed.VipExpiry));
        }

        // With the server down, the saved account still opens, and a refresh keeps it.
        using var offline = Open(client: new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") });
        Assert.True((await offline.OpenAsync(CancellationToken.None)).FromCache);
        // The refresh throws AccountApiException, and Current remains the last refreshed account
        // rather than being cleared.
        await Assert.ThrowsAsync<AccountApiException>(() => offline.RefreshAsync(CancellationToken.None));
        Assert.Equal(refreshed, offline.Current);
    }

    [Fact]
    public async Task RefusedCodeKeepsMembershipAndRegisteredCodeExtendsItsTier()
    {
        using var session = Open();
        await session.OpenAsync(CancellationToken.None);
        // Before any SVIP redemption, no alpha key is issued for this device.
        Assert.Null(await session.GetAlphaKeyAsync(session.Identity!.DeviceId, CancellationToken.None));

        // The code is not registered yet, so the server refuses it. The exception message is the
        // server's text, and VipExpiry stays null.
        var refused = await Assert.ThrowsAsync<AccountApiException>(
            () => session.RedeemAsync("ab7cdefghijsvip", CancellationToken.None));
        Assert.Equal("兑换码无效或已被使用", refused.Message);
        Assert.Null(session.Current!.VipExpiry);

        server.State.RegisterCode("ab7cdefghijsvip", 30);
        // This entry carries a prefix, spaces and upper case, yet it redeems the code registered
        // in lowercase; the statistic below carries the lowercase form.
        var redeemed = await session.RedeemAsync("兑换码：AB7C DEFG HIJ SVIP", CancellationToken.None);

        Assert.Equal(MembershipTier.Svip, redeemed.Tier);
        var expiry = MembershipDisplay.ParseExpiry(session.Current!.VipExpiry)!.Value;
        // The code was registered for 30 days, so the expiry must fall within a tenth of a day of
        // now plus 30.
        Assert.InRange(expiry, DateTime.Now.AddDays(29.9), DateTime.Now.AddDays(30.1));
        // An SVIP redemption fills VipExpiry only and leaves MembershipExpiry null.
        Assert.Null(session.Current.MembershipExpiry);
        // The redemption statistic goes out under the code's channel.
        for (var wait = 0; wait < 50 && !server.State.Statistics.Any(s => s.GetProperty("Tag").GetString() == "AB"); wait++) await Task.Delay(100);
        // The polling above allows 50 waits of 100 ms for the background statistic. The
        // statistic's Value3 is the normalized code.
        Assert.Contains(server.State.Statistics, s => s.GetProperty("Tag").GetString() == "AB" && s.GetProperty("Value3").GetString() == "ab7cdefghijsvip");
    }

    [Fact]
    public async Task IdentityFallsBackToMachineGuidThenToThePreviousOne()
    {
        // The first SMBIOS reading is not used, so the identity falls back to the machine GUID
        // reading.
        var fromGuid = await new DeviceIdentityProvider(new FixedHardware("00000000-0000-0000-0000-000000000000", "6f1c2e0a-0b7d-4c2e-9a55-2b3f4d5e6a7b"))
            .ResolveAsync(null, CancellationToken.None);
        Assert.Equal(DeviceIdentitySource.MachineGuid, fromGuid.Source);
        Assert.True(fromGuid.IsValid);

        // Neither reading is usable. Given a previous identity, ResolveAsync returns it unchanged;
        // given null, it throws DeviceIdentityException.
        var unreadable = new DeviceIdentityProvider(new FixedHardware("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", " "));
        Assert.Equal(fromGuid, await unreadable.ResolveAsync(fromGuid, CancellationToken.None));
        await Assert.ThrowsAsync<DeviceIdentityException>(() => unreadable.ResolveAsync(null, CancellationToken.None));
    }
}
