/*
 * Describes one recognized card; derived members treat a card as settled only when it is not
 * uncertain and has either a suit or a rank above 15.
 */
using System;
using System.Collections.Generic;

namespace DorreRio.App.Recognition;

public sealed record RecognizedCard(
    int Rank,
    int? Suit,
    ImageRect NumberRect,
    ImageRect SuitRect,
    ImageRect Rect,
    int Efs,
    bool White,
    int Red,
    bool Uncertain = false)
{
    public ImageRect LandRect { get; init; }
    public IReadOnlyList<int> GlyphIds { get; init; } = Array.Empty<int>();
    public bool Complete => !Uncertain && (Suit != null || Rank > 15);
    public bool Countable => !Uncertain && Rank > 0;
    /// <summary>
    /// For example, a null suit with rank 16 gives 16.
    /// </summary>
    public int? FullKey => !Uncertain && (Suit != null || Rank > 15) ? (Suit ?? 0) + Rank : null;
    public string Label => Rank > 0 ? RecognitionRules.RankLabel(Rank) : "?";
}
