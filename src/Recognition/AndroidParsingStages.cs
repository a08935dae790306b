/*
 * Turns recognised card groups into comparable snapshots and decides between them. ToStore counts
 * a group's cards into dictionaries, and NeedNew, ShouldRemovePrevious and Relations compare two
 * snapshots to pick, drop or link readings. Parsing3 subtracts seen cards from the rule deck and
 * builds a text key of the frame, while OutValue turns a seat's played count into cards left. All
 * members are static and keep no state between calls.
 */
using System.Text;
using DorreRio.App.Models;

namespace DorreRio.App.Recognition;

public static class AndroidParsingStages
{
    /// <summary>Sums, for each key in minimum, the smaller of its count and the count in maximum.</summary>
    public static int SameCount(IReadOnlyDictionary<int, int> minimum, IReadOnlyDictionary<int, int> maximum)
        => minimum.Sum(kv => Math.Min(kv.Value, maximum.GetValueOrDefault(kv.Key)));

    /// <summary>
    /// Like SameCount, but for a key above 100 whose key % 200 + 1 falls in 3..15, an unmatched
    /// remainder may be taken from maximumLeft under that derived point. E.g. minimum[205]=2,
    /// maximum[205]=1, left[6]=3 gives count 1, borrow 1, count 2, left[6]=2. Returns the matched
    /// total and the unmatched total.
    /// </summary>
    public static (int Same, int OnlyOld) SameCount2(
        IReadOnlyDictionary<int, int> minimum,
        IReadOnlyDictionary<int, int> maximum,
        IReadOnlyDictionary<int, int> maximumLeft)
    {
        // Copied so that borrowing never changes the caller's maximumLeft. Each point's allowance
        // is shared by all keys that map to it, in minimum's enumeration order.
        var left = maximumLeft.ToDictionary(kv => kv.Key, kv => kv.Value);
        var same = 0;
        var onlyOK = 0;
        foreach (var kv in minimum)
        {
            var count = Math.Min(kv.Value, maximum.GetValueOrDefault(kv.Key));
            var point = kv.Key % 200 + 1;
            if (kv.Key > 100 && point is >= 3 and <= 15 && count < kv.Value)
            {
                var borrow = Math.Min(kv.Value - count, left.GetValueOrDefault(point));
                count += borrow;
                left[point] = left.GetValueOrDefault(point) - borrow;
            }
            same += count;
            onlyOK += Math.Max(0, kv.Value - count);
        }
        return (same, onlyOK);
    }

    /// <summary>Decides whether this side can be reliably recognized</summary>
    public static bool Checkable(int only, int all) => only switch
    {
        <= 3 => all >= 1,
        <= 6 => all >= 2,
        <= 10 => all >= 3,
        _ => all >= 4,
    };

    /// <summary>
    /// Runs the assembler once on the frame and keeps only its hand, plays and tribute marker.
    /// </summary>
    public static AndroidParsing1Result Parsing1(CardAssembler assembler, RecognitionFrame frame)
    {
        var value = assembler.Assemble(frame);
        return new(value.Hand, value.Plays, value.TributeMarker);
    }

    /// <summary>
    /// Only counts countable cards by rank, All counts cards that have a full key by that key, and
    /// AllLeft counts countable cards without a full key by rank. A card can therefore appear in
    /// both Only and All, and an empty group gives empty dictionaries.
    /// </summary>
    public static AndroidStoreCardInfo ToStore(RecognizedGroup group, int jishu = 0) => new()
    {
        Group = group,
        Only = group.Cards.Where(d => d.Countable).GroupBy(d => d.Rank).ToDictionary(d => d.Key, d => d.Count()),
        All = group.Cards.Where(d => d.FullKey.HasValue).GroupBy(d => d.FullKey!.Value).ToDictionary(d => d.Key, d => d.Count()),
        AllLeft = group.Cards.Where(d => !d.FullKey.HasValue && d.Countable).GroupBy(d => d.Rank).ToDictionary(d => d.Key, d => d.Count()),
        Jishu = jishu,
    };

