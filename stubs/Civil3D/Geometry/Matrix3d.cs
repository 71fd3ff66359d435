// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Matrix3d (a 4x4 row-major transform): written from LanraLor's callers only.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly partial struct Matrix3d
    {
        private readonly double[]? values;

        private Matrix3d(double[] values)
        {
            this.values = values;
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        private double this[int row, int column] => values is null ? (row == column ? 1 : 0) : values[(row * 4) + column];

        public static Matrix3d Displacement(Vector3d vector) =>
            new Matrix3d(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });

        /// <summary>Rotation by angle (radians) about the Z axis through the origin; the only axis the callers use.</summary>
        internal static Matrix3d RotationAboutZ(double angle) =>
            new Matrix3d(new double[] { Math.Cos(angle), -Math.Sin(angle), 0, 0, Math.Sin(angle), Math.Cos(angle), 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        /// <summary>
        /// Scales about the origin with a separate factor per axis; AutoCAD's Matrix3d.Scaling
        /// instead takes one factor and a centre point.
        /// </summary>
        internal static Matrix3d Scaling(Scale3d scale) =>
            new Matrix3d(new double[] { scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1 });

        public double[] ToArray()
        {
            var result = new double[16];
            for (int index = 0; index < 16; index++)
                result[index] = this[index / 4, index % 4];
            return result;
        }

        internal Point3d Apply(Point3d point) => new Point3d(
            (this[0, 0] * point.X) + (this[0, 1] * point.Y) + (this[0, 2] * point.Z) + this[0, 3],
            (this[1, 0] * point.X) + (this[1, 1] * point.Y) + (this[1, 2] * point.Z) + this[1, 3],
            (this[2, 0] * point.X) + (this[2, 1] * point.Y) + (this[2, 2] * point.Z) + this[2, 3]);

        public static Matrix3d operator *(Matrix3d left, Matrix3d right)
        {
            var result = new double[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    for (int k = 0; k < 4; k++)
                        result[(row * 4) + column] += left[row, k] * right[k, column];
            return new Matrix3d(result);
        }
    }
}
