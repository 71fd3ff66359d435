/*
 * Finds the segment of one feature line that is nearest in XY to a picked point and reports
 * whether the barrier geometry reader would use it. The point list is rebuilt as that reader sees
 * it: linearized points when the line has curves, all points otherwise, with a repeated closing
 * point removed. Every segment is scored by its clamped 2D distance to the pick, and the nearest
 * one is described. That segment yields a candidate only when the line has no curves and the
 * segment is longer than tolerance in XY, the same tests the reader applies. Otherwise an
 * explanatory exclusion reason is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CivilDatabase = Autodesk.Civil.DatabaseServices;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>
/// Exactly one of Candidate and CurrentMatcherExclusionReason is non-null. PickDistance is the 2D
/// distance from the picked point to the chosen segment.
/// </summary>
internal sealed record GardadexFeatureLineSegmentSelection(
    string Handle,
    string LayerName,
    int SegmentIndex,
    GardadexPoint3 First,
    GardadexPoint3 Second,
    double PickDistance,
    int FeatureLineCurveCount,
    bool SelectedSegmentIsCurved,
    GardadexCandidateSegment? Candidate,
    string? CurrentMatcherExclusionReason);

internal static class GardadexFeatureLineSegmentSelector
{
    public static GardadexFeatureLineSegmentSelection Read(
        Database database,
        Autodesk.AutoCAD.DatabaseServices.ObjectId featureLineId,
        Autodesk.AutoCAD.Geometry.Point3d pickedPoint,
        double tolerance)
    {
        if (database is null)
        {
            throw new ArgumentNullException(nameof(database));
        }

        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        // The direct cast throws if the id is not a feature line.
        var featureLine = (CivilDatabase.FeatureLine)transaction.GetObject(featureLineId, OpenMode.ForRead);
        var hasFeatureLineCurves = featureLine.CurvesCount > 0;
        // Linearized points are used when there are curves, so that a pick near an arc is measured
        // against its straight approximation rather than its chord.
        var points = CopyPoints(featureLine.GetPoints(
            hasFeatureLineCurves
                ? Autodesk.Civil.FeatureLinePointType.AllLinearizationPoints
                : Autodesk.Civil.FeatureLinePointType.AllPoints));

        RemoveRepeatedClosingPoint(points, featureLine.Closed, tolerance);
        var segmentCount = SegmentCount(points.Count, featureLine.Closed);
        // This throws when fewer than two points remain after the closing point is removed.
        if (segmentCount == 0)
        {
            throw new GardadexTopologyValidationException(
                "The selected Feature Line has no diagnosable segment.");
        }

        var bestSegmentIndex = 0;
        var bestDistance = double.PositiveInfinity;
        for (var segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
        {
            var distance = DistanceToSegment2D(
                pickedPoint,
                points[segmentIndex],
                points[(segmentIndex + 1) % points.Count]);

            // The strict comparison keeps the lowest segment index when distances tie.
            if (distance < bestDistance)
            {
                bestSegmentIndex = segmentIndex;
                bestDistance = distance;
            }
        }

        // The modulo wraps the closing segment of a closed line back to points[0].
        var first = points[bestSegmentIndex];
        var second = points[(bestSegmentIndex + 1) % points.Count];
        // The bulge is looked up by the vertex that starts the linearized segment, which is only
        // asked for when the line has curves.
        var selectedSegmentIsCurved = hasFeatureLineCurves
            && Math.Abs(featureLine.GetBulge(VertexIndexForSegment(
                CopyPoints(featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.AllPoints)),
                points,
                bestSegmentIndex,
                tolerance))) > 0;

        GardadexCandidateSegment? candidate = null;
        string? exclusionReason = null;
        // The branch order mirrors the reader: curves reject the whole line before segment length
        // is checked.
        if (hasFeatureLineCurves)
        {
            exclusionReason = "The current Gardadex reader skips the entire Feature Line because " +
                              $"CurvesCount = {featureLine.CurvesCount}; therefore Gardadex considered " +
                              "zero TIN edges for this object, including the clicked segment.";
        }
        else if (Distance2D(first, second) <= tolerance)
        {
            exclusionReason = "The current Gardadex reader skips this Feature Line segment because " +
                              "its 2D length is not greater than the matching tolerance.";
        }
        else
        {
            // Only one object is read here, so the source object index is fixed at 0.
            candidate = new GardadexCandidateSegment(
                SourceObjectIndex: 0,
                SourceSegmentIndex: bestSegmentIndex,
                First: ToGardadex(first),
                Second: ToGardadex(second),
                ValidateElevation: true);
        }

        var result = new GardadexFeatureLineSegmentSelection(
            featureLine.Handle.ToString(),
            featureLine.Layer,
            bestSegmentIndex,
            ToGardadex(first),
            ToGardadex(second),
            bestDistance,
            featureLine.CurvesCount,
            selectedSegmentIsCurved,
            candidate,
            exclusionReason);

        transaction.Commit();
        return result;
    }

    private static List<Autodesk.AutoCAD.Geometry.Point3d> CopyPoints(
        Autodesk.AutoCAD.Geometry.Point3dCollection source)
    {
        var points = new List<Autodesk.AutoCAD.Geometry.Point3d>(source.Count);
        foreach (Autodesk.AutoCAD.Geometry.Point3d point in source)
        {
            points.Add(point);
        }

        return points;
    }

    /// <summary>
    /// Maps a linearized segment to the real vertex that begins its span. Walking the linearized
    /// points up to segmentIndex, it advances each time one coincides in XY with the next real
    /// vertex. For example, with vertices A,B,C and linearized points A,p1,p2,B,C, segment 3 (B→C)
    /// reaches B at i=3 and returns 1, while segment 2 (p2→B) returns 0.
    /// </summary>
    private static int VertexIndexForSegment(
        List<Autodesk.AutoCAD.Geometry.Point3d> vertices,
        List<Autodesk.AutoCAD.Geometry.Point3d> linearized,
        int segmentIndex,
        double tolerance)
    {
        var vertexIndex = 0;
        for (var i = 1; i <= segmentIndex; i++)
        {
            if (vertexIndex + 1 < vertices.Count
                && Distance2D(linearized[i], vertices[vertexIndex + 1]) <= tolerance)
            {
                vertexIndex++;
            }
        }

        return vertexIndex;
    }

    /// <summary>
    /// Same rule as the reader's: a last point within tolerance of the first in XY is dropped on
    /// closed lines.
    /// </summary>
    private static void RemoveRepeatedClosingPoint(
        List<Autodesk.AutoCAD.Geometry.Point3d> points,
        bool isClosed,
        double tolerance)
    {
        if (!isClosed || points.Count < 2)
        {
            return;
        }

        if (Distance2D(points[0], points[^1]) <= tolerance)
        {
            points.RemoveAt(points.Count - 1);
        }
    }

    private static int SegmentCount(int pointCount, bool isClosed)
    {
        if (pointCount < 2)
        {
            return 0;
        }

        return isClosed ? pointCount : pointCount - 1;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to [0,1], so a pick beyond an
    /// end is measured to that end. For example, with the segment (0,0)-(10,0) and the point
    /// (12,3), t=1.2 clamps to 1 and the distance is √13≈3.606. A zero-length segment falls back to
    /// the distance to its start.
    /// </summary>
    private static double DistanceToSegment2D(
        Autodesk.AutoCAD.Geometry.Point3d point,
        Autodesk.AutoCAD.Geometry.Point3d first,
        Autodesk.AutoCAD.Geometry.Point3d second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        var lengthSquared = (dx * dx) + (dy * dy);
        if (lengthSquared == 0)
        {
            return Distance2D(point, first);
        }

        var t = (((point.X - first.X) * dx) + ((point.Y - first.Y) * dy)) / lengthSquared;
        t = Math.Max(0, Math.Min(1, t));
        var projectedX = first.X + (t * dx);
        var projectedY = first.Y + (t * dy);
        var offsetX = point.X - projectedX;
        var offsetY = point.Y - projectedY;
        return Math.Sqrt((offsetX * offsetX) + (offsetY * offsetY));
    }

    private static double Distance2D(
        Autodesk.AutoCAD.Geometry.Point3d first,
        Autodesk.AutoCAD.Geometry.Point3d second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private static GardadexPoint3 ToGardadex(Autodesk.AutoCAD.Geometry.Point3d point)
    {
        return new GardadexPoint3(point.X, point.Y, point.Z);
    }
}
