using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>Matches source barrier segments to the TIN edges that lie along them.</summary>
    public static class GardadexBarrierMapBuilder
    {
        /// <summary>
        /// Runs the production spatial query for one source segment and tests every TIN edge it
        /// returns, in ascending edge id order.
        /// </summary>
        public static GardadexBarrierSegmentDiagnostic DiagnoseCandidate(GardadexTinGraph graph, GardadexCandidateSegment segment, double horizontalTolerance, double verticalTolerance)
        {
            // The query box is the segment's box grown by the horizontal tolerance, so it returns
            // every edge whose own box comes that close.
            var considered = BuildEdgeIndex(graph)
                .Query(Envelope(segment.First, segment.Second).Inflate(horizontalTolerance))
                .OrderBy(id => id)
                .Select(id => DiagnoseEdge(graph, segment, id, horizontalTolerance, verticalTolerance))
                .ToList();
            return new GardadexBarrierSegmentDiagnostic(segment, considered, Coverage(segment, considered, horizontalTolerance), horizontalTolerance, verticalTolerance);
        }

        /// <summary>
        /// Tests one TIN edge: both of its vertices must lie within the horizontal tolerance of the
        /// source line and inside the segment's span; when the source asks for it, both must also
        /// lie within the vertical tolerance of the source elevation interpolated there.
        /// </summary>
        public static GardadexTinEdgeMatchDiagnostic DiagnoseEdge(GardadexTinGraph graph, GardadexCandidateSegment segment, int edgeId, double horizontalTolerance, double verticalTolerance)
        {
            if (!graph.Edges.TryGetValue(edgeId, out GardadexTinEdge edge))
                throw new ArgumentOutOfRangeException(nameof(edgeId), $"Edge {edgeId} is not part of this TIN graph.");
            GardadexPoint3 tinFirst = graph.Vertices[edge.Vertex1Id].Position;
            GardadexPoint3 tinSecond = graph.Vertices[edge.Vertex2Id].Position;
            Project(segment, tinFirst, out double firstParameter, out double firstDistance);
            Project(segment, tinSecond, out double secondParameter, out double secondDistance);
            double firstZ = InterpolateZ(segment, firstParameter);
            double secondZ = InterpolateZ(segment, secondParameter);
            double firstZDelta = tinFirst.Z - firstZ;
            double secondZDelta = tinSecond.Z - secondZ;
            bool onLine = firstDistance <= horizontalTolerance && secondDistance <= horizontalTolerance;
            // The span is widened by the tolerance, so a vertex just past an end still matches.
            double parameterTolerance = ParameterTolerance(segment, horizontalTolerance);
            bool withinSpan = Within(firstParameter, parameterTolerance) && Within(secondParameter, parameterTolerance);
            bool xyMatched = onLine && withinSpan;
            bool elevationApplied = segment.ValidateElevation && xyMatched;
            bool zMatched = Math.Abs(firstZDelta) <= verticalTolerance && Math.Abs(secondZDelta) <= verticalTolerance;
            bool accepted = xyMatched && (!elevationApplied || zMatched);
            string xyResult = !onLine ? "OFF SOURCE LINE" : withinSpan ? "ON SOURCE SEGMENT" : "BEYOND SOURCE SEGMENT";
            string reason = !xyMatched
                ? $"REJECTED: the TIN edge is {xyResult.ToLowerInvariant()} (XY distances {firstDistance:0.######} and {secondDistance:0.######})."
                : !accepted
                    ? $"REJECTED: TIN elevations differ from the source by {firstZDelta:0.######} and {secondZDelta:0.######}."
                    : elevationApplied ? "ACCEPTED: the TIN edge lies on the source segment in XY and Z." : "ACCEPTED: the TIN edge lies on the source segment in XY; elevation is not validated.";
            return new GardadexTinEdgeMatchDiagnostic(edge.Id, tinFirst, tinSecond, firstDistance, secondDistance, firstParameter, secondParameter,
                firstZ, secondZ, firstZDelta, secondZDelta, xyMatched, segment.ValidateElevation, elevationApplied, zMatched, accepted, xyResult, reason);
        }

        /// <summary>
        /// Fully matched when the accepted edges cover the whole segment without a gap wider than
        /// the tolerance; partially matched when they cover some of it.
        /// </summary>
        private static GardadexCandidateMatchKind Coverage(GardadexCandidateSegment segment, IReadOnlyList<GardadexTinEdgeMatchDiagnostic> edges, double horizontalTolerance)
        {
            var spans = edges.Where(edge => edge.Accepted)
                .Select(edge => (Start: Math.Min(edge.FirstSourceParameter, edge.SecondSourceParameter), End: Math.Max(edge.FirstSourceParameter, edge.SecondSourceParameter)))
                .OrderBy(span => span.Start)
                .ToList();
            if (spans.Count == 0) return GardadexCandidateMatchKind.Unmatched;
            double parameterTolerance = ParameterTolerance(segment, horizontalTolerance);
            double covered = 0d;
            foreach (var span in spans)
            {
                if (span.Start > covered + parameterTolerance) return GardadexCandidateMatchKind.PartiallyMatched;
                covered = Math.Max(covered, span.End);
            }
            return covered >= 1d - parameterTolerance ? GardadexCandidateMatchKind.FullyMatched : GardadexCandidateMatchKind.PartiallyMatched;
        }

        private static GardadexSpatialGrid BuildEdgeIndex(GardadexTinGraph graph)
        {
            var positions = graph.Vertices.Values.Select(vertex => vertex.Position).ToList();
            var grid = new GardadexSpatialGrid(
                new GardadexEnvelope(positions.Min(p => p.X), positions.Min(p => p.Y), positions.Max(p => p.X), positions.Max(p => p.Y)),
                graph.Edges.Count);
            foreach (GardadexTinEdge edge in graph.Edges.Values)
                grid.Add(edge.Id, Envelope(graph.Vertices[edge.Vertex1Id].Position, graph.Vertices[edge.Vertex2Id].Position));
            return grid;
        }

        private static GardadexEnvelope Envelope(GardadexPoint3 first, GardadexPoint3 second) =>
            new(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y), Math.Max(first.X, second.X), Math.Max(first.Y, second.Y));

        /// <summary>
        /// The parameter runs from 0 at First to 1 at Second; the distance is to the infinite source
        /// line. A zero-length segment is a point at parameter 0.
        /// </summary>
        private static void Project(GardadexCandidateSegment segment, GardadexPoint3 point, out double parameter, out double distance)
        {
            double dx = segment.Second.X - segment.First.X, dy = segment.Second.Y - segment.First.Y;
            double px = point.X - segment.First.X, py = point.Y - segment.First.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length == 0d)
            {
                parameter = 0d;
                distance = Math.Sqrt(px * px + py * py);
                return;
            }
            parameter = (px * dx + py * dy) / (length * length);
            distance = Math.Abs(dx * py - dy * px) / length;
        }

        /// <summary>The source elevation is held at its end value beyond either end.</summary>
        private static double InterpolateZ(GardadexCandidateSegment segment, double parameter) =>
            segment.First.Z + Math.Max(0d, Math.Min(1d, parameter)) * (segment.Second.Z - segment.First.Z);

        private static double ParameterTolerance(GardadexCandidateSegment segment, double horizontalTolerance)
        {
            double dx = segment.Second.X - segment.First.X, dy = segment.Second.Y - segment.First.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            return length == 0d ? 0d : horizontalTolerance / length;
        }

        private static bool Within(double parameter, double tolerance) =>
            parameter >= -tolerance && parameter <= 1d + tolerance;
    }
}
