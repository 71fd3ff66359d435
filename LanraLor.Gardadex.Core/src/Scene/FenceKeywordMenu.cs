/*
 * Builds the fence command's keyword menus and maps choices between neutral action words and
 * native keyword names. Each menu passes through the private Definitions helper, which prefixes
 * every action with FenceAction before handing the tuples to RiprapKeywordMenu.Definitions.
 * NativeDefault finds a default's global name by display name. Dispatch runs the menu through
 * RiprapKeywordMenu with that native default and maps the returned global name back to a display
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

public static class FenceKeywordMenu
{
    /// <summary>
    /// In every tuple shown the display name equals the action word, so Dispatch hands back the
    /// same word that a caller passes as the default.
    /// </summary>
    public static IReadOnlyList<GardadexKeywordDefinition> PostsDefinitions() => Definitions(
        ("Add", "Add", "Add"), ("Move", "Move", "Move"), ("Remove", "Remove", "Remove"));
    public static IReadOnlyList<GardadexKeywordDefinition> SettingsDefinitions() => Definitions(
        ("Style", "STyle", "Style"), ("Height", "Height", "Height"),
        ("Spacing", "SPacing", "Spacing"), ("Offset", "Offset", "Offset"),
        ("Clearance", "CLEARAnce", "Clearance"), ("Embedment", "Embedment", "Embedment"),
        ("Post", "POst", "Post"), ("Rail", "Rail", "Rail"),
        ("Mode", "Mode", "Mode"), ("Detail", "Detail", "Detail"),
        ("Bottom", "Bottom", "Bottom"), ("WireSide", "WIreSide", "WireSide"),
        ("Gap", "Gap", "Gap"), ("ClearGaps", "CLEARGaps", "ClearGaps"),
        ("Save", "SAve", "Save"), ("Load", "Load", "Load"),
        ("Preview", "PReview", "Preview"));
    public static IReadOnlyList<GardadexKeywordDefinition> StyleDefinitions() => Definitions(
        ("Standard", "STandard", "Standard"), ("Security", "SEcurity", "Security"));
    public static IReadOnlyList<GardadexKeywordDefinition> SecuritySideDefinitions() => Definitions(
        ("Left", "Left", "Left"), ("Right", "Right", "Right"));

    /// <summary>
    /// Matching is case-insensitive, so a default of "move" selects the Move entry and yields its
    /// global name.
    /// </summary>
    public static string NativeDefault(IReadOnlyList<GardadexKeywordDefinition> definitions, string defaultAction) =>
        DefinitionForAction(definitions, defaultAction).GlobalName;

    // Convert the private fixed native action back to the neutral action.
    public static string Dispatch(
        IReadOnlyList<GardadexKeywordDefinition> definitions,
        string defaultAction,
        string selectedValue)
    {
        // The lower layer receives and returns only global names, so the default must be converted
        // before the call and the result converted after it.
        var nativeGlobal = RiprapKeywordMenu.Dispatch(
            definitions,
            NativeDefault(definitions, defaultAction),
            selectedValue);
        // Single throws unless exactly one definition carries the returned global name; the shared
        // FenceAction prefix plus distinct action words keeps the names distinct within each menu
        // built here.
        return definitions.Single(definition =>
            string.Equals(definition.GlobalName, nativeGlobal, StringComparison.OrdinalIgnoreCase)).DisplayName;
    }

    private static IReadOnlyList<GardadexKeywordDefinition> Definitions(
        params (string Action, string LocalName, string DisplayName)[] values) =>
        RiprapKeywordMenu.Definitions(values.Select(value => (
            "FenceAction" + value.Action,
            value.LocalName,
            value.DisplayName)).ToArray());

    private static GardadexKeywordDefinition DefinitionForAction(
        IReadOnlyList<GardadexKeywordDefinition> definitions,
        string action)
    {
        // Only the first display-name match is used, compared without regard to case.
        var definition = definitions.FirstOrDefault(candidate => string.Equals(
            candidate.DisplayName,
            action,
            StringComparison.OrdinalIgnoreCase));
        // A blank GlobalName is rejected with ArgumentException, so NativeDefault never returns an
        // empty native default.
        return string.IsNullOrWhiteSpace(definition.GlobalName)
            ? throw new ArgumentException("Default action is not advertised.", nameof(action))
            : definition;
    }
}
