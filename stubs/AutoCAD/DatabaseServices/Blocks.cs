/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Block references
 * with attributes, block transform, explode and nested extents; dynamic block properties kept on the
 * definition (the stand-in runs no parametric actions); solids and hatches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Block references keep their attribute ids and their own copy of the dynamic property data,
    /// taken from the definition when they are constructed. Writing a property only checks
    /// read-only, type and allowed values, then stores the value. A reference's geometry comes from
    /// its definition's entities moved by BlockTransform, which runs the definition origin through
    /// scale, rotation, the normal's plane and the position; Parts, Pieces, ExtentPoints and
    /// Explode all use it. ConvertToStaticBlock clones the definition's entities into a new *U
    /// block. Under Transform, solids and hatches rewrite their points or loops, and a mirroring
    /// matrix flips the sign of hatch bulges.
    /// </summary>
    public sealed class AttributeCollection : IEnumerable<ObjectId>, IEnumerable
    {
        private readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _owner.Attributes.Count(id => !id.IsErased);
        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            if (_owner.Link is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            _owner.BeginWrite();
            var id = _owner.Link.Database.AddObject(attributeToAdd, _owner.ObjectId);
            _owner.Attributes.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _owner.Attributes.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }

    /// <summary>A dynamic property as the stand-in keeps it: name, value, units, read-only flag and allowed values.</summary>
    internal sealed class DynamicPropertyData : ICopyable
    {
        public string Name = "";
        public object Value;
        public DynamicBlockReferencePropertyUnitsType Units;
        public bool ReadOnly;
        public object[] Allowed = Array.Empty<object>();
        public object CopyValue() => new DynamicPropertyData { Name = Name, Value = Value, Units = Units, ReadOnly = ReadOnly, Allowed = (object[])Allowed.Clone() };
    }

    public sealed class DynamicBlockReferenceProperty
    {
        private readonly BlockReference _owner;
        private readonly int _index;
        internal DynamicBlockReferenceProperty(BlockReference owner, int index) { _owner = owner; _index = index; }
        private DynamicPropertyData Data => _owner.Dynamic[_index];
        public string PropertyName => Data.Name;
        public bool ReadOnly => Data.ReadOnly;
        public DynamicBlockReferencePropertyUnitsType UnitsType => Data.Units;
        public object[] GetAllowedValues() => (object[])Data.Allowed.Clone();
        public object Value
        {
            get => Data.Value;
            set
            {
                if (Data.ReadOnly) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Read-only property.");
                if (value is null || Data.Value is not null && value.GetType() != Data.Value.GetType()) throw new Runtime.Exception(ErrorStatus.InvalidInput);
                if (Data.Allowed.Length > 0 && !Data.Allowed.Contains(value)) throw new Runtime.Exception(ErrorStatus.InvalidInput);
                _owner.BeginWrite();
                Data.Value = value;
            }
        }
    }

    public sealed class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>, IEnumerable
    {
        private readonly BlockReference _owner;
        internal DynamicBlockReferencePropertyCollection(BlockReference owner) { _owner = owner; }
        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() =>
            Enumerable.Range(0, _owner.Dynamic.Count).Select(i => new DynamicBlockReferenceProperty(_owner, i)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        private Point3d _position;
        private ObjectId _block, _dynamicBlock;
        private double _rotation;
        private Scale3d _scale = new Scale3d(1);
        private Vector3d _normal = Vector3d.ZAxis;
        internal List<ObjectId> Attributes = new List<ObjectId>();
        internal List<DynamicPropertyData> Dynamic = new List<DynamicPropertyData>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            _position = position; _block = blockTableRecord;
            if (blockTableRecord.Target is BlockTableRecord btr && btr.DynamicProperties.Count > 0)
            {
                _dynamicBlock = blockTableRecord;
                Dynamic = btr.DynamicProperties.Select(d => (DynamicPropertyData)d.CopyValue()).ToList();
            }
        }

        public Point3d Position { get => _position; set => Set(ref _position, value); }
        public double Rotation { get => _rotation; set => Set(ref _rotation, value); }
        public Scale3d ScaleFactors { get => _scale; set => Set(ref _scale, value); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }
        public ObjectId BlockTableRecord { get => _block; set => Set(ref _block, value); }
        public string Name => _block.Target is BlockTableRecord b ? b.Name : "";
        public bool IsDynamicBlock => Dynamic.Count > 0;
        public ObjectId DynamicBlockTableRecord => _dynamicBlock.IsNull ? _block : _dynamicBlock;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new DynamicBlockReferencePropertyCollection(this);

        public Matrix3d BlockTransform
        {
            get
            {
                var origin = _block.Target is BlockTableRecord b ? b.Origin : Point3d.Origin;
                var scale = Matrix3d.FromArray(new double[] { _scale.X, 0, 0, 0, 0, _scale.Y, 0, 0, 0, 0, _scale.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(_position.GetAsVector()) * Matrix3d.PlaneToWorld(_normal)
                    * Matrix3d.Rotation(_rotation, Vector3d.ZAxis, Point3d.Origin) * scale * Matrix3d.Displacement(-origin.GetAsVector());
            }
        }

        /// <summary>Makes the reference point at an anonymous copy of its block and drops the dynamic properties.</summary>
        public void ConvertToStaticBlock()
        {
            if (!IsDynamicBlock) throw new Runtime.Exception(ErrorStatus.NotApplicable);
            BeginWrite();
            var db = Link.Database;
            var source = (BlockTableRecord)_block.Target;
            var table = db.Writable<BlockTable>(db.BlockTableId);
            var n = 1;
            while (table.Has("*U" + n)) n++;
            var copy = new BlockTableRecord { Name = "*U" + n, Origin = source.Origin, Units = source.Units };
            table.Add(copy);
            foreach (var id in source.Entities.Where(id => !id.IsErased))
                copy.AppendEntity((Entity)((Entity)id.Target).Clone());
            _dynamicBlock = _block;
            _block = copy.ObjectId;
            Dynamic = new List<DynamicPropertyData>();
        }

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(Attributes);

        internal IEnumerable<Entity> Parts()
        {
            if (_block.Target is not BlockTableRecord b) yield break;
            var m = BlockTransform;
            foreach (var id in b.Entities)
                if (id.Target is Entity e && !e.IsErased && e.Visible && e is not AttributeDefinition { Constant: false })
                    yield return e.GetTransformedCopy(m);
        }

        internal override IEnumerable<Piece> Pieces() =>
            Parts().SelectMany(e => e.Pieces()).Concat(Attributes.Select(id => id.Target).OfType<Entity>().Where(a => !a.IsErased && a.Visible).SelectMany(a => a.Pieces()));

        internal override IEnumerable<Point3d> ExtentPoints() =>
            Parts().Concat(Attributes.Select(id => id.Target).OfType<AttributeReference>().Where(a => !a.IsErased && a.Visible && !a.Invisible))
                .SelectMany(e => { try { var x = e.GeometricExtents; return new[] { x.MinPoint, x.MaxPoint }; } catch (Runtime.Exception) { return Array.Empty<Point3d>(); } });

        public override void Explode(DBObjectCollection entitySet)
        {
            if (_block.Target is not BlockTableRecord b) return;
            var m = BlockTransform;
            foreach (var id in b.Entities)
                if (id.Target is Entity e && !e.IsErased) entitySet.Add(e.GetTransformedCopy(m));
        }

        internal override void Transform(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(m);
            var s = m.GetScale();
            _position = _position.TransformBy(m);
            _rotation = PieceMath.Norm(PieceMath.Angle(x));
            _scale = new Scale3d(_scale.X * s, _scale.Y * s, _scale.Z * s);
            foreach (var id in Attributes)
                if (id.Target is AttributeReference a)
                {
                    var loading = a.Database.Loading;
                    if (a.IsWriteEnabled || Link is null) a.Transform(m);
                    else { a.Database.Loading = true; a.Transform(m); a.Database.Loading = loading; }
                }
        }
    }


    public sealed class Solid : Entity
    {
        private Point3d[] _p = new Point3d[4];
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) { _p = new[] { pointer1, pointer2, pointer3, pointer3 }; }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _p = new[] { pointer1, pointer2, pointer3, pointer4 }; }
        public Point3d GetPointAt(short index) => index >= 0 && index < 4 ? _p[index] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        // Solid corners go 1-2-4-3 around the outline.
        internal override IEnumerable<Piece> Pieces() => PieceMath.Outline(new[] { _p[0], _p[1], _p[3], _p[2] });
        internal override void Transform(Matrix3d m) => _p = _p.Select(p => p.TransformBy(m)).ToArray();
    }

    [Flags]
    public enum HatchLoopTypes { External = 1, Polyline = 2 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1 }

    internal sealed class HatchLoopData : ICopyable
    {
        public HatchLoopTypes Type;
        public List<BulgeVertex> Vertices = new List<BulgeVertex>();
        public object CopyValue() => new HatchLoopData { Type = Type, Vertices = Vertices.ToList() };
    }

    public sealed class HatchLoop
    {
        internal HatchLoop(HatchLoopData data) { LoopType = data.Type; Polyline = new BulgeVertexCollection(data.Vertices); }
        public HatchLoopTypes LoopType { get; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public BulgeVertexCollection Polyline { get; }
    }

    public sealed class Hatch : Entity
    {
        private List<HatchLoopData> _loops = new List<HatchLoopData>();
        private HatchPatternType _patternType = HatchPatternType.PreDefined;
        private string _patternName = "SOLID";
        private double _patternAngle, _patternScale = 1, _patternSpace = 1, _elevation;
        private bool _patternDouble, _associative;
        private Vector3d _normal = Vector3d.ZAxis;
        private Point2d _origin;

        public Hatch() { }
        public int NumberOfLoops => _loops.Count;
        public HatchPatternType PatternType => _patternType;
        public string PatternName => _patternName;
        public double PatternAngle { get => _patternAngle; set => Set(ref _patternAngle, value); }
        public double PatternScale { get => _patternScale; set => Set(ref _patternScale, value); }
        public double PatternSpace { get => _patternSpace; set => Set(ref _patternSpace, value); }
        public bool PatternDouble { get => _patternDouble; set => Set(ref _patternDouble, value); }
        public bool Associative { get => _associative; set => Set(ref _associative, value); }
        public double Elevation { get => _elevation; set => Set(ref _elevation, value); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }
        public Point2d Origin => _origin;

        public void SetHatchPattern(HatchPatternType patType, string patName) { BeginWrite(); _patternType = patType; _patternName = patName ?? ""; }

        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            if (vertices.Count < 2) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            BeginWrite();
            var v = vertices.Select((p, i) => new BulgeVertex(p, bulges is not null && i < bulges.Count ? bulges[i] : 0)).ToList();
            // A closing vertex equal to the first is kept out, the loop is closed anyway.
            if (v.Count > 2 && v[^1].Vertex.IsEqualTo(v[0].Vertex)) v.RemoveAt(v.Count - 1);
            _loops.Add(new HatchLoopData { Type = loopType | HatchLoopTypes.Polyline, Vertices = v });
        }

        public HatchLoop GetLoopAt(int loopIndex) => loopIndex >= 0 && loopIndex < _loops.Count ? new HatchLoop(_loops[loopIndex]) : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        /// <summary>
        /// In this stub EvaluateHatch only checks that a loop exists and builds no pattern lines,
        /// unlike AutoCAD, which computes the hatch's fill.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { if (_loops.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Hatch has no loops."); }

        private Point3d To3d(Point2d p) => new Point3d(p.X, p.Y, _elevation).TransformBy(Matrix3d.PlaneToWorld(_normal));
        internal override IEnumerable<Piece> Pieces() => _loops.SelectMany(l => Bulge.Pieces(l.Vertices, true, To3d));

        internal override void Transform(Matrix3d m)
        {
            var toPlane = Matrix3d.WorldToPlane(_normal);
            var mirror = m.IsMirroring;
            Point2d Map(Point2d p) { var q = To3d(p).TransformBy(m).TransformBy(toPlane); return new Point2d(q.X, q.Y); }
            _loops = _loops.Select(l => new HatchLoopData { Type = l.Type, Vertices = l.Vertices.Select(v => new BulgeVertex(Map(v.Vertex), mirror ? -v.Bulge : v.Bulge)).ToList() }).ToList();
            _origin = Map(_origin);
            _patternScale *= m.GetScale();
        }
    }
}
