/*
 * Holds a table snapshot of seats, their hands and plays, and the bottom cards, and turns it into
 * a deterministic text fingerprint. Copy gives a snapshot whose collections can be edited without
 * touching the original. Fingerprint walks the seats in Tag order and writes each hand and play
 * through EmitCycle and EmitCard, using the Code helpers for seat and suit text.
 */
using System.Globalization;
using System.Text;
using DorreRio.App.Models;
using DorreRio.App.Support;

namespace DorreRio.App.AI;

public sealed record AlphaGameSnapshot(
    string StateKey,
    IReadOnlyList<AlphaPerson> Persons,
    IReadOnlyList<AlphaCard> LandlordCards)
{
    public const string TurnMarker = "ljwnb";

    public int Round { get; init; }

    /// <summary>
    /// True when TurnMarker appears anywhere in the state key, using an ordinal comparison.
    /// </summary>
    public bool IsMyTurn => StateKey.Contains(TurnMarker, StringComparison.Ordinal);

    public AlphaGameSnapshot Copy()
    {
        // Builds new arrays for persons, plays, cards and bottom cards and a new Ranks dictionary,
        // so editing the copy's collections leaves this snapshot's collections unchanged.
        return this with
        {
            Persons = Persons.Select(p => p with
            {
                InitialHand = p.InitialHand is null ? null : Copy(p.InitialHand),
                Plays = p.Plays.Select(Copy).ToArray()
            }).ToArray(),
            LandlordCards = LandlordCards.ToArray()
        };

        static AlphaStore Copy(AlphaStore c) => c with
        {
            Cards = c.Cards.ToArray(),
            Ranks = new Dictionary<int, int>(c.Ranks)
        };
    }

    // With suits the key encodes exact suited cards and the order of each play;
    // without, card identities collapse to ranks so duplicate reads match.
    public string Fingerprint(bool suits)
    {
        // With suits, this picks the seat whose non-empty play has the lowest Order, with ties
        // broken by Tag. Only that seat's played cards carry suits. It stays null without suits or
        // when no play is non-empty.
        DorreRio.App.Models.CardBarSeat? turn = suits
            ? Persons.SelectMany(p => p.Plays.Where(c => c.Cards.Count > 0)
                .Select(c => (p.Seat, c.Order)))
                .OrderBy(s => s.Order).ThenBy(s => AlphaSupport.Tag(s.Seat))
                .Select(s => (CardBarSeat?)s.Seat).FirstOrDefault()
            : null;
        var builder = new StringBuilder("|alpha:");
        foreach (var person in Persons.OrderBy(p => Tag(p.Seat)))
        {
            builder.Append(Code(person.Seat)).Append('{');
            EmitCycle(person.InitialHand, false, false);
            builder.Append('|');
            foreach (var cycle in person.Plays)
            {
                EmitCycle(cycle, true, person.Seat == turn);
            }

            builder.Append('}');
        }

        // Bottom cards show suits only when such a seat was found.
        builder.Append("bottom{");
        foreach (var card in LandlordCards.OrderBy(c => c.Rank).ThenBy(c => Code(c.Suit), StringComparer.Ordinal))
        {
            EmitCard(card, turn is not null);
        }

        return builder.Append('}').ToString();

        void EmitCard(AlphaCard card, bool withSuit)
        {
            builder.Append(card.Rank);
            if (withSuit)
            {
                builder.Append('@').Append(Code(card.Suit));
            }

            builder.Append(',');
        }

        // A missing cycle is written as '_'. Otherwise the cycle writes its order if asked, its
        // card count, its ranks sorted by key, and then its sorted cards. For example, order 2
        // with two rank-5 cards and Ranks {5:2} gives "2:2:5x2,/5,5,;" without suits.
        void EmitCycle(AlphaStore? cycle, bool withOrder, bool key)
        {
            if (cycle is null)
            {
                builder.Append('_');
                return;
            }

            if (withOrder)
            {
                builder.Append(cycle.Order);
            }

            builder.Append(':').Append(cycle.Cards.Count).Append(':');
            foreach (var rank in cycle.Ranks.OrderBy(kv => kv.Key))
            {
                builder.Append(rank.Key).Append('x').Append(rank.Value).Append(',');
            }

            builder.Append('/');
            // Sorting by rank and then by suit code makes the key independent of the order of
            // cards in the list.
            foreach (var card in cycle.Cards.OrderBy(c => c.Rank).ThenBy(c => Code(c.Suit), StringComparer.Ordinal))
            {
                EmitCard(card, key);
            }

            builder.Append(';');
        }
    }

    internal static string Code(int? suit)
    {
        // A null suit becomes "any", and 199 and 799 both become "black".
        return suit is 199 or 799 ? "black" : (suit?.ToString(CultureInfo.InvariantCulture) ?? "any");
    }

    internal static string Code(DorreRio.App.Models.CardBarSeat seat)
    {
        return seat switch
        {
            DorreRio.App.Models.CardBarSeat.Self => "me",
            DorreRio.App.Models.CardBarSeat.Opposite => "top",
            DorreRio.App.Models.CardBarSeat.Upper => "left",
            _ => "right"
        };
    }

    /// <summary>
    /// Gives the seat order used for the key and for tie-breaking. Any unlisted seat sorts last as
    /// 3, matching "right" in Code.
    /// </summary>
    internal static int Tag(DorreRio.App.Models.CardBarSeat seat)
    {
        return seat switch
        {
            DorreRio.App.Models.CardBarSeat.Self => 0,
            DorreRio.App.Models.CardBarSeat.Opposite => 1,
            DorreRio.App.Models.CardBarSeat.Upper => 2,
            _ => 3
        };
    }
}
