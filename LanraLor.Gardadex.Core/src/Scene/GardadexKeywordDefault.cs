/*
 * Works with keyword sets in which each keyword has a shortest case-insensitive prefix that no
 * other keyword shares. Every public method goes through Values, which rejects null, empty, blank
 * or duplicate keywords. It also rejects any set where a keyword is itself a prefix of another,
 * such as "Yes" and "YesAll". From those prefixes the class formats bracketed prompt text, builds
 * definitions for GardadexCommandLineKeyword, and maps a selection back to its advertised
 * spelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>
/// Keyword choices with unique accepted prefixes. A case-insensitive selected choice is returned
/// in its advertised spelling; no selection returns the default.
/// </summary>
public static class GardadexKeywordDefault
{
    public static string FormatChoices(IEnumerable<string> keywords)
    {
        var values = Values(keywords);
        // For {"Accept", "Add", "Cancel"} the prefixes are "Ac", "Ad" and "C", giving
        // "[Ac]cept/[Ad]d/[C]ancel".
        return string.Join("/", values.Select(value => "[" + Prefix(value, values) + "]" + value.Substring(Prefix(value, values).Length)));
    }

    /// <summary>
    /// Returns keyword definitions whose local names are the shortest prefixes unique within the supplied set.
    /// </summary>
    public static IReadOnlyList<GardadexKeywordDefinition> TypedDefinitions(IEnumerable<string> keywords)
    {
        var values = Values(keywords);
        // The keyword serves as both global and display name, and the prefix becomes the local
        // name. Parse then accepts "ac" or the full word "accept".
        return values.Select(value => new GardadexKeywordDefinition(value, Prefix(value, values), value)).ToArray();
    }

    public static string Dispatch(IEnumerable<string> keywords, string defaultKeyword, string? selectedKeyword)
    {
        var values = Values(keywords);
        if (string.IsNullOrWhiteSpace(defaultKeyword))
            throw new ArgumentException("Keyword defaults require non-empty choices.");
        if (!values.Contains(defaultKeyword, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("Default keyword is not advertised.");
        // A null selection falls back to the default. The selection must be a whole keyword,
        // because prefixes are not accepted here.
        var result = selectedKeyword ?? defaultKeyword;
        if (!values.Contains(result, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("Selected keyword is not advertised.");
        // Returns the advertised spelling, so "cancel" yields "Cancel".
        return values.First(value => string.Equals(value, result, StringComparison.OrdinalIgnoreCase));
    }

    private static string[] Values(IEnumerable<string> keywords)
    {
        var values = keywords?.ToArray() ?? throw new ArgumentNullException(nameof(keywords));
        if (values.Length == 0 || values.Any(string.IsNullOrWhiteSpace) ||
            values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
            throw new ArgumentException("Keyword choices must be non-empty and unique.");
        // Prefix is called for its exception only, so sets without unique prefixes fail before any
        // use.
        foreach (var value in values) Prefix(value, values);
        return values;
    }

    private static string Prefix(string value, IReadOnlyList<string> values)
    {
        for (var length = 1; length <= value.Length; length++)
        {
            var prefix = value.Substring(0, length);
            // A value always starts with its own prefix, so the count is at least one. A count of
            // one means the prefix is unique.
            if (values.Count(other => other.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) == 1) return prefix;
        }
        throw new ArgumentException("Keyword choices do not have unique accepted prefixes.");
    }
}
