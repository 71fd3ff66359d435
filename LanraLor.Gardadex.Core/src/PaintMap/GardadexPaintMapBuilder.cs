/*
 * Turns plan primitives (straight or bulged segments tagged with source keys) into planar cells
 * with holes, plus diagnostics. BuildCore validates the input and tessellates bulges into chords.
 * It then nodes the segments into a MutablePlanGraph that merges points within NodeTolerance and
 * splits at contacts. Gaps up to GapTolerance are closed first between pairs of dangling
 * endpoints, then from a dangling endpoint onto a nearby edge. The result is noded again into a
 * fresh graph, bridges are dropped, faces are traced over angle-sorted half-edges and rings are
 * nested into holes. The closure passes share the graph, a PlanEdgeIndex kept in step with it, and
 * the consumed and ambiguous sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Builds a topologically closed plan paint map from Gardadex-selected plan geometry.
/// </summary>
public static class GardadexPaintMapBuilder
{
    /// <summary>
    /// Upper bound on the number of chords TessellateArc may produce for one bulged primitive. A
    /// primitive needing more throws GardadexTopologyValidationException instead of allocating that
    /// many points.
    /// </summary>
    private const int MaximumCurveChords = 4_096;

    /// <summary>
    /// Production entry point: candidate pairs for noding and endpoint pairing, and edge lookups
    /// during closure, come from GardadexPlanSpatialIndex queries. Throws ArgumentNullException for
    /// null arguments and GardadexTopologyValidationException when the geometry yields no segments
    /// or no bounded cells.
    /// </summary>
    public static GardadexPaintMap Build(
        IReadOnlyList<GardadexPlanPrimitive> primitives,
        GardadexPaintMapPolicy policy)
    {
        return BuildCore(primitives, policy, CandidateSearchMode.SpatialIndex);
    }

    /// <summary>
    /// Executable differential oracle for candidate discovery. Admission still uses the
    /// same exact geometry predicates after discovery so broad-phase index changes cannot
    /// alter topology policy.
    /// </summary>
    public static GardadexPaintMap BuildBruteForceReference(
        IReadOnlyList<GardadexPlanPrimitive> primitives,
        GardadexPaintMapPolicy policy)
    {
        // In BruteForce mode every later segment or dangling node is tried as a partner, and edge
        // queries return all active edges in id order. The exact predicates therefore see a
        // superset of the spatially indexed candidates, at quadratic cost.
        return BuildCore(primitives, policy, CandidateSearchMode.BruteForce);
    }

    /// <summary>
    /// The stage order matters. Endpoint references are attached during noding, dangling detection
    /// sorts by them, and both closure passes mutate the same graph before it is flattened and
    /// noded again. Each stage's elapsed time is captured separately for the performance record.
    /// </summary>
    private static GardadexPaintMap BuildCore(
        IReadOnlyList<GardadexPlanPrimitive> primitives,
        GardadexPaintMapPolicy policy,
        CandidateSearchMode searchMode)
    {
        // Started before the argument checks, so TotalBuildElapsed includes validation. It is
        // stopped before the final dangling-endpoint report and the diagnostic assembly, so those
        // are not included.
        var total = Stopwatch.StartNew();
        if (primitives is null) { throw new ArgumentNullException(nameof(primitives)); }
        if (policy is null) { throw new ArgumentNullException(nameof(policy)); }
        // An empty list is reported as a topology failure rather than an argument error, matching
        // the later checks for no segments and no cells.
        if (primitives.Count == 0)
        {
            throw new GardadexTopologyValidationException(
                "The selected design geometry contains no plan segments.");
        }
        ValidatePrimitives(primitives);

        var tessellationTimer = Stopwatch.StartNew();
        var tessellation = Tessellate(primitives, policy);
        var tessellationElapsed = tessellationTimer.Elapsed;
        // Reached when every primitive's chord is within NodeTolerance, or every chord of every
        // arc collapsed, because Tessellate drops those instead of passing them on.
        if (tessellation.Segments.Count == 0)
        {
            throw new GardadexTopologyValidationException(
                "The selected design geometry has no finite non-zero plan segments.");
        }

        // The initial noding works on the tessellated drafts. Dangling nodes and gap closures are
        // computed on this graph, not on the final one.
        var noding = NodeSegments(tessellation.Segments, primitives, policy.NodeTolerance, searchMode);
        var graph = noding.Graph;

        var endpointDiscoveryTimer = Stopwatch.StartNew();
        // A dangling node has exactly one active edge. Sorting by the smallest endpoint reference,
        // then by node id, fixes the processing order of both closure passes regardless of input
        // order. Nodes with no reference sort by the placeholder from CanonicalEndpoint.
        var dangling = graph.ActiveNodes
            .Where(node => node.ActiveEdgeIds.Count == 1)
            .OrderBy(node => CanonicalEndpoint(node), EndpointComparer.Instance)
            .ThenBy(node => node.Id)
            .ToList();
        var endpointDiscoveryElapsed = endpointDiscoveryTimer.Elapsed;
        var closures = new List<GardadexGapClosureDiagnostic>();
        // consumed is shared by both closure passes, so a node closed by the endpoint-endpoint
        // pass is never given a second closure. ambiguous collects nodes that had more than one
        // admissible candidate in either pass; only its size is reported.
        var consumed = new HashSet<int>();
        var ambiguous = new HashSet<int>();
        var closurePerformance = new ClosurePerformanceCounters();
        // Built once from the post-noding edges, with GapTolerance as the index cell size. The
        // closure passes must add each new closure edge and each split piece to it, or later
        // crossing checks would not see them.
        var edgeIndex = new PlanEdgeIndex(graph, policy.GapTolerance, searchMode);
        var crossingRejectedCandidateCount = 0;

        var endpointEndpointTimer = Stopwatch.StartNew();
        // Runs before the endpoint-segment pass, so two facing endpoints are joined to each other
        // before either can be snapped onto the middle of an edge.
        ApplyEndpointEndpointClosures(
            graph,
            edgeIndex,
            dangling,
            consumed,
            ambiguous,
            closures,
            ref crossingRejectedCandidateCount,
            closurePerformance,
            searchMode,
            policy);
        var endpointEndpointElapsed = endpointEndpointTimer.Elapsed;

        var endpointSegmentTimer = Stopwatch.StartNew();
        ApplyEndpointSegmentClosures(
            graph,
            edgeIndex,
            dangling,
            consumed,
            ambiguous,
            closures,
            ref crossingRejectedCandidateCount,
            closurePerformance,
            policy);
        var endpointSegmentElapsed = endpointSegmentTimer.Elapsed;

        // Flattens the mutated graph back into drafts, keeping the curve-chord and closure flags.
        // The second noding then starts from a fresh graph: nodes and edge ids are rebuilt and
        // endpoint references are reattached from the original primitives.
        var closedSegments = graph.ActiveEdges
            .Select(edge => new SegmentDraft(
                graph.Nodes[edge.FirstNodeId].Position,
                graph.Nodes[edge.SecondNodeId].Position,
                edge.Source,
                edge.IsCurveChord,
                edge.IsClosure))
            .ToList();

        var finalNodingTimer = Stopwatch.StartNew();
        var noded = NodeSegments(closedSegments, primitives, policy.NodeTolerance, searchMode);
        var finalNodingElapsed = finalNodingTimer.Elapsed;
        var faceTraceTimer = Stopwatch.StartNew();
        // Face tracing uses the renoded graph. Rings that cannot be given an interior point but
        // are thin enough are counted rather than failing the build.
        var cells = EnumerateCells(
            noded.Graph,
            policy.NodeTolerance,
            out var suppressedSubResolutionRingCount);
        var faceTraceElapsed = faceTraceTimer.Elapsed;
        if (cells.Count == 0)
        {
            throw new GardadexTopologyValidationException(
                "The Gardadex paint map contains no bounded planar cells.");
        }

        var spatialIndexTimer = Stopwatch.StartNew();
        // Each cell is indexed by its Id under the envelope of its outer ring's vertices, with
        // GapTolerance as the index cell size.
        var spatialIndex = new GardadexPlanSpatialIndex(
            cells.Select(cell => new GardadexSpatialItem(
                cell.Id,
                GardadexPlanEnvelope.From(cell.OuterRing.Vertices))).ToArray(),
            policy.GapTolerance);
        var spatialIndexElapsed = spatialIndexTimer.Elapsed;
        total.Stop();
        // Dangling endpoints are read from the renoded graph, so this list reflects gaps still
        // open after closure. It is ordered by X, Y and node id, and each entry lists its endpoint
        // references in EndpointComparer order.
        var danglingEndpoints = noded.Graph.ActiveNodes
            .Where(node => node.ActiveEdgeIds.Count == 1)
            .OrderBy(node => node.Position.X)
            .ThenBy(node => node.Position.Y)
            .ThenBy(node => node.Id)
            .Select(node => new GardadexUnresolvedPlanEndpoint(
                node.Position,
                node.EndpointReferences.OrderBy(item => item, EndpointComparer.Instance).ToArray()))
            .ToArray();
        var danglingEndpointCount = danglingEndpoints.Length;
        // Duplicate, overlap and coincident-edge counts add the initial and final noding passes
        // together, while pair and test counts are kept separate per pass.
        var performance = new GardadexPaintMapPerformanceDiagnostics(
            CurveTessellationElapsed: tessellationElapsed,
            InitialNodingElapsed: noding.CandidateDiscoveryElapsed,
            MergeAndDeduplicationElapsed: noding.MergeAndDeduplicationElapsed,
            DanglingDiscoveryElapsed: endpointDiscoveryElapsed,
            EndpointEndpointClosureElapsed: endpointEndpointElapsed,
            EndpointSegmentClosureElapsed: endpointSegmentElapsed,
            FinalRenodingElapsed: finalNodingElapsed,
            HalfEdgeAndCellEnumerationElapsed: faceTraceElapsed,
            CellSpatialIndexConstructionElapsed: spatialIndexElapsed,
            TotalBuildElapsed: total.Elapsed,
            TessellatedPlanSegmentCount: tessellation.Segments.Count,
            InitialBroadPhasePairCount: noding.BroadPhasePairCount,
            InitialExactIntersectionTestCount: noding.ExactIntersectionTestCount,
            InitialAtomicEdgeCountBeforeDeduplication: noding.AtomicEdgeCountBeforeDeduplication,
            InitialAtomicEdgeCountAfterDeduplication: noding.AtomicEdgeCountAfterDeduplication,
            FinalBroadPhasePairCount: noded.BroadPhasePairCount,
            FinalExactIntersectionTestCount: noded.ExactIntersectionTestCount,
            FinalAtomicEdgeCountBeforeDeduplication: noded.AtomicEdgeCountBeforeDeduplication,
            FinalAtomicEdgeCountAfterDeduplication: noded.AtomicEdgeCountAfterDeduplication,
            ExactDuplicateSegmentPairCount: noding.ExactDuplicateSegmentPairCount + noded.ExactDuplicateSegmentPairCount,
            PartialCollinearOverlapPairCount: noding.PartialCollinearOverlapPairCount + noded.PartialCollinearOverlapPairCount,
            CoincidentAtomicEdgeDeduplicationCount: noding.CoincidentAtomicEdgeDeduplicationCount + noded.CoincidentAtomicEdgeDeduplicationCount,
            EndpointEndpointCandidateTestCount: closurePerformance.EndpointEndpointCandidateTestCount,
            EndpointSegmentCandidateTestCount: closurePerformance.EndpointSegmentCandidateTestCount,
            ClosureCrossingEdgeTestCount: closurePerformance.CrossingEdgeTestCount);
        // dangling.Count is the number of dangling nodes before closure, and danglingEndpointCount
        // is the number left afterwards. The first argument counts distinct source object indices,
        // so several segments of one object count once.
        var diagnostics = new GardadexPaintMapDiagnostics(
            primitives.Select(item => item.Source.SourceObjectIndex).Distinct().Count(),
            primitives.Count,
            tessellation.CurvedPrimitiveCount,
            tessellation.CurveChordCount,
            tessellation.ZeroLengthSegmentCount,
            noding.IntersectionCount,
            dangling.Count,
            closures,
            ambiguous.Count,
            crossingRejectedCandidateCount,
            danglingEndpointCount,
            danglingEndpoints,
            suppressedSubResolutionRingCount,
            cells.Count,
            performance,
            policy);

        return new GardadexPaintMap(cells, diagnostics, spatialIndex);
    }

    /// <summary>
    /// Checks each primitive in input order and throws on the first failure. Failures are a
    /// negative index, a blank handle, a point rejected by GardadexPaintMap.ValidatePoint, a
    /// non-finite bulge, or a source key already seen, as judged by the key type's own equality.
    /// </summary>
    private static void ValidatePrimitives(IReadOnlyList<GardadexPlanPrimitive> primitives)
    {
        var sources = new HashSet<GardadexPlanSourceKey>();
        foreach (var primitive in primitives)
        {
            if (primitive.Source.SourceObjectIndex < 0 ||
                primitive.Source.SourceSegmentIndex < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(primitives),
                    "Source indices cannot be negative.");
            }
            if (string.IsNullOrWhiteSpace(primitive.Source.SourceObjectHandle))
            {
                throw new ArgumentException(
                    "Every plan primitive requires a source handle.",
                    nameof(primitives));
            }
            GardadexPaintMap.ValidatePoint(primitive.Start, nameof(primitives));
            GardadexPaintMap.ValidatePoint(primitive.End, nameof(primitives));
            if (!GardadexPlanGeometry.IsFinite(primitive.Bulge))
            {
                throw new ArgumentException(
                    "Plan primitive bulges must be finite.",
                    nameof(primitives));
            }
            if (!sources.Add(primitive.Source))
            {
                throw new ArgumentException(
                    "Plan primitive source keys must be unique.",
                    nameof(primitives));
            }
        }
    }

    /// <summary>
    /// Primitives are processed in SourceComparer order, so segment order, and with it node and
    /// edge ids in the graph, does not depend on input order. Primitives and chords no longer than
    /// NodeTolerance are dropped and counted in ZeroLengthSegmentCount. A bulged primitive whose
    /// start and end coincide is dropped by the same test, whatever its bulge.
    /// </summary>
    private static TessellationResult Tessellate(
        IReadOnlyList<GardadexPlanPrimitive> primitives,
        GardadexPaintMapPolicy policy)
    {
        var segments = new List<SegmentDraft>();
        var curvedPrimitiveCount = 0;
        var curveChordCount = 0;
        var zeroLengthSegmentCount = 0;

        foreach (var primitive in primitives.OrderBy(item => item.Source, SourceComparer.Instance))
        {
            var chordLength = GardadexPlanGeometry.Distance(primitive.Start, primitive.End);
            var zeroLengthSource = chordLength <= policy.NodeTolerance;
            if (zeroLengthSource)
            {
                zeroLengthSegmentCount++;
                continue;
            }
            // A bulge within 1e-12 of zero is treated as straight and emitted as a single
            // non-chord draft.
            if (Math.Abs(primitive.Bulge) <= 1e-12)
            {
                segments.Add(new SegmentDraft(
                    primitive.Start,
                    primitive.End,
                    primitive.Source,
                    false,
                    false));
            }
            else
            {
                curvedPrimitiveCount++;
                var points = TessellateArc(primitive, chordLength, policy);
                for (var index = 0; index < points.Count - 1; index++)
                {
                    // A chord that collapses below NodeTolerance is dropped. Its two end points
                    // lie within tolerance of each other, so noding can merge them and the
                    // neighbouring chords still meet.
                    if (GardadexPlanGeometry.Distance(points[index], points[index + 1]) <= policy.NodeTolerance)
                    {
                        zeroLengthSegmentCount++;
                        continue;
                    }
                    segments.Add(new SegmentDraft(
                        points[index],
                        points[index + 1],
                        primitive.Source,
                        true,
                        false));
                    // Counts only the chords kept, so CurveChordCount can be lower than the step
                    // totals computed in TessellateArc.
                    curveChordCount++;
                }
            }
        }
        return new TessellationResult(segments, curvedPrimitiveCount, curveChordCount, zeroLengthSegmentCount);
    }

    /// <summary>
    /// The bulge is the tangent of a quarter of the included angle, so sweep = 4·atan(bulge); a
    /// positive sweep advances the angle counterclockwise from Start. Radius and centre follow from
    /// the chord length. Bulge 1 gives sweep π, radius chord/2 and the centre at the chord
    /// midpoint. Bulge 0.5 gives a sweep of about 1.855 rad, radius 0.625·chord and the centre
    /// 0.375·chord along the left normal.
    /// </summary>
    private static List<GardadexPoint2> TessellateArc(
        GardadexPlanPrimitive primitive,
        double chordLength,
        GardadexPaintMapPolicy policy)
    {
        var bulge = primitive.Bulge;
        var sweep = 4 * Math.Atan(bulge);
        var radius = chordLength * (1 + (bulge * bulge)) / (4 * Math.Abs(bulge));
        if (!(GardadexPlanGeometry.IsFinitePositive(radius) && GardadexPlanGeometry.IsFinite(sweep)))
        {
            throw new GardadexTopologyValidationException(
                $"Source {primitive.Source.SourceObjectHandle} segment {primitive.Source.SourceSegmentIndex + 1} " +
                "could not be tessellated into a finite plan arc.");
        }
        var midpoint = new GardadexPoint2(
            (primitive.Start.X + primitive.End.X) * 0.5,
            (primitive.Start.Y + primitive.End.Y) * 0.5);
        var leftNormalX = -(primitive.End.Y - primitive.Start.Y) / chordLength;
        var leftNormalY = (primitive.End.X - primitive.Start.X) / chordLength;
        // Signed offset along the left normal. It is positive for 0 < bulge < 1, zero for a
        // semicircle and negative beyond that, so arcs larger than a semicircle have their centre
        // on the right of the chord.
        var centreOffset = chordLength * (1 - (bulge * bulge)) / (4 * bulge);
        var centre = new GardadexPoint2(
            midpoint.X + leftNormalX * centreOffset,
            midpoint.Y + leftNormalY * centreOffset);
        var startAngle = Math.Atan2(primitive.Start.Y - centre.Y, primitive.Start.X - centre.X);
        // The step is limited by both the sweep cap and the sagitta cap. A chord spanning angle θ
        // deviates r·(1 − cos(θ/2)) from the arc, so θ = 2·acos(1 − sagitta/r); with radius 10 and
        // sagitta 0.1 that is about 0.283 rad. A ratio of 2 or more means any chord fits, hence π.
        var maximumStepByAngle = policy.CurveMaximumChordSweepDegrees * Math.PI / 180;
        var sagittaRatio = (policy.CurveMaximumSagitta / radius);
        var maximumStepBySagitta = sagittaRatio >= 2
            ? Math.PI
            : 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - sagittaRatio)));
        var maximumStep = Math.Min(maximumStepByAngle, maximumStepBySagitta);
        // A zero, negative or non-finite step, for example from a zero sweep cap or zero sagitta,
        // would make the step count meaningless, so the build fails here.
        if (!GardadexPlanGeometry.IsFinitePositive(maximumStep))
        {
            throw new GardadexTopologyValidationException(
                $"Source {primitive.Source.SourceObjectHandle} segment {primitive.Source.SourceSegmentIndex + 1} " +
                "produced an invalid curve chord tolerance.");
        }
        // At least one step is taken. For example, sweep π with a step of 0.283 rad gives
        // ceil(11.1) = 12 chords.
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / maximumStep));
        if (steps > MaximumCurveChords)
        {
            throw new GardadexTopologyValidationException(
                $"Source {primitive.Source.SourceObjectHandle} segment {primitive.Source.SourceSegmentIndex + 1} " +
                $"requires {steps} curve chords, exceeding the Spike 5 safety limit " +
                $"{MaximumCurveChords}.");
        }
        // The primitive's exact Start and End are used as the first and last points, and only
        // interior points are computed from the centre. Chord ends therefore coincide exactly with
        // the primitive's endpoints and with neighbouring primitives.
        var points = new List<GardadexPoint2>(steps + 1) { primitive.Start };
        for (var index = 1; index < steps; index++)
        {
            var angle = startAngle + (sweep * index / steps);
            points.Add(new GardadexPoint2(
                centre.X + radius * Math.Cos(angle),
                centre.Y + radius * Math.Sin(angle)));
        }
        points.Add(primitive.End);
        return points;
    }

    /// <summary>
    /// Works in two phases. First, every candidate pair is tested and the parameters along each
    /// segment where it meets another are collected. Then each segment is cut at its merged
    /// parameters and the pieces go into a new MutablePlanGraph, which merges points within
    /// tolerance and collapses coincident pieces into one edge. Endpoint references are attached
    /// last.
    /// </summary>
    private static NodingResult NodeSegments(
        IReadOnlyList<SegmentDraft> segments,
        IReadOnlyList<GardadexPlanPrimitive> primitives,
        double tolerance,
        CandidateSearchMode searchMode)
    {
        var candidateTimer = Stopwatch.StartNew();
        var splits = new List<double>[segments.Count];
        for (var index = 0; index < segments.Count; index++)
        {
            // Parameters 0 and 1 are seeded so every segment keeps its own end points as cut
            // positions.
            splits[index] = new List<double> { 0, 1 };
        }

        // In SpatialIndex mode, the envelopes of all segments are indexed with tolerance as the
        // cell size. BruteForce leaves the index null and pairs every segment with all later ones.
        var spatialIndex = searchMode == CandidateSearchMode.SpatialIndex
            ? new GardadexPlanSpatialIndex(
                segments
                    .Select((segment, index) => new GardadexSpatialItem(
                        index,
                        GardadexPlanEnvelope.From(segment.Start, segment.End)))
                    .ToArray(),
                tolerance)
            : null;

        var intersectionCount = 0;
        long broadPhasePairCount = 0;
        long exactIntersectionTestCount = 0;
        var exactDuplicateSegmentPairCount = 0;
        var partialCollinearOverlapPairCount = 0;
        for (var firstIndex = 0; firstIndex < segments.Count; firstIndex++)
        {
            var first = segments[firstIndex];
            // The index > firstIndex filter makes each unordered pair be visited once in both
            // modes. The order of returned indices does not matter here, because UniqueParameters
            // sorts later.
            var otherIndices = spatialIndex is null
                ? Enumerable.Range(firstIndex + 1, segments.Count - firstIndex - 1)
                : spatialIndex
                    .Query(GardadexPlanEnvelope.From(first.Start, first.End).Expand(tolerance))
                    .Where(index => index > firstIndex);
            foreach (var secondIndex in otherIndices)
            {
                broadPhasePairCount++;
                var second = segments[secondIndex];
                // Broad-phase hits are counted before this exact box test, which pads both boxes
                // by tolerance.
                if (!EnvelopesOverlap(first, second, tolerance)) { continue; }
                exactIntersectionTestCount++;
                // The duplicate and partial-overlap classification only feeds diagnostics;
                // AddSegmentIntersections still runs for the pair afterwards.
                if (AreExactDuplicateSegments(first, second, tolerance))
                {
                    exactDuplicateSegmentPairCount++;
                }
                else if (Contact(
                        first.Start,
                        first.End,
                        second.Start,
                        second.End,
                        tolerance).Kind ==
                    SegmentContactKind.Overlap)
                {
                    partialCollinearOverlapPairCount++;
                }
                // A pair counts as an intersection only when it produced a parameter away from the
                // ends of at least one segment, so plain end-to-end touches do not count.
                if (AddSegmentIntersections(first, second, splits[firstIndex], splits[secondIndex], tolerance))
                {
                    intersectionCount++;
                }
            }
        }
        candidateTimer.Stop();

        var mergeTimer = Stopwatch.StartNew();
        var graph = new MutablePlanGraph(tolerance);
        var atomicEdgeCountBeforeDeduplication = 0;
        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            var segment = segments[segmentIndex];
            // Near-equal cut parameters are merged first, and any piece still within tolerance is
            // skipped, so no zero-length edge reaches the graph.
            var parameters = UniqueParameters(splits[segmentIndex], segment, tolerance);
            for (var index = 0; index < parameters.Length - 1; index++)
            {
                var start = GardadexPlanGeometry.Interpolate(segment.Start, segment.End, parameters[index]);
                var end = GardadexPlanGeometry.Interpolate(segment.Start, segment.End, parameters[index + 1]);
                if (GardadexPlanGeometry.Distance(start, end) <= tolerance) { continue; }
                atomicEdgeCountBeforeDeduplication++;
                var startNodeId = graph.FindOrAddNode(start);
                var endNodeId = graph.FindOrAddNode(end);
                // When overlapping segments produce the same piece, AddEdge returns the existing
                // edge and merges attributes. Those repeats appear in DuplicateEdgeAdditionCount.
                graph.AddEdge(startNodeId, endNodeId, segment.Source, segment.IsCurveChord, segment.IsClosure);
            }
        }

        // References are attached after all edges exist, because FindNearestActiveNode only
        // considers nodes with edges. An endpoint with no active node within tolerance, such as
        // one of a dropped zero-length primitive, gets no reference.
        foreach (var primitive in primitives)
        {
            AddEndpointReference(graph, primitive, 0, primitive.Start, tolerance);
            AddEndpointReference(graph, primitive, 1, primitive.End, tolerance);
        }
        mergeTimer.Stop();
        var atomicEdgeCountAfterDeduplication = graph.ActiveEdges.Count();
        return new NodingResult(
            graph,
            intersectionCount,
            broadPhasePairCount,
            exactIntersectionTestCount,
            atomicEdgeCountBeforeDeduplication,
            atomicEdgeCountAfterDeduplication,
            graph.DuplicateEdgeAdditionCount,
            exactDuplicateSegmentPairCount,
            partialCollinearOverlapPairCount,
            candidateTimer.Elapsed,
            mergeTimer.Elapsed);
    }

    /// <summary>
    /// Handles three cases. If the direction cross product exceeds tolerance·max(length), the lines
    /// are treated as crossing and one parameter is added to each list. Otherwise, if second.Start
    /// lies within tolerance of first's infinite line, the pair is collinear and all four endpoints
    /// are projected across. Failing both, each endpoint is snapped onto the other segment when
    /// near it. Two length-10 segments at tolerance 0.001 count as parallel when the sine of their
    /// angle is at most 0.0001.
    /// </summary>
    private static bool AddSegmentIntersections(
        SegmentDraft first,
        SegmentDraft second,
        List<double> firstParameters,
        List<double> secondParameters,
        double tolerance)
    {
        var firstDx = first.End.X - first.Start.X;
        var firstDy = first.End.Y - first.Start.Y;
        var secondDx = second.End.X - second.Start.X;
        var secondDy = second.End.Y - second.Start.Y;
        var denominator = GardadexPlanGeometry.Cross(firstDx, firstDy, secondDx, secondDy);
        var deltaX = second.Start.X - first.Start.X;
        var deltaY = second.Start.Y - first.Start.Y;
        var firstLength = GardadexPlanGeometry.Distance(first.Start, first.End);
        var secondLength = GardadexPlanGeometry.Distance(second.Start, second.End);
        var denominatorThreshold = tolerance * Math.Max(firstLength, secondLength);
        if (Math.Abs(denominator) > denominatorThreshold)
        {
            var parameter = GardadexPlanGeometry.Cross(deltaX, deltaY, secondDx, secondDy) / denominator;
            var otherParameter = GardadexPlanGeometry.Cross(deltaX, deltaY, firstDx, firstDy) / denominator;
            // Tolerance is converted into parameter units. For length 10 and tolerance 0.001 the
            // window is 0.0001, so a hit at parameter 1.00005 is accepted and clamped to 1.
            var firstWindow = tolerance / firstLength;
            var secondWindow = tolerance / secondLength;
            if (parameter < -firstWindow || parameter > 1 + firstWindow ||
                otherParameter < -secondWindow || otherParameter > 1 + secondWindow)
            {
                return false;
            }
            parameter = Clamp01(parameter);
            otherParameter = Clamp01(otherParameter);
            firstParameters.Add(parameter);
            secondParameters.Add(otherParameter);
            // Returns false only when the hit is at an end of both segments, that is, an
            // endpoint-to-endpoint touch.
            return !IsEndpoint(parameter, firstWindow) || !IsEndpoint(otherParameter, secondWindow);
        }

        var changed = false;
        if (DistanceToInfiniteLine(second.Start, first.Start, first.End) <= tolerance)
        {
            // Collinear case: each endpoint is projected onto the other segment, so a shorter
            // segment lying along a longer one splits it at both of its own ends.
            changed |= AddProjectedEndpoint(second.Start, first, firstParameters, tolerance);
            changed |= AddProjectedEndpoint(second.End, first, firstParameters, tolerance);
            changed |= AddProjectedEndpoint(first.Start, second, secondParameters, tolerance);
            changed |= AddProjectedEndpoint(first.End, second, secondParameters, tolerance);
            return changed;
        }

        // Parallel but apart: this catches an endpoint lying within tolerance of the other
        // segment, such as the end of one segment butting the side of an offset parallel one.
        changed |= AddNearEndpoint(first.Start, second, firstParameters, 0, secondParameters, tolerance);
        changed |= AddNearEndpoint(first.End, second, firstParameters, 1, secondParameters, tolerance);
        changed |= AddNearEndpoint(second.Start, first, secondParameters, 0, firstParameters, tolerance);
        changed |= AddNearEndpoint(second.End, first, secondParameters, 1, firstParameters, tolerance);
        return changed;
    }

    /// <summary>
    /// Adds the clamped projection parameter when it lies within the tolerance window of the
    /// target's extent, and reports whether that parameter is interior.
    /// </summary>
    private static bool AddProjectedEndpoint(
        GardadexPoint2 point,
        SegmentDraft target,
        List<double> targetParameters,
        double tolerance)
    {
        var projection = Project(point, target.Start, target.End);
        var window = tolerance / GardadexPlanGeometry.Distance(target.Start, target.End);
        if (projection.Parameter < -window || projection.Parameter > 1 + window) { return false; }
        var clamped = Clamp01(projection.Parameter);
        targetParameters.Add(clamped);
        return !IsEndpoint(clamped, window);
    }

    /// <summary>
    /// Stricter than the projected case: the foot must fall inside [0, 1] and the endpoint must lie
    /// within tolerance of it. The endpoint's own parameter (0 or 1) is re-added; UniqueParameters
    /// merges it with the seeded value.
    /// </summary>
    private static bool AddNearEndpoint(
        GardadexPoint2 endpoint,
        SegmentDraft target,
        List<double> endpointParameters,
        double endpointParameter,
        List<double> targetParameters,
        double tolerance)
    {
        var projection = Project(endpoint, target.Start, target.End);
        if (projection.Parameter < 0 || projection.Parameter > 1 || projection.Distance > tolerance)
        {
            return false;
        }
        endpointParameters.Add(endpointParameter);
        targetParameters.Add(projection.Parameter);
        var window = tolerance / GardadexPlanGeometry.Distance(target.Start, target.End);
        return !IsEndpoint(projection.Parameter, window);
    }

    /// <summary>
    /// Ties at equal distance go to the lower node id inside FindNearestActiveNode. The same
    /// reference is not added to a node twice, as judged by the reference type's equality.
    /// </summary>
    private static void AddEndpointReference(
        MutablePlanGraph graph,
        GardadexPlanPrimitive primitive,
        int endpointIndex,
        GardadexPoint2 point,
        double tolerance)
    {
        var node = graph.FindNearestActiveNode(point, tolerance);
        if (node is null) { return; }
        var reference = new GardadexPlanEndpointReference(primitive.Source, endpointIndex, point);
        if (!node.EndpointReferences.Contains(reference))
        {
            node.EndpointReferences.Add(reference);
        }
    }

    /// <summary>
    /// Collects every pair of dangling nodes farther apart than NodeTolerance but within
    /// GapTolerance, and marks nodes with more than one such partner as ambiguous. Pairs are then
    /// closed greedily, shortest first. A pair is skipped when either node is already consumed, and
    /// rejected when ConnectionIsClear fails. With candidates A–B at 0.5 and A–C at 0.3, A–C is
    /// closed and A–B is skipped because A is consumed; A is still marked ambiguous.
    /// </summary>
    private static void ApplyEndpointEndpointClosures(
        MutablePlanGraph graph,
        PlanEdgeIndex edgeIndex,
        IReadOnlyList<PlanNode> dangling,
        HashSet<int> consumed,
        HashSet<int> ambiguous,
        List<GardadexGapClosureDiagnostic> closures,
        ref int crossingRejectedCandidateCount,
        ClosurePerformanceCounters performance,
        CandidateSearchMode searchMode,
        GardadexPaintMapPolicy policy)
    {
        var candidates = new List<EndpointPairCandidate>();
        var candidateCounts = new Dictionary<int, int>();
        // Maps each node id to its position in the sorted dangling list. Spatial-query results can
        // then apply the same index > firstIndex rule, and the same ascending order, as the
        // brute-force range.
        var danglingPositions = dangling
            .Select((node, index) => new { node.Id, Index = index })
            .ToDictionary(item => item.Id, item => item.Index);
        var nodeIndex = searchMode == CandidateSearchMode.SpatialIndex
            ? new GardadexPlanSpatialIndex(
                dangling
                    .Select(node => new GardadexSpatialItem(
                        node.Id,
                        new GardadexPlanEnvelope(
                            node.Position.X,
                            node.Position.Y,
                            node.Position.X,
                            node.Position.Y)))
                    .ToArray(),
                policy.GapTolerance)
            : null;
        for (var firstIndex = 0; firstIndex < dangling.Count; firstIndex++)
        {
            var first = dangling[firstIndex];
            var secondIndices = nodeIndex is null
                ? Enumerable.Range(firstIndex + 1, dangling.Count - firstIndex - 1)
                : nodeIndex
                    .Query(new GardadexPlanEnvelope(
                        first.Position.X,
                        first.Position.Y,
                        first.Position.X,
                        first.Position.Y).Expand(policy.GapTolerance))
                    .Select(nodeId => danglingPositions[nodeId])
                    .Where(index => index > firstIndex)
                    .OrderBy(index => index);
            foreach (var secondIndex in secondIndices)
            {
                performance.EndpointEndpointCandidateTestCount++;
                var second = dangling[secondIndex];
                var distance = GardadexPlanGeometry.Distance(first.Position, second.Position);
                // Pairs within NodeTolerance are not gaps. The square query envelope can also
                // return nodes farther than GapTolerance along a diagonal, so the exact distance
                // decides.
                if (distance <= policy.NodeTolerance || distance > policy.GapTolerance) { continue; }
                candidates.Add(new EndpointPairCandidate(first, second, distance));
                Increment(candidateCounts, first.Id);
                Increment(candidateCounts, second.Id);
            }
        }
        foreach (var item in candidateCounts) { if (item.Value > 1) { ambiguous.Add(item.Key); } }
        var rejectedByNode = new Dictionary<int, int>();
        // Ties at equal distance are broken by each node's canonical endpoint, so the closures
        // chosen do not depend on discovery order.
        foreach (var candidate in candidates
            .OrderBy(item => item.Distance)
            .ThenBy(item => CanonicalEndpoint(item.First), EndpointComparer.Instance)
            .ThenBy(item => CanonicalEndpoint(item.Second), EndpointComparer.Instance))
        {
            if (consumed.Contains(candidate.First.Id) || consumed.Contains(candidate.Second.Id)) { continue; }
            if (!ConnectionIsClear(
                    graph,
                    edgeIndex,
                    candidate.First.Position,
                    candidate.Second.Position,
                    candidate.First.Id,
                    candidate.Second.Id,
                    null,
                    policy.NodeTolerance,
                    performance))
            {
                // These counts include only rejections earlier in the sorted order; the diagnostic
                // reports their sum over both nodes of the accepted pair.
                Increment(rejectedByNode, candidate.First.Id);
                Increment(rejectedByNode, candidate.Second.Id);
                crossingRejectedCandidateCount++;
                continue;
            }
            var firstEndpoint = CanonicalEndpoint(candidate.First);
            var secondEndpoint = CanonicalEndpoint(candidate.Second);
            // The closure edge takes the first node's canonical source and is flagged as a
            // closure. It is added to the index at once, so later candidates are checked against
            // it.
            var edgeId = graph.AddEdge(candidate.First.Id, candidate.Second.Id, firstEndpoint.Source, false, true);
            edgeIndex.AddIfNeeded(edgeId);
            consumed.Add(candidate.First.Id); consumed.Add(candidate.Second.Id);
            // Closure numbers run from 1 across both passes, because closures.Count keeps growing.
            // The ambiguity figure is the larger candidate count of the two nodes.
            closures.Add(new GardadexGapClosureDiagnostic(
                closures.Count + 1, GardadexGapClosureType.EndpointEndpoint, firstEndpoint, secondEndpoint,
                secondEndpoint.Source, candidate.Second.Position, candidate.Distance,
                Math.Max(candidateCounts.TryGetValue(candidate.First.Id, out var firstCount) ? firstCount : 0,
                        candidateCounts.TryGetValue(candidate.Second.Id, out var secondCount) ? secondCount : 0),
                (rejectedByNode.TryGetValue(candidate.First.Id, out var firstRejected) ? firstRejected : 0) +
                    (rejectedByNode.TryGetValue(candidate.Second.Id, out var secondRejected) ? secondRejected : 0)));
        }
    }

    /// <summary>
    /// Visits the original dangling nodes not consumed by the pair pass, in canonical endpoint
    /// order. For each, it tries edge candidates nearest first, and at the first candidate whose
    /// connection is clear it splits the target edge and adds a closure. A node whose candidates
    /// are all rejected stays dangling.
    /// </summary>
    private static void ApplyEndpointSegmentClosures(
        MutablePlanGraph graph,
        PlanEdgeIndex edgeIndex,
        IReadOnlyList<PlanNode> initialDangling,
        HashSet<int> consumed,
        HashSet<int> ambiguous,
        List<GardadexGapClosureDiagnostic> closures,
        ref int crossingRejectedCandidateCount,
        ClosurePerformanceCounters performance,
        GardadexPaintMapPolicy policy)
    {
        foreach (var node in initialDangling.Where(item => !consumed.Contains(item.Id))
            .OrderBy(item => CanonicalEndpoint(item), EndpointComparer.Instance)
            .ThenBy(item => item.Id))
        {
            // A node may have gained edges since the list was built, for example when
            // SplitEdgeAt's FindOrAddNode reuses it as a split point, in which case it is no
            // longer dangling.
            if (node.ActiveEdgeIds.Count != 1) { continue; }
            var candidates = BuildEndpointSegmentCandidates(
                graph,
                edgeIndex,
                node,
                consumed,
                performance,
                policy);
            if (candidates.Count > 1) { ambiguous.Add(node.Id); }
            var rejected = 0;
            foreach (var candidate in candidates)
            {
                var edge = graph.Edges[candidate.TargetEdgeId];
                if (!edge.IsActive) { continue; }
                if (!ConnectionIsClear(
                        graph,
                        edgeIndex,
                        node.Position,
                        candidate.TargetPoint,
                        node.Id,
                        candidate.TargetEndpointNodeId,
                        candidate.TargetEdgeId,
                        policy.NodeTolerance,
                        performance))
                {
                    rejected++;
                    crossingRejectedCandidateCount++;
                    continue;
                }
                // SplitEdgeAt returns an existing end node when the foot is within tolerance of
                // one; otherwise it replaces the edge with two pieces meeting at the foot.
                // SyncActiveEdges must run next so the new pieces are visible to later queries and
                // crossing checks.
                var splitNodeId = graph.SplitEdgeAt(candidate.TargetEdgeId, candidate.TargetPoint);
                edgeIndex.SyncActiveEdges();
                var endpoint = CanonicalEndpoint(node);
                var closureEdgeId = graph.AddEdge(node.Id, splitNodeId, endpoint.Source, false, true);
                edgeIndex.AddIfNeeded(closureEdgeId);
                consumed.Add(node.Id);
                // When the foot coincides with an edge end, that node is consumed too, so it
                // cannot receive another closure.
                if (candidate.TargetEndpointNodeId.HasValue)
                {
                    consumed.Add(candidate.TargetEndpointNodeId.Value);
                }
                // An endpoint-segment closure has no second endpoint reference. It records the
                // target edge's source, the foot point, the number of candidates and how many were
                // rejected before this one.
                closures.Add(new GardadexGapClosureDiagnostic(
                    closures.Count + 1, GardadexGapClosureType.EndpointSegment, endpoint, null,
                    candidate.TargetSource, candidate.TargetPoint, candidate.Distance, candidates.Count, rejected));
                break;
            }
        }
    }

    /// <summary>
    /// Candidates are active, non-closure edges not incident to the dangling node whose foot of
    /// perpendicular lies within the edge, at a distance in (NodeTolerance, GapTolerance]. A foot
    /// within NodeTolerance of an edge end targets that end node instead, and is skipped if that
    /// node is consumed. Results are ordered by distance, source key, parameter and edge id.
    /// </summary>
    private static List<EndpointSegmentCandidate> BuildEndpointSegmentCandidates(
        MutablePlanGraph graph,
        PlanEdgeIndex edgeIndex,
        PlanNode dangling,
        HashSet<int> consumed,
        ClosurePerformanceCounters performance,
        GardadexPaintMapPolicy policy)
    {
        var candidates = new List<EndpointSegmentCandidate>();
        var edgeIds = edgeIndex.Query(new GardadexPlanEnvelope(
            dangling.Position.X,
            dangling.Position.Y,
            dangling.Position.X,
            dangling.Position.Y).Expand(policy.GapTolerance));
        foreach (var edgeId in edgeIds)
        {
            performance.EndpointSegmentCandidateTestCount++;
            var edge = graph.Edges[edgeId];
            if (!edge.IsActive || edge.IsClosure || edge.FirstNodeId == dangling.Id || edge.SecondNodeId == dangling.Id) { continue; }
            var first = graph.Nodes[edge.FirstNodeId].Position;
            var second = graph.Nodes[edge.SecondNodeId].Position;
            var projection = Project(dangling.Position, first, second);
            if (projection.Parameter < 0 || projection.Parameter > 1) { continue; }
            if (projection.Distance <= policy.NodeTolerance || projection.Distance > policy.GapTolerance) { continue; }
            if (!GardadexPlanGeometry.IsFinite(projection.Point.X) ||
                !GardadexPlanGeometry.IsFinite(projection.Point.Y))
            {
                continue;
            }
            int? targetEndpoint = null;
            if (GardadexPlanGeometry.Distance(projection.Point, first) <= policy.NodeTolerance) { targetEndpoint = edge.FirstNodeId; }
            else if (GardadexPlanGeometry.Distance(projection.Point, second) <= policy.NodeTolerance) { targetEndpoint = edge.SecondNodeId; }
            if (targetEndpoint.HasValue && consumed.Contains(targetEndpoint.Value)) { continue; }
            candidates.Add(new EndpointSegmentCandidate(
                edge.Id, edge.Source, projection.Point, projection.Distance, projection.Parameter, targetEndpoint));
        }
        return candidates
            .OrderBy(item => item.Distance)
            .ThenBy(item => item.TargetSource, SourceComparer.Instance)
            .ThenBy(item => item.Parameter)
            .ThenBy(item => item.TargetEdgeId)
            .ToList();
    }

    /// <summary>
    /// A connection no longer than tolerance is refused outright. Otherwise it is blocked by any
    /// collinear overlap with an active edge, and by any point contact except two kinds: one at
    /// start on an edge of the source node, or one at end on an edge of the target node or on the
    /// target edge itself. Closure edges are tested too, so closures cannot cross one another.
    /// </summary>
    private static bool ConnectionIsClear(
        MutablePlanGraph graph,
        PlanEdgeIndex edgeIndex,
        GardadexPoint2 start,
        GardadexPoint2 end,
        int allowedSourceNodeId,
        int? allowedTargetNodeId,
        int? allowedTargetEdgeId,
        double tolerance,
        ClosurePerformanceCounters performance)
    {
        if (GardadexPlanGeometry.Distance(start, end) <= tolerance) { return false; }
        var candidates = edgeIndex.Query(GardadexPlanEnvelope.From(start, end).Expand(tolerance));
        foreach (var edgeId in candidates)
        {
            var edge = graph.Edges[edgeId];
            if (!edge.IsActive) { continue; }
            performance.CrossingEdgeTestCount++;
            var edgeStart = graph.Nodes[edge.FirstNodeId].Position;
            var edgeEnd = graph.Nodes[edge.SecondNodeId].Position;
            var contact = Contact(start, end, edgeStart, edgeEnd, tolerance);
            if (contact.Kind == SegmentContactKind.None) { continue; }
            if (contact.Kind == SegmentContactKind.Overlap) { return false; }
            var atSourceEndpoint = GardadexPlanGeometry.Distance(contact.Point, start) <= tolerance &&
                                   (edge.FirstNodeId == allowedSourceNodeId || edge.SecondNodeId == allowedSourceNodeId);
            var atTargetEndpoint = GardadexPlanGeometry.Distance(contact.Point, end) <= tolerance &&
                                   ((allowedTargetNodeId.HasValue && (edge.FirstNodeId == allowedTargetNodeId.Value || edge.SecondNodeId == allowedTargetNodeId.Value)) ||
                                    (allowedTargetEdgeId.HasValue && edge.Id == allowedTargetEdgeId.Value));
            if (!atSourceEndpoint && !atTargetEndpoint) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Uses the same parameter arithmetic as AddSegmentIntersections but classifies the contact: a
    /// crossing inside the padded extents gives Point at the clamped parameter on the first
    /// segment. For collinear segments, second's endpoints are projected onto first and the overlap
    /// interval is clamped to [0, 1]. With first (0,0)–(10,0) and tolerance 0.001, second
    /// (10,0)–(12,0) gives interval [1, 1] and a Point at (10,0). Second (5,0)–(12,0) gives [0.5,
    /// 1] and Overlap.
    /// </summary>
    private static SegmentContact Contact(
        GardadexPoint2 firstStart,
        GardadexPoint2 firstEnd,
        GardadexPoint2 secondStart,
        GardadexPoint2 secondEnd,
        double tolerance)
    {
        var firstDx = firstEnd.X - firstStart.X;
        var firstDy = firstEnd.Y - firstStart.Y;
        var secondDx = secondEnd.X - secondStart.X;
        var secondDy = secondEnd.Y - secondStart.Y;
        var denominator = GardadexPlanGeometry.Cross(firstDx, firstDy, secondDx, secondDy);
        var deltaX = secondStart.X - firstStart.X;
        var deltaY = secondStart.Y - firstStart.Y;
        var firstLength = GardadexPlanGeometry.Distance(firstStart, firstEnd);
        var secondLength = GardadexPlanGeometry.Distance(secondStart, secondEnd);
        var denominatorThreshold = tolerance * Math.Max(firstLength, secondLength);
        if (Math.Abs(denominator) > denominatorThreshold)
        {
            var first = GardadexPlanGeometry.Cross(deltaX, deltaY, secondDx, secondDy) / denominator;
            var second = GardadexPlanGeometry.Cross(deltaX, deltaY, firstDx, firstDy) / denominator;
            var firstWindow = tolerance / firstLength;
            var secondWindow = tolerance / secondLength;
            if (first < -firstWindow || first > 1 + firstWindow ||
                second < -secondWindow || second > 1 + secondWindow)
            {
                return SegmentContact.None;
            }
            return new SegmentContact(
                SegmentContactKind.Point,
                GardadexPlanGeometry.Interpolate(firstStart, firstEnd, Clamp01(first)));
        }
        if (DistanceToInfiniteLine(secondStart, firstStart, firstEnd) > tolerance)
        {
            return SegmentContact.None;
        }
        var firstParameter = Project(secondStart, firstStart, firstEnd).Parameter;
        var secondParameter = Project(secondEnd, firstStart, firstEnd).Parameter;
        var overlapLow = Math.Max(0, Math.Min(firstParameter, secondParameter));
        var overlapHigh = Math.Min(1, Math.Max(firstParameter, secondParameter));
        // The window here is tolerance divided by first's length only, so collinear segments
        // separated by a gap of up to one tolerance still count as touching.
        if (overlapHigh < overlapLow - tolerance / firstLength) { return SegmentContact.None; }
        if (overlapHigh - overlapLow > tolerance / firstLength)
        {
            return new SegmentContact(SegmentContactKind.Overlap, default);
        }
        return new SegmentContact(
            SegmentContactKind.Point,
            GardadexPlanGeometry.Interpolate(firstStart, firstEnd, Clamp01((overlapLow + overlapHigh) * 0.5)));
    }

    /// <summary>
    /// Removes bridge edges, which cannot border a face, then builds two half-edges per remaining
    /// edge, sorted by angle at each node. Each face is traced so it lies on the left of its
    /// half-edges. Rings with at least three distinct nodes and area above tolerance² are kept with
    /// an interior sample. Each ring's parent is the smallest larger ring containing that sample,
    /// and each cell is a ring minus its direct children.
    /// </summary>
    private static List<GardadexPlanCell> EnumerateCells(
        MutablePlanGraph graph,
        double tolerance,
        out int suppressedSubResolutionRingCount)
    {
        suppressedSubResolutionRingCount = 0;
        var edges = graph.ActiveEdges.OrderBy(edge => edge.Id).ToArray();
        var bridgeEdgeIds = FindBridgeEdgeIds(graph, edges);
        edges = edges.Where(edge => !bridgeEdgeIds.Contains(edge.Id)).ToArray();
        var outgoing = new Dictionary<int, List<HalfEdge>>();
        // ToDictionary would throw on a repeated node pair; AddEdge keeps at most one active edge
        // per unordered pair, so the keys are unique.
        var activeEdgesByNodes = edges.ToDictionary(
            edge => new EdgeKey(
                Math.Min(edge.FirstNodeId, edge.SecondNodeId),
                Math.Max(edge.FirstNodeId, edge.SecondNodeId)),
            edge => edge);
        // Every active node gets a list, even one whose edges were all bridges, so lookups in
        // TraceFace never miss.
        foreach (var node in graph.ActiveNodes) { outgoing.Add(node.Id, []); }
        foreach (var edge in edges)
        {
            AddHalfEdge(outgoing, graph, edge.Id, edge.FirstNodeId, edge.SecondNodeId);
            AddHalfEdge(outgoing, graph, edge.Id, edge.SecondNodeId, edge.FirstNodeId);
        }
        foreach (var halfEdges in outgoing.Values)
        {
            // Angles come from Math.Atan2, so each list runs counterclockwise from just above −π.
            // Ties on angle fall back to target node, then edge id, for a repeatable order.
            halfEdges.Sort((first, second) =>
            {
                var angle = first.Angle.CompareTo(second.Angle);
                if (angle != 0) { return angle; }
                var node = first.ToNodeId.CompareTo(second.ToNodeId);
                return node == 0 ? first.EdgeId.CompareTo(second.EdgeId) : node;
            });
        }

        var visited = new HashSet<DirectedEdgeKey>();
        var rawRings = new List<FaceRing>();
        // Start half-edges are taken in node id order, and the visited set makes each directed
        // edge part of at most one trace.
        foreach (var start in outgoing.OrderBy(pair => pair.Key).SelectMany(pair => pair.Value))
        {
            var key = new DirectedEdgeKey(start.FromNodeId, start.ToNodeId, start.EdgeId);
            if (visited.Contains(key)) { continue; }
            var trace = TraceFace(start, outgoing, visited);
            // Traces that came back empty, are shorter than a triangle, or revisit a node (pinched
            // faces) are dropped.
            if (trace.Count < 3 || trace.Count != trace.Distinct().Count()) { continue; }
            var points = trace.Select(id => graph.Nodes[id].Position).ToArray();
            var area = GardadexPlanGeometry.SignedArea(points);
            // Rings whose signed area is at most tolerance² are dropped. This removes slivers and,
            // because an outer boundary is traced in the opposite direction to bounded faces, the
            // rings of that other orientation.
            if (area <= tolerance * tolerance) { continue; }
            var boundary = BoundaryEdges(graph, activeEdgesByNodes, trace);
            if (!TryInteriorSample(points, tolerance, out var interior))
            {
                // When no interior point can be found, thin rings are suppressed and counted,
                // while wider ones abort the build with a message describing the ring.
                var disposition = ClassifyUnresolvedRing(points, area, tolerance);
                if (disposition == GardadexUnresolvedRingDisposition.Suppress)
                {
                    suppressedSubResolutionRingCount++;
                    continue;
                }
                throw new GardadexTopologyValidationException(
                    UnresolvedRingMessage(points, boundary, area, tolerance));
            }
            rawRings.Add(new FaceRing(points, boundary, area, interior));
        }
        rawRings.Sort(FaceRingComparer.Instance);
        var ringParents = new Dictionary<FaceRing, FaceRing?>();
        foreach (var ring in rawRings)
        {
            // The parent is the smallest ring whose area exceeds this one by more than tolerance²
            // and that does not place this ring's interior sample Outside. A ring with no such
            // parent is top-level.
            var parent = rawRings
                .Where(candidate => candidate.Area > ring.Area + tolerance * tolerance)
                .Where(candidate =>
                    GardadexPlanGeometry.LocateInRing(ring.InteriorSample, candidate.Points) !=
                    GardadexPlanPointLocation.Outside)
                .OrderBy(candidate => candidate.Area)
                .ThenBy(candidate => candidate, FaceRingComparer.Instance)
                .FirstOrDefault();
            ringParents.Add(ring, parent);
        }

        var orderedRings = rawRings.OrderBy(item => item, FaceRingComparer.Instance).ToArray();
        var cells = new List<GardadexPlanCell>(orderedRings.Length);
        for (var outerIndex = 0; outerIndex < orderedRings.Length; outerIndex++)
        {
            var outer = orderedRings[outerIndex];
            // ReferenceEquals matches the exact parent instance, since FaceRing, being a record,
            // would otherwise compare by value.
            var holeRings = ringParents
                .Where(item => ReferenceEquals(item.Value, outer))
                .Select(item => item.Key)
                .OrderBy(item => item, FaceRingComparer.Instance)
                .ToArray();
            // For example, an outer ring of area 100 with holes of 30 and 20 gives 50, while a
            // ring filled entirely by its children is dropped. Cell ids count from 1 over the
            // cells kept.
            var netArea = outer.Area - holeRings.Sum(item => item.Area);
            if (netArea <= tolerance * tolerance) { continue; }
            cells.Add(new GardadexPlanCell(
                cells.Count + 1,
                new GardadexPlanRing(outer.Points) { BoundaryEdges = outer.BoundaryEdges },
                holeRings.Select(item =>
                    new GardadexPlanRing(item.Points) { BoundaryEdges = item.BoundaryEdges }).ToArray(),
                netArea));
        }
        return cells;
    }

    /// <summary>
    /// Iterative depth-first search that marks an edge as a bridge when the subtree below it has no
    /// back edge reaching above it; adjacency is sorted by edge id so the search is repeatable. For
    /// a triangle A–B–C with a spur C–D, D's low value stays at its own discovery time, above C's,
    /// so C–D is a bridge while the triangle edges are not.
    /// </summary>
    private static HashSet<int> FindBridgeEdgeIds(
        MutablePlanGraph graph,
        IReadOnlyList<PlanEdge> edges)
    {
        // The arrays span every node id, including inactive nodes, because node ids index them
        // directly.
        var adjacency = new List<BridgeAdjacency>[graph.Nodes.Count];
        for (var index = 0; index < adjacency.Length; index++)
        {
            adjacency[index] = [];
        }
        foreach (var edge in edges)
        {
            adjacency[edge.FirstNodeId].Add(new BridgeAdjacency(edge.Id, edge.SecondNodeId));
            adjacency[edge.SecondNodeId].Add(new BridgeAdjacency(edge.Id, edge.FirstNodeId));
        }
        foreach (var items in adjacency)
        {
            items.Sort((first, second) =>
            {
                var edge = first.EdgeId.CompareTo(second.EdgeId);
                return edge == 0 ? first.ToNodeId.CompareTo(second.ToNodeId) : edge;
            });
        }

        var discovery = new int[graph.Nodes.Count];
        var low = new int[graph.Nodes.Count];
        var parent = new int[graph.Nodes.Count];
        var parentEdge = new int[graph.Nodes.Count];
        var nextAdjacency = new int[graph.Nodes.Count];
        for (var index = 0; index < graph.Nodes.Count; index++)
        {
            discovery[index] = -1;
            parent[index] = -1;
            parentEdge[index] = -1;
        }
        var time = 0;
        var bridges = new HashSet<int>();
        foreach (var root in graph.ActiveNodes.OrderBy(node => node.Id))
        {
            if (discovery[root.Id] >= 0) { continue; }
            discovery[root.Id] = time;
            low[root.Id] = time;
            time++;
            var stack = new Stack<int>();
            stack.Push(root.Id);
            while (stack.Count > 0)
            {
                var node = stack.Peek();
                if (nextAdjacency[node] < adjacency[node].Count)
                {
                    var edge = adjacency[node][nextAdjacency[node]++];
                    // Only the edge used to reach this node is skipped, compared by edge id rather
                    // than by node.
                    if (edge.EdgeId == parentEdge[node])
                    {
                        continue;
                    }
                    if (discovery[edge.ToNodeId] < 0)
                    {
                        parent[edge.ToNodeId] = node;
                        parentEdge[edge.ToNodeId] = edge.EdgeId;
                        discovery[edge.ToNodeId] = time;
                        low[edge.ToNodeId] = time;
                        time++;
                        stack.Push(edge.ToNodeId);
                    }
                    else
                    {
                        // A visited neighbour reached through another edge is a back edge; its
                        // discovery time may lower this node's low value.
                        low[node] = Math.Min(low[node], discovery[edge.ToNodeId]);
                    }
                    continue;
                }
                stack.Pop();
                var ancestor = parent[node];
                if (ancestor < 0) { continue; }
                // After a child finishes, its low value propagates to the parent. If that value
                // never reached the parent's discovery time, the tree edge is a bridge.
                if (low[node] > discovery[ancestor])
                {
                    bridges.Add(parentEdge[node]);
                }
                low[ancestor] = Math.Min(low[ancestor], low[node]);
            }
        }
        return bridges;
    }

    /// <summary>
    /// Each consecutive node pair in the trace, wrapping from last to first, is looked up in the
    /// active-edge map so the ring's boundary carries each edge's source and flags.
    /// </summary>
    private static GardadexPlanBoundaryEdge[] BoundaryEdges(
        MutablePlanGraph graph,
        IReadOnlyDictionary<EdgeKey, PlanEdge> activeEdgesByNodes,
        List<int> nodeIds)
    {
        var result = new GardadexPlanBoundaryEdge[nodeIds.Count];
        for (var index = 0; index < nodeIds.Count; index++)
        {
            var firstNodeId = nodeIds[index];
            var secondNodeId = nodeIds[(index + 1) % nodeIds.Count];
            var key = new EdgeKey(
                Math.Min(firstNodeId, secondNodeId),
                Math.Max(firstNodeId, secondNodeId));
            var edge = activeEdgesByNodes[key];
            result[index] = new GardadexPlanBoundaryEdge(
                graph.Nodes[firstNodeId].Position,
                graph.Nodes[secondNodeId].Position,
                edge.Source,
                edge.IsCurveChord,
                edge.IsClosure);
        }
        return result;
    }

    /// <summary>
    /// From each half-edge, the walk goes to its target node, finds the twin there and takes the
    /// entry just before it in angle order, i.e. the next edge clockwise, which keeps the face on
    /// the left. With three outgoing edges and the twin at index 0, the next is index 2. An empty
    /// result means the walk hit a half-edge already used by another face, or found no twin.
    /// </summary>
    private static List<int> TraceFace(
        HalfEdge start,
        IReadOnlyDictionary<int, List<HalfEdge>> outgoing,
        ISet<DirectedEdgeKey> visited)
    {
        var result = new List<int>();
        var current = start;
        // The guard allows one step per half-edge plus one; a walk that has not closed by then
        // throws.
        var limit = outgoing.Values.Sum(edges => edges.Count) + 1;
        for (var guard = 0; guard < limit; guard++)
        {
            var key = new DirectedEdgeKey(current.FromNodeId, current.ToNodeId, current.EdgeId);
            if (visited.Contains(key))
            {
                return key.Equals(new DirectedEdgeKey(start.FromNodeId, start.ToNodeId, start.EdgeId))
                    ? result
                    : [];
            }
            visited.Add(key);
            result.Add(current.FromNodeId);
            var edges = outgoing[current.ToNodeId];
            var reverseIndex = edges.FindIndex(item =>
                item.EdgeId == current.EdgeId && item.ToNodeId == current.FromNodeId);
            if (reverseIndex < 0) { return []; }
            var nextIndex = (reverseIndex - 1 + edges.Count) % edges.Count;
            current = edges[nextIndex];
        }
        throw new GardadexTopologyValidationException("The Gardadex planar half-edge traversal did not close.");
    }

    /// <summary>
    /// Tries three sources of a point strictly inside the ring: a small offset to the left of each
    /// edge midpoint, then the centroid, then the incentre of the triangle each vertex forms with
    /// its neighbours. Returns false when none is located Interior.
    /// </summary>
    private static bool TryInteriorSample(
        GardadexPoint2[] points,
        double tolerance,
        out GardadexPoint2 interiorSample)
    {
        for (var index = 0; index < points.Length; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Length];
            var length = GardadexPlanGeometry.Distance(current, next);
            if (length <= tolerance) { continue; }
            // The step is 1/10 000 of the edge length, raised to 10·tolerance when that is still
            // smaller. For length 10 and tolerance 0.001 the step is 0.001; for length 1000 it is
            // 0.01.
            var step = Math.Min(length * 0.0001, Math.Max(tolerance * 10, length * 0.00000001));
            var normalX = -(next.Y - current.Y) / length;
            var normalY = (next.X - current.X) / length;
            var candidate = new GardadexPoint2(
                (current.X + next.X) * 0.5 + normalX * step,
                (current.Y + next.Y) * 0.5 + normalY * step);
            if (GardadexPlanGeometry.LocateInRing(candidate, points) == GardadexPlanPointLocation.Interior)
            {
                interiorSample = candidate;
                return true;
            }
        }
        // Shoelace sums are taken relative to points[0] to reduce cancellation on large
        // coordinates. The accumulated area is twice the signed area, hence the 3·area divisor.
        var area = 0.0;
        var sumX = 0.0;
        var sumY = 0.0;
        var reference = points[0];
        for (var index = 0; index < points.Length; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Length];
            var x0 = current.X - reference.X;
            var y0 = current.Y - reference.Y;
            var x1 = next.X - reference.X;
            var y1 = next.Y - reference.Y;
            var cross = (x0 * y1) - (x1 * y0);
            area += cross;
            sumX += (x0 + x1) * cross;
            sumY += (y0 + y1) * cross;
        }
        // A twice-area above 2·tolerance² means the area itself exceeds tolerance².
        if (Math.Abs(area) > tolerance * tolerance * 2)
        {
            var centroid = new GardadexPoint2(
                reference.X + sumX / (3 * area),
                reference.Y + sumY / (3 * area));
            if (GardadexPlanGeometry.LocateInRing(centroid, points) == GardadexPlanPointLocation.Interior)
            {
                interiorSample = centroid;
                return true;
            }
        }
        for (var index = 0; index < points.Length; index++)
        {
            var previous = points[(index - 1 + points.Length) % points.Length];
            var current = points[index];
            var next = points[(index + 1) % points.Length];
            var chord = GardadexPlanGeometry.Distance(current, next);
            var previousToNext = GardadexPlanGeometry.Distance(previous, next);
            var previousSegment = GardadexPlanGeometry.Distance(previous, current);
            var total = chord + previousToNext + previousSegment;
            if (total <= tolerance) { continue; }
            // Incentre of triangle previous–current–next: each vertex is weighted by the length of
            // the side opposite it, and the result is expressed relative to previous.
            var candidate = new GardadexPoint2(
                previous.X + (((current.X - previous.X) * previousToNext) + ((next.X - previous.X) * previousSegment)) / total,
                previous.Y + (((current.Y - previous.Y) * previousToNext) + ((next.Y - previous.Y) * previousSegment)) / total);
            if (GardadexPlanGeometry.LocateInRing(candidate, points) == GardadexPlanPointLocation.Interior)
            {
                interiorSample = candidate;
                return true;
            }
        }
        interiorSample = default;
        return false;
    }

    /// <summary>
    /// The characteristic width 2·area/perimeter approximates the width of a long thin strip. A 100
    /// by 0.001 rectangle gives 0.2 / 200.002 ≈ 0.001, which is suppressed at tolerance 0.001
    /// because it is at most 0.002.
    /// </summary>
    internal static GardadexUnresolvedRingDisposition ClassifyUnresolvedRing(
        GardadexPoint2[] points,
        double area,
        double tolerance)
    {
        var perimeter = RingPerimeter(points);
        if (perimeter <= tolerance)
        {
            return GardadexUnresolvedRingDisposition.Suppress;
        }
        var characteristicWidth = 2.0 * area / perimeter;
        return characteristicWidth <= tolerance * 2.0
            ? GardadexUnresolvedRingDisposition.Suppress
            : GardadexUnresolvedRingDisposition.FailClosed;
    }

    private static string UnresolvedRingMessage(
        GardadexPoint2[] points,
        IReadOnlyList<GardadexPlanBoundaryEdge> boundaryEdges,
        double area,
        double tolerance)
    {
        // Round-trip formatting in the invariant culture keeps the numbers exact and independent
        // of locale.
        static string Number(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        var perimeter = RingPerimeter(points);
        var characteristicWidth = perimeter == 0 ? 0.0 : 2.0 * area / perimeter;
        // At most eight distinct handles, compared and sorted case-insensitively, and only the
        // first six vertices are included, keeping the message bounded.
        var handles = string.Join(
            ",",
            boundaryEdges
                .Select(edge => edge.Source.SourceObjectHandle)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(handle => handle, StringComparer.OrdinalIgnoreCase)
                .Take(8));
        var coordinates = string.Join("|", points
            .Take(6)
            .Select(point => $"{Number(point.X)},{Number(point.Y)}"));
        return "Gardadex could not determine an interior point for a bounded plan cell. " +
               $"RING_VERTICES={points.Length}; VERTEX_XY={coordinates}; AREA={Number(area)}; " +
               $"PERIMETER={Number(perimeter)}; CHARACTERISTIC_WIDTH={Number(characteristicWidth)}; " +
               $"NODE_TOLERANCE={Number(tolerance)}; SOURCE_HANDLES={handles}";
    }

    /// <summary>
    /// Perimeter of the closed ring, including the edge from the last point back to the first.
    /// </summary>
    private static double RingPerimeter(GardadexPoint2[] points)
    {
        var result = 0.0;
        for (var index = 0; index < points.Length; index++)
        {
            result += GardadexPlanGeometry.Distance(points[index], points[(index + 1) % points.Length]);
        }
        return result;
    }

    private static void AddHalfEdge(
        IDictionary<int, List<HalfEdge>> outgoing,
        MutablePlanGraph graph,
        int edgeId,
        int fromNodeId,
        int toNodeId)
    {
        var from = graph.Nodes[fromNodeId].Position;
        var to = graph.Nodes[toNodeId].Position;
        outgoing[fromNodeId].Add(new HalfEdge(
            edgeId,
            fromNodeId,
            toNodeId,
            Math.Atan2(to.Y - from.Y, to.X - from.X)));
    }

    private static GardadexPlanEndpointReference CanonicalEndpoint(PlanNode node)
    {
        // A node with no references gets a placeholder key with int.MaxValue for both indices,
        // which places it at or after real references under SourceComparer. Closure edges from
        // such a node take that placeholder as their source.
        return node.EndpointReferences.Count == 0
            ? new GardadexPlanEndpointReference(
                new GardadexPlanSourceKey(int.MaxValue, "~", int.MaxValue),
                0,
                node.Position)
            : node.EndpointReferences.OrderBy(item => item, EndpointComparer.Instance).First();
    }

    private static bool EnvelopesOverlap(
        SegmentDraft first,
        SegmentDraft second,
        double tolerance)
    {
        // Compares the axis-aligned boxes of the two segments, each padded by tolerance.
        return Math.Max(first.Start.X, first.End.X) + tolerance >= Math.Min(second.Start.X, second.End.X) &&
               Math.Max(second.Start.X, second.End.X) + tolerance >= Math.Min(first.Start.X, first.End.X) &&
               Math.Max(first.Start.Y, first.End.Y) + tolerance >= Math.Min(second.Start.Y, second.End.Y) &&
               Math.Max(second.Start.Y, second.End.Y) + tolerance >= Math.Min(first.Start.Y, first.End.Y);
    }

    private static bool AreExactDuplicateSegments(
        SegmentDraft first,
        SegmentDraft second,
        double tolerance)
    {
        // Matches in either orientation: both ends within tolerance directly or crosswise.
        return (GardadexPlanGeometry.Distance(first.Start, second.Start) <= tolerance &&
                GardadexPlanGeometry.Distance(first.End, second.End) <= tolerance) ||
               (GardadexPlanGeometry.Distance(first.Start, second.End) <= tolerance &&
                GardadexPlanGeometry.Distance(first.End, second.Start) <= tolerance);
    }

    /// <summary>
    /// Clamps and sorts the values, keeps a value only if it lies more than tolerance/length past
    /// the last kept one, and ensures 0 and 1 bound the list. For length 10 and tolerance 0.001 the
    /// window is 0.0001, so {0, 0.5, 0.50005, 1} becomes {0, 0.5, 1}. If 1 is swallowed by 0.99995,
    /// 1 is appended again and the caller skips the short piece between them.
    /// </summary>
    private static double[] UniqueParameters(
        IEnumerable<double> parameters,
        SegmentDraft segment,
        double tolerance)
    {
        var window = tolerance / GardadexPlanGeometry.Distance(segment.Start, segment.End);
        var sorted = parameters.Select(Clamp01).OrderBy(value => value).ToList();
        var result = new List<double>();
        foreach (var value in sorted)
        {
            if (result.Count == 0 || Math.Abs(value - result[^1]) > window) { result.Add(value); }
        }
        if (result.Count == 0 || result[0] > 0) { result.Insert(0, 0); }
        if (result[^1] < 1) { result.Add(1); }
        return result.ToArray();
    }

    /// <summary>
    /// The parameter is left unclamped so callers can test whether the foot falls outside the
    /// segment. A zero-length segment projects every point onto its start.
    /// </summary>
    private static Projection Project(GardadexPoint2 point, GardadexPoint2 first, GardadexPoint2 second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        var lengthSquared = (dx * dx) + (dy * dy);
        if (lengthSquared <= 0)
        {
            return new Projection(0, first, GardadexPlanGeometry.Distance(point, first));
        }
        var parameter = (((point.X - first.X) * dx) + ((point.Y - first.Y) * dy)) / lengthSquared;
        var projected = GardadexPlanGeometry.Interpolate(first, second, parameter);
        return new Projection(parameter, projected, GardadexPlanGeometry.Distance(point, projected));
    }

    /// <summary>
    /// Perpendicular distance, computed as the cross product divided by the segment length; a
    /// zero-length segment falls back to the distance to first.
    /// </summary>
    private static double DistanceToInfiniteLine(
        GardadexPoint2 point,
        GardadexPoint2 first,
        GardadexPoint2 second)
    {
        var length = GardadexPlanGeometry.Distance(first, second);
        if (length <= 0) { return GardadexPlanGeometry.Distance(point, first); }
        return Math.Abs(
            ((point.Y - first.Y) * (second.X - first.X)) -
            ((point.X - first.X) * (second.Y - first.Y))) / length;
    }

    /// <summary>
    /// The tolerance here is in parameter units, a window such as tolerance/length.
    /// </summary>
    private static bool IsEndpoint(double parameter, double tolerance)
    {
        return parameter <= tolerance || parameter >= 1 - tolerance;
    }

    private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));

    /// <summary>
    /// Missing keys start at zero.
    /// </summary>
    private static void Increment(Dictionary<int, int> counts, int key)
    {
        counts.TryGetValue(key, out var value);
        counts[key] = value + 1;
    }

    /// <summary>
    /// A reference type, so helper methods can add to the same counters without ref parameters.
    /// </summary>
    private sealed class ClosurePerformanceCounters
    {
        public long EndpointEndpointCandidateTestCount { get; set; }
        public long EndpointSegmentCandidateTestCount { get; set; }
        public long CrossingEdgeTestCount { get; set; }
    }

    /// <summary>
    /// Wraps candidate-edge lookup for the closure passes. In BruteForce mode, Query ignores the
    /// envelope and returns every active edge in id order. Otherwise it queries the spatial index,
    /// from which no entry is ever removed here, so callers test IsActive.
    /// </summary>
    private sealed class PlanEdgeIndex
    {
        private readonly MutablePlanGraph _graph;
        private readonly CandidateSearchMode _searchMode;
        private readonly GardadexPlanSpatialIndex? _spatialIndex;
        private readonly HashSet<int> _indexedEdgeIds = [];

        public PlanEdgeIndex(MutablePlanGraph graph, double minimumCellSize, CandidateSearchMode searchMode)
        {
            _graph = graph;
            _searchMode = searchMode;
            if (searchMode == CandidateSearchMode.BruteForce) { return; }
            var items = graph.ActiveEdges
                .OrderBy(edge => edge.Id)
                .Select(edge => new GardadexSpatialItem(edge.Id, Envelope(edge)))
                .ToArray();
            _spatialIndex = new GardadexPlanSpatialIndex(items, minimumCellSize);
            foreach (var item in items) { _indexedEdgeIds.Add(item.Id); }
        }

        public IReadOnlyList<int> Query(GardadexPlanEnvelope envelope)
        {
            if (_searchMode == CandidateSearchMode.BruteForce)
            {
                return _graph.ActiveEdges
                .Select(edge => edge.Id)
                .OrderBy(id => id)
                .ToArray();
            }
            return _spatialIndex!.Query(envelope);
        }

        public void AddIfNeeded(int edgeId)
        {
            // Negative ids come from AddEdge refusing a self-loop; the id set stops an edge from
            // being inserted twice.
            if (_spatialIndex is null || edgeId < 0 || !_indexedEdgeIds.Add(edgeId)) { return; }
            _spatialIndex.Add(edgeId, Envelope(_graph.Edges[edgeId]));
        }

        public void SyncActiveEdges()
        {
            if (_spatialIndex is null) { return; }
            // Adds any active edge not yet indexed, which after SplitEdgeAt means the two new
            // pieces.
            foreach (var edge in _graph.ActiveEdges.OrderBy(item => item.Id)) { AddIfNeeded(edge.Id); }
        }

        private GardadexPlanEnvelope Envelope(PlanEdge edge)
        {
            return GardadexPlanEnvelope.From(_graph.Nodes[edge.FirstNodeId].Position, _graph.Nodes[edge.SecondNodeId].Position);
        }
    }

    private sealed record TessellationResult(
        IReadOnlyList<SegmentDraft> Segments,
        int CurvedPrimitiveCount,
        int CurveChordCount,
        int ZeroLengthSegmentCount);

    /// <summary>
    /// IsClosure is carried through flattening, so closure edges keep their flag after renoding.
    /// </summary>
    private sealed record SegmentDraft(
        GardadexPoint2 Start,
        GardadexPoint2 End,
        GardadexPlanSourceKey Source,
        bool IsCurveChord,
        bool IsClosure);

    /// <summary>
    /// CoincidentAtomicEdgeDeduplicationCount is filled from the graph's
    /// DuplicateEdgeAdditionCount.
    /// </summary>
    private sealed record NodingResult(
        MutablePlanGraph Graph,
        int IntersectionCount,
        long BroadPhasePairCount,
        long ExactIntersectionTestCount,
        int AtomicEdgeCountBeforeDeduplication,
        int AtomicEdgeCountAfterDeduplication,
        int CoincidentAtomicEdgeDeduplicationCount,
        int ExactDuplicateSegmentPairCount,
        int PartialCollinearOverlapPairCount,
        TimeSpan CandidateDiscoveryElapsed,
        TimeSpan MergeAndDeduplicationElapsed);

    private enum CandidateSearchMode
    {
        SpatialIndex,
        BruteForce
    }

    /// <summary>
    /// Overlap means collinear segments share a stretch longer than the tolerance window; Point
    /// covers crossings and touches.
    /// </summary>
    private enum SegmentContactKind
    {
        None,
        Point,
        Overlap
    }

    private readonly record struct SegmentContact(SegmentContactKind Kind, GardadexPoint2 Point)
    {
        public static SegmentContact None => new(SegmentContactKind.None, default);
    }

    private sealed record Projection(
        double Parameter,
        GardadexPoint2 Point,
        double Distance);

    /// <summary>
    /// Nodes live in grid buckets of side tolerance, so any node within tolerance of a point sits
    /// in the point's bucket or one of its eight neighbours. Nodes never move: a merged point takes
    /// the position of the node found. Edges are keyed by unordered node pair and are only
    /// deactivated, never removed from Edges.
    /// </summary>
    private sealed class MutablePlanGraph
    {
        private readonly double _tolerance;
        private readonly Dictionary<NodeBucket, List<int>> _nodeIdsByBucket = new();
        private readonly Dictionary<EdgeKey, int> _edgeIdsByNodes = new();

        public MutablePlanGraph(double tolerance)
        {
            _tolerance = tolerance;
        }

        public List<PlanNode> Nodes { get; } = [];

        public List<PlanEdge> Edges { get; } = [];

        public int DuplicateEdgeAdditionCount { get; private set; }

        /// <summary>
        /// A node counts as active only while it has active edges; its degree is the size of
        /// ActiveEdgeIds.
        /// </summary>
        public IEnumerable<PlanNode> ActiveNodes => Nodes.Where(node => node.ActiveEdgeIds.Count > 0);

        public IEnumerable<PlanEdge> ActiveEdges => Edges.Where(edge => edge.IsActive);

        public int FindOrAddNode(GardadexPoint2 point)
        {
            var bucket = NodeBucket.From(point, _tolerance);
            for (var x = bucket.X - 1; x <= bucket.X + 1; x++)
            {
                for (var y = bucket.Y - 1; y <= bucket.Y + 1; y++)
                {
                    if (!_nodeIdsByBucket.TryGetValue(new NodeBucket(x, y), out var candidates)) { continue; }
                    foreach (var id in candidates)
                    {
                        // The first node found within tolerance is reused, not necessarily the
                        // nearest; buckets are scanned by x, then y.
                        if (GardadexPlanGeometry.Distance(Nodes[id].Position, point) <= _tolerance) { return id; }
                    }
                }
            }
            var createdNodeId = Nodes.Count;
            Nodes.Add(new PlanNode(createdNodeId, point));
            if (!_nodeIdsByBucket.TryGetValue(bucket, out var createdBucket))
            {
                createdBucket = [];
                _nodeIdsByBucket.Add(bucket, createdBucket);
            }
            createdBucket.Add(createdNodeId);
            return createdNodeId;
        }

        public int AddEdge(
            int firstNodeId,
            int secondNodeId,
            GardadexPlanSourceKey source,
            bool IsCurveChord,
            bool IsClosure)
        {
            // Returns -1 for an edge whose two ends merged into one node.
            if (firstNodeId == secondNodeId) { return -1; }
            var key = new EdgeKey(Math.Min(firstNodeId, secondNodeId), Math.Max(firstNodeId, secondNodeId));
            // A repeat of an active node pair is merged: the lower source under SourceComparer
            // wins, the curve-chord flag is ORed and the closure flag ANDed, so the edge stays a
            // closure only if every contribution was one.
            if (_edgeIdsByNodes.TryGetValue(key, out var existing) && Edges[existing].IsActive)
            {
                DuplicateEdgeAdditionCount++;
                var existingEdge = Edges[existing];
                if (SourceComparer.Instance.Compare(source, existingEdge.Source) < 0)
                {
                    existingEdge.Source = source;
                }
                existingEdge.IsCurveChord |= IsCurveChord;
                existingEdge.IsClosure &= IsClosure;
                return existing;
            }
            var edgeId = Edges.Count;
            var edge = new PlanEdge(edgeId, firstNodeId, secondNodeId, source, IsCurveChord, IsClosure);
            Edges.Add(edge);
            _edgeIdsByNodes[key] = edgeId;
            Nodes[firstNodeId].ActiveEdgeIds.Add(edgeId);
            Nodes[secondNodeId].ActiveEdgeIds.Add(edgeId);
            return edgeId;
        }

        public PlanNode? FindNearestActiveNode(GardadexPoint2 point, double tolerance)
        {
            // Buckets use the graph's own tolerance while the distance cut uses the argument; ties
            // at equal distance go to the lower node id.
            var bucket = NodeBucket.From(point, _tolerance);
            PlanNode? result = null;
            var best = double.PositiveInfinity;
            for (var x = bucket.X - 1; x <= bucket.X + 1; x++)
            {
                for (var y = bucket.Y - 1; y <= bucket.Y + 1; y++)
                {
                    if (!_nodeIdsByBucket.TryGetValue(new NodeBucket(x, y), out var candidates)) { continue; }
                    foreach (var id in candidates)
                    {
                        var node = Nodes[id];
                        if (node.ActiveEdgeIds.Count == 0) { continue; }
                        var distance = GardadexPlanGeometry.Distance(node.Position, point);
                        if (distance > tolerance) { continue; }
                        if (distance < best || (distance.Equals(best) && (result is null || node.Id < result.Id)))
                        {
                            result = node;
                            best = distance;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A split point within tolerance of an end returns that end unchanged. Otherwise the split
        /// node may be an existing node near the point, and the old edge is deactivated first, then
        /// replaced by two pieces that inherit its source and flags.
        /// </summary>
        public int SplitEdgeAt(int edgeId, GardadexPoint2 point)
        {
            var edge = Edges[edgeId];
            if (!edge.IsActive) { throw new InvalidOperationException("Cannot split an inactive plan edge."); }
            if (GardadexPlanGeometry.Distance(Nodes[edge.FirstNodeId].Position, point) <= _tolerance)
            {
                return edge.FirstNodeId;
            }
            if (GardadexPlanGeometry.Distance(Nodes[edge.SecondNodeId].Position, point) <= _tolerance)
            {
                return edge.SecondNodeId;
            }
            var splitNodeId = FindOrAddNode(point);
            DeactivateEdge(edge);
            AddEdge(edge.FirstNodeId, splitNodeId, edge.Source, edge.IsCurveChord, edge.IsClosure);
            AddEdge(splitNodeId, edge.SecondNodeId, edge.Source, edge.IsCurveChord, edge.IsClosure);
            return splitNodeId;
        }

        private void DeactivateEdge(PlanEdge edge)
        {
            edge.IsActive = false;
            Nodes[edge.FirstNodeId].ActiveEdgeIds.Remove(edge.Id);
            Nodes[edge.SecondNodeId].ActiveEdgeIds.Remove(edge.Id);
            var key = new EdgeKey(
                Math.Min(edge.FirstNodeId, edge.SecondNodeId),
                Math.Max(edge.FirstNodeId, edge.SecondNodeId));
            // Removing the key lets a later AddEdge for the same node pair create a fresh edge
            // rather than merge into the inactive one.
            _edgeIdsByNodes.Remove(key);
        }
    }

    private sealed class PlanNode
    {
        public PlanNode(int id, GardadexPoint2 position)
        {
            Id = id;
            Position = position;
        }

        public int Id { get; }

        public GardadexPoint2 Position { get; }

        /// <summary>
        /// Its size is the node's degree; the closure passes treat a size of one as dangling.
        /// </summary>
        public HashSet<int> ActiveEdgeIds { get; } = [];

        public List<GardadexPlanEndpointReference> EndpointReferences { get; } = [];
    }

    private sealed record EndpointPairCandidate(
        PlanNode First,
        PlanNode Second,
        double Distance);

    private sealed record EndpointSegmentCandidate(
        int TargetEdgeId,
        GardadexPlanSourceKey TargetSource,
        GardadexPoint2 TargetPoint,
        double Distance,
        double Parameter,
        int? TargetEndpointNodeId);

    private sealed class PlanEdge
    {
        public PlanEdge(
            int id,
            int firstNodeId,
            int secondNodeId,
            GardadexPlanSourceKey source,
            bool isCurveChord,
            bool isClosure)
        {
            Id = id;
            FirstNodeId = firstNodeId;
            SecondNodeId = secondNodeId;
            Source = source;
            IsCurveChord = isCurveChord;
            IsClosure = isClosure;
        }

        public int Id { get; }

        public int FirstNodeId { get; }

        public int SecondNodeId { get; }

        public bool IsActive { get; set; } = true;

        public GardadexPlanSourceKey Source { get; set; }

        public bool IsCurveChord { get; set; }

        public bool IsClosure { get; set; }
    }

    private readonly record struct BridgeAdjacency(int EdgeId, int ToNodeId);

    private readonly record struct EdgeKey(int FirstNodeId, int SecondNodeId);

    /// <summary>
    /// For example, tolerance 0.001 and x = 1.2345 give bucket 1234.
    /// </summary>
    private readonly record struct NodeBucket(long X, long Y)
    {
        public static NodeBucket From(GardadexPoint2 point, double tolerance)
            => new((long)Math.Floor(point.X / tolerance), (long)Math.Floor(point.Y / tolerance));
    }

    private sealed class SourceComparer : IComparer<GardadexPlanSourceKey>
    {
        public static SourceComparer Instance { get; } = new();

        /// <summary>
        /// Orders by object index, then segment index, then handle by ordinal comparison.
        /// </summary>
        public int Compare(GardadexPlanSourceKey first, GardadexPlanSourceKey second)
        {
            var index = first.SourceObjectIndex.CompareTo(second.SourceObjectIndex);
            if (index != 0) { return index; }
            var segment = first.SourceSegmentIndex.CompareTo(second.SourceSegmentIndex);
            return segment == 0
                ? StringComparer.Ordinal.Compare(first.SourceObjectHandle, second.SourceObjectHandle)
                : segment;
        }
    }

    private sealed class EndpointComparer : IComparer<GardadexPlanEndpointReference>
    {
        public static EndpointComparer Instance { get; } = new();

        /// <summary>
        /// Nulls sort first; otherwise references are ordered by source key, endpoint index, X and
        /// then Y.
        /// </summary>
        public int Compare(GardadexPlanEndpointReference? first, GardadexPlanEndpointReference? second)
        {
            if (ReferenceEquals(first, second)) { return 0; }
            if (first is null) { return -1; }
            if (second is null) { return 1; }
            var source = SourceComparer.Instance.Compare(first.Source, second.Source);
            if (source != 0) { return source; }
            var index = first.EndpointIndex.CompareTo(second.EndpointIndex);
            if (index != 0) { return index; }
            var x = first.Position.X.CompareTo(second.Position.X);
            return x == 0 ? first.Position.Y.CompareTo(second.Position.Y) : x;
        }
    }

    private readonly record struct DirectedEdgeKey(int FromNodeId, int ToNodeId, int EdgeId);

    private sealed record HalfEdge(
        int EdgeId,
        int FromNodeId,
        int ToNodeId,
        double Angle);

    /// <summary>
    /// Area is the ring's signed area, positive for kept rings; InteriorSample is the point used to
    /// find the parent ring.
    /// </summary>
    private sealed record FaceRing(
        IReadOnlyList<GardadexPoint2> Points,
        IReadOnlyList<GardadexPlanBoundaryEdge> BoundaryEdges,
        double Area,
        GardadexPoint2 InteriorSample);

    /// <summary>
    /// Orders rings by minimum X, minimum Y, area and vertex count, then vertex by vertex from each
    /// ring's lexicographically smallest starting vertex. Two rings with the same vertices in
    /// rotated order therefore compare equal.
    /// </summary>
    private sealed class FaceRingComparer : IComparer<FaceRing>
    {
        public static FaceRingComparer Instance { get; } = new();

        public int Compare(FaceRing? first, FaceRing? second)
        {
            if (ReferenceEquals(first, second)) { return 0; }
            if (first is null) { return -1; }
            if (second is null) { return 1; }
            var minX = first.Points.Min(point => point.X).CompareTo(second.Points.Min(point => point.X));
            if (minX != 0) { return minX; }
            var minY = first.Points.Min(point => point.Y).CompareTo(second.Points.Min(point => point.Y));
            if (minY != 0) { return minY; }
            var area = first.Area.CompareTo(second.Area);
            if (area != 0) { return area; }
            var count = first.Points.Count.CompareTo(second.Points.Count);
            if (count != 0) { return count; }
            var firstStart = CanonicalStart(first.Points);
            var secondStart = CanonicalStart(second.Points);
            for (var index = 0; index < first.Points.Count; index++)
            {
                var firstPoint = first.Points[(firstStart + index) % first.Points.Count];
                var secondPoint = second.Points[(secondStart + index) % second.Points.Count];
                var x = firstPoint.X.CompareTo(secondPoint.X);
                if (x != 0) { return x; }
                var y = firstPoint.Y.CompareTo(secondPoint.Y);
                if (y != 0) { return y; }
            }
            return 0;
        }

        /// <summary>
        /// Returns the rotation start whose vertex sequence is smallest by X, then Y, comparing
        /// each candidate against the best so far term by term.
        /// </summary>
        private static int CanonicalStart(IReadOnlyList<GardadexPoint2> points)
        {
            var best = 0;
            for (var candidate = 1; candidate < points.Count; candidate++)
            {
                for (var offset = 0; offset < points.Count; offset++)
                {
                    var candidatePoint = points[(candidate + offset) % points.Count];
                    var bestPoint = points[(best + offset) % points.Count];
                    var x = candidatePoint.X.CompareTo(bestPoint.X);
                    if (x < 0 || (x == 0 && candidatePoint.Y < bestPoint.Y))
                    {
                        best = candidate;
                        break;
                    }
                    if (x > 0 || candidatePoint.Y > bestPoint.Y) { break; }
                }
            }
            return best;
        }
    }
}
