// Stand-in for AutoCAD's 3D solid (Solid3d, SweepOptions, BooleanOperationType): written from LanraLor's callers only.
// No solid modelling: a solid keeps the points that place it (a swept solid its path's vertices, a frustum its base and top centres).
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum BooleanOperationType
    {
        BoolUnite = 0,
        BoolIntersect = 1,
        BoolSubtract = 2,
    }

    public sealed partial class SweepOptions
    {
    }

    public partial class Solid3d : Entity
    {
        private List<Point3d> points = new List<Point3d>();

        internal override string DxfName => "3DSOLID";

        internal override IEnumerable<Point3d> DrawingPoints => points;

        public void CreateSweptSolid(Entity sweepEntity, Entity pathEntity, SweepOptions sweepOptions)
        {
            points = pathEntity is Polyline3d path
                ? path.DrawingPoints.ToList()
                : pathEntity.DrawingPoints.ToList();
        }

        /// <summary>A frustum centred on the origin along Z, as AutoCAD makes it.</summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            points = new List<Point3d> { new Point3d(0, 0, -height / 2), new Point3d(0, 0, height / 2) };
        }

        /// <summary>The other solid is used up, as in AutoCAD; this one keeps its placement.</summary>
        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            solid.points = new List<Point3d>();
        }

        public override void TransformBy(Matrix3d transform)
        {
            points = points.Select(point => point.TransformBy(transform)).ToList();
        }
    }
}
