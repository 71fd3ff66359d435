using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using LanraLor.Gardadex.Core.Materials;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>A preview colour: RGB when Method is ByColor, otherwise the colour index.</summary>
internal sealed record GardadexRuntimeColor(
    ColorMethod Method,
    byte Red,
    byte Green,
    byte Blue,
    short ColorIndex)
{
    public static GardadexRuntimeColor FromColorIndex(short colorIndex) =>
        new(ColorMethod.ByAci, 0, 0, 0, colorIndex);

    public string Description => GardadexMaterialDialogColor.Describe(this);
}

/// <summary>A resolved material with the colour it previews in and whether its layer exists.</summary>
internal sealed record GardadexRuntimeMaterial(
    GardadexMaterialDefinition Definition,
    GardadexRuntimeColor PreviewColor,
    bool LayerAlreadyExists);

internal static class GardadexMaterialLayerPlan
{
    /// <summary>
    /// An existing output layer previews in its own colour, which the writer keeps; a missing one,
    /// and VOID, which has no layer, preview in the material's default colour index.
    /// </summary>
    public static IReadOnlyList<GardadexRuntimeMaterial> Read(
        Database database,
        IReadOnlyList<GardadexMaterialDefinition> resolved)
    {
        using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var materials = new List<GardadexRuntimeMaterial>(resolved.Count);
        foreach (GardadexMaterialDefinition definition in resolved)
        {
            if (definition.IsVoid || !layers.Has(definition.LayerName))
            {
                materials.Add(new GardadexRuntimeMaterial(
                    definition,
                    GardadexRuntimeColor.FromColorIndex(definition.DefaultColorIndex),
                    false));
                continue;
            }

            var layer = (LayerTableRecord)transaction.GetObject(layers[definition.LayerName], OpenMode.ForRead);
            Color color = layer.Color;
            materials.Add(new GardadexRuntimeMaterial(
                definition,
                new GardadexRuntimeColor(color.ColorMethod, color.ColorValue.R, color.ColorValue.G, color.ColorValue.B, color.ColorIndex),
                true));
        }

        transaction.Commit();
        return materials;
    }
}
