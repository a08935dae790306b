/*
 * Records for styled hint text and a recommended action with optional win rate.
 */
namespace DorreRio.App.AI;

public sealed record AlphaHintSegment(string Text, AlphaHintStyle Style);
public sealed record AlphaRecommendation(string Action, double? WinRate = null)
{
    internal bool PreserveCardRanks { get; init; }
}
