// Stand-in for AutoCAD's DBObjectCollection, ObjectIdCollection, IdMapping and IdPair: written from LanraLor's callers only.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public partial class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(ObjectId[] ids)
            : base(ids)
        {
        }
    }

    public readonly partial struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned)
        {
            Key = key;
            Value = value;
            IsCloned = isCloned;
        }

        public ObjectId Key { get; }

        public ObjectId Value { get; }

        public bool IsCloned { get; }
    }

    /// <summary>Source id to clone id, filled by Database.WblockCloneObjects.</summary>
    public sealed partial class IdMapping : IDisposable
    {
        private readonly Dictionary<ObjectId, IdPair> pairs = new Dictionary<ObjectId, IdPair>();

        public IdPair this[ObjectId key] => pairs.TryGetValue(key, out IdPair pair) ? pair : throw new ArgumentException("eKeyNotFound");

        public void Dispose()
        {
        }

        /// <summary>
        /// Internal in this stub, while AutoCAD's IdMapping offers Add publicly.
        /// </summary>
        internal void Add(IdPair pair) => pairs[pair.Key] = pair;
    }
}
