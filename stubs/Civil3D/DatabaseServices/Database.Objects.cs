// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices.Database): written from LanraLor's callers only.
// An in-memory object table: handles, the block, layer and regapp tables with model space, the named object dictionary, and transactions.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        AC1032 = 33,
    }

    public enum DuplicateRecordCloning
    {
        Replace = 2,
    }

    public sealed partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        /// <summary>A new drawing holding model space, layer "0", the ACAD application and an empty named object dictionary.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Add(new BlockTable(), ObjectId.Null);
            LayerTableId = Add(new LayerTable(), ObjectId.Null);
            RegAppTableId = Add(new RegAppTable(), ObjectId.Null);
            NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null);
            ((BlockTable)Find(BlockTableId.Handle.Value)!).Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            ((LayerTable)Find(LayerTableId.Handle.Value)!).Add(new LayerTableRecord { Name = "0", Color = Color.FromColorIndex(ColorMethod.ByAci, 7) });
            ((RegAppTable)Find(RegAppTableId.Handle.Value)!).Add(new RegAppTableRecord { Name = "ACAD" });
        }

        public TransactionManager TransactionManager { get; }

        public ObjectId BlockTableId { get; }

        public ObjectId LayerTableId { get; }

        public ObjectId RegAppTableId { get; }

        public ObjectId NamedObjectsDictionaryId { get; }

        public Point3d Insbase { get; set; }

        public UnitsValue Insunits { get; set; }

        internal List<Transaction> Transactions { get; } = new List<Transaction>();

        internal Transaction? TopTransaction => Transactions.Count == 0 ? null : Transactions[Transactions.Count - 1];

        /// <summary>The id of the object with this handle; ObjectId.Null when the drawing holds none.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
            objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = GetObjectId(false, handle, 0);
            return !id.IsNull;
        }

        /// <summary>Copies the objects into the owner (a block table record of another database), with the layers they are on.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            Database target = id.Database;
            var owner = (BlockTableRecord)id.Target!;
            foreach (ObjectId sourceId in identifiers)
            {
                var source = (Entity)sourceId.Target!;
                var layers = (LayerTable)target.Find(target.LayerTableId.Handle.Value)!;
                if (!layers.Has(source.Layer))
                {
                    var layer = (LayerTableRecord)Find(source.LayerId.Handle.Value)!;
                    layers.Add(new LayerTableRecord { Name = layer.Name, Color = layer.Color });
                }
                var copy = (Entity)source.CopyState();
                copy.Attach(target, ObjectId.Null, ObjectId.Null);
                mapping.Add(new IdPair(sourceId, owner.AppendEntity(copy), true));
            }
        }

        /// <summary>Writes the drawing file (the host program's JSON format, see DrawingFile.cs).</summary>
        public void SaveAs(string fileName, DwgVersion version) => SaveDrawing(fileName);

        public void Dispose()
        {
        }

        internal DBObject? Find(long handle) => objects.TryGetValue(handle, out DBObject? found) ? found : null;

        /// <summary>Joins the object to this database under the given handle (a new one when 0 or taken) and owner.</summary>
        internal ObjectId Add(DBObject obj, ObjectId ownerId, long handle = 0)
        {
            if (!obj.ObjectId.IsNull)
                throw new InvalidOperationException("The object is already in a database.");
            if (handle <= 0 || objects.ContainsKey(handle))
                handle = nextHandle;
            nextHandle = Math.Max(nextHandle, handle + 1);
            objects[handle] = obj;
            obj.Attach(this, new ObjectId(this, handle), ownerId);
            TopTransaction?.Joined(obj);
            obj.OnAdded();
            return obj.ObjectId;
        }

        /// <summary>Drops an object whose transaction was rolled back; its id then reads as erased.</summary>
        internal void Forget(DBObject obj) => objects.Remove(obj.Handle.Value);
    }
}
