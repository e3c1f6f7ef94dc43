/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. DBObject: the stored
 * object with its handle, owner, open state, erase flag, XData and extension dictionary. Every change goes
 * through BeginWrite, which checks the open mode and snapshots the object for the transaction's rollback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Where a stored object lives and how it is open; never part of a snapshot or the file.</summary>
    internal sealed class DbLink
    {
        public Database Database;
        public long Handle;
        public Transaction OpenedIn;
        public bool WriteEnabled;
    }

    public abstract class DBObject : RXObject
    {
        internal DbLink Link;
        private ObjectId _ownerId;
        private bool _erased;
        private ObjectId _extensionDictionary;
        private Dictionary<string, TypedValue[]> _xdata = new Dictionary<string, TypedValue[]>();
        private AnnotativeStates _annotative = AnnotativeStates.False;

        public ObjectId ObjectId => Link is null ? ObjectId.Null : new ObjectId(Link.Database, Link.Handle);
        public Handle Handle => new Handle(Link?.Handle ?? 0);
        public Database Database => Link?.Database;
        public ObjectId OwnerId { get => _ownerId; set { BeginWrite(); _ownerId = value; } }
        internal void SetOwner(ObjectId owner) => _ownerId = owner;
        public bool IsErased => _erased;
        /// <summary>
        /// Always false in this stub. In AutoCAD it is true while an undo is replaying changes to
        /// the object.
        /// </summary>
        public bool IsUndoing => false;
        /// <summary>Objects outside a database are always writable; stored ones once opened for write.</summary>
        public bool IsWriteEnabled => Link is null || Link.WriteEnabled;
        public bool IsModified { get; internal set; }
        public ObjectId ExtensionDictionary => _extensionDictionary;
        public AnnotativeStates Annotative { get => _annotative; set { BeginWrite(); _annotative = value; } }

        /// <summary>Checks the open mode and records the state before the first change in the transaction.</summary>
        protected internal void BeginWrite()
        {
            if (Link is null || Link.Database.Loading) return;
            if (!Link.WriteEnabled) throw new Runtime.Exception(ErrorStatus.NotOpenForWrite);
            var tx = Link.OpenedIn is OpenCloseTransaction ? Link.OpenedIn : Link.Database.TransactionManager.TopTransaction ?? Link.OpenedIn;
            tx?.Remember(this);
            IsModified = true;
        }

        protected T Set<T>(ref T field, T value) { BeginWrite(); field = value; return value; }

        public void UpgradeOpen()
        {
            if (Link is null || Link.WriteEnabled) return;
            Link.WriteEnabled = true;
            Link.Database.RaiseOpenedForModify(this);
        }

        public void Erase() => Erase(true);
        public void Erase(bool erasing)
        {
            if (_erased == erasing) return;
            if (Link is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            BeginWrite();
            _erased = erasing;
            OnErasing(erasing);
            Link.Database.RaiseErased(this, erasing);
        }

        /// <summary>Owned objects that go with this one (erase, clone).</summary>
        internal virtual IEnumerable<ObjectId> OwnedIds()
        {
            if (!_extensionDictionary.IsNull) yield return _extensionDictionary;
        }

        /// <summary>Called when the object enters a database (entities take the database defaults here).</summary>
        internal virtual void OnAppended(Database db) { }

        internal virtual void OnErasing(bool erasing)
        {
            foreach (var id in OwnedIds().ToList())
                if (id.Target is DBObject child && child.IsErased != erasing)
                {
                    var was = child.Link.WriteEnabled;
                    child.Link.WriteEnabled = true;
                    child.Erase(erasing);
                    child.Link.WriteEnabled = was;
                }
        }

        public void CreateExtensionDictionary()
        {
            if (!_extensionDictionary.IsNull) return;
            if (Link is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            BeginWrite();
            var dict = new DBDictionary();
            _extensionDictionary = Link.Database.AddObject(dict, ObjectId);
        }

        public ResultBuffer XData
        {
            get
            {
                if (_xdata.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var pair in _xdata)
                {
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, pair.Key));
                    foreach (var v in pair.Value) rb.Add(v);
                }
                return rb;
            }
            set
            {
                BeginWrite();
                string app = null;
                var groups = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);
                foreach (var v in value?.AsArray() ?? Array.Empty<TypedValue>())
                {
                    if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        app = Convert.ToString(v.Value);
                        var db = Database;
                        // An unregistered application name gives eInvalidInput in this stub.
                        // AutoCAD reports eRegappIdNotFound.
                        if (db is not null && !db.HasRegApp(app)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "RegApp not registered: " + app);
                        groups[app] = new List<TypedValue>();
                    }
                    else if (app is null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "XData must start with an application name.");
                    else groups[app].Add(v);
                }
                // Setting a group with only the application name removes it; other applications keep theirs.
                foreach (var g in groups)
                {
                    var key = _xdata.Keys.FirstOrDefault(k => string.Equals(k, g.Key, StringComparison.OrdinalIgnoreCase)) ?? g.Key;
                    if (g.Value.Count == 0) _xdata.Remove(key); else _xdata[key] = g.Value.ToArray();
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var key = _xdata.Keys.FirstOrDefault(k => string.Equals(k, applicationName, StringComparison.OrdinalIgnoreCase));
            if (key is null) return null;
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, key));
            foreach (var v in _xdata[key]) rb.Add(v);
            return rb;
        }

        /// <summary>A copy outside the database (no handle, owner kept, extension dictionary not copied).</summary>
        public virtual object Clone()
        {
            var copy = (DBObject)ObjectCopier.Copy(this);
            copy.Link = null;
            copy._ownerId = ObjectId.Null;
            copy._extensionDictionary = ObjectId.Null;
            copy._erased = false;
            return copy;
        }

        /// <summary>
        /// Empty in this stub, so disposing an object neither closes it nor frees it. In AutoCAD,
        /// Dispose closes an object that is open, or deletes one that is not in a database.
        /// </summary>
        protected override void DeleteUnmanagedObject() { }
    }

    /// <summary>Field-wise copy used for snapshots (rollback), Clone and WblockCloneObjects.</summary>
    internal static class ObjectCopier
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] StateFields(Type type)
        {
            lock (Fields)
            {
                if (Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t is not null && t != typeof(RXObject); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.FieldType != typeof(DbLink)));
                return Fields[type] = list.ToArray();
            }
        }

        public static object Copy(DBObject source)
        {
            var copy = (DBObject)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(source.GetType());
            CopyInto(source, copy);
            return copy;
        }

        public static void CopyInto(DBObject from, DBObject to)
        {
            foreach (var f in StateFields(from.GetType())) f.SetValue(to, DeepCopy(f.GetValue(from)));
        }

        public static object DeepCopy(object value)
        {
            switch (value)
            {
                case null: return null;
                case string: return value;
                case ResultBuffer rb: return rb.Copy();
                case Array a:
                    var arr = (Array)a.Clone();
                    for (var i = 0; i < arr.Length; i++) arr.SetValue(DeepCopy(arr.GetValue(i)), i);
                    return arr;
                case IDictionary d:
                    var nd = (IDictionary)Activator.CreateInstance(d.GetType(), (d.GetType().GetProperty("Comparer")?.GetValue(d)) is { } cmp ? new[] { cmp } : Array.Empty<object>());
                    foreach (DictionaryEntry e in d) nd[e.Key] = DeepCopy(e.Value);
                    return nd;
                case IList l when value.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(l.GetType());
                    foreach (var x in l) nl.Add(DeepCopy(x));
                    return nl;
                case ICopyable c: return c.CopyValue();
                default: return value;
            }
        }
    }

    /// <summary>Mutable helper data held in object fields copies itself for snapshots.</summary>
    internal interface ICopyable { object CopyValue(); }
}
