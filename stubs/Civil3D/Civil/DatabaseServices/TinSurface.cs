// Stand-in for Civil 3D's TIN surface (Autodesk.Civil.DatabaseServices.TinSurface): written from LanraLor's callers only.
// It holds its triangles as corner points; a triangle may be hidden, as Civil 3D hides triangles outside a surface boundary.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public partial class TinSurface : Entity
    {
        private readonly List<TinSurfaceTriangle> triangles = new List<TinSurfaceTriangle>();

        public string Name { get; set; } = string.Empty;

        internal override string DxfName => "AECC_TIN_SURFACE";

        /// <summary>The triangles of the surface; hidden ones only when includeHiddenTriangles is true.</summary>
        public TinSurfaceTriangle[] GetTriangles(bool includeHiddenTriangles)
        {
            return triangles.Where(triangle => includeHiddenTriangles || !triangle.IsHidden).ToArray();
        }

        /// <summary>Stand-in only: adds a triangle, as building the surface from points would.</summary>
        public void AddTriangle(Point3d first, Point3d second, Point3d third, bool hidden = false)
        {
            triangles.Add(new TinSurfaceTriangle(new TinSurfaceVertex(first), new TinSurfaceVertex(second), new TinSurfaceVertex(third), hidden));
        }
    }

    public sealed partial class TinSurfaceTriangle
    {
        internal TinSurfaceTriangle(TinSurfaceVertex vertex1, TinSurfaceVertex vertex2, TinSurfaceVertex vertex3, bool isHidden)
        {
            Vertex1 = vertex1;
            Vertex2 = vertex2;
            Vertex3 = vertex3;
            IsHidden = isHidden;
        }

        public TinSurfaceVertex Vertex1 { get; }

        public TinSurfaceVertex Vertex2 { get; }

        public TinSurfaceVertex Vertex3 { get; }

        internal bool IsHidden { get; }
    }

    public sealed partial class TinSurfaceVertex
    {
        internal TinSurfaceVertex(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; }
    }
}
