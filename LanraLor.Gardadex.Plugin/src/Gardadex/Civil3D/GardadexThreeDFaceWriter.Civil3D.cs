/*
 * Writes classified triangles into model space as 3D faces, putting each one on a layer named
 * after its region. Everything happens under one document lock and one transaction. Each new layer
 * name is ensured once, and then the face is appended and registered with the transaction.
 */
using System;
using System.Collections.Generic;

using LanraLor.Gardadex.Core.Classification;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using AcApDocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Civil3D;

internal static class GardadexThreeDFaceWriter
{
    public static int Write(AcApDocument document, IReadOnlyList<GardadexClassifiedTriangle> triangles)
    {
        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var layers = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
        // Names are upper-cased before they are added here, so the case-insensitive comparer only
        // ensures that EnsureLayer runs once per distinct name.
        var ensuredLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var classified in triangles)
        {
            // Example: region "swale" gives layer "GARDADEX_SWALE".
            var layerName = "GARDADEX_" + classified.RegionName.ToUpperInvariant();
            if (ensuredLayers.Add(layerName))
            {
                EnsureLayer(layers, transaction, layerName);
            }

            var triangle = classified.Triangle;
            // Repeating the third corner as the fourth gives a triangular face. The four true
            // flags make each edge visible.
            var face = new Autodesk.AutoCAD.DatabaseServices.Face(
                ToPoint3d(triangle.First),
                ToPoint3d(triangle.Second),
                ToPoint3d(triangle.Third),
                ToPoint3d(triangle.Third),
                true,
                true,
                true,
                true)
            {
                Layer = layerName,
            };

            _ = model.AppendEntity(face);
            transaction.AddNewlyCreatedDBObject(face, true);
        }

        transaction.Commit();
        // Each input triangle produces exactly one face, so the input count equals the number of
        // faces appended.
        return triangles.Count;
    }

    /// <summary>
    /// Leaves an existing layer untouched. A missing one is created with ACI colour 7, after
    /// upgrading the table to write mode only at that point.
    /// </summary>
    private static void EnsureLayer(LayerTable layers, Transaction transaction, string name)
    {
        if (layers.Has(name))
        {
            return;
        }

        layers.UpgradeOpen();
        var layer = new LayerTableRecord
        {
            Name = name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7),
        };

        _ = layers.Add(layer);
        transaction.AddNewlyCreatedDBObject(layer, true);
    }

    private static Point3d ToPoint3d(GardadexPoint3 point) => new(point.X, point.Y, point.Z);
}
