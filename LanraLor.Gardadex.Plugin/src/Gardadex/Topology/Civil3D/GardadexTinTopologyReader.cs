using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>
/// Reads the visible triangles of one TIN surface into a topology graph: vertices are shared by
/// position, and each edge records the one or two triangles on either side of it.
/// </summary>
internal static class GardadexTinTopologyReader
{
    public static GardadexTinGraphReadResult ReadGraph(Database database, ObjectId surfaceId)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));

        var vertexIds = new Dictionary<(double X, double Y), int>();
        var vertices = new List<GardadexTinVertex>();
        var edgeIds = new Dictionary<(int, int), int>();
        var edges = new List<GardadexTinEdge>();
        var triangles = new List<GardadexTinTriangle>();

        using (Transaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            if (transaction.GetObject(surfaceId, OpenMode.ForRead) is not TinSurface surface)
            {
                throw new GardadexTopologyValidationException(
                    "The selected object is not a Civil 3D TIN surface.");
            }

            // Hidden triangles are left out, so the graph describes only the surface as displayed.
            foreach (TinSurfaceTriangle triangle in surface.GetTriangles(false))
            {
                int id = triangles.Count;
                int[] corners =
                [
                    VertexId(triangle.Vertex1.Location),
                    VertexId(triangle.Vertex2.Location),
                    VertexId(triangle.Vertex3.Location),
                ];
                var triangleEdges = new int[3];
                for (int side = 0; side < 3; side++)
                {
                    triangleEdges[side] = EdgeId(id, corners[side], corners[(side + 1) % 3]);
                }

                triangles.Add(new GardadexTinTriangle(
                    id,
                    new GardadexTriangle(
                        vertices[corners[0]].Position,
                        vertices[corners[1]].Position,
                        vertices[corners[2]].Position),
                    triangleEdges));
            }

            transaction.Commit();
        }

        // A surface with no visible triangle is a rejected input, reported like any other topology
        // failure; so is one the graph refuses.
        if (triangles.Count == 0)
            throw new GardadexTopologyValidationException("The visible TIN contains no triangles.");

        GardadexTinGraph graph;
        try
        {
            graph = new GardadexTinGraph(vertices, edges, triangles);
        }
        catch (ArgumentException exception)
        {
            throw new GardadexTopologyValidationException(exception.Message);
        }

        return new GardadexTinGraphReadResult(graph, GardadexTopologyTolerance.ForGraph(graph));

        // TIN vertices are unique in plan, so the XY position identifies a vertex shared by
        // neighbouring triangles.
        int VertexId(Point3d location)
        {
            if (!vertexIds.TryGetValue((location.X, location.Y), out int id))
            {
                id = vertices.Count;
                vertexIds.Add((location.X, location.Y), id);
                vertices.Add(new GardadexTinVertex(
                    id,
                    new GardadexPoint3(location.X, location.Y, location.Z)));
            }

            return id;
        }

        // The first triangle on an edge creates it; the second fills its other side, and a third
        // means the surface is not a proper TIN.
        int EdgeId(int triangleId, int first, int second)
        {
            var key = first < second ? (first, second) : (second, first);
            if (!edgeIds.TryGetValue(key, out int id))
            {
                id = edges.Count;
                edgeIds.Add(key, id);
                edges.Add(new GardadexTinEdge(id, key.Item1, key.Item2, triangleId, null));
                return id;
            }

            if (edges[id].Triangle2Id.HasValue)
            {
                throw new GardadexTopologyValidationException(
                    $"TIN edge {id} is shared by more than two triangles.");
            }

            edges[id] = edges[id] with { Triangle2Id = triangleId };
            return id;
        }
    }
}
