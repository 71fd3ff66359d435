/*
 * Checks an authoritative bulge value for one plan curve against geometry rebuilt from the line's
 * own points. Reconcile cuts the candidate's span out of the point list, fits a circle through the
 * span's ends and the point farthest from their chord, and requires that circle's radius to agree
 * with both the declared radius and the fitted radius. It then sums the signed central angles
 * between successive points to get the sweep, derives the expected bulge as tan(sweep/4), and
 * compares it with the actual bulge. Finally it checks that the actual bulge and the candidate
 * chord length reproduce the declared radius. Invalid geometry is reported through a coded failure
 * reason rather than an exception.
 */
using System.Globalization;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Result of one reconciliation; coded failures carry 0 for ExpectedBulge and Tolerance, while a
/// bulge mismatch carries the computed expected bulge and tolerance.
/// </summary>
public sealed record GardadexFeatureLineBulgeGeometryReconciliation(
    bool Succeeded,
    string? FailureReason,
    double ExpectedBulge,
    double ActualBulge,
    double Tolerance);

public static class GardadexFeatureLineBulgeGeometryReconciler
{
    /// <summary>
    /// The stages must run in order: circle reconstruction needs at least three distinct points,
    /// and the sweep is measured around the reconstructed center.
    /// </summary>
    public static GardadexFeatureLineBulgeGeometryReconciliation Reconcile(
        IReadOnlyList<GardadexPoint3> allPoints, GardadexFeatureLinePointIndexMapping pointMapping,
        bool isClosed, double pointTolerance, GardadexFeatureLinePlanSpanCurveAnalysis candidate,
        double declaredRadius, double actualBulge)
    {
        if (allPoints is null) throw new ArgumentNullException(nameof(allPoints));
        if (pointMapping is null) throw new ArgumentNullException(nameof(pointMapping));
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        if (!IsFinitePositive(pointTolerance)) throw new ArgumentOutOfRangeException(nameof(pointTolerance));
        // A bad declared radius is reported as a failure, whereas a bad pointTolerance throws.
        if (!IsFinitePositive(declaredRadius)) return Failed("DECLARED_RADIUS_INVALID", actualBulge);
        // A bulge with magnitude at or below 1e-12 describes a straight segment, which has no
        // radius to reconcile.
        if (!IsFinite(actualBulge) || Math.Abs(actualBulge) <= 1e-12)
            return Failed("AUTHORITATIVE_BULGE_ZERO_OR_NONFINITE", actualBulge);
        if (candidate.FittedRadius is null || !IsFinitePositive(candidate.FittedRadius.Value))
            return Failed("FITTED_RADIUS_NOT_AVAILABLE", actualBulge);

        // Dropping the repeated closing point keeps the modulo walk below from visiting the same
        // location twice when a span wraps.
        var strippedPoints = NormalizeClosingPoint(allPoints, isClosed, pointTolerance);
        var span = pointMapping.Spans[candidate.PiSegmentIndex];
        // The span holds its start point, ElevationPointCount intermediate points and its end
        // point, so ElevationPointCount + 1 steps reach the end; 2 elevation points give 3 steps
        // and at most 4 points.
        var stepCount = span.ElevationPointCount + 1;
        var curvePoints = new List<GardadexPoint3> { strippedPoints[span.ApiSegmentIndex] };
        for (var i = 0; i < stepCount; i++)
        {
            // The modulo lets a span on a closed line wrap from the last point back to the first.
            var point = strippedPoints[(span.ApiSegmentIndex + i + 1) % strippedPoints.Count];
            // Points within pointTolerance in plan of the last kept point are skipped, so steps
            // that change only elevation add no zero-length chords.
            if (DistanceXy(point, curvePoints[^1]) > pointTolerance) curvePoints.Add(point);
        }
        if (curvePoints.Count < 3) return Failed("INSUFFICIENT_DISTINCT_PLAN_POINTS", actualBulge);

        // The interior point farthest from the end-to-end chord is used as the third circle point;
        // an index of -1, meaning all interior points lie on the chord, fails the check below.
        var maximumDeviationIndex = MaximumChordDeviationIndex(curvePoints);
        if (maximumDeviationIndex <= 0 || maximumDeviationIndex >= curvePoints.Count - 1 ||
            !TryFitCircle(curvePoints[0], curvePoints[maximumDeviationIndex], curvePoints[^1],
                out var centerX, out var centerY, out var reconstructedRadius))
            return Failed("CIRCULAR_CENTER_RECONSTRUCTION_FAILED", actualBulge);
        // The tolerance is 1e-4 of the radius with a floor of 1e-3: radius 50 allows 0.005, and
        // radius 5 allows 0.001.
        var radiusTolerance = Math.Max(1e-3, Math.Abs(declaredRadius) * 1e-4);
        if (Math.Abs(reconstructedRadius - declaredRadius) > radiusTolerance ||
            Math.Abs(reconstructedRadius - candidate.FittedRadius.Value) > radiusTolerance)
            return Failed("RECONSTRUCTED_RADIUS_MISMATCH", actualBulge);

        var reconstructedSweep = 0.0;
        // Per-step angles are summed, rather than measuring only the end points, so that sweeps
        // beyond half a turn are still counted correctly.
        for (var i = 0; i < curvePoints.Count - 1; i++)
        {
            var fromX = curvePoints[i].X - centerX; var fromY = curvePoints[i].Y - centerY;
            var toX = curvePoints[i + 1].X - centerX; var toY = curvePoints[i + 1].Y - centerY;
            var signedDelta = Math.Atan2(fromX * toY - fromY * toX, fromX * toX + fromY * toY);
            // A step of exactly ±π is a half-turn whose direction Atan2 cannot determine.
            if (!IsFinite(signedDelta) || Math.Abs(Math.Abs(signedDelta) - Math.PI) <= 1e-10)
                return Failed("AMBIGUOUS_CENTRAL_ANGLE_INTERVAL", actualBulge);
            reconstructedSweep += signedDelta;
        }
        // A sweep that cancels to nothing is rejected, as is a full turn or more.
        if (!IsFinite(reconstructedSweep) || Math.Abs(reconstructedSweep) <= 1e-12 || Math.Abs(reconstructedSweep) >= 2 * Math.PI)
            return Failed("RECONSTRUCTED_SWEEP_INVALID", actualBulge);
        // The sign is the turning direction and must match the candidate's signed turn; a
        // candidate turn of 0 never matches a nonzero sweep.
        if (Math.Sign(reconstructedSweep) != Math.Sign(candidate.SignedTurnRadians))
            return Failed("RECONSTRUCTED_SWEEP_DIRECTION_MISMATCH", actualBulge);

        // A quarter-circle sweep of π/2 gives tan(π/8) ≈ 0.414, and a semicircle gives 1; the sign
        // follows the sweep.
        var expectedBulge = Math.Tan(reconstructedSweep / 4.0);
        if (!IsFinite(expectedBulge) || Math.Abs(expectedBulge) <= 1e-12)
            return Failed("EXPECTED_BULGE_INVALID", actualBulge);
        // A relative tolerance of 1e-4 with a 1e-9 floor, so a bulge of 0.414 may differ by about
        // 0.0000414.
        var bulgeTolerance = Math.Max(1e-9, Math.Abs(expectedBulge) * 1e-4);
        // Both values are written in round-trip format with invariant culture, so the reason text
        // parses back to the exact doubles.
        if (Math.Abs(actualBulge - expectedBulge) > bulgeTolerance)
            return new(false,
                "EXPECTED=" + expectedBulge.ToString("R", CultureInfo.InvariantCulture) +
                ";ACTUAL=" + actualBulge.ToString("R", CultureInfo.InvariantCulture),
                expectedBulge, actualBulge, bulgeTolerance);

        // The radius for bulge b over chord c is c(1 + b²)/(4|b|): chord 10 with bulge 1 gives
        // 10·2/4 = 5, a semicircle. This uses the candidate's chord length, not the plan points.
        var expectedRadiusFromBulge = candidate.ChordLength * (1.0 + actualBulge * actualBulge) / (4.0 * Math.Abs(actualBulge));
        if (!IsFinitePositive(expectedRadiusFromBulge) ||
            Math.Abs(expectedRadiusFromBulge - declaredRadius) > radiusTolerance)
            return Failed("AUTHORITATIVE_BULGE_RADIUS_MISMATCH", actualBulge);
        return new(true, null, expectedBulge, actualBulge, bulgeTolerance);
    }

