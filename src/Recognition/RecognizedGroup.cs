/*
 * Orders recognized cards and groups them. From sorts cards row by row, then left to right, and
 * unions their rectangles; SortCards walks that order and drops one of two neighbours whose number
 * boxes largely overlap; Key gives a culture-independent string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorreRio.App.Recognition;

public sealed record RecognizedGroup(IReadOnlyList<RecognizedCard> Cards, ImageRect Rect)
{
    public static RecognizedGroup From(IEnumerable<RecognizedCard> source)
    {
        var comparer = Comparer<RecognizedCard>.Create((left, right) =>
        {
            // Cards fall in different rows only when one number box ends at most 2 units below the
            // other's top; otherwise horizontal centers decide.
            if (left.NumberRect.Bottom - 1d <= right.NumberRect.Top + 1d) return -1;
            if (left.NumberRect.Top + 1d >= right.NumberRect.Bottom - 1d) return 1;
            return left.Rect.CenterX.CompareTo(right.Rect.CenterX);
        });
        var cards = source.ToArray();
        if (cards.Length < 32)
            InsertionSort(cards, comparer);
        else
            cards = cards.OrderBy(card => card, comparer).ToArray();
        return new RecognizedGroup(cards, cards.Aggregate(default(ImageRect), (rect, card) => rect.Union(card.Rect)));
    }

    private static void InsertionSort(RecognizedCard[] cards, IComparer<RecognizedCard> comparer)
    {
        if (cards.Length < 2) return;
        // A leading run is reversed only when strictly descending, so equal cards never swap.
        var sorted = 2;
        if (comparer.Compare(cards[1], cards[0]) < 0)
        {
            while (sorted < cards.Length && comparer.Compare(cards[sorted], cards[sorted - 1]) < 0)
                sorted++;
            Array.Reverse(cards, 0, sorted);
        }
        else
        {
            while (sorted < cards.Length && comparer.Compare(cards[sorted], cards[sorted - 1]) >= 0)
                sorted++;
        }

        for (var index = sorted; index < cards.Length; index++)
        {
            var card = cards[index];
            var low = 0;
            var high = index;
            while (low < high)
            {
                var middle = (low + high) / 2;
                // Binary search places the card after all cards not greater than it, keeping the
                // sort stable.
                if (comparer.Compare(card, cards[middle]) < 0)
                    high = middle;
                else
                    low = middle + 1;
            }
            Array.Copy(cards, low, cards, low + 1, index - low);
            cards[low] = card;
        }
    }

    public static IReadOnlyList<RecognizedCard> SortCards(IEnumerable<RecognizedCard> source)
    {
        var result = new List<RecognizedCard>();
        foreach (var card in From(source).Cards)
        {
            if (result.Count > 0)
            {
                var last = result[result.Count - 1];
                var lastRect = last.NumberRect;
                // A card counts as a duplicate when the shared area exceeds a third of the
                // previous box, e.g. 40 of 100: 120 > 100.
                if (lastRect.Intersection(card.NumberRect).Area * 3d > lastRect.Area)
                {
                    var lastLarger = lastRect.Area >= card.NumberRect.Area;
                    // Completeness weighs 2 and the larger box 1, and the scores never tie; a
                    // complete, larger previous card scores 3 against 2 and stays.
                    var lastScore = (last.Complete ? 2 : 0) + (lastLarger ? 1 : 0);
                    var cardScore = (card.Complete ? 2 : 0) + (!lastLarger ? 1 : 0);
                    if (lastScore > cardScore) continue;
                    result.RemoveAt(result.Count - 1);
                }
            }
            result.Add(card);
        }
        return result;
    }

    /// <summary>
    /// A null suit leaves its field empty.
    /// </summary>
    public string Key => string.Join(',', Cards.Select(card =>
        FormattableString.Invariant($"*{card.Rect.Width}:{card.Rect.Height}:{card.Rect.Left}:{card.Rect.Top}:{card.Rank}:{card.Suit}")));
}
