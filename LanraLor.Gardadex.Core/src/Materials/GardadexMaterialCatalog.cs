/*
 * Turns comma-separated material names into validated material definitions, each with an uppercase
 * display name, a derived output-layer name and an AutoCAD indexed colour. Parse normalizes each
 * entry, then CreateDefault either picks the fixed colour for a standard name or hashes the name
 * into a free colour. ValidateDefinitions then rebuilds the list, rejecting duplicates,
 * out-of-range colours and bad layer names. Colour allocation shares one growing set of taken
 * indices seeded from ReservedColors, so earlier entries claim colours before later ones. The
 * layer-name checks are also exposed internally so the configuration can recheck prefixed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanraLor.Gardadex.Core.Materials;

public static class GardadexMaterialCatalog
{
    /// <summary>
    /// Parsed by CreateStandardDefaults, so an entry keeps a fixed colour only if it also matches a
    /// TryGetStandardColor case; any other name here would get a hashed colour instead.
    /// </summary>
    public const string StandardMaterialList = "GRAVEL, LINED GRAVEL, COMMON FILL, WATER, VOID";

    /// <summary>
    /// Seeded into every taken-colour set so hashed custom colours never land on these; it holds
    /// the five standard colours plus 7. Only 41 lies inside the hashed range of 10 to 249, so only
    /// it actually blocks a candidate.
    /// </summary>
    private static readonly HashSet<short> ReservedColors =
        [1, 4, 5, 6, 7, 41];

    /// <summary>
    /// Characters rejected in output layer names and in prefixes or suffixes, together with any
    /// control character.
    /// </summary>
    private static readonly HashSet<char> InvalidLayerNameCharacters =
        ['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '='];

    public static IReadOnlyList<GardadexMaterialDefinition> CreateStandardDefaults() =>
        Parse(StandardMaterialList);

    public static IReadOnlyList<GardadexMaterialDefinition> Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new GardadexMaterialValidationException(
                "Enter at least one material name.");
        }

        // Split keeps empty pieces, so a trailing comma or "A,,B" yields a blank entry that is
        // rejected below rather than silently dropped.
        var names = input.Split(',');
        // Each chosen colour is added after it is picked, so allocation depends on input order:
        // the first unknown name gets its hash colour and a later name that collides with it
        // probes onward.
        var allocatedColors = new HashSet<short>(ReservedColors);
        var materials = new List<GardadexMaterialDefinition>(names.Length);
        foreach (var name in names)
        {
            if (NormalizeDisplayName(name).Length == 0)
            {
                throw new GardadexMaterialValidationException(
                    "Material names between commas cannot be empty.");
            }

            var material = CreateDefault(name, allocatedColors);
            materials.Add(material);
            allocatedColors.Add(material.DefaultColorIndex);
        }

        // Repeated names such as "Gravel, gravel" pass the loop with the same standard colour and
        // are rejected here after normalization.
        return ValidateDefinitions(materials);
    }

    /// <summary>
    /// Builds one definition from a raw name; allocatedColorIndices lists colours already taken by
    /// other materials and is merged with ReservedColors, which apply even when it is null.
    /// </summary>
    public static GardadexMaterialDefinition CreateDefault(
        string materialName,
        IEnumerable<short> allocatedColorIndices = null)
    {
        var displayName = NormalizeDisplayName(materialName);
        if (displayName.Length == 0)
        {
            throw new GardadexMaterialValidationException(
                "Material names cannot be empty.");
        }

        var allocated = new HashSet<short>(ReservedColors);
        if (allocatedColorIndices != null)
        {
            foreach (var color in allocatedColorIndices)
            {
                allocated.Add(color);
            }
        }

        var hasStandardColor = TryGetStandardColor(
            displayName,
            out var colorIndex);
        if (!hasStandardColor)
        {
            colorIndex = AllocateCustomColor(displayName, allocated);
        }

        // A void material gets an empty output layer instead of a derived one.
        var isVoid = string.Equals(
            displayName,
            "VOID",
            StringComparison.OrdinalIgnoreCase);
        // Identity and DisplayName both take the normalized name; UsesCustomColor is true only
        // when the colour came from hashing.
        return new GardadexMaterialDefinition(
            displayName,
            displayName,
            isVoid ? string.Empty : DeriveLayerName(displayName),
            colorIndex,
            isVoid,
            !hasStandardColor);
    }

    /// <summary>
    /// Returns new definitions rather than the inputs: names are re-normalized into both Identity
    /// and DisplayName, the incoming Identity is ignored, void layers are blanked and
    /// UsesCustomColor is recomputed. Order is kept, and the first failing entry throws.
    /// </summary>
    public static IReadOnlyList<GardadexMaterialDefinition> ValidateDefinitions(
        IReadOnlyList<GardadexMaterialDefinition> materials)
    {
        if (materials == null)
        {
            throw new ArgumentNullException(nameof(materials));
        }

        if (materials.Count == 0)
        {
            throw new GardadexMaterialValidationException(
                "Add at least one Gardadex material.");
        }

        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var terrainLayers = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        var validated = new List<GardadexMaterialDefinition>(materials.Count);

        foreach (var material in materials)
        {
            if (material == null)
            {
                throw new GardadexMaterialValidationException(
                    "A Gardadex material definition is missing.");
            }

            var displayName = NormalizeDisplayName(material.DisplayName);
            if (displayName.Length == 0)
            {
                throw new GardadexMaterialValidationException(
                    "Material names cannot be empty.");
            }

            // Names are compared after normalization, so "lined  gravel" and "LINED GRAVEL"
            // collide.
            if (!identities.Add(displayName))
            {
                throw new GardadexMaterialValidationException(
                    $"Material '{displayName}' appears more than once after normalization.");
            }

            // Only the 1 to 255 range is checked here; reserved colours are allowed when set
            // explicitly.
            if (material.DefaultColorIndex < 1
                || material.DefaultColorIndex > 255)
            {
                throw new GardadexMaterialValidationException(
                    $"Material '{displayName}' must use an AutoCAD indexed colour from 1 to 255.");
            }

            // A void material's stored LayerName is replaced by an empty string, so it never takes
            // part in the duplicate-layer check.
            var layerName = material.IsVoid
                ? string.Empty
                : material.LayerName?.Trim() ?? string.Empty;
            if (!material.IsVoid)
            {
                layerName = ValidateTerrainLayerName(
                    displayName,
                    layerName);
                if (!terrainLayers.Add(layerName))
                {
                    throw new GardadexMaterialValidationException(
                        $"Terrain material '{displayName}' uses duplicate output layer '{layerName}'.");
                }
            }

            var hasStandardColor = TryGetStandardColor(
                displayName,
                out var standardColor);
            // A standard name with an edited colour, e.g. GRAVEL set to 30 instead of 4, is
            // flagged as custom.
            validated.Add(new GardadexMaterialDefinition(
                displayName,
                displayName,
                layerName,
                material.DefaultColorIndex,
                material.IsVoid,
                !hasStandardColor || standardColor != material.DefaultColorIndex));
        }

        return validated;
    }

    /// <summary>
    /// Example: "Sand &amp; Silt" normalizes to "SAND &amp; SILT" and becomes "SAND-SILT", since
    /// the space, ampersand and space collapse into one hyphen.
    /// </summary>
    public static string DeriveLayerName(string materialName)
    {
        var displayName = NormalizeDisplayName(materialName);
        if (displayName.Length == 0)
        {
            throw new GardadexMaterialValidationException(
                "Material names cannot be empty.");
        }

        return NormalizeLayerSuffix(displayName);
    }

    /// <summary>
    /// Returns the trimmed name; callers store the return value, so surrounding whitespace never
    /// reaches the saved layer.
    /// </summary>
    internal static string ValidateTerrainLayerName(
        string displayName,
        string layerName)
    {
        if (string.IsNullOrWhiteSpace(layerName))
        {
            throw new GardadexMaterialValidationException(
                $"Terrain material '{displayName}' requires an output-layer name.");
        }

        var normalized = layerName.Trim();
        if (normalized.Length > 255)
        {
            throw new GardadexMaterialValidationException(
                $"Output layer '{normalized}' exceeds AutoCAD's 255-character limit.");
        }

        if (normalized.Any(character => char.IsControl(character)
            || InvalidLayerNameCharacters.Contains(character)))
        {
            throw new GardadexMaterialValidationException(
                $"Output layer '{normalized}' contains a character AutoCAD does not allow in layer names.");
        }

        return normalized;
    }

    /// <summary>
    /// Unlike terrain layer names, an affix may be null or empty and has no length limit of its
    /// own; the combined prefix, base and suffix are length-checked later by
    /// ValidateTerrainLayerName.
    /// </summary>
    internal static string ValidateLayerAffix(
        string label,
        string value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Any(character => char.IsControl(character)
            || InvalidLayerNameCharacters.Contains(character)))
        {
            throw new GardadexMaterialValidationException(
                $"{label} contains a character AutoCAD does not allow in layer names.");
        }

        return normalized;
    }

    /// <summary>
    /// Trims, collapses each whitespace run to one space and uppercases with the invariant culture,
    /// e.g. "  lined   gravel " becomes "LINED GRAVEL".
    /// </summary>
    private static string NormalizeDisplayName(string value)
    {
        var builder = new StringBuilder();
        var pendingSpace = false;
        foreach (var character in value.Trim())
        {
            if (char.IsWhiteSpace(character))
            {
                // A space is only written before the next non-space character, so whitespace at
                // the end leaves none.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
            }

            builder.Append(char.ToUpperInvariant(character));
            pendingSpace = false;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keeps letters, digits, underscore and dollar; each run of other characters becomes one
    /// hyphen, and leading or trailing hyphens are trimmed away.
    /// </summary>
    private static string NormalizeLayerSuffix(string displayName)
    {
        var builder = new StringBuilder(displayName.Length);
        var pendingHyphen = false;
        foreach (var character in displayName)
        {
            if (char.IsLetterOrDigit(character) || character == '_' || character == '$')
            {
                builder.Append(character);
                pendingHyphen = false;
            }
            else if (!pendingHyphen)
            {
                builder.Append('-');
                pendingHyphen = true;
            }
        }

        // A name made only of punctuation, such as "***", trims to nothing and is rejected.
        var suffix = builder.ToString().Trim('-');
        if (suffix.Length == 0)
        {
            throw new GardadexMaterialValidationException(
                $"A material name must contain a letter or number.");
        }

        return suffix;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so callers pass the normalized uppercase name;
    /// colorIndex is 0 on a miss.
    /// </summary>
    private static bool TryGetStandardColor(string identity, out short colorIndex)
    {
        switch (identity)
        {
            case "GRAVEL":
                colorIndex = 4;
                return true;
            case "LINED GRAVEL":
                colorIndex = 6;
                return true;
            case "COMMON FILL":
                colorIndex = 41;
                return true;
            case "WATER":
                colorIndex = 5;
                return true;
            case "VOID":
                colorIndex = 1;
                return true;
            default:
                colorIndex = 0;
                return false;
        }
    }

    private static short AllocateCustomColor(string identity, HashSet<short> usedColors)
    {
        // Deterministic FNV-1a keeps the same custom material on the same
        // colour across sessions.
        var hash = StableHash(identity);
        // Stepping by 37, which shares no factor with 240, visits all 240 slots from 10 to 249
        // before giving up. For example, if hash % 240 were 100, offset 0 tries 110, offset 1
        // tries 147 and offset 2 tries 184.
        for (var offset = 0; offset < 240; offset++)
        {
            var candidate = checked((short)(
                10 + (((long)hash + offset * 37) % 240)));
            if (!usedColors.Contains(candidate))
            {
                return candidate;
            }
        }

        // Reached only when every index from 10 to 249 is already in usedColors.
        throw new GardadexMaterialValidationException(
            "No deterministic indexed colour remains for another custom material.");
    }

    /// <summary>
    /// Each UTF-16 char is XORed in whole rather than byte by byte, and the multiply wraps inside
    /// the unchecked block as part of the hash.
    /// </summary>
    private static uint StableHash(string identity)
    {
        unchecked
        {
            const uint offsetBasis = 2166136261;
            const uint prime = 16777619;
            var hash = offsetBasis;
            foreach (var character in identity)
            {
                hash ^= character;
                hash *= prime;
            }

            return hash;
        }
    }
}