    /// <summary>
    /// Returns -1 when there are fewer than three points or no interior point lies off the chord; a
    /// tie keeps the earliest index, because only a strictly larger deviation replaces it.
    /// </summary>
    private static int MaximumChordDeviationIndex(List<GardadexPoint3> points)
    {
        var index = -1; var maximum = 0.0;
        for (var i = 1; i < points.Count - 1; i++)
        {
            var deviation = DistanceFromChord(points[i], points[0], points[^1]);
            if (deviation > maximum) { maximum = deviation; index = i; }
        }
        return index;
    }

    /// <summary>
    /// Computes the circumcircle of three plan points relative to first, so the center is first
    /// plus the solved offset; Z is ignored.
    /// </summary>
    private static bool TryFitCircle(GardadexPoint3 first, GardadexPoint3 middle, GardadexPoint3 last,
        out double centerX, out double centerY, out double radius)
    {
        var firstDx = middle.X - first.X; var firstDy = middle.Y - first.Y;
        var secondDx = last.X - first.X; var secondDy = last.Y - first.Y;
        var determinant = 2.0 * (firstDx * secondDy - secondDx * firstDy);
        // A near-zero determinant means the three points are collinear or coincident, so no circle
        // passes through them.
        if (Math.Abs(determinant) <= 1e-18) { centerX = centerY = radius = 0.0; return false; }
        var firstLengthSquared = firstDx * firstDx + firstDy * firstDy;
        var secondLengthSquared = secondDx * secondDx + secondDy * secondDy;
        var offsetX = (firstLengthSquared * secondDy - secondLengthSquared * firstDy) / determinant;
        var offsetY = (firstDx * secondLengthSquared - secondDx * firstLengthSquared) / determinant;
        centerX = first.X + offsetX; centerY = first.Y + offsetY;
        radius = Math.Sqrt((first.X - centerX) * (first.X - centerX) + (first.Y - centerY) * (first.Y - centerY));
        return IsFinitePositive(radius);
    }

    /// <summary>
    /// Gives the perpendicular plan distance to the line through start and end, as a cross product
    /// divided by chord length; a zero-length chord falls back to the plain distance from start.
    /// </summary>
    private static double DistanceFromChord(GardadexPoint3 point, GardadexPoint3 start, GardadexPoint3 end)
    {
        var x = end.X - start.X; var y = end.Y - start.Y;
        var denominator = Math.Sqrt(x * x + y * y);
        if (denominator == 0.0) return DistanceXy(point, start);
        return Math.Abs(x * (start.Y - point.Y) - (start.X - point.X) * y) / denominator;
    }

    /// <summary>
    /// Works on a copy, so the caller's list is not altered; an open line, or a closed one whose
    /// last point differs from its first, is returned unchanged.
    /// </summary>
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
    private static GardadexFeatureLineBulgeGeometryReconciliation Failed(string reason, double actual) => new(false, reason, 0.0, actual, 0.0);
}
