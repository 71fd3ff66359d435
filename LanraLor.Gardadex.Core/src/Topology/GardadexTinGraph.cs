/*
 * Holds a triangulated irregular network as id-keyed vertices, edges and triangles, and checks on
 * construction that their cross-references agree. The constructor indexes each list by id and
 * rejects duplicates. Validate then checks edges against vertices and triangles, triangles against
 * edges, and the number of triangles that list each edge; a graph that fails any check throws and
 * is never built. GetOtherTriangleId walks from a triangle across an edge, and
 * GardadexTopologyTolerance derives a distance tolerance from the vertex extent. The flood-fill
 * result reports filled triangles and frontier edges, and counts the region as enclosed when no
 * unbarriered frontier edge remains.
 */
using System;
using System.Collections.Generic;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology
{
    public sealed record GardadexTinVertex(int Id, GardadexPoint3 Position);

    /// <summary>
    /// A null Triangle2Id marks an edge with a triangle on one side only; Validate then expects
    /// exactly one triangle to list it.
    /// </summary>
    public sealed record GardadexTinEdge(
        int Id,
        int Vertex1Id,
        int Vertex2Id,
        int Triangle1Id,
        int? Triangle2Id);

    /// <summary>
    /// EdgeIds must hold exactly three distinct ids of existing edges, and each of those edges must
    /// name this triangle back.
    /// </summary>
    public sealed record GardadexTinTriangle(
        int Id,
        GardadexTriangle Geometry,
        IReadOnlyList<int> EdgeIds);

    public sealed class GardadexTinGraph
    {
        private readonly Dictionary<int, GardadexTinVertex> _vertices;
        private readonly Dictionary<int, GardadexTinEdge> _edges;
        private readonly Dictionary<int, GardadexTinTriangle> _triangles;

        /// <summary>
        /// Index copies each list into a new dictionary, so later changes to the passed lists do
        /// not reach the graph; the records themselves are shared.
        /// </summary>
        public GardadexTinGraph(
            IReadOnlyList<GardadexTinVertex> vertices,
            IReadOnlyList<GardadexTinEdge> edges,
            IReadOnlyList<GardadexTinTriangle> triangles)
        {
            if (vertices is null) throw new ArgumentNullException(nameof(vertices));
            if (edges is null) throw new ArgumentNullException(nameof(edges));
            if (triangles is null) throw new ArgumentNullException(nameof(triangles));
            if (triangles.Count == 0)
            {
                throw new ArgumentException("The visible TIN contains no triangles.", nameof(triangles));
            }

            _vertices = Index(vertices, vertex => vertex.Id, nameof(vertices));
            _edges = Index(edges, edge => edge.Id, nameof(edges));
            _triangles = Index(triangles, triangle => triangle.Id, nameof(triangles));
            Validate();
        }

        public IReadOnlyDictionary<int, GardadexTinVertex> Vertices => _vertices;
        public IReadOnlyDictionary<int, GardadexTinEdge> Edges => _edges;
        public IReadOnlyDictionary<int, GardadexTinTriangle> Triangles => _triangles;

        /// <summary>
        /// Only the edge's Id is checked against the graph, and the passed record's own triangle
        /// ids are used. The result is null when triangleId is the sole triangle of a one-sided
        /// edge.
        /// </summary>
        public int? GetOtherTriangleId(GardadexTinEdge edge, int triangleId)
        {
            if (!_edges.ContainsKey(edge.Id))
                throw new InvalidOperationException($"Edge {edge.Id} is not part of this TIN graph.");
            if (edge.Triangle1Id == triangleId) return edge.Triangle2Id;
            if (edge.Triangle2Id == triangleId) return edge.Triangle1Id;
            throw new InvalidOperationException(
                $"Triangle {triangleId} is not incident to edge {edge.Id}.");
        }

        /// <summary>
        /// Each pass relies on the one before: the triangle pass reads edges whose own references
        /// have already passed the first loop, and the last pass compares counts gathered in the
        /// triangle pass.
        /// </summary>
        private void Validate()
        {
            var edgeIncidenceCounts = new Dictionary<int, int>();

            foreach (GardadexTinEdge edge in _edges.Values)
            {
                if (edge.Vertex1Id == edge.Vertex2Id)
                    throw new ArgumentException($"TIN edge {edge.Id} is degenerate.");
                if (!_vertices.ContainsKey(edge.Vertex1Id) ||
                    !_vertices.ContainsKey(edge.Vertex2Id))
                {
                    throw new ArgumentException($"TIN edge {edge.Id} references a missing vertex.");
                }
                if (!_triangles.ContainsKey(edge.Triangle1Id))
                    throw new ArgumentException($"TIN edge {edge.Id} references a missing first triangle.");
                if (edge.Triangle2Id.HasValue && !_triangles.ContainsKey(edge.Triangle2Id.Value))
                    throw new ArgumentException($"TIN edge {edge.Id} references a missing second triangle.");
                // Comparing int? with int means a null Triangle2Id never matches, so only a second
                // id equal to the first is rejected.
                if (edge.Triangle2Id == edge.Triangle1Id)
                    throw new ArgumentException($"TIN edge {edge.Id} references the same triangle twice.");
            }

            foreach (GardadexTinTriangle triangle in _triangles.Values)
            {
                if (triangle.Geometry is null)
                    throw new ArgumentException($"TIN triangle {triangle.Id} has no geometry.");
                if (triangle.EdgeIds is null || triangle.EdgeIds.Count != 3)
                {
                    throw new ArgumentException(
                        $"TIN triangle {triangle.Id} must have exactly three edges.");
                }

                var distinctEdges = new HashSet<int>();
                foreach (int edgeId in triangle.EdgeIds)
                {
                    if (!distinctEdges.Add(edgeId))
                    {
                        throw new ArgumentException(
                            $"TIN triangle {triangle.Id} repeats edge {edgeId}.");
                    }
                    if (!_edges.TryGetValue(edgeId, out GardadexTinEdge edge))
                    {
                        throw new ArgumentException(
                            $"TIN triangle {triangle.Id} references missing edge {edgeId}.");
                    }
                    // This back-reference check, together with the count check below, makes
                    // edge-to-triangle and triangle-to-edge links agree in both directions.
                    if (edge.Triangle1Id != triangle.Id && edge.Triangle2Id != triangle.Id)
                    {
                        throw new ArgumentException(
                            $"TIN edge {edgeId} does not reference triangle {triangle.Id}.");
                    }
                    // TryGetValue leaves count at 0 the first time an edge is seen, so its first
                    // sighting records 1.
                    edgeIncidenceCounts.TryGetValue(edgeId, out int count);
                    edgeIncidenceCounts[edgeId] = count + 1;
                }
            }

            // An edge that declares two triangles but appears in only one triangle's EdgeIds gives
            // 1 against an expected 2. An edge that no triangle lists gives 0, and both cases
            // throw.
            foreach (GardadexTinEdge edge in _edges.Values)
            {
                edgeIncidenceCounts.TryGetValue(edge.Id, out int actualCount);
                int expectedCount = edge.Triangle2Id.HasValue ? 2 : 1;
                if (actualCount != expectedCount)
                {
                    throw new ArgumentException(
                        $"TIN edge {edge.Id} is declared by {actualCount} triangles; expected {expectedCount}.");
                }
            }
        }

        /// <summary>
        /// The parameterName is passed to the exception, so a duplicate id reports which input list
        /// held it.
        /// </summary>
        private static Dictionary<int, T> Index<T>(
            IReadOnlyList<T> items,
            Func<T, int> idSelector,
            string parameterName)
        {
            var result = new Dictionary<int, T>();
            foreach (T item in items)
            {
                int id = idSelector(item);
                if (result.ContainsKey(id))
                    throw new ArgumentException($"Duplicate topology ID {id}.", parameterName);
                result.Add(id, item);
            }
            return result;
        }
    }

    public static class GardadexTopologyTolerance
    {
        private const double MinimumDrawingUnitTolerance = 1.0e-6;
        private const double ExtentScale = 1.0e-9;

        /// <summary>
        /// The tolerance is the diagonal of the vertices' X/Y bounding box times 1e-9, never below
        /// 1e-6. A 3000 x 4000 extent gives a diagonal of 5000 and a tolerance of 5e-6, while 100 x
        /// 0 gives 1e-7, which is raised to 1e-6.
        /// </summary>
        public static double ForGraph(GardadexTinGraph graph)
        {
            if (graph is null) throw new ArgumentNullException(nameof(graph));
            double minimumX = double.PositiveInfinity;
            double minimumY = double.PositiveInfinity;
            double maximumX = double.NegativeInfinity;
            double maximumY = double.NegativeInfinity;
            foreach (GardadexTinVertex vertex in graph.Vertices.Values)
            {
                minimumX = Math.Min(minimumX, vertex.Position.X);
                minimumY = Math.Min(minimumY, vertex.Position.Y);
                maximumX = Math.Max(maximumX, vertex.Position.X);
                maximumY = Math.Max(maximumY, vertex.Position.Y);
            }
            double width = maximumX - minimumX;
            double height = maximumY - minimumY;
            double diagonal = Math.Sqrt(width * width + height * height);
            // A NaN coordinate carries through Math.Min and Math.Max into the diagonal, and
            // extremely large spans overflow to infinity when squared; both end up here.
            if (double.IsNaN(diagonal) || double.IsInfinity(diagonal))
                throw new GardadexTopologyValidationException("The visible TIN extent is not finite.");
            return Math.Max(MinimumDrawingUnitTolerance, diagonal * ExtentScale);
        }
    }

    public sealed class GardadexTopologyValidationException : Exception
    {
        public GardadexTopologyValidationException(string message) : base(message)
        {
        }
    }

    public readonly record struct GardadexFloodFillOptions(
        bool RequireEnclosedRegion);

    public sealed class GardadexFloodFillResult
    {
        public GardadexFloodFillResult(
            IReadOnlyList<int> triangleIds,
            IReadOnlyCollection<int> blockedBarrierEdgeIds,
            IReadOnlyCollection<int> unbarrieredFrontierEdgeIds)
        {
            TriangleIds = triangleIds ?? throw new ArgumentNullException(nameof(triangleIds));
            BlockedBarrierEdgeIds = blockedBarrierEdgeIds
                                    ?? throw new ArgumentNullException(nameof(blockedBarrierEdgeIds));
            UnbarrieredFrontierEdgeIds = unbarrieredFrontierEdgeIds
                                         ?? throw new ArgumentNullException(nameof(unbarrieredFrontierEdgeIds));
        }

        public IReadOnlyList<int> TriangleIds { get; }
        public IReadOnlyCollection<int> BlockedBarrierEdgeIds { get; }
        public IReadOnlyCollection<int> UnbarrieredFrontierEdgeIds { get; }
        /// <summary>
        /// The region counts as enclosed only when no frontier edge was left without a barrier,
        /// whatever barrier edges were blocked.
        /// </summary>
        public bool IsEnclosed => UnbarrieredFrontierEdgeIds.Count == 0;
    }
}
