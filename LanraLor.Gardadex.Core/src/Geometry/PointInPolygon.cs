/*
 * Tests whether a 2D point lies inside a polygon or on its boundary; the polygon is an ordered
 * vertex list that is implicitly closed from the last vertex back to the first. It runs an
 * even-odd ray cast toward positive X, but first checks each edge with a tolerance-based
 * on-segment test, so boundary points count as inside.
 */
using System;
using System.Collections.Generic;

using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Geometry;

internal static class PointInPolygon
{
    private const double Epsilon = 1.0e-9;

    public static bool ContainsInclusive(
        GardadexPoint2 point,
        IReadOnlyList<GardadexPoint2> polygon)
    {
        bool inside = false;
        // Starting at the last vertex makes the first edge the closing edge; an empty polygon
        // skips the loop and yields false.
        int previousIndex = polygon.Count - 1;

        for (int currentIndex = 0; currentIndex < polygon.Count; currentIndex++)
        {
            GardadexPoint2 previous = polygon[previousIndex];
            GardadexPoint2 current = polygon[currentIndex];

            if (IsOnSegment(point, previous, current))
            {
                return true;
            }

            // The strict comparison on both ends counts a vertex lying exactly on the scanline for
            // only one of its edges and excludes horizontal edges, so the division below never has
            // a zero denominator.
            bool spansScanline =
                (previous.Y > point.Y) != (current.Y > point.Y);

            if (spansScanline)
            {
                double intersectionX = previous.X +
                                       (point.Y - previous.Y) *
                                       (current.X - previous.X) /
                                       (current.Y - previous.Y);

                if (point.X < intersectionX)
                {
                    inside = !inside;
                }
            }

            previousIndex = currentIndex;
        }

        return inside;
    }

    private static bool IsOnSegment(
        GardadexPoint2 point,
        GardadexPoint2 a,
        GardadexPoint2 b)
    {
        double cross =
            (point.Y - a.Y) * (b.X - a.X) -
            (point.X - a.X) * (b.Y - a.Y);

        // The cross product grows with edge length, so the tolerance scales with the longer axis
        // extent but never drops below Epsilon.
        double scale = Math.Max(
            1.0,
            Math.Max(
                Math.Abs(b.X - a.X),
                Math.Abs(b.Y - a.Y)));

        if (Math.Abs(cross) > Epsilon * scale)
        {
            return false;
        }

        // The padded bounding box limits the match to the segment itself rather than its infinite
        // line.
        return point.X >= Math.Min(a.X, b.X) - Epsilon &&
               point.X <= Math.Max(a.X, b.X) + Epsilon &&
               point.Y >= Math.Min(a.Y, b.Y) - Epsilon &&
               point.Y <= Math.Max(a.Y, b.Y) + Epsilon;
    }
}
