/*
 * Judges each PI span of a feature line in plan view as straight, a circular-curve candidate,
 * non-circular, or too short to judge. Analyze first checks a PI-to-API ownership mapping against
 * the normalized point list. It then walks each span's run of owned API segments and gathers that
 * span's plan points, skipping repeats in XY. AnalyzeSpan measures how far the interior points
 * stray from the chord. It fits a circle through the endpoints and the worst point, then checks
 * every point's radial residual against a tolerance. Reconciliation problems return a failed
 * result with a reason code rather than throwing.
 */
using System;
using System.Collections.Generic;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap
{
    public static class GardadexFeatureLinePlanSpanCurveAnalyzer
    {
        public static GardadexFeatureLinePlanSpanCurveAnalysisResult Analyze(
            IReadOnlyList<GardadexPoint3> allPoints,
            GardadexFeatureLinePointIndexMapping pointMapping,
            bool isClosed,
            double pointTolerance)
        {
            if (allPoints == null) throw new ArgumentNullException(nameof(allPoints));
            if (pointMapping == null) throw new ArgumentNullException(nameof(pointMapping));
            // The tolerance is used as a distance threshold throughout and scales the derived
            // tolerances, so NaN, infinite, zero and negative values are rejected.
            if (!IsFinite(pointTolerance) || pointTolerance <= 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(pointTolerance));
            }
            if (!pointMapping.Succeeded)
            {
                return Failed("PI_TO_API_POINT_MAPPING_NOT_AVAILABLE");
            }
            // The closing repeat is dropped before counting, so a closed ring's segment count
            // equals its distinct points, as the mapping expects. An open line of 5 points has 4
            // segments. A closed line of 5 points whose last repeats the first becomes 4 points
            // and 4 segments.
            List<GardadexPoint3> points = NormalizeClosingPoint(allPoints, isClosed, pointTolerance);
            int segmentCount = isClosed ? points.Count : points.Count - 1;
            if (segmentCount <= 0 || segmentCount != pointMapping.AllPointSegmentCount)
            {
                return Failed("ALLPOINT_SEGMENT_COUNT_MISMATCH");
            }
            // The ownership list must hold one entry per API segment, naming the PI segment that
            // owns it.
            if (pointMapping.ApiSegmentOwners.Count != segmentCount)
            {
                return Failed("API_OWNER_COUNT_MISMATCH");
            }
            var results = new List<GardadexFeatureLinePlanSpanCurveAnalysis>(pointMapping.Spans.Count);
            foreach (GardadexFeatureLinePiSpanIndexMapping span in pointMapping.Spans)
            {
                int start = span.ApiSegmentIndex;
                // The span's first API segment must lie in range and belong to this span's PI
                // segment.
                if (start < 0 || start >= segmentCount
                    || pointMapping.ApiSegmentOwners[start] != span.PiSegmentIndex)
                {
                    return Failed("PI_SPAN_API_START_NOT_OWNED");
                }
                int count = 0;
                // The loop counts the contiguous run of segments owned by this PI. It stops at the
                // last segment and does not wrap, even on a closed line.
                while (start + count < segmentCount
                    && pointMapping.ApiSegmentOwners[start + count] == span.PiSegmentIndex)
                {
                    count++;
                }
                // A span with n elevation points between its PIs must cover n+1 API segments; two
                // elevation points mean three segments.
                if (count != span.ElevationPointCount + 1)
                {
                    return Failed("PI_SPAN_SEGMENT_COUNT_RECONCILIATION_FAILED");
                }
                // The list starts from the span's start point and adds the end of each owned
                // segment, wrapping to point 0 on a closed line. A point within tolerance in XY of
                // the last kept point is skipped, so elevation-only vertices add no zero-length
                // plan steps.
                var spanPoints = new List<GardadexPoint3>(count + 1) { points[start] };
                for (int i = 0; i < count; i++)
                {
                    GardadexPoint3 point = points[(start + i + 1) % points.Count];
                    if (!MatchesXy(point, spanPoints[spanPoints.Count - 1], pointTolerance))
                        spanPoints.Add(point);
                }
                results.Add(AnalyzeSpan(span, spanPoints, pointTolerance));
            }
            return new GardadexFeatureLinePlanSpanCurveAnalysisResult(true, null, results);
        }

        private static GardadexFeatureLinePlanSpanCurveAnalysis AnalyzeSpan(
            GardadexFeatureLinePiSpanIndexMapping span,
            List<GardadexPoint3> points,
            double pointTolerance)
        {
            double chord = DistanceXy(points[0], points[points.Count - 1]);
            // The tolerance is the larger of ten point tolerances and a relative term. With
            // tolerance 0.001 and a chord of 100, max(0.01, 1e-7) gives 0.01.
            double deviationTolerance = Math.Max(pointTolerance * 10d, chord * 1e-09);
            // With fewer than three distinct points there is no interior point to measure, and a
            // chord within tolerance is too short to judge, so the turn is reported as 0.
            if (points.Count < 3 || chord <= pointTolerance)
            {
                return Result(span, points.Count, chord, 0d, deviationTolerance,
                    0d, null, null, null, GardadexPlanSpanCurveEvidence.InsufficientPlanPoints);
            }
            int worstIndex = -1;
            double worst = 0d;
            for (int i = 1; i < points.Count - 1; i++)
            {
                double deviation = DistanceFromChord(points[i], points[0], points[points.Count - 1]);
                // Only a strictly larger deviation replaces the current worst, so the first
                // maximum wins. If every interior point lies exactly on the chord, worstIndex
                // stays -1.
                if (!(deviation <= worst)) { worst = deviation; worstIndex = i; }
            }
            double signedTurn = SignedTurn(points, pointTolerance);
            if (worstIndex < 0 || worst <= deviationTolerance)
            {
                return Result(span, points.Count, chord, worst, deviationTolerance, signedTurn,
                    null, null, null, GardadexPlanSpanCurveEvidence.StraightWithinTolerance);
            }
            // The fit fails when the three points are nearly collinear or the radius comes out
            // non-finite or zero.
            if (!TryFitCircle(points[0], points[worstIndex], points[points.Count - 1], out double cx, out double cy, out double radius))
            {
                return Result(span, points.Count, chord, worst, deviationTolerance, signedTurn,
                    null, null, null, GardadexPlanSpanCurveEvidence.NonCircularDeviation);
            }
            double residual = 0d;
            // The residual is the largest gap between any span point's distance from the centre
            // and the radius. The three defining points contribute roughly zero.
            foreach (GardadexPoint3 point in points)
            {
                double distance = Math.Sqrt((point.X - cx) * (point.X - cx) + (point.Y - cy) * (point.Y - cy));
                residual = Math.Max(residual, Math.Abs(distance - radius));
            }
            // With tolerance 0.001 and a radius of 500, max(0.05, 0.005) gives 0.05.
            double residualTolerance = Math.Max(pointTolerance * 50d, radius * 1e-05);
            return Result(span, points.Count, chord, worst, deviationTolerance, signedTurn,
                radius, residual, residualTolerance,
                residual <= residualTolerance
                    ? GardadexPlanSpanCurveEvidence.CircularCurveCandidate
                    : GardadexPlanSpanCurveEvidence.NonCircularDeviation);
        }

        private static GardadexFeatureLinePlanSpanCurveAnalysis Result(
            GardadexFeatureLinePiSpanIndexMapping span,
            int pointCount,
            double chordLength,
            double maximumDeviation,
            double deviationTolerance,
            double signedTurn,
            double? radius,
            double? maximumResidual,
            double? residualTolerance,
            GardadexPlanSpanCurveEvidence evidence)
        {
            return new GardadexFeatureLinePlanSpanCurveAnalysis(
                span.PiSegmentIndex,
                span.ApiSegmentIndex,
                span.ElevationPointCount,
                pointCount,
                chordLength,
                maximumDeviation,
                deviationTolerance,
                signedTurn,
                radius,
                maximumResidual,
                residualTolerance,
                evidence);
        }

        private static double DistanceFromChord(GardadexPoint3 point, GardadexPoint3 start, GardadexPoint3 end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A degenerate chord falls back to plain distance from the start point.
            if (length == 0d) return DistanceXy(point, start);
            // The cross product magnitude divided by the chord length is the perpendicular
            // distance to the infinite line through start and end, not to the segment.
            return Math.Abs(dx * (start.Y - point.Y) - (start.X - point.X) * dy) / length;
        }

        private static double SignedTurn(List<GardadexPoint3> points, double tolerance)
        {
            double turn = 0d;
            for (int i = 1; i < points.Count - 1; i++)
            {
                double vx1 = points[i].X - points[i - 1].X;
                double vy1 = points[i].Y - points[i - 1].Y;
                double vx2 = points[i + 1].X - points[i].X;
                double vy2 = points[i + 1].Y - points[i].Y;
                double length1 = Math.Sqrt(vx1 * vx1 + vy1 * vy1);
                double length2 = Math.Sqrt(vx2 * vx2 + vy2 * vy2);
                // Legs within tolerance are skipped so that near-duplicate points add no spurious
                // angles.
                if (length1 <= tolerance || length2 <= tolerance) continue;
                // atan2(cross, dot) gives the signed angle between consecutive legs, positive for
                // a counterclockwise turn. Heading east then north gives cross 1 and dot 0, which
                // is +π/2.
                turn += Math.Atan2(vx1 * vy2 - vy1 * vx2, vx1 * vx2 + vy1 * vy2);
            }
            return turn;
        }

        private static bool TryFitCircle(GardadexPoint3 first, GardadexPoint3 middle, GardadexPoint3 last,
            out double centerX, out double centerY, out double radius)
        {
            double d1x = middle.X - first.X; double d1y = middle.Y - first.Y;
            double d2x = last.X - first.X; double d2y = last.Y - first.Y;
            // This is twice the cross product of the two chords from the first point, and it is
            // near zero when the points are collinear.
            double denominator = 2d * (d1x * d2y - d2x * d1y);
            if (Math.Abs(denominator) <= 1e-18)
            {
                centerX = centerY = radius = 0d;
                return false;
            }
            double m1 = d1x * d1x + d1y * d1y;
            double m2 = d2x * d2x + d2y * d2y;
            // These are the centre's offsets from the first point. For (0,0), (1,1), (2,0): the
            // denominator is -4, m1 is 2 and m2 is 4, so ux is 1 and uy is 0, giving a centre of
            // (1,0) and a radius of 1.
            double ux = (m1 * d2y - m2 * d1y) / denominator;
            double uy = (d1x * m2 - d2x * m1) / denominator;
            centerX = first.X + ux; centerY = first.Y + uy;
            radius = Math.Sqrt((first.X - centerX) * (first.X - centerX) + (first.Y - centerY) * (first.Y - centerY));
            return IsFinite(radius) && radius > 0d;
        }

        private static List<GardadexPoint3> NormalizeClosingPoint(IReadOnlyList<GardadexPoint3> source, bool isClosed, double tolerance)
        {
            // A new list is built so that removing the closing point does not alter the caller's
            // list.
            var normalized = new List<GardadexPoint3>(source);
            if (isClosed && normalized.Count > 1
                && MatchesXy(normalized[0], normalized[normalized.Count - 1], tolerance))
            {
                normalized.RemoveAt(normalized.Count - 1);
            }
            return normalized;
        }

        private static bool MatchesXy(GardadexPoint3 first, GardadexPoint3 second, double tolerance)
        {
            return DistanceXy(first, second) <= tolerance;
        }

        private static double DistanceXy(GardadexPoint3 first, GardadexPoint3 second)
        {
            double dx = second.X - first.X;
            double dy = second.Y - first.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        private static GardadexFeatureLinePlanSpanCurveAnalysisResult Failed(string reason)
        {
            // A failed result carries an empty span list rather than null, so Spans and
            // CurveCandidates can still be enumerated.
            return new GardadexFeatureLinePlanSpanCurveAnalysisResult(false, reason, Array.Empty<GardadexFeatureLinePlanSpanCurveAnalysis>());
        }
    }
}
