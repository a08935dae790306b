/*
 * Immutable hint keyed by a state string; the remaining members are init-only, with empty, zero or
 * null defaults.
 */
namespace DorreRio.App.AI;

public sealed record AlphaHint(
    string StateKey,
    IReadOnlyList<AlphaHintSegment> Segments)
{
    public AlphaHintKind Kind { get; init; }

    public string StatusText { get; init; } = "";

    public IReadOnlyList<AlphaRecommendation> Recommendations { get; init; } = [];

    public int Bid { get; init; }

    /// <summary>
    /// Null leaves the estimate absent rather than zero.
    /// </summary>
    public double? LandlordWinRate { get; init; }

    public double? FarmerWinRate { get; init; }
}
