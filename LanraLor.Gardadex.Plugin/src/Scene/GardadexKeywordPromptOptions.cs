/*
 * Builds AutoCAD keyword options whose returned keyword is the global name, while the user sees
 * the local name and display text. Both overloads end in the definition overload. It rejects blank
 * text, a blank default, blank names, and duplicate global or local names before it registers the
 * keywords.
 */
using Autodesk.AutoCAD.EditorInput;
using LanraLor.Gardadex.Core.Scene;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class GardadexKeywordPromptOptions
{
    /// <summary>
    /// Keeps the prompt and returned value in engineering terms while presenting
    /// each choice through the button or command-line form the user prefers.
    /// </summary>
    internal static PromptKeywordOptions Create(
        string text,
        IEnumerable<string> choices,
        string defaultGlobalName) =>
        Create(text, GardadexKeywordDefault.TypedDefinitions(choices), defaultGlobalName);

    internal static PromptKeywordOptions Create(
        string text,
        IEnumerable<GardadexKeywordDefinition> definitions,
        string defaultGlobalName)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Prompt text is required.", nameof(text));
        }
        if (string.IsNullOrWhiteSpace(defaultGlobalName))
        {
            throw new ArgumentException("A global default keyword is required.", nameof(defaultGlobalName));
        }
        GardadexKeywordDefinition[] keywordDefinitions = (definitions ?? throw new ArgumentNullException(nameof(definitions))).ToArray();
        // Display names are checked for blanks but not for uniqueness; global and local names are
        // compared ignoring case.
        if (keywordDefinitions.Length == 0 ||
            keywordDefinitions.Any(definition =>
                string.IsNullOrWhiteSpace(definition.GlobalName) ||
                string.IsNullOrWhiteSpace(definition.LocalName) ||
                string.IsNullOrWhiteSpace(definition.DisplayName)) ||
            keywordDefinitions.Select(definition => definition.GlobalName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != keywordDefinitions.Length ||
            keywordDefinitions.Select(definition => definition.LocalName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != keywordDefinitions.Length)
        {
            throw new ArgumentException("Keyword definitions must have unique non-empty global and local names.", nameof(definitions));
        }
        // The default must match a definition because it is set below as a keyword's global name.
        if (!keywordDefinitions.Any(definition => string.Equals(definition.GlobalName, defaultGlobalName, StringComparison.OrdinalIgnoreCase)))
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
            // Passing the global name first makes the prompt's StringResult the global name, so
            // callers need no mapping back, unlike GardadexCommandLineKeywordPrompt.
            options.Keywords.Add(definition.GlobalName, definition.LocalName, definition.DisplayName);
        }
        // The options are returned without prompting; the caller decides what an empty reply,
        // allowed by AllowNone, means.
        options.Keywords.Default = defaultGlobalName;
        return options;
    }
}
