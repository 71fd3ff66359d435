/*
 * Reads a Civil 3D TIN surface and a set of boundary polylines from a drawing and copies them into
 * plain Gardadex types. Read works inside one open-close transaction. It copies the three vertex
 * locations of each visible triangle, then walks each boundary, rejecting any that is open or has
 * an arc segment, and records its vertices as a region named by its layer. Because the result
 * holds only copies, it stays usable after the transaction ends.
 */
using System;
using System.Collections.Generic;

using LanraLor.Gardadex.Core.Classification;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Civil3D;

/// <summary>
/// Bundle returned by Read: the surface triangles and one region per boundary, both in input order.
/// </summary>
internal sealed record GardadexInput(
    IReadOnlyList<GardadexTriangle> Triangles,
    IReadOnlyList<GardadexRegion> Regions);

internal static class GardadexDrawingReader
{
    public static GardadexInput Read(Database database, ObjectId surfaceId, IReadOnlyList<ObjectId> boundaryIds)
    {
        var triangles = new List<GardadexTriangle>();
        var regions = new List<GardadexRegion>();

        // Open-close transaction, since this only reads; the objects do not outlive it because
        // everything is copied into Gardadex types.
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        // The cast needs surfaceId to name a TinSurface; any other object throws
        // InvalidCastException.
        var surface = (TinSurface)transaction.GetObject(surfaceId, OpenMode.ForRead);

        // The false argument leaves hidden triangles out, so only the visible ones are read.
        foreach (TinSurfaceTriangle triangle in surface.GetTriangles(false))
        {
            triangles.Add(new GardadexTriangle(
                ToGardadex(triangle.Vertex1.Location),
                ToGardadex(triangle.Vertex2.Location),
                ToGardadex(triangle.Vertex3.Location)));
        }

        foreach (var boundaryId in boundaryIds)
        {
            // Each boundary id must name a lightweight Polyline, or the cast throws.
            var polyline = (Polyline)transaction.GetObject(boundaryId, OpenMode.ForRead);
            if (!polyline.Closed)
            {
                // Any rejected boundary aborts the whole read, so no partial input is returned.
                throw new InvalidOperationException($"Boundary on layer '{polyline.Layer}' is not closed.");
            }

            var points = new List<GardadexPoint2>(polyline.NumberOfVertices);
            for (var index = 0; index < polyline.NumberOfVertices; index++)
            {
                // A zero bulge means a straight segment. On a closed polyline the last vertex's
                // bulge covers the closing segment, so every segment is checked.
                if (Math.Abs(polyline.GetBulgeAt(index)) > 0d)
                {
                    throw new InvalidOperationException($"Boundary on layer '{polyline.Layer}' contains an arc segment.");
                }

                var point = polyline.GetPoint2dAt(index);
                // Only X and Y are kept, so a region is a flat outline.
                points.Add(new GardadexPoint2(point.X, point.Y));
            }

            // The layer name is the region's name, so two boundaries on one layer give two regions
            // with the same name.
            regions.Add(new GardadexRegion(polyline.Layer, points));
        }

        transaction.Commit();
        return new GardadexInput(triangles, regions);
    }

    private static GardadexPoint3 ToGardadex(Point3d point) => new(point.X, point.Y, point.Z);
}
