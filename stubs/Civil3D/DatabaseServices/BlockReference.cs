// Stand-in for AutoCAD's block reference (BlockReference, AttributeCollection): written from LanraLor's callers only.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }

        public ObjectId BlockTableRecord { get; }

        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);

        /// <summary>Rotation about the Z axis, in radians.</summary>
        public double Rotation { get; set; }

        /// <summary>Block coordinates to world: scale, then rotate, then move to the position.</summary>
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(new Vector3d(Position.X, Position.Y, Position.Z)) * Matrix3d.RotationAboutZ(Rotation) * Matrix3d.Scaling(ScaleFactors);

        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();

        internal override string DxfName => "INSERT";

        internal override IEnumerable<Point3d> DrawingPoints => new[] { Position };
    }

    /// <summary>The attributes of a block reference; the callers' blocks have none.</summary>
    public sealed partial class AttributeCollection
    {
        public int Count => 0;
    }
}
