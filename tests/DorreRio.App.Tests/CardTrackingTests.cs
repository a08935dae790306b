/*
 * Tests card tracking in two ways: through the full RecognitionPipeline, reading drawn frames via
 * the managed recognizer, and through CardRecognitionState, fed candidate frames directly. The
 * assertions cover several behaviors. A play shows under the seat whose area it appears in and is
 * counted once, however many frames repeat it. A play that disappears and returns is counted
 * again. New hand cards start a new round. A hand missing for one frame keeps the round. A flipped
 * card without a suit is not counted.
 */
using System.Collections.Concurrent;
using DorreRio.App.Models;
using DorreRio.App.Recognition;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public class CardTrackingTests
{
    /// <summary>
    /// FrameSequence reports this size for every frame, matching the buffers CardImages.Blank is
    /// asked for.
    /// </summary>
    private const int Width = 960, Height = 540;

    /// <summary>Hands over the given frames one per read, then keeps handing over the last one.</summary>
    private sealed class FrameSequence(IReadOnlyList<byte[]> frames) : IWindowCaptureSession
    {
        private int next;
        public bool IsRunning => true;
        public long FramesReceived => next;
        public (int Width, int Height) LastFrameSize => (Width, Height);
        public WindowCaptureFrame? TryReadLatestFrame()
        {
            // next keeps growing past the end, so once the frames run out the last one is handed
            // over again while FramesReceived still rises.
            var pixels = frames[Math.Min(next++, frames.Count - 1)];
            return new WindowCaptureFrame(Width, Height, Width * 4, TimeSpan.Zero, pixels.ToArray());
        }
        public void Dispose() { }
    }

    /// <summary>Draws each card's rank with its suit just below it.</summary>
    private static byte[] Frame(params (string Rank, string Suit, int Left, int Top)[] cards)
    {
        var frame = CardImages.Blank(Width, Height);
        foreach (var card in cards)
        {
            CardImages.Draw(frame, Width, card.Rank, card.Left, card.Top);
            // At the default scale of 2 a glyph is 40 pixels tall, so a suit 46 pixels lower
            // leaves a 6-pixel gap below the rank.
            CardImages.Draw(frame, Width, card.Suit, card.Left, card.Top + 46);
        }
        return frame;
    }

    [Fact]
    public async Task PlaysShowForTheirSeatsAndCountOnce()
    {
        (string, string, int, int)[] upper = [("7", "suit_bt", 150, 120), ("7", "suit_rt", 200, 120)];
        (string, string, int, int)[] lower = [("k", "suit_mh", 650, 120), ("k", "suit_fp", 700, 120)];
        // The frames are: empty, upper twice, then upper plus lower twice. The repeats check that
        // a play still showing is not counted again.
        var frames = new[] { Frame(), Frame(upper), Frame(upper), Frame([.. upper, .. lower]), Frame([.. upper, .. lower]) };
        var published = new ConcurrentQueue<CardBarSnapshot>();
        var rules = new RecognitionRules(new GameSelection(), []);
        // The second callback is discarded, and the factory builds a ManagedRecognizer from the
        // rules.
        using var pipeline = new RecognitionPipeline(rules, published.Enqueue, _ => { }, r => new ManagedRecognizer(r));

        pipeline.Activate();
        await pipeline.StartAsync(new FrameSequence(frames), CancellationToken.None);
        // After a lower-seat play appears, the extra second lets any snapshots from the repeated
        // frames arrive before they are counted.
        for (var wait = 0; wait < 100 && !published.Any(s => Seat(s, CardBarSeat.Lower).PlayedCount > 0); wait++) await Task.Delay(100);
        await Task.Delay(1000);

        var snapshots = published.ToArray();
        // Counts holds each rank's cards not yet seen, and the first snapshot starts from all 54.
        Assert.Equal(54, snapshots[0].Counts.Values.Sum());
        var last = snapshots[^1];
        Assert.Equal([["7", "7"]], Seat(last, CardBarSeat.Upper).Plays!.Select(play => play.Cards));
        Assert.Equal([["K", "K"]], Seat(last, CardBarSeat.Lower).Plays!.Select(play => play.Cards));
        Assert.Empty(Seat(last, CardBarSeat.Self).Plays!);
        // A pair of 7s and a pair of Ks leave 2 of each, while A, never shown, stays at 4.
        Assert.Equal((2, 2, 4), (last.Counts["7"], last.Counts["K"], last.Counts["A"]));
        // Each seat played two cards, so the upper seat started from 20 and the lower from 17.
        Assert.Equal((18, 15), (Seat(last, CardBarSeat.Upper).RemainingCount, Seat(last, CardBarSeat.Lower).RemainingCount));
        // The initial snapshot, the empty first frame, the upper play and the lower play; repeated frames add none.
        Assert.Equal(4, snapshots.Length);
    }

    [Fact]
    public async Task AJokerPlayedInTheVeryFirstFrameIsCounted()
    {
        var joker = CardImages.Blank(Width, Height);
        CardImages.Draw(joker, Width, "wj", 150, 120);
        var published = new ConcurrentQueue<CardBarSnapshot>();
        // No recognizer factory is passed here, so the pipeline's own default is used.
        using var pipeline = new RecognitionPipeline(new RecognitionRules(new GameSelection(), []), published.Enqueue, _ => { });

        pipeline.Activate();
        await pipeline.StartAsync(new FrameSequence([joker, Frame()]), CancellationToken.None);
        for (var wait = 0; wait < 30 && published.Count < 2; wait++) await Task.Delay(100);

        // Element 0 is the initial snapshot; element 1 comes from the joker frame, the very first
        // frame read.
        var first = published.ElementAt(1);
        // The wj glyph is counted as 小王, whose single card drops to 0 once played.
        Assert.Equal(0, first.Counts["小王"]);
        Assert.Equal(["小王"], Seat(first, CardBarSeat.Upper).Plays!.Single().Cards);
    }

    /// <summary>
    /// Bypasses image recognition entirely. Each card becomes a rank candidate and a suit candidate
    /// 46 pixels below it, each a 40 × 40 box named by its glyph.
    /// </summary>
    private static RecognitionFrame Glyphs(params (string Rank, string Suit, int Left, int Top)[] cards) =>
        new(Width, Height, 0, false, [.. cards.SelectMany(card => new[] { (card.Rank, card.Top), (card.Suit, card.Top + 46) }
            .Select(glyph => (IReadOnlyList<RecognitionCandidate>)[new(glyph.Item1, glyph.Item1, ImageRect.Xywh(card.Left, glyph.Item2, 40, 40), 0, 0, 0, true, 0, 0)]))]);

    [Fact]
    public void HandIsSubtractedPlaysCountAgainAfterAGapAndADealStartsANewRound()
    {
        (string, string, int, int)[] hand = [("3", "suit_bt", 100, 400), ("4", "suit_bt", 150, 400), ("5", "suit_rt", 200, 400)];
        (string, string, int, int)[] upper = [("7", "suit_bt", 150, 120), ("7", "suit_rt", 200, 120)];
        var state = new CardRecognitionState(new RecognitionRules(new GameSelection(), []));
        // The state is sized to the frame dimensions before any frame is processed.
        state.Resize(Width, Height);

        // The hand row at y 400 is subtracted at once: 3, 4 and 5 fall from 4 to 3, while 7 stays
        // at 4.
        var dealt = state.Process(Glyphs(hand))!;
        Assert.Equal((3, 3, 3, 4), (dealt.Counts["3"], dealt.Counts["4"], dealt.Counts["5"], dealt.Counts["7"]));
        Assert.Equal(2, state.Process(Glyphs([.. hand, .. upper]))!.Counts["7"]);
        // Process returns null when a frame changes nothing, such as a play still on screen.
        Assert.Null(state.Process(Glyphs([.. hand, .. upper])));
        // Two frames without the upper 7s form the gap after which the same pair is a new play.
        state.Process(Glyphs(hand));
        state.Process(Glyphs(hand));
        var again = state.Process(Glyphs([.. hand, .. upper]))!;
        // The second pair brings 7 from 2 to 0, and the upper seat now lists two plays.
        Assert.Equal(0, again.Counts["7"]);
        Assert.Equal(2, again.Players.Single(p => p.Seat == CardBarSeat.Upper).Plays!.Count);

        // Three new cards join the old hand, and the state treats this as a new deal. Counts
        // restart from the full deck minus this six-card hand, so 7 is back at 4 while 6 and 3 are
        // at 3, and every seat's plays are cleared.
        var redealt = state.Process(Glyphs([.. hand, ("6", "suit_mh", 250, 400), ("8", "suit_mh", 300, 400), ("9", "suit_mh", 350, 400)]))!;
        Assert.Equal((4, 3, 3), (redealt.Counts["7"], redealt.Counts["6"], redealt.Counts["3"]));
        Assert.All(redealt.Players, player => Assert.Empty(player.Plays!));
    }

    [Fact]
    public void OneFrameWithoutAHandKeepsTheRound()
    {
        (string, string, int, int)[] hand = [("3", "suit_bt", 100, 400), ("4", "suit_bt", 150, 400), ("5", "suit_rt", 200, 400)];
        var state = new CardRecognitionState(new RecognitionRules(new GameSelection(), []));
        state.Resize(Width, Height);

        state.Process(Glyphs(hand));
        state.Process(Glyphs([.. hand, ("7", "suit_bt", 150, 120), ("7", "suit_rt", 200, 120)]));
        state.Process(Glyphs(hand));
        // This frame has no glyphs at all, not even the hand, yet the round survives it.
        state.Process(Glyphs());
        state.Process(Glyphs(hand));

        // Refresh gives the current snapshot without processing a frame; the 7s are still counted
        // and still listed.
        var kept = state.Refresh();
        Assert.Equal(2, kept.Counts["7"]);
        Assert.Equal([["7", "7"]], Seat(kept, CardBarSeat.Upper).Plays!.Select(play => play.Cards));
    }

    [Fact]
    public void AFlippedCardWithoutASuitStaysUncountedWhileItShows()
    {
        // Selects 跑得快 with 16张 and FlipCards on.
        var state = new CardRecognitionState(new RecognitionRules(new GameSelection { Game = "跑得快", Rule = "16张", FlipCards = true }, []));
        state.Resize(Width, Height);
        // A lone 7 with no suit candidate below it, placed in the upper seat's area.
        RecognitionFrame flipped = new(Width, Height, 0, false, [[new("7", "7", ImageRect.Xywh(150, 120, 40, 40), 0, 0, 0, true, 0, 0)]]);

        state.Process(flipped);
        state.Process(flipped);

        Assert.Empty(Seat(state.Refresh(), CardBarSeat.Upper).Plays!);
        // After two frames, the 7 is still neither a play nor subtracted, so its count stays at 4.
        Assert.Equal(4, state.Refresh().Counts["7"]);
    }

    /// <summary>
    /// Single throws if a seat is missing or listed twice.
    /// </summary>
    private static CardBarPlayerSnapshot Seat(CardBarSnapshot snapshot, CardBarSeat seat) => snapshot.Players.Single(p => p.Seat == seat);
}