    public static AndroidParsing3Result Parsing3(RecognitionRules rules, RecognizedGroup hand, IReadOnlyDictionary<CardBarSeat, IReadOnlyList<RecognizedGroup>> plays)
    {
        // Copied with ordinal label matching so the decrements never touch rules.Deck; labels not
        // in the deck are ignored.
        var needCath = rules.Deck.ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal);
        var info = new StringBuilder();
        // The hand part of the key is its card count, then each rank followed by '-'; two cards
        // ranked 3 and 5 give "23-5-".
        info.Append(hand.Cards.Count);
        foreach (var card in hand.Cards)
        {
            info.Append(card.Rank).Append('-');
            if (card.Countable && needCath.TryGetValue(card.Label, out var value))
                needCath[card.Label] = value - 1;
        }
        // Seats follow SeatOrder so the key is the same whatever order the dictionary yields; a
        // null group list counts as empty.
        foreach (var seat in plays.Keys.OrderBy(SeatOrder))
            foreach (var group in plays[seat] ?? [])
            {
                info.Append(group.Cards.Count).Append('*');
                foreach (var card in group.Cards)
                {
                    info.Append(card.Rank).Append('-');
                    // Plays by Self go into the key but are not subtracted, so only the hand and
                    // other seats' plays reduce the tally.
                    if (card.Countable && seat != CardBarSeat.Self && needCath.TryGetValue(card.Label, out var value))
                        needCath[card.Label] = value - 1;
                }
            }

