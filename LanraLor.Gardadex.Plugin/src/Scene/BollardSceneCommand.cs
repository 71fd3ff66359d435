/*
 * Runs an interactive AutoCAD command that either creates a run of bollard solids from picked
 * points, or, starting from one selected existing part, reports or rebuilds that run. Every
 * generated solid carries metadata under one application name holding a run id, and Parts finds a
 * run's solids by scanning model space for that id. Creation and rebuild both go through
 * Configure, then Preview, then Replace, which draws the new solids and erases the run's old ones
 * in a single transaction. A cancel at any prompt surfaces as OperationCanceledException and
 * becomes a cancelled result.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LanraLor.Host.Abstractions;
using LanraLor.Gardadex.Core.Scene;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class BollardSceneCommand
{
    private const string ApplicationName = "ET_GARDADEX_BOLLARD";
    internal static ToolResult Run(IToolExecutionContext context)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return ToolResult.Rejected("Open a drawing first.");
        try
        {
            var editor = document.Editor; var database = document.Database;
            // The keyword defaults to Create; any result other than Create or Info falls through
            // to the rebuild path.
            var action = Choice(editor, "Bollard", "Create Rebuild Info", "Create");
            if (action == "Create")
            {
                var picked = Pick(editor); if (picked.Count == 0) return ToolResult.Cancelled("No bollard locations selected.");
                var initial = Configure(editor, BollardSettings.Defaults());
                if (!Preview(editor, picked, initial)) return ToolResult.Cancelled("Bollard preview cancelled. No drawing changes were made.");
                // The "N" format gives 32 hex digits with no hyphens, used as the new run id.
                Replace(database, Guid.NewGuid().ToString("N"), picked, initial); return ToolResult.Succeeded("Gardadex bollard run created. One Undo restores the previous drawing state.");
            }
            // Both Info and Rebuild start from one selected part and locate the rest of its run
            // through its run id.
            var selected = editor.GetEntity("\nSelect a Gardadex bollard or foundation part: ");
            if (selected.Status != PromptStatus.OK) return ToolResult.Cancelled("Bollard selection cancelled.");
            string run; BollardSettings settings; IReadOnlyList<ScenePoint> grades;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var entity = (Entity)transaction.GetObject(selected.ObjectId, OpenMode.ForRead);
                if (!BollardDrawingMetadata.TryRead(GardadexSceneMetadata.Read(entity, ApplicationName), out var stored)) return ToolResult.Rejected("Select a Gardadex-generated bollard or foundation part.");
                // Positions come only from parts with role BOLLARD; foundation parts of the run
                // contribute nothing to the list.
                run = stored!.RunId; settings = stored.Settings; grades = Parts(database, transaction, run).Where(part => part.Stored.Role == "BOLLARD").Select(part => part.Stored.Grade).ToArray();
                if (grades.Count == 0) return ToolResult.Rejected("The saved bollard run is incomplete.");
                // Info returns while still inside the read transaction without committing, so the
                // drawing is left unchanged.
                if (action == "Info") return ToolResult.NoChange("Bollard " + run + "; " + grades.Count + " location(s); height " + settings.Height.ToString("G6") + "; diameter " + settings.Diameter.ToString("G6") + ".");
            }
            // Prompts and preview run after the read transaction has been disposed.
            settings = Configure(editor, settings);
            if (!Preview(editor, grades, settings)) return ToolResult.Cancelled("Bollard preview cancelled. No drawing changes were made.");
            Replace(database, run, grades, settings);
            return ToolResult.Succeeded("Gardadex bollard run rebuilt without duplicate geometry. One Undo restores the previous drawing state.");
        }
        catch (OperationCanceledException) { return ToolResult.Cancelled("Bollard cancelled. No drawing changes were made."); }
        catch (ArgumentException exception) { return ToolResult.Rejected(exception.Message); }
        catch (InvalidOperationException exception) { return ToolResult.Rejected(exception.Message); }
    }

    private static IReadOnlyList<ScenePoint> Pick(Editor editor)
    {
        var points = new List<ScenePoint>();
        // Picking stops silently at 1000 locations.
        while (points.Count < 1000)
        {
            // Enter is only accepted after the first point, so the list is never empty unless the
            // user cancels.
            var options = new PromptPointOptions(points.Count == 0 ? "\nPick bollard location: " : "\nPick bollard location or press Enter to finish: ") { AllowNone = points.Count > 0 };
            var result = editor.GetPoint(options); if (result.Status == PromptStatus.None) break;
            // Escape or any other non-OK status aborts the whole command.
            if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
            points.Add(BollardPickInWcs(editor, result.Value));
        }
        return points;
    }

    private static ScenePoint BollardPickInWcs(Editor editor, Point3d promptPoint)
    {
        // Prompt points are in the current UCS; the transform puts stored positions in world
        // coordinates.
        var point = promptPoint.TransformBy(editor.CurrentUserCoordinateSystem);
        return new ScenePoint(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Geometry is built before the transaction opens. Old part ids are copied into an array before
    /// appending, because Parts is lazy and the new solids carry the same run id, so a later scan
    /// would also find and erase them. New solids are added first, old ones erased last, and one
    /// commit makes the whole change a single undo step.
    /// </summary>
    private static void Replace(Database database, string run, IReadOnlyList<ScenePoint> grades, BollardSettings settings)
    {
        var plan = BollardGeometry.Build(grades, settings);
        using var transaction = database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
        var oldIds = Parts(database, transaction, run).Select(part => part.Id).ToArray();
        GardadexSceneMetadata.EnsureApplication(database, transaction, ApplicationName);
        foreach (var part in plan.Parts)
        {
            // Bollard parts take the default colour for C-BOLL and other parts ACI 8; the colour
            // only matters when the layer is created.
            var layer = Layer(database, transaction, part.Layer, part.Role == "BOLLARD" ? GardadexSceneLayerDefaults.NewLayerColor("C-BOLL") : (short)8);
            // CreateFrustum builds a solid centred on the origin with equal radii, giving a
            // cylinder, so it is moved to the midpoint height. For example Bottom −0.6 and Top 1.0
            // give height 1.6 and centre Z 0.2.
            var frustum = new Solid3d(); frustum.CreateFrustum(part.Top - part.Bottom, part.Radius, part.Radius, part.Radius); frustum.TransformBy(Matrix3d.Displacement(new Vector3d(part.Centre.X, part.Centre.Y, FrustumCentreZ(part)))); frustum.LayerId = layer;
            model.AppendEntity(frustum); transaction.AddNewlyCreatedDBObject(frustum, true);
            GardadexSceneMetadata.Write(frustum, ApplicationName, BollardDrawingMetadata.WriteValues(run, part, settings));
        }
        foreach (var id in oldIds)
        {
            // The erased check skips ids that have already been erased.
            if (!id.IsErased) transaction.GetObject(id, OpenMode.ForWrite).Erase();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Shows the transient solids, asks accept or reject, and always clears the preview before
    /// acting on the answer. If clearing fails it throws instead of returning, so Run reports a
    /// rejection and nothing is drawn. The choice is remembered only after a successful clear.
    /// </summary>
    private static bool Preview(Editor editor, IReadOnlyList<ScenePoint> grades, BollardSettings settings)
    {
        var plan = BollardGeometry.Build(grades, settings);
        using var preview = new SceneTransientPreview();
        preview.ShowBollards(plan.Parts);
        editor.UpdateScreen();
        var choice = GardadexPreviewPrompt.Ask(editor, "Bollard", "Bollard preview");
        var cleared = preview.Clear();
        editor.UpdateScreen();
        if (!cleared) throw new InvalidOperationException("The bollard preview could not be fully cleared. No bollard was created.");
        GardadexPreviewPrompt.Remember(choice, "Bollard");
        return choice.Accept;
    }

    private static double FrustumCentreZ(BollardPart part) => (part.Bottom + part.Top) / 2;
    /// <summary>
    /// Loops until the user picks Preview. Each edit is checked at once by Validate, whose
    /// ArgumentException ends the whole command with a rejection through Run rather than asking
    /// again.
    /// </summary>
    private static BollardSettings Configure(Editor editor, BollardSettings settings)
    {
        while (true)
        {
            var option = Choice(editor, "Bollard settings (drawing units)", "Height Diameter Embedment Preview Cancel", "Preview");
            if (option == "Preview") return settings;
            if (option == "Cancel") throw new OperationCanceledException();
            if (option == "Height") settings = settings with { Height = Number(editor, "Exposed height", settings.Height) };
            else if (option == "Diameter") settings = settings with { Diameter = Number(editor, "Post diameter", settings.Diameter) };
            else if (option == "Embedment") settings = settings with { Embedment = Number(editor, "Post embedment", settings.Embedment, true) };
            settings.Validate();
        }
    }
    /// <summary>
    /// Pairs an entity id with its parsed metadata so Replace can erase it and Run can read its
    /// point.
    /// </summary>
    private sealed class Part { internal ObjectId Id; internal BollardStoredPart Stored; internal Part(ObjectId id, BollardStoredPart stored) { Id = id; Stored = stored; } }
    /// <summary>
    /// Lazily yields model-space entities whose metadata parses and matches the run id. It has to
    /// be enumerated while the given transaction is still open; non-entities and unparsable
    /// metadata are skipped.
    /// </summary>
    private static IEnumerable<Part> Parts(Database database, Transaction transaction, string run)
    {
        var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        foreach (ObjectId id in model)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || !BollardDrawingMetadata.TryRead(GardadexSceneMetadata.Read(entity, ApplicationName), out var stored) || stored!.RunId != run) continue;
            yield return new Part(id, stored);
        }
    }
    /// <summary>
    /// An existing layer is returned unchanged, so the colour is only applied when the layer is
    /// created here.
    /// </summary>
    private static ObjectId Layer(Database database, Transaction transaction, string name, short color)
    {
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (table.Has(name)) return table[name];
        table.UpgradeOpen(); using var record = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
        var id = table.Add(record); transaction.AddNewlyCreatedDBObject(record, true); return id;
    }
    private static string Choice(Editor editor, string text, string choices, string value) => GardadexCommandLineKeywordPrompt.Ask(editor, text, choices.Split(' '), value);
    /// <summary>
    /// Enter keeps the shown current value; negative input is refused, and zero only when allowZero
    /// is set.
    /// </summary>
    private static double Number(Editor editor, string text, double value, bool allowZero = false)
    {
        var options = new PromptDoubleOptions("\n" + text + " <" + value.ToString("G6", CultureInfo.InvariantCulture) + ">: ") { AllowNone = true, DefaultValue = value, UseDefaultValue = true, AllowNegative = false, AllowZero = allowZero };
        var result = editor.GetDouble(options);
        if (result.Status == PromptStatus.None) return value;
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return result.Value;
    }
}
