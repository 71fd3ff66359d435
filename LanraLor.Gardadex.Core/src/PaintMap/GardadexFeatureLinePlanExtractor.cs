/*
 * Turns a feature line's ordered plan points into one plan primitive per segment. Each primitive
 * is keyed by source object index, handle and segment index, and holds a start point, an end point
 * and a bulge. On a closed line the last segment wraps back to the first point. When curveCount is
 * zero, readBulge is never called and every segment is straight. Otherwise readBulge is called
 * once per segment index, in order, and the number of nonzero bulges must equal curveCount or the
 * method throws.
 */
using System;
using System.Collections.Generic;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

public sealed record GardadexFeatureLinePlanExtractionResult(
    IReadOnlyList<GardadexPlanPrimitive> Primitives,
    int RawSegmentCount,
    int CurvedSegmentCount);

public static class GardadexFeatureLinePlanExtractor
{
    public static GardadexFeatureLinePlanExtractionResult Extract(
        IReadOnlyList<GardadexPoint2> piPoints,
        bool isClosed,
        int curveCount,
        double closureTolerance,
        int sourceObjectIndex,
        string sourceObjectHandle,
        Func<int, double> readBulge)
    {
        if (piPoints == null) throw new ArgumentNullException(nameof(piPoints));
        if (sourceObjectHandle == null) throw new ArgumentNullException(nameof(sourceObjectHandle));
        if (readBulge == null) throw new ArgumentNullException(nameof(readBulge));
        if (curveCount < 0) throw new ArgumentOutOfRangeException(nameof(curveCount));

        // On a closed line, a last point within closureTolerance of the first counts as a repeat
        // and is dropped; an open line keeps it as the end of its real last segment. Five points
        // ending where they began give four segments either way.
        var pointCount = isClosed ? NormalizedPointCount(piPoints, closureTolerance) : piPoints.Count;
        // Fewer than two points give zero segments, so both loops below are skipped and an empty
        // list is returned. A closed line has as many segments as points, and the modulo on the
        // end index makes its last segment run back to point 0.
        var rawSegmentCount = SegmentCount(pointCount, isClosed);
        var primitives = new List<GardadexPlanPrimitive>(rawSegmentCount);

        // A zero curve count is taken at its word: no bulge is read and CurvedSegmentCount is
        // reported as 0.
        if (curveCount == 0)
        {
            for (var segmentIndex = 0; segmentIndex < rawSegmentCount; segmentIndex++)
                primitives.Add(Primitive(
                    sourceObjectIndex,
                    sourceObjectHandle,
                    segmentIndex,
                    piPoints[segmentIndex],
                    piPoints[(segmentIndex + 1) % pointCount],
                    0d));
            return new GardadexFeatureLinePlanExtractionResult(primitives, rawSegmentCount, 0);
        }

        var actualCurveCount = 0;
        for (var segmentIndex = 0; segmentIndex < rawSegmentCount; segmentIndex++)
        {
            var bulge = readBulge(segmentIndex);
            // Only a magnitude above 1e-12 counts as a curve, yet the bulge is stored as read, so
            // a bulge of 1e-13 is kept on the primitive but left out of the count.
            if (Math.Abs(bulge) > 1e-12) actualCurveCount++;
            primitives.Add(Primitive(
                sourceObjectIndex,
                sourceObjectHandle,
                segmentIndex,
                piPoints[segmentIndex],
                piPoints[(segmentIndex + 1) % pointCount],
                bulge));
        }
        // The check runs only after every segment is built. For example, curveCount 2 with three
        // nonzero bulges throws, and no partial result is returned.
        if (actualCurveCount != curveCount)
            throw new InvalidOperationException("Resolved Feature Line bulges did not reconcile with CurvesCount.");

        return new GardadexFeatureLinePlanExtractionResult(primitives, rawSegmentCount, actualCurveCount);
    }

    private static GardadexPlanPrimitive Primitive(
        int objectIndex,
        string handle,
        int segmentIndex,
        GardadexPoint2 start,
        GardadexPoint2 end,
        double bulge) =>
        new(new GardadexPlanSourceKey(objectIndex, handle, segmentIndex), start, end, bulge);

    private static int NormalizedPointCount(IReadOnlyList<GardadexPoint2> points, double tolerance)
    {
        if (points.Count < 2) return points.Count;
        // With tolerance 0.01, a first point of (0,0) and a last point of (0.005,0) drop the count
        // by one.
        return GardadexPlanGeometry.Distance(points[0], points[points.Count - 1]) <= tolerance
            ? points.Count - 1
            : points.Count;
    }

    private static int SegmentCount(int pointCount, bool isClosed)
    {
        if (pointCount < 2) return 0;
        return isClosed ? pointCount : pointCount - 1;
    }
}
