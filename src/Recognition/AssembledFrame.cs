/*
 * Collects one frame's recognized hand, plays keyed by seat, plays left without a seat, bonus
 * cards and recognition counters.
 */
using System;
using System.Collections.Generic;
using DorreRio.App.AI;
using DorreRio.App.Models;

namespace DorreRio.App.Recognition;

public sealed record AssembledFrame(
    RecognizedGroup Hand,
    IReadOnlyDictionary<CardBarSeat, RecognizedGroup> Plays,
    bool TributeMarker = false)
{
    public IReadOnlyList<AlphaCard> LandlordCards { get; init; } = Array.Empty<AlphaCard>();
    /// <summary>
    /// Has no default, so it stays null unless set.
    /// </summary>
    public IReadOnlyList<RecognizedGroup> UnassignedPlays { get; init; }
    public int ParsingAttempts { get; init; } = 1;
    public bool SideHand { get; init; }
    public int SuitCount { get; init; }
    public int NumberCount { get; init; }
}
