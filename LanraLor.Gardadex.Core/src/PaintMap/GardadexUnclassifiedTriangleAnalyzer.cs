/*
 * Builds a diagnostic report for one TIN triangle measured against every plan cell. For each cell
 * it finds the overlap area by splitting the cell's rings into triangles with ear clipping and
 * clipping each of those against the TIN triangle. It also records contact, where the triangle
 * centroid falls and how far the centroid is from the cell boundary. Cell boundary edges,
 * unresolved dangling endpoints, closures and TIN perimeter edges (edges with no second triangle)
 * are kept only within a neighbourhood distance and are sorted so the output order is repeatable.
 * The helpers share no state and compute each result only from their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Core.PaintMap
{
    /// <summary>
    /// Read-only diagnostic analysis for a retained valid TIN triangle with no cell fill.
    /// </summary>
    public static class GardadexUnclassifiedTriangleAnalyzer
    {
        /// <summary>
        /// Reports the plan cells which overlap a selected triangle, its exact
        /// perimeter cuts, and the retained plan topology close to it.
        /// </summary>
        /// <param name="graph">Retained TIN graph for the scan.</param>
        /// <param name="map">Retained plan map for the same survey.</param>
        /// <param name="triangleId">Stable triangle ID to inspect.</param>
        /// <param name="featureLineHandles">Optional feature-line handles used for source labels.</param>
        /// <param name="localDistance">Optional explicit nearby topology distance.</param>
        /// <returns>Immutable read-only diagnostic data.</returns>
        public static GardadexUnclassifiedTriangleDiagnostic Analyze(
            GardadexTinGraph graph,
            GardadexPaintMap map,
            int triangleId,
            IReadOnlyCollection<string> featureLineHandles = null,
            double? localDistance = null)
        {
            // A null graph or map, or a triangle ID missing from the graph, is rejected before any
            // geometry work starts.
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (!graph.Triangles.TryGetValue(triangleId, out GardadexTinTriangle sourceTriangle))
                throw new ArgumentOutOfRangeException(nameof(triangleId));

            // Node tolerance is used as a length for touch tests and squared as an area or
            // cross-product threshold.
            double tolerance = map.Diagnostics.Policy.NodeTolerance;
            // The default neighbourhood is the larger of four gap tolerances and one hundred node
            // tolerances, so gap 0.05 and node 0.001 give max(0.2, 0.1) = 0.2. An explicit
            // localDistance replaces this default entirely.
            double neighborhood = localDistance ?? Math.Max(map.Diagnostics.Policy.GapTolerance * 4.0, tolerance * 100.0);
            // A failing value is reported against localDistance even when it came from the policy
            // default.
            if (!GardadexPlanGeometry.IsFinitePositive(neighborhood)) throw new ArgumentOutOfRangeException(nameof(localDistance));
            // A null handle list becomes an empty set, and handle lookups ignore case.
            var featureLines = new HashSet<string>(featureLineHandles ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // Only X and Y are used, so every later area and distance is a plan measure.
            var triangle = Points(sourceTriangle.Geometry);
            double area = Math.Abs(GardadexPlanGeometry.SignedArea(triangle));
            // Area is compared with tolerance squared, so tolerance 0.001 needs more than 0.000001
            // square units.
            if (area <= tolerance * tolerance) throw new GardadexTopologyValidationException("The selected TIN triangle has no measurable XY area.");
            var location = map.Locate(sourceTriangle.Geometry.Centroid2D);

            // Perimeter edges are taken from the whole TIN, not just this triangle, in ID order.
            // Each one records its distance to the centroid and to the triangle.
            var perimeter = graph.Edges.Values.Where(edge => !edge.Triangle2Id.HasValue).OrderBy(edge => edge.Id)
                .Select(edge => Perimeter(graph, edge, sourceTriangle.Geometry.Centroid2D, triangle)).ToArray();

            var overlaps = new List<GardadexTriangleCellOverlap>(map.Cells.Count);
            // Every cell gets an entry, even with zero overlap, so later filters can use its
            // centroid distance.
            foreach (var cell in map.Cells.OrderBy(item => item.Id))
            {
                double intersection = IntersectionArea(triangle, cell, tolerance);
                // A cell counts as touching when the overlap exceeds tolerance squared or, failing
                // that, when the exact contact tests find shared points, such as a corner meeting.
                bool touches = intersection > tolerance * tolerance || Touches(triangle, cell, tolerance);
                var centroidLocation = GardadexPlanGeometry.LocateInCell(sourceTriangle.Geometry.Centroid2D, cell);
                double toBoundary = DistanceToCellBoundary(sourceTriangle.Geometry.Centroid2D, cell);
                // Coverage percentage is overlap divided by triangle area; for example, 2.5 of 10
                // gives 25.
                overlaps.Add(new GardadexTriangleCellOverlap(cell.Id, intersection, intersection / area * 100.0,
                    centroidLocation, toBoundary, touches, CellFullyInsideTinFootprint(cell, graph, perimeter, tolerance)));
            }

            // Candidate cells either touch the triangle or have a boundary within the
            // neighbourhood of the centroid. All their outer and hole edges are then listed and
            // filtered by distance to the triangle itself. An edge is flagged as touching when its
            // distance is within node tolerance.
            var localEdges = overlaps
                .Where(item => item.TouchesTriangle || item.DistanceFromCentroidToBoundary <= neighborhood)
                .Select(item => item.CellId).ToArray()
                .Select(map.GetCell).SelectMany(cell => Rings(cell).SelectMany(ring => ring.BoundaryEdges
                    .Select(edge => new GardadexLocalPlanEdgeDiagnostic(cell.Id, edge.Start, edge.End, edge.Source,
                        featureLines.Contains(edge.Source.SourceObjectHandle), edge.IsCurveChord, edge.IsAutomaticClosure,
                        DistanceSegmentsToTriangle(edge.Start, edge.End, triangle) <= tolerance,
                        DistanceSegmentsToTriangle(edge.Start, edge.End, triangle)))))
                .Where(item => item.DistanceToTriangle <= neighborhood)
                .OrderBy(item => item.DistanceToTriangle).ThenBy(item => item.CellId)
                .ThenBy(item => item.Source.SourceObjectIndex).ThenBy(item => item.Source.SourceSegmentIndex).ToArray();

            // Endpoints are ordered by distance, then X, then Y, so ties still come out in a fixed
            // order.
            var danglingEndpoints = map.Diagnostics.UnresolvedDanglingEndpoints
                .Select(item => new GardadexNearbyDanglingEndpointDiagnostic(item.Position, item.SourceReferences,
                    DistancePointToTriangle(item.Position, triangle)))
                .Where(item => item.DistanceToTriangle <= neighborhood).OrderBy(item => item.DistanceToTriangle)
                .ThenBy(item => item.Position.X).ThenBy(item => item.Position.Y).ToArray();

            // A closure's distance is measured from the segment joining its source endpoint and
            // target point, not from either point alone.
            var closures = map.Diagnostics.Closures
                .Select(item => new GardadexNearbyClosureDiagnostic(item.ClosureNumber, item.Type, item.SourceEndpoint.Position,
                    item.TargetPoint, DistanceSegmentsToTriangle(item.SourceEndpoint.Position, item.TargetPoint, triangle)))
                .Where(item => item.DistanceToTriangle <= neighborhood).OrderBy(item => item.DistanceToTriangle)
                .ThenBy(item => item.ClosureNumber).ToArray();

            // The triangle lies on the TIN perimeter when any of its own edges lacks a second
            // triangle.
            bool touchesTinPerimeter = sourceTriangle.EdgeIds.Any(id => !graph.Edges[id].Triangle2Id.HasValue);
            // The result is false off the perimeter. On the perimeter it is null when no cell
            // touches the triangle. Otherwise it is true when a boundary edge of this triangle has
            // its midpoint strictly inside a touched cell.
            bool? cutsIntendedCell = touchesTinPerimeter
                ? !overlaps.All(item => !item.TouchesTriangle)
                    ? sourceTriangle.EdgeIds.Select(id => graph.Edges[id]).Where(edge => !edge.Triangle2Id.HasValue).Any(edge => PerimeterCutsIntendedCell(graph, edge, map, overlaps))
                    : (bool?)null
                : false;

            // Overlaps are ordered with cells whose centroid location is not Outside first, then
            // by nearest boundary. The nearest perimeter entry is the edge closest to the
            // centroid, or the default when the TIN has no boundary edges.
            return new GardadexUnclassifiedTriangleDiagnostic(triangleId, sourceTriangle.Geometry, area, location,
                overlaps.OrderBy(item => item.CentroidLocation == GardadexPlanPointLocation.Outside ? 1 : 0).ThenBy(item => item.DistanceFromCentroidToBoundary)
                    .ThenBy(item => item.CellId).ToArray(), localEdges,
                perimeter.OrderBy(item => item.DistanceFromCentroid).ThenBy(item => item.EdgeId).FirstOrDefault(),
                perimeter.Where(item => item.DistanceToTriangle <= neighborhood).OrderBy(item => item.DistanceToTriangle)
                    .ThenBy(item => item.EdgeId).ToArray(), danglingEndpoints, closures, neighborhood,
                touchesTinPerimeter, cutsIntendedCell);
        }

        private static GardadexPoint2[] Points(GardadexTriangle triangle) => new[]
        { new GardadexPoint2(triangle.First.X, triangle.First.Y), new GardadexPoint2(triangle.Second.X, triangle.Second.Y), new GardadexPoint2(triangle.Third.X, triangle.Third.Y) };

        /// <summary>
        /// Yields the outer ring first, then each hole, so callers see every boundary of the cell.
        /// </summary>
        private static IEnumerable<GardadexPlanRing> Rings(GardadexPlanCell cell)
        {
            yield return cell.OuterRing;
            foreach (var ring in cell.InnerRings) yield return ring;
        }

        /// <summary>
        /// Hole overlaps are subtracted from the outer overlap. The result is clamped at zero
        /// because separate clipping tolerances can push the difference slightly negative.
        /// </summary>
        private static double IntersectionArea(GardadexPoint2[] triangle, GardadexPlanCell cell, double tolerance)
        {
            double area = RingIntersectionArea(triangle, cell.OuterRing.Vertices, tolerance);
            foreach (var hole in cell.InnerRings) area -= RingIntersectionArea(triangle, hole.Vertices, tolerance);
            return Math.Max(0.0, area);
        }

        /// <summary>
        /// The overlap with a possibly non-convex ring is the sum of the triangle's convex overlaps
        /// with each ear of that ring.
        /// </summary>
        private static double RingIntersectionArea(IReadOnlyList<GardadexPoint2> clipTriangle, IReadOnlyList<GardadexPoint2> ring, double tolerance)
            => Triangulate(ring, tolerance).Sum(item => ConvexIntersectionArea(clipTriangle, item, tolerance));

        /// <summary>
        /// Ear clipping: the ring is forced counter-clockwise, and each pass removes the first
        /// convex corner that no other remaining vertex lies in. A pass that finds no ear throws. A
        /// square, for example, loses one ear and leaves three vertices, giving two triangles.
        /// Rings with fewer than three points give nothing.
        /// </summary>
        private static IReadOnlyList<GardadexPoint2[]> Triangulate(IReadOnlyList<GardadexPoint2> ring, double tolerance)
        {
            if (ring.Count < 3) return Array.Empty<GardadexPoint2[]>();
            var points = ring.ToList(); if (GardadexPlanGeometry.SignedArea(points) < 0.0) points.Reverse();
            var indices = Enumerable.Range(0, points.Count).ToList();
            var output = new List<GardadexPoint2[]>(Math.Max(1, points.Count - 2));
            int guard = points.Count * points.Count;
            while (indices.Count > 3 && guard-- > 0)
            {
                bool clipped = false;
                for (int position = 0; position < indices.Count; position++)
                {
                    int previous = indices[(position - 1 + indices.Count) % indices.Count], current = indices[position], next = indices[(position + 1) % indices.Count];
                    var a = points[previous]; var b = points[current]; var c = points[next];
                    // Reflex corners and corners whose cross product is within tolerance squared
                    // (near-collinear) are not ears.
                    if (Cross(a, b, c) <= tolerance * tolerance) continue;
                    // A remaining vertex inside or on the candidate means the ear would cover part
                    // of the polygon outside the ring.
                    if (indices.Any(index => index != previous && index != current && index != next && PointInTriangle(points[index], a, b, c, tolerance))) continue;
                    output.Add(new[] { a, b, c }); indices.RemoveAt(position); clipped = true; break;
                }
                if (!clipped) throw new GardadexTopologyValidationException("A Gardadex plan-cell ring could not be triangulated for diagnostic overlap analysis.");
            }
            // A three-point ring skips the loop and is emitted here directly.
            if (indices.Count == 3) output.Add(new[] { points[indices[0]], points[indices[1]], points[indices[2]] });
            return output;
        }

        /// <summary>
        /// Sutherland–Hodgman style clipping of the first polygon against each edge of the second.
        /// The second is oriented counter-clockwise so a point counts as inside when its cross
        /// value is at least minus tolerance. The loop stops early once nothing is left, and under
        /// three points means zero area.
        /// </summary>
        private static double ConvexIntersectionArea(IReadOnlyList<GardadexPoint2> first, IReadOnlyList<GardadexPoint2> second, double tolerance)
        {
            var subject = first.ToList(); var clip = second.ToList(); if (GardadexPlanGeometry.SignedArea(clip) < 0.0) clip.Reverse();
            for (int index = 0; index < clip.Count && subject.Count > 0; index++)
            {
                var a = clip[index]; var b = clip[(index + 1) % clip.Count]; var input = subject; subject = new List<GardadexPoint2>();
                // Starting from the last vertex makes the closing edge of the subject polygon take
                // part in the clip.
                var prior = input[input.Count - 1]; bool priorInside = Cross(a, b, prior) >= -tolerance;
                foreach (var point in input)
                {
                    bool inside = Cross(a, b, point) >= -tolerance;
                    // When an edge crosses the clip line, the crossing point is added before the
                    // inside point, which keeps the vertex order.
                    if (inside != priorInside) subject.Add(LineIntersection(prior, point, a, b));
                    if (inside) subject.Add(point);
                    prior = point; priorInside = inside;
                }
            }
            return subject.Count < 3 ? 0.0 : Math.Abs(GardadexPlanGeometry.SignedArea(subject));
        }

        /// <summary>
        /// Intersects the infinite lines through the two pairs of points. Parallel lines return the
        /// first point, which is the fallback when the clipper meets a near-parallel crossing.
        /// </summary>
        private static GardadexPoint2 LineIntersection(GardadexPoint2 first, GardadexPoint2 second, GardadexPoint2 a, GardadexPoint2 b)
        {
            double firstDx = second.X - first.X, firstDy = second.Y - first.Y, secondDx = b.X - a.X, secondDy = b.Y - a.Y;
            double denominator = GardadexPlanGeometry.Cross(firstDx, firstDy, secondDx, secondDy);
            if (Math.Abs(denominator) <= double.Epsilon) return first;
            // Ratio is the position along first→second, so 0.5 returns that segment's midpoint.
            double ratio = GardadexPlanGeometry.Cross(a.X - first.X, a.Y - first.Y, secondDx, secondDy) / denominator;
            return new GardadexPoint2(first.X + ratio * firstDx, first.Y + ratio * firstDy);
        }

        /// <summary>
        /// Three contact tests run from cheapest to costliest: a triangle vertex in the cell, an
        /// outer-ring vertex in the triangle, and any ring edge touching a triangle edge.
        /// </summary>
        private static bool Touches(GardadexPoint2[] triangle, GardadexPlanCell cell, double tolerance)
        {
            if (triangle.Any(point => GardadexPlanGeometry.LocateInCell(point, cell) != GardadexPlanPointLocation.Outside)) return true;
            if (cell.OuterRing.Vertices.Any(point => PointInTriangle(point, triangle[0], triangle[1], triangle[2], tolerance))) return true;
            foreach (var ring in Rings(cell))
                for (int start = 0; start < ring.Vertices.Count; start++)
                    for (int edge = 0; edge < 3; edge++)
                        if (SegmentsTouch(ring.Vertices[start], ring.Vertices[(start + 1) % ring.Vertices.Count], triangle[edge], triangle[(edge + 1) % 3], tolerance)) return true;
            return false;
        }

        /// <summary>
        /// A cell is inside the footprint when every ring vertex and every ring-edge midpoint lies
        /// in some TIN triangle, and no TIN perimeter midpoint lies strictly inside the cell. Only
        /// these sample points are tested.
        /// </summary>
        private static bool CellFullyInsideTinFootprint(GardadexPlanCell cell, GardadexTinGraph graph, IReadOnlyList<GardadexTinPerimeterDiagnostic> perimeter, double tolerance)
        {
            foreach (var ring in Rings(cell))
            {
                if (ring.Vertices.Any(point => !PointInTin(point, graph, tolerance))) return false;
                for (int index = 0; index < ring.Vertices.Count; index++)
                    if (!PointInTin(GardadexPlanGeometry.Interpolate(ring.Vertices[index], ring.Vertices[(index + 1) % ring.Vertices.Count], 0.5), graph, tolerance)) return false;
            }
            foreach (var edge in perimeter)
                if (GardadexPlanGeometry.LocateInCell(GardadexPlanGeometry.Interpolate(edge.Start, edge.End, 0.5), cell) == GardadexPlanPointLocation.Interior) return false;
            return true;
        }

        /// <summary>
        /// Checks the point against every triangle in the graph, so cost grows with TIN size for
        /// each sample point.
        /// </summary>
        private static bool PointInTin(GardadexPoint2 point, GardadexTinGraph graph, double tolerance)
            => graph.Triangles.Values.Any(item => { var pts = Points(item.Geometry); return PointInTriangle(point, pts[0], pts[1], pts[2], tolerance); });

        /// <summary>
        /// Only the edge midpoint is tested, and only against cells already marked as touching the
        /// triangle.
        /// </summary>
        private static bool PerimeterCutsIntendedCell(GardadexTinGraph graph, GardadexTinEdge edge, GardadexPaintMap map, IReadOnlyList<GardadexTriangleCellOverlap> overlaps)
        {
            var start = Point(graph.Vertices[edge.Vertex1Id].Position);
            var end = Point(graph.Vertices[edge.Vertex2Id].Position);
            var midpoint = GardadexPlanGeometry.Interpolate(start, end, 0.5);
            foreach (var overlap in overlaps.Where(item => item.TouchesTriangle))
                if (GardadexPlanGeometry.LocateInCell(midpoint, map.GetCell(overlap.CellId)) == GardadexPlanPointLocation.Interior) return true;
            return false;
        }

        /// <summary>
        /// The entry keeps the edge's plan endpoints with its distance to the centroid and to the
        /// whole triangle.
        /// </summary>
        private static GardadexTinPerimeterDiagnostic Perimeter(GardadexTinGraph graph, GardadexTinEdge edge, GardadexPoint2 centroid, GardadexPoint2[] triangle)
        {
            var start = Point(graph.Vertices[edge.Vertex1Id].Position); var end = Point(graph.Vertices[edge.Vertex2Id].Position);
            return new GardadexTinPerimeterDiagnostic(edge.Id, start, end, DistancePointToSegment(centroid, start, end), DistanceSegmentsToTriangle(start, end, triangle));
        }
        private static GardadexPoint2 Point(GardadexPoint3 point) => new GardadexPoint2(point.X, point.Y);

        /// <summary>
        /// Takes the minimum distance to any outer or hole edge, and gives positive infinity when
        /// the cell has no ring vertices.
        /// </summary>
        private static double DistanceToCellBoundary(GardadexPoint2 point, GardadexPlanCell cell)
            => Rings(cell).SelectMany(ring => Enumerable.Range(0, ring.Vertices.Count)
                .Select(index => DistancePointToSegment(point, ring.Vertices[index], ring.Vertices[(index + 1) % ring.Vertices.Count]))).DefaultIfEmpty(double.PositiveInfinity).Min();

        /// <summary>
        /// Zero for points inside or on the triangle, tested with no tolerance; otherwise the
        /// nearest of the three edge distances.
        /// </summary>
        private static double DistancePointToTriangle(GardadexPoint2 point, GardadexPoint2[] triangle)
            => PointInTriangle(point, triangle[0], triangle[1], triangle[2], 0.0) ? 0.0
                : Enumerable.Range(0, 3).Select(index => DistancePointToSegment(point, triangle[index], triangle[(index + 1) % 3])).Min();

        /// <summary>
        /// Zero when either endpoint is inside or the segment touches an edge. Otherwise
        /// non-crossing segments are nearest at an endpoint of one of them, so the minimum of the
        /// vertex-to-segment and endpoint-to-edge distances is the distance.
        /// </summary>
        private static double DistanceSegmentsToTriangle(GardadexPoint2 start, GardadexPoint2 end, GardadexPoint2[] triangle)
        {
            if (DistancePointToTriangle(start, triangle) == 0.0 || DistancePointToTriangle(end, triangle) == 0.0) return 0.0;
            double distance = Math.Min(DistancePointToSegment(triangle[0], start, end),
                Math.Min(DistancePointToSegment(triangle[1], start, end), DistancePointToSegment(triangle[2], start, end)));
            for (int index = 0; index < 3; index++)
            {
                var first = triangle[index]; var second = triangle[(index + 1) % 3];
                if (SegmentsTouch(start, end, first, second, 0.0)) return 0.0;
                distance = Math.Min(distance, Math.Min(DistancePointToSegment(start, first, second), DistancePointToSegment(end, first, second)));
            }
            return distance;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps to its ends. Point (2,1) on (0,0)-(4,0)
        /// gives ratio 0.5, foot (2,0), distance 1; point (6,0) clamps from 1.5 to 1, foot (4,0),
        /// distance 2.
        /// </summary>
        private static double DistancePointToSegment(GardadexPoint2 point, GardadexPoint2 start, GardadexPoint2 end)
        {
            double dx = end.X - start.X, dy = end.Y - start.Y, lengthSquared = dx * dx + dy * dy;
            // A zero-length segment is just a point, and dividing by its length would not be
            // defined.
            if (lengthSquared == 0.0) return GardadexPlanGeometry.Distance(point, start);
            double ratio = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared;
            ratio = Math.Max(0.0, Math.Min(1.0, ratio));
            return GardadexPlanGeometry.Distance(point, new GardadexPoint2(start.X + ratio * dx, start.Y + ratio * dy));
        }

        /// <summary>
        /// Inside means no mix of clearly negative and clearly positive cross values, so either
        /// winding works. Values within tolerance count as on an edge, and a point on an edge with
        /// zero tolerance is inside.
        /// </summary>
        private static bool PointInTriangle(GardadexPoint2 point, GardadexPoint2 first, GardadexPoint2 second, GardadexPoint2 third, double tolerance)
        {
            double f = Cross(first, second, point), s = Cross(second, third, point), t = Cross(third, first, point);
            bool negative = f < -tolerance || s < -tolerance || t < -tolerance, positive = f > tolerance || s > tolerance || t > tolerance;
            return !(negative && positive);
        }

        /// <summary>
        /// Touching is either an endpoint within tolerance of the other segment or a proper
        /// crossing with strict sign changes on both lines. Collinear overlaps are caught by the
        /// endpoint test.
        /// </summary>
        private static bool SegmentsTouch(GardadexPoint2 firstStart, GardadexPoint2 firstEnd, GardadexPoint2 secondStart, GardadexPoint2 secondEnd, double tolerance)
        {
            if (Math.Min(DistancePointToSegment(firstStart, secondStart, secondEnd), DistancePointToSegment(firstEnd, secondStart, secondEnd)) <= tolerance
                || Math.Min(DistancePointToSegment(secondStart, firstStart, firstEnd), DistancePointToSegment(secondEnd, firstStart, firstEnd)) <= tolerance) return true;
            double firstStartSide = Cross(firstStart, firstEnd, secondStart), firstEndSide = Cross(firstStart, firstEnd, secondEnd);
            double secondStartSide = Cross(secondStart, secondEnd, firstStart), secondEndSide = Cross(secondStart, secondEnd, firstEnd);
            return ((firstStartSide < 0 && firstEndSide > 0) || (firstStartSide > 0 && firstEndSide < 0))
                && ((secondStartSide < 0 && secondEndSide > 0) || (secondStartSide > 0 && secondEndSide < 0));
        }

        /// <summary>
        /// The 2D cross product of first→second and first→point; its sign gives the side of the
        /// line the point is on, which the clipping, inclusion and crossing tests compare.
        /// </summary>
        private static double Cross(GardadexPoint2 first, GardadexPoint2 second, GardadexPoint2 point)
            => GardadexPlanGeometry.Cross(second.X - first.X, second.Y - first.Y, point.X - first.X, point.Y - first.Y);
    }
}
