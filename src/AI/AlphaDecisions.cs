/*
 * Looks at the snapshot on the player's turn and returns one decision: a local hint, a status
 * text, or an endpoint with form fields for the prediction service. Any state it cannot use gives
 * a decision with every part null. It first checks that the initial hand has a valid size and
 * works out the cards still held. It then treats the opening of a round on its own. Later turns
 * merge all seats' plays into one action list and ask the local card agent whether the last play
 * can be beaten before any request is built.
 */
using System.Linq;
using DorreRio.App.Models;
using DorreRio.App.Support;

namespace DorreRio.App.AI;

/// <summary>
/// Decides, for the player's turn, between a local hint, a pass status and a
/// request to the prediction service.
/// </summary>
public sealed record AlphaDecision(
    AlphaHint? Hint,
    string? Endpoint = null,
    IReadOnlyDictionary<string, string>? Fields = null);

public static class AlphaDecisions
{
    public static AlphaDecision Build(string game, AlphaGameSnapshot snapshot)
    {
        // A decision with every part null means no hint, no status and no request.
        var empty = new AlphaDecision(null, null, null);
        if (!snapshot.IsMyTurn) return empty;
        var me = snapshot.Persons.FirstOrDefault(c => c.Seat == CardBarSeat.Self);
        var upper = snapshot.Persons.FirstOrDefault(c => c.Seat == CardBarSeat.Upper)?.Plays ?? [];
        var lower = snapshot.Persons.FirstOrDefault(c => c.Seat == CardBarSeat.Lower)?.Plays ?? [];
        var initial = me?.InitialHand;
        if (initial is null) return empty;
        var ddz = game == "ddz";
        var expected = ddz ? 17 : 16;
        // && binds tighter than ||, so this is two checks, one per game: "ddz" accepts 17 or 20
        // initial cards and the other game needs exactly 16.
        if (ddz && initial.Cards.Count != 17 && initial.Cards.Count != 20 || !ddz && initial.Cards.Count != expected)
            return empty;

        var key = snapshot.StateKey;
        var remaining = AlphaSupport.Remaining(initial, me!.Plays);
        var hand = AlphaSupport.Encode(remaining);
        // Passed as the second agent argument when only the remaining hand itself is tested as a
        // target.
        var remainingLandlord = ddz
            ? new Dictionary<int, int> { [16] = 1, [17] = 1 }
            : new Dictionary<int, int> { [16] = 1 };
        var endpoint = ddz ? "api/ai/v2/threedou/predict" : "api/ai/v2/paodekuai/predict";

        // No seat has played yet.
        if (me.Plays.Count == 0 && upper.Count == 0 && lower.Count == 0)
        {
            // A 17-card "ddz" hand with no plays goes to the landlord bidding endpoint instead of
            // a play prediction.
            if (ddz && initial.Cards.Count == 17)
                return new AlphaDecision(null, "api/ai/can_be_landlord", new Dictionary<string, string>
                {
                    ["player_hand_cards"] = hand,
                });
            // If the agent accepts the whole remaining hand as a target, the hint is to play all
            // of it.
            if (remaining.Count > 0 && CardAgent(remaining, remainingLandlord, ddz).IsValid)
                return new AlphaDecision(AlphaSupport.Hint(key, remaining), null, null);
            if (!ddz)
                return new AlphaDecision(null, endpoint, new Dictionary<string, string>
                {
                    ["player_position"] = "0",
                    ["player_hand_cards"] = hand,
                    ["card_play_action_seq"] = "",
                });
            // Full deck minus own initial ranks leaves the opponents' combined cards.
            var others = new Dictionary<int, int>(AlphaSupport.FullDeck);
            AlphaSupport.Subtract(others, initial.Ranks);
            var othersHand = AlphaSupport.Encode(others);
            return new AlphaDecision(null, endpoint, Fields(0, hand, 20, 17, 17,
                AlphaSupport.LandlordCards(snapshot.LandlordCards, [], 0, hand, othersHand), "", othersHand, 0));
        }

        var actions = AlphaSupport.Merge(me.Plays, lower, upper);
        // The first merged action that played cards. Its Tag later picks the position and the
        // card-count rotation.
        var last = actions.FirstOrDefault(item => item.Store?.Cards.Count > 0);
        if (last is null) return empty;
        // Cards played per Tag. For example, plays of 5 and 3 cards under tag 1 give 8.
        var wins = actions.GroupBy(item => item.Tag)
            .ToDictionary(item => item.Key, item => item.Sum(group => group.Store?.Cards.Count ?? 0));
        // A seat that has played 16 or more cards has emptied a 16-card hand.
        if (!ddz && wins.Values.Any(value => value >= 16)) return empty;

        // If the newest action played nothing, the action before it is used. For [A plays 3 cards,
        // pass], A's ranks are taken.
        var previousRanks = actions.LastOrDefault()?.Store?.Ranks;
        if (previousRanks is not { Count: > 0 })
            previousRanks = actions.Count < 2 ? null : actions[^2].Store?.Ranks;
        if (remaining.Count > 0 && previousRanks is { Count: > 0 })
        {
            var result = CardAgent(previousRanks, remaining, ddz);
            if (!result.IsValid) return empty;
            if (!result.CanBeat) return new AlphaDecision(
                AlphaSupport.Status(key, ddz ? "要不起" : "过"), null, null);
            if (!ddz && result.DirectPlay is not null)
                return new AlphaDecision(AlphaSupport.Hint(key, result.DirectPlay), null, null);
        }
        else if (remaining.Count > 0 && remaining.Values.Sum() <= 2 &&
                 CardAgent(remaining, remainingLandlord, ddz).IsValid)
            return new AlphaDecision(AlphaSupport.Hint(key, remaining), null, null);

        // Tag 1 maps to position 0, tag 2 to position 2, and any other tag to 1.
        var position = last.Tag switch { 1 => 0, 2 => 2, _ => 1 };
        // A pass is written as an empty entry, so its slot stays in the comma-separated sequence.
        var seq = string.Join(',', actions.Select(item => item.Store is null
            ? "" : AlphaSupport.Encode(item.Store.Cards)));
        if (!ddz)
            return new AlphaDecision(null, endpoint, new Dictionary<string, string>
            {
                ["player_position"] = position.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                ["player_hand_cards"] = hand,
                ["card_play_action_seq"] = seq,
            });

        var landlord = wins.GetValueOrDefault(1);
        var bottom = wins.GetValueOrDefault(2);
        var farmer = wins.GetValueOrDefault(3);
        // Cards left per seat, rotated by the last actor's Tag. With tag 1 and 8 cards played
        // under tag 1, the first count is 20 - 8 = 12.
        var (landlordLeft, bottomLeft, upLeft) = last.Tag switch
        {
            1 => (20 - landlord, 17 - bottom, 17 - farmer),
            2 => (20 - bottom, 17 - farmer, 17 - landlord),
            _ => (20 - farmer, 17 - landlord, 17 - bottom),
        };
        // A zero or negative count means the played totals don't fit a running round.
        if (landlordLeft <= 0 || bottomLeft <= 0 || upLeft <= 0) return empty;
        var actor = last.Tag switch { 1 => me.Plays, 2 => lower, _ => upper };
        var other = new Dictionary<int, int>(AlphaSupport.FullDeck);
        AlphaSupport.Subtract(other, initial.Ranks);
        // Cards the opponents have already played are also removed from the unseen pool.
        foreach (var prior in upper.Concat(lower)) AlphaSupport.Subtract(other, prior.Ranks);
        var otherHand = AlphaSupport.Encode(other);
        // Counts two-card plays with both ranks above 15, and four-card plays of a single rank.
        var bombs = actions.Count(item => item.Store?.Cards is { Count: 2 } pair
            ? pair.All(value => value.Rank > 15)
            : item.Store?.Cards.Count == 4 && item.Store.Cards.Select(value => value.Rank).Distinct().Count() == 1);
        return new AlphaDecision(null, endpoint, Fields(position, hand, landlordLeft, bottomLeft, upLeft,
            AlphaSupport.LandlordCards(snapshot.LandlordCards, actor, position, hand, otherHand),
            seq, otherHand, bombs));
    }

