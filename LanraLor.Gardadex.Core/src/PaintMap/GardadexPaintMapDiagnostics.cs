/*
 * Holds a read-only snapshot of the counts and lists gathered while building a paint map, together
 * with the performance figures and the policy that were in effect. All stored values are set once
 * by the internal constructor, so only code in the same assembly can create an instance. The
 * closure summaries are not stored: they are recomputed from Closures each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.PaintMap
{
    public sealed class GardadexPaintMapDiagnostics
    {
        /// <summary>
        /// The integer counts are stored as given, with no range checks. Only the four reference
        /// arguments are checked, and a null one throws ArgumentNullException, so Closures,
        /// UnresolvedDanglingEndpoints, Performance and Policy are never null.
        /// </summary>
        internal GardadexPaintMapDiagnostics(
            int sourceObjectCount,
            int projectedSourceSegmentCount,
            int curvedSourceSegmentCount,
            int tessellatedCurveChordCount,
            int zeroLengthPlanSegmentCount,
            int planIntersectionCount,
            int danglingEndpointCountBeforeClosure,
            IReadOnlyList<GardadexGapClosureDiagnostic> closures,
            int ambiguousEndpointCount,
            int crossingRejectedCandidateCount,
            int unresolvedDanglingEndpointCount,
            IReadOnlyList<GardadexUnresolvedPlanEndpoint> unresolvedDanglingEndpoints,
            int suppressedSubResolutionRingCount,
            int boundedCellCount,
            GardadexPaintMapPerformanceDiagnostics performance,
            GardadexPaintMapPolicy policy)
        {
            SourceObjectCount = sourceObjectCount;
            ProjectedSourceSegmentCount = projectedSourceSegmentCount;
            CurvedSourceSegmentCount = curvedSourceSegmentCount;
            TessellatedCurveChordCount = tessellatedCurveChordCount;
            ZeroLengthPlanSegmentCount = zeroLengthPlanSegmentCount;
            PlanIntersectionCount = planIntersectionCount;
            DanglingEndpointCountBeforeClosure = danglingEndpointCountBeforeClosure;
            // Closures must be non-null because the derived closure counts and MaximumClosureGap
            // enumerate it on every access.
            Closures = closures ?? throw new ArgumentNullException(nameof(closures));
            AmbiguousEndpointCount = ambiguousEndpointCount;
            CrossingRejectedCandidateCount = crossingRejectedCandidateCount;
            // UnresolvedDanglingEndpointCount is passed in separately and is not compared with
            // this list's Count.
            UnresolvedDanglingEndpointCount = unresolvedDanglingEndpointCount;
            UnresolvedDanglingEndpoints = unresolvedDanglingEndpoints
                ?? throw new ArgumentNullException(nameof(unresolvedDanglingEndpoints));
            SuppressedSubResolutionRingCount = suppressedSubResolutionRingCount;
            BoundedCellCount = boundedCellCount;
            Performance = performance ?? throw new ArgumentNullException(nameof(performance));
            Policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public int SourceObjectCount { get; }
        public int ProjectedSourceSegmentCount { get; }
        public int CurvedSourceSegmentCount { get; }
        public int TessellatedCurveChordCount { get; }
        public int ZeroLengthPlanSegmentCount { get; }
        public int PlanIntersectionCount { get; }
        public int DanglingEndpointCountBeforeClosure { get; }
        public IReadOnlyList<GardadexGapClosureDiagnostic> Closures { get; }
        /// <summary>
        /// Each read scans Closures with LINQ, so the cost grows with the list. For example,
        /// closures of types EndpointEndpoint, EndpointSegment and EndpointEndpoint give 2 here and
        /// 1 for EndpointSegmentClosureCount.
        /// </summary>
        public int EndpointEndpointClosureCount =>
            Closures.Count(item => item.Type == GardadexGapClosureType.EndpointEndpoint);
        public int EndpointSegmentClosureCount =>
            Closures.Count(item => item.Type == GardadexGapClosureType.EndpointSegment);
        /// <summary>
        /// Counts every closure, whatever its Type.
        /// </summary>
        public int TotalAutomaticGapClosureCount => Closures.Count;
        public int AmbiguousEndpointCount { get; }
        public int CrossingRejectedCandidateCount { get; }
        public int UnresolvedDanglingEndpointCount { get; }
        public IReadOnlyList<GardadexUnresolvedPlanEndpoint> UnresolvedDanglingEndpoints { get; }
        public int SuppressedSubResolutionRingCount { get; }
        /// <summary>
        /// An empty list yields 0 because Enumerable.Max throws InvalidOperationException on an
        /// empty sequence of doubles. With gaps of 0.4 and 1.2, this returns 1.2.
        /// </summary>
        public double MaximumClosureGap =>
            Closures.Count == 0 ? 0 : Closures.Max(item => item.GapDistance);
        public int BoundedCellCount { get; }
        public GardadexPaintMapPerformanceDiagnostics Performance { get; }
        public GardadexPaintMapPolicy Policy { get; }
    }
}
