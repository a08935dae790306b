using System.Collections.Concurrent;
using System.Globalization;
using DorreRio.App.AI;
using DorreRio.App.Models;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public sealed class AiHintTests : ServerTest
{
    private const string Key = "k0123456789abcdefghijklmnopqrstu";
    /// <summary>The test's SVIP runtime, whose key manager holds the given key.</summary>
    private async Task<AlphaRuntime> Runtime(string? key)
    {
        var expiry = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var keys = new AlphaKeyManager(root, (_, _) => Task.FromResult<AlphaApiKey?>(key is null ? null : new(key, expiry)));
        await keys.CheckAsync("win_" + new string('0', 32), true, true, DateTime.Now);
        return new AlphaRuntime(keys, () => true) { ClientFactory = () => new AlphaAiClient(() => keys.Current, server.Client()) };
    }

    /// <summary>A 斗地主 round where I am the landlord and have played a 3, the lower seat a 4, and the upper seat the given card.</summary>
    private static CardBarSnapshot Round(int upperPlays)
    {
        static AlphaStore Store(int order, params int[] ranks) => new([.. ranks.Select(rank => new AlphaCard(rank, null))],
            ranks.GroupBy(rank => rank).ToDictionary(group => group.Key, group => group.Count()), order);
        AlphaPerson[] persons =
        [
            new(CardBarSeat.Self, Store(0, 3, 3, 4, 5, 5, 6, 7, 8, 8, 9, 9, 9, 9, 10, 11, 12, 13, 14, 15, 17), [Store(1, 3)]),
            new(CardBarSeat.Lower, Store(0), [Store(2, 4)]),
            new(CardBarSeat.Upper, Store(0), [Store(3, upperPlays)]),
        ];
        var state = new AlphaGameSnapshot($"round:{upperPlays}" + AlphaGameSnapshot.TurnMarker, persons, []) { Round = 1 };
        return new CardBarSnapshot(new Dictionary<string, int>(), []) { AiState = state };
    }

    private static async Task<AlphaHint> HintOf(AlphaRuntime runtime, CardBarSnapshot snapshot)
    {
        var published = new ConcurrentQueue<CardBarSnapshot>();
        using var session = new AlphaSession("ddz", runtime, published.Enqueue);
        session.Update(snapshot);
        for (var wait = 0; wait < 100 && !published.Any(s => s.AiHint is not null); wait++) await Task.Delay(50);
        return published.Select(s => s.AiHint).OfType<AlphaHint>().Single();
    }

    [Fact]
    public async Task TheServiceAnswersForTheRoundItIsSent()
    {
        server.State.RegisterAlphaKey(Key);
        var hint = await HintOf(await Runtime(Key), Round(6));

        Assert.Equal(AlphaHintKind.Recommendations, hint.Kind);
        Assert.Equal(["7", ""], hint.Recommendations.Select(item => item.Action));
        Assert.NotNull(hint.Recommendations[0].WinRate);
    }

    [Fact]
    public async Task AHandTheServiceRejectsShowsTheWrongHandStatus()
    {
        server.State.RegisterAlphaKey(Key);
        var hint = await HintOf(await Runtime(Key), Round(9));

        Assert.Equal((AlphaHintKind.Status, "牌型错误"), (hint.Kind, hint.StatusText));
    }

    [Fact]
    public async Task WithoutAKeyTheHintSaysSoAndNothingIsSent()
    {
        var hint = await HintOf(await Runtime(null), Round(6));

        Assert.Equal("AI密钥暂不可用", hint.StatusText);
        Assert.Equal(0, server.State.AiRequests);
    }
}
