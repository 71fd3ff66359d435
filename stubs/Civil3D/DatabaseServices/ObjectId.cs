// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices.ObjectId and Handle: written from LanraLor's callers only.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public readonly partial struct Handle : IEquatable<Handle>
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public bool Equals(Handle other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is Handle other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>Upper-case hexadecimal without a prefix, as AutoCAD shows handles.</summary>
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Names one object of one database by its handle; erased or rolled-back objects keep their id, which then reads as erased.</summary>
    public readonly partial struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = new Handle(handle);
        }

        public static ObjectId Null => default;

        public Database Database { get; }

        public Handle Handle { get; }

        public bool IsNull => Database is null;

        public bool IsValid => !IsNull && Database.Find(Handle.Value) is not null;

        public bool IsErased => !IsNull && (Database.Find(Handle.Value)?.IsErased ?? true);

        /// <summary>The object this id names, or null when the database no longer holds it.</summary>
        internal DBObject? Target => Database?.Find(Handle.Value);

        public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && Handle.Equals(other.Handle);

        public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => Handle.GetHashCode();

        public override string ToString() => "(" + Handle + ")";

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);

        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }
}
