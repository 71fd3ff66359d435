using System;

namespace LanraLor.Gardadex.Core.PaintMap
{
    /// <summary>
    /// Counts and elapsed times from one completed
    /// <see cref="GardadexPaintMap"/> construction.
    /// </summary>
    /// <param name="CurveTessellationElapsed">
    /// Time spent tessellating the closed cyclic plan.
    /// </param>
    /// <param name="InitialNodingElapsed">
    /// Time spent building the initial atomic-line arrangement.
    /// </param>
    /// <param name="MergeAndDeduplicationElapsed">
    /// Time spent merging classified primitives and removing
    /// coincident atomic edges.
    /// </param>
    /// <param name="DanglingDiscoveryElapsed">
    /// Time spent finding closure gaps on unbounded edge ends.
    /// </param>
    /// <param name="EndpointEndpointClosureElapsed">
    /// Time spent creating endpoint-endpoint closures.
    /// </param>
    /// <param name="EndpointSegmentClosureElapsed">
    /// Time spent creating endpoint-segment or endpoint-span closures.
    /// </param>
    /// <param name="FinalRenodingElapsed">
    /// Time spent rebuilding the arrangement after synthetic closures.
    /// </param>
    /// <param name="HalfEdgeAndCellEnumerationElapsed">
    /// Time spent deriving half-edges and enumerating interior cells.
    /// </param>
    /// <param name="CellSpatialIndexConstructionElapsed">
    /// Time spent constructing the immutable cell spatial index.
    /// </param>
    /// <param name="TotalBuildElapsed">
    /// Time from entry into public construction through successful
    /// completion.
    /// </param>
    /// <param name="TessellatedPlanSegmentCount">
    /// Number of tessellated plan-view segments before exact duplicate removal.
    /// </param>
    /// <param name="InitialBroadPhasePairCount">
    /// Axis-aligned bounding-box candidate intersections before noding.
    /// </param>
    /// <param name="InitialExactIntersectionTestCount">
    /// Exact two-segment intersection tests before noding.
    /// </param>
    /// <param name="InitialAtomicEdgeCountBeforeDeduplication">
    /// Atomic edges created before coincident deduplication.
    /// </param>
    /// <param name="InitialAtomicEdgeCountAfterDeduplication">
    /// Initial atomic edges retained.
    /// </param>
    /// <param name="FinalBroadPhasePairCount">
    /// Bounding-box candidate intersections after final noding.
    /// </param>
    /// <param name="FinalExactIntersectionTestCount">
    /// Exact intersection tests after final noding.
    /// </param>
    /// <param name="FinalAtomicEdgeCountBeforeDeduplication">
    /// Final atomic edges before coincident deduplication.
    /// </param>
    /// <param name="FinalAtomicEdgeCountAfterDeduplication">
    /// Final atomic edges retained.
    /// </param>
    /// <param name="ExactDuplicateSegmentPairCount">
    /// Exactly duplicate tessellated segment pairs rejected before noding.
    /// </param>
    /// <param name="PartialCollinearOverlapPairCount">
    /// Distinct tessellated segment pairs merged by atomic deduplication.
    /// </param>
    /// <param name="CoincidentAtomicEdgeDeduplicationCount">
    /// Atomic edges removed while deduplicating the initial arrangement.
    /// </param>
    /// <param name="EndpointEndpointCandidateTestCount">
    /// Finite distinct dangling-endpoint pairs examined.
    /// </param>
    /// <param name="EndpointSegmentCandidateTestCount">
    /// Finite dangling endpoint against host atomic-edge interior
    /// projection tests examined, including host edges rejected
    /// by the broad phase.
    /// </param>
    /// <param name="ClosureCrossingEdgeTestCount">
    /// Synthetic closure edge against current atomic-edge crossing
    /// checks examined before final noding.
    /// </param>
    public sealed record GardadexPaintMapPerformanceDiagnostics
    {
        /// <inheritdoc
        /// cref="GardadexPaintMapPerformanceDiagnostics(
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// TimeSpan,
        /// int,
        /// long,
        /// long,
        /// int,
        /// int,
        /// long,
        /// long,
        /// int,
        /// int,
        /// int,
        /// int,
        /// int,
        /// long,
        /// long,
        /// long)"/>
        public GardadexPaintMapPerformanceDiagnostics(
            TimeSpan CurveTessellationElapsed,
            TimeSpan InitialNodingElapsed,
            TimeSpan MergeAndDeduplicationElapsed,
            TimeSpan DanglingDiscoveryElapsed,
            TimeSpan EndpointEndpointClosureElapsed,
            TimeSpan EndpointSegmentClosureElapsed,
            TimeSpan FinalRenodingElapsed,
            TimeSpan HalfEdgeAndCellEnumerationElapsed,
            TimeSpan CellSpatialIndexConstructionElapsed,
            TimeSpan TotalBuildElapsed,
            int TessellatedPlanSegmentCount,
            long InitialBroadPhasePairCount,
            long InitialExactIntersectionTestCount,
            int InitialAtomicEdgeCountBeforeDeduplication,
            int InitialAtomicEdgeCountAfterDeduplication,
            long FinalBroadPhasePairCount,
            long FinalExactIntersectionTestCount,
            int FinalAtomicEdgeCountBeforeDeduplication,
            int FinalAtomicEdgeCountAfterDeduplication,
            int ExactDuplicateSegmentPairCount,
            int PartialCollinearOverlapPairCount,
            int CoincidentAtomicEdgeDeduplicationCount,
            long EndpointEndpointCandidateTestCount,
            long EndpointSegmentCandidateTestCount,
            long ClosureCrossingEdgeTestCount)
        {
            // Each value is stored exactly as given, with no range or consistency check, so a zero
            // or negative TimeSpan or count is kept unchanged. The record's generated equality,
            // hash code and ToString cover every one of these properties. A new figure therefore
            // needs a constructor parameter, a property and a Deconstruct slot in matching
            // positions.
            this.CurveTessellationElapsed =
                CurveTessellationElapsed;
            this.InitialNodingElapsed = InitialNodingElapsed;
            this.MergeAndDeduplicationElapsed =
                MergeAndDeduplicationElapsed;
            this.DanglingDiscoveryElapsed = DanglingDiscoveryElapsed;
            this.EndpointEndpointClosureElapsed =
                EndpointEndpointClosureElapsed;
            this.EndpointSegmentClosureElapsed =
                EndpointSegmentClosureElapsed;
            this.FinalRenodingElapsed = FinalRenodingElapsed;
            this.HalfEdgeAndCellEnumerationElapsed =
                HalfEdgeAndCellEnumerationElapsed;
            this.CellSpatialIndexConstructionElapsed =
                CellSpatialIndexConstructionElapsed;
            this.TotalBuildElapsed = TotalBuildElapsed;
            this.TessellatedPlanSegmentCount =
                TessellatedPlanSegmentCount;
            this.InitialBroadPhasePairCount =
                InitialBroadPhasePairCount;
            this.InitialExactIntersectionTestCount =
                InitialExactIntersectionTestCount;
            this.InitialAtomicEdgeCountBeforeDeduplication =
                InitialAtomicEdgeCountBeforeDeduplication;
            this.InitialAtomicEdgeCountAfterDeduplication =
                InitialAtomicEdgeCountAfterDeduplication;
            this.FinalBroadPhasePairCount =
                FinalBroadPhasePairCount;
            this.FinalExactIntersectionTestCount =
                FinalExactIntersectionTestCount;
            this.FinalAtomicEdgeCountBeforeDeduplication =
                FinalAtomicEdgeCountBeforeDeduplication;
            this.FinalAtomicEdgeCountAfterDeduplication =
                FinalAtomicEdgeCountAfterDeduplication;
            this.ExactDuplicateSegmentPairCount =
                ExactDuplicateSegmentPairCount;
            this.PartialCollinearOverlapPairCount =
                PartialCollinearOverlapPairCount;
            this.CoincidentAtomicEdgeDeduplicationCount =
                CoincidentAtomicEdgeDeduplicationCount;
            this.EndpointEndpointCandidateTestCount =
                EndpointEndpointCandidateTestCount;
            this.EndpointSegmentCandidateTestCount =
                EndpointSegmentCandidateTestCount;
            this.ClosureCrossingEdgeTestCount =
                ClosureCrossingEdgeTestCount;
        }

