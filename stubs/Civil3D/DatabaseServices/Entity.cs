// Stand-in for AutoCAD's Entity and Curve (with LineWeight): written from LanraLor's callers only.
// An entity keeps its layer by name; LayerId reads and writes it through the layer table of its database.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        ByBlock = -2,
        ByLayer = -1,
    }

    public abstract partial class Entity : DBObject
    {
        public string Layer { get; set; } = "0";

        public ObjectId LayerId
        {
            get
            {
                if (OwningDatabase is not Database database)
                    return ObjectId.Null;
                var layers = (LayerTable)database.Find(database.LayerTableId.Handle.Value)!;
                return layers.Has(Layer) ? layers[Layer] : ObjectId.Null;
            }
            set => Layer = ((LayerTableRecord)(value.Target ?? throw new ArgumentException("eKeyNotFound"))).Name;
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        public string Linetype { get; set; } = "ByLayer";

        public double LinetypeScale { get; set; } = 1;

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public bool Visible { get; set; } = true;

        public Transparency Transparency { get; set; }

        public ObjectId MaterialId { get; set; }

        /// <summary>The points the drawing file keeps for this entity.</summary>
        internal virtual IEnumerable<Point3d> DrawingPoints => Enumerable.Empty<Point3d>();

        /// <summary>Takes the database's current properties: layer "0", colour, linetype and lineweight ByLayer.</summary>
        public void SetDatabaseDefaults(Database database)
        {
            OwningDatabase ??= database;
            Layer = "0";
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = "ByLayer";
            LinetypeScale = 1;
            LineWeight = LineWeight.ByLayer;
        }

        public virtual void TransformBy(Matrix3d transform)
        {
            throw new NotSupportedException("eNotApplicable");
        }

        /// <summary>Adds the entity's pieces, new and outside any database, to the collection.</summary>
        public virtual void Explode(DBObjectCollection entitySet)
        {
            throw new NotSupportedException("eNotApplicable");
        }
    }

    public abstract partial class Curve : Entity
    {
        public virtual bool Closed { get; set; }

        public virtual Point3d GetPointAtParameter(double value)
        {
            throw new NotSupportedException("eNotApplicable");
        }
    }
}
