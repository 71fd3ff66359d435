/*
 * Holds guardrail dimensions, with defaults given in metres (UnitsPerMetre 1). InDrawingUnits
 * rescales every length and each gap by the ratio of the target to the current units per metre,
 * validating both before and after. Schema and Side are not scaled. With unitsPerMetre 1000, the
 * defaults become Height 750, Spacing 2000 and Embedment 600.
 */
namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Closed guardrail settings; metric inputs are stored in drawing units after document resolution.</summary>
public sealed record GuardrailSettings
{
    /// <summary>Creates guardrail dimensions expressed in metres, rebased to the given drawing units.</summary>
    public static GuardrailSettings InUnits(double unitsPerMetre) => new GuardrailSettings().InDrawingUnits(unitsPerMetre);
    public GuardrailSettings() { }
    public int Schema { get; init; } = 1;
    public double UnitsPerMetre { get; init; } = 1.0;
    public double Height { get; init; } = 0.750;
    public double Spacing { get; init; } = 2.0;
    public double Offset { get; init; }
    public double Embedment { get; init; } = 0.600;
    public double PostWidth { get; init; } = 0.150;
    public double PostDepth { get; init; } = 0.100;
    public double BeamHeight { get; init; } = 0.310;
    public double BeamDepth { get; init; } = 0.080;
    public double Thickness { get; init; } = 0.004;
    public int Side { get; init; } = 1;
    /// <summary>
    /// Gap bounds use the same units as the lengths and are rescaled with them.
    /// </summary>
    public IReadOnlyList<FenceGap> Gaps { get; init; } = Array.Empty<FenceGap>();

    /// <summary>Rebases settings while preserving their true absolute geometry.</summary>
    public GuardrailSettings InDrawingUnits(double unitsPerMetre)
    {
        // Validating first guarantees UnitsPerMetre is positive before it is used as a divisor.
        Validate();
        // Rebasing from 1000 back to 1 gives a scale of 0.001.
        double scale = unitsPerMetre / UnitsPerMetre;
        var rebased = this with
        {
            UnitsPerMetre = unitsPerMetre,
            Height = Height * scale,
            Spacing = Spacing * scale,
            Offset = Offset * scale,
            Embedment = Embedment * scale,
            PostWidth = PostWidth * scale,
            PostDepth = PostDepth * scale,
            BeamHeight = BeamHeight * scale,
            BeamDepth = BeamDepth * scale,
            Thickness = Thickness * scale,
            Gaps = Gaps.Select(gap => new FenceGap(gap.Start * scale, gap.End * scale)).ToArray()
        };
        // A zero or negative target, or a scale that overflows a length, fails this second check.
        rebased.Validate();
        return rebased;
    }

    internal void Validate()
    {
        double[] values = [UnitsPerMetre, Height, Spacing, Offset, Embedment, PostWidth, PostDepth, BeamHeight, BeamDepth, Thickness];
        // The defaults pass every check: Thickness 0.004 is below BeamDepth/4 = 0.02 and
        // BeamHeight/10 = 0.031, and Spacing 2.0 exceeds PostWidth × 1.1 = 0.165. Offset may take
        // any finite value, including a negative one.
        if (Schema != 1 || values.Any(value => double.IsNaN(value) || double.IsInfinity(value)) ||
            UnitsPerMetre <= 0 ||
            Height <= BeamHeight || BeamHeight <= 0 ||
            BeamDepth <= 0 ||
            PostWidth <= 0 || PostDepth <= 0 ||
            Embedment < 0 ||
            Thickness <= 0 ||
            Thickness >= BeamDepth / 4.0 || Thickness >= BeamHeight / 10.0 ||
            Spacing <= PostWidth * 1.1 || Side is not (1 or -1) || Gaps is null || Gaps.Count > 100)
        {
            throw new ArgumentException("Invalid guardrail dimensions, side or schema.");
        }
        // Starting at -1 lets the first gap begin at 0. After that, each start must be strictly
        // greater than the previous end, so gaps that touch are rejected.
        double previous = -1;
        foreach (var gap in Gaps)
        {
            if (double.IsNaN(gap.Start) || double.IsNaN(gap.End) || double.IsInfinity(gap.Start) || double.IsInfinity(gap.End) ||
                gap.Start < 0 || gap.End <= gap.Start || gap.Start <= previous)
                throw new ArgumentException("Guardrail openings must be finite, ordered and non-overlapping.");
            previous = gap.End;
        }
    }
}
