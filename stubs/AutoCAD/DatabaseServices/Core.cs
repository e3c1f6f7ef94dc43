/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Small value types
 * and collections: handles, object ids, extents, typed values and result buffers, id mappings, enums.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public readonly struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
    }

    public readonly struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        private readonly Database _db;
        private readonly long _handle;
        internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }

        public static ObjectId Null => default;
        public Database Database => _db;
        public Handle Handle => new Handle(_handle);
        public bool IsNull => _db is null || _handle == 0;
        public bool IsValid => !IsNull && _db.Lookup(_handle) is not null;
        public bool IsErased => !IsNull && (_db.Lookup(_handle)?.IsErased ?? true);
        public RXClass ObjectClass => IsNull || _db.Lookup(_handle) is not DBObject o ? null : RXObject.GetClass(o.GetType());
        internal DBObject Target => IsNull ? null : _db.Lookup(_handle);

        /// <summary>Opens the object in the database's top transaction, or returns it as it is when none is open.</summary>
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);
        /// <summary>
        /// With no transaction open, this stub hands back the stored object and ignores the open
        /// mode; AutoCAD instead throws eNoActiveTransactions.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            var top = _db?.TransactionManager.TopTransaction;
            if (top is not null) return top.GetObject(this, mode, openErased);
            return Transaction.Resolve(this, openErased);
        }

        public bool Equals(ObjectId other) => ReferenceEquals(_db, other._db) && _handle == other._handle
            || IsNull && other.IsNull;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => IsNull ? 0 : HashCode.Combine(_db, _handle);
        public int CompareTo(ObjectId other) => _handle.CompareTo(other._handle);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "(0)" : "(" + _handle.ToString(CultureInfo.InvariantCulture) + ")";
    }

    public sealed class ObjectIdCollection : GeometryList<ObjectId>, IDisposable
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
        /// <summary>
        /// Dispose does nothing in this stub. In AutoCAD the collection wraps native memory, and
        /// Dispose frees it.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DBObjectCollection : GeometryList<DBObject>, IDisposable
    {
        public DBObjectCollection() { }
        public void Dispose() { }
    }

    /// <summary>
    /// This stub has only ForRead and ForWrite. AutoCAD also has ForNotify = 2.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndAllShare = 3 }
    public enum DwgVersion { Current = 1, Newest = 33 }
    public enum DuplicateRecordCloning { MangleName = 4 }
    public enum FindFileHint { Default = 0, TrueTypeFontFile = 3 }
    public enum MeasurementValue { Metric = 1 }
    public enum AnnotativeStates { False = 1, True = 2 }
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
    public enum UnitsValue { Undefined = 0, Millimeters = 4 }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }

    /// <summary>Group codes. ExtendedAsciiString/ExtendedReal are the names the plug-in uses for 1000/1040.</summary>
    public enum DxfCode
    {
        Text = 1, BinaryChunk = 310,
        ExtendedDataAsciiString = 1000, ExtendedAsciiString = 1000, ExtendedDataRegAppName = 1001,
        ExtendedReal = 1040,
    }

    public readonly struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public bool Equals(TypedValue o) => o.TypeCode == TypeCode && Equals(o.Value, Value);
        public override bool Equals(object obj) => obj is TypedValue t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
        public override string ToString() => "(" + TypeCode + "," + Convert.ToString(Value, CultureInfo.InvariantCulture) + ")";
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>, IEnumerable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
        internal ResultBuffer Copy() => new ResultBuffer(_values.ToArray());
    }

    public struct Extents3d : IEquatable<Extents3d>
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            MaxPoint = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
        }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d other) { AddPoint(other.MinPoint); AddPoint(other.MaxPoint); }

        public void TransformBy(Matrix3d m)
        {
            Point3d a = MinPoint, b = MaxPoint;
            var corners = new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(a.X, b.Y, a.Z), new Point3d(b.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(a.X, b.Y, b.Z), new Point3d(b.X, b.Y, b.Z),
            };
            var first = corners[0].TransformBy(m);
            MinPoint = first; MaxPoint = first;
            foreach (var c in corners) AddPoint(c.TransformBy(m));
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Entity has no extents.");
            var e = new Extents3d(list[0], list[0]);
            foreach (var p in list) e.AddPoint(p);
            return e;
        }

        public bool Equals(Extents3d o) => o.MinPoint == MinPoint && o.MaxPoint == MaxPoint;
        public override bool Equals(object obj) => obj is Extents3d e && Equals(e);
        public override int GetHashCode() => HashCode.Combine(MinPoint, MaxPoint);
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public readonly struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY)
        {
            MinPoint = new Point2d(Math.Min(minX, maxX), Math.Min(minY, maxY));
            MaxPoint = new Point2d(Math.Max(minX, maxX), Math.Max(minY, maxY));
        }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public readonly struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary = false, bool isOwnerXlated = true)
        {
            Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary; IsOwnerXlated = isOwnerXlated;
        }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
        public bool IsOwnerXlated { get; }
    }

    /// <summary>Source-to-clone id map filled by WblockCloneObjects.</summary>
    public sealed class IdMapping : DisposableWrapper, IEnumerable<IdPair>, IEnumerable
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();
        public Database OriginalDatabase { get; internal set; }
        public Database DestinationDatabase { get; internal set; }
        public DuplicateRecordCloning DuplicateRecordCloning { get; internal set; }
        public void Add(IdPair pair) => _pairs[pair.Key] = pair;
        /// <summary>The pair for a source id; a pair that is not cloned (Value Null) when the id was not mapped.</summary>
        public IdPair Lookup(ObjectId key) => _pairs.TryGetValue(key, out var pair) ? pair : new IdPair(key, ObjectId.Null, false);
        public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    public sealed class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) { Erased = erased; }
        public bool Erased { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
}
