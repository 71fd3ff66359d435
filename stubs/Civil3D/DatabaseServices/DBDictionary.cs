// Stand-in for AutoCAD's DBDictionary and Xrecord: written from LanraLor's callers only.
// Keys are matched without regard to case; SetAt on a key in use replaces its entry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBDictionary : DBObject
    {
        private readonly List<KeyValuePair<string, ObjectId>> entries = new List<KeyValuePair<string, ObjectId>>();

        public bool Contains(string searchKey) => Index(searchKey) >= 0;

        public ObjectId GetAt(string entryName)
        {
            int index = Index(entryName);
            return index >= 0 ? entries[index].Value : throw new ArgumentException("eKeyNotFound: " + entryName);
        }

        /// <summary>
        /// No check that the dictionary is open for write, unlike AutoCAD, which throws
        /// eNotOpenForWrite there.
        /// </summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Database database = ObjectId.Database ?? throw new InvalidOperationException("eNoDatabase");
            database.TopTransaction?.Track(this);
            ObjectId id = newValue.ObjectId.IsNull ? database.Add(newValue, ObjectId) : newValue.ObjectId;
            int index = Index(searchKey);
            if (index >= 0)
                entries[index] = new KeyValuePair<string, ObjectId>(searchKey, id);
            else
                entries.Add(new KeyValuePair<string, ObjectId>(searchKey, id));
            return id;
        }

        private int Index(string key) =>
            entries.FindIndex(entry => !entry.Value.IsErased && string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public partial class Xrecord : DBObject
    {
        private TypedValue[] data = Array.Empty<TypedValue>();

        public ResultBuffer Data
        {
            get => new ResultBuffer(data);
            set => data = value.AsArray();
        }
    }
}
