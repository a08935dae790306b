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
    private readonly Dictionary<int, (double Min, double Max)> _ratioRanges = new Dictionary<int, (double Min, double Max)>();

    private readonly Dictionary<string, string> _pendingSettings = new Dictionary<string, string>();

    /// <summary>
    /// The typical number-rectangle and suit-rectangle heights; null until a measurement succeeds.
    /// </summary>
    private (double NumberHeight, double SuitHeight)? _measurement;

    private double _minNumberHeight;

    private double _minSuitHeight;

    public bool HasMeasurement => _measurement.HasValue;

    /// <summary>
    /// Without a measurement these derived sizes fall back to fixed defaults (1000, 150, 120).
    /// </summary>
    public double KingJMax => _measurement.HasValue ? _measurement.Value.NumberHeight * 0.95 : 1000.0;

    public double SpanWidth => _measurement.HasValue ? _measurement.Value.NumberHeight * 2.0 : 150.0;

    public double SpanHeight => _measurement.HasValue ? _measurement.Value.NumberHeight * 1.7 : 120.0;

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
        RecognizedCard[] measured = cards.Where(card => card.Complete && card.Suit.HasValue && card.NumberRect.Height > 0.0 && card.SuitRect.Height > 0.0).ToArray();
        if (measured.Length == 0)
        {
            return;
        }
        double numberHeight = Median(measured.Select(card => card.NumberRect.Height));
        double suitHeight = Median(measured.Select(card => card.SuitRect.Height));
        _measurement = (numberHeight, suitHeight);
        // The threshold is the smaller of 20% of the median and half the smallest complete card in
        // otherCards. For example, a median of 40 and a smallest other height of 12 gives min(8,
        // 6) = 6.
        _minNumberHeight = Math.Min(numberHeight * 0.2, otherCards.Where(card => card.Complete).Select(card => card.NumberRect.Height * 0.5).DefaultIfEmpty(numberHeight * 0.2).Min());
        _minSuitHeight = Math.Min(suitHeight * 0.2, otherCards.Where(card => card.Suit.HasValue).Select(card => card.SuitRect.Height * 0.5).DefaultIfEmpty(suitHeight * 0.2).Min());
        // With a median of 40 and a widest rectangle of 42, this gives max(48, 52.5) = 52.5, so
        // the setting is "52.5+68".
        _pendingSettings["setMaxH"] = Format(Math.Max(numberHeight * 1.2, measured.Max(card => Math.Max(card.NumberRect.Width, card.SuitRect.Width)) * 1.25)) + "+" + Format(numberHeight * 1.7);
        _pendingSettings["setMinH"] = Format(Math.Min(_minNumberHeight, _minSuitHeight));
        // The measurement is already set here, so this call only learns the ratio ranges.
        MeasureFromRun(measured, numberHeight * 0.15);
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
            // start and length mark the current run. Whenever adjacent number heights differ by
            // more than the tolerance, a new run starts at the break.
            RecognizedCard[] reversed = cards.Reverse().ToArray();
            int start = 0;
            int length = 1;
            while (start + length < reversed.Length)
            {
                if (Math.Abs(reversed[start + length - 1].NumberRect.Height - reversed[start + length].NumberRect.Height) > tolerance)
                {
                    start += length;
                    length = 1;
                    continue;
                }
                length++;
                // The scan stops at the first run of five, whether or not its heights are
                // accepted.
                if (length != 5)
                {
                    continue;
                }
                // Ranks 11 and 12 and suitless cards are left out of the minimum, and both minima
                // must stay below 100.
                RecognizedCard[] run = reversed.Skip(start).Take(5).Where(card => card.Suit.HasValue && (card.Rank < 11 || card.Rank > 12)).ToArray();
                double numberHeight = run.Length == 0 ? 1000.0 : run.Min(card => card.NumberRect.Height);
                double suitHeight = run.Length == 0 ? 1000.0 : run.Min(card => card.SuitRect.Height);
                if (numberHeight < 100.0 && suitHeight < 100.0)
                {
                    _measurement = (numberHeight, suitHeight);
                }
                break;
            }
            if (_measurement is not { } found)
            {
                // No run was found, so nothing can be learned yet.
                return;
            }
            _minNumberHeight = found.NumberHeight * 0.2;
            _minSuitHeight = found.SuitHeight * 0.2;
            _pendingSettings["setMaxH"] = Format(found.NumberHeight * 1.2) + "+" + Format(found.NumberHeight * 1.7);
            _pendingSettings["setMinH"] = Format(Math.Min(found.NumberHeight * 0.2, found.SuitHeight * 0.22));
        }
        (double NumberHeight, double SuitHeight) measurement = _measurement.Value;
        foreach (RecognizedCard card in from card in cards
            where card.Suit.HasValue && card.NumberRect.Height > measurement.NumberHeight * 0.9 && card.SuitRect.Height > measurement.SuitHeight * 0.6
            select card)
        {
            double ratio = card.NumberRect.Width / card.NumberRect.Height;
            // A card 20 wide and 40 tall gives 0.5, so its range is (0.35, 1.25), because 1.3 ×
            // 0.5 is raised to 1.25. A later card of the same rank overwrites the earlier range.
            _ratioRanges[card.Rank] = (ratio * 0.7, Math.Max(ratio * 1.3, 1.25));
        }
    }

    public void AddSample(IReadOnlyList<RecognizedCard> cards, double tolerance)
    {
        // Samples are collected only until there are eight.
        if (_sampleCards.Count >= 8 || cards.Count < 2)
        {
            return;
        }
        RecognizedCard[] suited = cards.Where(card => card.Suit.HasValue && card.SuitRect.Height > 0.0).ToArray();
        // A batch counts only if it has at least two suited cards, neighbouring number heights
        // within the tolerance, and a valid combination.
        if (suited.Length < 2 || suited.Zip(suited.Skip(1), (first, second) => Math.Abs(first.NumberRect.Height - second.NumberRect.Height) > tolerance).Any(different => different) || !IsValidCombination(suited))
        {
            return;
        }
        _sampleCards.AddRange(suited.Where(card => card.Rank < 11 || card.Rank > 12));
        if (_sampleCards.Count < 8)
        {
            return;
        }
        double numberHeight = 1000.0;
        double suitHeight = 1000.0;
        // A height jump between neighbouring samples discards all samples, so collection starts
        // over.
        for (int i = 0; i < _sampleCards.Count; i++)
        {
            numberHeight = Math.Min(numberHeight, _sampleCards[i].NumberRect.Height);
            suitHeight = Math.Min(suitHeight, _sampleCards[i].SuitRect.Height);
            if (i + 1 < _sampleCards.Count && Math.Abs(_sampleCards[i].NumberRect.Height - _sampleCards[i + 1].NumberRect.Height) > tolerance)
            {
                _sampleCards.Clear();
                return;
            }
        }
        // These values replace any minimum heights set by Calibrate or MeasureFromRun.
        _minNumberHeight = numberHeight * 0.5;
        _minSuitHeight = suitHeight * 0.5;
    }

    public bool IsPlausible(RecognizedCard card)
    {
        // Ranks above 15 skip every size check.
        if (card.Rank > 15)
        {
            return true;
        }
        if (_ratioRanges.TryGetValue(card.Rank, out (double Min, double Max) range))
        {
            double ratio = card.NumberRect.Width / card.NumberRect.Height;
            // The lower bound is never stricter than 0.25, while the upper bound is the learned
            // one.
            if (ratio < Math.Min(0.25, range.Min) || ratio > range.Max)
            {
                return false;
            }
        }
        if (!(card.NumberRect.Height > _minNumberHeight))
        {
            return false;
        }
        if (card.Suit.HasValue)
        {
            return card.SuitRect.Height > _minSuitHeight;
        }
        return true;
    }

    private static bool IsValidCombination(IReadOnlyList<RecognizedCard> cards)
    {
        // Fewer than three cards, or cards that all share one suit, are accepted at once.
        if (cards.Count < 3 || cards.Select(card => card.Suit).Distinct().Count() == 1)
        {
            return true;
        }
        // The key lists how many cards share each rank, largest count first. For example, ranks
        // 5,5,9 give "21".
        if (CardCombinations.CountPatterns.Contains(string.Concat(from card in cards
            group card by card.Rank into rank
            select rank.Count() into count
            orderby count descending
            select count)))
        {
            Dictionary<int, int> lastIndex = new Dictionary<int, int>();
            IReadOnlyList<RecognizedCard> sorted = RecognizedGroup.SortCards(cards);
            for (int i = 0; i < sorted.Count; i++)
            {
                // After sorting, every repeat of a rank must sit right after its previous
                // occurrence, so equal ranks have to be adjacent.
                if (lastIndex.TryGetValue(sorted[i].Rank, out var previous) && previous != i - 1)
                {
                    return false;
                }
                lastIndex[sorted[i].Rank] = i;
            }
            return true;
        }
        // Otherwise the sorted ranks joined with commas, such as "3,4,5", must appear in CardCombinations.RankSequences.
        return CardCombinations.RankSequences.Contains(string.Join(',', cards.Select(card => card.Rank).Order()));
    }

    private static string Format(double value)
    {
        // Gives at most six decimals with a dot separator, so 52.5 becomes "52.5" and 48.0 becomes
        // "48".
        return value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    internal static double Median(IEnumerable<double> values)
    {
        double[] sorted = values.Order().ToArray();
        // For an even count this takes the upper middle value: [3,5,7,9] gives 7.
        return sorted[sorted.Length / 2];
    }
}
