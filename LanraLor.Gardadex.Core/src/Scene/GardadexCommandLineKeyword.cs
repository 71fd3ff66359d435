/*
 * Resolves typed answers to keyword prompts and builds the prompt text that lists those answers.
 * Both public methods first copy and check the definitions through Validate, so each call works on
 * an array with non-blank fields and no duplicate global or local names, ignoring case. Parse
 * tries three things in order: the advertised default for blank input, then an exact match on a
 * local name or on a display word, then local names that start with the input. The result record
 * carries one global name, the ambiguous candidates, or neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>
/// A command-line choice that has a typed route name, a global identifier and the visible
/// prompt text.
/// </summary>
public readonly record struct GardadexKeywordDefinition(
    string GlobalName,
    string LocalName,
    string DisplayName);

/// <summary>
/// Kind tells which fields carry data. Resolved carries GlobalName, Ambiguous carries
/// CandidateGlobals, and Invalid carries neither. UsedDefault is true only when blank input fell
/// back to the default.
/// </summary>
public sealed record GardadexCommandLineKeywordResult(
    GardadexCommandLineKeywordResultKind Kind,
    string? GlobalName,
    IReadOnlyList<string> CandidateGlobals,
    bool UsedDefault)
{
    internal static GardadexCommandLineKeywordResult Resolved(string globalName, bool usedDefault) =>
        new(GardadexCommandLineKeywordResultKind.Resolved, globalName, Array.Empty<string>(), usedDefault);

    internal static GardadexCommandLineKeywordResult Invalid() =>
        new(GardadexCommandLineKeywordResultKind.Invalid, null, Array.Empty<string>(), false);

    /// <summary>
    /// The candidates are copied into an array at once, so a lazy query passed in is enumerated
    /// only here.
    /// </summary>
    internal static GardadexCommandLineKeywordResult Ambiguous(IEnumerable<string> globals) =>
        new(GardadexCommandLineKeywordResultKind.Ambiguous, null, globals.ToArray(), false);
}

/// <summary>
/// Typed prompt grammar for keyword choices. A typed value resolves by exact local name or by an
/// exact visible word that starts with the local name; a value that is a prefix of several local
/// names is reported as ambiguous. Blank input is accepted only when it is an advertised default.
/// </summary>
public static class GardadexCommandLineKeyword
{
    /// <summary>
    /// Each choice becomes its route with the first letter capitalized, followed by the display
    /// name. For example, local "aCC" with display "Accept changes" and local "can" with display
    /// "Cancel" give "Acc (Accept changes) / Can (Cancel)".
    /// </summary>
    public static string FormatChoices(IReadOnlyList<GardadexKeywordDefinition> definitions)
    {
        var values = Validate(definitions);
        return string.Join(" / ", values.Select(definition => TypedRoute(definition) + " (" + definition.DisplayName + ")"));
    }

    public static GardadexCommandLineKeywordResult Parse(
        IReadOnlyList<GardadexKeywordDefinition> definitions,
        string defaultGlobalName,
        string? input)
    {
        var values = Validate(definitions);
        if (string.IsNullOrWhiteSpace(input))
        {
            // SingleOrDefault cannot throw here because Validate rejects global names that differ
            // only in case. When nothing matches, the default struct has a null GlobalName, and
            // the check below turns that into an exception.
            var defaultValue = values.SingleOrDefault(
                definition => string.Equals(definition.GlobalName, defaultGlobalName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(defaultValue.GlobalName))
                throw new ArgumentException("Default keyword is not advertised.", nameof(defaultGlobalName));
            return GardadexCommandLineKeywordResult.Resolved(defaultValue.GlobalName, usedDefault: true);
        }

        // Input that is not blank is trimmed, so " acc " is compared as "acc".
        var typed = input!.Trim();
        // A display word counts only if it also begins with the local name. With local "Acc" and
        // display "Accept changes", "accept" matches, but "changes" does not.
        var exact = values
            .Where(definition => string.Equals(definition.LocalName, typed, StringComparison.OrdinalIgnoreCase) ||
                                 VisibleWordMatchesRoute(definition, typed))
            .ToArray();
        // Exactly one exact hit resolves. Two or more hits, for example one via a local name and
        // one via a display word, fall through to the prefix test.
        if (exact.Length == 1) return GardadexCommandLineKeywordResult.Resolved(exact[0].GlobalName, usedDefault: false);

        var partial = values
            .Where(definition => definition.LocalName.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A prefix shared by two or more local names is Ambiguous. A prefix of a single local
        // name, or of none, gives Invalid rather than resolving.
        return partial.Length switch
        {
            > 1 => GardadexCommandLineKeywordResult.Ambiguous(partial.Select(definition => definition.GlobalName)),
            _ => GardadexCommandLineKeywordResult.Invalid()
        };
    }

    private static GardadexKeywordDefinition[] Validate(IReadOnlyList<GardadexKeywordDefinition> definitions)
    {
        if (definitions is null || definitions.Count == 0)
            throw new ArgumentException("Keyword definitions are required.", nameof(definitions));
        var values = definitions.ToArray();
        // Local names unique only up to case are rejected too, because matching everywhere ignores
        // case.
        if (values.Any(definition => string.IsNullOrWhiteSpace(definition.GlobalName) ||
                                     string.IsNullOrWhiteSpace(definition.LocalName) ||
                                     string.IsNullOrWhiteSpace(definition.DisplayName)) ||
            values.Select(definition => definition.GlobalName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length ||
            values.Select(definition => definition.LocalName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
            throw new ArgumentException("Keyword definitions must have unique non-empty global and local names.", nameof(definitions));
        return values;
    }

    /// <summary>
    /// LocalName is never blank after Validate, so indexing its first character is within range.
    /// </summary>
    private static string TypedRoute(GardadexKeywordDefinition definition)
    {
        var route = definition.LocalName;
        return char.ToUpperInvariant(route[0]) + route.Substring(1).ToLowerInvariant();
    }

    /// <summary>
    /// Display words are split on single spaces only.
    /// </summary>
    private static bool VisibleWordMatchesRoute(GardadexKeywordDefinition definition, string value) =>
        definition.DisplayName.Split(' ').Any(word =>
            word.StartsWith(definition.LocalName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(word, value, StringComparison.OrdinalIgnoreCase));
}
