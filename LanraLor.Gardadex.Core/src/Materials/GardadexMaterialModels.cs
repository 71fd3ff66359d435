/*
 * Immutable records that carry material data between callers: a region with its material, what a
 * paint or an undo changed, and per-material region and triangle counts.
 */
namespace LanraLor.Gardadex.Core.Materials
{
    public sealed record GardadexMaterialAssignment(GardadexMaterialRegion Region, GardadexMaterialDefinition Material);

    public sealed record GardadexMaterialPaintResult(
        GardadexMaterialPaintKind Kind,
        GardadexMaterialRegion Region,
        GardadexMaterialDefinition Material,
        GardadexMaterialDefinition PreviousMaterial);

    /// <summary>
    /// As records, results compare by their field values.
    /// </summary>
    public sealed record GardadexMaterialUndoResult(
        bool HasAction,
        GardadexMaterialRegion Region,
        GardadexMaterialDefinition RemovedMaterial,
        GardadexMaterialDefinition RestoredMaterial);

    public sealed record GardadexMaterialSummary(
        GardadexMaterialDefinition Material,
        int RegionCount,
        int TriangleCount);
}
