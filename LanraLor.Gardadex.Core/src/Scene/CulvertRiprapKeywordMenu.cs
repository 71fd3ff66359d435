using System;
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>
/// The riprap keyword menu reused for culverts.
/// </summary>
public static class CulvertRiprapKeywordMenu
{
    /// <summary>
    /// Five (name, letter, label) tuples are rebuilt on every call and passed to
    /// RiprapKeywordMenu.Definitions, so culverts share the riprap menu's building rules.
    /// </summary>
    public static IReadOnlyList<GardadexKeywordDefinition> SettingsDefinitions() =>
        RiprapKeywordMenu.Definitions(new[]
        {
            ("RockSizeRange", "S", "Rock Size Range"),
            ("MatDensity", "M", "Mat Density"),
            ("Embedment", "E", "Embedment"),
            ("RockDetail", "D", "Rock Detail"),
            ("ChangePattern", "C", "Change Pattern"),
        });

    /// <summary>
    /// Builds the dispatch for the given definitions, default global name,
    /// and the currently selected value.
    /// </summary>
    public static string Dispatch(
        IReadOnlyList<GardadexKeywordDefinition> definitions,
        string defaultGlobalName,
        string selectedValue) =>
        RiprapKeywordMenu.Dispatch(definitions, defaultGlobalName, selectedValue);
}
