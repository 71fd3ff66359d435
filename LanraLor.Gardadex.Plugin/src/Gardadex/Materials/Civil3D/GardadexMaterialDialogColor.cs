/*
 * Turns runtime colors into System.Drawing colors and text labels for the materials dialog. True
 * colors are used as RGB directly, while other methods go through the AutoCAD Color Index.
 */
using System.Drawing;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

internal static class GardadexMaterialDialogColor
{
    public static Color ToDrawingColor(GardadexRuntimeColor color)
    {
        if (color.Method == Autodesk.AutoCAD.Colors.ColorMethod.ByColor)
            return Color.FromArgb(color.Red, color.Green, color.Blue);

        return ToDrawingColor(color.ColorIndex);
    }

    public static Color ToDrawingColor(short colorIndex)
    {
        // Indices outside 1 to 255 have no palette entry here, so they are shown as black.
        if (colorIndex is < 1 or > 255)
            return Color.Black;

        using var acadColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
            Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
            colorIndex);
        return acadColor.ColorValue;
    }

    public static string Describe(GardadexRuntimeColor color)
    {
        return color.Method == Autodesk.AutoCAD.Colors.ColorMethod.ByColor
            ? $"RGB {color.Red},{color.Green},{color.Blue}"
            : Describe(color.ColorIndex);
    }

    public static string Describe(short colorIndex)
    {
        // Only indices 1 to 7 get a name: 3 gives "Green / ACI 3", while 42 gives "ACI 42".
        var name = colorIndex switch
        {
            1 => "Red",
            2 => "Yellow",
            3 => "Green",
            4 => "Cyan",
            5 => "Blue",
            6 => "Magenta",
            7 => "White",
            _ => null,
        };
        return name is null ? $"ACI {colorIndex}" : $"{name} / ACI {colorIndex}";
    }
}
