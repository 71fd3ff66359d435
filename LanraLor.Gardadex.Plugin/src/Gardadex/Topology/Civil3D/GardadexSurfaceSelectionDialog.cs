/*
 * Fills a list box in the same order as the surfaces list, so a list index maps straight back to a
 * choice. A double-click presses the accept button, and the layout gets a check that a surface is
 * selected.
 */
using System.Windows.Forms;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>Lists the drawing's TIN surfaces by name; the first one starts selected.</summary>
internal sealed class GardadexSurfaceSelectionDialog : Form
{
    private readonly IReadOnlyList<GardadexSurfaceChoice> _surfaces;
    private readonly ListBox _list = new() { IntegralHeight = false };

    public GardadexSurfaceSelectionDialog(IReadOnlyList<GardadexSurfaceChoice> surfaces)
    {
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
        foreach (GardadexSurfaceChoice surface in surfaces) _list.Items.Add(surface.Name);
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        _list.DoubleClick += (_, _) => AcceptButton?.PerformClick();
        GardadexDialogLayout.Build(this, "Gardadex - Select FG/RG surface", _list, () => SelectedSurface is not null);
    }

    /// <summary>
    /// Null when nothing is selected, as with an empty list where the index stays -1.
    /// </summary>
    public GardadexSurfaceChoice? SelectedSurface =>
        _list.SelectedIndex >= 0 ? _surfaces[_list.SelectedIndex] : null;
}
