/*
 * Two-component screen vector supporting addition, subtraction, scalar scaling, dot product and
 * length for pick-sample arithmetic.
 */
namespace LanraLor.Gardadex.Core.Scene;

using System;

/// <summary>Platform-neutral screen-space pick sample.</summary>
public readonly record struct FenceScreenPoint(double X, double Y)
{
    public static FenceScreenPoint operator -(FenceScreenPoint a, FenceScreenPoint b) => new(a.X - b.X, a.Y - b.Y);
    public static FenceScreenPoint operator +(FenceScreenPoint a, FenceScreenPoint b) => new(a.X + b.X, a.Y + b.Y);
    public static FenceScreenPoint operator *(FenceScreenPoint point, double scale) => new(point.X * scale, point.Y * scale);
    public double Dot(FenceScreenPoint other) => X * other.X + Y * other.Y;
    /// <summary>
    /// Square root of the dot product with itself; for (3, 4) this is 5.
    /// </summary>
    public double Length => Math.Sqrt(Dot(this));
}
