/*
 * Holds the layer prefix, suffix and material list that decide each material's final output layer,
 * and saves or restores them as versioned XML. Validate and ResolveMaterials both rebuild the list
 * through GardadexMaterialCatalog; Validate keeps base layer names but still proves every prefixed
 * name is legal and unique, while ResolveMaterials returns the prefixed names. The codec writes
 * only a validated configuration, and TryDecode parses attribute by attribute, then runs the same
 * Validate so a loaded configuration meets the same rules as one built in code. On a handled
 * decode failure it hands back the standard defaults with a reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace LanraLor.Gardadex.Core.Materials;

/// <summary>
/// Materials carry base layer names; the prefix and suffix are applied only when names are resolved
/// and are not stored into the definitions.
/// </summary>
public sealed record GardadexMaterialConfiguration(
    string LayerPrefix,
    string LayerSuffix,
    IReadOnlyList<GardadexMaterialDefinition> Materials)
{
    public static GardadexMaterialConfiguration CreateDefaults() =>
        new(string.Empty, string.Empty, GardadexMaterialCatalog.CreateStandardDefaults());

    /// <summary>
    /// Returns a trimmed, re-normalized copy and leaves this instance untouched.
    /// </summary>
    public GardadexMaterialConfiguration Validate()
    {
        var prefix = GardadexMaterialCatalog.ValidateLayerAffix(
            "Layer Prefix",
            LayerPrefix);
        var suffix = GardadexMaterialCatalog.ValidateLayerAffix(
            "Layer Suffix",
            LayerSuffix);
        var materials = GardadexMaterialCatalog.ValidateDefinitions(Materials);
        var configuration = new GardadexMaterialConfiguration(
            prefix,
            suffix,
            materials);
        // The resolved list is discarded; the call only throws if a prefixed name is too long, has
        // a bad character or repeats, e.g. prefix "EX-" with a 253-character base layer gives 256
        // characters.
        ResolveValidated(configuration);
        return configuration;
    }

    /// <summary>
    /// Example: prefix "EX-", suffix "-01" and base layer "LINED-GRAVEL" resolve to
    /// "EX-LINED-GRAVEL-01"; void materials stay empty. The whole configuration is revalidated on
    /// every call.
    /// </summary>
    public IReadOnlyList<GardadexMaterialDefinition> ResolveMaterials() =>
        ResolveValidated(ValidateBasics());

    /// <summary>
    /// Works on any definition passed in, not just one from Materials, but still validates the
    /// entire configuration first, so one bad entry elsewhere makes this throw.
    /// </summary>
    public string ResolveLayerName(GardadexMaterialDefinition material)
    {
        if (material == null)
        {
            throw new ArgumentNullException(nameof(material));
        }

        var configuration = ValidateBasics();
        return material.IsVoid
            ? string.Empty
            : GardadexMaterialCatalog.ValidateTerrainLayerName(
                material.DisplayName,
                configuration.LayerPrefix
                + material.LayerName
                + configuration.LayerSuffix);
    }

    /// <summary>
    /// Same checks as Validate without the prefixed-name pass, which callers then run themselves.
    /// </summary>
    private GardadexMaterialConfiguration ValidateBasics()
    {
        var prefix = GardadexMaterialCatalog.ValidateLayerAffix(
            "Layer Prefix",
            LayerPrefix);
        var suffix = GardadexMaterialCatalog.ValidateLayerAffix(
            "Layer Suffix",
            LayerSuffix);
        var materials = GardadexMaterialCatalog.ValidateDefinitions(Materials);
        return new GardadexMaterialConfiguration(
            prefix,
            suffix,
            materials);
    }

    /// <summary>
    /// Records are copied with a with expression so the inputs keep their base names; the result
    /// goes through ValidateDefinitions again to catch duplicate full layer names.
    /// </summary>
    private static IReadOnlyList<GardadexMaterialDefinition> ResolveValidated(
        GardadexMaterialConfiguration configuration)
    {
        return GardadexMaterialCatalog.ValidateDefinitions(configuration.Materials
            .Select(material => material.IsVoid
                ? material with { LayerName = string.Empty }
                : material with
                {
                    LayerName = GardadexMaterialCatalog.ValidateTerrainLayerName(
                        material.DisplayName,
                        configuration.LayerPrefix
                        + material.LayerName
                        + configuration.LayerSuffix)
                })
            .ToArray());
    }
}

public static class GardadexMaterialConfigurationCodec
{
    /// <summary>
    /// TryDecode accepts only this exact value; any other schemaVersion is rejected rather than
    /// migrated.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Limits on decoded input: at most 256 Material elements, and the reader stops after a million
    /// characters.
    /// </summary>
    private const int MaximumMaterialCount = 256;
    private const long MaximumXmlCharacters = 1_000_000;

    public static byte[] Encode(GardadexMaterialConfiguration configuration)
    {
        if (configuration == null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        // Validating first means an invalid configuration throws here instead of being written;
        // baseLayer is saved without prefix or suffix.
        var validated = configuration.Validate();
        var document = new XElement(
            "GardadexMaterialConfiguration",
            new XAttribute("schemaVersion", CurrentSchemaVersion),
            new XAttribute("layerPrefix", validated.LayerPrefix),
            new XAttribute("layerSuffix", validated.LayerSuffix),
            validated.Materials.Select(material => new XElement(
                "Material",
                new XAttribute("name", material.DisplayName),
                new XAttribute("baseLayer", material.LayerName),
                new XAttribute("aci", material.DefaultColorIndex),
                new XAttribute(
                    "type",
                    material.IsVoid ? "Void" : "Terrain"))));
        var xml = new XDocument(document)
            .ToString(SaveOptions.DisableFormatting);
        // Unindented XML encoded as UTF-8; TryDecode reads it back through an XmlReader over the
        // same bytes.
        return Encoding.UTF8.GetBytes(xml);
    }

    public static bool TryDecode(
        byte[] encoded,
        out GardadexMaterialConfiguration configuration,
        out string reason)
    {
        // The out values are set before any check so a failed decode still leaves usable defaults.
        configuration = GardadexMaterialConfiguration.CreateDefaults();
        reason = string.Empty;
        if (encoded == null || encoded.Length == 0)
        {
            reason = "The saved Gardadex material configuration is empty.";
            return false;
        }

        try
        {
            using var stream = new MemoryStream(encoded, writable: false);
            // DTDs are refused and no external resolver is used, so nothing outside the given
            // bytes is loaded.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumXmlCharacters
            };
            using var reader = XmlReader.Create(stream, readerSettings);
            var document = XElement.Load(reader, LoadOptions.None);
            // Only the local name is compared, so a namespaced root with the right name is still
            // accepted.
            if (document.Name.LocalName != "GardadexMaterialConfiguration")
            {
                throw new GardadexMaterialValidationException(
                    "The saved Gardadex material configuration has an unexpected root element.");
            }

            // NumberStyles.None rejects signs, whitespace and separators, so " 1" or "+1" fails
            // instead of parsing.
            var schema = ParseIntAttribute(document, "schemaVersion");
            if (schema != CurrentSchemaVersion)
            {
                throw new GardadexMaterialValidationException(
                    $"Gardadex material configuration schema {schema} is not supported.");
            }

            var prefix = RequiredAttribute(document, "layerPrefix");
            var suffix = RequiredAttribute(document, "layerSuffix");
            // The count is checked before unknown elements, so an empty or oversized list reports
            // the count error first.
            var materialElements = document.Elements("Material").ToArray();
            if (materialElements.Length == 0
                || materialElements.Length > MaximumMaterialCount)
            {
                throw new GardadexMaterialValidationException(
                    "The saved Gardadex material configuration has an invalid material count.");
            }

            if (document.Elements().Any(element =>
                element.Name.LocalName != "Material"))
            {
                throw new GardadexMaterialValidationException(
                    "The saved Gardadex material configuration contains an unsupported element.");
            }

            var materials = new List<GardadexMaterialDefinition>(
                materialElements.Length);
            foreach (var element in materialElements)
            {
                var name = RequiredAttribute(element, "name");
                var baseLayer = RequiredAttribute(element, "baseLayer");
                var colorIndex = ParseIntAttribute(element, "aci");
                if (colorIndex < short.MinValue || colorIndex > short.MaxValue)
                {
                    throw new GardadexMaterialValidationException(
                        $"Material '{name}' contains an invalid indexed colour.");
                }

                var type = RequiredAttribute(element, "type");
                // Type values are case-sensitive; only the exact "Terrain" and "Void" strings
                // written by Encode are accepted.
                var isVoid = type switch
                {
                    "Terrain" => false,
                    "Void" => true,
                    _ => throw new GardadexMaterialValidationException(
                        $"Material '{name}' contains an unsupported type '{type}'.")
                };
                // Identity is set from the name, and UsesCustomColor is written as false because
                // Validate recomputes it from the name and colour; the 1 to 255 colour range is
                // also enforced there.
                materials.Add(new GardadexMaterialDefinition(
                    name,
                    name,
                    baseLayer,
                    unchecked((short)colorIndex),
                    isVoid,
                    false));
            }

            // Validate normalizes names, trims layers and checks the prefixed names, so
            // hand-edited XML is held to the same rules as Encode's input.
            configuration = new GardadexMaterialConfiguration(
                prefix,
                suffix,
                materials).Validate();
            return true;
        }
        catch (Exception error)
            when (error is XmlException
                || error is InvalidOperationException
                || error is FormatException
                || error is OverflowException
                || error is GardadexMaterialValidationException)
        {
            // Only the listed exception types become a false result; any other exception escapes
            // to the caller.
            reason = "The saved Gardadex material configuration could not be used: "
                + error.Message;
            configuration = GardadexMaterialConfiguration.CreateDefaults();
            return false;
        }
    }

    /// <summary>
    /// An attribute that is present but empty passes; only a missing one throws.
    /// </summary>
    private static string RequiredAttribute(XElement element, string name)
    {
        var value = element.Attribute(name)?.Value;
        if (value == null)
        {
            throw new GardadexMaterialValidationException(
                $"The saved Gardadex material configuration is missing '{name}'.");
        }

        return value;
    }

    private static int ParseIntAttribute(XElement element, string name)
    {
        if (!int.TryParse(
            RequiredAttribute(element, name),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var value))
        {
            throw new GardadexMaterialValidationException(
                $"The saved Gardadex material configuration contains invalid '{name}'.");
        }

        return value;
    }
}
