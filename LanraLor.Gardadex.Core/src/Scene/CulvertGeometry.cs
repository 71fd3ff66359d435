/*
 * Turns a centreline point list into an axis with unit tangents at both ends. It reports which end
 * a picked point is nearest and which way each end faces outward. Run recipes reuse the same point
 * checks, and the riprap envelope is sized against the culvert diameter.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace LanraLor.Gardadex.Core.Scene;

public sealed record CulvertAxis(
    IReadOnlyList<ScenePoint> Points,
    ScenePoint StartTangent,
    ScenePoint EndTangent)
{
    public ScenePoint Start => Points[0];
    public ScenePoint End => Points[Points.Count - 1];
    /// <summary>
    /// Sums the consecutive segment lengths instead of taking the straight start-to-end distance.
    /// </summary>
    public double Length => Points.Zip(Points.Skip(1), (a, b) => (b - a).Length).Sum();
}

public static class CulvertGeometry
{
    public static CulvertAxis Describe(IReadOnlyList<ScenePoint> source)
    {
        // Accepts 2 to 20000 vertices, and copying to an array detaches the axis from later
        // changes to the caller's list.
        if (source == null || source.Count < 2 || source.Count > 20000)
            throw new ArgumentException("Select an open 3D polyline with at least two vertices.");
        var points = source.ToArray();
        for (var i = 0; i < points.Length; i++)
        {
            if (!Finite(points[i])) throw new ArgumentException("Culvert centreline coordinates must be finite.");
            // Neighbouring vertices 1e-10 or closer are rejected so that every segment has a
            // direction, including the first and last segments that give the tangents.
            if (i > 0 && (points[i] - points[i - 1]).Length <= 1e-10)
                throw new ArgumentException("Culvert centreline has a zero-length consecutive segment.");
        }
        return new(points, Unit(points[1] - points[0]), Unit(points[points.Length - 1] - points[points.Length - 2]));
    }

    /// <summary>
    /// Ties go to the start, and NearestEndIndex uses the same comparison, so its 0 or 1 matches
    /// the point returned here.
    /// </summary>
    public static ScenePoint NearestEnd(CulvertAxis axis, ScenePoint picked) =>
        (picked - axis.Start).Length <= (picked - axis.End).Length ? axis.Start : axis.End;


    public static int NearestEndIndex(CulvertAxis axis, ScenePoint picked) =>
        (picked - axis.Start).Length <= (picked - axis.End).Length ? 0 : 1;

    public static CulvertAxis FallbackAxis(ScenePoint invert, ScenePoint directionPoint)
    {
        var toward = Unit(directionPoint - invert);
        // The axis runs one unit from the invert away from directionPoint, so end 0 faces toward
        // directionPoint. Equal points fail in Unit.
        return Describe(new[] { invert, invert - toward });
    }

    /// <summary>
    /// Both results point out of the culvert. For an axis from (0,0,0) to (10,0,0), end 0 gives
    /// (-1,0,0) and end 1 gives (1,0,0).
    /// </summary>
    public static ScenePoint EndDirection(CulvertAxis axis, int end) => end switch
    {
        0 => axis.StartTangent * -1d,
        1 => axis.EndTangent,
        _ => throw new ArgumentOutOfRangeException(nameof(end))
    };

    private static ScenePoint Unit(ScenePoint vector)
    {
        var length = vector.Length;
        if (!Finite(length) || length <= 1e-10) throw new ArgumentException("Culvert centreline direction is invalid.");
        return vector * (1d / length);
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool Finite(ScenePoint point) => Finite(point.X) && Finite(point.Y) && Finite(point.Z);
}

public sealed record CulvertRunRecipe(string RunId, CulvertSettings Settings, CulvertAxis Axis, int Schema = 1)
{
    public void Validate()
    {
        // Only schema 1 is accepted. Describe is called only for its checks, which throw on bad
        // stored axis points.
        if (string.IsNullOrWhiteSpace(RunId) || RunId.Length > 128 || Schema != 1)
            throw new ArgumentException("Invalid culvert run metadata.");
        Settings.Validate();
        CulvertGeometry.Describe(Axis.Points);
    }
}

public sealed record CulvertRiprapSettings(double ApronLength, double TreatmentWidth, RiprapSettings Rocks)
{
    public void Validate(double diameter)
    {
        // The apron must be at least half a diameter long and the treatment at least 1.5 diameters
        // wide. The Finite checks catch NaN, which every comparison would otherwise let through.
        if (!Finite(diameter) || diameter <= 0d || !Finite(ApronLength) || !Finite(TreatmentWidth) ||
            ApronLength < diameter * 0.5 || TreatmentWidth < diameter * 1.5)
            throw new ArgumentException("Culvert riprap envelope is too small or invalid.");
        Rocks.Validate();
    }

    /// <summary>
    /// For diameter 1.2 the defaults are apron 3.6 (minimum 0.6) and width 4.8 (minimum 1.8).
    /// Coverage and EmbedmentFraction replace the unit-scaled riprap values.
    /// </summary>
    public static CulvertRiprapSettings Defaults(double diameter, double unitsPerMetre = 1d) =>
        new(diameter * 3d, diameter * 4d, RiprapSettings.InUnits(unitsPerMetre) with
        {
            Coverage = .58,
            EmbedmentFraction = .15
        });

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

public sealed record CulvertRiprapPlan(
    int End,
    IReadOnlyList<ScenePoint> Boundary,
    IReadOnlyList<ScenePoint> BarrelClearance,
    RiprapPlan Rocks);
