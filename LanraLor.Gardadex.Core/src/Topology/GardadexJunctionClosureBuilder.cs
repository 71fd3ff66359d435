/*
 * Turns TIN edges into extra barrier boundaries where the ends of two different source lines sit
 * on opposite ends of an edge but do not already meet. Build validates its inputs and maps each
 * source endpoint to every TIN vertex within tolerance. It then walks the edges that are not yet
 * confirmed, in ascending Id order. For each edge whose two vertices both have mapped endpoints,
 * FindClosure picks the first pair from different objects that still leaves a gap. Each accepted
 * edge joins the confirmed set and is recorded as a GardadexJunctionClosure with its mapping
 * distances, signed Z deltas, gap and separation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>Closes source-line intersections with supplemental TIN boundary edges.</summary>
    /// <remarks>
    /// A closure is accepted only when one retained source endpoint of each barrier
    /// maps to an opposite end of a TIN boundary edge that is not yet confirmed.
    /// </remarks>
    public static class GardadexJunctionClosureBuilder
    {
        /// <summary>Derives barrier-boundary closures from one-dimensional source intersections.</summary>
        public static GardadexJunctionClosureResult Build(
            GardadexTinGraph graph,
            GardadexBarrierEdgeSet normalBarriers,
            IReadOnlyList<GardadexBarrierSourceEndpoint> sourceEndpoints,
            double horizontalTolerance,
            double verticalTolerance)
        {
            if (graph == null)
                throw new ArgumentNullException(nameof(graph));
            if (normalBarriers == null)
                throw new ArgumentNullException(nameof(normalBarriers));
            if (sourceEndpoints == null)
                throw new ArgumentNullException(nameof(sourceEndpoints));
            // Both tolerances must be greater than zero and finite, so zero, negative, NaN and
            // infinite values throw. Every later comparison uses them as inclusive bounds, so a
            // distance exactly equal to a tolerance counts as within it.
            if (!IsFinitePositive(horizontalTolerance))
                throw new ArgumentOutOfRangeException(nameof(horizontalTolerance));
            if (!IsFinitePositive(verticalTolerance))
                throw new ArgumentOutOfRangeException(nameof(verticalTolerance));

            // Runs before any mapping, so one bad endpoint throws before any work is done.
            ValidateSourceEndpoints(sourceEndpoints);

            // Starts from a new set holding the normal barrier ids, which lets later steps add
            // closure edges. Edges already in this set are never considered for closure.
            HashSet<int> confirmedEdgeIds = new HashSet<int>(normalBarriers.EdgeIds);
            // Vertices with no endpoint in range are left out of this dictionary, so the
            // TryGetValue calls below fail for them.
            var endpointsByVertex = MapEndpointsToTinVertices(
                graph,
                sourceEndpoints,
                horizontalTolerance,
                verticalTolerance);
            List<GardadexJunctionClosure> closures = new List<GardadexJunctionClosure>();

            // Sorting by Id makes the acceptance order, and therefore the order of Closures,
            // reproducible whatever order the dictionary enumerates in. Nothing is removed once a
            // closure is accepted, so one endpoint can take part in closures on several edges.
            foreach (GardadexTinEdge edge in graph.Edges.Values.OrderBy(item => item.Id))
            {
                if (confirmedEdgeIds.Contains(edge.Id))
                    continue;
                // Both vertices need at least one mapped endpoint, otherwise the edge cannot link
                // two lines.
                if (!endpointsByVertex.TryGetValue(edge.Vertex1Id, out var firstEndpoints) ||
                    !endpointsByVertex.TryGetValue(edge.Vertex2Id, out var secondEndpoints))
                    continue;

                Classification.GardadexPoint3 tinFirst = graph.Vertices[edge.Vertex1Id].Position;
                Classification.GardadexPoint3 tinSecond = graph.Vertices[edge.Vertex2Id].Position;
                GardadexJunctionClosure? closure = FindClosure(
                    edge.Id,
                    tinFirst,
                    tinSecond,
                    firstEndpoints,
                    secondEndpoints,
                    horizontalTolerance,
                    verticalTolerance);
                // Null means every endpoint at the two ends belongs to one source object, or every
                // cross-object pair already meets within tolerance.
                if (closure == null)
                    continue;

                // Adding the edge here means the result's Barriers holds both the normal edges and
                // the supplemental ones.
                confirmedEdgeIds.Add(edge.Id);
                closures.Add(closure);
            }

            return new GardadexJunctionClosureResult(
                new GardadexBarrierEdgeSet(confirmedEdgeIds),
                closures,
                normalBarriers.Count,
                horizontalTolerance,
                verticalTolerance);
        }

        /// <summary>Assigns every endpoint to each TIN grid vertex within tolerance, in deterministic order.</summary>
        private static Dictionary<int, IReadOnlyList<GardadexBarrierSourceEndpoint>> MapEndpointsToTinVertices(
            GardadexTinGraph graph,
            IReadOnlyList<GardadexBarrierSourceEndpoint> sourceEndpoints,
            double horizontalTolerance,
            double verticalTolerance)
        {
            Dictionary<int, IReadOnlyList<GardadexBarrierSourceEndpoint>> result =
                new Dictionary<int, IReadOnlyList<GardadexBarrierSourceEndpoint>>();
            foreach (GardadexTinVertex vertex in graph.Vertices.Values)
            {
                // Sorting by object index, then endpoint index, then handle in ordinal order fixes
                // the order that FindClosure scans, so the "first" pair it returns is
                // reproducible. One endpoint can land in the lists of several vertices when more
                // than one vertex lies within tolerance of it.
                List<GardadexBarrierSourceEndpoint> matching = sourceEndpoints
                    .Where(endpoint => EndpointMaps(
                        endpoint,
                        vertex.Position,
                        horizontalTolerance,
                        verticalTolerance))
                    .OrderBy(endpoint => endpoint.SourceObjectIndex)
                    .ThenBy(endpoint => endpoint.SourceEndpointIndex)
                    .ThenBy(endpoint => endpoint.SourceObjectHandle, StringComparer.Ordinal)
                    .ToList();
                if (matching.Count > 0)
                    result.Add(vertex.Id, matching);
            }

            return result;
        }

        /// <summary>Finds the first endpoint pair from different objects at opposite ends of this edge that does not already meet.</summary>
        private static GardadexJunctionClosure? FindClosure(
            int edgeId,
            Classification.GardadexPoint3 tinFirst,
            Classification.GardadexPoint3 tinSecond,
            IReadOnlyList<GardadexBarrierSourceEndpoint> firstEndpoints,
            IReadOnlyList<GardadexBarrierSourceEndpoint> secondEndpoints,
            double horizontalTolerance,
            double verticalTolerance)
        {
            // Pairs are directional: the first endpoint always comes from Vertex1's list and the
            // second from Vertex2's. The loops return the first qualifying pair in sorted order.
            foreach (GardadexBarrierSourceEndpoint firstEndpoint in firstEndpoints)
            {
                foreach (GardadexBarrierSourceEndpoint secondEndpoint in secondEndpoints)
                {
                    // Objects are told apart by SourceObjectIndex alone, so the two ends of one
                    // line never close onto each other.
                    if (firstEndpoint.SourceObjectIndex == secondEndpoint.SourceObjectIndex)
                        continue;

                    // Example: endpoints at (0,0,10) and (0.3,0.4,10.2) give xyGap 0.5 and
                    // zSeparation 0.2. With tolerances 1 and 0.1, and both endpoints validating
                    // elevation, 0.2 > 0.1, so they do not meet and the pair becomes a closure. If
                    // either endpoint skips elevation validation, the pair counts as already met
                    // and is skipped.
                    double xyGap = Distance2D(firstEndpoint.Position, secondEndpoint.Position);
                    double zSeparation = Math.Abs(secondEndpoint.Position.Z - firstEndpoint.Position.Z);
                    if (DirectlyMeet(
                        firstEndpoint,
                        secondEndpoint,
                        xyGap,
                        zSeparation,
                        horizontalTolerance,
                        verticalTolerance))
                    {
                        // A supplemental edge is only required when
                        // a gap remains and must be recorded.
                        continue;
                    }

                    // Mapping distances are horizontal only. The Z deltas below are signed, TIN
                    // elevation minus source elevation.
                    double firstMapping = Distance2D(firstEndpoint.Position, tinFirst);
                    double secondMapping = Distance2D(secondEndpoint.Position, tinSecond);
                    return new GardadexJunctionClosure(
                        edgeId,
                        firstEndpoint,
                        secondEndpoint,
                        tinFirst,
                        tinSecond,
                        firstMapping,
                        secondMapping,
                        tinFirst.Z - firstEndpoint.Position.Z,
                        tinSecond.Z - secondEndpoint.Position.Z,
                        xyGap,
                        zSeparation);
                }
            }

            return null;
        }

        /// <summary>Returns true when an endpoint is within horizontal mapping and, if requested, vertical validation tolerance.</summary>
        private static bool EndpointMaps(
            GardadexBarrierSourceEndpoint endpoint,
            Classification.GardadexPoint3 tinVertex,
            double horizontalTolerance,
            double verticalTolerance)
        {
            // The horizontal test always applies. The vertical test applies only when the endpoint
            // asks for elevation validation.
            if (Distance2D(endpoint.Position, tinVertex) > horizontalTolerance)
                return false;
            return !endpoint.ValidateElevation ||
                Math.Abs(tinVertex.Z - endpoint.Position.Z) <= verticalTolerance;
        }

        /// <summary>Returns true when an opposite endpoint pair is already directly connected rather than needing a closure.</summary>
        private static bool DirectlyMeet(
            GardadexBarrierSourceEndpoint first,
            GardadexBarrierSourceEndpoint second,
            double xyGap,
            double zSeparation,
            double horizontalTolerance,
            double verticalTolerance)
        {
            // The vertical check is waived as soon as either endpoint opts out of elevation
            // validation.
            return xyGap <= horizontalTolerance &&
                (!first.ValidateElevation ||
                    !second.ValidateElevation ||
                    zSeparation <= verticalTolerance);
        }

        /// <summary>Validates user-constructed endpoint metadata before testing closures.</summary>
        private static void ValidateSourceEndpoints(
            IReadOnlyList<GardadexBarrierSourceEndpoint> sourceEndpoints)
        {
            foreach (GardadexBarrierSourceEndpoint endpoint in sourceEndpoints)
            {
                // Callers build these records themselves, so each field is checked here before it
                // is used for sorting or distance.
                if (endpoint.SourceObjectIndex < 0)
                    throw new ArgumentOutOfRangeException(
                        nameof(sourceEndpoints),
                        "Source object indices cannot be negative.");
                // Each source line has exactly two ends, indexed 0 and 1.
                if (endpoint.SourceEndpointIndex is not (0 or 1))
                    throw new ArgumentOutOfRangeException(
                        nameof(sourceEndpoints),
                        "Source endpoint indices must be 0 or 1.");
                // The handle is the last ordinal sort key in MapEndpointsToTinVertices.
                if (string.IsNullOrWhiteSpace(endpoint.SourceObjectHandle))
                    throw new ArgumentException(
                        "Every source endpoint requires an object handle.",
                        nameof(sourceEndpoints));
                // A NaN coordinate would give a NaN distance, and "NaN > tolerance" is false, so
                // such an endpoint would pass the horizontal test in EndpointMaps for every
                // vertex.
                if (!IsFinite(endpoint.Position.X) ||
                    !IsFinite(endpoint.Position.Y) ||
                    !IsFinite(endpoint.Position.Z))
                    throw new ArgumentException(
                        "Source endpoint coordinates must be finite.",
                        nameof(sourceEndpoints));
            }
        }

        /// <summary>Calculates the two-dimensional source gap.</summary>
        private static double Distance2D(
            Classification.GardadexPoint3 first,
            Classification.GardadexPoint3 second)
        {
            // Z is ignored here. Elevation is compared separately against the vertical tolerance.
            double dx = second.X - first.X;
            double dy = second.Y - first.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Returns true when a value is finite and positive.</summary>
        private static bool IsFinitePositive(double value) =>
            value > 0d && IsFinite(value);

        /// <summary>Returns true when a value is not NaN or infinity.</summary>
        private static bool IsFinite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