        // The key joins each label with its remaining count, then '|', then the card text. The
        // flag is false once any label was seen more often than the deck holds.
        return new(needCath, string.Join(',', needCath.OrderBy(d => d.Key).Select(d => d.Key + d.Value)) + "|" + info, needCath.Values.All(d => d >= 0));
    }

    /// <summary>
    /// Starting cards for the seat, plus an extra share when it is first, minus cards already
    /// played. E.g. in the first branch with Total 54, the first seat gets (54-3)/3+3 = 20, so a
    /// count of 5 gives 15; other seats start at 17.
    /// </summary>
    public static int OutValue(RecognitionRules rules, int count, CardBarSeat seat, CardBarSeat? first, int playerCount)
    {
        var wasFirst = first == seat;
        var total = rules.Selection.Game switch
        {
            "斗地主" when rules.Players == 3 && rules.Selection.Rule != "临汾玩法"
                => (rules.Total - 3) / 3 + (wasFirst ? 3 : 0),
            "斗地主" when rules.Players == 3
                => (rules.Total - 4) / 3 + (wasFirst ? 4 : 0),
            "斗地主" when rules.Players == 4
                => (rules.Total - 8) / 4 + (wasFirst ? 8 : 0),
            "斗地主" when rules.Players == 2
                => 17 + (wasFirst ? 3 : 0),
            "挖坑"
                => (rules.Total - 4) / Math.Max(1, playerCount) + (wasFirst ? 4 : 0),
            "跑得快" when rules.Players == 2 && rules.Selection.Rule == "15张"
                => 15,
            "跑得快" when rules.Players == 2
                => 16,
            _ when playerCount == 2
                => rules.Total / 3,
            _ => rules.Total / Math.Max(1, playerCount),
        };
        // Clamped so a count above the expected start reports 0 rather than a negative number.
        return Math.Max(0, total - count);
    }

    /// <summary>
    /// Fixed seat order used for building keys; any other seat value sorts last.
    /// </summary>
    public static int SeatOrder(CardBarSeat seat) => seat switch
    {
        CardBarSeat.Upper => 0,
        CardBarSeat.Lower => 1,
        CardBarSeat.Self => 2,
        CardBarSeat.Opposite => 3,
        _ => 9,
    };

    /// <summary>
    /// True when newStore should replace oldStore; most ties favour the new reading because the
    /// occurrence checks use &gt;=.
    /// </summary>
    public static bool NeedNew(
        AndroidStoreCardInfo oldStore,
        AndroidStoreCardInfo newStore,
        AndroidPersonAreaState person,
        bool isShowCards)
    {
        // While cards are shown, only the countable count matters, and equal counts keep the new
        // reading.
        if (isShowCards)
            return newStore.OnlyCount >= oldStore.OnlyCount;

        var oldCount = oldStore.OnlyCount;
        var newCount = newStore.OnlyCount;
        // When both full-key sets are non-empty and hold only keys above 15, the countable count
        // decides, and a tie goes to the reading seen more often in ChuPaiDouble.
        if (oldStore.All.Count > 0 && newStore.All.Count > 0 &&
            oldStore.All.Keys.All(key => key > 15) &&
            newStore.All.Keys.All(key => key > 15))
        {
            if (newCount != oldCount)
                return newCount > oldCount;
            return person.ChuPaiDouble.GetValueOrDefault(newStore.OccurrenceKey) >=
                   person.ChuPaiDouble.GetValueOrDefault(oldStore.OccurrenceKey);
        }

        // One countable card fewer is still accepted when the old reading was seen just once and
        // the new one more than once.
        if (oldCount - newCount == 1 &&
            person.ChuPaiDouble.GetValueOrDefault(oldStore.OccurrenceKey) == 1 &&
            person.ChuPaiDouble.GetValueOrDefault(newStore.OccurrenceKey) > 1)
            return true;

        if (newCount != oldCount)
            return newCount > oldCount;

        // Equal countable counts fall back to how many full-key cards have keys above 15, and then
        // to occurrence.
        var oldHighKeys = oldStore.All.Where(kv => kv.Key > 15).Sum(kv => kv.Value);
        var newHighKeys = newStore.All.Where(kv => kv.Key > 15).Sum(kv => kv.Value);
        if (newHighKeys == oldHighKeys)
            return person.ChuPaiDouble.GetValueOrDefault(newStore.OccurrenceKey) >=
                   person.ChuPaiDouble.GetValueOrDefault(oldStore.OccurrenceKey);
        return newHighKeys > oldHighKeys;
    }

    /// <summary>
    /// A previous reading is kept if it was recognised or matched more than once. Otherwise it is
    /// dropped only when both its full keys and its countable ranks overlap enough with current;
    /// e.g. OnlyCount 5 and 6 need CardComparison.Equal to reach 3.
    /// </summary>
    public static bool ShouldRemovePrevious(AndroidStoreCardInfo previous, AndroidStoreCardInfo current)
    {
        if (previous.RecognizeNumber > 1 || previous.SameNumber > 1)
            return false;
        var min = Math.Min(previous.AllCount, current.AllCount);
        var same = CardComparison.Equal(previous.All, current.All);
        // Two matches are needed once both have more than four full-key cards, and one otherwise.
        if (same < (min > 4 ? 2 : 1))
            return false;
        var minOnly = Math.Min(previous.OnlyCount, current.OnlyCount);
        return CardComparison.Equal(previous.Only, current.Only) >= Math.Max(1, minOnly - 2);
    }

    public static CardComparison.Result Relations(
        AndroidStoreCardInfo? oldStore,
        AndroidStoreCardInfo newStore,
        int near,
        int playerCount = 4,
        int? sample = null,
        bool needReadCache = false)
    {
        // No previous reading, or an empty new group, yields the default result.
        if (oldStore == null || newStore.Group.Cards.Count == 0)
            return default;
        var result = CardComparison.Compare(oldStore.Group.Cards, newStore.Group.Cards, near);
        if (result.IsRelated)
            return result;
        // When Compare finds no relation, a recent match still counts as related but not the same
        // if the old reading's shown count is within 2 of sample.
        if (result.RecentSame && sample.HasValue && Math.Abs(oldStore.NewShowCount - sample.Value) <= 2)
            return result with { IsRelated = true, IsSame = false };

        // IsOnlyJokers is also true for an empty Only, so a new group without countable cards
        // passes. The old reading must hold at least two countable cards here, or one when near is
        // below 2.
        if (playerCount < 4 && oldStore.OnlyCount > 1 && IsOnlyJokers(oldStore) && IsOnlyJokers(newStore))
            return result with { IsRelated = true, IsSame = oldStore.OnlyCount == newStore.OnlyCount };
        if (near < 2 && oldStore.OnlyCount > 0 && IsOnlyJokers(oldStore) && IsOnlyJokers(newStore))
            return result with { IsRelated = true, IsSame = oldStore.OnlyCount == newStore.OnlyCount };
        // A single card of the same rank whose suit changed between 199 and 799 counts as the same
        // reading. This does not apply when the cache must be read or the old reading was
        // recognised more than three times.
        var specialSingle = !needReadCache
            && oldStore.Group.Cards.Count == 1
            && newStore.Group.Cards.Count == 1
            && oldStore.Group.Cards[0].Rank == newStore.Group.Cards[0].Rank
            && oldStore.RecognizeNumber <= 3
            && oldStore.Group.Cards[0].Suit is 199 or 799
            && newStore.Group.Cards[0].Suit is 199 or 799;
        if (specialSingle && oldStore.Group.Cards[0].Suit != newStore.Group.Cards[0].Suit)
            return result with { IsRelated = true, IsSame = true };
        return result;
    }

    /// <summary>
    /// True when every countable rank is 16 or 17, and also when Only is empty.
    /// </summary>
    internal static bool IsOnlyJokers(AndroidStoreCardInfo info) => info.Only.Keys.All(key => key is 16 or 17);
}
