/*
 * Decides, one screen capture at a time, whether the recognized card groups are the bottom or
 * flipped cards shown when a round starts, and if so returns nothing so they are not counted as
 * played. TryResolveFlip runs a small state machine held in _fixedRule: 0 means still looking, 1
 * to 3 mean flip cards were confirmed and are watched until play moves on, and 4 means checking
 * has stopped. TryRead and IsSpreadRow pick candidate rows by position and rank, and Complete
 * records the confirmed card keys and clears every state's stores. Only Reset returns to state 0
 * once state 4 is reached.
 */
using DorreRio.App.Models;
using DorreRio.App.Recognition;

namespace DorreRio.App.Services;

sealed class FlipCardResolver
{
    private RecognitionRules _rules;
    /// <summary>
    /// Check state: 0 still looking, 1 set by Complete, raised by one per capture once play looks
    /// to have moved on; at 4 every later call returns its input unchanged.
    /// </summary>
    private int _fixedRule;
    /// <summary>
    /// How often each card key (FullKey, else Rank) appears among the confirmed flip cards, used to
    /// tell whether those same cards are still on screen.
    /// </summary>
    private readonly Dictionary<int, int> _emptyRankCounts;

    public FlipCardResolver(RecognitionRules rules)
    {
        _rules = rules;
        _emptyRankCounts = new Dictionary<int, int>();
        LastLandlordCards = [];
    }

    /// <summary>
    /// Three cards read in one row when AlphaDou is set; emptied at the start of every call.
    /// </summary>
    public IReadOnlyList<RecognizedCard> LastLandlordCards { get; private set; }

    public void Reset()
    {
        _fixedRule = 0;
        LastLandlordCards = [];
    }

    public IReadOnlyDictionary<CardBarSeat, RecognizedGroup> TryResolveFlip(
        IReadOnlyDictionary<CardBarSeat, RecognizedGroup> cards,
        IEnumerable<AndroidPersonAreaState> states,
        int width,
        int height)
    {
        // Keeps the entries whose group is in the result, so the dictionary comes back whole when
        // nothing was recognized and empty when it was.
        var resolved = TryResolveFlip([.. cards.Values], states, width, height);
        return cards.Where(c => resolved.Contains(c.Value)).ToDictionary();
    }