        /// <summary>
        /// Init-only setters let a with expression copy a diagnostics value and replace chosen
        /// figures while the original stays unchanged. Because equality also compares the elapsed
        /// times, two builds of the same plan usually compare unequal even when every count
        /// matches.
        /// </summary>
        public TimeSpan CurveTessellationElapsed { get; init; }

        public TimeSpan InitialNodingElapsed { get; init; }

        public TimeSpan MergeAndDeduplicationElapsed { get; init; }

        public TimeSpan DanglingDiscoveryElapsed { get; init; }

        public TimeSpan EndpointEndpointClosureElapsed { get; init; }

        public TimeSpan EndpointSegmentClosureElapsed { get; init; }

        public TimeSpan FinalRenodingElapsed { get; init; }

        public TimeSpan HalfEdgeAndCellEnumerationElapsed { get; init; }

        public TimeSpan CellSpatialIndexConstructionElapsed { get; init; }

        /// <summary>
        /// The total is stored as its own value. Nothing here derives it from the step timings or
        /// checks it against their sum.
        /// </summary>
        public TimeSpan TotalBuildElapsed { get; init; }

        public int TessellatedPlanSegmentCount { get; init; }

        /// <summary>
        /// Pair and test counts are long, while segment and edge counts are int, because pairs
        /// among n items grow as n(n-1)/2. For example, 100,000 segments allow up to 4,999,950,000
        /// candidate pairs, which is above int.MaxValue of 2,147,483,647.
        /// </summary>
        public long InitialBroadPhasePairCount { get; init; }

