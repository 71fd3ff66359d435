/*
 * Builds the gate keyword lists for actions, placement, gate type and rolling direction. Each list
 * goes through RiprapKeywordMenu.Definitions with every id prefixed by GateAction. Dispatch turns
 * the default display name into its global name, hands the choice to RiprapKeywordMenu.Dispatch,
 * and maps the returned global name back to a display name.
 */
namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Neutral gate menu values exposed by command adapters.</summary>
public static class GateKeywordMenu
{
    public static IReadOnlyList<GardadexKeywordDefinition> ActionDefinitions() =>
        Definitions(("Add", "Add", "Add"), ("Edit", "Edit", "Edit"), ("Remove", "Remove", "Remove"));

    public static IReadOnlyList<GardadexKeywordDefinition> PlacementDefinitions() =>
        Definitions(("Centre", "Centre", "Centre"), ("Post", "Post", "Post"));

    public static IReadOnlyList<GardadexKeywordDefinition> GateTypeDefinitions() =>
        Definitions(("Single", "Single", "Single"), ("Double", "Double", "Double"), ("Rolling", "Rolling", "Rolling"), ("DoubleRolling", "DRolling", "Double Rolling"));

    public static string GateTypePromptText() => "Gate Type (S=Single / D=Double / R=Rolling / DR=Double Rolling)";

    public static IReadOnlyList<GardadexKeywordDefinition> RollingDirectionDefinitions() =>
        Definitions(("Left", "Left", "Left"), ("Right", "Right", "Right"));

    /// <summary>
    /// defaultAction is matched against display names, so it must be text such as Double Rolling
    /// rather than DRolling.
    /// </summary>
    public static string NativeDefault(IReadOnlyList<GardadexKeywordDefinition> definitions, string defaultAction) =>
        DefinitionForAction(definitions, defaultAction).GlobalName;

    public static string Dispatch(
        IReadOnlyList<GardadexKeywordDefinition> definitions, string defaultAction, string selectedValue)
    {
        string global = RiprapKeywordMenu.Dispatch(definitions, NativeDefault(definitions, defaultAction), selectedValue);
        // Single throws unless exactly one definition has the returned global name, compared
        // ignoring case.
        return definitions.Single(definition => string.Equals(
            definition.GlobalName, global, StringComparison.OrdinalIgnoreCase)).DisplayName;
    }

    private static IReadOnlyList<GardadexKeywordDefinition> Definitions(params (string Id, string Global, string Display)[] values)
    {
        // For example, the DoubleRolling entry gets the id GateActionDoubleRolling.
        return RiprapKeywordMenu.Definitions(values
            .Select(value => ($"GateAction{value.Id}", value.Global, value.Display))
            .ToArray());
    }

    private static GardadexKeywordDefinition DefinitionForAction(
        IReadOnlyList<GardadexKeywordDefinition> definitions, string action)
    {
        var match = definitions.FirstOrDefault(definition => string.Equals(
            definition.DisplayName, action, StringComparison.OrdinalIgnoreCase));
        // A match with a blank global name is treated as not advertised.
        if (string.IsNullOrWhiteSpace(match.GlobalName))
            throw new ArgumentException("Default action is not advertised.", nameof(action));
        return match;
    }
}
