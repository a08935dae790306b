/*
 * The helpers that turn table state into the prediction service's card strings and its answers
 * into hints. Cards are encoded one character per card in rank order with the alphabet
 * 3456789TJQKA2XD, where rank 3 is '3', 10 is 'T', 15 (the 2) is '2', 16 the small joker 'X' and
 * 17 the big joker 'D'.
 */
using DorreRio.App.AI;
using DorreRio.App.Models;

namespace DorreRio.App.Support;

/// <summary>One turn in play order: a seat's play, or a pass when Store is null.</summary>
public sealed record AlphaMergedAction(AlphaStore? Store, int Tag);

public static class AlphaSupport
{
    public const int KeyLength = 32;
    public const string Alphabet = "3456789TJQKA2XD";

    /// <summary>The 54-card deck by rank: four of 3 to 2, one of each joker.</summary>
    public static IReadOnlyDictionary<int, int> FullDeck { get; } =
        Enumerable.Range(3, 15).ToDictionary(rank => rank, rank => rank > 15 ? 1 : 4);

    public static AlphaHint Status(string stateKey, string text) =>
        new(stateKey, [new AlphaHintSegment(text, AlphaHintStyle.Assist)]) { Kind = AlphaHintKind.Status, StatusText = text };

    /// <summary>Bids 1 to 3 are the points to call; anything else gives no hint.</summary>
    public static AlphaHint? Landlord(string stateKey, int bid, double? landlordWinRate, double? farmerWinRate) =>
        bid is < 1 or > 3 ? null : new(stateKey, [new AlphaHintSegment($"叫{bid}分", AlphaHintStyle.Emphasis)])
        {
            Kind = AlphaHintKind.Landlord,
            Bid = bid,
            LandlordWinRate = landlordWinRate,
            FarmerWinRate = farmerWinRate,
        };

    public static AlphaHint? Advice(string stateKey, IReadOnlyList<AlphaRecommendation> recommendations) =>
        recommendations.Count == 0 ? null : new(stateKey, CardSegments(recommendations[0]))
        {
            Kind = AlphaHintKind.Recommendations,
            Recommendations = recommendations,
        };

    /// <summary>A hint to play exactly these cards.</summary>
    public static AlphaHint Hint(string stateKey, IReadOnlyDictionary<int, int> cards) =>
        Advice(stateKey, [new AlphaRecommendation(Encode(cards))])!;

    /// <summary>Win rates are fractions; anything outside 0 to 1 is dropped.</summary>
    public static double? ValidWinRate(double rate) => double.IsFinite(rate) && rate is >= 0 and <= 1 ? rate : null;

    public static int Tag(CardBarSeat seat) => AlphaGameSnapshot.Tag(seat);

    /// <summary>The starting hand less every card this seat has played.</summary>
    public static Dictionary<int, int> Remaining(AlphaStore initial, IReadOnlyList<AlphaStore> plays)
    {
        var remaining = new Dictionary<int, int>(initial.Ranks);
        foreach (var play in plays) Subtract(remaining, play.Ranks);
        return remaining;
    }

    public static void Subtract(Dictionary<int, int> target, IReadOnlyDictionary<int, int> ranks)
    {
        foreach (var (rank, count) in ranks)
        {
            var left = target.GetValueOrDefault(rank) - count;
            if (left > 0) target[rank] = left;
            else target.Remove(rank);
        }
    }

    public static string Encode(IReadOnlyDictionary<int, int> ranks) =>
        string.Concat(ranks.Where(pair => pair.Key is >= 3 and <= 17 && pair.Value > 0).OrderBy(pair => pair.Key)
            .Select(pair => new string(Alphabet[pair.Key - 3], pair.Value)));

    public static string Encode(IReadOnlyList<AlphaCard> cards) =>
        Encode(cards.GroupBy(card => card.Rank).ToDictionary(group => group.Key, group => group.Count()));

    /// <summary>The three bottom cards, once they are known.</summary>
    public static string LandlordCards(IReadOnlyList<AlphaCard> landlordCards, IReadOnlyList<AlphaStore> actorPlays,
        int position, string hand, string otherHand) => Encode(landlordCards);

    /// <summary>
    /// Puts the three seats' plays in play order: me (tag 1), then the lower seat (tag 2), then
    /// the upper seat (tag 3). A seat skipped between two plays passed, and so did every seat
    /// after the last play up to me.
    /// </summary>
    public static IReadOnlyList<AlphaMergedAction> Merge(IReadOnlyList<AlphaStore> mine, IReadOnlyList<AlphaStore> lower, IReadOnlyList<AlphaStore> upper)
    {
        var plays = mine.Select(store => (Store: store, Tag: 1)).Concat(lower.Select(store => (Store: store, Tag: 2)))
            .Concat(upper.Select(store => (Store: store, Tag: 3))).OrderBy(play => play.Store.Order);
        var actions = new List<AlphaMergedAction>();
        int? next = null;
        foreach (var play in plays)
        {
            for (; next is { } seat && seat != play.Tag; next = seat % 3 + 1) actions.Add(new AlphaMergedAction(null, seat));
            actions.Add(new AlphaMergedAction(play.Store, play.Tag));
            next = play.Tag % 3 + 1;
        }
        for (; next is { } seat && seat != 1; next = seat % 3 + 1) actions.Add(new AlphaMergedAction(null, seat));
        return actions;
    }

    /// <summary>
    /// The cards of an action as display text: 10 for T and the jokers as 小王 and 大王, with the
    /// 2s and jokers emphasized. Runs of one style are joined unless the ranks are preserved
    /// one segment each.
    /// </summary>
    public static IReadOnlyList<AlphaHintSegment> CardSegments(AlphaRecommendation item)
    {
        var segments = new List<AlphaHintSegment>();
        foreach (var card in item.Action)
        {
            var text = card switch { 'T' => "10", 'X' => "小王", 'D' => "大王", _ => card.ToString() };
            var style = card is '2' or 'X' or 'D' ? AlphaHintStyle.Emphasis : AlphaHintStyle.Card;
            if (!item.PreserveCardRanks && segments.Count > 0 && segments[^1].Style == style)
                segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
            else segments.Add(new AlphaHintSegment(text, style));
        }
        return segments;
    }
}
