/*
 * Offers to copy a set of newly created 3D faces into a separate DWG file, and writes that file
 * once the user agrees. Offer asks a Yes/No question and then chooses a destination. For a saved
 * drawing the path comes from GardadexTriangleExportFiles.ForSavedDrawing; otherwise the user
 * picks it in a save dialog. Offer then calls Export and reports either the returned path or the
 * exception message. Export first checks that every id still points to a live Face in the source
 * database. It then builds a new database inside the callback it gives to
 * GardadexTriangleExportFiles.WriteNew, clones the faces, checks them against the originals and
 * saves to the temporary path the callback receives.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;

internal static class GardadexConfirmedTriangleExport
{
    public static void Offer(Document document, IReadOnlyList<ObjectId> createdFaceIds)
    {
        // With no faces there is nothing to export, so the user is not even asked.
        if (createdFaceIds.Count == 0) return;
        Editor editor = document.Editor;
        try
        {
            // AllowNone lets the user press Enter alone, which returns a status other than OK and
            // so acts as the shown default of No.
            var prompt = new PromptKeywordOptions("\nExport the confirmed Gardadex triangles to a separate DWG? [Yes/No] <No>: ")
            {
                AllowNone = true,
            };
            prompt.Keywords.Add("Yes");
            prompt.Keywords.Add("No");
            PromptResult answer = editor.GetKeywords(prompt);
            // Only an explicit Yes, in any letter case, continues. No, Enter and cancel all return
            // without a message.
            if (answer.Status != PromptStatus.OK || !string.Equals(answer.StringResult, "Yes", StringComparison.OrdinalIgnoreCase))
                return;

            string destination;
            // A nonzero DWGTITLED means the drawing already has a saved name, so the destination
            // is derived from document.Name without a dialog.
            if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGTITLED")) != 0)
            {
                destination = GardadexTriangleExportFiles.ForSavedDrawing(document.Name);
            }
            else
            {
                var save = new PromptSaveFileOptions("\nSave confirmed Gardadex triangles as")
                {
                    DialogCaption = "Export confirmed Gardadex triangles",
                    Filter = "AutoCAD drawing (*.dwg)|*.dwg",
                    InitialFileName = "GardadexTriangles.dwg",
                };
                PromptFileNameResult result = editor.GetFileNameForSave(save);
                if (result.Status != PromptStatus.OK) return;
                destination = result.StringResult;
                // ".dwg" is added only when the chosen name has no extension at all, so a name
                // such as "faces.txt" is kept as typed.
                if (string.IsNullOrEmpty(Path.GetExtension(destination)))
                    destination += ".dwg";
            }

            // The path reported is the one Export returns, not necessarily the destination that
            // was passed in.
            string exported = Export(document.Database, createdFaceIds, destination);
            editor.WriteMessage("\nGardadex triangles exported to: " + exported);
        }
        catch (Exception exception)
        {
            // Every failure, including Export's own checks, is caught here and shown only as this
            // message, so the caller of Offer never sees an exception.
            editor.WriteMessage("\nGardadex triangle export failed: " + exception.Message +
                "\nThe confirmed Gardadex triangles remain in this drawing. No existing export was replaced.");
        }
    }

    /// <summary>
    /// Throws ArgumentNullException for null inputs and InvalidOperationException when any check
    /// fails. It returns whatever WriteNew returns.
    /// </summary>
    internal static string Export(Database source, IReadOnlyList<ObjectId> createdFaceIds, string destination)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (createdFaceIds is null) throw new ArgumentNullException(nameof(createdFaceIds));
        // The count check after cloning compares model-space entries with this list's length,
        // which only holds when the ids are distinct.
        if (createdFaceIds.Count == 0 || createdFaceIds.Distinct().Count() != createdFaceIds.Count)
            throw new InvalidOperationException("The completed Gardadex face set is empty or duplicated.");

        // This read-only pass runs before any export database is built, so a stale or foreign id
        // fails early.
        using (Transaction transaction = source.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in createdFaceIds)
            {
                // Short-circuit order matters: GetObject is reached only for an id that is
                // non-null, valid, not erased and belongs to this database.
                if (id.IsNull || !id.IsValid || id.IsErased || source != id.Database ||
                    transaction.GetObject(id, OpenMode.ForRead) is not Face)
                    throw new InvalidOperationException("A confirmed Gardadex triangle is no longer available for export.");
            }
            transaction.Commit();
        }

        return GardadexTriangleExportFiles.WriteNew(destination, temporary =>
        {
            // Passing true builds default contents, including an empty model space, so everything
            // found there after cloning came from this export.
            using var exported = new Database(true, noDocument: false);
            exported.Insbase = Point3d.Origin;
            // Copying Insunits keeps the exported file's drawing units the same as the source's.
            exported.Insunits = source.Insunits;
            using (Transaction targetTransaction = exported.TransactionManager.StartTransaction())
            using (Transaction sourceTransaction = source.TransactionManager.StartOpenCloseTransaction())
            {
                var targetTable = (BlockTable)targetTransaction.GetObject(exported.BlockTableId, OpenMode.ForRead);
                var target = (BlockTableRecord)targetTransaction.GetObject(targetTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                using var mapping = new IdMapping();
                // The cloning also brings referenced records such as layers. Replace means a
                // record already in the target with the same name is overwritten by the source's
                // version, and the mapping records each source-to-clone id pair.
                source.WblockCloneObjects(new ObjectIdCollection(createdFaceIds.ToArray()), target.ObjectId,
                    mapping, DuplicateRecordCloning.Replace, false);
                // Model space started empty, so the entry count must equal the face count; any
                // extra or missing entity aborts the export.
                if (target.Cast<ObjectId>().Count() != createdFaceIds.Count)
                    throw new InvalidOperationException("The exported entity count differs from the confirmed face set.");
                foreach (ObjectId sourceId in createdFaceIds)
                {
                    IdPair pair = mapping[sourceId];
                    Face copied = pair.IsCloned &&
                        targetTransaction.GetObject(pair.Value, OpenMode.ForRead) is Face exportedFace
                        ? exportedFace
                        : throw new InvalidOperationException("A confirmed triangle was not cloned as a 3D face.");
                    var original = (Face)sourceTransaction.GetObject(sourceId, OpenMode.ForRead);
                    // A Face always has four vertex slots (0–3), so all four are compared,
                    // including any repeated corner.
                    for (short vertex = 0; vertex < 4; vertex++)
                        if (original.GetVertexAt(vertex) != copied.GetVertexAt(vertex))
                            throw new InvalidOperationException("Cloned triangle coordinates differ from the source.");
                    // Layer names are compared ordinally, so a case difference alone counts as a
                    // mismatch.
                    if (!string.Equals(original.Layer, copied.Layer, StringComparison.Ordinal))
                        throw new InvalidOperationException("A cloned triangle's layer differs from the source.");
                }
                sourceTransaction.Commit();
                targetTransaction.Commit();
            }
            // The file is saved only after both transactions have committed and every check has
            // passed.
            exported.SaveAs(temporary, DwgVersion.AC1032);
        });
    }
}
