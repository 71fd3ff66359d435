// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices.DBObject: written from LanraLor's callers only.
// An object joins a database when it is appended or added to its owner; Dispose is inert, as the callers dispose objects the database keeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class DBObject : Drawable
    {
        private TypedValue[] xdata = Array.Empty<TypedValue>();

        public ObjectId ObjectId { get; private set; }

        public Handle Handle => ObjectId.Handle;

        public ObjectId OwnerId { get; private set; }

        public bool IsErased { get; private set; }

        /// <summary>All extended data; setting it replaces the groups of the applications it names (a group of only the 1001 name removes that application's data).</summary>
        public ResultBuffer? XData
        {
            get => xdata.Length == 0 ? null : new ResultBuffer(xdata);
            set
            {
                List<TypedValue[]> groups = Groups(xdata);
                foreach (TypedValue[] group in Groups(value?.AsArray() ?? Array.Empty<TypedValue>()))
                {
                    groups.RemoveAll(existing => SameApplication(existing, (string)group[0].Value));
                    if (group.Length > 1)
                        groups.Add(group);
                }
                xdata = groups.SelectMany(group => group).ToArray();
            }
        }

        /// <summary>The database the object belongs to, or the one it was given defaults from.</summary>
        internal Database? OwningDatabase { get; set; }

        /// <summary>AutoCAD's DXF name, read by selection filters.</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        public ResultBuffer? GetXDataForApplication(string applicationName)
        {
            TypedValue[]? group = Groups(xdata).FirstOrDefault(existing => SameApplication(existing, applicationName));
            return group is null ? null : new ResultBuffer(group);
        }

        public void Erase()
        {
            IsErased = true;
        }

        /// <summary>Opens the object for write in its database's innermost transaction, which can then roll it back.</summary>
        public void UpgradeOpen()
        {
            OwningDatabase?.TopTransaction?.Track(this);
        }

        public RXClass GetRXClass() => new RXClass("AcDb" + GetType().Name);

        /// <summary>Called when the object has joined a database (its handle and owner are set).</summary>
        internal virtual void OnAdded()
        {
        }

        internal void Attach(Database database, ObjectId id, ObjectId ownerId)
        {
            OwningDatabase = database;
            ObjectId = id;
            OwnerId = ownerId;
        }

        /// <summary>A copy of the object's state: every field, with collections copied, so the copy shares nothing mutable.</summary>
        internal DBObject CopyState()
        {
            var copy = (DBObject)MemberwiseClone();
            foreach (FieldInfo field in Fields(GetType()))
            {
                object? value = field.GetValue(copy);
                if (value is Array array)
                    field.SetValue(copy, array.Clone());
                else if (value is ICollection && value.GetType().IsGenericType)
                    field.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
            }
            return copy;
        }

        internal void RestoreState(DBObject copy)
        {
            foreach (FieldInfo field in Fields(GetType()))
                field.SetValue(this, field.GetValue(copy));
        }

        private static IEnumerable<FieldInfo> Fields(Type? type)
        {
            for (; type is not null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }

        private static bool SameApplication(TypedValue[] group, string applicationName) =>
            string.Equals((string)group[0].Value, applicationName, StringComparison.OrdinalIgnoreCase);

        private static List<TypedValue[]> Groups(TypedValue[] values)
        {
            var groups = new List<TypedValue[]>();
            for (int start = 0; start < values.Length;)
            {
                int end = start + 1;
                while (end < values.Length && values[end].TypeCode != (short)DxfCode.ExtendedDataRegAppName)
                    end++;
                if (values[start].TypeCode != (short)DxfCode.ExtendedDataRegAppName)
                    throw new ArgumentException("Extended data must start with a registered application name (1001).");
                groups.Add(values.Skip(start).Take(end - start).ToArray());
                start = end;
            }
            return groups;
        }
    }
}
