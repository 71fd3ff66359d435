/*
 * Chooses how many straight segments approximate an arc given by chord and bulge. Each segment's
 * sagitta stays within the tolerance and its sweep stays at or under 5°.
 */
using System;

namespace LanraLor.Gardadex.Core.Scene;
/// <summary>Bounded circular-source sampling.</summary>
public static class SceneCurveSampling
{
    public static int SegmentCount(double chordLength, double bulge, double maximumSagitta)
    {
        if (!Finite(chordLength) || chordLength <= 0 || !Finite(bulge) || !Finite(maximumSagitta) || maximumSagitta <= 0)
            throw new ArgumentException("Invalid curved source or sampling tolerance.");
        if (bulge == 0) return 1;
        // Bulge is the tangent of a quarter of the sweep, so a bulge of 1 is a semicircle.
        var absoluteBulge = Math.Abs(bulge); var sweep = 4 * Math.Atan(absoluteBulge);
        // For small arcs the sagitta is about bulge × chord / 2, so one chord stays within
        // tolerance.
        if (sweep <= Math.PI/36 && absoluteBulge <= 2 * maximumSagitta / chordLength) return 1;
        var radius = chordLength / 4 * (absoluteBulge + 1 / absoluteBulge);
        if (!Finite(radius) || radius <= 0) throw new ArgumentException("Curved source radius is outside supported precision.");
        // The step solves r(1 − cos(θ/2)) ≤ sagitta for θ. Min(1, …) keeps Asin in its domain.
        // Example: a semicircle with chord 10 and tolerance 0.001 has radius 5 and a step of about
        // 0.04 rad, giving 79 segments.
        var step = Math.Min(Math.PI/36, 4*Math.Asin(Math.Sqrt(Math.Min(1,maximumSagitta/radius/2))));
        var count = Math.Ceiling(sweep/step); if (!Finite(count) || count > 19_999) throw new ArgumentException("Curved source exceeds the sampling bound; split the run.");
        return Math.Max(1,(int)count);
    }
    private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}
