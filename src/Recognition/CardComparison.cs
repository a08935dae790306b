/*
 * Turns two lists of recognized cards into count maps by rank and by full key, then measures how
 * many cards the lists share as multisets. Those overlap counts, the list sizes and the number of
 * cards with a full key go to a rule picked by the smaller list's size. EqualWithIncomplete widens
 * the overlap by letting a rank-keyed incomplete pool fill shortfalls.
 */
namespace DorreRio.App.Recognition;

public static class CardComparison
{
    public static Dictionary<int, int> Counts(IEnumerable<int> values) =>
        values.GroupBy(d => d).ToDictionary(d => d.Key, d => d.Count());

    /// <summary>
    /// Multiset overlap: each key in a adds the smaller of its two counts, and keys absent from b
    /// add zero. For example, a {7:2, 9:1} and b {7:1} give 1.
    /// </summary>
    public static int Equal(IReadOnlyDictionary<int, int> a, IReadOnlyDictionary<int, int> b) => a.Sum(c => Math.Min(c.Value, b.GetValueOrDefault(c.Key)));

    public static (int Equal, int Missing) EqualWithIncomplete(IReadOnlyDictionary<int, int> a, IReadOnlyDictionary<int, int> b, IReadOnlyDictionary<int, int> incomplete)
    {
        // Works on a copy so that drawing from the pool leaves the caller's dictionary unchanged.
        Dictionary<int, int> incompleteK = incomplete.ToDictionary();
        int equal = 0;
        int missing = 0;
        foreach (var ac in a)
        {
            int minWithB = Math.Min(ac.Value, b.GetValueOrDefault(ac.Key));
            // For example, key 205 gives rank 6, which qualifies because it is above 100 and the
            // rank is within 3 to 15.
            int rank = (ac.Key % 200) + 1;
            if (ac.Key > 100 && rank >= 3 && rank <= 15 && minWithB < ac.Value)
            {
                // Fills only the shortfall against b, and the amount is deducted so one pool entry
                // cannot cover two keys.
                int minWithInc = Math.Min(ac.Value - minWithB, incompleteK.GetValueOrDefault(rank));
                minWithB += minWithInc;
                incompleteK[rank] = incompleteK.GetValueOrDefault(rank) - minWithInc;
            }
            equal += minWithB;
            missing += Math.Max(0, ac.Value - minWithB);
        }
        return (equal, missing);
    }

    public static Result Compare(IReadOnlyList<RecognizedCard> a, IReadOnlyList<RecognizedCard> b, int near)
    {
        Dictionary<int, int> aRank = Counts(a.Select(d => d.Rank));
        Dictionary<int, int> bRank = Counts(b.Select(d => d.Rank));
        // Cards without a FullKey are left out, so full-key totals can be below the list counts.
        Dictionary<int, int> aFull = Counts(a.Where(d => d.FullKey.HasValue).Select(d => d.FullKey!.Value));
        Dictionary<int, int> bFull = Counts(b.Where(d => d.FullKey.HasValue).Select(d => d.FullKey!.Value));
        int min = Math.Min(a.Count, b.Count);
        // If either list is empty, the result is default with all flags false.
        if (min == 0)
            return default;
        int rankEqual = Equal(a.Count <= b.Count ? aRank : bRank, a.Count <= b.Count ? bRank : aRank);
        int fullEqual = Equal(a.Count <= b.Count ? aFull : bFull, a.Count <= b.Count ? bFull : aFull);
        // Sizes 1 to 8 have separate rules for equal and unequal counts, size 9 has one rule, and
        // larger sizes use Strategy18.
        Func<int, int, int, int, int, int, int, Result> rule = min switch
        {
            1 when a.Count == b.Count => DorreRioCheckStrategies.Strategy01,
            1 => DorreRioCheckStrategies.Strategy02,
            2 when a.Count == b.Count => DorreRioCheckStrategies.Strategy03,
            2 => DorreRioCheckStrategies.Strategy04,
            3 when a.Count == b.Count => DorreRioCheckStrategies.Strategy05,
            3 => DorreRioCheckStrategies.Strategy06,
            4 when a.Count == b.Count => DorreRioCheckStrategies.Strategy07,
            4 => DorreRioCheckStrategies.Strategy08,
            5 when a.Count == b.Count => DorreRioCheckStrategies.Strategy09,
            5 => DorreRioCheckStrategies.Strategy10,
            6 when a.Count == b.Count => DorreRioCheckStrategies.Strategy11,
            6 => DorreRioCheckStrategies.Strategy12,
            7 when a.Count == b.Count => DorreRioCheckStrategies.Strategy13,
            7 => DorreRioCheckStrategies.Strategy14,
            8 when a.Count == b.Count => DorreRioCheckStrategies.Strategy15,
            8 => DorreRioCheckStrategies.Strategy16,
            9 => DorreRioCheckStrategies.Strategy17,
            _ => DorreRioCheckStrategies.Strategy18
        };
        return rule(Math.Min(a.Count, b.Count), Math.Max(a.Count, b.Count), aFull.Values.Sum(), bFull.Values.Sum(), rankEqual, fullEqual, near);
    }

    public readonly record struct Result(bool IsSame, bool IsRelated, bool RecentSame);
}
