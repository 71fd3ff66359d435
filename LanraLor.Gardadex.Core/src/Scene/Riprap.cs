using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Dimensionless riprap generation settings. Transfer to a drawing changes only the scale.</summary>
public sealed record RiprapSettings
{
    /// <summary>Persisted schema version.</summary>
    public int Schema { get; init; } = 1;
    /// <summary>Drawing units in one metre.</summary>
    public double UnitsPerMetre { get; init; } = 1;
    /// <summary>Explicit random seed, persisted with the settings.</summary>
    public int Seed { get; init; } = Environment.TickCount;
    /// <summary>Smallest horizontal equivalent diameter, metres.</summary>
    public double MinimumDiameter { get; init; } = 0.1;
    /// <summary>Steering upper bound. The log-normal distribution can occasionally exceed it.</summary>
    public double MaximumDiameter { get; init; } = 0.25;
    /// <summary>Target horizontal area coverage.</summary>
    public double Coverage { get; init; } = 0.6;
    /// <summary>Fraction of height below the local terrain sample.</summary>
    public double EmbedmentFraction { get; init; } = 0.15;
    /// <summary>Requested detailed rock meshes.</summary>
    public bool Detailed { get; init; } = true;
    /// <summary>Population mode being requested.</summary>
    public RiprapPopulationMode PopulationMode { get; init; } = RiprapPopulationMode.FillMat;
    /// <summary>Requested rock count. Blue-noise interprets this as a maximum and may generate fewer.</summary>
    public int RequestedCount { get; init; }

    /// <summary>Validates ranges and persisted discriminators.</summary>
    internal void Validate()
    {
        // NaN would fail every range comparison without raising an error, so non-finite values are
        // rejected explicitly.
        var finite = new[] { UnitsPerMetre, MinimumDiameter, MaximumDiameter, Coverage, EmbedmentFraction };
        // MaximumDiameter may be at most four times MinimumDiameter, so 0.1 allows up to 0.4. The
        // minimum diameter must be more than 1e-5 times UnitsPerMetre, which makes the lower limit
        // scale with the drawing units.
        if (Schema != 1 || finite.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || UnitsPerMetre <= 0 ||
            MinimumDiameter <= 1e-5 * UnitsPerMetre || MaximumDiameter < MinimumDiameter || MaximumDiameter > 4 * MinimumDiameter ||
            Coverage < 0.05 || Coverage > 0.85 || EmbedmentFraction < 0 || EmbedmentFraction > 0.45 ||
            !Enum.IsDefined(typeof(RiprapPopulationMode), PopulationMode) || RequestedCount < 0 || RequestedCount > 5000)
        {
            // A single message covers every failed rule, so the exception does not say which field
            // was out of range.
            throw new ArgumentException("Invalid riprap size, density, embedment or count.");
        }
    }

    /// <summary>Validates public dialog defaults without generating templates or populations.</summary>
    public void ValidateForEditing()
    {
        var finite = new[] { UnitsPerMetre, MinimumDiameter, MaximumDiameter, Coverage, EmbedmentFraction };
        // Unlike Validate, this check does not enforce the ordering or ratio between the two
        // diameters, so values mid-edit such as a maximum below the minimum still pass. It only
        // requires each diameter to be above the unit-scaled floor.
        if (Schema != 1 || finite.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || UnitsPerMetre <= 0 ||
            MinimumDiameter <= 1e-5 * UnitsPerMetre || MaximumDiameter <= 1e-5 * UnitsPerMetre ||
            Coverage < 0.05 || Coverage > 0.85 || EmbedmentFraction < 0 || EmbedmentFraction > 0.45 ||
            !Enum.IsDefined(typeof(RiprapPopulationMode), PopulationMode) || RequestedCount < 0 || RequestedCount > 5000)
        {
            throw new ArgumentException("Invalid riprap size, density, embedment or count.");
        }
    }

    /// <summary>Creates dimensionless defaults for a drawing unit size.</summary>
    public static RiprapSettings InUnits(double unitsPerMetre) => new RiprapSettings().InDrawingUnits(unitsPerMetre);

    /// <summary>Returns a validated copy retaining dimensionless parameters and scaling metric fields to drawing units.</summary>
    public RiprapSettings InDrawingUnits(double unitsPerMetre)
    {
        // The source must pass validation before its UnitsPerMetre is used as a divisor, since it
        // could otherwise be zero, NaN or infinite.
        Validate();
        // Minimum and maximum diameters are stored in drawing units, so both are multiplied by the
        // new-to-old unit ratio, for example 0.1 at 1 unit per metre becomes 100 at 1000. Coverage
        // and embedment stay unchanged because they are fractions.
        var copy = this with { UnitsPerMetre = unitsPerMetre, MinimumDiameter = MinimumDiameter * (unitsPerMetre / UnitsPerMetre), MaximumDiameter = MaximumDiameter * (unitsPerMetre / UnitsPerMetre) };
        // The copy is checked again because a non-positive or non-finite target scale can only be
        // caught after the values have been rescaled.
        copy.Validate();
        return copy;
    }
}

/// <summary>One unique variant placed in Cartesian drawing coordinates.</summary>
/// <param name="Variant">Index of the template mesh in <see cref="RiprapPlan.Templates" />.</param>
/// <param name="Centre">Mesh origin; embedment places this below local terrain.</param>
/// <param name="Diameter">Actual horizontal diameter stretched to this visible rock.</param>
/// <param name="Yaw">Random plan yaw, preserving the template's outward normals.</param>
public sealed record RockPlacement(int Variant, ScenePoint Centre, double Diameter, double Yaw);

/// <summary>Completed deterministic riprap design for a polyline.</summary>
/// <param name="Placements">Visible rock placements in deterministic sequence.</param>
/// <param name="Templates">Generated meshes, reused by placement variant.</param>
/// <param name="AttemptedCells">Grid cells whose disks were within the requested polyline mask.</param>
/// <param name="TerrainRejected">Cells rejected because a log-normally extreme rock crossed local terrain.</param>
/// <param name="DiskCoverage">Actual union area divided by masked area, with overlaps counted once.</param>
/// <param name="RequestedCount">Requested maximum, where zero means coverage-bound.</param>
public sealed record RiprapPlan(
    IReadOnlyList<RockPlacement> Placements,
    IReadOnlyList<SceneMesh> Templates,
    int AttemptedCells,
    int TerrainRejected,
    double DiskCoverage,
    int RequestedCount)
{
    /// <summary>Number of visible triangles after instantiating all placements.</summary>
    public int TriangleCount => Placements.Sum(p => Templates[p.Variant].Faces.Count);
}
