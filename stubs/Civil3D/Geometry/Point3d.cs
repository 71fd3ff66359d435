// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point3d: written from LanraLor's callers only.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double DistanceTo(Point3d point) =>
            Math.Sqrt(((X - point.X) * (X - point.X)) + ((Y - point.Y) * (Y - point.Y)) + ((Z - point.Z) * (Z - point.Z)));

        public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);

        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;

        public override bool Equals(object? obj) => obj is Point3d other && Equals(other);

        public override int GetHashCode() => (X, Y, Z).GetHashCode();

        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");

        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);

        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
    }
}
