/*
 * Converts a bollard part and its settings to and from an array of invariant-culture strings kept
 * with each generated solid. WriteValues emits eight values: run id, role, height, diameter,
 * embedment and the three coordinates of the part centre. TryRead accepts arrays of eight, ten or
 * twelve values, rebuilds and validates the settings, and always takes the last three values as
 * the stored point.
 */
using System.Globalization;
using LanraLor.Gardadex.Core.Scene;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class BollardDrawingMetadata
{
    internal const int CurrentValueCount = 8;
    internal static string[] WriteValues(string runId, BollardPart part, BollardSettings settings) => [runId, part.Role, Number(settings.Height), Number(settings.Diameter), Number(settings.Embedment), Number(part.Centre.X), Number(part.Centre.Y), Number(part.Centre.Z)];
    internal static bool TryRead(string[]? values, out BollardStoredPart? stored)
    {
        stored = null;
        // Any other length, a blank run id or an unknown role fails before parsing, leaving stored
        // null.
        if (values == null || values.Length is not (CurrentValueCount or 10 or 12) || string.IsNullOrWhiteSpace(values[0]) || values[1] is not ("BOLLARD" or "FOUNDATION")) return false;
        try
        {
            // The fourth setting is fixed at 1 whatever was written; Validate throws
            // ArgumentException on bad values, which the catch below turns into false.
            var settings = new BollardSettings(Number(values[2]), Number(values[3]), Number(values[4]), 1); settings.Validate();
            // The point is always the last three values: indexes 5–7 for eight values, 7–9 for
            // ten, 9–11 for twelve.
            var index = values.Length == CurrentValueCount ? 5 : values.Length == 10 ? 7 : 9;
            // Parsing accepts the culture's NaN and infinity symbols, so non-finite coordinates
            // are rejected here explicitly.
            var grade = new ScenePoint(Number(values[index]), Number(values[index + 1]), Number(values[index + 2])); if (!Finite(grade.X) || !Finite(grade.Y) || !Finite(grade.Z)) return false;
            stored = new BollardStoredPart(values[0], values[1], settings, grade); return true;
        }
        catch (ArgumentException) { return false; }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// "R" gives a round-trip string, so reading it back with the invariant culture returns the
    /// same double.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static double Number(string value) => double.Parse(value, CultureInfo.InvariantCulture);
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

internal sealed record BollardStoredPart(string RunId, string Role, BollardSettings Settings, ScenePoint Grade);
