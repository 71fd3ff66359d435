/*
 * Builds the guardrail command's keyword menu and translates between display names and the global
 * names used by RiprapKeywordMenu. Dispatch turns the default action into a global name, lets
 * RiprapKeywordMenu resolve the selection, then maps the result back to a display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene
{
    public static class GuardrailKeywordMenu
    {
        /// <summary>
        /// Fifteen triples: the action suffix, the keyword spelling (for example SPacing), and the
        /// display name.
        /// </summary>
        public static IReadOnlyList<GardadexKeywordDefinition> SettingsDefinitions() =>
            Definitions(
                ("Height", "Height", "Height"), ("Spacing", "SPacing", "Spacing"), ("Offset", "Offset", "Offset"),
                ("Embedment", "Embedment", "Embedment"), ("PostWidth", "POSTWidth", "PostWidth"), ("PostDepth", "POSTDepth", "PostDepth"),
                ("BeamHeight", "BEAMHeight", "BeamHeight"), ("BeamDepth", "BEAMDepth", "BeamDepth"), ("Thickness", "Thickness", "Thickness"), ("Side", "SIde", "Side"),
                ("Gap", "Gap", "Gap"), ("ClearGaps", "CLEARGaps", "ClearGaps"), ("Save", "SAve", "Save"), ("Load", "Load", "Load"), ("Preview", "PReview", "Preview"));

        public static string NativeDefault(IReadOnlyList<GardadexKeywordDefinition> definitions, string defaultAction) =>
            DefinitionForAction(definitions, defaultAction).GlobalName;

        public static string Dispatch(IReadOnlyList<GardadexKeywordDefinition> definitions, string defaultAction, string selectedValue)
        {
            var nativeGlobal = RiprapKeywordMenu.Dispatch(definitions, NativeDefault(definitions, defaultAction), selectedValue);
            // Matching is case-insensitive. Single throws unless exactly one definition has the
            // returned global name.
            return definitions.Single(definition => string.Equals(definition.GlobalName, nativeGlobal, StringComparison.OrdinalIgnoreCase)).DisplayName;
        }

        /// <summary>
        /// The first item gains a prefix, so ("Height", …) becomes ("GuardrailActionHeight", …).
        /// </summary>
        private static IReadOnlyList<GardadexKeywordDefinition> Definitions(params (string, string, string)[] values) =>
            RiprapKeywordMenu.Definitions(values.Select(value => ("GuardrailAction" + value.Item1, value.Item2, value.Item3)).ToArray());

        private static GardadexKeywordDefinition DefinitionForAction(IReadOnlyList<GardadexKeywordDefinition> definitions, string action)
        {
            // This takes the first case-insensitive display-name match. A blank GlobalName is
            // rejected below as not advertised.
            var definition = definitions.FirstOrDefault(definition => string.Equals(definition.DisplayName, action, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(definition.GlobalName))
            {
                throw new ArgumentException("Default action is not advertised.", nameof(action));
            }
            return definition;
        }
    }

    /// <summary>Native document scope and semantic geometry identity.</summary>
    public sealed record GuardrailOutputIdentity(string Handle, string Fingerprint);
}
