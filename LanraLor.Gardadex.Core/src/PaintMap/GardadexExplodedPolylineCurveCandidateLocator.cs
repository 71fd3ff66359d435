/*
 * Checks an exploded, curve-free polyline against a FeatureLine's AllPoints sequence, finds the
 * AllPoints spans the polyline bends inside, and maps those spans to PI spans. Locate walks the
 * polyline vertices once and merges near-duplicate neighbours. It cuts the path into runs that
 * must end on each next AllPoint in order. A span covered by more than one part goes to
 * IsOrderedStraightSubdivision, and a span becomes a candidate only when an interior vertex leaves
 * the straight chord. All point comparisons use XY distance within the tolerance and ignore Z. A
 * break in the sequence returns a failed result with a reason code instead of throwing.
 */
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>Locates circular spans from the independent ordered polyline part sequence.</summary>
public static class GardadexExplodedPolylineCurveCandidateLocator
{
    /// <summary>Reconciles exploded polyline parts to AllPoints-owned PI spans.</summary>
    /// <param name="explodedPathVertices">Ordered XY vertices from one curve-free polyline part.</param>
    /// <param name="allPoints">Ordered XY FeatureLine AllPoints without any closing repeat.</param>
    /// <param name="pointMapping">Verified one-to-one PI-to-AllPoint topology.</param>
    /// <param name="isClosed">Whether AllPoints is a closed cycle.</param>
    /// <param name="tolerance">Finite positive XY tolerance in the same units.</param>
    /// <returns>All independently observable circular candidate spans.</returns>
    /// <exception cref="ArgumentNullException">A required argument is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The tolerance is invalid.</exception>
    public static GardadexExplodedPolylineCurveCandidates Locate(
        IReadOnlyList<GardadexPoint3> explodedPathVertices,
        IReadOnlyList<GardadexPoint3> allPoints,
        GardadexFeatureLinePointIndexMapping pointMapping,
        bool isClosed,
        double tolerance)
    {
        if (explodedPathVertices is null) throw new ArgumentNullException(nameof(explodedPathVertices));
        if (allPoints is null) throw new ArgumentNullException(nameof(allPoints));
        if (pointMapping is null) throw new ArgumentNullException(nameof(pointMapping));
        // NaN, infinite, zero and negative tolerances throw. Every later check returns a failed
        // result instead.
        if (!IsFinite(tolerance) || tolerance <= 0d) throw new ArgumentOutOfRangeException(nameof(tolerance));
        if (!pointMapping.Succeeded) return Failed("PI_TO_API_POINT_MAPPING_NOT_AVAILABLE");
        // Z must be finite as well, although every later comparison uses only X and Y.
        if (explodedPathVertices.Any(point => !IsFinite(point.X) || !IsFinite(point.Y) || !IsFinite(point.Z)) ||
            allPoints.Any(point => !IsFinite(point.X) || !IsFinite(point.Y) || !IsFinite(point.Z)))
            return Failed("NONFINITE_PATH_POINT");

        // A closed sequence that repeats its first point at the end loses that one repeat, and the
        // modulo wrap below closes the cycle instead. Example: closed A,B,C,A becomes A,B,C with 3
        // spans, the last running from C back to A.
        var allPointSequence = NormalizeClosingPoint(allPoints, isClosed, tolerance);
        int apiSegmentCount = isClosed ? allPointSequence.Count : allPointSequence.Count - 1;
        // The span count must equal the one the mapping was built for, so ApiSegmentOwners lines
        // up with these spans. An open sequence of one point gives zero spans and fails.
        if (apiSegmentCount <= 0 || pointMapping.AllPointSegmentCount != apiSegmentCount)
            return Failed("ALLPOINT_SEGMENT_COUNT_MISMATCH");
        // The polyline must start on AllPoint 0; no other starting point is searched for.
        if (explodedPathVertices.Count < 2 || !MatchesXy(explodedPathVertices[0], allPointSequence[0], tolerance))
            return Failed("EXPLODED_PATH_ORIGIN_MISMATCH");

        // Spans are completed in order, so these AllPoints span indices come out ascending.
        var candidateApi = new List<int>();
        var explodedParts = new List<int>(apiSegmentCount);
        // Index of the AllPoint the current span starts from.
        int nextAllPoint = 0;
        // Distinct vertices seen since that AllPoint, which equals the span's part count once it
        // ends.
        int partVertices = 0;
        // Path index of the vertex that matched the current span's start AllPoint.
        int subdivisionStart = 0;
        for (int vertex = 1; vertex < explodedPathVertices.Count; vertex++)
        {
            var point = explodedPathVertices[vertex];
            // A vertex within tolerance of the one before it counts as the same point, so repeated
            // joints between exploded parts add no parts.
            if (MatchesXy(point, explodedPathVertices[vertex - 1], tolerance)) continue;
            // A new distinct vertex after the last span has ended means the polyline runs past the
            // final AllPoint.
            if (nextAllPoint >= apiSegmentCount) return Failed("EXPLODED_PATH_CONTINUES_AFTER_ALLPOINT_SEQUENCE");
            partVertices++;
            // The modulo wraps the last span of a closed sequence back to AllPoint 0. Example:
            // open A,B,C with path A,p1,p2,B,C raises partVertices to 2 at p2. B makes it 3 and
            // closes span 0, and C closes span 1 with 1 part, giving explodedParts [3, 1].
            var expectedEnd = allPointSequence[(nextAllPoint + 1) % allPointSequence.Count];
            if (MatchesXy(point, expectedEnd, tolerance))
            {
                explodedParts.Add(partVertices);
                // A span made of one part is a straight segment and is never a candidate.
                if (partVertices > 1)
                {
                    var subdivided = IsOrderedStraightSubdivision(
                        explodedPathVertices, subdivisionStart, vertex,
                        allPointSequence[nextAllPoint], expectedEnd, tolerance);
                    if (subdivided is null) return Failed("EXPLODED_SUBDIVISION_INCONSISTENT");
                    // A straight, ordered subdivision is not a curve, so only an interior that
                    // leaves the chord marks the span.
                    if (!subdivided.Value) candidateApi.Add(nextAllPoint);
                }
                nextAllPoint++;
                partVertices = 0;
                // The matched end vertex becomes the first index of the next span's straightness
                // range.
                subdivisionStart = vertex;
            }
            else if (MatchesAnyAllPoint(point, allPointSequence, tolerance))
            {
                // A vertex on some other AllPoint before the expected one means points were
                // skipped or reordered. The expected end is tested first, so it wins when two
                // AllPoints lie within tolerance of each other.
                return Failed("EXPLODED_PATH_SKIPPED_EXPECTED_ALLPOINT");
            }
        }
        // Every span must be closed, and no distinct vertices may trail the last AllPoint. A path
        // that stops early leaves nextAllPoint short.
        if (nextAllPoint != apiSegmentCount || partVertices != 0)
            return Failed("EXPLODED_PATH_DID_NOT_RECONCILE_TO_ALLPOINTS");

        // Several API spans may map to the same PI span, so owners are deduplicated and sorted
        // into a stable order.
        int[] candidatePi = candidateApi
            .Select(index => pointMapping.ApiSegmentOwners[index])
            .Distinct()
            .OrderBy(index => index)
            .ToArray();
        return new GardadexExplodedPolylineCurveCandidates(
            true, null, candidatePi, candidateApi, explodedParts);
    }

