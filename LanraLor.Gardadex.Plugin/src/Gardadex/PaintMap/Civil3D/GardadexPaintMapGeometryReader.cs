/*
 * Reads the selected drawing objects in one open-close transaction and turns each supported one
 * into plan primitives keyed by object index, handle and segment index. A line gives one straight
 * primitive and a lightweight polyline gives one per segment. Feature lines go through PI-point
 * extraction, with curve bulges resolved first when the line has curves. Every object ends in
 * exactly one tally, usable, unsupported or rejected, and the totals are checked before the result
 * is built. The local functions share the method's lists and counters, which they fill as the loop
 * calls them.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CivilDatabase = Autodesk.Civil.DatabaseServices;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.PaintMap;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;

/// <summary>
/// Projects the selected boundary linework to plan primitives. Feature lines, lines and polylines
/// are supported; any other object is omitted as unsupported. A feature line whose curves cannot
/// be proved is rejected whole, so it never contributes a guessed segment.
/// </summary>
internal static class GardadexPaintMapGeometryReader
{
    public static GardadexPaintMapGeometryReadResult Read(
        Database database,
        IReadOnlyList<ObjectId> selectedObjectIds,
        double nodeTolerance)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        if (selectedObjectIds is null) throw new ArgumentNullException(nameof(selectedObjectIds));

        // Timing covers the whole read, curve resolution included, and is reported as the result's
        // elapsed time.
        var stopwatch = Stopwatch.StartNew();
        var primitives = new List<GardadexPlanPrimitive>();
        var unsupported = new List<GardadexUnsupportedObjectDiagnostic>();
        var rejected = new List<GardadexSupportedObjectRejectionDiagnostic>();
        var featureLineHandles = new List<string>();
        var curveDiagnostics = new List<GardadexFeatureLineCurveExtractionDiagnostic>();
        // usable counts objects, not primitives. featureLines, lines and polylines count what was
        // found, whether or not it turned out usable.
        int usable = 0, featureLines = 0, lines = 0, polylines = 0;
        int rawFeatureLineSegments = 0, curvedFeatureLineSegments = 0, selectiveGetBulgeCalls = 0;

        // Objects are opened ForRead only.
        using (Transaction transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            for (int index = 0; index < selectedObjectIds.Count; index++)
            {
                // The loop index, not the object id, becomes the source object index in every
                // primitive.
                DBObject value = transaction.GetObject(selectedObjectIds[index], OpenMode.ForRead);
                switch (value)
                {
                    // ReadFeatureLine itself adds the line to either usable or rejected.
                    case CivilDatabase.FeatureLine featureLine:
                        featureLines++;
                        ReadFeatureLine(index, featureLine);
                        break;

                    case Line line:
                        lines++;
                        usable++;
                        // A line is a single segment with index 0 and bulge 0, which makes it
                        // straight.
                        primitives.Add(Primitive(index, line.Handle.ToString(), 0, line.StartPoint, line.EndPoint, 0d));
                        break;

                    // Polyline is the lightweight polyline; its arcs are kept as bulges.
                    case Polyline polyline:
                        polylines++;
                        usable++;
                        int count = polyline.NumberOfVertices;
                        // A closed polyline adds the closing segment: 4 vertices give 4 segments
                        // when closed and 3 when open. Fewer than 2 vertices give none, yet the
                        // polyline still counts as usable.
                        int segments = count < 2 ? 0 : polyline.Closed ? count : count - 1;
                        for (int segment = 0; segment < segments; segment++)
                        {
                            primitives.Add(Primitive(
                                index,
                                polyline.Handle.ToString(),
                                segment,
                                polyline.GetPoint3dAt(segment),
                                polyline.GetPoint3dAt((segment + 1) % count),
                                polyline.GetBulgeAt(segment)));
                        }

                        break;

                    default:
                        // Properties are passed as delegates rather than values, so Capture
                        // decides when and whether each one is read.
                        unsupported.Add(GardadexUnsupportedObjectDiagnostics.Capture(
                            () => value.GetRXClass().DxfName,
                            () => value.GetRXClass().Name,
                            () => value.GetType().FullName,
                            () => (value as Entity)?.Layer,
                            () => value.Handle.ToString()));
                        break;
                }
            }

            transaction.Commit();
        }

        // Every selected object is usable, unsupported or rejected, and exactly one of them.
        if (!GardadexSupportedObjectRejectionDiagnostics.Reconciles(
                selectedObjectIds.Count, usable, unsupported.Count, rejected.Count))
        {
            // A mismatch aborts the whole read rather than returning a partial result.
            throw new GardadexTopologyValidationException(
                "The selected linework counts do not reconcile.");
        }

        // featureLineHandles lists rejected feature lines as well as usable ones; curveDiagnostics
        // lists only those whose curves resolved.
        return new GardadexPaintMapGeometryReadResult(
            primitives,
            selectedObjectIds.Count,
            usable,
            unsupported.Count,
            rejected.Count,
            featureLines,
            lines,
            polylines,
            rawFeatureLineSegments,
            curvedFeatureLineSegments,
            selectiveGetBulgeCalls,
            unsupported,
            rejected,
            featureLineHandles,
            curveDiagnostics,
            stopwatch.Elapsed);

        void ReadFeatureLine(int index, CivilDatabase.FeatureLine featureLine)
        {
            string handle = featureLine.Handle.ToString();
            // The handle is recorded before anything can fail, so rejected feature lines are
            // listed too.
            featureLineHandles.Add(handle);
            // Declared outside the try so Reject can report how many points were read before a
            // failure. A null array marks a set that was never read.
            Point3d[]? piPoints = null, elevationPoints = null, allPoints = null;
            try
            {
                // PI points drive the plan extraction. Elevation and all points are read too,
                // because the curve mapping needs them and a rejection reports their counts.
                piPoints = Points(featureLine, Autodesk.Civil.FeatureLinePointType.PIPoint);
                elevationPoints = Points(featureLine, Autodesk.Civil.FeatureLinePointType.ElevationPoint);
                allPoints = Points(featureLine, Autodesk.Civil.FeatureLinePointType.AllPoints);
                bool closed = featureLine.Closed;
                int curves = featureLine.CurvesCount;
                // Stays empty when curves is 0.
                IReadOnlyList<double> bulges = Array.Empty<double>();
                if (curves > 0)
                {
                    // A non-null failure rejects the whole feature line before any of its
                    // primitives are added.
                    string? failure = ResolveCurves(featureLine, handle, curves, closed, piPoints, elevationPoints, allPoints, out bulges);
                    if (failure is not null)
                    {
                        Reject(featureLine, piPoints, elevationPoints, allPoints, "CURVE_EXTRACTION_FAILED",
                            "Gardadex could not prove this feature line's curve geometry.", failure);
                        // Returning here skips usable++, so the line is counted only as rejected.
                        return;
                    }
                }

                // Bulges are indexed by PI segment; a line without curves never reads one.
                GardadexFeatureLinePlanExtractionResult extraction = GardadexFeatureLinePlanExtractor.Extract(
                    piPoints.Select(point => new GardadexPoint2(point.X, point.Y)).ToArray(),
                    closed,
                    curves,
                    nodeTolerance,
                    index,
                    handle,
                    segment => bulges[segment]);
                // Primitives and counters are updated only after Extract returns, so an exception
                // from it adds nothing and falls to the catch.
                primitives.AddRange(extraction.Primitives);
                rawFeatureLineSegments += extraction.RawSegmentCount;
                curvedFeatureLineSegments += extraction.CurvedSegmentCount;
                // Counted as usable only after all its primitives and segment counts are in.
                usable++;
            }
            catch (Exception exception)
            {
                // Any exception, including one from reading points or resolving curves, rejects
                // this line with its message, and the loop goes on with the next object.
                Reject(featureLine, piPoints, elevationPoints, allPoints, "FEATURE_LINE_READ_FAILED",
                    "Gardadex could not read this feature line's geometry.", exception.Message);
            }
        }

        // The selective transient-explode path runs first, with its all-points fallback; the
        // identity-mapped scan is tried only when both fail. Returns the failure, or null with the
        // PI-segment bulges.
        string? ResolveCurves(
            CivilDatabase.FeatureLine featureLine,
            string handle,
            int curves,
            bool closed,
            Point3d[] piPoints,
            Point3d[] elevationPoints,
            Point3d[] allPoints,
            out IReadOnlyList<double> bulges)
        {
            // The all-points list is converted once and shared by the mapping and both fallbacks.
            IReadOnlyList<GardadexPoint3> all = ToGardadex(allPoints);
            // The mapping relates PI, elevation and all points within nodeTolerance, and every
            // resolver below takes it.
            GardadexFeatureLinePointIndexMapping mapping = GardadexFeatureLinePointIndexMapper.Map(
                ToGardadex(piPoints), ToGardadex(elevationPoints), all, closed, nodeTolerance);
            GardadexFeatureLineSelectiveBulgeResolution primary = GardadexFeatureLineSelectiveBulgeResolver.Resolve(
                curves,
                mapping,
                GardadexFeatureLineTransientCurveReader.Read(featureLine, allPoints, mapping, closed, nodeTolerance),
                featureLine.GetBulge);
            // Only the primary resolver's completed GetBulge calls go into this counter, whichever
            // path succeeds.
            selectiveGetBulgeCalls += primary.CompletedGetBulgeCalls;
            // The all-points fallback is passed as a delegate, so the coordinator decides whether
            // it runs.
            GardadexFeatureLineCurvedExtractionResolution resolution = GardadexFeatureLineCurvedExtractionCoordinator.Resolve(
                primary,
                () => GardadexFeatureLineAllPointsFallbackResolver.Resolve(
                    curves, all, mapping, closed, nodeTolerance, featureLine.GetCurveRadius, featureLine.GetBulge));
            GardadexFeatureLineCurveExtractionPath path;
            int candidates, getBulgeCalls;
            if (resolution.Succeeded)
            {
                (bulges, path, candidates, getBulgeCalls) = (resolution.PiSegmentBulges, resolution.Path!.Value,
                    resolution.FallbackCandidateCount, resolution.CompletedGetBulgeCalls);
            }
            else
            {
                // Reached only when the primary path and the all-points fallback have both failed.
                GardadexFeatureLineIdentityMappedBulgeFallbackResolution identity =
                    GardadexFeatureLineIdentityMappedBulgeFallbackResolver.Resolve(
                        curves, all, mapping, closed, nodeTolerance, featureLine.GetCurveRadius, featureLine.GetBulge);
                // Bulges are assigned before the success check because an out parameter must be
                // set on every return.
                bulges = identity.PiSegmentBulges;
                // The joined text, for example "primary reason;IDENTITY_FALLBACK=identity reason",
                // becomes the technical detail of the rejection.
                if (!identity.Succeeded)
                    return resolution.FailureReason + ";IDENTITY_FALLBACK=" + identity.FailureReason;
                (path, candidates, getBulgeCalls) = (GardadexFeatureLineCurveExtractionPath.IdentityMappedBoundedScanFallback,
                    identity.Curves.Count, identity.CompletedGetBulgeCalls);
            }

            // A diagnostic is added only for feature lines whose curves resolved; failed ones are
            // reported through Reject instead.
            curveDiagnostics.Add(new GardadexFeatureLineCurveExtractionDiagnostic(
                handle,
                GardadexSupportedObjectRejectionDiagnostics.CaptureValue(() => featureLine.GetRXClass().Name),
                GardadexSupportedObjectRejectionDiagnostics.NotApplicable,
                GardadexSupportedObjectRejectionDiagnostics.NotApplicable,
                GardadexSupportedObjectRejectionDiagnostics.NotApplicable,
                GardadexSupportedObjectRejectionDiagnostics.NotApplicable,
                path,
                curves,
                candidates,
                getBulgeCalls));
            // Null means success, and bulges now holds the PI-segment bulges.
            return null;
        }

        // Each property is handed to CaptureValue or CaptureCount as a delegate, so reading it is
        // left to those helpers. The point counts are those read before the failure.
        void Reject(
            CivilDatabase.FeatureLine featureLine,
            Point3d[]? piPoints,
            Point3d[]? elevationPoints,
            Point3d[]? allPoints,
            string rejectionClass,
            string userReason,
            string technicalDetail)
        {
            // The NotApplicable slots fill the diagnostic fields that a feature-line rejection
            // does not supply.
            string notApplicable = GardadexSupportedObjectRejectionDiagnostics.NotApplicable;
            rejected.Add(new GardadexSupportedObjectRejectionDiagnostic(
                GardadexSupportedObjectRejectionDiagnostics.CaptureValue(() => featureLine.Handle.ToString()),
                "Feature Line",
                GardadexSupportedObjectRejectionDiagnostics.CaptureValue(() => featureLine.GetRXClass().DxfName),
                GardadexSupportedObjectRejectionDiagnostics.CaptureValue(() => featureLine.GetRXClass().Name),
                GardadexSupportedObjectRejectionDiagnostics.CaptureValue(() => featureLine.GetType().FullName),
                GardadexSupportedObjectRejectionDiagnostics.CaptureValue(() => featureLine.Layer),
                GardadexSupportedObjectRejectionDiagnostics.CaptureCount(() => piPoints?.Length),
                GardadexSupportedObjectRejectionDiagnostics.CaptureCount(() => elevationPoints?.Length),
                GardadexSupportedObjectRejectionDiagnostics.CaptureCount(() => allPoints?.Length),
                notApplicable,
                notApplicable,
                notApplicable,
                notApplicable,
                notApplicable,
                rejectionClass,
                userReason,
                technicalDetail));
        }
    }

    /// <summary>
    /// The point collection is disposed once it has been copied to an array.
    /// </summary>
    private static Point3d[] Points(CivilDatabase.FeatureLine featureLine, Autodesk.Civil.FeatureLinePointType type)
    {
        using Point3dCollection points = featureLine.GetPoints(type);
        return points.Cast<Point3d>().ToArray();
    }

    /// <summary>
    /// Z is kept here for the curve mapping; Primitive drops it.
    /// </summary>
    private static IReadOnlyList<GardadexPoint3> ToGardadex(IReadOnlyList<Point3d> points) =>
        points.Select(point => new GardadexPoint3(point.X, point.Y, point.Z)).ToArray();

    /// <summary>
    /// Only X and Y of each point are kept, so the primitive lies in plan and any arc is carried by
    /// the bulge.
    /// </summary>
    private static GardadexPlanPrimitive Primitive(
        int objectIndex,
        string handle,
        int segmentIndex,
        Point3d start,
        Point3d end,
        double bulge) =>
        new(
            new GardadexPlanSourceKey(objectIndex, handle, segmentIndex),
            new GardadexPoint2(start.X, start.Y),
            new GardadexPoint2(end.X, end.Y),
            bulge);
}
