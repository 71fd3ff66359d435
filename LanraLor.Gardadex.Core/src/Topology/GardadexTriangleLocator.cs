/*
 * Indexes every triangle's XY bounding box in a spatial grid once, at construction, and then
 * answers point queries against that grid. Locate searches a square of half-width tolerance around
 * the point, tests each candidate with sign-based containment that includes the edges, and treats
 * a containing triangle whose nearest edge is within tolerance as an edge or vertex pick. It
 * throws for non-finite coordinates, for any edge or vertex pick, for no match and for more than
 * one match. A returned id is therefore the one triangle that contains the point with clearance
 * greater than the tolerance from all of its edges.
 */
using System;
using System.Collections.Generic;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>Locates a world point in exactly one visible triangle, preventing ambiguous shared-edge hits.</summary>
    public sealed class GardadexTriangleLocator
    {
        private readonly GardadexTinGraph _graph;
        private readonly double _tolerance;
        private readonly GardadexSpatialGrid _index;

        /// <summary>Creates a locator whose inclusive containment uses the supplied positive distance tolerance.</summary>
        public GardadexTriangleLocator(GardadexTinGraph graph, double tolerance)
        {
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));
            // The tolerance serves both as the query half-width and as the required clearance from
            // edges, so it must be positive and finite.
            if (!IsFinitePositive(tolerance)) { throw new ArgumentOutOfRangeException(nameof(tolerance)); }
            _tolerance = tolerance; _index = BuildIndex(graph);
        }

        /// <summary>Returns the unique triangle id containing <paramref name="point"/>, within the strict tolerance.</summary>
        public int Locate(GardadexPoint2 point)
        {
            if (!IsFinite(point.X) || !IsFinite(point.Y))
            { throw new GardadexTopologyValidationException("The seed point contains a non-finite coordinate."); }
            // The edge flag is only set, never cleared, so a single near-edge hit rejects the pick
            // even when another candidate holds the point cleanly.
            var matches = new List<int>(2); bool edgeOrVertex = false;
            // For example, point (10, 5) with tolerance 0.01 queries the box (9.99, 4.99) to
            // (10.01, 5.01).
            var range = new GardadexEnvelope(point.X - _tolerance, point.Y - _tolerance,
                point.X + _tolerance, point.Y + _tolerance);
            foreach (var id in _index.Query(range))
            {
                var triangle = _graph.Triangles[id].Geometry;
                if (!ContainsInclusive(triangle, point)) { continue; }
                // This shared boundary/vertex is deliberately rejected instead of choosing either neighbour.
                if (DistanceToEdges(triangle, point) <= _tolerance) { edgeOrVertex = true; }
                else { matches.Add(id); }
            }
            // The edge check runs before the count checks, so an edge pick reports the edge
            // message even when a clean match was also found.
            if (edgeOrVertex)
            { throw new GardadexTopologyValidationException(
                "Pick the seed safely inside a triangle, away from TIN edges and vertices."); }
            if (matches.Count == 0)
            { throw new GardadexTopologyValidationException(
                "The seed point is not on a visible TIN triangle."); }
            if (matches.Count > 1)
            { throw new GardadexTopologyValidationException(
                "The seed point resolves ambiguously to multiple visible TIN triangles."); }
            return matches[0];
        }

        private static GardadexSpatialGrid BuildIndex(GardadexTinGraph graph)
        {
            // The grid bounds are taken from the positions of all vertices; they start at opposite
            // infinities so the first vertex sets them.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var vertex in graph.Vertices.Values)
            {
                minX = Math.Min(minX, vertex.Position.X); minY = Math.Min(minY, vertex.Position.Y);
                maxX = Math.Max(maxX, vertex.Position.X); maxY = Math.Max(maxY, vertex.Position.Y);
            }
            var grid = new GardadexSpatialGrid(new GardadexEnvelope(minX, minY, maxX, maxY), graph.Triangles.Count);
            foreach (var triangle in graph.Triangles.Values)
            {
                var geometry = triangle.Geometry;
                // Z is ignored: each triangle is indexed by the XY box spanned by its three
                // corners.
                grid.Add(triangle.Id, new GardadexEnvelope(Math.Min(geometry.First.X, Math.Min(geometry.Second.X, geometry.Third.X)),
                    Math.Min(geometry.First.Y, Math.Min(geometry.Second.Y, geometry.Third.Y)),
                    Math.Max(geometry.First.X, Math.Max(geometry.Second.X, geometry.Third.X)),
                    Math.Max(geometry.First.Y, Math.Max(geometry.Second.Y, geometry.Third.Y))));
            }
            return grid;
        }

        private static bool ContainsInclusive(GardadexTriangle triangle, GardadexPoint2 point)
        {
            // A point counts as inside or on the boundary when the three cross products never have
            // both signs, and this holds for either winding. For triangle (0,0), (1,0), (0,1) and
            // point (0.25, 0.25), the products are 0.25, 0.5 and 0.25, all positive, so the point
            // is inside.
            var ab = Cross(triangle.First, triangle.Second, point); var bc = Cross(triangle.Second, triangle.Third, point);
            var ca = Cross(triangle.Third, triangle.First, point);
            bool hasNegative = ab < 0 || bc < 0 || ca < 0, hasPositive = ab > 0 || bc > 0 || ca > 0;
            return !(hasNegative && hasPositive);
        }

        /// <summary>
        /// This is the shortest distance from the point to any of the three edges, which is
        /// compared with the tolerance to detect edge or vertex picks.
        /// </summary>
        private static double DistanceToEdges(GardadexTriangle triangle, GardadexPoint2 point) => Math.Min(
            DistanceToSegment(point, triangle.First, triangle.Second),
            Math.Min(DistanceToSegment(point, triangle.Second, triangle.Third),
            DistanceToSegment(point, triangle.Third, triangle.First)));

        private static double DistanceToSegment(GardadexPoint2 point, GardadexPoint3 first, GardadexPoint3 second)
        {
            double dx = second.X - first.X, dy = second.Y - first.Y;
            double length = dx * dx + dy * dy;
            // A zero-length segment falls back to the plain distance to its single point, which
            // avoids dividing by zero.
            if (length == 0) { double ex = point.X - first.X, ey = point.Y - first.Y; return Math.Sqrt(ex * ex + ey * ey); }
            // The projection ratio is clamped to 0..1 so the nearest point stays on the segment.
            // For segment (0,0) to (2,0) and point (3,1), the ratio is 6/4 = 1.5, clamped to 1, so
            // the nearest point is (2,0) and the distance is √2.
            double ratio = ((point.X - first.X) * dx + (point.Y - first.Y) * dy) / length;
            ratio = Math.Max(0, Math.Min(1, ratio));
            double ox = first.X + ratio * dx, oy = first.Y + ratio * dy; double fx = point.X - ox, fy = point.Y - oy;
            return Math.Sqrt(fx * fx + fy * fy);
        }

        /// <summary>
        /// The result is positive when the point lies left of the directed line from first to
        /// second, negative when it lies right, and zero when the three are collinear.
        /// </summary>
        private static double Cross(GardadexPoint3 first, GardadexPoint3 second, GardadexPoint2 point) =>
            (second.X - first.X) * (point.Y - first.Y) - (second.Y - first.Y) * (point.X - first.X);

        private static bool IsFinitePositive(double value) => value > 0 && IsFinite(value);
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