    public IReadOnlyList<RecognizedGroup> TryResolveFlip(
        IReadOnlyList<RecognizedGroup> cards,
        IEnumerable<AndroidPersonAreaState> states,
        int width,
        int height,
        PlatformRecognitionConfig? effective = null,
        bool preview = false)
    {
        LastLandlordCards = [];
        if (_fixedRule == 4) return cards;

        var stateArr = states.ToArray();
        var persons = stateArr.SelectMany(s => s.Stores).ToArray();
        var totalOnlyCount = persons.Sum(p => p.OnlyCount);
        // More stores than states, with one extra allowed in preview, means cards are already
        // being counted, so checking stops for good.
        if (_fixedRule == 0 && persons.Length > stateArr.Length + (preview ? 1 : 0))
        {
            _fixedRule = 4;
            return cards;
        }

        var groups = cards.ToArray();
        var allCards = groups.SelectMany(g => g.Cards).ToArray();
        // Bottom-card counts apply only outside preview; any other count gives 0 and leaves only
        // the single-card rules.
        var flipCardCount = _rules.BottomCards switch
        {
            8 when !preview => 8,
            4 when !preview => 4,
            3 when !preview => 3,
            _ => 0
        };

        var canFlip2 = !preview && _rules.Type is 2 or 3;
        var canFlip1Or2 = _rules.Selection.FlipCards || (!preview && _rules.BottomCards == 1);
        if (flipCardCount == 0 && !canFlip2 && !canFlip1Or2)
        {
            return cards;
        }

        // Largest total OnlyCount that still fits an unresolved start; e.g. with 3 bottom cards a
        // total of 4 ends checking in the next step.
        var cardMax = flipCardCount switch
        {
            8 => 10,
            3 => 4,
            4 => 5,
            _ when canFlip2 => 3,
            _ when canFlip1Or2 => 4,
            _ => int.MaxValue
        };
        if (!preview && totalOnlyCount >= cardMax)
        {
            _fixedRule = 4;
            return cards;
        }

        var recognized = false;
        if (_fixedRule == 0)
        {
            if (flipCardCount > 0)
            {
                var myStore = stateArr.FirstOrDefault(s => s.IsSelf)?.SelfStores.LastOrDefault();
                var currentFlipCards = TryRead(allCards, flipCardCount, width, myStore);

                // Three cards whose tops lie within 15 pixels of the first card's top are
                // published as the landlord cards.
                if (_rules.AlphaDou && currentFlipCards is { Count: 3 }
                    && Math.Abs(currentFlipCards[0].Rect.Top - currentFlipCards[1].Rect.Top) < 15
                    && Math.Abs(currentFlipCards[0].Rect.Top - currentFlipCards[2].Rect.Top) < 15)
                {
                    LastLandlordCards = currentFlipCards;
                }

                var bounds = effective ?? _rules.Platform.ToPixels(width, height);
                if (flipCardCount is 3 or 4)
                {
                    // For 3 or 4 bottom cards, falls back to the first group touching the left,
                    // right or bottom area whose cards pass IsSpreadRow.
                    currentFlipCards ??= groups
                        .Where(g => g.Rect.Intersects(bounds.Left) || g.Rect.Intersects(bounds.Right) || g.Rect.Intersects(bounds.Bottom))
                        .Select(g => g.Cards)
                        .FirstOrDefault(c => IsSpreadRow(c, flipCardCount));
                }
                if (currentFlipCards is not null) recognized = Complete(currentFlipCards, stateArr);
            }
            else if (canFlip2 && totalOnlyCount < 2)
            {
                // Only a lone suited card of rank 3 counts, and only while fewer than two cards
                // have been counted.
                var one = groups.FirstOrDefault(g => g is { Cards.Count: 1, Cards: [{ Rank: 3, Suit: not null }] });
                if (one is not null) recognized = Complete(one.Cards, stateArr);
            }
            else if (canFlip1Or2 && totalOnlyCount < 2 && (allCards.Length == 1 || allCards.Length == 2 && (allCards[0].FullKey ?? allCards[0].Rank) == (allCards[1].FullKey ?? allCards[1].Rank)))
            {
                // One card, or two cards with the same key, are taken as the flipped cards.
                recognized = Complete(allCards, stateArr);
            }
        }
        else if (flipCardCount > 0
            ? (flipCardCount == 3 && groups.Any(g => g.Rect.Top > height * 0.12 && g.Cards.Count >= 4 && g.Cards.Any(c => c.Complete)))
                || !groups.Where(g => g.Rect.Top > height * 0.12).SelectMany(g => g.Cards).Any(c => _emptyRankCounts.GetValueOrDefault(c.FullKey ?? c.Rank) > 0)
            : canFlip2
                ? groups.Length != 1 || allCards.Length != 1 || allCards[0].Rank != 3
                : canFlip1Or2 && (groups.Length == 0 || allCards.Any(c => !_emptyRankCounts.ContainsKey(c.FullKey ?? c.Rank))))
        {
            // Reached in states 1 to 3 when play looks to have moved on: with bottom cards, a
            // group below the top 12% of height holding 4 or more cards with a complete one (3
            // bottom cards only), or no card there matching a confirmed key; with canFlip2,
            // anything but the single rank-3 card. Clearing the counts makes the key test pass on
            // every later call, so bottom-card mode climbs one step per capture until 4.
            _fixedRule++;
            _emptyRankCounts.Clear();
        }
        else
        {
            // The confirmed cards still show, so they are kept out of the result.
            recognized = true;
        }

        // An empty list tells callers every group was a flip card.
        return recognized ? [] : cards;
    }

    /// <summary>
    /// Accepts complete cards whose neighbouring ranks are more than 1 apart: a pair, a triple with
    /// both gaps wide, or, with 4 bottom cards, four cards with at least two wide gaps; e.g. ranks
    /// 3, 7, 8, 12 give gaps 4, 1, 4, so true.
    /// </summary>
    private static bool IsSpreadRow(IReadOnlyList<RecognizedCard> cards, int flipCardCount)
    {
        if (!cards.All(c => c.Complete)) return false;
        if (cards.Count == 2 && Math.Abs(cards[0].Rank - cards[1].Rank) > 1) return true;
        if (cards.Count == 3
            && Math.Abs(cards[0].Rank - cards[1].Rank) > 1
            && Math.Abs(cards[1].Rank - cards[2].Rank) > 1)
        {
            return true;
        }

        return flipCardCount == 4 && cards.Count == 4
            && cards.Zip(cards.Skip(1), (left, right) => Math.Abs(left.Rank - right.Rank) > 1 ? 1 : 0).Sum() >= 2;
    }

