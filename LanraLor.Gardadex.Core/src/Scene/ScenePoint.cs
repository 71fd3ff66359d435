namespace LanraLor.Gardadex.Core.Scene;

using System;

/// <summary>Platform-neutral world point or vector in drawing units.</summary>
public readonly record struct ScenePoint(double X, double Y, double Z)
{
    public static ScenePoint operator +(ScenePoint a, ScenePoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static ScenePoint operator -(ScenePoint a, ScenePoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static ScenePoint operator *(ScenePoint point, double scale) => new(point.X * scale, point.Y * scale, point.Z * scale);
    public double Length => Math.Sqrt(Dot(this));
    /// <summary>The same point dropped to Z = 0.</summary>
    public ScenePoint Plan => new(X, Y, 0);
    public ScenePoint Unit() => this * (1 / Length);
    public double Dot(ScenePoint other) => X * other.X + Y * other.Y + Z * other.Z;
    public ScenePoint Cross(ScenePoint other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
    /// <summary>Raises the point by dz, for example (1, 2, 3).Up(-0.5) gives (1, 2, 2.5).</summary>
    public ScenePoint Up(double dz) => new(X, Y, Z + dz);
}
