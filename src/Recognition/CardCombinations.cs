/*
 * The card combinations CardSizeCalibration accepts as one play. CountPatterns holds the count
 * patterns (how many cards share each rank, largest first): triples with or without singles or
 * pairs, bombs, four with two, consecutive pairs and airplanes. RankSequences holds the sorted
 * rank lists that are plays without repeated ranks: straights of five or more from 3 to A, and
 * 5-10-K.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorreRio.App.Recognition;

internal static class CardCombinations
{
    internal static readonly HashSet<string> CountPatterns = Patterns().ToHashSet();

    internal static readonly HashSet<string> RankSequences = Enumerable.Range(5, 8)
        .SelectMany(length => Enumerable.Range(3, 14 - 3 - length + 2).Select(start => string.Join(',', Enumerable.Range(start, length))))
        .Append("5,10,13").ToHashSet();

    private static IEnumerable<string> Patterns()
    {
        for (var count = 3; count <= 8; count++) yield return count.ToString();
        foreach (var kicker in new[] { "2", "11", "22" }) yield return "4" + kicker;
        for (var length = 2; length <= 10; length++) yield return new string('2', length);
        for (var length = 1; length <= 6; length++)
        {
            var triples = new string('3', length);
            if (length > 1) yield return triples;
            yield return triples + new string('1', length);
            yield return triples + new string('2', length);
        }
    }
}
