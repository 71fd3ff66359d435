// Stand-in for AutoCAD's 3D polyline (Polyline3d, PolylineVertex3d, Poly3dType): written from LanraLor's callers only.
// The vertices are objects of their own; they join the database with the polyline, and enumerating the polyline gives their ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType
    {
        SimplePoly = 0,
        QuadSplinePoly = 1,
        CubicSplinePoly = 2,
    }

    public partial class Polyline3d : Curve, IEnumerable
    {
        private readonly List<PolylineVertex3d> vertices;
        private readonly List<ObjectId> vertexIds = new List<ObjectId>();

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            Closed = closed;
            this.vertices = vertices.Select(point => new PolylineVertex3d(point)).ToList();
        }

        public Poly3dType PolyType { get; set; }

        internal override string DxfName => "POLYLINE";

        internal override IEnumerable<Point3d> DrawingPoints => vertices.Where(vertex => !vertex.IsErased).Select(vertex => vertex.Position);

        public IEnumerator GetEnumerator() => vertexIds.Where(id => !id.IsErased).GetEnumerator();

        /// <summary>One line per segment, the closing one included.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            // The points are the given vertices whatever PolyType says, so a spline-fit polyline
            // explodes along its control points in this stub, unlike AutoCAD, which gives lines
            // along the fitted curve.
            Point3d[] points = DrawingPoints.ToArray();
            for (int index = 0; index + 1 < points.Length; index++)
                entitySet.Add(new Line(points[index], points[index + 1]) { Layer = Layer });
            if (Closed && points.Length > 2)
                entitySet.Add(new Line(points[points.Length - 1], points[0]) { Layer = Layer });
        }

        internal override void OnAdded()
        {
            foreach (PolylineVertex3d vertex in vertices)
                vertexIds.Add(OwningDatabase!.Add(vertex, ObjectId));
        }
    }

    public partial class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; set; }

        internal override string DxfName => "VERTEX";
    }
}
