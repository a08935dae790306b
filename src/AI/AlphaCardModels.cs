/*
 * Immutable card records nest upward: cards into stores, and stores into a seat's starting hand
 * and plays.
 */
using DorreRio.App.Models;

namespace DorreRio.App.AI;

/// <summary>
/// Suit is nullable; rank is always required.
/// </summary>
public sealed record AlphaCard(int Rank, int? Suit);

public sealed record AlphaStore(
    IReadOnlyList<AlphaCard> Cards,
    IReadOnlyDictionary<int, int> Ranks,
    int Order);

public sealed record AlphaPerson(
    CardBarSeat Seat,
    AlphaStore InitialHand,
    IReadOnlyList<AlphaStore> Plays);
