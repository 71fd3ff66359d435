/*
 * Lists four material paint states, each pinned to an explicit integer value.
 */
namespace LanraLor.Gardadex.Core.Materials
{
    public enum GardadexMaterialPaintKind
    {
        Assigned = 0,
        Duplicate = 1,
        ReassignmentRequired = 2,
        Reassigned = 3
    }
}