        public long InitialExactIntersectionTestCount { get; init; }

        public int InitialAtomicEdgeCountBeforeDeduplication { get; init; }

        public int InitialAtomicEdgeCountAfterDeduplication { get; init; }

        public long FinalBroadPhasePairCount { get; init; }

        public long FinalExactIntersectionTestCount { get; init; }

        public int FinalAtomicEdgeCountBeforeDeduplication { get; init; }

        public int FinalAtomicEdgeCountAfterDeduplication { get; init; }

        public int ExactDuplicateSegmentPairCount { get; init; }

        public int PartialCollinearOverlapPairCount { get; init; }

        public int CoincidentAtomicEdgeDeduplicationCount { get; init; }

        /// <summary>
        /// Candidate tests are long for the same reason as the pair counts. Endpoint-endpoint tests
        /// grow with the square of the dangling endpoint count.
        /// </summary>
        public long EndpointEndpointCandidateTestCount { get; init; }

        /// <summary>
        /// Endpoint-segment tests grow as endpoints times host edges. This count includes hosts
        /// rejected by the broad phase, so it can exceed the number of projections actually
        /// computed.
        /// </summary>
        public long EndpointSegmentCandidateTestCount { get; init; }

        public long ClosureCrossingEdgeTestCount { get; init; }

