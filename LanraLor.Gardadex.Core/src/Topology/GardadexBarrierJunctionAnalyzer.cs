/*
 * Builds a per-edge diagnostic for the junction between two source segments by looking at TIN
 * edges near the gap between their closest endpoints. Analyze picks the nearest endpoint pair and
 * treats the line between those two points as a bridge. It keeps only graph edges within
 * horizontal tolerance of that bridge, in edge-id order. For each kept edge it records several 2D
 * distances, two coverage flags and one decision per source segment. Each decision is drawn from
 * GardadexBarrierMapBuilder's candidate and edge diagnostics. All geometry here ignores Z; the
 * vertical tolerance is only passed on to the builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology
{
    public static class GardadexBarrierJunctionAnalyzer
    {
        public static GardadexBarrierJunctionDiagnostic Analyze(GardadexTinGraph graph, GardadexCandidateSegment firstSourceSegment, GardadexCandidateSegment secondSourceSegment, double horizontalTolerance, double verticalTolerance)
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));

            // Both candidate diagnostics are computed once, up front, so that every edge's
            // decision can look up whether that candidate's query returned the edge.
            var firstDiagnostic = GardadexBarrierMapBuilder.DiagnoseCandidate(graph, firstSourceSegment, horizontalTolerance, verticalTolerance);
            var secondDiagnostic = GardadexBarrierMapBuilder.DiagnoseCandidate(graph, secondSourceSegment, horizontalTolerance, verticalTolerance);
            var endpointPair = FindNearestEndpointPair(firstSourceSegment, secondSourceSegment);
            // ToDictionary throws ArgumentException if ConsideredEdges lists the same EdgeId
            // twice.
            var firstConsidered = firstDiagnostic.ConsideredEdges.ToDictionary(edge => edge.EdgeId);
            var secondConsidered = secondDiagnostic.ConsideredEdges.ToDictionary(edge => edge.EdgeId);
            var edges = new List<GardadexJunctionTinEdgeDiagnostic>();
            bool endpointsSeparated = Distance2D(endpointPair.FirstPoint, endpointPair.SecondPoint) > horizontalTolerance;

            // Ordering by Id makes the output order independent of the dictionary's enumeration
            // order.
            foreach (GardadexTinEdge edge in graph.Edges.Values.OrderBy(edge => edge.Id))
            {
                GardadexPoint3 first = graph.Vertices[edge.Vertex1Id].Position;
                GardadexPoint3 second = graph.Vertices[edge.Vertex2Id].Position;
                double bridgeDistance = SegmentDistance2D(endpointPair.FirstPoint, endpointPair.SecondPoint, first, second);
                // Example: with tolerance 0.5 and a bridge from (0,0) to (2,0), an edge from (1,1)
                // to (1,3) is 1.0 away and is left out of the result.
                if (bridgeDistance > horizontalTolerance) continue;
                double firstDistance = DistancePointToSegment2D(endpointPair.FirstPoint, first, second);
                double secondDistance = DistancePointToSegment2D(endpointPair.SecondPoint, first, second);
                EndpointMapping mapping = MapTinEndpoints(endpointPair.FirstPoint, endpointPair.SecondPoint, first, second);
                // Covered means each bridge point lies within tolerance of a TIN vertex, using
                // whichever pairing of vertices MapTinEndpoints chose.
                bool covered = mapping.FirstDistance <= horizontalTolerance && mapping.SecondDistance <= horizontalTolerance;
                // When the nearest endpoints are farther apart than tolerance, both points need
                // only lie near the edge somewhere along it; when they nearly coincide, the
                // stricter vertex mapping decides.
                bool coveredByBoth = endpointsSeparated
                    ? firstDistance <= horizontalTolerance && secondDistance <= horizontalTolerance
                    : covered;
                GardadexJunctionSourceDecision firstDecision = CreateDecision(graph, firstSourceSegment, edge.Id, firstConsidered, horizontalTolerance, verticalTolerance);
                GardadexJunctionSourceDecision secondDecision = CreateDecision(graph, secondSourceSegment, edge.Id, secondConsidered, horizontalTolerance, verticalTolerance);
                edges.Add(new GardadexJunctionTinEdgeDiagnostic(
                    edge.Id,
                    first,
                    second,
                    bridgeDistance,
                    firstDistance,
                    secondDistance,
                    mapping.FirstDistance,
                    mapping.SecondDistance,
                    covered,
                    coveredByBoth,
                    firstDecision,
                    secondDecision));
            }

            return new GardadexBarrierJunctionDiagnostic(firstSourceSegment, secondSourceSegment, endpointPair.FirstEndpointNumber, endpointPair.SecondEndpointNumber, endpointPair.FirstPoint, endpointPair.SecondPoint, horizontalTolerance, verticalTolerance, edges);
        }

        private static GardadexJunctionSourceDecision CreateDecision(GardadexTinGraph graph, GardadexCandidateSegment sourceSegment, int edgeId, IReadOnlyDictionary<int, GardadexTinEdgeMatchDiagnostic> consideredEdges, double horizontalTolerance, double verticalTolerance)
        {
            // If the id is present with a null value, DiagnoseEdge fills it in while wasConsidered
            // stays true.
            bool wasConsidered = consideredEdges.TryGetValue(edgeId, out GardadexTinEdgeMatchDiagnostic diagnostic);
            if (diagnostic == null)
                diagnostic = GardadexBarrierMapBuilder.DiagnoseEdge(graph, sourceSegment, edgeId, horizontalTolerance, verticalTolerance);
            // An edge the candidate query did not return is still diagnosed for its geometry, but
            // it is never accepted.
            bool accepted = wasConsidered && diagnostic.Accepted;
            string reason = wasConsidered
                ? diagnostic.DecisionReason
                : "NOT CONSIDERED: the production spatial query for this source segment did not return this TIN edge.";
            return new GardadexJunctionSourceDecision(wasConsidered, accepted, diagnostic, reason);
        }

        private static JunctionEndpointPair FindNearestEndpointPair(GardadexCandidateSegment first, GardadexCandidateSegment second)
        {
            // Tries all four endpoint pairings in 2D; strict < keeps the earliest pairing on ties,
            // in the order (1,1), (1,2), (2,1), (2,2). Example: segments (0,0)-(5,0) and
            // (5,1)-(9,1) give distances 5.099, 9.055, 1 and 4.123, so the result is pair (2,1) at
            // distance 1.
            GardadexPoint3[] firstEndpoints = { first.First, first.Second };
            GardadexPoint3[] secondEndpoints = { second.First, second.Second };
            int bestFirst = 0;
            int bestSecond = 0;
            double bestDistance = double.PositiveInfinity;
            for (int firstIndex = 0; firstIndex < firstEndpoints.Length; firstIndex++)
            {
                for (int secondIndex = 0; secondIndex < secondEndpoints.Length; secondIndex++)
                {
                    double distance = Distance2D(firstEndpoints[firstIndex], secondEndpoints[secondIndex]);
                    if (distance < bestDistance)
                    {
                        bestFirst = firstIndex;
                        bestSecond = secondIndex;
                        bestDistance = distance;
                    }
                }
            }
            // Endpoint numbers are 1-based: 1 means First and 2 means Second.
            return new JunctionEndpointPair(bestFirst + 1, bestSecond + 1, firstEndpoints[bestFirst], secondEndpoints[bestSecond]);
        }

        private static EndpointMapping MapTinEndpoints(GardadexPoint3 firstSource, GardadexPoint3 secondSource, GardadexPoint3 tinFirst, GardadexPoint3 tinSecond)
        {
            // Picks the orientation whose worse endpoint distance is smaller, breaks ties by the
            // smaller sum and then favours direct. Example: sources (0,0),(2,0) and TIN
            // (2,0.1),(0,0) give direct (2.0025, 2) and reversed (0, 0.1), so reversed is
            // returned.
            double direct1 = Distance2D(firstSource, tinFirst);
            double direct2 = Distance2D(secondSource, tinSecond);
            double reversed1 = Distance2D(firstSource, tinSecond);
            double reversed2 = Distance2D(secondSource, tinFirst);
            double direct = Math.Max(direct1, direct2);
            double reversed = Math.Max(reversed1, reversed2);
            if (direct < reversed || (direct == reversed && direct1 + direct2 <= reversed1 + reversed2))
                return new EndpointMapping(direct1, direct2);
            return new EndpointMapping(reversed1, reversed2);
        }

        private static double SegmentDistance2D(GardadexPoint3 firstStart, GardadexPoint3 firstEnd, GardadexPoint3 secondStart, GardadexPoint3 secondEnd)
        {
            // A zero-length bridge, where the nearest endpoints coincide, is measured as a point
            // against the other segment.
            if (Distance2D(firstStart, firstEnd) == 0.0)
                return DistancePointToSegment2D(firstStart, secondStart, secondEnd);
            if (Distance2D(secondStart, secondEnd) == 0.0)
                return DistancePointToSegment2D(secondStart, firstStart, firstEnd);
            // Segments that touch or cross are at distance 0. Otherwise the closest pair always
            // involves an endpoint, so the minimum of the four endpoint-to-segment distances is
            // exact.
            if (SegmentsIntersect2D(firstStart, firstEnd, secondStart, secondEnd)) return 0.0;
            return Math.Min(Math.Min(DistancePointToSegment2D(firstStart, secondStart, secondEnd), DistancePointToSegment2D(firstEnd, secondStart, secondEnd)),
                Math.Min(DistancePointToSegment2D(secondStart, firstStart, firstEnd), DistancePointToSegment2D(secondEnd, firstStart, firstEnd)));
        }

        private static bool SegmentsIntersect2D(GardadexPoint3 firstStart, GardadexPoint3 firstEnd, GardadexPoint3 secondStart, GardadexPoint3 secondEnd)
        {
            // A proper crossing needs each segment's endpoints strictly on opposite sides of the
            // other's line.
            double o1 = Cross(firstStart, firstEnd, secondStart);
            double o2 = Cross(firstStart, firstEnd, secondEnd);
            double o3 = Cross(secondStart, secondEnd, firstStart);
            double o4 = Cross(secondStart, secondEnd, firstEnd);
            if (StrictlyOpposite(o1, o2) && StrictlyOpposite(o3, o4)) return true;
            // These checks catch touching and collinear overlap: a point exactly on the other line
            // that lies inside its bounding box is on that segment. Zero is tested exactly, with
            // no epsilon.
            if (o1 == 0.0 && IsWithinBounds(secondStart, firstStart, firstEnd)) return true;
            if (o2 == 0.0 && IsWithinBounds(secondEnd, firstStart, firstEnd)) return true;
            if (o3 == 0.0 && IsWithinBounds(firstStart, secondStart, secondEnd)) return true;
            return o4 == 0.0 && IsWithinBounds(firstEnd, secondStart, secondEnd);
        }

        private static bool StrictlyOpposite(double first, double second) => (first < 0.0 && second > 0.0) || (first > 0.0 && second < 0.0);
        private static bool IsWithinBounds(GardadexPoint3 point, GardadexPoint3 first, GardadexPoint3 second)
            => point.X >= Math.Min(first.X, second.X) && point.X <= Math.Max(first.X, second.X) && point.Y >= Math.Min(first.Y, second.Y) && point.Y <= Math.Max(first.Y, second.Y);
        /// <summary>
        /// Z-component of (second-first) x (point-first): positive when point is left of
        /// first→second, negative when right, zero when collinear.
        /// </summary>
        private static double Cross(GardadexPoint3 first, GardadexPoint3 second, GardadexPoint3 point) => (second.X - first.X) * (point.Y - first.Y) - (second.Y - first.Y) * (point.X - first.X);

        private static double DistancePointToSegment2D(GardadexPoint3 point, GardadexPoint3 first, GardadexPoint3 second)
        {
            double directionX = second.X - first.X;
            double directionY = second.Y - first.Y;
            double length = directionX * directionX + directionY * directionY;
            if (length == 0.0) return Distance2D(point, first);
            // Projects onto the segment's line; clamping to [0,1] keeps the closest point on the
            // segment. Example: point (3,1) on (0,0)-(2,0) gives 1.5, clamped to 1, closest point
            // (2,0), distance 1.414.
            double parameter = ((point.X - first.X) * directionX + (point.Y - first.Y) * directionY) / length;
            parameter = Math.Max(0.0, Math.Min(1.0, parameter));
            double closestX = first.X + parameter * directionX;
            double closestY = first.Y + parameter * directionY;
            double dx = point.X - closestX;
            double dy = point.Y - closestY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double Distance2D(GardadexPoint3 first, GardadexPoint3 second)
        {
            double dx = second.X - first.X;
            double dy = second.Y - first.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Endpoint numbers are 1-based and paired with the matching points.
        /// </summary>
        private sealed record JunctionEndpointPair(int FirstEndpointNumber, int SecondEndpointNumber, GardadexPoint3 FirstPoint, GardadexPoint3 SecondPoint);
        /// <summary>
        /// Distances from the first and second bridge points to their mapped TIN vertices.
        /// </summary>
        private sealed record EndpointMapping(double FirstDistance, double SecondDistance);
    }
}
