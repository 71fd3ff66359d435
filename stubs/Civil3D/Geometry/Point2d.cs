// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point2d: written from LanraLor's callers only.
namespace Autodesk.AutoCAD.Geometry
{
    public readonly partial struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