        /// <summary>
        /// Hand-written counterpart of a positional deconstructor, so callers can write var (a, b,
        /// ...) = diagnostics or use positional patterns. Its out parameters must keep the same
        /// order and types as the constructor's parameters. Many neighbouring parameters share a
        /// type, so reordering one list without the other still compiles and silently hands callers
        /// the wrong figure.
        /// </summary>
        public void Deconstruct(
            out TimeSpan CurveTessellationElapsed,
            out TimeSpan InitialNodingElapsed,
            out TimeSpan MergeAndDeduplicationElapsed,
            out TimeSpan DanglingDiscoveryElapsed,
            out TimeSpan EndpointEndpointClosureElapsed,
            out TimeSpan EndpointSegmentClosureElapsed,
            out TimeSpan FinalRenodingElapsed,
            out TimeSpan HalfEdgeAndCellEnumerationElapsed,
            out TimeSpan CellSpatialIndexConstructionElapsed,
            out TimeSpan TotalBuildElapsed,
            out int TessellatedPlanSegmentCount,
            out long InitialBroadPhasePairCount,
            out long InitialExactIntersectionTestCount,
            out int InitialAtomicEdgeCountBeforeDeduplication,
            out int InitialAtomicEdgeCountAfterDeduplication,
            out long FinalBroadPhasePairCount,
            out long FinalExactIntersectionTestCount,
            out int FinalAtomicEdgeCountBeforeDeduplication,
            out int FinalAtomicEdgeCountAfterDeduplication,
            out int ExactDuplicateSegmentPairCount,
            out int PartialCollinearOverlapPairCount,
            out int CoincidentAtomicEdgeDeduplicationCount,
            out long EndpointEndpointCandidateTestCount,
            out long EndpointSegmentCandidateTestCount,
            out long ClosureCrossingEdgeTestCount)
        {
            // Values are read through the properties, so a copy made with a with expression
            // deconstructs to its replaced figures.
            CurveTessellationElapsed =
                this.CurveTessellationElapsed;
            InitialNodingElapsed = this.InitialNodingElapsed;
            MergeAndDeduplicationElapsed =
                this.MergeAndDeduplicationElapsed;
            DanglingDiscoveryElapsed = this.DanglingDiscoveryElapsed;
            EndpointEndpointClosureElapsed =
                this.EndpointEndpointClosureElapsed;
            EndpointSegmentClosureElapsed =
                this.EndpointSegmentClosureElapsed;
            FinalRenodingElapsed = this.FinalRenodingElapsed;
            HalfEdgeAndCellEnumerationElapsed =
                this.HalfEdgeAndCellEnumerationElapsed;
            CellSpatialIndexConstructionElapsed =
                this.CellSpatialIndexConstructionElapsed;
            TotalBuildElapsed = this.TotalBuildElapsed;
            TessellatedPlanSegmentCount =
                this.TessellatedPlanSegmentCount;
            InitialBroadPhasePairCount =
                this.InitialBroadPhasePairCount;
            InitialExactIntersectionTestCount =
                this.InitialExactIntersectionTestCount;
            InitialAtomicEdgeCountBeforeDeduplication =
                this.InitialAtomicEdgeCountBeforeDeduplication;
            InitialAtomicEdgeCountAfterDeduplication =
                this.InitialAtomicEdgeCountAfterDeduplication;
            FinalBroadPhasePairCount =
                this.FinalBroadPhasePairCount;
            FinalExactIntersectionTestCount =
                this.FinalExactIntersectionTestCount;
            FinalAtomicEdgeCountBeforeDeduplication =
                this.FinalAtomicEdgeCountBeforeDeduplication;
            FinalAtomicEdgeCountAfterDeduplication =
                this.FinalAtomicEdgeCountAfterDeduplication;
            ExactDuplicateSegmentPairCount =
                this.ExactDuplicateSegmentPairCount;
            PartialCollinearOverlapPairCount =
                this.PartialCollinearOverlapPairCount;
            CoincidentAtomicEdgeDeduplicationCount =
                this.CoincidentAtomicEdgeDeduplicationCount;
            EndpointEndpointCandidateTestCount =
                this.EndpointEndpointCandidateTestCount;
            EndpointSegmentCandidateTestCount =
                this.EndpointSegmentCandidateTestCount;
            ClosureCrossingEdgeTestCount =
                this.ClosureCrossingEdgeTestCount;
        }
    }
}
