// Stand-in for AutoCAD's lightweight polyline (Autodesk.AutoCAD.DatabaseServices.Polyline, LWPOLYLINE): written from LanraLor's callers only.
// Vertices lie at the polyline's elevation with the normal +Z; a segment's bulge is the tangent of a quarter of its arc's included angle.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline : Curve
    {
        private readonly List<Point2d> points = new List<Point2d>();
        private readonly List<double> bulges = new List<double>();

        public int NumberOfVertices => points.Count;

        public double Elevation { get; set; }

        public Vector3d Normal => new Vector3d(0, 0, 1);

        internal override string DxfName => "LWPOLYLINE";

        internal override IEnumerable<Point3d> DrawingPoints => Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt);

        internal IReadOnlyList<double> Bulges => bulges;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            points.Insert(index, pt);
            bulges.Insert(index, bulge);
        }

        public double GetBulgeAt(int index) => bulges[index];

        public Point2d GetPoint2dAt(int index) => points[index];

        public Point3d GetPoint3dAt(int index) => new Point3d(points[index].X, points[index].Y, Elevation);

        /// <summary>Parameter i + t lies the fraction t along segment i: along the chord, or along the arc's angle when bulged.</summary>
        public override Point3d GetPointAtParameter(double value)
        {
            int count = Closed ? NumberOfVertices : NumberOfVertices - 1;
            if (value < 0 || value > count || NumberOfVertices == 0)
                throw new ArgumentOutOfRangeException(nameof(value), "eInvalidInput");
            int index = Math.Min((int)Math.Floor(value), Math.Max(count - 1, 0));
            double t = value - index;
            Point2d start = points[index];
            Point2d end = points[(index + 1) % NumberOfVertices];
            double bulge = bulges[index];
            if (bulge == 0 || t == 0)
                return new Point3d(start.X + ((end.X - start.X) * t), start.Y + ((end.Y - start.Y) * t), Elevation);
            double angle = 4 * Math.Atan(bulge);
            double chordX = end.X - start.X, chordY = end.Y - start.Y;
            double chord = Math.Sqrt((chordX * chordX) + (chordY * chordY));
            double offset = chord / 2 / Math.Tan(angle / 2);
            double centreX = ((start.X + end.X) / 2) - (chordY / chord * offset);
            double centreY = ((start.Y + end.Y) / 2) + (chordX / chord * offset);
            double radius = Math.Sqrt(((start.X - centreX) * (start.X - centreX)) + ((start.Y - centreY) * (start.Y - centreY)));
            double at = Math.Atan2(start.Y - centreY, start.X - centreX) + (angle * t);
            return new Point3d(centreX + (radius * Math.Cos(at)), centreY + (radius * Math.Sin(at)), Elevation);
        }
    }
}