    /// <summary>
    /// Failed results carry empty lists, so no partial spans are exposed.
    /// </summary>
    private static GardadexExplodedPolylineCurveCandidates Failed(string reason) =>
        new(false, reason, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>());

    /// <summary>
    /// Tests only the vertices strictly between path indices first and last. It returns true when
    /// they lie on the start-end chord in forward order and false when any leaves the chord by more
    /// than the tolerance. It returns null when the chord is too short or when collinear vertices
    /// step backwards or past the ends.
    /// </summary>
    private static bool? IsOrderedStraightSubdivision(
        IReadOnlyList<GardadexPoint3> path, int first, int last,
        GardadexPoint3 start, GardadexPoint3 end, double tolerance)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A chord no longer than the tolerance gives no usable direction.
        if (!IsFinite(length) || length <= tolerance) return null;
        double ux = dx / length;
        double uy = dy / length;
        double previous = 0d;
        bool collinear = true;
        bool ordered = true;
        for (int index = first + 1; index < last; index++)
        {
            double vx = path[index].X - start.X;
            double vy = path[index].Y - start.Y;
            // along is the vertex's projection onto the chord direction, and across is its
            // perpendicular distance, from the 2D cross product. Example: start (0,0), end (10,0)
            // and vertex (4,0.5) give along 4 and across 0.5.
            double along = vx * ux + vy * uy;
            double across = Math.Abs(vx * uy - vy * ux);
            if (!IsFinite(along) || !IsFinite(across)) return null;
            if (across > tolerance) collinear = false;
            // Tolerance slack at both ends and between steps lets small rounding back-steps pass
            // as ordered.
            if (along < -tolerance || along > length + tolerance || along < previous - tolerance)
                ordered = false;
            previous = along;
        }
        // Off-chord vertices give false whatever their order; only a straight but disordered run
        // is inconsistent.
        return collinear && !ordered ? null : collinear;
    }

    private static List<GardadexPoint3> NormalizeClosingPoint(
        IReadOnlyList<GardadexPoint3> source, bool isClosed, double tolerance)
    {
        var points = new List<GardadexPoint3>(source);
        // The input is copied first. Only one trailing repeat is removed, and only from closed
        // sequences of at least two points.
        if (isClosed && points.Count > 1 && MatchesXy(points[0], points[points.Count - 1], tolerance))
            points.RemoveAt(points.Count - 1);
        return points;
    }

    private static bool MatchesAnyAllPoint(
        GardadexPoint3 point, List<GardadexPoint3> allPoints, double tolerance)
    {
        for (int index = 0; index < allPoints.Count; index++)
        {
            if (MatchesXy(point, allPoints[index], tolerance)) return true;
        }
        return false;
    }

    /// <summary>
    /// Compares in the XY plane only and is inclusive at the tolerance; comparing squares avoids a
    /// square root.
    /// </summary>
    private static bool MatchesXy(GardadexPoint3 first, GardadexPoint3 second, double tolerance)
    {
        double dx = second.X - first.X;
        double dy = second.Y - first.Y;
        return dx * dx + dy * dy <= tolerance * tolerance;
    }
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>Independent circular-span geometry facts from an ordered polyline part sequence.</summary>
public sealed class GardadexExplodedPolylineCurveCandidates
{
    internal GardadexExplodedPolylineCurveCandidates(
        bool succeeded, string? failureReason,
        IReadOnlyList<int> candidatePiSegments, IReadOnlyList<int> candidateApiSegments,
        IReadOnlyList<int> explodedPartsPerApiSegment)
    {
        Succeeded = succeeded;
        FailureReason = failureReason;
        CandidatePiSegments = candidatePiSegments;
        CandidateApiSegments = candidateApiSegments;
        ExplodedPartsPerApiSegment = explodedPartsPerApiSegment;
    }

    /// <summary>Whether the polyline part sequence reconciled to all AllPoint spans.</summary>
    public bool Succeeded { get; }

    /// <summary>Closed machine reason when reconciliation failed.</summary>
    public string? FailureReason { get; }

    /// <summary>Polyline-verified nonlinear PI spans.</summary>
    public IReadOnlyList<int> CandidatePiSegments { get; }

    /// <summary>Mapped verified AllPoints spans.</summary>
    public IReadOnlyList<int> CandidateApiSegments { get; }

    /// <summary>Number of independent polyline parts owned by each AllPoints span.</summary>
    public IReadOnlyList<int> ExplodedPartsPerApiSegment { get; }
}
