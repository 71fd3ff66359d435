/*
 * Asks the AutoCAD user to pick a keyword on the command line and maps the reply back to a global
 * name. The string overload builds typed definitions through GardadexKeywordDefault and returns
 * only the name. The definition overload checks its inputs, registers each local name as the
 * keyword, and prints a legend for names whose display text differs. It then reads the reply with
 * DYNPROMPT switched off. An empty reply gives the default with WasExplicit false, a typed choice
 * gives its global name with WasExplicit true, and a cancel raises OperationCanceledException.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using LanraLor.Gardadex.Core.Scene;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class GardadexCommandLineKeywordPrompt
{
    /// <summary>
    /// WasExplicit separates a typed choice from the default taken by an empty reply.
    /// </summary>
    internal readonly record struct Result(string GlobalName, bool WasExplicit);

    internal static string Ask(Editor editor, string text, IEnumerable<string> choices, string defaultGlobalName) =>
        Ask(editor, text, GardadexKeywordDefault.TypedDefinitions(choices), defaultGlobalName).GlobalName;

    internal static Result Ask(
        Editor editor,
        string text,
        IEnumerable<GardadexKeywordDefinition> definitions,
        string defaultGlobalName,
        bool displayDefault = true)
    {
        GardadexKeywordDefinition[] keywordDefinitions = (definitions ?? throw new ArgumentNullException(nameof(definitions))).ToArray();
        if (keywordDefinitions.Length == 0)
        {
            throw new ArgumentException("Keyword definitions are required.", nameof(definitions));
        }
        bool defaultIsAdvertised = keywordDefinitions.Any(definition =>
            string.Equals(definition.GlobalName, defaultGlobalName, StringComparison.OrdinalIgnoreCase));
        // The default must be among the definitions only when it is shown; with displayDefault
        // false, an empty reply still returns defaultGlobalName.
        if (displayDefault && !defaultIsAdvertised)
        {
            throw new ArgumentException("Default keyword is not advertised.", nameof(defaultGlobalName));
        }

        PromptKeywordOptions options = new("\n" + text + ": ")
        {
            AllowNone = true,
            AppendKeywordsToMessage = true
        };
        foreach (GardadexKeywordDefinition definition in keywordDefinitions)
        {
            // All three keyword names are the local name, so the reply comes back as the local
            // name and is mapped back to a global name below.
            options.Keywords.Add(definition.LocalName, definition.LocalName, definition.LocalName);
        }
        if (displayDefault)
        {
            // The check above rules out zero matches here, but Single throws if two definitions
            // share the default global name.
            options.Keywords.Default = keywordDefinitions
                .Single(definition => string.Equals(definition.GlobalName, defaultGlobalName, StringComparison.OrdinalIgnoreCase))
                .LocalName;
        }
        string descriptions = Descriptions(keywordDefinitions);
        if (descriptions.Length > 0)
        {
            editor.WriteMessage("\n" + descriptions);
        }

        // DYNPROMPT is set to 0 so the prompt shows on the command line rather than in a
        // dynamic-input tooltip; finally restores the previous value even on cancel.
        object previousDynamicPromptMode = Application.GetSystemVariable("DYNPROMPT");
        try
        {
            Application.SetSystemVariable("DYNPROMPT", 0);
            PromptResult result = editor.GetKeywords(options);
            // AllowNone makes a bare Enter return PromptStatus.None, which selects the default.
            if (result.Status == PromptStatus.None ||
                result.Status == PromptStatus.OK && string.IsNullOrWhiteSpace(result.StringResult))
            {
                return new Result(defaultGlobalName, false);
            }
            if (result.Status != PromptStatus.OK)
            {
                throw new OperationCanceledException();
            }
            // Matching on local, global or display name accepts any of the three spellings;
            // SingleOrDefault throws if the reply matches more than one definition.
            GardadexKeywordDefinition selected = keywordDefinitions.SingleOrDefault(definition =>
                string.Equals(definition.LocalName, result.StringResult, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(definition.GlobalName, result.StringResult, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(definition.DisplayName, result.StringResult, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(selected.GlobalName))
            {
                throw new ArgumentException("Selected keyword is not advertised.", nameof(defaultGlobalName));
            }
            return new Result(selected.GlobalName, true);
        }
        finally
        {
            Application.SetSystemVariable("DYNPROMPT", previousDynamicPromptMode);
        }
    }

    private static string Descriptions(IEnumerable<GardadexKeywordDefinition> definitions)
    {
        string[] visible = definitions
            .Where(definition => !string.Equals(definition.DisplayName, definition.LocalName, StringComparison.OrdinalIgnoreCase))
            .Select(definition => definition.LocalName + " = " + definition.DisplayName)
            .ToArray();
        return visible.Length == 0 ? string.Empty : "Options: " + string.Join(" | ", visible);
    }
}
