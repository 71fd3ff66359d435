/*
 * Lists the TIN surfaces of a Civil 3D drawing as id and name pairs, sorted by name, and reads a
 * single id back into the same pair. Both reads open objects in an open-close transaction,
 * skipping or rejecting anything that is not a TinSurface.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LanraLor.Gardadex.Core.Topology;
using Autodesk.Civil.ApplicationServices;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

internal sealed record GardadexSurfaceChoice(ObjectId ObjectId, string Name);

internal static class GardadexSurfaceCatalog
{
    public static IReadOnlyList<GardadexSurfaceChoice> Read(Database database)
    {
        // Surface ids of other kinds are skipped below, so the result may be shorter than this
        // collection.
        ObjectIdCollection surfaceIds = CivilDocument.GetCivilDocument(database).GetSurfaceIds();
        var choices = new List<GardadexSurfaceChoice>(surfaceIds.Count);
        using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId surfaceId in surfaceIds)
        {
            if (transaction.GetObject(surfaceId, OpenMode.ForRead) is
                Autodesk.Civil.DatabaseServices.TinSurface surface)
            {
                choices.Add(new GardadexSurfaceChoice(surfaceId, surface.Name));
            }
        }

        transaction.Commit();
        choices.Sort(Compare);
        return choices;
    }

    public static GardadexSurfaceChoice ReadChoice(Database database, ObjectId surfaceId)
    {
        using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        // Throws a validation error for any id that is not a TIN surface, for example a user pick
        // of another kind of object.
        if (transaction.GetObject(surfaceId, OpenMode.ForRead)
            is not Autodesk.Civil.DatabaseServices.TinSurface surface)
        {
            throw new GardadexTopologyValidationException(
                "The selected object is not a Civil 3D TIN surface.");
        }

        var choice = new GardadexSurfaceChoice(surfaceId, surface.Name);
        transaction.Commit();
        return choice;
    }

    private static int Compare(GardadexSurfaceChoice first, GardadexSurfaceChoice second)
    {
        // Names compare case-insensitively by ordinal. Ties such as "EG" and "eg" fall back to
        // handle values, so the sort order is stable.
        int comparison = StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name);
        return comparison == 0
            ? first.ObjectId.Handle.Value.CompareTo(second.ObjectId.Handle.Value)
            : comparison;
    }
}
