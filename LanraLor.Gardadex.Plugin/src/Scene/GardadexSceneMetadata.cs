/*
 * Stores and reads string values as extended data under a registered application name, with
 * helpers that turn doubles and handles into invariant text.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Globalization;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class GardadexSceneMetadata
{
    internal static void EnsureApplication(Database database, Transaction transaction, string application)
    {
        var table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (table.Has(application)) return;
        table.UpgradeOpen();
        using var record = new RegAppTableRecord { Name = application };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    internal static void Write(Entity entity, string application, params string[] values)
    {
        // Group code 1001 names the application, and each value follows in order as a 1000 string;
        // the name must already be registered through EnsureApplication.
        using var data = new ResultBuffer([new TypedValue(1001, application), .. values.Select(value => new TypedValue(1000, value))]);
        entity.XData = data;
    }

    internal static string[]? Read(Entity entity, string application)
    {
        using var data = entity.GetXDataForApplication(application);
        // Returns null when the entity has no data for this application; otherwise it returns only
        // the 1000 strings in stored order, with null values as empty text.
        return data?.AsArray().Where(value => value.TypeCode == 1000)
            .Select(value => Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? string.Empty).ToArray();
    }

    /// <summary>
    /// The round-trip format means that parsing with the overload below gives back the same double.
    /// </summary>
    internal static string Number(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);

    internal static double Number(string value) =>
        double.Parse(value, CultureInfo.InvariantCulture);

    internal static string Handle(ObjectId id) => id.Handle.ToString();
}
