/*
 * Turns a material paint session into 3D faces in model space, grouped by material, and reports
 * what was written. For each material, the session supplies triangle ids and the TIN graph maps
 * them to geometry. VOID materials and materials with no painted triangles produce a NotRequired
 * entry with zero counts and no layer. A missing layer is created before its faces are added.
 * Everything runs in one transaction under a document lock. The result carries the per-material
 * counts, their total, a reconciliation flag and the ids of every face created.
 */
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Materials;
using LanraLor.Gardadex.Core.Topology;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

internal enum GardadexMaterialLayerWriteKind
{
    /// <summary>
    /// The material was VOID or had no painted triangles, so no layer was touched.
    /// </summary>
    NotRequired,
    /// <summary>
    /// The layer was missing and was added with the material's default ACI colour.
    /// </summary>
    Created,
    /// <summary>
    /// The layer already existed, and its colour and other settings were left unchanged.
    /// </summary>
    ExistingPreserved
}

/// <summary>One material's output: the faces planned from the session and those committed.</summary>
internal sealed record GardadexMaterialLayerWriteResult(
    GardadexMaterialDefinition Material,
    GardadexMaterialLayerWriteKind LayerKind,
    int PlannedFaceCount,
    int CommittedFaceCount);

/// <summary>
/// MaterialReconciled is true only when each material committed as many faces as it planned and the
/// total equals the session's output triangle count. CreatedFaceIds lists the new faces in write
/// order.
/// </summary>
internal sealed record GardadexMaterialWriteResult(
    IReadOnlyList<GardadexMaterialLayerWriteResult> Materials,
    int TotalCommittedFaceCount,
    bool MaterialReconciled,
    IReadOnlyList<ObjectId> CreatedFaceIds);

internal static class GardadexMaterialFaceWriter
{
    /// <summary>
    /// Writes one 3D face per painted non-VOID triangle on its material's layer, all in one
    /// transaction. A missing layer is created with the material's default colour; an existing one
    /// is left as it is.
    /// </summary>
    public static GardadexMaterialWriteResult Write(
        Document document,
        GardadexTinGraph graph,
        GardadexMaterialPaintSession session,
        IReadOnlyList<GardadexRuntimeMaterial> materials)
    {
        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var layers = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
        // One entry per input material, in input order, including the NotRequired ones.
        var results = new List<GardadexMaterialLayerWriteResult>(materials.Count);
        var created = new List<ObjectId>();

        foreach (GardadexRuntimeMaterial material in materials)
        {
            GardadexMaterialDefinition definition = material.Definition;
            // VOID triangles are excluded from the output, and a material with no painted
            // triangles needs no layer.
            IReadOnlyList<int> triangleIds = definition.IsVoid
                ? Array.Empty<int>()
                : session.GetTriangleIds(definition);
            if (triangleIds.Count == 0)
            {
                results.Add(new GardadexMaterialLayerWriteResult(
                    definition, GardadexMaterialLayerWriteKind.NotRequired, 0, 0));
                continue;
            }

            var kind = GardadexMaterialLayerWriteKind.ExistingPreserved;
            if (!layers.Has(definition.LayerName))
            {
                // The layer table is upgraded to write mode only when a layer actually has to be
                // added.
                layers.UpgradeOpen();
                var layer = new LayerTableRecord
                {
                    Name = definition.LayerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, definition.DefaultColorIndex),
                };
                _ = layers.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
                kind = GardadexMaterialLayerWriteKind.Created;
            }

            // Incremented once per face appended below; it becomes the CommittedFaceCount for this
            // material.
            int committed = 0;
            foreach (int triangleId in triangleIds)
            {
                // Each triangle id indexes graph.Triangles, so the ids from the session must refer
                // to this same graph.
                GardadexTriangle triangle = graph.Triangles[triangleId].Geometry;
                // The third corner is repeated to make a triangle; every edge stays visible.
                var face = new Face(
                    ToPoint3d(triangle.First),
                    ToPoint3d(triangle.Second),
                    ToPoint3d(triangle.Third),
                    ToPoint3d(triangle.Third),
                    true,
                    true,
                    true,
                    true)
                {
                    Layer = definition.LayerName,
                };
                // AppendEntity returns the new face's id, which is collected so the caller can
                // find the created faces later.
                created.Add(model.AppendEntity(face));
                transaction.AddNewlyCreatedDBObject(face, true);
                committed++;
            }

            results.Add(new GardadexMaterialLayerWriteResult(definition, kind, triangleIds.Count, committed));
        }

        transaction.Commit();
        int total = results.Sum(item => item.CommittedFaceCount);
        // Example: two materials plan 5 and 3 faces and commit 5 and 3, for a total of 8. If
        // session.OutputTriangleCount is 8, the write is reconciled; if it is 9, it is not.
        return new GardadexMaterialWriteResult(
            results,
            total,
            results.All(item => item.PlannedFaceCount == item.CommittedFaceCount) &&
            total == session.OutputTriangleCount,
            created);
    }

    private static Point3d ToPoint3d(GardadexPoint3 point) => new(point.X, point.Y, point.Z);
}
