/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Transactions:
 * nested transactions with TopTransaction, open-close transactions, and rollback of every change (and of
 * every object added) when a transaction is aborted or disposed without Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Nested and open-close transactions kept in memory. Each transaction keeps a copy of every
    /// object before its first change, along with the objects it created and their open states.
    /// Commit of a nested transaction passes all of these up to its parent. Commit of the outermost
    /// one closes the objects and raises Modified. Abort copies the saved state back and removes
    /// the created objects.
    /// </summary>
    public class TransactionManager : RXObject
    {
        private readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database database) { Database = database; }
        internal Database Database { get; }

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        public virtual Transaction StartTransaction()
        {
            var tx = new Transaction(this, TopTransaction);
            _stack.Add(tx);
            return tx;
        }

        public virtual OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(this);

        internal void Pop(Transaction tx)
        {
            if (TopTransaction != tx) throw new Runtime.Exception(ErrorStatus.InvalidContext, "Transactions must end innermost first.");
            _stack.RemoveAt(_stack.Count - 1);
        }
    }

    public class Transaction : RXObject
    {
        private readonly TransactionManager _manager;
        internal readonly Transaction Parent;
        private readonly Dictionary<DBObject, DBObject> _before = new Dictionary<DBObject, DBObject>(ReferenceEqualityComparer.Instance);
        private readonly List<DBObject> _created = new List<DBObject>();
        private readonly Dictionary<DBObject, bool> _opened = new Dictionary<DBObject, bool>(ReferenceEqualityComparer.Instance);
        private bool _ended;

        internal Transaction(TransactionManager manager, Transaction parent) { _manager = manager; Parent = parent; }
        internal virtual bool Stacked => true;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        /// <summary>
        /// This stub ignores forceOpenOnLockedLayer and never checks layer locks. AutoCAD refuses
        /// to open an entity on a locked layer for write unless that argument forces it.
        /// </summary>
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_ended) throw new Runtime.Exception(ErrorStatus.InvalidContext, "Transaction has ended.");
            var obj = Resolve(id, openErased);
            Open(obj, mode == OpenMode.ForWrite);
            return obj;
        }

        internal static DBObject Resolve(ObjectId id, bool openErased)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var obj = id.Target ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Object not in database " + id);
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            return obj;
        }

        private void Open(DBObject obj, bool write)
        {
            var link = obj.Link;
            if (write && !link.WriteEnabled)
            {
                link.WriteEnabled = true;
                link.OpenedIn = this;
                _opened[obj] = true;
                link.Database.RaiseOpenedForModify(obj);
            }
            else if (!_opened.ContainsKey(obj) && (link.OpenedIn is null || !link.WriteEnabled))
            {
                link.OpenedIn = this;
                _opened[obj] = link.WriteEnabled;
            }
            else if (write) link.OpenedIn = this;
            if (!_opened.ContainsKey(obj)) _opened[obj] = link.WriteEnabled;
        }

        /// <summary>Records the state of an object before its first change in this transaction.</summary>
        internal void Remember(DBObject obj)
        {
            if (_ended || _before.ContainsKey(obj) || _created.Contains(obj)) return;
            _before[obj] = (DBObject)ObjectCopier.Copy(obj);
            if (!_opened.ContainsKey(obj)) _opened[obj] = true;
        }

        internal void Created(DBObject obj)
        {
            if (!_created.Contains(obj)) _created.Add(obj);
            obj.Link.OpenedIn = this;
            obj.Link.WriteEnabled = true;
            _opened[obj] = true;
        }

        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.Link is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (add && !_created.Contains(obj)) Created(obj);
        }

        public virtual void Commit()
        {
            if (_ended) throw new Runtime.Exception(ErrorStatus.InvalidContext, "Transaction has ended.");
            End();
            if (Parent is not null)
            {
                foreach (var pair in _before)
                    if (!Parent._before.ContainsKey(pair.Key) && !Parent._created.Contains(pair.Key)) Parent._before[pair.Key] = pair.Value;
                foreach (var obj in _created) if (!Parent._created.Contains(obj)) Parent._created.Add(obj);
                foreach (var pair in _opened)
                {
                    if (pair.Key.Link is null) continue;
                    Parent._opened[pair.Key] = pair.Value || (Parent._opened.TryGetValue(pair.Key, out var w) && w);
                    if (pair.Key.Link.OpenedIn == this) pair.Key.Link.OpenedIn = Parent;
                }
                return;
            }
            var changed = _created.Concat(_before.Keys.Where(o => !_created.Contains(o))).Where(o => o.Link is not null).ToList();
            Close();
            foreach (var obj in changed) obj.Link?.Database.RaiseModified(obj);
        }

        public virtual void Abort()
        {
            if (_ended) return;
            End();
            var db = _manager.Database;
            var loading = db.Loading;
            db.Loading = true;
            try
            {
                foreach (var pair in _before) if (pair.Key.Link is not null) ObjectCopier.CopyInto(pair.Value, pair.Key);
                foreach (var obj in _created) obj.Link?.Database.Remove(obj);
            }
            finally { db.Loading = loading; }
            if (Parent is not null)
            {
                foreach (var pair in _opened)
                {
                    if (pair.Key.Link is null || pair.Key.Link.OpenedIn != this) continue;
                    if (Parent._opened.TryGetValue(pair.Key, out var write)) { pair.Key.Link.OpenedIn = Parent; pair.Key.Link.WriteEnabled = write; }
                    else { pair.Key.Link.OpenedIn = null; pair.Key.Link.WriteEnabled = false; }
                }
                return;
            }
            Close();
        }

        private void End()
        {
            _ended = true;
            if (Stacked) _manager.Pop(this);
        }

        private void Close()
        {
            foreach (var obj in _opened.Keys)
            {
                if (obj.Link is null || obj.Link.OpenedIn != this && obj.Link.OpenedIn is not null) continue;
                obj.Link.OpenedIn = null;
                obj.Link.WriteEnabled = false;
                obj.IsModified = false;
            }
        }

        protected override void DeleteUnmanagedObject()
        {
            if (!_ended) Abort();
        }
    }

    /// <summary>A transaction outside the manager's stack: it never becomes TopTransaction.</summary>
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager, null) { }
        internal override bool Stacked => false;
    }
}
