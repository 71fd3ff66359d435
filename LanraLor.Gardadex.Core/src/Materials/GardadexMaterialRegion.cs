using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Materials;

/// <summary>
/// One set of triangles connected through edges that are not on the visible perimeter.
/// For visual material workflows this can represent either a waste material region or
/// a kept material region. Perimeter edges terminate a region; they do not join adjacent
/// regions together.
/// </summary>
/// <param name="RegionNumber">
/// One-based number of this region as listed in Material Summary.
/// </param>
/// <param name="TriangleIds">
/// Triangle IDs belonging to this region.
/// </param>
/// <param name="VisiblePerimeterEdgeIds">
/// Visible perimeter edge IDs encountered while traversing this region.
/// These edges are lines to draw or consider, not edges to cross.
/// </param>
public sealed record GardadexMaterialRegion(
    int RegionNumber,
    IReadOnlyList<int> TriangleIds,
    IReadOnlyCollection<int> VisiblePerimeterEdgeIds)
{
    /// <summary>
    /// True if this region connects to at least one visible perimeter edge.
    /// </summary>
    public bool TerminatesAtVisiblePerimeter => VisiblePerimeterEdgeIds.Count > 0;
}
