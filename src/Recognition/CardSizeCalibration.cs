/*
 * Learns how tall rank and suit glyphs usually appear from recognized cards, then uses those sizes
 * to reject detections that are too small or oddly shaped. Calibrate or MeasureFromRun sets a
 * (number height, suit height) measurement, derives minimum heights and per-rank width-to-height
 * ranges, and queues "setMaxH"/"setMinH" settings. TakeSettings hands those settings out once.
 * AddSample can later tighten the minimum heights from eight consistent sample cards. IsPlausible
 * reads all this learned state, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DorreRio.App.Recognition;

internal sealed class CardSizeCalibration
{
    private readonly List<RecognizedCard> _sampleCards = new List<RecognizedCard>();

    /// <summary>
    /// Keyed by rank; each entry holds the lowest and highest accepted width-to-height ratio for
    /// that rank's number rectangle.
    /// </summary>
    private readonly Dictionary<int, (double, double)> _ratioRanges = new Dictionary<int, (double, double)>();

    private readonly Dictionary<string, string> _pendingSettings = new Dictionary<string, string>();

    /// <summary>
    /// Item1 is the typical number-rectangle height and Item2 the typical suit-rectangle height;
    /// null until a measurement succeeds.
    /// </summary>
    private (double, double)? _measurement;

    private double _minNumberHeight;

    private double _minSuitHeight;

    public bool HasMeasurement => _measurement.HasValue;

    /// <summary>
    /// Without a measurement these derived sizes fall back to fixed defaults (1000, 150, 120).
    /// </summary>
    public double KingJMax => _measurement.HasValue ? _measurement.Value.Item1 * 0.95 : 1000.0;

    public double SpanWidth => _measurement.HasValue ? _measurement.Value.Item1 * 2.0 : 150.0;

    public double SpanHeight => _measurement.HasValue ? _measurement.Value.Item1 * 1.7 : 120.0;

    public void Reset()
    {
        _measurement = null;
        _minNumberHeight = (_minSuitHeight = 0.0);
        _sampleCards.Clear();
        _ratioRanges.Clear();
        _pendingSettings.Clear();
    }

    public void Calibrate(IReadOnlyList<RecognizedCard> cards, IReadOnlyList<RecognizedCard> otherCards)
    {
        // Only complete, suited cards with non-zero number and suit heights are used, so Median
        // never gets an empty sequence.
        RecognizedCard[] array = cards.Where((RecognizedCard card) => card.Complete && card.Suit.HasValue && card.NumberRect.Height > 0.0 && card.SuitRect.Height > 0.0).ToArray();
        if (array.Length == 0)
        {
            return;
        }
        double num = Median(array.Select((RecognizedCard card) => card.NumberRect.Height));
        double num2 = Median(array.Select((RecognizedCard card) => card.SuitRect.Height));
        _measurement = (num, num2);
        // The threshold is the smaller of 20% of the median and half the smallest complete card in
        // otherCards. For example, a median of 40 and a smallest other height of 12 gives min(8,
        // 6) = 6.
        _minNumberHeight = Math.Min(num * 0.2, otherCards.Where((RecognizedCard card) => card.Complete).Select((RecognizedCard card) => card.NumberRect.Height * 0.5).DefaultIfEmpty(num * 0.2).Min());
        _minSuitHeight = Math.Min(num2 * 0.2, otherCards.Where((RecognizedCard card) => card.Suit.HasValue).Select((RecognizedCard card) => card.SuitRect.Height * 0.5).DefaultIfEmpty(num2 * 0.2).Min());
        // With a median of 40 and a widest rectangle of 42, this gives max(48, 52.5) = 52.5, so
        // the setting is "52.5+68".
        _pendingSettings["setMaxH"] = Format(Math.Max(num * 1.2, array.Max((RecognizedCard card) => Math.Max(card.NumberRect.Width, card.SuitRect.Width)) * 1.25)) + "+" + Format(num * 1.7);
        _pendingSettings["setMinH"] = Format(Math.Min(_minNumberHeight, _minSuitHeight));
        // The measurement is already set here, so this call only learns the ratio ranges.
        MeasureFromRun(array, num * 0.15);
    }

    /// <summary>
    /// Copies the queue and then clears it, so each setting is returned once until something
    /// recomputes it.
    /// </summary>
    public IReadOnlyDictionary<string, string> TakeSettings()
    {
        Dictionary<string, string> result = _pendingSettings.ToDictionary();
        _pendingSettings.Clear();
        return result;
    }

    public void MeasureFromRun(IReadOnlyList<RecognizedCard> cards, double tolerance)
    {
        if (!_measurement.HasValue)
        {
            // num is the start of the current run and num2 its length. Whenever adjacent number
            // heights differ by more than the tolerance, a new run starts at the break.
            RecognizedCard[] array = cards.Reverse().ToArray();
            int num = 0;
            int num2 = 1;
            while (num + num2 < array.Length)
            {
                if (Math.Abs(array[num + num2 - 1].NumberRect.Height - array[num + num2].NumberRect.Height) > tolerance)
                {
                    num += num2;
                    num2 = 1;
                    continue;
                }
                num2++;
                // The scan stops at the first run of five, whether or not its heights are
                // accepted.
                if (num2 != 5)
                {
                    continue;
                }
                // Ranks 11 and 12 and suitless cards are left out of the minimum, and both minima
                // must stay below 100.
                RecognizedCard[] array2 = array.Skip(num).Take(5).Where((RecognizedCard card) => card.Suit.HasValue && (card.Rank < 11 || card.Rank > 12)).ToArray();
                double num3 = ((array2.Length == 0) ? 1000.0 : array2.Min((RecognizedCard card) => card.NumberRect.Height));
                double num4 = ((array2.Length == 0) ? 1000.0 : array2.Min((RecognizedCard card) => card.SuitRect.Height));
                if (num3 < 100.0 && num4 < 100.0)
                {
                    _measurement = (num3, num4);
                }
                break;
            }
            (double, double)? num5 = _measurement;
            if (!num5.HasValue)
            {
                // No run was found, so nothing can be learned yet.
                return;
            }
            (double, double) valueOrDefault = num5.GetValueOrDefault();
            _minNumberHeight = valueOrDefault.Item1 * 0.2;
            _minSuitHeight = valueOrDefault.Item2 * 0.2;
            _pendingSettings["setMaxH"] = Format(valueOrDefault.Item1 * 1.2) + "+" + Format(valueOrDefault.Item1 * 1.7);
            _pendingSettings["setMinH"] = Format(Math.Min(valueOrDefault.Item1 * 0.2, valueOrDefault.Item2 * 0.22));
        }
        (double, double) measurement = _measurement.Value;
        foreach (RecognizedCard item3 in from card in cards
            where card.Suit.HasValue && (double)card.NumberRect.Height > measurement.Item1 * 0.9 && (double)card.SuitRect.Height > measurement.Item2 * 0.6
            select card)
        {
            double num6 = (double)item3.NumberRect.Width / (double)item3.NumberRect.Height;
            // A card 20 wide and 40 tall gives 0.5, so its range is (0.35, 1.25), because 1.3 ×
            // 0.5 is raised to 1.25. A later card of the same rank overwrites the earlier range.
            _ratioRanges[item3.Rank] = (num6 * 0.7, Math.Max(num6 * 1.3, 1.25));
        }
    }

    public void AddSample(IReadOnlyList<RecognizedCard> cards, double tolerance)
    {
        // Samples are collected only until there are eight.
        if (_sampleCards.Count >= 8 || cards.Count < 2)
        {
            return;
        }
        RecognizedCard[] array = cards.Where((RecognizedCard card) => card.Suit.HasValue && card.SuitRect.Height > 0.0).ToArray();
        // A batch counts only if it has at least two suited cards, neighbouring number heights
        // within the tolerance, and a valid combination.
        if (array.Length < 2 || array.Zip(array.Skip(1), (RecognizedCard first, RecognizedCard second) => Math.Abs(first.NumberRect.Height - second.NumberRect.Height) > tolerance).Any((bool different) => different) || !IsValidCombination(array))
        {
            return;
        }
        _sampleCards.AddRange(array.Where((RecognizedCard card) => card.Rank < 11 || card.Rank > 12));
        if (_sampleCards.Count < 8)
        {
            return;
        }
        double num = 1000.0;
        double num2 = 1000.0;
        // A height jump between neighbouring samples discards all samples, so collection starts
        // over.
        for (int num3 = 0; num3 < _sampleCards.Count; num3++)
        {
            num = Math.Min(num, _sampleCards[num3].NumberRect.Height);
            num2 = Math.Min(num2, _sampleCards[num3].SuitRect.Height);
            if (num3 + 1 < _sampleCards.Count && Math.Abs(_sampleCards[num3].NumberRect.Height - _sampleCards[num3 + 1].NumberRect.Height) > tolerance)
            {
                _sampleCards.Clear();
                return;
            }
        }
        // These values replace any minimum heights set by Calibrate or MeasureFromRun.
        _minNumberHeight = num * 0.5;
        _minSuitHeight = num2 * 0.5;
    }

    public bool IsPlausible(RecognizedCard h)
    {
        // Ranks above 15 skip every size check.
        if (h.Rank > 15)
        {
            return true;
        }
        if (_ratioRanges.TryGetValue(h.Rank, out (double, double) value))
        {
            double num = (double)h.NumberRect.Width / (double)h.NumberRect.Height;
            // The lower bound is never stricter than 0.25, while the upper bound is the learned
            // one.
            if (num < Math.Min(0.25, value.Item1) || num > value.Item2)
            {
                return false;
            }
        }
        if (!((double)h.NumberRect.Height > _minNumberHeight))
        {
            return false;
        }
        if (h.Suit.HasValue)
        {
            return (double)h.SuitRect.Height > _minSuitHeight;
        }
        return true;
    }

    private static bool IsValidCombination(IReadOnlyList<RecognizedCard> h)
    {
        // Fewer than three cards, or cards that all share one suit, are accepted at once.
        if (h.Count < 3 || h.Select((RecognizedCard i) => i.Suit).Distinct().Count() == 1)
        {
            return true;
        }
        // The key lists how many cards share each rank, largest count first. For example, ranks
        // 5,5,9 give "21".
        if (CardCombinations.CountPatterns.Contains(string.Concat(from i in h
            group i by i.Rank into i
            select i.Count() into i
            orderby i descending
            select i)))
        {
            Dictionary<int, int> dictionary = new Dictionary<int, int>();
            IReadOnlyList<RecognizedCard> readOnlyList = RecognizedGroup.SortCards(h);
            for (int i = 0; i < readOnlyList.Count; i++)
            {
                // After sorting, every repeat of a rank must sit right after its previous
                // occurrence, so equal ranks have to be adjacent.
                if (dictionary.TryGetValue(readOnlyList[i].Rank, out var value) && value != i - 1)
                {
                    return false;
                }
                dictionary[readOnlyList[i].Rank] = i;
            }
            return true;
        }
        // Otherwise the sorted ranks joined with commas, such as "3,4,5", must appear in CardCombinations.RankSequences.
        return CardCombinations.RankSequences.Contains(string.Join(',', h.Select((RecognizedCard i) => i.Rank).Order()));
    }

    private static string Format(double h)
    {
        // Gives at most six decimals with a dot separator, so 52.5 becomes "52.5" and 48.0 becomes
        // "48".
        return h.ToString("0.######", CultureInfo.InvariantCulture);
    }

    internal static double Median(IEnumerable<double> h)
    {
        double[] array = h.Order().ToArray();
        // For an even count this takes the upper middle value: [3,5,7,9] gives 7.
        return array[array.Length / 2];
    }
}
