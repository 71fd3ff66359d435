/*
 * Immutable result types for matching source barrier segments against edges: a per-edge decision
 * record, a per-segment diagnostic that tallies those decisions, and an overall result that
 * tallies candidate matches by kind. Every count is a LINQ property recomputed on each read over
 * the stored list, so each read costs a full pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>
    /// One record per considered edge, carrying both endpoints' XY line distances, source
    /// parameters, interpolated source Z values and Z deltas, plus the flags and text explaining
    /// why the edge was accepted or rejected.
    /// </summary>
    public sealed record GardadexTinEdgeMatchDiagnostic(
        int EdgeId,
        LanraLor.Gardadex.Core.Classification.GardadexPoint3 TinFirst,
        LanraLor.Gardadex.Core.Classification.GardadexPoint3 TinSecond,
        double FirstXyLineDistance,
        double SecondXyLineDistance,
        double FirstSourceParameter,
        double SecondSourceParameter,
        double InterpolatedSourceFirstZ,
        double InterpolatedSourceSecondZ,
        double FirstZDelta,
        double SecondZDelta,
        bool XyMatched,
        bool ElevationValidationEnabled,
        bool ElevationValidationApplied,
        bool ZMatched,
        bool Accepted,
        string XyResult,
        string DecisionReason);

    public sealed class GardadexBarrierSegmentDiagnostic
    {
        /// <summary>
        /// The arguments are not null-checked, unlike GardadexBarrierMapResult.
        /// </summary>
        public GardadexBarrierSegmentDiagnostic(
            GardadexCandidateSegment sourceSegment,
            IReadOnlyList<GardadexTinEdgeMatchDiagnostic> consideredEdges,
            GardadexCandidateMatchKind coverageResult,
            double horizontalTolerance,
            double verticalTolerance)
        {
            SourceSegment = sourceSegment;
            ConsideredEdges = consideredEdges;
            CoverageResult = coverageResult;
            HorizontalTolerance = horizontalTolerance;
            VerticalTolerance = verticalTolerance;
        }

        public GardadexCandidateSegment SourceSegment { get; }
        public IReadOnlyList<GardadexTinEdgeMatchDiagnostic> ConsideredEdges { get; }
        public GardadexCandidateMatchKind CoverageResult { get; }
        public double HorizontalTolerance { get; }
        public double VerticalTolerance { get; }
        public int AcceptedEdgeCount => ConsideredEdges.Count(edge => edge.Accepted);
        /// <summary>
        /// An edge that fails XY counts here whatever its Z flags, so this count and the Z-rejected
        /// count never overlap.
        /// </summary>
        public int XyRejectedEdgeCount => ConsideredEdges.Count(edge => !edge.XyMatched);
        /// <summary>
        /// Only edges that passed XY and actually had elevation validation applied can count, so
        /// enabled-but-not-applied edges are excluded; for edges {XY fail}, {XY pass, applied, Z
        /// fail}, {XY pass, not applied} this gives 1 while XyRejectedEdgeCount also gives 1.
        /// </summary>
        public int ZRejectedEdgeCount => ConsideredEdges.Count(edge => edge.XyMatched && edge.ElevationValidationApplied && !edge.ZMatched);
    }

    public sealed class GardadexBarrierMapResult
    {
        public GardadexBarrierMapResult(
            GardadexBarrierEdgeSet barriers,
            IReadOnlyList<GardadexCandidateMatch> candidateMatches,
            int elevationValidatedCandidateSegmentCount,
            double horizontalTolerance,
            double verticalTolerance)
        {
            // Rejecting null here keeps the count properties below from dereferencing null later.
            Barriers = barriers ?? throw new ArgumentNullException(nameof(barriers));
            CandidateMatches = candidateMatches ?? throw new ArgumentNullException(nameof(candidateMatches));
            // Taken from the caller as given rather than derived from CandidateMatches.
            ElevationValidatedCandidateSegmentCount = elevationValidatedCandidateSegmentCount;
            HorizontalTolerance = horizontalTolerance;
            VerticalTolerance = verticalTolerance;
        }

        public GardadexBarrierEdgeSet Barriers { get; }
        public IReadOnlyList<GardadexCandidateMatch> CandidateMatches { get; }
        public int CandidateSegmentCount => CandidateMatches.Count;
        public int FullyMatchedCandidateSegmentCount => CandidateMatches.Count(match => match.Kind == GardadexCandidateMatchKind.FullyMatched);
        public int PartiallyMatchedCandidateSegmentCount => CandidateMatches.Count(match => match.Kind == GardadexCandidateMatchKind.PartiallyMatched);
        public int UnmatchedCandidateSegmentCount => CandidateMatches.Count(match => match.Kind == GardadexCandidateMatchKind.Unmatched);
        public int ElevationValidatedCandidateSegmentCount { get; }
        /// <summary>
        /// Adds each match's own rejection count; an empty match list gives 0.
        /// </summary>
        public int ElevationRejectedEdgeMatchCount => CandidateMatches.Sum(match => match.ElevationRejectedEdgeMatchCount);
        /// <summary>
        /// Reads the barrier edge set's count, independent of how many candidate matches there are.
        /// </summary>
        public int MatchedEdgeCount => Barriers.Count;
        public double HorizontalTolerance { get; }
        public double VerticalTolerance { get; }
    }
}
