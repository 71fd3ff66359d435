/*
 * Runs one interactive classification pass. The user picks a Civil 3D TIN surface and then
 * boundary polylines. The drawing reader turns both into triangles and regions, the core
 * classifier assigns triangles to regions, and the writer creates 3D faces for the classified
 * triangles. Any exception along the way, including a failed reconciliation, is caught and printed
 * as one rejection message. Cancelling either prompt ends the command quietly with nothing drawn.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Civil3DTinSurface = Autodesk.Civil.DatabaseServices.TinSurface;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex;

internal static class GardadexCommand
{
    public static void Run()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        // With no active drawing there is no editor to prompt, so the command returns at once.
        if (document is null) return;
        var editor = document.Editor;
        try
        {
            var surfaceId = SelectSurface(editor);
            if (surfaceId is null) return;
            var boundaryIds = SelectBoundaries(editor);
            if (boundaryIds is null) return;
            var input = Civil3D.GardadexDrawingReader.Read(document.Database, surfaceId.Value, boundaryIds);
            var result = LanraLor.Gardadex.Core.Classification.TriangleRegionClassifier.Classify(input.Triangles, input.Regions);
            // Throwing here, before the writer runs, means an unreconciled result leaves the
            // drawing untouched.
            if (!result.Reconciled)
                throw new InvalidOperationException("Gardadex classification failed reconciliation. No output was created.");
            var written = Civil3D.GardadexThreeDFaceWriter.Write(document, result.Triangles);
            WriteDiagnostic(editor, result, written);
        }
        catch (Exception exception)
        {
            editor.WriteMessage("\nGardadex Spike Test 1 rejected: " + exception.Message);
        }
    }

    private static ObjectId? SelectSurface(Editor editor)
    {
        var options = new PromptEntityOptions("\nSelect one Civil 3D TIN surface: ");
        options.SetRejectMessage("\nThe selected object is not a TIN surface.");
        options.AddAllowedClass(typeof(Civil3DTinSurface), true);
        var result = editor.GetEntity(options);
        // Any status other than OK, such as a cancelled pick, becomes null, which makes Run stop.
        return result.Status == PromptStatus.OK ? result.ObjectId : null;
    }

    private static ObjectId[]? SelectBoundaries(Editor editor)
    {
        var options = new PromptSelectionOptions
        {
            MessageForAdding = "\nSelect closed 2D polyline boundaries on region layers: "
        };
        // The filter admits lightweight polylines by DXF type name only; closedness and layer are
        // not checked by this filter.
        var filter = new SelectionFilter([new TypedValue((int)DxfCode.Start, "LWPOLYLINE")]);
        var result = editor.GetSelection(options, filter);
        return result.Status == PromptStatus.OK ? result.Value.GetObjectIds() : null;
    }

    private static void WriteDiagnostic(
        Editor editor, LanraLor.Gardadex.Core.Classification.GardadexClassificationResult result, int written)
    {
        editor.WriteMessage("\nGARDADEX SPIKE TEST 1 DIAGNOSTIC");
        editor.WriteMessage($"\nSOURCE TIN TRIANGLES = {result.SourceTriangleCount}");
        foreach (var count in result.Counts)
            editor.WriteMessage($"\n{count.Key.ToUpperInvariant()} = {count.Value} triangles");
        editor.WriteMessage($"\nOUTPUT 3DFACES = {written}");
        // The result is PASS only when faces written equal the source triangle count, for example
        // 1200 triangles and 1200 faces.
        editor.WriteMessage("\nRECONCILIATION = " + (written == result.SourceTriangleCount ? "PASS" : "FAIL"));
    }
}
