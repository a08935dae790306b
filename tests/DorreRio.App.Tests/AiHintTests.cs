using System.Collections.Concurrent;
using DorreRio.App.AI;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public sealed class AiHintTests : ServerTest
{
    /// <summary>
    /// The card bar's AI runtime for a visitor, who redeems an SVIP code first when svip is set: the
    /// gate reads the account's VipExpiry, and the key manager renews the key before each request.
    /// </summary>
    private async Task<AlphaRuntime> Runtime(bool svip)
    {
        var session = Open();
        await session.OpenAsync(CancellationToken.None);
        if (svip)
        {
            server.State.RegisterCode("ab7cdefghijsvip", 30);
            await session.RedeemAsync("ab7cdefghijsvip", CancellationToken.None);
        }
        // The key manager keeps its files under the test's root and obtains new keys through the
        // session.
        var keys = new AlphaKeyManager(root, session.GetAlphaKeyAsync);
        bool HasActiveSvip() => MembershipDisplay.ParseExpiry(session.Current?.VipExpiry) > DateTime.Now;
        // The gate and the renewal both call HasActiveSvip at the time they run. The client
        // receives keys.Current as a delegate, so each read sees whichever key is current then.
        return new AlphaRuntime(keys, HasActiveSvip, () => keys.CheckAsync(session.Identity!.DeviceId, true, HasActiveSvip(), DateTime.Now))
            { ClientFactory = () => new AlphaAiClient(() => keys.Current, server.Client()) };
    }

    /// <summary>A 斗地主 round where I am the landlord and have played a 3, the lower seat a 4, and the upper seat the given card.</summary>
    private static CardBarSnapshot Round(int upperPlays)
    {
        // This builds a suitless store with a count per rank. For example, Store(1, 3) holds one
        // card of rank 3, with counts {3: 1} and order 1.
        static AlphaStore Store(int order, params int[] ranks) => new([.. ranks.Select(rank => new AlphaCard(rank, null))],
            ranks.GroupBy(rank => rank).ToDictionary(group => group.Key, group => group.Count()), order);
        AlphaPerson[] persons =
        [
            new(CardBarSeat.Self, Store(0, 3, 3, 4, 5, 5, 6, 7, 8, 8, 9, 9, 9, 9, 10, 11, 12, 13, 14, 15, 17), [Store(1, 3)]),
            new(CardBarSeat.Lower, Store(0), [Store(2, 4)]),
            new(CardBarSeat.Upper, Store(0), [Store(3, upperPlays)]),
        ];
        // The state key includes upperPlays, so the rounds for a 6 and a 9 differ.
        var state = new AlphaGameSnapshot($"round:{upperPlays}" + AlphaGameSnapshot.TurnMarker, persons, []) { Round = 1 };
        return new CardBarSnapshot(new Dictionary<string, int>(), []) { AiState = state };
    }

    private static async Task<CardBarSnapshot> Published(AlphaRuntime runtime, CardBarSnapshot snapshot)
    {
        var published = new ConcurrentQueue<CardBarSnapshot>();
        using var session = new AlphaSession("ddz", runtime, published.Enqueue);
        session.Update(snapshot);
        // Waits up to 100 × 50 ms for any snapshot carrying a hint or showing AI disabled, then
        // returns the most recently published snapshot.
        for (var wait = 0; wait < 100 && !published.Any(s => s.AiHint is not null || !s.AiEnabled); wait++) await Task.Delay(50);
        return published.Last();
    }

    [Fact]
    public async Task TheServiceAnswersForTheRoundItIsSent()
    {
        var hint = (await Published(await Runtime(svip: true), Round(6))).AiHint!;

        Assert.Equal(AlphaHintKind.Recommendations, hint.Kind);
        Assert.Equal(["7", ""], hint.Recommendations.Select(item => item.Action));
        Assert.NotNull(hint.Recommendations[0].WinRate);
    }

    [Fact]
    public async Task AHandTheServiceRejectsShowsTheWrongHandStatus()
    {
        var hint = (await Published(await Runtime(svip: true), Round(9))).AiHint!;

        // With a 9 from the upper seat, the service rejects the round, and the hint becomes status
        // text instead of recommendations.
        Assert.Equal((AlphaHintKind.Status, "牌型错误"), (hint.Kind, hint.StatusText));
    }

    [Fact]
    public async Task WithoutSvipNoHintIsShownAndNothingIsSent()
    {
        var published = await Published(await Runtime(svip: false), Round(6));

        Assert.False(published.AiEnabled);
        Assert.Null(published.AiHint);
        Assert.Equal(0, server.State.AiRequests);
    }
}
