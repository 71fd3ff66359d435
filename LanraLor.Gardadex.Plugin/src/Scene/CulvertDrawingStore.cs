/*
 * Sweeps a circular culvert solid along an open simple 3D polyline, hollows it when an inside
 * diameter is set, tags it with metadata, and erases a replaced solid, all in one transaction. The
 * metadata is either the previous version-1 values reused for a legacy solid, or new version-2
 * values holding the run, the source polyline handle and the settings.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LanraLor.Host.Abstractions;
using LanraLor.Gardadex.Core.Scene;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class CulvertDrawingStore
{
    private const string ApplicationName = "ET_GARDADEX_CULVERT";
    internal static void Replace(Database database, Autodesk.AutoCAD.DatabaseServices.ObjectId sourceId, CulvertSettings settings, string run, Autodesk.AutoCAD.DatabaseServices.ObjectId replace, CulvertDrawingMetadata? previous)
    {
        settings.Validate();
        using var transaction = database.TransactionManager.StartTransaction();
        // Closed, smoothed or non-polyline sources throw before anything is added to the drawing.
        if (transaction.GetObject(sourceId, OpenMode.ForRead) is not Polyline3d polyline || polyline.Closed || polyline.PolyType != Poly3dType.SimplePoly) throw new ArgumentException("Select an open native simple 3D polyline.");
        var vertices = new List<ScenePoint>(); foreach (ObjectId id in polyline) { var point = ((PolylineVertex3d)transaction.GetObject(id, OpenMode.ForRead)).Position; vertices.Add(new ScenePoint(point.X, point.Y, point.Z)); }
        // Describe supplies the start point and start tangent, so the circle profile stands
        // perpendicular to the path at its start.
        var summary = CulvertGeometry.Describe(vertices);
        var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
        // The profile circle is never added to the database and is disposed once the sweep is
        // done.
        var solid = new Solid3d(); using (var profile = new Circle(new Point3d(summary.Start.X, summary.Start.Y, summary.Start.Z), new Vector3d(summary.StartTangent.X, summary.StartTangent.Y, summary.StartTangent.Z), settings.OutsideDiameter / 2)) solid.CreateSweptSolid(profile, polyline, new SweepOptions());
        solid.LayerId = Layer(database, transaction); model.AppendEntity(solid); transaction.AddNewlyCreatedDBObject(solid, true);
        // An inside diameter of zero leaves a solid bar; otherwise a second sweep along the same
        // path is subtracted to form the bore.
        if (settings.InsideDiameter > 0)
        {
            using var profile = new Circle(new Point3d(summary.Start.X, summary.Start.Y, summary.Start.Z), new Vector3d(summary.StartTangent.X, summary.StartTangent.Y, summary.StartTangent.Z), settings.InsideDiameter / 2);
            using var void3d = new Solid3d(); void3d.CreateSweptSolid(profile, polyline, new SweepOptions()); solid.BooleanOperation(BooleanOperationType.BoolSubtract, void3d);
        }
        GardadexSceneMetadata.EnsureApplication(database, transaction, ApplicationName);
        // Version-1 values are reused only when the earlier metadata was version 1 and the
        // settings still describe a legacy solid.
        var values = previous is { Version: 1 } && settings.IsLegacySolid
            ? previous.ToLegacySolidV1Values()
            : new CulvertDrawingMetadata(run, polyline.Handle.ToString(), settings, 2).ToV2Values();
        GardadexSceneMetadata.Write(solid, ApplicationName, values);
        // A null or already erased id skips the erase; the commit always runs, so the new solid
        // and the erase land in one undo step.
        if (!replace.IsNull && !replace.IsErased) transaction.GetObject(replace, OpenMode.ForWrite).Erase(); transaction.Commit();
    }
    /// <summary>
    /// Reuses layer C-CUL when it exists, otherwise creates it with its default colour.
    /// </summary>
    private static ObjectId Layer(Database database, Transaction transaction)
    {
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (table.Has("C-CUL")) return table["C-CUL"];
        table.UpgradeOpen(); using var record = new LayerTableRecord { Name = "C-CUL", Color = Color.FromColorIndex(ColorMethod.ByAci, GardadexSceneLayerDefaults.NewLayerColor("C-CUL")) };
        var id = table.Add(record); transaction.AddNewlyCreatedDBObject(record, true); return id;
    }
}
