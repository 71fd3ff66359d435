/*
 * Resolves plan-curve bulges for a feature line whose PI segments map one-to-one onto its API
 * segments, reading values through caller-supplied callbacks. Resolve first proves the identity
 * mapping segment by segment and caps the line at 64 segments. It then reads one radius per
 * declared curve and one bulge per segment. Each nonzero bulge, together with its segment's plan
 * chord, yields a radius; the count of these must equal the declared curve count, and the radii
 * must reconcile with the radii that were read. Results are placed at the owning PI index, and
 * every outcome reports how many callback calls completed.
 */
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// PiSegmentBulges holds one bulge per PI segment, with 0 for straight segments; on failure both
/// lists are empty and only the call counts carry information.
/// </summary>
public sealed record GardadexFeatureLineIdentityMappedBulgeFallbackResolution(
    bool Succeeded,
    string? FailureReason,
    IReadOnlyList<double> PiSegmentBulges,
    IReadOnlyList<GardadexFeatureLineResolvedCurve> Curves,
    int CompletedGetCurveRadiusCalls,
    int CompletedGetBulgeCalls);

public static class GardadexFeatureLineIdentityMappedBulgeFallbackResolver
{
    /// <summary>
    /// Bounds the number of readBulge calls, since one call is made per segment.
    /// </summary>
    private const int MaximumIdentitySegmentCount = 64;
    private const double NonzeroBulgeTolerance = 1e-12;