    /// <summary>
    /// Numbers are formatted with the invariant culture, so request text does not depend on the
    /// system locale.
    /// </summary>
    private static Dictionary<string, string> Fields(
        int position, string hand, int leftLandlord, int leftBottom, int leftUp,
        string bottom, string seq, string otherHand, int bombs) => new()
    {
        ["player_position"] = position.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["player_hand_cards"] = hand,
        ["num_cards_left_landlord"] = leftLandlord.ToString(
            System.Globalization.CultureInfo.InvariantCulture),
        ["num_cards_left_landlord_down"] = leftBottom.ToString(
            System.Globalization.CultureInfo.InvariantCulture),
        ["num_cards_left_landlord_up"] = leftUp.ToString(
            System.Globalization.CultureInfo.InvariantCulture),
        ["three_landlord_cards"] = bottom,
        ["card_play_action_seq"] = seq,
        ["other_hand_cards"] = otherHand,
        ["bomb_num"] = bombs.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Dou is used for "ddz" and Pao for any other game. The target is the play or hand being
    /// checked.
    /// </summary>
    private static AlphaCardResult CardAgent(
        IReadOnlyDictionary<int, int> target,
        IReadOnlyDictionary<int, int> mine,
        bool ddz) => ddz
        ? AlphaCardAgents.Dou(target, mine)
        : AlphaCardAgents.Pao(target, mine);
}
