/*
 * Holds fence dimensions, style and opening distances in drawing units, and converts them between
 * unit scales. InUnits builds defaults from metric sizes. InDrawingUnits rescales every length and
 * gap by the ratio of the two scales. Validate checks both sides of that conversion and throws
 * ArgumentException on an unsupported schema or enum value, a non-finite length or an inconsistent
 * proportion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

public sealed record FenceSettings
{
    public int Schema { get; init; } = 1;
    public double UnitsPerMetre { get; init; } = 1;
    public double Height { get; init; } = 1.8;
    public double Spacing { get; init; } = 3;
    public double Offset { get; init; }
    public double Clearance { get; init; }
    public double Embedment { get; init; } = 0.15;
    public double PostDiameter { get; init; } = 0.06;
    public double RailDiameter { get; init; } = 0.042;
    public bool Detailed { get; init; } = true;
    public bool BottomRail { get; init; }
    public FenceStyle Style { get; init; }
    public FenceSecuritySide SecuritySide { get; init; }
    public FencePathMode PathMode { get; init; } = FencePathMode.StraightBetweenPosts;
    public IReadOnlyList<FenceGap> Gaps { get; init; } = Array.Empty<FenceGap>();

    /// <summary>
    /// Multiplies the metric defaults by the scale, so 1000 units per metre gives Height 1800 and
    /// Spacing 3000; Offset, Clearance and Gaps keep their zero or empty defaults.
    /// </summary>
    public static FenceSettings InUnits(double unitsPerMetre)
    {
        return new FenceSettings { UnitsPerMetre = unitsPerMetre, Height = 1.8 * unitsPerMetre, Spacing = 3.0 * unitsPerMetre, Embedment = 0.15 * unitsPerMetre, PostDiameter = 0.06 * unitsPerMetre, RailDiameter = 0.042 * unitsPerMetre };
    }

    public FenceSettings InDrawingUnits(double unitsPerMetre)
    {
        // Checked first because the factor divides by UnitsPerMetre, which must be positive and
        // finite.
        Validate();
        double factor = unitsPerMetre / UnitsPerMetre;
        var settings = this with
        {
            UnitsPerMetre = unitsPerMetre,
            Height = Height * factor,
            Spacing = Spacing * factor,
            Offset = Offset * factor,
            Clearance = Clearance * factor,
            Embedment = Embedment * factor,
            PostDiameter = PostDiameter * factor,
            RailDiameter = RailDiameter * factor,
            Gaps = Gaps.Select(gap => new FenceGap(gap.Start * factor, gap.End * factor)).ToArray()
        };
        // The target scale itself may be zero, negative or non-finite, so the scaled copy is
        // checked again.
        settings.Validate();
        return settings;
    }

    internal void Validate()
    {
        var scalars = new[] { UnitsPerMetre, Height, Spacing, Offset, Clearance, Embedment, PostDiameter, RailDiameter };
        // Spacing must exceed 1.1 post diameters, so the defaults 3 and 0.06 pass, while a spacing
        // of 0.066 fails.
        if (Schema != 1 || !Enum.IsDefined(typeof(FenceStyle), Style) || !Enum.IsDefined(typeof(FenceSecuritySide), SecuritySide) || (PathMode is not FencePathMode.FollowGrade and not FencePathMode.StraightBetweenPosts) || scalars.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || UnitsPerMetre <= 0 || Height <= 0 || PostDiameter <= 0 || RailDiameter <= 0 || Spacing <= 1.1 * PostDiameter || Clearance < 0 || Clearance >= Height || Embedment < 0 || RailDiameter > PostDiameter || PostDiameter >= Height || Gaps is null || Gaps.Count > 100)
            throw new ArgumentException("Invalid fence settings or unsupported schema.");
        // Starting at -1 lets the first opening begin at 0; each later opening must start strictly
        // after the previous end, so touching openings fail.
        double previousEnd = -1;
        foreach (var gap in Gaps)
        {
            if (double.IsNaN(gap.Start) || double.IsNaN(gap.End) || double.IsInfinity(gap.Start) || double.IsInfinity(gap.End) || gap.Start < 0 || gap.End <= gap.Start || gap.Start <= previousEnd)
                throw new ArgumentException("Openings must have finite, ordered, non-overlapping distances.");
            previousEnd = gap.End;
        }
    }
}
