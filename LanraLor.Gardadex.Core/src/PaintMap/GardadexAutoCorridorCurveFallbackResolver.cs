/*
 * Recovers one arc bulge per PI segment of an open feature line by cross-checking sampled native
 * corridor geometry against radii and bulges read through two callbacks. Resolve maps the source
 * points and finds the single native sample subpath that passes through every PI point in order.
 * It then detects which PI legs of that subpath bend along a circle, and their number must equal
 * the declared curve count. Radii and a capped number of bulges are read next, and each curve leg
 * must yield exactly one nonzero bulge. That bulge must reconcile with the declared radii, match
 * the turn direction and fit the native samples before it is stored; any failed check returns a
 * reason code with the counts reached so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

public static class GardadexAutoCorridorCurveFallbackResolver
{
    /// <summary>
    /// Bulges whose magnitude is at or below this are counted as straight when looking for the
    /// single nonzero bulge of a curve leg.
    /// </summary>
    private const double NonzeroBulgeTolerance = 1e-12;

    public static GardadexAutoCorridorCurveFallbackResolution Resolve(
        string sourceCode,
        int declaredCurveCount,
        IReadOnlyList<GardadexPoint3> piPoints,
        IReadOnlyList<GardadexPoint3> elevationPoints,
        IReadOnlyList<GardadexPoint3> allPoints,
        bool isClosed,
        IReadOnlyList<GardadexAutoCorridorNativeFeatureLineSample> nativeSamples,
        double pointTolerance,
        Func<int, double> readCurveRadius,
        Func<int, double> readBulge)
    {
        if (string.IsNullOrWhiteSpace(sourceCode))
            throw new ArgumentException("A source code is required.", nameof(sourceCode));
        if (declaredCurveCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(declaredCurveCount));
        if (piPoints == null) throw new ArgumentNullException(nameof(piPoints));
        if (elevationPoints == null) throw new ArgumentNullException(nameof(elevationPoints));
        if (allPoints == null) throw new ArgumentNullException(nameof(allPoints));
        if (nativeSamples == null) throw new ArgumentNullException(nameof(nativeSamples));
        if (readCurveRadius == null) throw new ArgumentNullException(nameof(readCurveRadius));
        if (readBulge == null) throw new ArgumentNullException(nameof(readBulge));
        if (!IsFinitePositive(pointTolerance))
            throw new ArgumentOutOfRangeException(nameof(pointTolerance));
        // Closed sequences are rejected here, so both mapping calls below pass isClosed: false.
        if (isClosed)
            return Failed("AUTO_CORRIDOR_NATIVE_FALLBACK_CLOSED_SEQUENCE_NOT_SUPPORTED");

        // The spans of this source mapping address the bulge reads (ApiSegmentIndex,
        // ElevationPointCount), and its PiSegmentCount sizes the result array.
        GardadexFeatureLinePointIndexMapping sourceMapping = GardadexFeatureLinePointIndexMapper.Map(
            piPoints,
            elevationPoints,
            allPoints,
            isClosed: false,
            pointTolerance);
        if (!sourceMapping.Succeeded)
            return Failed("SOURCE_POINT_MAPPING_FAILED:" + sourceMapping.FailureReason);

        // Only samples whose Code equals sourceCode ignoring case are tried, and one sample can
        // yield several matches from different start/end pairs. Zero matches and ambiguous matches
        // both fail, with the count in the reason.
        NativeMatch[] matches = nativeSamples
            .Where(sample => string.Equals(sample.Code, sourceCode, StringComparison.OrdinalIgnoreCase))
            .SelectMany(sample => Match(sample, piPoints, pointTolerance))
            .ToArray();
        if (matches.Length != 1)
            return Failed("NATIVE_CORRIDOR_FEATURE_LINE_MATCH_COUNT_" + matches.Length);

        NativeMatch match = matches[0];
        // Every subpath point that is not at a PI position is treated as a native elevation point,
        // so the native subpath can be mapped the same way as the source.
        var nativeElevationPoints = new List<GardadexPoint3>();
        var piNativeIndices = new HashSet<int>(match.PiNativeIndices);
        for (int index = 0; index < match.Subpath.Count; index++)
        {
            if (!piNativeIndices.Contains(index))
                nativeElevationPoints.Add(match.Subpath[index]);
        }

        GardadexFeatureLinePointIndexMapping nativeMapping = GardadexFeatureLinePointIndexMapper.Map(
            piPoints,
            nativeElevationPoints,
            match.Subpath,
            isClosed: false,
            pointTolerance);
        if (!nativeMapping.Succeeded)
            return Failed("NATIVE_SUBPATH_MAPPING_FAILED:" + nativeMapping.FailureReason);

        NativeCurveSpan[] nativeCurveSpans = LocateNativeCurveSpans(
            match.Subpath,
            nativeMapping,
            pointTolerance).ToArray();
        // The candidate count reported on this and later failures is the number of detected native
        // curve legs.
        if (nativeCurveSpans.Length != declaredCurveCount)
            return Failed("NATIVE_CIRCULAR_CANDIDATE_COUNT_MISMATCH", nativeCurveSpans.Length);

        double[] declaredRadii = new double[declaredCurveCount];
        int radiusCalls = 0;
        // radiusCalls counts only successful reads, so a throw at ordinal 2 reports 2 calls.
        for (int ordinal = 0; ordinal < declaredCurveCount; ordinal++)
        {
            try
            { declaredRadii[ordinal] = readCurveRadius(ordinal); radiusCalls++; }
            catch (Exception reason)
            { return Failed("GETCURVERADIUS_FAILED_AT_ORDINAL_" + ordinal + ":" + reason.Message, nativeCurveSpans.Length, radiusCalls); }
            if (!IsFinitePositive(declaredRadii[ordinal]))
                return Failed("GETCURVERADIUS_NONFINITE_OR_NONPOSITIVE_AT_ORDINAL_" + ordinal, nativeCurveSpans.Length, radiusCalls);
        }

        // This is the worst-case number of bulge reads, checked before any read is made. For
        // example, two curve legs with 3 and 5 elevation points need 4 + 6 = 10 reads.
        int maxBulgeCalls = nativeCurveSpans.Sum(candidate =>
            sourceMapping.Spans[candidate.PiSegmentIndex].ElevationPointCount + 1);
        if (maxBulgeCalls > GardadexFeatureLineBoundedBulgeResolver.MaximumGetBulgeCalls)
            return Failed("BOUNDED_GETBULGE_CALL_CAP_EXCEEDED:" + maxBulgeCalls + ">64", nativeCurveSpans.Length, radiusCalls);

        var authoritative = new List<(NativeCurveSpan Span, int ApiIndex, double Bulge)>();
        int bulgeCalls = 0;
        foreach (NativeCurveSpan span in nativeCurveSpans)
        {
            GardadexFeatureLinePiSpanIndexMapping mapping = sourceMapping.Spans[span.PiSegmentIndex];
            var nonzero = new List<(int Index, double Bulge)>();
            // Reads an inclusive index range. ApiSegmentIndex 4 with ElevationPointCount 2 reads
            // indices 4, 5 and 6.
            for (int index = mapping.ApiSegmentIndex;
                 index <= mapping.ApiSegmentIndex + mapping.ElevationPointCount;
                 index++)
            {
                double bulge;
                try { bulge = readBulge(index); bulgeCalls++; }
                catch (Exception reason)
                { return Failed("BOUNDED_GETBULGE_FAILED_AT_API_INDEX_" + index + ":" + reason.Message, nativeCurveSpans.Length, radiusCalls, bulgeCalls); }
                if (!IsFinite(bulge))
                    return Failed("BOUNDED_GETBULGE_NONFINITE_AT_API_INDEX_" + index, nativeCurveSpans.Length, radiusCalls, bulgeCalls);
                if (Math.Abs(bulge) > NonzeroBulgeTolerance)
                    nonzero.Add((index, bulge));
            }
            // A curve leg must carry exactly one nonzero bulge. Zero means the source has no arc
            // there, and more than one means the arc is split.
            if (nonzero.Count != 1)
                return Failed("AUTHORITATIVE_NONZERO_BULGE_COUNT_" + nonzero.Count + "_IN_PI_SPAN_" + span.PiSegmentIndex, nativeCurveSpans.Length, radiusCalls, bulgeCalls);
            authoritative.Add((span, nonzero[0].Index, nonzero[0].Bulge));
        }

        // Implied radii are listed in authoritative order, so FittedIndex in the reconciliation
        // matches is a position in that list, as used below.
        var reconciliation = GardadexFeatureLineRadiusMultisetReconciler.Reconcile(
            authoritative.Select(item => ImpliedRadius(
                piPoints[item.Span.PiSegmentIndex],
                piPoints[item.Span.PiSegmentIndex + 1],
                item.Bulge)).ToArray(),
            declaredRadii);
        if (!reconciliation.Succeeded)
            return Failed("AUTHORITATIVE_RADIUS_RECONCILIATION_FAILED:" + reconciliation.FailureReason, nativeCurveSpans.Length, radiusCalls, bulgeCalls);

        // PI segments without a detected curve keep a bulge of 0.0.
        var piSegmentBulges = new double[sourceMapping.PiSegmentCount];
        for (int index = 0; index < authoritative.Count; index++)
        {
            (NativeCurveSpan span, _, double bulge) = authoritative[index];
            // A positive native turn is counter-clockwise in XY, so the bulge sign must agree with
            // it.
            if (Math.Sign(bulge) != Math.Sign(span.SignedTurnRadians))
                return Failed("AUTHORITATIVE_BULGE_DIRECTION_MISMATCH_IN_PI_SPAN_" + span.PiSegmentIndex, nativeCurveSpans.Length, radiusCalls, bulgeCalls);
            // Single requires exactly one match entry for this fitted index, otherwise LINQ throws
            // instead of returning a failed resolution.
            GardadexFeatureLineRadiusMatch radiusMatch = reconciliation.Matches.Single(item => item.FittedIndex == index);
            // The samples are tested against the declared radius that reconciliation paired with
            // this bulge, not against the implied radius.
            if (!NativeSamplesMatchAuthority(
                    span.Points,
                    bulge,
                    radiusMatch.DeclaredRadius,
                    pointTolerance))
                return Failed("NATIVE_SAMPLE_GEOMETRY_MISMATCH_IN_PI_SPAN_" + span.PiSegmentIndex, nativeCurveSpans.Length, radiusCalls, bulgeCalls);
            piSegmentBulges[span.PiSegmentIndex] = bulge;
        }

        return new GardadexAutoCorridorCurveFallbackResolution(
            true,
            null,
            piSegmentBulges,
            nativeCurveSpans.Length,
            radiusCalls,
            bulgeCalls);
    }

    /// <summary>
    /// Yields every subpath of the sample that starts within tolerance of the first PI point, ends
    /// near the last one and passes each PI point once in order. Fewer sample points than PI
    /// points, or fewer than two PI points, yields nothing.
    /// </summary>
    private static IEnumerable<NativeMatch> Match(
        GardadexAutoCorridorNativeFeatureLineSample sample,
        IReadOnlyList<GardadexPoint3> piPoints,
        double tolerance)
    {
        if (sample.Points.Count < piPoints.Count || piPoints.Count < 2)
            yield break;
        int[] starts = MatchingIndices(piPoints[0], sample.Points, tolerance);
        int[] ends = MatchingIndices(piPoints[piPoints.Count - 1], sample.Points, tolerance);
        foreach (int start in starts)
        foreach (int stop in ends)
        {
            if (start == stop)
                continue;
            // Walking toward stop in either direction lets a sample stored in reverse order still
            // match.
            int direction = stop > start ? 1 : -1;
            var subpath = new List<GardadexPoint3>();
            for (int index = start; ; index += direction)
            {
                subpath.Add(sample.Points[index]);
                if (index == stop)
                    break;
            }
            var positions = new List<int>(piPoints.Count);
            int previous = -1;
            bool ordered = true;
            foreach (GardadexPoint3 point in piPoints)
            {
                // Each PI point must hit exactly one subpath index after the previous hit. This
                // forces strictly increasing positions and rejects a PI point that appears twice
                // further along.
                int[] next = MatchingIndices(point, subpath, tolerance)
                    .Where(index => index > previous).ToArray();
                if (next.Length != 1) { ordered = false; break; }
                previous = next[0];
                positions.Add(previous);
            }
            // The first and last PI points must sit at the subpath ends, not merely near them.
            if (ordered && positions[0] == 0 && positions[positions.Count - 1] == subpath.Count - 1)
                yield return new NativeMatch(sample.Identity, subpath, positions);
        }
    }

    /// <summary>
    /// Yields a leg only when its points bend measurably, lie on a fitted circle within tolerance
    /// and turn by a nonzero amount. Straight or irregular legs are skipped.
    /// </summary>
    private static IEnumerable<NativeCurveSpan> LocateNativeCurveSpans(
        IReadOnlyList<GardadexPoint3> points,
        GardadexFeatureLinePointIndexMapping mapping,
        double tolerance)
    {
        foreach (GardadexFeatureLinePiSpanIndexMapping span in mapping.Spans)
        {
            // The segment holds ElevationPointCount + 2 points. With no elevation points it has 2
            // and is skipped below as straight.
            int count = span.ElevationPointCount + 1;
            var segment = new List<GardadexPoint3>(count + 1)
            {
                points[span.ApiSegmentIndex]
            };
            for (int index = 0; index < count; index++)
                segment.Add(points[span.ApiSegmentIndex + index + 1]);
            if (segment.Count < 3)
                continue;
            int apex = MaximumDeviationIndex(segment);
            // Becomes -1 when no interior point deviates from the chord at all.
            if (apex < 1)
                continue;
            double chord = Distance(segment[0], segment[segment.Count - 1]);
            // The apex must stand off the chord by more than max(10 × tolerance, chord × 1e-9).
            // With tolerance 0.01 the threshold is 0.1.
            if (DistanceFromChord(segment[apex], segment[0], segment[segment.Count - 1]) <= Math.Max(tolerance * 10.0, chord * 1e-9))
                continue;
            // The circle passes through the two ends and the apex, and every segment point must
            // lie within the residual tolerance of its radius.
            if (!TryFitCircle(segment[0], segment[apex], segment[segment.Count - 1], out double centerX, out double centerY, out double radius)
                || segment.Max(point => Math.Abs(Math.Sqrt(
                    ((point.X - centerX) * (point.X - centerX)) +
                    ((point.Y - centerY) * (point.Y - centerY))) - radius)) > NativeResidualTolerance(radius, tolerance))
                continue;
            double turn = SignedTurn(segment, tolerance);
            if (Math.Abs(turn) <= 1e-10)
                continue;
            yield return new NativeCurveSpan(span.PiSegmentIndex, segment, turn);
        }
    }

    private static bool NativeSamplesMatchAuthority(
        IReadOnlyList<GardadexPoint3> points,
        double bulge,
        double declaredRadius,
        double tolerance)
    {
        GardadexPoint3 first = points[0];
        GardadexPoint3 last = points[points.Count - 1];
        double dx = last.X - first.X;
        double dy = last.Y - first.Y;
        double chord = Math.Sqrt((dx * dx) + (dy * dy));
        if (chord <= tolerance)
            return false;
        // Signed offset from the chord midpoint to the arc centre along the left normal (-dy,
        // dx)/chord. Bulge 1 gives 0, a semicircle. Chord 10 with bulge 0.5 gives 10 × 0.75 / 2 =
        // 3.75, matching √(6.25² − 5²). It is only reached with bulges above the nonzero
        // tolerance.
        double sagitta = chord * (1.0 - (bulge * bulge)) / (4.0 * bulge);
        double centerX = ((first.X + last.X) * 0.5) + ((-dy / chord) * sagitta);
        double centerY = ((first.Y + last.Y) * 0.5) + ((dx / chord) * sagitta);
        return points.Max(point => Math.Abs(Math.Sqrt(
            ((point.X - centerX) * (point.X - centerX)) +
            ((point.Y - centerY) * (point.Y - centerY))) - declaredRadius))
            <= NativeResidualTolerance(declaredRadius, tolerance);
    }

    /// <summary>
    /// Point tolerance 0.001 and radius 100 give max(0.25, 0.1) = 0.25.
    /// </summary>
    private static double NativeResidualTolerance(double radius, double pointTolerance)
        => Math.Max(pointTolerance * 250.0, radius * 0.001);

    /// <summary>
    /// Radius from chord and bulge. Chord 10 with bulge 1 gives 5, and with bulge 0.5 it gives 10 ×
    /// 1.25 / 2 = 6.25.
    /// </summary>
    private static double ImpliedRadius(GardadexPoint3 first, GardadexPoint3 last, double bulge)
        => Distance(first, last) * (1.0 + (bulge * bulge)) / (4.0 * Math.Abs(bulge));

    /// <summary>
    /// Returns the interior index farthest from the first-to-last chord. Ties keep the earlier
    /// index.
    /// </summary>
    private static int MaximumDeviationIndex(List<GardadexPoint3> points)
    {
        int result = -1;
        double maximum = 0.0;
        for (int index = 1; index < points.Count - 1; index++)
        {
            double deviation = DistanceFromChord(points[index], points[0], points[points.Count - 1]);
            if (deviation <= maximum)
                continue;
            maximum = deviation;
            result = index;
        }
        return result;
    }

    /// <summary>
    /// Sums signed angles between consecutive legs in XY, skipping vertices with a leg no longer
    /// than tolerance. For (0,0), (1,1), (2,0) the cross product is −2 and the dot product 0, so
    /// the turn is −π/2 (clockwise).
    /// </summary>
    private static double SignedTurn(List<GardadexPoint3> points, double tolerance)
    {
        double turn = 0.0;
        for (int index = 1; index < points.Count - 1; index++)
        {
            double inX = points[index].X - points[index - 1].X;
            double inY = points[index].Y - points[index - 1].Y;
            double outX = points[index + 1].X - points[index].X;
            double outY = points[index + 1].Y - points[index].Y;
            if (Math.Sqrt((inX * inX) + (inY * inY)) <= tolerance ||
                Math.Sqrt((outX * outX) + (outY * outY)) <= tolerance)
                continue;
            turn += Math.Atan2((inX * outY) - (inY * outX), (inX * outX) + (inY * outY));
        }
        return turn;
    }

    /// <summary>
    /// Circumcircle of three XY points, computed relative to first. A near-zero determinant means
    /// the points are collinear. For (0,0), (1,1), (2,0) the centre is (1,0) and the radius is 1.
    /// </summary>
    private static bool TryFitCircle(
        GardadexPoint3 first,
        GardadexPoint3 middle,
        GardadexPoint3 last,
        out double centerX,
        out double centerY,
        out double radius)
    {
        double ax = middle.X - first.X, ay = middle.Y - first.Y;
        double bx = last.X - first.X, by = last.Y - first.Y;
        double determinant = 2.0 * ((ax * by) - (bx * ay));
        if (Math.Abs(determinant) <= 1e-18) { centerX = centerY = radius = 0; return false; }
        double aLength = (ax * ax) + (ay * ay);
        double bLength = (bx * bx) + (by * by);
        centerX = first.X + (((aLength * by) - (bLength * ay)) / determinant);
        centerY = first.Y + (((ax * bLength) - (bx * aLength)) / determinant);
        radius = Math.Sqrt(((first.X - centerX) * (first.X - centerX)) +
                           ((first.Y - centerY) * (first.Y - centerY)));
        return IsFinitePositive(radius);
    }

    /// <summary>
    /// Perpendicular XY distance from the line through start and end. A zero-length chord falls
    /// back to the distance from start.
    /// </summary>
    private static double DistanceFromChord(GardadexPoint3 point, GardadexPoint3 start, GardadexPoint3 end)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        return length == 0.0
            ? Distance(point, start)
            : Math.Abs((dx * (start.Y - point.Y)) - ((start.X - point.X) * dy)) / length;
    }

    /// <summary>
    /// Uses full 3D distance, so sample and PI points must also agree in Z to match.
    /// </summary>
    private static int[] MatchingIndices(
        GardadexPoint3 point,
        IReadOnlyList<GardadexPoint3> candidates,
        double tolerance)
        => Enumerable.Range(0, candidates.Count)
            .Where(index => Distance3d(point, candidates[index]) <= tolerance)
            .ToArray();

    private static double Distance(GardadexPoint3 first, GardadexPoint3 second)
    {
        double dx = second.X - first.X, dy = second.Y - first.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private static double Distance3d(GardadexPoint3 first, GardadexPoint3 second)
    {
        double dx = second.X - first.X, dy = second.Y - first.Y, dz = second.Z - first.Z;
        return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
    }

    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool IsFinitePositive(double value)
        => IsFinite(value) && value > 0.0;

    /// <summary>
    /// Failures carry an empty bulge array and whatever counts were reached, which default to zero.
    /// </summary>
    private static GardadexAutoCorridorCurveFallbackResolution Failed(
        string reason,
        int candidateCount = 0,
        int radiusCalls = 0,
        int bulgeCalls = 0)
        => new(false, reason, Array.Empty<double>(), candidateCount, radiusCalls, bulgeCalls);

    /// <summary>
    /// PiNativeIndices are the strictly increasing positions of the PI points within Subpath.
    /// </summary>
    private sealed record NativeMatch(
        string Identity,
        IReadOnlyList<GardadexPoint3> Subpath,
        IReadOnlyList<int> PiNativeIndices);

    /// <summary>
    /// Points holds the leg's native subpath points from one PI point to the next, and
    /// SignedTurnRadians is their summed XY turn.
    /// </summary>
    private sealed record NativeCurveSpan(
        int PiSegmentIndex,
        IReadOnlyList<GardadexPoint3> Points,
        double SignedTurnRadians);
}
