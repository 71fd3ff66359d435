/*
 * Immutable value types for 2D and 3D points, triangles, named polygonal regions and
 * triangle-to-region assignments.
 */
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.Classification;

public readonly record struct GardadexPoint2(double X, double Y);

public readonly record struct GardadexPoint3(double X, double Y, double Z);

public sealed record GardadexTriangle(
    GardadexPoint3 First,
    GardadexPoint3 Second,
    GardadexPoint3 Third)
{
    /// <summary>
    /// Averages the three vertices' X and Y and drops Z; for example, X values 0, 3 and 6 give 3.
    /// </summary>
    public GardadexPoint2 Centroid2D => new(
        (First.X + Second.X + Third.X) / 3.0,
        (First.Y + Second.Y + Third.Y) / 3.0);
}

public sealed record GardadexRegion(
    string Name,
    IReadOnlyList<GardadexPoint2> Boundary);

public sealed record GardadexClassifiedTriangle(
    GardadexTriangle Triangle,
    string RegionName);
