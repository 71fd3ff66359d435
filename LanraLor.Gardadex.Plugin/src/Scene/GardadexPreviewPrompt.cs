/*
 * Runs an Accept or Cancel prompt for a command, starting from that command's stored default, and
 * stores a new default only when the user typed a choice.
 */
using Autodesk.AutoCAD.EditorInput;
using LanraLor.Gardadex.Core.Scene;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal readonly record struct GardadexPreviewChoice(bool Accept, bool WasExplicit, string Action);

internal static class GardadexPreviewPrompt
{
    internal static GardadexPreviewChoice Ask(Editor editor, string command, string text)
    {
        string defaultAction = GardadexPreviewDefaults.Get(command);
        GardadexCommandLineKeywordPrompt.Result result = GardadexCommandLineKeywordPrompt.Ask(
            editor,
            text,
            GardadexKeywordDefault.TypedDefinitions("Accept Cancel".Split(' ')),
            defaultAction);
        // Accept is decided by an exact, case-sensitive comparison with the global name "Accept".
        return new GardadexPreviewChoice(result.GlobalName == "Accept", result.WasExplicit, result.GlobalName);
    }

    internal static void Remember(GardadexPreviewChoice choice, string command)
    {
        // A default taken with Enter is not stored again.
        if (choice.WasExplicit)
        {
            GardadexPreviewDefaults.RememberExplicit(command, choice.Action);
        }
    }
}
