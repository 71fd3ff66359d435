// Stand-in for AutoCAD's 3DFACE (Autodesk.AutoCAD.DatabaseServices.Face): written from LanraLor's callers only.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Face : Entity
    {
        private readonly Point3d[] vertices;

        /// <summary>
        /// The edge visibility flags are ignored, unlike AutoCAD, which keeps each edge's
        /// visibility.
        /// </summary>
        public Face(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4, bool edge1visibility, bool edge2visibility, bool edge3visibility, bool edge4visibility)
        {
            vertices = new[] { pointer1, pointer2, pointer3, pointer4 };
        }

        internal override string DxfName => "3DFACE";

        internal override IEnumerable<Point3d> DrawingPoints => vertices;

        public Point3d GetVertexAt(short index) => vertices[index];
    }
}
