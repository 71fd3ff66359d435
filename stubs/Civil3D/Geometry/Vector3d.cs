// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Vector3d: written from LanraLor's callers only.
namespace Autodesk.AutoCAD.Geometry
{
    public readonly partial struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }
}
