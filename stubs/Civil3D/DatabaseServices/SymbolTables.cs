// Stand-in for AutoCAD's symbol tables (block, layer and regapp tables and their records) and SymbolUtilityServices: written from LanraLor's callers only.
// Names are matched without regard to case, as AutoCAD does; erased records are skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum UnitsValue
    {
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
    }

    public enum BlockScaling
    {
        Any = 0,
        Uniform = 1,
    }

    public abstract partial class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> records = new List<ObjectId>();

        /// <summary>
        /// A missing name throws ArgumentException in this stub, where AutoCAD throws its
        /// Runtime.Exception with eKeyNotFound.
        /// </summary>
        public ObjectId this[string key] =>
            Live().FirstOrDefault(id => string.Equals(((SymbolTableRecord)id.Target!).Name, key, StringComparison.OrdinalIgnoreCase)) is var found && !found.IsNull
                ? found
                : throw new ArgumentException("eKeyNotFound: " + key);

        public bool Has(string key) => Live().Any(id => string.Equals(((SymbolTableRecord)id.Target!).Name, key, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord value)
        {
            // A taken name throws ArgumentException here, not AutoCAD's Runtime.Exception with
            // eDuplicateRecordName, and the table need not be open for write.
            if (Has(value.Name))
                throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            Database database = ObjectId.Database;
            database.TopTransaction?.Track(this);
            ObjectId id = database.Add(value, ObjectId);
            records.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Live().GetEnumerator();

        private IEnumerable<ObjectId> Live() => records.Where(id => !id.IsErased);
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = string.Empty;
    }

    public sealed partial class BlockTable : SymbolTable
    {
    }

    public sealed partial class LayerTable : SymbolTable
    {
    }

    public sealed partial class RegAppTable : SymbolTable
    {
    }

    public sealed partial class RegAppTableRecord : SymbolTableRecord
    {
    }

    public sealed partial class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public bool IsLocked { get; set; }

        public bool IsFrozen { get; set; }

        public bool IsOff { get; set; }
    }

    public sealed partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> entities = new List<ObjectId>();

        public Point3d Origin { get; set; }

        public bool Explodable { get; set; } = true;

        public BlockScaling BlockScaling { get; set; }

        public UnitsValue Units { get; set; }

        /// <summary>
        /// AutoCAD throws eNotOpenForWrite when the record is not open for write; this stub appends
        /// however the record was opened.
        /// </summary>
        public ObjectId AppendEntity(Entity entity) => Append(entity, 0);

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => !id.IsErased).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Appends the entity under the given handle (a new one when 0 or taken).</summary>
        internal ObjectId Append(Entity entity, long handle)
        {
            Database database = ObjectId.Database ?? throw new InvalidOperationException("eNoDatabase");
            database.TopTransaction?.Track(this);
            ObjectId id = database.Add(entity, ObjectId, handle);
            entities.Add(id);
            return id;
        }
    }

    public static partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database)
        {
            var blocks = (BlockTable)database.Find(database.BlockTableId.Handle.Value)!;
            return blocks[BlockTableRecord.ModelSpace];
        }
    }
}
