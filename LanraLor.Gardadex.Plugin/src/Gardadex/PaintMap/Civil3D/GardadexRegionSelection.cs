using Autodesk.AutoCAD.DatabaseServices;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;

internal static class GardadexRegionSelection
{
    /// <summary>
    /// True when any selected object is a 3D face: exported faces are output, never region
    /// boundaries, so such a selection is asked for again.
    /// </summary>
    public static bool ContainsFaces(Database database, IReadOnlyList<ObjectId> selectedObjectIds)
    {
        using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        bool containsFaces = selectedObjectIds.Any(id => transaction.GetObject(id, OpenMode.ForRead) is Face);
        transaction.Commit();
        return containsFaces;
    }
}
