/*
 * Checks the material catalogue in four areas. First, the five standard materials with their
 * layers and colour indices. Second, parsing of comma-separated lists, with name normalisation and
 * a colour picked from a free range. Third, layer prefix and suffix resolution. Fourth, the
 * configuration codec: a round trip through it, and fallback to the standard list whenever saved
 * XML cannot be used.
 */
using System.Linq;
using System.Text;
using LanraLor.Gardadex.Core.Materials;
using Xunit;

namespace LanraLor.Tests.Gardadex.Core.PaintMap;

public class MaterialCatalogTests
{
    [Fact]
    public void StandardMaterialsCarryTheirLayersAndColours()
    {
        var materials = GardadexMaterialCatalog.CreateStandardDefaults();

        // Each entry is written as identity, layer and colour index, and the order is fixed. VOID
        // has an empty layer name and colour 1, and it is the only entry with IsVoid set.
        Assert.Equal(
            new[] { "GRAVEL|GRAVEL|4", "LINED GRAVEL|LINED-GRAVEL|6", "COMMON FILL|COMMON-FILL|41", "WATER|WATER|5", "VOID||1" },
            materials.Select(item => $"{item.Identity}|{item.LayerName}|{item.DefaultColorIndex}"));
        Assert.Equal(new[] { false, false, false, false, true }, materials.Select(item => item.IsVoid));
    }

    [Fact]
    public void CustomMaterialsAreNormalizedAndTakeAFreeColour()
    {
        // Leading and trailing spaces are dropped, the inner double space becomes one, and the
        // name is upper-cased. For the layer name, spaces and parentheses become hyphens, with
        // none left at the end. GRAVEL matches a standard name and is accepted next to the custom
        // one.
        var materials = GardadexMaterialCatalog.Parse(" wet  sand(fine) , GRAVEL");
        var sand = materials[0];

        Assert.Equal(("WET SAND(FINE)", "WET-SAND-FINE", true), (sand.Identity, sand.LayerName, sand.UsesCustomColor));
        // A custom colour falls in 10..249 and marks the material as using a custom colour.
        Assert.InRange(sand.DefaultColorIndex, 10, 249);
        // Listing the chosen colour as taken makes CreateDefault pick a different one for the same
        // name written in lower case.
        Assert.NotEqual(sand.DefaultColorIndex, GardadexMaterialCatalog.CreateDefault("wet sand(fine)", new[] { sand.DefaultColorIndex }).DefaultColorIndex);
        // This name hashes within 37 of uint.MaxValue, so its second probe must not overflow.
        Assert.Equal(61, GardadexMaterialCatalog.CreateDefault("pjerlaa", new short[] { 24 }).DefaultColorIndex);
    }

    /// <summary>
    /// The refused inputs are: a blank list, a trailing empty entry, the same name twice differing
    /// only in case, and a name made only of punctuation.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("GRAVEL,")]
    [InlineData("gravel, GRAVEL")]
    [InlineData("(*)")]
    public void InvalidMaterialListsAreRejected(string input)
    {
        Assert.Throws<GardadexMaterialValidationException>(() => GardadexMaterialCatalog.Parse(input));
    }

    [Fact]
    public void ConfigurationWrapsTerrainLayersAndSurvivesTheCodec()
    {
        // The leading space of " C-" is trimmed. Each terrain layer becomes prefix + base layer +
        // suffix, while VOID keeps its empty layer with no affixes.
        var configuration = GardadexMaterialConfiguration.CreateDefaults() with { LayerPrefix = " C-", LayerSuffix = "-X" };

        Assert.Equal(new[] { "C-GRAVEL-X", "C-LINED-GRAVEL-X", "C-COMMON-FILL-X", "C-WATER-X", "" }, configuration.ResolveMaterials().Select(item => item.LayerName));
        // Encode followed by TryDecode succeeds and gives an empty reason.
        Assert.True(GardadexMaterialConfigurationCodec.TryDecode(GardadexMaterialConfigurationCodec.Encode(configuration), out var decoded, out var reason));
        Assert.Equal(("C-", "-X", ""), (decoded.LayerPrefix, decoded.LayerSuffix, reason));
        // The decoded materials are compared with Validate().Materials, not with the configuration
        // as built.
        Assert.Equal(configuration.Validate().Materials, decoded.Materials);
    }

    [Fact]
    public void AffixesThatBreakLayerNamesAreRejected()
    {
        var configuration = GardadexMaterialConfiguration.CreateDefaults();

        // A '|' in the prefix is refused. A suffix of 250 X's makes the GRAVEL layer 256
        // characters long and the WATER layer 255, and that configuration is refused too.
        Assert.Throws<GardadexMaterialValidationException>(() => (configuration with { LayerPrefix = "a|b" }).ResolveMaterials());
        Assert.Throws<GardadexMaterialValidationException>(() => (configuration with { LayerSuffix = new string('X', 250) }).ResolveMaterials());
    }

    /// <summary>
    /// Each case fails and gives a reason containing the fragment. The cases are: empty input, a
    /// wrong root element, schema version 2, type "void", aci -1, a missing layerSuffix attribute,
    /// aci 256 (outside 1 to 255), and XML cut off mid-tag.
    /// </summary>
    [Theory]
    [InlineData("", "is empty")]
    [InlineData("<Other schemaVersion=\"1\" />", "unexpected root")]
    [InlineData("<GardadexMaterialConfiguration schemaVersion=\"2\" layerPrefix=\"\" layerSuffix=\"\"><Material name=\"A\" baseLayer=\"A\" aci=\"20\" type=\"Terrain\" /></GardadexMaterialConfiguration>", "schema 2")]
    [InlineData("<GardadexMaterialConfiguration schemaVersion=\"1\" layerPrefix=\"\" layerSuffix=\"\"><Material name=\"A\" baseLayer=\"A\" aci=\"20\" type=\"void\" /></GardadexMaterialConfiguration>", "unsupported type")]
    [InlineData("<GardadexMaterialConfiguration schemaVersion=\"1\" layerPrefix=\"\" layerSuffix=\"\"><Material name=\"A\" baseLayer=\"A\" aci=\"-1\" type=\"Terrain\" /></GardadexMaterialConfiguration>", "invalid 'aci'")]
    [InlineData("<GardadexMaterialConfiguration schemaVersion=\"1\" layerPrefix=\"\"><Material name=\"A\" baseLayer=\"A\" aci=\"20\" type=\"Terrain\" /></GardadexMaterialConfiguration>", "missing 'layerSuffix'")]
    [InlineData("<GardadexMaterialConfiguration schemaVersion=\"1\" layerPrefix=\"\" layerSuffix=\"\"><Material name=\"A\" baseLayer=\"A\" aci=\"256\" type=\"Terrain\" /></GardadexMaterialConfiguration>", "from 1 to 255")]
    [InlineData("<GardadexMaterialConfiguration", "could not be used")]
    public void UnusableSavedConfigurationsFallBackToTheDefaults(string xml, string reasonPart)
    {
        // TryDecode reads bytes, so each string is encoded as UTF-8 first.
        Assert.False(GardadexMaterialConfigurationCodec.TryDecode(Encoding.UTF8.GetBytes(xml), out var configuration, out var reason));
        Assert.Contains(reasonPart, reason);
        // Even when decoding fails, the configuration that comes out holds the standard material
        // list.
        Assert.Equal(GardadexMaterialCatalog.StandardMaterialList, string.Join(", ", configuration.Materials.Select(item => item.Identity)));
    }
}
