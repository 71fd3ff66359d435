/*
 * Provides the inclusive rectangles and the pure plan-geometry helpers behind point location.
 * LocateInCell runs LocateInRing on the outer ring and then on each inner ring. LocateInRing uses
 * even-odd ray casting, but before each crossing test it checks whether the point lies on that
 * edge. GardadexPaintMap.Locate first narrows candidate cells with a zero-size envelope at the
 * point, then calls LocateInCell on each candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Describes an inclusive two-dimensional rectangle.
/// </summary>
internal readonly record struct GardadexPlanEnvelope(
    double MinimumX,
    double MinimumY,
    double MaximumX,
    double MaximumY)
{
    /// <summary>
    /// Expands the rectangle by a linear distance on every side.
    /// </summary>
    public GardadexPlanEnvelope Expand(double distance)
    {
        // Distance is not checked, so a negative value pulls every side inward by that amount.
        return new GardadexPlanEnvelope(
            MinimumX - distance,
            MinimumY - distance,
            MaximumX + distance,
            MaximumY + distance);
    }

    /// <summary>
    /// Returns the envelope of an edge or other two-point figure.
    /// </summary>
    public static GardadexPlanEnvelope From(
        GardadexPoint2 first,
        GardadexPoint2 second)
    {
        // Sorting each axis makes the result independent of edge direction: (3,1) and (1,2) give
        // (1,1,3,2).
        return new GardadexPlanEnvelope(
            Math.Min(first.X, second.X),
            Math.Min(first.Y, second.Y),
            Math.Max(first.X, second.X),
            Math.Max(first.Y, second.Y));
    }

    /// <summary>
    /// Returns the envelope containing a non-empty point sequence.
    /// </summary>
    public static GardadexPlanEnvelope From(
        IReadOnlyList<GardadexPoint2> points)
    {
        if (points == null)
        {
            throw new ArgumentNullException(nameof(points));
        }

        // An empty list is rejected here with a specific message before Min and Max run.
        if (points.Count == 0)
        {
            throw new ArgumentException(
                "An envelope requires at least one point.",
                nameof(points));
        }

        // Each bound is a separate pass over the points, so the list is read four times.
        return new GardadexPlanEnvelope(
            points.Min(point => point.X),
            points.Min(point => point.Y),
            points.Max(point => point.X),
            points.Max(point => point.Y));
    }
}

/// <summary>
/// Performs immutable calculations on sampled plan geometry.
/// </summary>
internal static class GardadexPlanGeometry
{
    public static bool IsFinite(double value)
    {
        // Rejects NaN and both infinities, so every other double counts as finite.
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static bool IsFinitePositive(double value)
    {
        // NaN already fails the comparison, so IsFinite only has to exclude positive infinity
        // here.
        return value > 0.0 && IsFinite(value);
    }

    public static double Distance(GardadexPoint2 first, GardadexPoint2 second)
    {
        double x = second.X - first.X;
        double y = second.Y - first.Y;
        return Math.Sqrt((x * x) + (y * y));
    }

    public static double DistanceSquared(GardadexPoint2 first, GardadexPoint2 second)
    {
        double x = second.X - first.X;
        double y = second.Y - first.Y;
        // Skips the square root. For non-negative values this keeps the same ordering as Distance,
        // so it suits comparisons.
        return (x * x) + (y * y);
    }

    public static GardadexPoint2 Interpolate(
        GardadexPoint2 first,
        GardadexPoint2 second,
        double parameter)
    {
        // A parameter of 0 gives first and 1 gives second; values outside that range extrapolate.
        // For example, (0,0) to (4,2) at 0.5 gives (2,1).
        return new GardadexPoint2(
            first.X + ((second.X - first.X) * parameter),
            first.Y + ((second.Y - first.Y) * parameter));
    }

    /// <summary>
    /// Returns the z component of the cross product.
    /// </summary>
    public static double Cross(
        double firstX,
        double firstY,
        double secondX,
        double secondY)
    {
        // Positive when the second vector turns counter-clockwise from the first: (1,0) and (0,1)
        // give 1.
        return (firstX * secondY) - (firstY * secondX);
    }

    /// <summary>
    /// Returns the signed Cartesian area of a closed ring calculation sequence.
    /// </summary>
    public static double SignedArea(IReadOnlyList<GardadexPoint2> ring)
    {
        if (ring.Count == 0)
        {
            return 0.0;
        }

        // Shoelace terms are taken relative to the first vertex. The sum is the same
        // mathematically, but the multiplied values stay small when coordinates lie far from the
        // origin.
        GardadexPoint2 reference = ring[0];
        double doubledArea = 0.0;
        // Starting at the last index makes the first edge the closing edge. A repeated closing
        // vertex adds a zero-length edge that contributes nothing. The unit square listed
        // counter-clockwise gives +1.
        int previous = ring.Count - 1;

        for (int current = 0; current < ring.Count; current++)
        {
            GardadexPoint2 previousPoint = ring[previous];
            GardadexPoint2 currentPoint = ring[current];

            double px = previousPoint.X - reference.X;
            double py = previousPoint.Y - reference.Y;
            double cx = currentPoint.X - reference.X;
            double cy = currentPoint.Y - reference.Y;

            doubledArea += (px * cy) - (cx * py);
            previous = current;
        }

        return doubledArea * 0.5;
    }

    /// <summary>
    /// Locates a point in an outer ring with optional clockwise inner rings.
    /// </summary>
    public static GardadexPlanPointLocation LocateInCell(
        GardadexPoint2 point,
        GardadexPlanCell cell)
    {
        // Inner rings are checked only for points strictly inside the outer ring.
        GardadexPlanPointLocation outerLocation = LocateInRing(point, cell.OuterRing.Vertices);
        if (outerLocation == GardadexPlanPointLocation.Outside)
        {
            return outerLocation;
        }

        if (outerLocation == GardadexPlanPointLocation.Boundary)
        {
            return outerLocation;
        }

        // The first inner ring that touches the point decides the result: inside a void counts as
        // outside, and the void's edge counts as boundary.
        foreach (GardadexPlanRing innerRing in cell.InnerRings)
        {
            GardadexPlanPointLocation innerLocation = LocateInRing(point, innerRing.Vertices);
            if (innerLocation == GardadexPlanPointLocation.Boundary)
            {
                return innerLocation;
            }

            if (innerLocation == GardadexPlanPointLocation.Interior)
            {
                return GardadexPlanPointLocation.Outside;
            }
        }

        return GardadexPlanPointLocation.Interior;
    }

    public static GardadexPlanPointLocation LocateInRing(
        GardadexPoint2 point,
        IReadOnlyList<GardadexPoint2> ring)
    {
        // Each crossing of a ray toward +X flips the flag (even-odd rule).
        bool inside = false;
        int previous = ring.Count - 1;

        for (int current = 0; current < ring.Count; current++)
        {
            GardadexPoint2 previousPoint = ring[previous];
            GardadexPoint2 currentPoint = ring[current];

            // The edge test runs before the crossing test, so a point on any edge returns
            // Boundary, whatever crossings were counted earlier.
            if (IsOnSegment(point, previousPoint, currentPoint))
            {
                return GardadexPlanPointLocation.Boundary;
            }

            // The strict comparison counts a vertex on the scanline for only one of its two edges.
            // Horizontal edges never span, which keeps the division below from hitting a zero
            // denominator.
            bool spansScanline =
                (previousPoint.Y > point.Y) != (currentPoint.Y > point.Y);

            if (spansScanline)
            {
                double intersectionX =
                    previousPoint.X +
                    (((point.Y - previousPoint.Y) *
                      (currentPoint.X - previousPoint.X)) /
                     (currentPoint.Y - previousPoint.Y));

                if (point.X < intersectionX)
                {
                    inside = !inside;
                }
            }

            previous = current;
        }

        return inside
            ? GardadexPlanPointLocation.Interior
            : GardadexPlanPointLocation.Outside;
    }

    private static bool IsOnSegment(GardadexPoint2 point, GardadexPoint2 first, GardadexPoint2 second)
    {
        double dx = second.X - first.X;
        double dy = second.Y - first.Y;
        // The cross value is twice the triangle area. Its tolerance grows with the larger edge
        // extent, never below 1. For edge (0,0)-(10,0) and point (5,1e-10), cross is 1e-9, under
        // the limit of 1e-8.
        double cross = ((point.Y - first.Y) * dx) - ((point.X - first.X) * dy);
        double scale = Math.Max(1.0, Math.Max(Math.Abs(dx), Math.Abs(dy)));
        if (Math.Abs(cross) > 1e-9 * scale)
        {
            return false;
        }

        // A collinear point also has to fall inside the edge's bounding box, allowing an absolute
        // slack of 1e-9.
        return point.X >= Math.Min(first.X, second.X) - 1e-9 &&
               point.X <= Math.Max(first.X, second.X) + 1e-9 &&
               point.Y >= Math.Min(first.Y, second.Y) - 1e-9 &&
               point.Y <= Math.Max(first.Y, second.Y) + 1e-9;
    }
}
