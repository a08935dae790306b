/*
 * Puts a frame's glyphs together into cards and the cards into the seats' areas. The best
 * candidate of each glyph is read as a rank (a, 2 to 9, 10, or a 1 beside a 0, j, q, k), a joker or
 * a suit. A rank takes the nearest suit just below it; a joker that reads red is the big one. Each
 * card goes to the first play area of the platform (self, opposite, upper, lower) that holds its
 * centre, else to the hand line, else it is left unassigned. Suits are 199 (spades), 399 (hearts),
 * 599 (diamonds) and 799 (clubs), so a card's full key is suit plus rank.
 */
using DorreRio.App.Models;

namespace DorreRio.App.Recognition;

public sealed class CardAssembler(RecognitionRules rules)
{
    public AssembledFrame Assemble(RecognitionFrame frame)
    {
        var glyphs = frame.Candidates.Where(row => row.Count > 0).Select(row => row[0]).ToList();
        var suits = glyphs.Where(glyph => Suit(glyph.Name) is not null).ToList();
        var used = new HashSet<RecognitionCandidate>();
        var cards = new List<RecognizedCard>();
        foreach (var glyph in glyphs)
        {
            if (used.Contains(glyph)) continue;
            var rect = glyph.Rect;
            int? rank = glyph.Name switch
            {
                "a" => 14, "2" => 15, "10" or "0" => 10, "j" => 11, "q" => 12, "k" => 13,
                "wj" or "wk" => glyph.Red > 0 ? 17 : 16,
                [var digit] when digit is >= '3' and <= '9' => digit - '0',
                _ => null,
            };
            // A 1 counts only as the first digit of a 10 whose 0 stands right beside it.
            if (glyph.Name == "1" && glyphs.FirstOrDefault(zero => zero.Name is "0" && !used.Contains(zero)
                    && zero.Rect.Left >= rect.Left && zero.Rect.Left - rect.Right < rect.Height / 2
                    && zero.Rect.Top < rect.Bottom && rect.Top < zero.Rect.Bottom) is { } zeroGlyph)
            {
                used.Add(zeroGlyph);
                rect = rect.Union(zeroGlyph.Rect);
                rank = 10;
            }
            if (rank is null) continue;
            used.Add(glyph);
            RecognitionCandidate? suit = null;
            if (rank <= 15)
            {
                suit = suits.Where(s => !used.Contains(s) && s.Rect.Top >= rect.Bottom - rect.Height / 2
                        && s.Rect.Top - rect.Bottom < rect.Height && s.Rect.CenterX > rect.Left - rect.Width / 2
                        && s.Rect.CenterX < rect.Right + rect.Width / 2)
                    .OrderBy(s => s.Rect.Top - rect.Bottom).FirstOrDefault();
                if (suit is not null) used.Add(suit);
            }
            cards.Add(new RecognizedCard(rank.Value, suit is null ? null : Suit(suit.Name), rect, suit?.Rect ?? default,
                suit is null ? rect : rect.Union(suit.Rect), glyph.Efs, glyph.White, glyph.Red)
            { GlyphIds = suit is null ? [glyph.Index] : [glyph.Index, suit.Index] });
        }

        var platform = rules.Platform.ToPixels(frame.Width, frame.Height);
        (CardBarSeat Seat, ImageRect Area)[] areas =
        [
            (CardBarSeat.Self, platform.Bottom), (CardBarSeat.Opposite, platform.Top),
            (CardBarSeat.Upper, platform.Left), (CardBarSeat.Lower, platform.Right),
        ];
        var plays = areas.ToDictionary(area => area.Seat, _ => new List<RecognizedCard>());
        var hand = new List<RecognizedCard>();
        var unassigned = new List<RecognizedCard>();
        foreach (var card in cards)
        {
            var area = areas.FirstOrDefault(area => Holds(area.Area, card.Rect));
            if (!area.Area.IsEmpty) plays[area.Seat].Add(card);
            else if (Holds(platform.ShouPaiLine, card.Rect)) hand.Add(card);
            else unassigned.Add(card);
        }
        return new AssembledFrame(RecognizedGroup.From(hand),
            plays.Where(pair => pair.Value.Count > 0).ToDictionary(pair => pair.Key, pair => RecognizedGroup.From(pair.Value)))
        {
            UnassignedPlays = unassigned.Count > 0 ? [RecognizedGroup.From(unassigned)] : [],
            SuitCount = cards.Count(card => card.Suit is not null),
            NumberCount = cards.Count,
        };
    }

    private static bool Holds(ImageRect area, ImageRect card) =>
        !area.IsEmpty && card.CenterX >= area.Left && card.CenterX <= area.Right && card.CenterY >= area.Top && card.CenterY <= area.Bottom;

    private static int? Suit(string name) => name switch
    {
        "suit_bt" => 199,
        "suit_rt" => 399,
        "suit_fp" => 599,
        "suit_mh" => 799,
        _ => null,
    };
}
