// Stand-in for AutoCAD's TransactionManager, Transaction and OpenCloseTransaction: written from LanraLor's callers only.
// Transactions nest: each keeps the state of every object it opened (or that joined the database while it was the innermost one);
// Commit hands that record to the enclosing transaction, Abort or Dispose without Commit puts the objects back and drops the new ones.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
    }

    public sealed partial class TransactionManager
    {
        private readonly Database database;

        internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction StartTransaction() => new Transaction(database);

        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(database);
    }

    public partial class Transaction : IDisposable
    {
        private readonly Database database;

        /// <summary>Each object this transaction answers for, with its state when first opened; null for an object new in it.</summary>
        private readonly Dictionary<DBObject, DBObject?> saved = new Dictionary<DBObject, DBObject?>();
        private bool ended;

        internal Transaction(Database database)
        {
            this.database = database;
            database.Transactions.Add(this);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            DBObject target = id.Target ?? throw new Runtime.Exception(id.IsNull ? "eNullObjectId" : "eWasErased");
            if (target.IsErased)
                throw new Runtime.Exception("eWasErased");
            if (ReferenceEquals(id.Database, database))
                Track(target);
            else
                id.Database.TopTransaction?.Track(target);
            return target;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && ReferenceEquals(obj.OwningDatabase, database) && !obj.ObjectId.IsNull)
                saved[obj] = null;
        }

        public void Commit()
        {
            Transaction? outer = End();
            if (outer is null)
                return;
            foreach (KeyValuePair<DBObject, DBObject?> entry in saved)
                if (!outer.saved.ContainsKey(entry.Key))
                    outer.saved[entry.Key] = entry.Value;
        }

        public void Abort()
        {
            End();
            foreach (KeyValuePair<DBObject, DBObject?> entry in saved)
            {
                if (entry.Value is null)
                    database.Forget(entry.Key);
                else
                    entry.Key.RestoreState(entry.Value);
            }
        }

        public void Dispose()
        {
            if (!ended)
                Abort();
        }

        internal void Track(DBObject obj)
        {
            if (!ended && !saved.ContainsKey(obj))
                saved[obj] = obj.CopyState();
        }

        internal void Joined(DBObject obj) => saved[obj] = null;

        private Transaction? End()
        {
            if (ended)
                throw new InvalidOperationException("The transaction has already ended.");
            ended = true;
            int index = database.Transactions.IndexOf(this);
            database.Transactions.Remove(this);
            return index > 0 ? database.Transactions[index - 1] : null;
        }
    }

    public sealed partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database database)
            : base(database)
        {
        }
    }
}