    public static GardadexFeatureLineIdentityMappedBulgeFallbackResolution Resolve(
        int declaredCurveCount,
        IReadOnlyList<GardadexPoint3> allPoints,
        GardadexFeatureLinePointIndexMapping pointMapping,
        bool isClosed,
        double pointTolerance,
        Func<int, double> readCurveRadius,
        Func<int, double> readBulge)
    {
        if (declaredCurveCount <= 0) throw new ArgumentOutOfRangeException(nameof(declaredCurveCount));
        if (allPoints is null) throw new ArgumentNullException(nameof(allPoints));
        if (pointMapping is null) throw new ArgumentNullException(nameof(pointMapping));
        if (!IsFinitePositive(pointTolerance)) throw new ArgumentOutOfRangeException(nameof(pointTolerance));
        if (readCurveRadius is null) throw new ArgumentNullException(nameof(readCurveRadius));
        if (readBulge is null) throw new ArgumentNullException(nameof(readBulge));

        // The mapping's own failure reason is appended after the colon.
        if (!pointMapping.Succeeded)
            return Failed("PI_TO_API_ORDERED_POINT_MAP_FAILED:" + pointMapping.FailureReason);
        // Identity requires equal PI and API segment counts, one span per PI segment and one owner
        // per API segment.
        if (pointMapping.PiSegmentCount != pointMapping.AllPointSegmentCount ||
            pointMapping.Spans.Count != pointMapping.PiSegmentCount ||
            pointMapping.ApiSegmentOwners.Count != pointMapping.AllPointSegmentCount)
            return Failed("PI_AND_API_SEGMENT_COUNTS_NOT_IDENTICAL");
        for (var index = 0; index < pointMapping.PiSegmentCount; index++)
        {
            var span = pointMapping.Spans[index];
            // Each span must start at the API index equal to its PI index, hold no elevation
            // points and be owned by that same index; PI 3 mapping to API 4 fails at index 3.
            if (span.PiSegmentIndex != index || span.ApiSegmentIndex != index ||
                span.ElevationPointCount != 0 || pointMapping.ApiSegmentOwners[index] != index)
                return Failed("PI_TO_API_SEGMENT_IDENTITY_NOT_PROVEN_AT_PI_INDEX_" + index);
        }

        var segmentCount = pointMapping.AllPointSegmentCount;
        // This is checked before any callback runs, so a line over the cap reports zero calls.
        if (segmentCount > MaximumIdentitySegmentCount)
            return Failed("IDENTITY_MAPPED_GETBULGE_CALL_CAP_EXCEEDED:" + segmentCount + ">" + MaximumIdentitySegmentCount);
        if (declaredCurveCount > segmentCount)
            return Failed("DECLARED_CURVE_COUNT_EXCEEDS_IDENTITY_MAPPED_SEGMENT_COUNT");

        var stripped = NormalizeClosingPoint(allPoints, isClosed, pointTolerance);
        // After the repeated closing point is dropped, a closed line has as many segments as
        // points and an open line one fewer: 5 points give 5 closed segments or 4 open ones.
        if ((isClosed ? stripped.Count : stripped.Count - 1) != segmentCount)
            return Failed("ALLPOINT_SEGMENT_COUNT_MISMATCH");

        var radii = new double[declaredCurveCount];
        var radiusCalls = 0;
        // All radii are read before any bulge, and the loop stops at the first failure.
        for (var ordinal = 0; ordinal < declaredCurveCount; ordinal++)
        {
            // The counter advances only after the callback returns, so a throw at ordinal 2
            // reports 2 completed calls.
            try { radii[ordinal] = readCurveRadius(ordinal); radiusCalls++; }
            catch (Exception exception)
            {
                return Failed("GETCURVERADIUS_FAILED_AT_ORDINAL_" + ordinal + ":" + exception.Message, radiusCalls);
            }

            if (!IsFinitePositive(radii[ordinal]))
                return Failed("GETCURVERADIUS_NONFINITE_OR_NONPOSITIVE_AT_ORDINAL_" + ordinal, radiusCalls);
        }

        var authoritativeCurves = new List<(int ApiIndex, double Bulge, double Radius)>();
        var bulgeCalls = 0;
        // Every API segment is read, because which segments are curves is known only from their
        // bulges.
        for (var apiIndex = 0; apiIndex < segmentCount; apiIndex++)
        {
            double bulge;
            try { bulge = readBulge(apiIndex); bulgeCalls++; }
            catch (Exception exception)
            {
                return Failed("IDENTITY_MAPPED_GETBULGE_FAILED_AT_API_INDEX_" + apiIndex + ":" + exception.Message,
                    radiusCalls, bulgeCalls);
            }

            if (!IsFinite(bulge))
                return Failed("IDENTITY_MAPPED_GETBULGE_NONFINITE_AT_API_INDEX_" + apiIndex,
                    radiusCalls, bulgeCalls);
            // Near-zero bulges mark straight segments and are skipped without a chord or radius
            // check.
            if (Math.Abs(bulge) <= NonzeroBulgeTolerance) continue;

            var start = stripped[apiIndex];
            // The modulo gives the closing segment of a closed line, running from the last point
            // back to the first.
            var end = stripped[(apiIndex + 1) % stripped.Count];
            var chord = DistanceXy(start, end);
            if (!IsFinitePositive(chord) || chord <= pointTolerance)
                return Failed("IDENTITY_MAPPED_AUTHORITY_CHORD_INVALID_AT_API_INDEX_" + apiIndex,
                    radiusCalls, bulgeCalls);
            // The radius for bulge b and chord c is c(1 + b²)/(4|b|); chord 8 with bulge 0.5 gives
            // 8·1.25/2 = 5.
            var radius = chord * (1.0 + bulge * bulge) / (4.0 * Math.Abs(bulge));
            if (!IsFinitePositive(radius))
                return Failed("IDENTITY_MAPPED_AUTHORITY_RADIUS_INVALID_AT_API_INDEX_" + apiIndex,
                    radiusCalls, bulgeCalls);

            authoritativeCurves.Add((apiIndex, bulge, radius));
            // This is checked after each addition, so reading stops at the first surplus curve;
            // with 2 declared curves, a third nonzero bulge at API index 5 fails after 6 bulge
            // calls.
            if (authoritativeCurves.Count > declaredCurveCount)
                return Failed("IDENTITY_MAPPED_AUTHORITATIVE_NONZERO_BULGE_COUNT_EXCEEDS_DECLARED_" + declaredCurveCount,
                    radiusCalls, bulgeCalls);
        }
        if (authoritativeCurves.Count != declaredCurveCount)
            return Failed("IDENTITY_MAPPED_AUTHORITATIVE_NONZERO_BULGE_COUNT_" + authoritativeCurves.Count +
                "_DOES_NOT_EQUAL_DECLARED_" + declaredCurveCount, radiusCalls, bulgeCalls);

        // Radii derived from bulges, in API order, are compared with radii read by curve ordinal;
        // GardadexFeatureLineRadiusMultisetReconciler decides whether the two sets agree.
        var radiusMultiset = GardadexFeatureLineRadiusMultisetReconciler.Reconcile(
            authoritativeCurves.Select(item => item.Radius).ToArray(), radii);
        if (!radiusMultiset.Succeeded)
            return Failed("IDENTITY_MAPPED_AUTHORITY_RADIUS_RECONCILIATION_FAILED:" + radiusMultiset.FailureReason,
                radiusCalls, bulgeCalls);

        // Segments without an authoritative curve keep the default bulge of 0.
        var piBulges = new double[pointMapping.PiSegmentCount];
        var curves = new List<GardadexFeatureLineResolvedCurve>(authoritativeCurves.Count);
        foreach (var item in authoritativeCurves)
        {
            // Under the proven identity the owner equals the API index, but the lookup still goes
            // through ApiSegmentOwners.
            var piIndex = pointMapping.ApiSegmentOwners[item.ApiIndex];
            piBulges[piIndex] = item.Bulge;
            curves.Add(new(piIndex, item.ApiIndex, item.Bulge));
        }
        return new(true, null, piBulges, curves, radiusCalls, bulgeCalls);
    }

    private static List<GardadexPoint3> NormalizeClosingPoint(IReadOnlyList<GardadexPoint3> source, bool isClosed, double tolerance)
    {
        var result = new List<GardadexPoint3>(source);
        if (isClosed && result.Count > 1 && DistanceXy(result[0], result[^1]) <= tolerance) result.RemoveAt(result.Count - 1);
        return result;
    }

    private static double DistanceXy(GardadexPoint3 first, GardadexPoint3 second)
    {
        var x = second.X - first.X; var y = second.Y - first.Y;
        return Math.Sqrt(x * x + y * y);
    }
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool IsFinitePositive(double value) => IsFinite(value) && value > 0.0;
    /// <summary>
    /// Call counts default to 0 for failures raised before any callback runs.
    /// </summary>
    private static GardadexFeatureLineIdentityMappedBulgeFallbackResolution Failed(
        string reason, int completedRadiusCalls = 0, int completedBulgeCalls = 0)
        => new(false, reason, Array.Empty<double>(), Array.Empty<GardadexFeatureLineResolvedCurve>(),
            completedRadiusCalls, completedBulgeCalls);
}
