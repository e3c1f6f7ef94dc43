/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Entity (layer,
 * linetype, colour, extents, transforms, intersections through plain line/arc pieces) and the curves:
 * Line, Arc, Circle, Polyline, Ellipse, Spline, Xline, Ray and DBPoint, with parameters, derivatives,
 * closest points and offsets. Geometry is treated in the XY plane of the curve's normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A line segment or circular arc (counter-clockwise from A0 to A1) in world XY, for extents and intersections.</summary>
    internal readonly struct Piece
    {
        public readonly bool IsArc;
        public readonly Point3d P0, P1, C;
        public readonly double R, A0, A1;
        private Piece(bool arc, Point3d p0, Point3d p1, Point3d c, double r, double a0, double a1) { IsArc = arc; P0 = p0; P1 = p1; C = c; R = r; A0 = a0; A1 = a1; }
        public static Piece Seg(Point3d a, Point3d b) => new Piece(false, a, b, default, 0, 0, 0);
        public static Piece Arc(Point3d c, double r, double a0, double a1)
        {
            while (a1 <= a0) a1 += 2 * Math.PI;
            return new Piece(true, At(c, r, a0), At(c, r, a1), c, r, a0, a1);
        }
        public static Point3d At(Point3d c, double r, double a) => new Point3d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a), c.Z);
        public bool Covers(double angle)
        {
            var a = angle;
            while (a < A0 - 1e-12) a += 2 * Math.PI;
            while (a > A0 + 2 * Math.PI) a -= 2 * Math.PI;
            return a <= A1 + 1e-9;
        }
        public IEnumerable<Point3d> Bounds()
        {
            yield return P0; yield return P1;
            if (!IsArc) yield break;
            for (var k = 0; k < 4; k++) if (Covers(k * Math.PI / 2)) yield return At(C, R, k * Math.PI / 2);
        }
    }

    internal static class PieceMath
    {
        public static IEnumerable<Point3d> Intersect(Piece a, Piece b, bool extendA, bool extendB)
        {
            if (!a.IsArc && !b.IsArc) return SegSeg(a, b, extendA, extendB);
            if (a.IsArc && b.IsArc) return ArcArc(a, b);
            return a.IsArc ? SegArc(b, a, extendB) : SegArc(a, b, extendA);
        }

        private static IEnumerable<Point3d> SegSeg(Piece a, Piece b, bool ea, bool eb)
        {
            double x1 = a.P0.X, y1 = a.P0.Y, dx1 = a.P1.X - x1, dy1 = a.P1.Y - y1;
            double x2 = b.P0.X, y2 = b.P0.Y, dx2 = b.P1.X - x2, dy2 = b.P1.Y - y2;
            var den = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(den) < 1e-14) yield break;
            var t = ((x2 - x1) * dy2 - (y2 - y1) * dx2) / den;
            var u = ((x2 - x1) * dy1 - (y2 - y1) * dx1) / den;
            const double e = 1e-9;
            if ((ea || t >= -e && t <= 1 + e) && (eb || u >= -e && u <= 1 + e))
                yield return new Point3d(x1 + t * dx1, y1 + t * dy1, a.P0.Z + t * (a.P1.Z - a.P0.Z));
        }

        private static IEnumerable<Point3d> SegArc(Piece s, Piece c, bool extend)
        {
            double dx = s.P1.X - s.P0.X, dy = s.P1.Y - s.P0.Y, fx = s.P0.X - c.C.X, fy = s.P0.Y - c.C.Y;
            double A = dx * dx + dy * dy, B = 2 * (fx * dx + fy * dy), C = fx * fx + fy * fy - c.R * c.R;
            var disc = B * B - 4 * A * C;
            if (A < 1e-20 || disc < -1e-12) yield break;
            disc = Math.Sqrt(Math.Max(0, disc));
            var ts = disc < 1e-12 ? new[] { -B / (2 * A) } : new[] { (-B - disc) / (2 * A), (-B + disc) / (2 * A) };
            foreach (var t in ts)
            {
                if (!extend && (t < -1e-9 || t > 1 + 1e-9)) continue;
                var p = new Point3d(s.P0.X + t * dx, s.P0.Y + t * dy, s.P0.Z);
                if (c.Covers(Math.Atan2(p.Y - c.C.Y, p.X - c.C.X))) yield return p;
            }
        }

        private static IEnumerable<Point3d> ArcArc(Piece a, Piece b)
        {
            double dx = b.C.X - a.C.X, dy = b.C.Y - a.C.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-12 || d > a.R + b.R + 1e-9 || d < Math.Abs(a.R - b.R) - 1e-9) yield break;
            var l = (a.R * a.R - b.R * b.R + d * d) / (2 * d);
            var h = Math.Sqrt(Math.Max(0, a.R * a.R - l * l));
            double mx = a.C.X + l * dx / d, my = a.C.Y + l * dy / d;
            var pts = h < 1e-12 ? new[] { new Point3d(mx, my, a.C.Z) }
                : new[] { new Point3d(mx + h * dy / d, my - h * dx / d, a.C.Z), new Point3d(mx - h * dy / d, my + h * dx / d, a.C.Z) };
            foreach (var p in pts)
                if (a.Covers(Math.Atan2(p.Y - a.C.Y, p.X - a.C.X)) && b.Covers(Math.Atan2(p.Y - b.C.Y, p.X - b.C.X))) yield return p;
        }

        /// <summary>Rough width of a text string in drawing units (CJK full width, others 0.7 of the height).</summary>
        public static double TextWidth(string text, double height, double widthFactor)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var s = text.Replace("%%c", "c").Replace("%%C", "c").Replace("%%d", "d").Replace("%%D", "d").Replace("%%p", "p").Replace("%%P", "p");
            double w = 0;
            foreach (var ch in s) w += ch >= 0x2E80 ? 1.0 : ch == ' ' ? 0.5 : 0.7;
            return w * height * (widthFactor <= 0 ? 1 : widthFactor);
        }

        /// <summary>A rotated text box: left-bottom corner, width, height, angle.</summary>
        public static Point3d[] Box(Point3d origin, double width, double height, double rotation)
        {
            var x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
            var y = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0);
            return new[] { origin, origin + x * width, origin + x * width + y * height, origin + y * height };
        }

        public static IEnumerable<Piece> Outline(Point3d[] corners)
        {
            for (var i = 0; i < corners.Length; i++) yield return Piece.Seg(corners[i], corners[(i + 1) % corners.Length]);
        }

        public static double Angle(Vector3d v) => Math.Atan2(v.Y, v.X);
        public static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
    }

    public abstract class Entity : DBObject
    {
        private ObjectId _layerId, _linetypeId;
        private string _layerName = "0", _linetypeName = "ByLayer";
        private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        private LineWeight _lineWeight = LineWeight.ByLayer;
        private double _linetypeScale = 1;
        private Transparency _transparency = new Transparency(TransparencyMethod.ByLayer);
        private bool _visible = true;

        private Database Resolver => Database ?? HostApplicationServices.WorkingDatabase;

        private static ObjectId Lookup(Database db, ObjectId tableId, string name, bool required)
        {
            if (db is null || tableId.IsNull) return ObjectId.Null;
            var record = ((SymbolTable)tableId.Target).Find(name);
            if (record is null && required) throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);
            return record?.ObjectId ?? ObjectId.Null;
        }

        public string Layer
        {
            get => _layerId.Target is LayerTableRecord r ? r.Name : _layerName;
            set { var id = Lookup(Resolver, Resolver?.LayerTableId ?? ObjectId.Null, value, Database is not null); BeginWrite(); _layerName = value; _layerId = id; }
        }

        public ObjectId LayerId
        {
            get => _layerId.IsNull && Database is not null ? Lookup(Database, Database.LayerTableId, _layerName, false) : _layerId;
            set { if (value.Target is not LayerTableRecord r) throw new Runtime.Exception(ErrorStatus.InvalidInput); BeginWrite(); _layerId = value; _layerName = r.Name; }
        }

        public string Linetype
        {
            get => _linetypeId.Target is LinetypeTableRecord r ? r.Name : _linetypeName;
            set { var id = Lookup(Resolver, Resolver?.LinetypeTableId ?? ObjectId.Null, value, Database is not null); BeginWrite(); _linetypeName = value; _linetypeId = id; }
        }

        public ObjectId LinetypeId
        {
            get => _linetypeId.IsNull && Database is not null ? Lookup(Database, Database.LinetypeTableId, _linetypeName, false) : _linetypeId;
            set { if (value.Target is not LinetypeTableRecord r) throw new Runtime.Exception(ErrorStatus.InvalidInput); BeginWrite(); _linetypeId = value; _linetypeName = r.Name; }
        }

        public Color Color { get => _color; set => Set(ref _color, value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256)); }
        public int ColorIndex
        {
            get => _color.ColorIndex;
            set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value);
        }
        public LineWeight LineWeight { get => _lineWeight; set => Set(ref _lineWeight, value); }
        public double LinetypeScale { get => _linetypeScale; set => Set(ref _linetypeScale, value); }
        public Transparency Transparency { get => _transparency; set => Set(ref _transparency, value); }
        public bool Visible { get => _visible; set => Set(ref _visible, value); }
        public void SetDatabaseDefaults(Database db)
        {
            if (db is null) return;
            // This stub always resets colour, linetype, lineweight and linetype scale to ByLayer
            // or 1, and takes only the layer from the database. AutoCAD's SetDatabaseDefaults
            // copies the database's current colour, linetype, lineweight, linetype scale and
            // similar settings.
            BeginWrite();
            _layerId = db.Clayer; _layerName = ((SymbolTableRecord)db.Clayer.Target).Name;
            _linetypeId = db.ByLayerLinetype; _linetypeName = "ByLayer";
            _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            _lineWeight = LineWeight.ByLayer;
            _linetypeScale = 1;
            OnDefaults(db);
        }

        internal virtual void OnDefaults(Database db) { }

        internal override void OnAppended(Database db)
        {
            if (_layerId.IsNull || _layerId.Database != db)
                _layerId = Lookup(db, db.LayerTableId, _layerName, false) is { IsNull: false } l ? l : db.Clayer;
            _layerName = ((SymbolTableRecord)_layerId.Target).Name;
            if (_linetypeId.IsNull || _linetypeId.Database != db)
                _linetypeId = Lookup(db, db.LinetypeTableId, _linetypeName, false) is { IsNull: false } t ? t : db.ByLayerLinetype;
            _linetypeName = ((SymbolTableRecord)_linetypeId.Target).Name;
        }

        /// <summary>Plain line/arc pieces of the entity in world coordinates.</summary>
        internal abstract IEnumerable<Piece> Pieces();
        internal virtual IEnumerable<Point3d> ExtentPoints() => Pieces().SelectMany(p => p.Bounds());

        public Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());

        internal abstract void Transform(Matrix3d m);

        public void TransformBy(Matrix3d transform) { BeginWrite(); Transform(transform); }

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Clone();
            copy.Transform(transform);
            return copy;
        }

        /// <summary>Breaks the entity into simpler entities outside the database.</summary>
        public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be exploded.");

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            var extendThis = intersectType is Intersect.ExtendThis or Intersect.ExtendBoth;
            var extendOther = intersectType is Intersect.ExtendArgument or Intersect.ExtendBoth;
            var mine = Pieces().ToList();
            var theirs = entityPointer.Pieces().ToList();
            foreach (var a in mine)
                foreach (var b in theirs)
                    foreach (var p in PieceMath.Intersect(a, b, extendThis && mine.Count == 1, extendOther && theirs.Count == 1))
                        if (!points.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-9)) points.Add(p);
        }

        internal Entity Styled(Entity piece)
        {
            piece._layerId = _layerId; piece._layerName = _layerName; piece._linetypeId = _linetypeId; piece._linetypeName = _linetypeName;
            piece._color = _color; piece._lineWeight = _lineWeight; piece._linetypeScale = _linetypeScale; piece._transparency = _transparency;
            return piece;
        }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public virtual bool Closed { get => false; set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }

        public abstract Point3d GetPointAtParameter(double value);

        public virtual Vector3d GetFirstDerivative(double value)
        {
            var span = EndParam - StartParam;
            var h = Math.Max(1e-7, Math.Abs(span) * 1e-7);
            double a = Math.Max(StartParam, value - h), b = Math.Min(EndParam, value + h);
            if (b <= a) return new Vector3d(0, 0, 0);
            return (GetPointAtParameter(b) - GetPointAtParameter(a)) / (b - a);
        }

        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        /// <summary>Parameter of a point on the curve; eInvalidInput when the point is not on it.</summary>
        public virtual double GetParameterAtPoint(Point3d point)
        {
            var t = ClosestParameter(point, false);
            if (GetPointAtParameter(t).DistanceTo(point) > 1e-6 * Math.Max(1, point.GetAsVector().Length)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Point is not on the curve.");
            return t;
        }

        public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => GetPointAtParameter(ClosestParameter(givenPoint, extend));

        /// <summary>Closest parameter by sampling and refinement (curves with a closed form override it).</summary>
        internal virtual double ClosestParameter(Point3d p, bool extend)
        {
            // The extend flag is never read here, so the result always stays within StartParam to
            // EndParam. AutoCAD's GetClosestPointTo extends the curve when extend is true.
            double s = StartParam, e = EndParam, best = s, bestD = double.MaxValue;
            const int n = 400;
            for (var i = 0; i <= n; i++)
            {
                var t = s + (e - s) * i / n;
                var d = GetPointAtParameter(t).DistanceTo(p);
                if (d < bestD) { bestD = d; best = t; }
            }
            var step = (e - s) / n;
            for (var k = 0; k < 60; k++)
            {
                double l = Math.Max(s, best - step), r = Math.Min(e, best + step);
                double dl = GetPointAtParameter(l).DistanceTo(p), dr = GetPointAtParameter(r).DistanceTo(p);
                if (dl < bestD) { bestD = dl; best = l; } else if (dr < bestD) { bestD = dr; best = r; } else step /= 2;
            }
            return best;
        }

        /// <summary>Offset copies; positive distances go to the right of the direction of travel (outward for circles and arcs).</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        internal IEnumerable<Piece> Sampled(int n)
        {
            var prev = GetPointAtParameter(StartParam);
            for (var i = 1; i <= n; i++)
            {
                var p = GetPointAtParameter(StartParam + (EndParam - StartParam) * i / n);
                yield return Piece.Seg(prev, p);
                prev = p;
            }
        }
    }

    public sealed class Line : Curve
    {
        private Point3d _start, _end;
        private double _thickness;
        /// <summary>
        /// The normal is stored and follows TransformBy, but this stub exposes no property for it.
        /// AutoCAD's Line has a public Normal property.
        /// </summary>
        private Vector3d _normal = Vector3d.ZAxis;
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

        public override Point3d StartPoint { get => _start; set => Set(ref _start, value); }
        public override Point3d EndPoint { get => _end; set => Set(ref _end, value); }
        public double Thickness { get => _thickness; set => Set(ref _thickness, value); }
        public double Length => _start.DistanceTo(_end);
        public Vector3d Delta => _end - _start;
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double value) => Length == 0 ? _start : _start + Delta.GetNormal() * value;
        public override Vector3d GetFirstDerivative(double value) => Delta.GetNormal();
        internal override double ClosestParameter(Point3d p, bool extend)
        {
            if (Length == 0) return 0;
            var t = (p - _start).DotProduct(Delta.GetNormal());
            return extend ? t : Math.Max(0, Math.Min(Length, t));
        }
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            var side = Delta.GetNormal().CrossProduct(Vector3d.ZAxis) * d;
            var c = new DBObjectCollection();
            c.Add(Styled(new Line(_start + side, _end + side)));
            return c;
        }
        internal override IEnumerable<Piece> Pieces() { yield return Piece.Seg(_start, _end); }
        internal override void Transform(Matrix3d m) { _start = _start.TransformBy(m); _end = _end.TransformBy(m); _normal = _normal.TransformBy(m).GetNormal(); }
    }

    /// <summary>Points on a circle in the plane of a normal, and angles of points in that plane.</summary>
    internal static class CircleMath
    {
        public static Point3d On(Point3d center, Vector3d normal, double radius, double angle) =>
            center + new Vector3d(Math.Cos(angle), Math.Sin(angle), 0).TransformBy(Matrix3d.PlaneToWorld(normal)) * radius;
        public static double AngleOf(Point3d center, Vector3d normal, Point3d p) =>
            PieceMath.Norm(PieceMath.Angle((p - center).TransformBy(Matrix3d.WorldToPlane(normal))));
        public static Vector3d Tangent(Vector3d normal, double radius, double angle) =>
            new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0).TransformBy(Matrix3d.PlaneToWorld(normal)) * radius;
    }

    public sealed class Circle : Curve
    {
        private Point3d _center;
        private double _radius, _thickness;
        private Vector3d _normal = Vector3d.ZAxis;
        public Circle(Point3d center, Vector3d normal, double radius) { _center = center; _normal = normal.GetNormal(); _radius = radius; }

        public Point3d Center { get => _center; set => Set(ref _center, value); }
        public double Radius { get => _radius; set { if (value <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput); Set(ref _radius, value); } }
        public double Thickness { get => _thickness; set => Set(ref _thickness, value); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }
        public override bool Closed => true;
        public override double EndParam => 2 * Math.PI;

        public override Point3d GetPointAtParameter(double value) => CircleMath.On(_center, _normal, _radius, value);
        public override Vector3d GetFirstDerivative(double value) => CircleMath.Tangent(_normal, _radius, value);
        internal override double ClosestParameter(Point3d p, bool extend) => CircleMath.AngleOf(_center, _normal, p);
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (_radius + d <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Offset collapses the circle.");
            var c = new DBObjectCollection();
            c.Add(Styled(new Circle(_center, _normal, _radius + d)));
            return c;
        }
        internal override IEnumerable<Piece> Pieces() { yield return Piece.Arc(_center, _radius, 0, 2 * Math.PI); }
        internal override void Transform(Matrix3d m)
        {
            // A non-uniform scale is accepted here, and the radius is taken from the one
            // transformed point at parameter 0. AutoCAD refuses to scale a circle non-uniformly
            // and raises an error instead.
            var edge = GetPointAtParameter(0).TransformBy(m);
            _center = _center.TransformBy(m);
            _normal = _normal.TransformBy(m).GetNormal();
            _radius = edge.DistanceTo(_center);
        }
    }

    public sealed class Arc : Curve
    {
        private Point3d _center;
        private double _radius, _thickness, _startAngle, _endAngle;
        private Vector3d _normal = Vector3d.ZAxis;
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { _center = center; _normal = normal.GetNormal(); _radius = radius; _startAngle = PieceMath.Norm(startAngle); _endAngle = PieceMath.Norm(endAngle); }

        public Point3d Center { get => _center; set => Set(ref _center, value); }
        public double Radius { get => _radius; set { if (value <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput); Set(ref _radius, value); } }
        public double Thickness { get => _thickness; set => Set(ref _thickness, value); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }
        public double StartAngle { get => _startAngle; set => Set(ref _startAngle, PieceMath.Norm(value)); }
        public double EndAngle { get => _endAngle; set => Set(ref _endAngle, PieceMath.Norm(value)); }
        public double TotalAngle { get { var t = _endAngle - _startAngle; return t <= 0 ? t + 2 * Math.PI : t; } }
        public override double StartParam => _startAngle;
        public override double EndParam => _startAngle + TotalAngle;
        public override Point3d GetPointAtParameter(double value) => CircleMath.On(_center, _normal, _radius, value);
        public override Vector3d GetFirstDerivative(double value) => CircleMath.Tangent(_normal, _radius, value);
        internal override double ClosestParameter(Point3d p, bool extend)
        {
            var a = CircleMath.AngleOf(_center, _normal, p);
            while (a < _startAngle) a += 2 * Math.PI;
            if (a <= EndParam || extend) return a;
            return GetPointAtParameter(_startAngle).DistanceTo(p) <= GetPointAtParameter(EndParam).DistanceTo(p) ? _startAngle : EndParam;
        }
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (_radius + d <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Offset collapses the arc.");
            var c = new DBObjectCollection();
            c.Add(Styled(new Arc(_center, _normal, _radius + d, _startAngle, _endAngle)));
            return c;
        }
        internal override IEnumerable<Piece> Pieces()
        {
            if (_normal.Z >= 0) yield return Piece.Arc(_center, _radius, _startAngle, EndParam);
            else yield return Piece.Arc(_center, _radius, Math.PI - EndParam, Math.PI - _startAngle);
        }
        internal override void Transform(Matrix3d m)
        {
            // As with Circle, a non-uniform scale is not rejected. The radius comes from the
            // transformed start point alone, while AutoCAD refuses such a transform on an arc.
            var s = GetPointAtParameter(_startAngle).TransformBy(m);
            var e = GetPointAtParameter(_endAngle).TransformBy(m);
            _center = _center.TransformBy(m);
            _radius = s.DistanceTo(_center);
            _normal = _normal.TransformBy(m).GetNormal();
            if (m.IsMirroring) (s, e) = (e, s);
            _startAngle = CircleMath.AngleOf(_center, _normal, s); _endAngle = CircleMath.AngleOf(_center, _normal, e);
        }
    }

    public sealed class Ellipse : Curve
    {
        private Point3d _center;
        private Vector3d _normal = Vector3d.ZAxis, _majorAxis = Vector3d.XAxis;
        private double _ratio = 1, _startAngle, _endAngle = 2 * Math.PI;
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            _center = center; _normal = unitNormal.GetNormal(); _majorAxis = majorAxis; _ratio = radiusRatio; _startAngle = startAngle; _endAngle = endAngle;
            if (_endAngle <= _startAngle) _endAngle += 2 * Math.PI;
        }

        public Point3d Center { get => _center; set => Set(ref _center, value); }
        public Vector3d Normal => _normal;
        public Vector3d MinorAxis => _normal.CrossProduct(_majorAxis) * _ratio;
        public double MajorRadius => _majorAxis.Length;
        public override bool Closed => Math.Abs(_endAngle - _startAngle - 2 * Math.PI) < 1e-12;
        public override double StartParam => _startAngle;
        public override double EndParam => _endAngle;
        public override Point3d GetPointAtParameter(double value) => _center + _majorAxis * Math.Cos(value) + MinorAxis * Math.Sin(value);
        public override Vector3d GetFirstDerivative(double value) => _majorAxis * -Math.Sin(value) + MinorAxis * Math.Cos(value);
        internal override IEnumerable<Piece> Pieces() => Sampled(96);
        internal override void Transform(Matrix3d m)
        {
            var minor = (_center + MinorAxis).TransformBy(m);
            _center = _center.TransformBy(m);
            var major = _majorAxis.TransformBy(m);
            _normal = major.CrossProduct(minor - _center).GetNormal();
            _ratio = (minor - _center).Length / major.Length;
            _majorAxis = major;
        }
    }

    public sealed class Spline : Curve
    {
        private List<Point3d> _fit = new List<Point3d>();
        private bool _periodic;
        private int _degree = 3;
        private double _fitTolerance;
        private KnotParameterizationEnum _knots = KnotParameterizationEnum.Chord;
        public Spline(Point3dCollection point, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
        {
            // Degree, knot parameterization and fit tolerance are stored but do not affect the
            // shape in this stub, which always passes exactly through every fit point. AutoCAD
            // builds a curve of the given degree that may depart from the fit points by up to the
            // tolerance.
            _fit = point.Cast<Point3d>().ToList(); _periodic = periodic; _knots = knotParam; _degree = degree; _fitTolerance = fitTolerance;
            if (_fit.Count < 2) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A spline needs two fit points.");
        }
        public override bool Closed => _periodic;
        public override double EndParam => _periodic ? _fit.Count : _fit.Count - 1;

        /// <summary>Catmull-Rom through the fit points, parameter i at fit point i.</summary>
        public override Point3d GetPointAtParameter(double value)
        {
            var n = _fit.Count;
            Point3d P(int i) => _periodic ? _fit[((i % n) + n) % n] : _fit[Math.Max(0, Math.Min(n - 1, i))];
            var t = Math.Max(StartParam, Math.Min(EndParam, value));
            var k = (int)Math.Floor(t);
            if (k >= (int)EndParam) k = (int)EndParam - 1;
            var u = t - k;
            Point3d p0 = P(k - 1), p1 = P(k), p2 = P(k + 1), p3 = P(k + 2);
            Vector3d v0 = p0.GetAsVector(), v1 = p1.GetAsVector(), v2 = p2.GetAsVector(), v3 = p3.GetAsVector();
            var r = (v1 * 2 + (v2 - v0) * u + (v0 * 2 - v1 * 5 + v2 * 4 - v3) * (u * u) + (v1 * 3 - v0 - v2 * 3 + v3) * (u * u * u)) * 0.5;
            return new Point3d(r.X, r.Y, r.Z);
        }
        internal override IEnumerable<Piece> Pieces() => Sampled(Math.Max(16, _fit.Count * 16));
        internal override void Transform(Matrix3d m) => _fit = _fit.Select(p => p.TransformBy(m)).ToList();
    }

    public sealed class Xline : Curve
    {
        private Point3d _base;
        private Vector3d _dir = Vector3d.XAxis;
        public Point3d BasePoint { get => _base; set => Set(ref _base, value); }
        public Vector3d UnitDir { get => _dir; set => Set(ref _dir, value.GetNormal()); }
        public override double StartParam => -1e9;
        public override double EndParam => 1e9;
        public override Point3d GetPointAtParameter(double value) => _base + _dir * value;
        internal override double ClosestParameter(Point3d p, bool extend) => (p - _base).DotProduct(_dir);
        internal override IEnumerable<Piece> Pieces() { yield return Piece.Seg(_base - _dir * 1e9, _base + _dir * 1e9); }
        internal override IEnumerable<Point3d> ExtentPoints() => throw new Runtime.Exception(ErrorStatus.InvalidInput, "An xline has no extents.");
        internal override void Transform(Matrix3d m) { var s = (_base + _dir).TransformBy(m); _base = _base.TransformBy(m); _dir = (s - _base).GetNormal(); }
    }

    public sealed class Ray : Curve
    {
        private Point3d _base;
        private Vector3d _dir = Vector3d.XAxis;
        /// <summary>
        /// This stub's Ray offers no BasePoint or UnitDir property, so a new ray starts at the
        /// origin along X unless TransformBy moves it. AutoCAD's Ray exposes BasePoint, UnitDir and
        /// SecondPoint for setting it.
        /// </summary>
        public override double EndParam => 1e9;
        public override Point3d GetPointAtParameter(double value) => _base + _dir * value;
        internal override IEnumerable<Piece> Pieces() { yield return Piece.Seg(_base, _base + _dir * 1e9); }
        internal override IEnumerable<Point3d> ExtentPoints() => throw new Runtime.Exception(ErrorStatus.InvalidInput, "A ray has no extents.");
        internal override void Transform(Matrix3d m) { var s = (_base + _dir).TransformBy(m); _base = _base.TransformBy(m); _dir = (s - _base).GetNormal(); }
    }

    public sealed class DBPoint : Entity
    {
        private Point3d _position;
        private double _thickness;
        public DBPoint(Point3d position) { _position = position; }
        public Point3d Position { get => _position; set => Set(ref _position, value); }
        public double Thickness { get => _thickness; set => Set(ref _thickness, value); }
        internal override IEnumerable<Piece> Pieces() { yield return Piece.Seg(_position, _position); }
        internal override void Transform(Matrix3d m) => _position = _position.TransformBy(m);
    }

    public readonly struct BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; }
        public double Bulge { get; }
    }

    public sealed class BulgeVertexCollection : GeometryList<BulgeVertex>
    {
        public BulgeVertexCollection() { }
        internal BulgeVertexCollection(IEnumerable<BulgeVertex> items) : base(items) { }
    }

    internal readonly struct PolyVertex
    {
        public PolyVertex(Point2d point, double bulge, double startWidth, double endWidth) { Point = point; Bulge = bulge; StartWidth = startWidth; EndWidth = endWidth; }
        public Point2d Point { get; }
        public double Bulge { get; }
        public double StartWidth { get; }
        public double EndWidth { get; }
    }

    /// <summary>Shared bulge geometry for polylines and hatch loops (2d, in the plane's own coordinates).</summary>
    internal static class Bulge
    {
        public static (Point2d Center, double Radius, double A0, double A1) Arc(Point2d a, Point2d b, double bulge)
        {
            var theta = 4 * Math.Atan(bulge);
            var chord = a.GetDistanceTo(b);
            var r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            var h = r * Math.Cos(Math.Abs(theta) / 2);
            double nx = -(b.Y - a.Y) / chord, ny = (b.X - a.X) / chord;
            var sign = bulge > 0 ? 1 : -1;
            if (Math.Abs(theta) > Math.PI) h = -h;
            var c = new Point2d(mx + sign * nx * h, my + sign * ny * h);
            var a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
            var a1 = Math.Atan2(b.Y - c.Y, b.X - c.X);
            return (c, Math.Abs(r), a0, a1);
        }

        public static IEnumerable<Piece> Pieces(IReadOnlyList<BulgeVertex> v, bool closed, Func<Point2d, Point3d> to3d)
        {
            var n = v.Count;
            var segs = closed ? n : n - 1;
            for (var i = 0; i < segs; i++)
            {
                var a = v[i]; var b = v[(i + 1) % n];
                if (Math.Abs(a.Bulge) < 1e-12 || a.Vertex.GetDistanceTo(b.Vertex) < 1e-12) yield return Piece.Seg(to3d(a.Vertex), to3d(b.Vertex));
                else
                {
                    var (c, r, a0, a1) = Arc(a.Vertex, b.Vertex, a.Bulge);
                    var cc = to3d(c);
                    yield return a.Bulge > 0 ? Piece.Arc(cc, r, a0, a1) : Piece.Arc(cc, r, a1, a0);
                }
            }
        }
    }

    public sealed class Polyline : Curve
    {
        private List<PolyVertex> _v = new List<PolyVertex>();
        private bool _closed;
        private double _elevation, _thickness;
        private Vector3d _normal = Vector3d.ZAxis;
        public Polyline() { }
        public Polyline(int vertices) { }

        public int NumberOfVertices => _v.Count;
        public override bool Closed { get => _closed; set => Set(ref _closed, value); }
        public double Elevation { get => _elevation; set => Set(ref _elevation, value); }
        public double Thickness { get => _thickness; set => Set(ref _thickness, value); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }
        public double ConstantWidth
        {
            get => _v.Count > 0 && _v.All(x => x.StartWidth == _v[0].StartWidth && x.EndWidth == _v[0].StartWidth) ? _v[0].StartWidth : 0;
            set { BeginWrite(); _v = _v.Select(x => new PolyVertex(x.Point, x.Bulge, value, value)).ToList(); }
        }

        private PolyVertex V(int i) => i >= 0 && i < _v.Count ? _v[i] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _v.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            BeginWrite(); _v.Insert(index, new PolyVertex(pt, bulge, startWidth, endWidth));
        }
        public Point2d GetPoint2dAt(int index) => V(index).Point;
        public Point3d GetPoint3dAt(int index) => To3d(V(index).Point);
        public void SetPointAt(int index, Point2d pt) { var x = V(index); BeginWrite(); _v[index] = new PolyVertex(pt, x.Bulge, x.StartWidth, x.EndWidth); }
        public double GetBulgeAt(int index) => V(index).Bulge;
        public double GetStartWidthAt(int index) => V(index).StartWidth;
        public double GetEndWidthAt(int index) => V(index).EndWidth;

        private Point3d To3d(Point2d p) => new Point3d(p.X, p.Y, _elevation).TransformBy(Matrix3d.PlaneToWorld(_normal));
        private Point2d To2d(Point3d p) { var q = p.TransformBy(Matrix3d.WorldToPlane(_normal)); return new Point2d(q.X, q.Y); }
        private int Segments => _closed ? _v.Count : Math.Max(0, _v.Count - 1);
        private Point2d Next(int i) => _v[(i + 1) % _v.Count].Point;

        public LineSegment2d GetLineSegment2dAt(int index)
        {
            if (index < 0 || index >= Segments || V(index).Bulge != 0) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            return new LineSegment2d(_v[index].Point, Next(index));
        }

        public CircularArc2d GetArcSegment2dAt(int index)
        {
            if (index < 0 || index >= Segments || V(index).Bulge == 0) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
            var (c, r, _, _) = Bulge.Arc(_v[index].Point, Next(index), _v[index].Bulge);
            return new CircularArc2d(c, r, _v[index].Point, Next(index), _v[index].Bulge < 0);
        }

        public override double EndParam => Segments;

        private Point2d Point2dAt(double value)
        {
            if (_v.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var t = Math.Max(0, Math.Min(Segments, value));
            var i = Math.Min((int)Math.Floor(t), Math.Max(0, Segments - 1));
            if (Segments == 0) return _v[0].Point;
            var u = t - i;
            Point2d a = _v[i].Point, b = Next(i);
            if (_v[i].Bulge == 0) return new Point2d(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
            var (c, r, a0, _) = Bulge.Arc(a, b, _v[i].Bulge);
            var ang = a0 + 4 * Math.Atan(_v[i].Bulge) * u;
            return new Point2d(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang));
        }

        public override Point3d GetPointAtParameter(double value) => To3d(Point2dAt(value));
        public override Point3d StartPoint { get => GetPoint3dAt(0); set => SetPointAt(0, To2d(value)); }
        public override Point3d EndPoint { get => _closed ? GetPoint3dAt(0) : GetPoint3dAt(_v.Count - 1); set => SetPointAt(_closed ? 0 : _v.Count - 1, To2d(value)); }

        public override Vector3d GetFirstDerivative(double value)
        {
            if (Segments == 0) return new Vector3d(0, 0, 0);
            var i = Math.Min((int)Math.Floor(Math.Max(0, value)), Segments - 1);
            Point2d a = _v[i].Point, b = Next(i);
            var m = Matrix3d.PlaneToWorld(_normal);
            if (_v[i].Bulge == 0) return new Vector3d(b.X - a.X, b.Y - a.Y, 0).TransformBy(m);
            var (c, r, a0, _) = Bulge.Arc(a, b, _v[i].Bulge);
            var sweep = 4 * Math.Atan(_v[i].Bulge);
            var ang = a0 + sweep * (value - i);
            return new Vector3d(-Math.Sin(ang) * r * sweep, Math.Cos(ang) * r * sweep, 0).TransformBy(m);
        }

        /// <summary>
        /// The extend flag is ignored, so the parameter always falls on one of the polyline's own
        /// segments. AutoCAD extends an open polyline's end segments when extend is true.
        /// </summary>
        internal override double ClosestParameter(Point3d p, bool extend)
        {
            var q = To2d(p); double best = 0, bestD = double.MaxValue;
            for (var i = 0; i < Segments; i++)
            {
                Point2d a = _v[i].Point, b = Next(i);
                double t;
                if (_v[i].Bulge == 0)
                {
                    double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                    t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / l2));
                }
                else
                {
                    var (c, _, a0, _) = Bulge.Arc(a, b, _v[i].Bulge);
                    var sweep = 4 * Math.Atan(_v[i].Bulge);
                    var ang = Math.Atan2(q.Y - c.Y, q.X - c.X) - a0;
                    if (sweep > 0) { while (ang < 0) ang += 2 * Math.PI; while (ang > 2 * Math.PI) ang -= 2 * Math.PI; }
                    else { while (ang > 0) ang -= 2 * Math.PI; while (ang < -2 * Math.PI) ang += 2 * Math.PI; }
                    t = ang / sweep;
                    if (t > 1)
                    {
                        var toStart = Point2dAt(i).GetDistanceTo(q); var toEnd = Point2dAt(i + 1).GetDistanceTo(q);
                        t = toStart <= toEnd ? 0 : 1;
                    }
                }
                var d = Point2dAt(i + t).GetDistanceTo(q);
                if (d < bestD) { bestD = d; best = i + t; }
            }
            return best;
        }

        internal IReadOnlyList<BulgeVertex> BulgeVertices => _v.Select(x => new BulgeVertex(x.Point, x.Bulge)).ToList();

        public override DBObjectCollection GetOffsetCurves(double d)
        {
            // Offsetting only shifts each vertex, keeping every bulge and width, and always
            // returns a single polyline. AutoCAD trims or splits offset results where segments
            // collapse or cross, so it can return a different number of curves.
            if (Segments == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            // Each segment moves to its right side; vertices go where neighbouring tangent lines meet.
            Vector3d Right(Vector3d t) => new Vector3d(t.Y, -t.X, 0).GetNormal() * d;
            Vector3d Tan(int seg, bool atEnd)
            {
                Point2d a = _v[seg].Point, b = Next(seg);
                if (_v[seg].Bulge == 0) return new Vector3d(b.X - a.X, b.Y - a.Y, 0);
                var (c, _, _, _) = Bulge.Arc(a, b, _v[seg].Bulge);
                var p = atEnd ? b : a;
                var radial = new Vector3d(p.X - c.X, p.Y - c.Y, 0);
                return _v[seg].Bulge > 0 ? new Vector3d(-radial.Y, radial.X, 0) : new Vector3d(radial.Y, -radial.X, 0);
            }
            var result = new Polyline { _closed = _closed, _elevation = _elevation, _normal = _normal, _thickness = _thickness };
            for (var i = 0; i < _v.Count; i++)
            {
                var prev = _closed ? (i - 1 + _v.Count) % _v.Count : i - 1;
                var p = _v[i].Point;
                Vector3d shift;
                if (i >= Segments && !_closed) shift = Right(Tan(i - 1, true));
                else if (prev < 0) shift = Right(Tan(i, false));
                else
                {
                    var t1 = Tan(prev, true).GetNormal(); var t2 = Tan(i, false).GetNormal();
                    Vector3d n1 = Right(t1), n2 = Right(t2);
                    var cos = t1.DotProduct(t2);
                    shift = cos > 1 - 1e-12 ? n1 : (n1 + n2) * (1 / (1 + cos));
                }
                result._v.Add(new PolyVertex(new Point2d(p.X + shift.X, p.Y + shift.Y), _v[i].Bulge, _v[i].StartWidth, _v[i].EndWidth));
            }
            var c = new DBObjectCollection();
            c.Add(Styled(result));
            return c;
        }

        internal override IEnumerable<Piece> Pieces()
        {
            if (_v.Count == 1) return new[] { Piece.Seg(GetPoint3dAt(0), GetPoint3dAt(0)) };
            if (_normal.IsEqualTo(Vector3d.ZAxis)) return Bulge.Pieces(BulgeVertices, _closed, To3d);
            return Sampled(Math.Max(1, Segments) * 32);
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            for (var i = 0; i < Segments; i++)
            {
                Point2d a = _v[i].Point, b = Next(i);
                if (_v[i].Bulge == 0) entitySet.Add(Styled(new Line(To3d(a), To3d(b))));
                else
                {
                    var (c, r, a0, a1) = Bulge.Arc(a, b, _v[i].Bulge);
                    var cc = To3d(c);
                    entitySet.Add(Styled(_v[i].Bulge > 0 ? new Arc(cc, _normal, r, a0, a1) : new Arc(cc, _normal, r, a1, a0)));
                }
            }
        }

        internal override void Transform(Matrix3d m)
        {
            var pts = _v.Select(x => To3d(x.Point).TransformBy(m)).ToList();
            var scale = m.GetScale();
            var mirror = m.IsMirroring;
            _normal = _normal.TransformBy(m).GetNormal();
            var first = pts.Count > 0 ? pts[0].TransformBy(Matrix3d.WorldToPlane(_normal)) : Point3d.Origin;
            _elevation = first.Z;
            _v = _v.Select((x, i) => new PolyVertex(To2d(pts[i]), mirror ? -x.Bulge : x.Bulge, x.StartWidth * scale, x.EndWidth * scale)).ToList();
        }
    }
}
