/*
 * Runs the culvert command, which lets the user create a culvert from a picked centreline, show
 * the saved values of a picked culvert solid, or rebuild one. Create and rebuild both prompt for
 * dimensions and then hand the centreline, settings and run id to CulvertDrawingStore.Replace.
 * Rebuild reads the metadata stored on the solid to find its centreline and starting settings. Any
 * cancelled prompt throws OperationCanceledException, which Run turns into a Cancelled result.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LanraLor.Host.Abstractions;
using LanraLor.Gardadex.Core.Scene;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanraLor.Gardadex.Plugin.Features.Scene;
internal static class CulvertSceneCommand
{
    private const string ApplicationName = "ET_GARDADEX_CULVERT";
    internal static ToolResult Run(IToolExecutionContext context)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return ToolResult.Rejected("Open a drawing first.");
        try
        {
            var editor = document.Editor;
            var database = document.Database;
            // Any mode other than Create or Info is treated as Rebuild.
            var mode = Choice(editor, "Culvert", "Create Rebuild Info", "Create");
            var pick = editor.GetEntity(mode == "Create" ? "\nSelect open native 3D-polyline culvert centreline: " : "\nSelect Gardadex culvert solid: ");
            if (pick.Status != PromptStatus.OK) return ToolResult.Cancelled("Culvert selection cancelled.");
            if (mode == "Create")
            {
                // Arguments are evaluated left to right, so the user is asked for the inside
                // diameter, then the wall thickness, and then enters the settings loop. The
                // default units per metre is 1.
                var settings = Configure(editor, CulvertSettings.FromInsideAndWall(Number(editor, "Culvert Diameter (inside)", 0.8), Number(editor, "Wall Thickness", 0.1), 1));
                // The "N" format gives 32 hex digits with no hyphens.
                var runId = Guid.NewGuid().ToString("N");
                // Passing a null existing solid and null metadata tells Replace that there is
                // nothing to remove.
                CulvertDrawingStore.Replace(database, pick.ObjectId, settings, runId, ObjectId.Null, null);
                return ToolResult.Succeeded("Gardadex culvert created. The centreline was preserved; one Undo restores the previous drawing state.");
            }
            CulvertDrawingMetadata existing;
            ObjectId sourceId;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var selected = (Entity)transaction.GetObject(pick.ObjectId, OpenMode.ForRead);
                existing = ReadMetadata(selected);
                if (existing is null) return ToolResult.Rejected("Select a Gardadex-generated culvert solid.");
                if (mode == "Info") return ToolResult.NoChange($"Culvert {existing.RunId}; ID {existing.Settings.InsideDiameter.ToString("G6", CultureInfo.InvariantCulture)}; Wall {existing.Settings.WallThickness.ToString("G6", CultureInfo.InvariantCulture)}; OD {existing.Settings.OutsideDiameter.ToString("G6", CultureInfo.InvariantCulture)}.");
                // The saved source handle is stored as hex text. For example, "1A3" parses to
                // handle 419.
                database.TryGetObjectId(new Handle(long.Parse(existing.SourceHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture)), out sourceId);
                if (sourceId.IsNull || sourceId.IsErased) return ToolResult.Rejected("The saved culvert centreline is missing.");
            }
            // Prompting happens after the read transaction has closed, so no transaction is open
            // while the user types.
            var rebuildSettings = Configure(editor, existing.Settings);
            // Rebuild keeps the original run id and passes the picked solid and its metadata so
            // that the store can replace it.
            CulvertDrawingStore.Replace(database, sourceId, rebuildSettings, existing.RunId, pick.ObjectId, existing);
            return ToolResult.Succeeded("Gardadex culvert rebuilt. The centreline was preserved; one Undo restores the previous drawing state.");
        }
        catch (OperationCanceledException) { return ToolResult.Cancelled("Culvert cancelled. No drawing changes were made."); }
        catch (ArgumentException exception) { return ToolResult.Rejected(exception.Message); }
        catch (InvalidOperationException exception) { return ToolResult.Rejected(exception.Message); }
    }
    /// <summary>
    /// Returns null when the entity has no strings under this application name.
    /// </summary>
    internal static CulvertDrawingMetadata ReadMetadata(Entity entity)
    {
        var strings = GardadexSceneMetadata.Read(entity, ApplicationName);
        return strings is null ? null : CulvertDrawingMetadata.Decode(strings);
    }
    /// <summary>
    /// Repeats until the user chooses Accept or Cancel. Each Dimensions pass replaces the settings
    /// being returned.
    /// </summary>
    private static CulvertSettings Configure(Editor editor, CulvertSettings settings)
    {
        for (; ; )
        {
            var mode = Choice(editor, "Culvert settings", "Dimensions Accept Cancel", "Accept");
            if (mode == "Accept") return settings;
            if (mode == "Cancel") throw new OperationCanceledException();
            settings = Dimensions(editor, settings);
        }
    }
    private static CulvertSettings Dimensions(Editor editor, CulvertSettings current)
    {
        // Legacy solids only record an outside diameter, so the defaults are derived from it. For
        // example, an OD of 1.0 gives an inside diameter of 0.8 and a wall of 0.1.
        var inside = current.IsLegacySolid ? current.OutsideDiameter * .8 : current.InsideDiameter;
        var wall = current.IsLegacySolid ? current.OutsideDiameter * .1 : current.WallThickness;
        var insideDiameter = Number(editor, "Culvert Diameter (inside)", inside);
        var wallThickness = Number(editor, "Wall Thickness", wall);
        // Keeps the current units per metre, so only the dimensions change.
        return CulvertSettings.FromInsideAndWall(insideDiameter, wallThickness, current.UnitsPerMetre);
    }
    private static string Choice(Editor editor, string text, string choices, string value) =>
        GardadexCommandLineKeywordPrompt.Ask(editor, text, choices.Split(' '), value);
    private static double Number(Editor editor, string text, double value, bool allowZero = false)
    {
        // Negative values are always refused. Zero is accepted only when allowZero is true, which
        // no caller here passes.
        var options = new PromptDoubleOptions($"\n{text} <{value.ToString("G6", CultureInfo.InvariantCulture)}>: ") { AllowNone = true, UseDefaultValue = true, DefaultValue = value, AllowNegative = false, AllowZero = allowZero };
        var result = editor.GetDouble(options);
        // Pressing Enter gives a status of None, which keeps the shown default. Any other non-OK
        // status, such as Escape, cancels.
        if (result.Status == PromptStatus.None) return value;
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return result.Value;
    }
}
