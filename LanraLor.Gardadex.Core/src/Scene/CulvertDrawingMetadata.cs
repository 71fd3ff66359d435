/*
 * Converts culvert drawing metadata between an ordered string list and a record. Decode picks the
 * layout from the value count and marker. ToV2Values always writes the five-value layout.
 * ToLegacySolidV1Values writes the four-value layout only for records read from it whose settings
 * are still a legacy solid.
 */
using System.Globalization;
using System.Collections.Generic;
using System;

namespace LanraLor.Gardadex.Core.Scene;

public sealed record CulvertDrawingMetadata(string RunId, string SourceHandle, CulvertSettings Settings, int Version)
{
    public const int LegacyV1 = 1;
    public const int CurrentV2 = 2;
    private const string V2Marker = "v2";

    public static CulvertDrawingMetadata Decode(IReadOnlyList<string> values)
    {
        if (values == null) throw new ArgumentNullException(nameof(values));
        // Legacy layout is run ID, source handle, outside diameter, inside diameter, read at scale
        // 1.
        if (values.Count == 4)
            return new(Identifier(values[0], "run ID"), Identifier(values[1], "source handle"),
                CulvertSettings.FromLegacyOutsideAndInside(Number(values[2]), Number(values[3]), 1d), LegacyV1);
        // The marker comparison is ordinal, so "V2", or five values without the marker, falls
        // through to the exception.
        if (values.Count == 5 && string.Equals(values[2], V2Marker, StringComparison.Ordinal))
            return new(Identifier(values[0], "run ID"), Identifier(values[1], "source handle"),
                CulvertSettings.FromInsideAndWall(Number(values[3]), Number(values[4]), 1d), CurrentV2);
        throw new ArgumentException("Unsupported Culvert metadata schema.");
    }

    public string[] ToV2Values()
    {
        var (inside, wall) = Settings.ToV2Dimensions();
        return new[] { Identifier(RunId, "run ID"), Identifier(SourceHandle, "source handle"),
            V2Marker, Number(inside), Number(wall) };
    }

    public string[] ToLegacySolidV1Values()
    {
        // Refuses v1 output for records decoded as v2 or whose settings are no longer a legacy
        // solid.
        if (Version != LegacyV1 || !Settings.IsLegacySolid) throw new InvalidOperationException("Only a legacy solid culvert can remain in v1 metadata.");
        return new[] { Identifier(RunId, "run ID"), Identifier(SourceHandle, "source handle"),
            Number(Settings.OutsideDiameter), Number(Settings.InsideDiameter) };
    }

    private static string Identifier(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"Culvert {name} is required.");
        return value;
    }

    private static double Number(string value)
    {
        // Invariant culture with Float style parses "0.75" and "1e-3" but rejects "0,75" on any
        // machine locale.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException("Culvert metadata contains an invalid number.");
        return parsed;
    }

    /// <summary>
    /// The "R" format lets Decode read back the same double that was written.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

}
