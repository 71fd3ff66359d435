/*
 * Shows a modal list of runtime materials so the user can pick one, drawing each row with a colour
 * swatch. The list holds display names in the same order as the materials, so a selected index
 * maps straight back into the material list. OK is accepted only while a row is selected, and a
 * double-click presses OK.
 */
using System.Drawing;
using System.Windows.Forms;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

/// <summary>
/// Lists the materials with a swatch of their preview colour; the active material, or else the
/// first, starts selected.
/// </summary>
internal sealed class GardadexMaterialSelectionDialog : Form
{
    private readonly IReadOnlyList<GardadexRuntimeMaterial> _materials;
    private readonly ListBox _list = new() { IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 20 };

    public GardadexMaterialSelectionDialog(IReadOnlyList<GardadexRuntimeMaterial> materials, string? activeMaterialIdentity)
    {
        _materials = materials ?? throw new ArgumentNullException(nameof(materials));
        foreach (GardadexRuntimeMaterial material in materials) _list.Items.Add(material.Definition.DisplayName);
        // Identity matching ignores case. FindIndex gives -1 when nothing matches, and the
        // Math.Max below turns that into the first row.
        int active = materials.ToList().FindIndex(material => string.Equals(
            material.Definition.Identity, activeMaterialIdentity, StringComparison.OrdinalIgnoreCase));
        // An empty list leaves no selection, so SelectedMaterial stays null and OK cannot close
        // the dialog.
        if (materials.Count > 0) _list.SelectedIndex = Math.Max(0, active);
        _list.DrawItem += DrawMaterial;
        _list.DoubleClick += (_, _) => AcceptButton?.PerformClick();
        GardadexDialogLayout.Build(this, "Gardadex - Select material", _list, () => SelectedMaterial is not null);
    }

    public GardadexRuntimeMaterial? SelectedMaterial =>
        _list.SelectedIndex >= 0 ? _materials[_list.SelectedIndex] : null;

    private void DrawMaterial(object? sender, DrawItemEventArgs e)
    {
        // A negative index has no material to draw, so nothing is painted for it.
        if (e.Index < 0) return;
        e.DrawBackground();
        GardadexRuntimeMaterial material = _materials[e.Index];
        // The swatch is 28 pixels wide, inset 2 pixels from the row edges; with ItemHeight 20 it
        // is 16 pixels tall.
        var swatch = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, 28, e.Bounds.Height - 4);
        using (var brush = new SolidBrush(GardadexMaterialDialogColor.ToDrawingColor(material.PreviewColor)))
            e.Graphics.FillRectangle(brush, swatch);
        TextRenderer.DrawText(e.Graphics, material.Definition.DisplayName + " - " + material.PreviewColor.Description,
            e.Font, new Point(swatch.Right + 6, e.Bounds.Y + 3), e.ForeColor);
        e.DrawFocusRectangle();
    }
}