    /// <summary>
    /// Counts each key, clears every state's stores so the flip cards are not counted as played,
    /// and moves to state 1; always returns true.
    /// </summary>
    private bool Complete(IEnumerable<RecognizedCard> cards, AndroidPersonAreaState[] states)
    {
        _emptyRankCounts.Clear();
        foreach (var card in cards)
        {
            var rank = card.FullKey ?? card.Rank;
            _emptyRankCounts[rank] = _emptyRankCounts.GetValueOrDefault(rank) + 1;
        }

        foreach (var person in states) person.Stores.Clear();
        _fixedRule = 1;
        return true;
    }

    /// <summary>
    /// Returns the complete cards laid out as the flip row, or two rows of four for eight cards,
    /// otherwise null.
    /// </summary>
    private static IReadOnlyList<RecognizedCard>? TryRead(
        IReadOnlyList<RecognizedCard> cards,
        int flipCardCount,
        int width,
        AndroidStoreCardInfo? self)
    {
        var aligned = cards
            .Where(c => c.Complete)
            .ToArray();
        // Needs exactly flipCardCount complete cards or one more, e.g. 3 or 4 for three bottom
        // cards.
        if (aligned.Length < flipCardCount || aligned.Length >= flipCardCount + 2)
        {
            return null;
        }

        var rows = new List<List<RecognizedCard>>();
        var visited = new bool[aligned.Length];
        // Joins cards into rows when their number boxes overlap vertically; the stack walk makes
        // the joining transitive.
        for (var i = 0; i < aligned.Length; i++)
        {
            if (visited[i])
            {
                continue;
            }

            var row = new List<RecognizedCard>();
            var stack = new Stack<int>();
            stack.Push(i);
            while (stack.TryPop(out var index))
            {
                if (visited[index])
                {
                    continue;
                }

                visited[index] = true;
                row.Add(aligned[index]);
                for (var other = 0; other < aligned.Length; other++)
                {
                    if (!visited[other] && aligned[index].NumberRect.Top < aligned[other].NumberRect.Bottom && aligned[other].NumberRect.Top < aligned[index].NumberRect.Bottom)
                    {
                        stack.Push(other);
                    }
                }
            }

            // A row needs as many cards as the flip count, or 4 when eight cards lie in two rows.
            if (row.Count >= (flipCardCount == 8 ? 4 : flipCardCount))
            {
                rows.Add(row);
            }
        }

        bool CheckRow(List<RecognizedCard> row, int target)
        {
            var ordered = RecognizedGroup.SortCards(row);
            var flipRow = new List<RecognizedCard>();
            var usedIndex = -1;
            // Slides a window of three cards in SortCards order and keeps windows whose two centre
            // gaps differ by less than four card widths; usedIndex stops shared cards being added
            // twice, e.g. four evenly spaced cards give windows 0–2 and 1–3 and a row of four.
            for (var index = 0; index < ordered.Count - 2; index++)
            {
                var leftGap = Math.Abs(ordered[index].Rect.CenterX - ordered[index + 1].Rect.CenterX);
                var rightGap = Math.Abs(ordered[index + 1].Rect.CenterX - ordered[index + 2].Rect.CenterX);
                if (Math.Abs(leftGap - rightGap) >= ordered[index].Rect.Width * 4) continue;

                for (var k = index; k <= index + 2; k++)
                    if (k > usedIndex) flipRow.Add(ordered[k]);
                usedIndex = index + 2;
            }

            // The kept cards must number exactly the target and reach across the horizontal
            // centre, within 10 pixels.
            if (flipRow.Count != target
                || flipRow[0].Rect.Left >= width * 0.5 + 10
                || flipRow[^1].Rect.Right <= width * 0.5 - 10)
            {
                return false;
            }

            // A three-card row near the centre passes when at most one of its keys is in the
            // player's own store; the 130-pixel tolerance scales with width, 130 at 1792.
            if (target == 3
                && self is not null
                && row.Count >= 2
                && row.Count(c => self.All.ContainsKey(c.FullKey ?? 1000)) < 2
                && row.Any(c => Math.Abs(c.NumberRect.CenterX - width * 0.5) <= 130.0 * width / 1792)
                && row.Min(c => c.Rect.Right) < width * 0.5 + 20
                && row.Max(c => c.Rect.Left) > width * 0.5 - 20)
            {
                return true;
            }

            // Otherwise three cards all of one rank fail; other targets pass.
            return target != 3 || !flipRow.All(c => c.Rank == flipRow[0].Rank);
        }

        // One row must hold all the flip cards, or for eight, two rows of four are merged.
        if (rows.Count == 1 && CheckRow(rows[0], flipCardCount)) return rows[0];
        if (flipCardCount == 8 && rows.Count == 2 && rows.All(row => CheckRow(row, 4)))
            return [.. rows.SelectMany(row => row)];
        return null;
    }
}
