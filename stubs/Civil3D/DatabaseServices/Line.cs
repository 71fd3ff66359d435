// Stand-in for AutoCAD's Line and Circle: written from LanraLor's callers only.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public Point3d StartPoint { get; set; }

        public Point3d EndPoint { get; set; }

        internal override IEnumerable<Point3d> DrawingPoints => new[] { StartPoint, EndPoint };
    }

    public partial class Circle : Curve
    {
        /// <summary>
        /// The normal is ignored, unlike AutoCAD's Circle, which keeps it as Normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Radius = radius;
        }

        internal Point3d Center { get; }

        internal double Radius { get; }

        internal override IEnumerable<Point3d> DrawingPoints => new[] { Center };
    }
}
