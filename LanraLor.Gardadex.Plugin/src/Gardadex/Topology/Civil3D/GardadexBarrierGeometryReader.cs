/*
 * Turns the selected drawing objects into straight candidate segments, plus the free endpoints of
 * open paths, and counts what cannot be used. Read opens each object read-only in one open-close
 * transaction and sends it by type to a per-type reader. Every reader passes its segments through
 * AddSegment, which rejects any segment whose XY length is within tolerance and adds to an
 * unsupported-segment counter shared by ref. An endpoint is recorded only at an open end whose
 * adjoining segment was accepted. Each segment and endpoint carries the object's position in the
 * selection list as its source index, and feature lines and 3D polylines ask for elevation
 * validation.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CivilDatabase = Autodesk.Civil.DatabaseServices;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

internal static class GardadexBarrierGeometryReader
{
    /// <summary>
    /// Each object lands in exactly one switch case, and each case increments exactly one of the
    /// supported or unsupported object counters, so the two always add up to
    /// selectedObjectIds.Count, which is reported as the total.
    /// </summary>
    public static GardadexBarrierGeometryReadResult Read(
        Database database,
        IReadOnlyList<ObjectId> selectedObjectIds,
        double tolerance)
    {
        if (selectedObjectIds is null) throw new ArgumentNullException(nameof(selectedObjectIds));

        var candidates = new List<GardadexCandidateSegment>();
        var sourceEndpoints = new List<GardadexBarrierSourceEndpoint>();
        var supportedObjectCount = 0;
        var unsupportedObjectCount = 0;
        var unsupportedSegmentCount = 0;

        // The same transaction is passed to ReadPolyline3d because the vertices of a 3D polyline
        // are separate objects that must be opened through it.
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        for (var objectIndex = 0; objectIndex < selectedObjectIds.Count; objectIndex++)
        {
            var dbObject = transaction.GetObject(selectedObjectIds[objectIndex], OpenMode.ForRead);
            switch (dbObject)
            {
                case CivilDatabase.FeatureLine featureLine:
                    supportedObjectCount++;
                    ReadFeatureLine(
                        featureLine,
                        objectIndex,
                        tolerance,
                        candidates,
                        sourceEndpoints,
                        ref unsupportedSegmentCount);
                    break;

                // This guarded case must stay ahead of the unguarded Polyline3d case below, or
                // every 3D polyline would fall into the unsupported branch.
                case Polyline3d polyline3d when polyline3d.PolyType == Poly3dType.SimplePoly:
                    supportedObjectCount++;
                    ReadPolyline3d(
                        transaction,
                        polyline3d,
                        objectIndex,
                        tolerance,
                        candidates,
                        sourceEndpoints,
                        ref unsupportedSegmentCount);
                    break;

                // A non-simple 3D polyline is counted as one unsupported segment and tallied in
                // unsupportedObjectCount, not supportedObjectCount.
                case Polyline3d:
                    unsupportedObjectCount++;
                    unsupportedSegmentCount++;
                    break;

                case Polyline polyline2d:
                    supportedObjectCount++;
                    ReadPolyline(
                        polyline2d,
                        objectIndex,
                        tolerance,
                        candidates,
                        sourceEndpoints,
                        ref unsupportedSegmentCount);
                    break;

                // A line is a single segment with index 0. Its two endpoints are recorded only if
                // AddSegment accepted that segment.
                case Line line:
                    supportedObjectCount++;
                    if (AddSegment(
                            objectIndex,
                            0,
                            line.StartPoint,
                            line.EndPoint,
                            validateElevation: false,
                            tolerance,
                            candidates,
                            ref unsupportedSegmentCount))
                    {
                        AddSourceEndpoint(
                            sourceEndpoints,
                            objectIndex,
                            line.Handle.ToString(),
                            endpointIndex: 0,
                            line.StartPoint,
                            validateElevation: false);
                        AddSourceEndpoint(
                            sourceEndpoints,
                            objectIndex,
                            line.Handle.ToString(),
                            endpointIndex: 1,
                            line.EndPoint,
                            validateElevation: false);
                    }

                    break;

                // Unsupported object types are tallied in unsupportedObjectCount without adding to
                // supportedObjectCount or unsupported segments.
                default:
                    unsupportedObjectCount++;
                    break;
            }
        }

        transaction.Commit();
        return new GardadexBarrierGeometryReadResult(
            candidates,
            sourceEndpoints,
            selectedObjectIds.Count,
            supportedObjectCount,
            unsupportedObjectCount,
            unsupportedSegmentCount);
    }

    /// <summary>
    /// A feature line with any curve is rejected whole, yet it still counts as a supported object.
    /// The unsupported count grows by its number of linearized segments, with a minimum of 1. For
    /// example, 5 linearization points add 4 if the line is open and 5 if it is closed.
    /// </summary>
    private static void ReadFeatureLine(
        CivilDatabase.FeatureLine featureLine,
        int objectIndex,
        double tolerance,
        ICollection<GardadexCandidateSegment> candidates,
        ICollection<GardadexBarrierSourceEndpoint> sourceEndpoints,
        ref int unsupportedSegments)
    {
        if (featureLine.CurvesCount > 0)
        {
            var linearizedPoints = featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllLinearizationPoints);
            unsupportedSegments += Math.Max(1, SegmentCount(linearizedPoints.Count, featureLine.Closed));
            return;
        }

        // The points are copied into a List so that RemoveRepeatedClosingPoint can remove an
        // element.
        var points = CopyPoints(featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints));
        // Without this step, a closed line whose last point repeats the first would produce a
        // zero-length closing segment. For example, 5 points with P4≈P0 would give the segment
        // P4→P0, which AddSegment rejects as unsupported. After removal, 4 points give 4 segments,
        // and P3→P0 is the real closing edge.
        RemoveRepeatedClosingPoint(points, featureLine.Closed, tolerance);
        AddPath(
            objectIndex,
            points,
            featureLine.Closed,
            validateElevation: true,
            tolerance,
            candidates,
            ref unsupportedSegments);
        AddOpenPathEndpoints(
            sourceEndpoints,
            objectIndex,
            featureLine.Handle.ToString(),
            points,
            featureLine.Closed,
            validateElevation: true,
            tolerance);
    }

    /// <summary>
    /// Vertex positions keep their Z, and elevation validation is requested for every segment and
    /// endpoint.
    /// </summary>
    private static void ReadPolyline3d(
        Transaction transaction,
        Polyline3d polyline,
        int objectIndex,
        double tolerance,
        ICollection<GardadexCandidateSegment> candidates,
        ICollection<GardadexBarrierSourceEndpoint> sourceEndpoints,
        ref int unsupportedSegments)
    {
        var points = new List<Point3d>();
        foreach (ObjectId vertexId in polyline)
        {
            var vertex = (PolylineVertex3d)transaction.GetObject(vertexId, OpenMode.ForRead);
            points.Add(vertex.Position);
        }

        RemoveRepeatedClosingPoint(points, polyline.Closed, tolerance);
        AddPath(
            objectIndex,
            points,
            polyline.Closed,
            validateElevation: true,
            tolerance,
            candidates,
            ref unsupportedSegments);
        AddOpenPathEndpoints(
            sourceEndpoints,
            objectIndex,
            polyline.Handle.ToString(),
            points,
            polyline.Closed,
            validateElevation: true,
            tolerance);
    }

    /// <summary>
    /// Each bulged (arc) segment is counted unsupported and is not approximated by straight pieces.
    /// On a closed polyline, the modulo wraps the last segment back to vertex 0. No closing point
    /// is removed here, so a repeated closing vertex yields a near-zero segment that AddSegment
    /// rejects. Fewer than two vertices add nothing and count nothing.
    /// </summary>
    private static void ReadPolyline(
        Polyline polyline,
        int objectIndex,
        double tolerance,
        ICollection<GardadexCandidateSegment> candidates,
        ICollection<GardadexBarrierSourceEndpoint> sourceEndpoints,
        ref int unsupportedSegments)
    {
        var segmentCount = SegmentCount(polyline.NumberOfVertices, polyline.Closed);
        var firstSegmentAccepted = false;
        var lastSegmentAccepted = false;
        for (var segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
        {
            // Any nonzero bulge, however small, marks the segment as an arc.
            if (Math.Abs(polyline.GetBulgeAt(segmentIndex)) > 0)
            {
                unsupportedSegments++;
                continue;
            }

            var secondVertex = (segmentIndex + 1) % polyline.NumberOfVertices;
            var accepted = AddSegment(
                objectIndex,
                segmentIndex,
                polyline.GetPoint3dAt(segmentIndex),
                polyline.GetPoint3dAt(secondVertex),
                validateElevation: false,
                tolerance,
                candidates,
                ref unsupportedSegments);

            // The first and last flags decide which endpoints get recorded. A bulged or too-short
            // end segment leaves its flag false, so that end gets no endpoint. For a one-segment
            // polyline, both flags come from the same segment.
            if (segmentIndex == 0)
            {
                firstSegmentAccepted = accepted;
            }

            if (segmentIndex == segmentCount - 1)
            {
                lastSegmentAccepted = accepted;
            }
        }

        // Closed polylines have no free ends.
        if (polyline.Closed || segmentCount <= 0)
        {
            return;
        }

        if (firstSegmentAccepted)
        {
            AddSourceEndpoint(
                sourceEndpoints,
                objectIndex,
                polyline.Handle.ToString(),
                endpointIndex: 0,
                polyline.GetPoint3dAt(0),
                validateElevation: false);
        }

        if (lastSegmentAccepted)
        {
            AddSourceEndpoint(
                sourceEndpoints,
                objectIndex,
                polyline.Handle.ToString(),
                endpointIndex: 1,
                polyline.GetPoint3dAt(polyline.NumberOfVertices - 1),
                validateElevation: false);
        }
    }

    /// <summary>
    /// Fewer than two points count as one unsupported segment. When the path is closed, the modulo
    /// makes the final segment run from the last point back to points[0].
    /// </summary>
    private static void AddPath(
        int objectIndex,
        IReadOnlyList<Point3d> points,
        bool isClosed,
        bool validateElevation,
        double tolerance,
        ICollection<GardadexCandidateSegment> candidates,
        ref int unsupportedSegments)
    {
        var segmentCount = SegmentCount(points.Count, isClosed);
        if (segmentCount == 0)
        {
            unsupportedSegments++;
            return;
        }

        for (var segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
        {
            AddSegment(
                objectIndex,
                segmentIndex,
                points[segmentIndex],
                points[(segmentIndex + 1) % points.Count],
                validateElevation,
                tolerance,
                candidates,
                ref unsupportedSegments);
        }
    }

    /// <summary>
    /// This is the single accept-or-reject gate for segments. Only XY length is tested, so a purely
    /// vertical segment is rejected. For example, with tolerance 0.01, (0,0,0)→(0,0,5) has XY
    /// length 0 and is counted unsupported. The returned flag lets callers decide about endpoints.
    /// </summary>
    private static bool AddSegment(
        int objectIndex,
        int segmentIndex,
        Point3d first,
        Point3d second,
        bool validateElevation,
        double tolerance,
        ICollection<GardadexCandidateSegment> candidates,
        ref int unsupportedSegments)
    {
        if (Distance2D(first, second) <= tolerance)
        {
            unsupportedSegments++;
            return false;
        }

        candidates.Add(new GardadexCandidateSegment(
            objectIndex,
            segmentIndex,
            ToGardadex(first),
            ToGardadex(second),
            validateElevation));
        return true;
    }

    /// <summary>
    /// This repeats AddSegment's length test on the first and last segments, so an endpoint is
    /// recorded only where its adjoining segment was accepted. Endpoint index 0 is the start and 1
    /// is the end. With exactly two points, both tests check the same segment.
    /// </summary>
    private static void AddOpenPathEndpoints(
        ICollection<GardadexBarrierSourceEndpoint> sourceEndpoints,
        int objectIndex,
        string sourceHandle,
        IReadOnlyList<Point3d> points,
        bool isClosed,
        bool validateElevation,
        double tolerance)
    {
        if (isClosed || points.Count < 2)
        {
            return;
        }

        if (Distance2D(points[0], points[1]) > tolerance)
        {
            AddSourceEndpoint(
                sourceEndpoints,
                objectIndex,
                sourceHandle,
                endpointIndex: 0,
                points[0],
                validateElevation);
        }

        if (Distance2D(points[^2], points[^1]) > tolerance)
        {
            AddSourceEndpoint(
                sourceEndpoints,
                objectIndex,
                sourceHandle,
                endpointIndex: 1,
                points[^1],
                validateElevation);
        }
    }

    private static void AddSourceEndpoint(
        ICollection<GardadexBarrierSourceEndpoint> sourceEndpoints,
        int objectIndex,
        string sourceHandle,
        int endpointIndex,
        Point3d point,
        bool validateElevation)
    {
        sourceEndpoints.Add(new GardadexBarrierSourceEndpoint(
            objectIndex,
            sourceHandle,
            endpointIndex,
            ToGardadex(point),
            validateElevation));
    }

    /// <summary>
    /// A closed path gets one extra, wrapping segment. For example, 4 points give 3 segments when
    /// open and 4 when closed. A closed path of 2 points gives 2 segments that retrace each other.
    /// </summary>
    private static int SegmentCount(int pointCount, bool isClosed)
    {
        if (pointCount < 2)
        {
            return 0;
        }

        return isClosed ? pointCount : pointCount - 1;
    }

    private static List<Point3d> CopyPoints(Point3dCollection source)
    {
        var points = new List<Point3d>(source.Count);
        foreach (Point3d point in source)
        {
            points.Add(point);
        }

        return points;
    }

    /// <summary>
    /// On a closed path, treats a last point within tolerance of the first in XY as a duplicate of it
    /// and removes it, leaving a path whose closure is carried only by the Closed flag.
    /// </summary>
    private static void RemoveRepeatedClosingPoint(List<Point3d> points, bool isClosed, double tolerance)
    {
        if (!isClosed || points.Count < 2)
        {
            return;
        }

        // Points are compared in XY only, so the removed last point may differ from the first in
        // Z.
        if (Distance2D(points[0], points[^1]) <= tolerance)
        {
            points.RemoveAt(points.Count - 1);
        }
    }

    /// <summary>
    /// Z is ignored, so all length and duplicate tests in this class are plan-view tests.
    /// </summary>
    private static double Distance2D(Point3d first, Point3d second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private static GardadexPoint3 ToGardadex(Point3d point)
    {
        return new GardadexPoint3(point.X, point.Y, point.Z);
    }
}
