/*
 * Finds which segments of a Civil 3D feature line are curved. It explodes the line into transient
 * geometry, matches the curved pieces to segments of allPoints and translates those segment
 * indexes through pointMapping.ApiSegmentOwners. Read accepts only a single non-database-resident
 * result. A 2D Polyline is checked segment by segment for bulges. A simple Polyline3d is exploded
 * again into Lines, which are chained into an ordered path and passed to
 * GardadexExplodedPolylineCurveCandidateLocator. Every unsupported shape or exception becomes a
 * Failed discovery with a reason code, and the exploded objects are disposed in finally blocks.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.PaintMap;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;

internal static class GardadexFeatureLineTransientCurveReader
{
    /// <summary>
    /// isClosed describes allPoints, and tolerance is the plan (XY) distance within which two
    /// points count as equal.
    /// </summary>
    public static GardadexFeatureLineCurveCandidateDiscovery Read(
        Autodesk.Civil.DatabaseServices.FeatureLine featureLine,
        IReadOnlyList<Point3d> allPoints,
        GardadexFeatureLinePointIndexMapping pointMapping,
        bool isClosed,
        double tolerance)
    {
        var exploded = new DBObjectCollection();
        try
        {
            featureLine.Explode(exploded);
            // The feature line may explode into several objects, but only a single top-level
            // object is interpreted.
            if (exploded.Count != 1) return Failed("UNSUPPORTED_TRANSIENT_REPRESENTATION:EXPECTED_ONE_TOP_LEVEL_OBJECT");
            DBObject candidate = exploded[0];
            // A non-null ObjectId means the output was added to a database, so it is rejected
            // instead of read as transient geometry.
            if (!candidate.ObjectId.IsNull) return Failed("DATABASE_RESIDENT_EXPLODE_OUTPUT");
            return candidate switch
            {
                Polyline polyline => ReadPolyline(polyline, allPoints, pointMapping, isClosed, tolerance),
                Polyline3d polyline3d when polyline3d.PolyType == Autodesk.AutoCAD.DatabaseServices.Poly3dType.SimplePoly =>
                    ReadPolyline3d(polyline3d, allPoints, pointMapping, isClosed, tolerance),
                Polyline3d => Failed("UNSUPPORTED_TRANSIENT_REPRESENTATION:NON_SIMPLE_3D_POLYLINE"),
                _ => Failed("UNSUPPORTED_TRANSIENT_REPRESENTATION:" + RuntimeType(candidate)),
            };
        }
        catch (Exception exception)
        {
            // Exceptions from either explode, or from BuildOrderedLinePath, become a failure
            // reason with the exception message appended.
            return Failed("TRANSIENT_INSPECTION_FAILED:" + exception.Message);
        }
        finally
        {
            // Running in finally covers every return path, including those inside the switch.
            DisposeExploded(exploded);
        }
    }

    private static GardadexFeatureLineCurveCandidateDiscovery ReadPolyline(
        Autodesk.AutoCAD.DatabaseServices.Polyline polyline,
        IReadOnlyList<Point3d> allPoints,
        GardadexFeatureLinePointIndexMapping pointMapping,
        bool isClosed,
        double tolerance)
    {
        var ownerIds = new List<int>();
        // For a closed polyline the last segment runs from the final vertex back to vertex 0,
        // which is why the end index is taken modulo the vertex count.
        int segments = SegmentCount(polyline.NumberOfVertices, polyline.Closed);
        for (int i = 0; i < segments; i++)
        {
            // A bulge whose magnitude is at most 1e-12 is treated as a straight segment and
            // skipped, so only arc segments are mapped.
            if (Math.Abs(polyline.GetBulgeAt(i)) <= 0.000000000001d) continue;
            Point3d start = polyline.GetPoint3dAt(i);
            Point3d end = polyline.GetPoint3dAt((i + 1) % polyline.NumberOfVertices);
            // A curved segment is matched by its endpoints in plan, in either direction, against
            // the segments of allPoints.
            int[] matches = FindMatchingSegments(start, end, allPoints, isClosed, tolerance);
            if (matches.Length == 0) return Failed("UNMAPPED_CURVE_PART");
            // Two or more matches, for example segments that coincide in plan, leave the owner
            // undecidable, so the whole read fails.
            if (matches.Length != 1) return Failed("AMBIGUOUS_CURVE_PART");
            int piSegment = matches[0];
            if (piSegment < 0 || piSegment >= pointMapping.ApiSegmentOwners.Count)
                return Failed("CURVE_PART_API_INDEX_OUT_OF_RANGE");
            // Owner ids are added in segment order and are not de-duplicated, so two arcs with the
            // same owner give that owner twice.
            ownerIds.Add(pointMapping.ApiSegmentOwners[piSegment]);
        }
        return GardadexFeatureLineCurveCandidateDiscovery.Passed(ownerIds);
    }

    private static GardadexFeatureLineCurveCandidateDiscovery ReadPolyline3d(
        Autodesk.AutoCAD.DatabaseServices.Polyline3d polyline3d,
        IReadOnlyList<Point3d> allPoints,
        GardadexFeatureLinePointIndexMapping pointMapping,
        bool isClosed,
        double tolerance)
    {
        var nested = new DBObjectCollection();
        try
        {
            polyline3d.Explode(nested);
            if (nested.Count == 0) return Failed("UNSUPPORTED_TRANSIENT_REPRESENTATION:EMPTY_NESTED_EXPLODE");
            var lines = new List<Autodesk.AutoCAD.DatabaseServices.Line>(nested.Count);
            foreach (DBObject child in nested)
            {
                // Each nested child must be transient and a Line; the first exception to this
                // fails the whole discovery.
                if (!child.ObjectId.IsNull) return Failed("DATABASE_RESIDENT_NESTED_EXPLODE_OUTPUT");
                if (child is not Autodesk.AutoCAD.DatabaseServices.Line line)
                    return Failed("UNSUPPORTED_TRANSIENT_REPRESENTATION:NESTED_" + RuntimeType(child));
                lines.Add(line);
            }
            // Both the chained path and allPoints are converted to the Core point type before the
            // locator is called.
            GardadexExplodedPolylineCurveCandidates mapped =
                GardadexExplodedPolylineCurveCandidateLocator.Locate(
                    ToGardadexPoints(BuildOrderedLinePath(lines, tolerance)),
                    ToGardadexPoints(allPoints), pointMapping, isClosed, tolerance);
            return mapped.Succeeded
                ? GardadexFeatureLineCurveCandidateDiscovery.Passed(mapped.CandidatePiSegments)
                : Failed("TESSELLATED_3D_CURVE_MAPPING_FAILED:" + mapped.FailureReason);
        }
        finally
        {
            DisposeExploded(nested);
        }
    }

    /// <summary>
    /// Starts at the first line's StartPoint and appends the far end of each line that touches the
    /// current end in XY. Lines (A→B) and (C→B) give [A, B, C]. Because only the first line's start
    /// is used to begin, lines (B→A) and (B→C) throw: after B, A neither B nor C touches A. The
    /// lines must therefore already be in path order. Callers pass a non-empty list.
    /// </summary>
    private static List<Point3d> BuildOrderedLinePath(
        IReadOnlyList<Autodesk.AutoCAD.DatabaseServices.Line> lines, double tolerance)
    {
        var path = new List<Point3d> { lines[0].StartPoint };
        foreach (Autodesk.AutoCAD.DatabaseServices.Line line in lines)
        {
            Point3d current = path[^1];
            if (MatchesXy(current, line.StartPoint, tolerance))
                path.Add(line.EndPoint);
            else if (MatchesXy(current, line.EndPoint, tolerance))
                path.Add(line.StartPoint);
            else throw new InvalidOperationException("Nested exploded lines are not one ordered contiguous path.");
        }
        return path;
    }

    private static int[] FindMatchingSegments(Point3d start, Point3d end,
        IReadOnlyList<Point3d> source, bool isClosed, double tolerance)
    {
        var points = new List<Point3d>(source);
        // When a closed list repeats its first point at the end within 3D tolerance, the copy is
        // dropped so the wrap segment is not zero length. Closed A, B, C, A becomes A, B, C with
        // segments AB, BC and CA.
        if (isClosed && points.Count > 1 && Matches3d(points[0], points[^1], tolerance))
            points.RemoveAt(points.Count - 1);
        int count = SegmentCount(points.Count, isClosed);
        var matches = new List<int>();
        for (int i = 0; i < count; i++)
        {
            Point3d first = points[i];
            Point3d second = points[(i + 1) % points.Count];
            if ((MatchesXy(start, first, tolerance) && MatchesXy(end, second, tolerance)) ||
                (MatchesXy(start, second, tolerance) && MatchesXy(end, first, tolerance)))
                matches.Add(i);
        }
        return matches.ToArray();
    }

    private static IReadOnlyList<GardadexPoint3> ToGardadexPoints(IReadOnlyList<Point3d> source) =>
        source.Select(point => new GardadexPoint3(point.X, point.Y, point.Z)).ToArray();

    private static GardadexFeatureLineCurveCandidateDiscovery Failed(string reason) =>
        GardadexFeatureLineCurveCandidateDiscovery.Failed(reason);

    /// <summary>
    /// Four points give 3 segments when open and 4 when closed; fewer than two points give 0.
    /// </summary>
    private static int SegmentCount(int pointCount, bool isClosed) =>
        pointCount < 2 ? 0 : (isClosed ? pointCount : pointCount - 1);

    /// <summary>
    /// Compares squared distances so no square root is needed; Z is ignored.
    /// </summary>
    private static bool MatchesXy(Point3d first, Point3d second, double tolerance)
    {
        double dx = second.X - first.X, dy = second.Y - first.Y;
        return dx * dx + dy * dy <= tolerance * tolerance;
    }

    /// <summary>
    /// Includes Z and is used only to detect a duplicated closing point.
    /// </summary>
    private static bool Matches3d(Point3d first, Point3d second, double tolerance) =>
        first.DistanceTo(second) <= tolerance;

    private static string RuntimeType(DBObject value)
    {
        // Prefers the AutoCAD runtime class name and falls back to the .NET type name if that
        // lookup throws.
        try { return value.GetRXClass().Name; }
        catch (Exception) { return value.GetType().Name; }
    }

    private static void DisposeExploded(DBObjectCollection objects)
    {
        foreach (DBObject value in objects)
        {
            // A failing Dispose is ignored so that the remaining objects and the collection itself
            // are still disposed.
            try { if (!value.IsDisposed) value.Dispose(); }
            catch (Exception) { }
        }
        objects.Dispose();
    }
}
