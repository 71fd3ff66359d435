/*
 * Two immutable records: one holds source indices, two 3D endpoints and an elevation flag; the
 * other holds source indices, a match kind and two edge counts.
 */
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology
{
    public sealed record GardadexCandidateSegment(
        int SourceObjectIndex,
        int SourceSegmentIndex,
        GardadexPoint3 First,
        GardadexPoint3 Second,
        bool ValidateElevation);

    public sealed record GardadexCandidateMatch(
        int SourceObjectIndex,
        int SourceSegmentIndex,
        GardadexCandidateMatchKind Kind,
        int MatchedEdgeCount,
        int ElevationRejectedEdgeMatchCount);
}
