/*
 * What the card bar shows at one moment: the cards left of each display label, and each seat's
 * cards left, cards played and plays. The AI members carry the table state for the AI session and
 * the hint it found; previews are crops of the opponents' play areas. Copy gives a snapshot whose
 * collections the caller may keep while the tracker goes on.
 */
using DorreRio.App.AI;

namespace DorreRio.App.Models;

public sealed record CardBarSnapshot(IReadOnlyDictionary<string, int> Counts, IReadOnlyList<CardBarPlayerSnapshot> Players)
{
    public AlphaGameSnapshot? AiState { get; init; }
    public AlphaHint? AiHint { get; init; }
    public bool AiEnabled { get; init; }
    public IReadOnlyList<CardBarPreview> Previews { get; init; } = [];

    public CardBarSnapshot Copy() => this with
    {
        Counts = new Dictionary<string, int>(Counts),
        Players = [.. Players],
        AiState = AiState?.Copy(),
        Previews = [.. Previews],
    };
}

/// <summary>One seat's row: cards left and played (null when unknown), the played text and the plays.</summary>
public sealed record CardBarPlayerSnapshot(CardBarSeat Seat, int? RemainingCount, int? PlayedCount, string PlayedText,
    IReadOnlyList<CardBarPlay>? Plays);

/// <summary>One play, as the display labels of its cards.</summary>
public sealed record CardBarPlay(IReadOnlyList<string> Cards);

/// <summary>A seat's play area cut from the frame, four bytes a pixel in the source's channel order.</summary>
public sealed record CardBarPreview(CardBarSeat Seat, byte[] Pixels, int Width, int Height);
