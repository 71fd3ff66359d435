/*
 * Bundles a barrier edge set with a boundary segment count and a tolerance, and reads the matched
 * edge count from the set.
 */
namespace LanraLor.Gardadex.Core.Topology;

public sealed class GardadexBarrierMatchResult
{
    public GardadexBarrierMatchResult(
        GardadexBarrierEdgeSet barriers,
        int boundarySegmentCount,
        double tolerance)
    {
        Barriers = barriers ?? throw new ArgumentNullException(nameof(barriers));
        BoundarySegmentCount = boundarySegmentCount;
        Tolerance = tolerance;
    }

    public GardadexBarrierEdgeSet Barriers { get; }

    public int BoundarySegmentCount { get; }

    /// <summary>
    /// Counts distinct edge ids, because the set drops duplicates.
    /// </summary>
    public int MatchedEdgeCount => Barriers.Count;

    public double Tolerance { get; }
}
