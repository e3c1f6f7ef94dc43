/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Dimensions (rotated,
 * aligned, radial, diametric) whose block is worked out from the style and overrides (extension lines,
 * dimension line, arrowheads, text), leaders, multileaders and feature control frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Dimension geometry here is rebuilt from stored points each time it is needed, with no stored
    /// block. Each style value is read first from the object's own override dictionary, then from
    /// its style record, then from the database header, and last from a fresh record. Block() feeds
    /// both Explode and Pieces, so both show the same lines, arrowheads and text.
    /// </summary>
    public abstract class Dimension : Entity
    {
        private ObjectId _style;
        private string _text = "";
        private Point3d _textPosition;
        private bool _defaultTextPosition = true;
        private double _textRotation;
        private Vector3d _normal = Vector3d.ZAxis;
        private Dictionary<string, double> _overrides = new Dictionary<string, double>();

        protected Dimension(string text, ObjectId style) { _text = text ?? ""; _style = style; }

        public ObjectId DimensionStyle { get => _style; set => Set(ref _style, value); }
        public string DimensionText { get => _text; set => Set(ref _text, value ?? ""); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }
        public double TextRotation { get => _textRotation; set => Set(ref _textRotation, value); }
        public bool UsingDefaultTextPosition { get => _defaultTextPosition; set => Set(ref _defaultTextPosition, value); }
        public Point3d TextPosition
        {
            get => _defaultTextPosition ? DefaultTextPosition() : _textPosition;
            set { BeginWrite(); _textPosition = value; _defaultTextPosition = false; }
        }

        private DimStyleTableRecord Style => _style.Target as DimStyleTableRecord ?? (Database ?? HostApplicationServices.WorkingDatabase)?.Header.DimData ?? new DimStyleTableRecord();
        private double Get(string name, Func<DimStyleTableRecord, double> fromStyle) => _overrides.TryGetValue(name, out var v) ? v : fromStyle(Style);
        private void Put(string name, double value) { BeginWrite(); _overrides[name] = value; }

        public double Dimasz { get => Get("Dimasz", s => s.Dimasz); set => Put("Dimasz", value); }
        public double Dimgap { get => Get("Dimgap", s => s.Dimgap); set => Put("Dimgap", value); }
        public double Dimlfac { get => Get("Dimlfac", s => s.Dimlfac); set => Put("Dimlfac", value); }
        public double Dimscale { get => Get("Dimscale", s => s.Dimscale); set => Put("Dimscale", value); }
        public double Dimtxt { get => Get("Dimtxt", s => s.Dimtxt); set => Put("Dimtxt", value); }
        public double Dimexe { get => Get("Dimexe", s => s.Dimexe); set => Put("Dimexe", value); }
        public double Dimexo { get => Get("Dimexo", s => s.Dimexo); set => Put("Dimexo", value); }
        public int Dimdec { get => (int)Get("Dimdec", s => s.Dimdec); set => Put("Dimdec", value); }
        public int Dimtad { get => (int)Get("Dimtad", s => s.Dimtad); set => Put("Dimtad", value); }
        public int Dimtfill { get => (int)Get("Dimtfill", s => s.Dimtfill); set => Put("Dimtfill", value); }
        public int Dimtmove { get => (int)Get("Dimtmove", s => s.Dimtmove); set => Put("Dimtmove", value); }
        /// <summary>
        /// Dimtih and Dimtoh, like Dimtfill and Dimtmove, are only stored in this stub, and
        /// TextAngle never reads them. In AutoCAD, Dimtih and Dimtoh force text inside or outside
        /// the extension lines to lie horizontal.
        /// </summary>
        public bool Dimtih { get => Get("Dimtih", s => s.Dimtih ? 1 : 0) != 0; set => Put("Dimtih", value ? 1 : 0); }
        public bool Dimtoh { get => Get("Dimtoh", s => s.Dimtoh ? 1 : 0) != 0; set => Put("Dimtoh", value ? 1 : 0); }

        /// <summary>The measured value: a length for linear dimensions, a radius or diameter otherwise.</summary>
        public abstract double Measurement { get; }

        /// <summary>
        /// The body is empty in this stub, while AutoCAD regenerates the dimension's block here.
        /// Nothing is lost by calling it, because Block() recomputes the geometry on every Explode
        /// or Pieces call.
        /// </summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }

        internal virtual string FormattedMeasurement()
        {
            var s = Style;
            var value = Measurement * Dimlfac;
            if (s.Dimrnd > 0) value = Math.Round(value / s.Dimrnd) * s.Dimrnd;
            // This stub always writes plain decimal numbers and never reads Dimlunit. AutoCAD also
            // formats in scientific, engineering, architectural or fractional units when Dimlunit
            // asks for them.
            var text = value.ToString("F" + Math.Max(0, Dimdec), CultureInfo.InvariantCulture);
            // Only bit 8 of Dimzin, which drops trailing zeros, is honoured in this stub. AutoCAD
            // also uses the other Dimzin bits, such as the one that suppresses leading zeros.
            if ((s.Dimzin & 8) != 0 && text.Contains('.')) text = text.TrimEnd('0').TrimEnd('.');
            text = text.Replace('.', s.Dimdsep == '\0' ? '.' : s.Dimdsep);
            var post = s.Dimpost;
            return string.IsNullOrEmpty(post) ? Prefix + text : post.Contains("<>") ? post.Replace("<>", Prefix + text) : Prefix + text + post;
        }

        internal virtual string Prefix => "";

        /// <summary>The text as shown: DimensionText with "<>" replaced by the measurement, or the measurement when empty.</summary>
        internal string ShownText => _text.Length == 0 ? FormattedMeasurement() : _text == "." ? "" : _text.Replace("<>", FormattedMeasurement());

        internal double TextHeight => Dimtxt * Dimscale;

        /// <summary>Dimension line ends and where default text goes.</summary>
        internal abstract (Point3d A, Point3d B) DimensionLine();
        internal abstract IEnumerable<(Point3d From, Point3d To)> ExtensionLines();
        internal virtual bool ArrowAtA => true;

        internal virtual Point3d DefaultTextPosition()
        {
            var (a, b) = DimensionLine();
            var mid = a + (b - a) * 0.5;
            var dir = (b - a).Length > 0 ? (b - a).GetNormal() : Vector3d.XAxis;
            var up = new Vector3d(-dir.Y, dir.X, 0);
            if (up.Y < 0 || Math.Abs(up.Y) < 1e-12 && up.X > 0) up = -up;
            // Any nonzero Dimtad places the text above the line at the same offset in this stub.
            // AutoCAD gives the Dimtad values 1 to 4 separate placements.
            return Dimtad == 0 ? mid : mid + up * (Dimgap * Dimscale + TextHeight / 2);
        }

        internal double TextAngle()
        {
            if (_textRotation != 0) return _textRotation;
            var (a, b) = DimensionLine();
            var ang = PieceMath.Norm(PieceMath.Angle(b - a));
            if (ang > Math.PI / 2 + 1e-9 && ang <= 3 * Math.PI / 2 + 1e-9) ang -= Math.PI;
            return PieceMath.Norm(ang);
        }

        internal MText TextPiece()
        {
            var t = ShownText;
            if (t.Length == 0) return null;
            return (MText)Styled(new MText { Contents = t, TextHeight = TextHeight, Location = TextPosition, Attachment = AttachmentPoint.MiddleCenter, Rotation = TextAngle(), TextStyleId = Style.Dimtxsty });
        }

        internal virtual IEnumerable<Entity> Block()
        {
            var s = Dimscale;
            foreach (var (from, to) in ExtensionLines())
            {
                var d = to - from;
                if (d.Length < 1e-12) continue;
                var u = d.GetNormal();
                yield return Styled(new Line(from + u * (Dimexo * s), to + u * (Dimexe * s)));
            }
            var (a, b) = DimensionLine();
            yield return Styled(new Line(a, b));
            var size = Dimasz * s;
            if (size > 0 && (b - a).Length > 1e-12)
            {
                var u = (b - a).GetNormal(); var n = new Vector3d(-u.Y, u.X, 0) * (size / 6);
                // The arrowheads here are always filled triangles one sixth as wide as they are
                // long. This stub never looks at the arrow block settings, which AutoCAD uses to
                // choose ticks, dots or other arrowhead shapes.
                if (ArrowAtA) yield return Styled(new Solid(a, a + u * size + n, a + u * size - n));
                yield return Styled(new Solid(b, b - u * size + n, b - u * size - n));
            }
            if (TextPiece() is { } text) yield return text;
        }

        public override void Explode(DBObjectCollection entitySet) { foreach (var e in Block()) entitySet.Add(e); }
        internal override IEnumerable<Piece> Pieces() => Block().SelectMany(e => e.Pieces());

        internal override void Transform(Matrix3d m)
        {
            if (!_defaultTextPosition) _textPosition = _textPosition.TransformBy(m);
            if (Math.Abs(m.GetScale() - 1) > 1e-12 && _overrides.ContainsKey("Dimscale")) _overrides["Dimscale"] *= m.GetScale();
            TransformPoints(m);
        }

        internal abstract void TransformPoints(Matrix3d m);
    }

    public sealed class RotatedDimension : Dimension
    {
        private double _rotation;
        private Point3d _x1, _x2, _dimLine;
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle) { _rotation = rotation; _x1 = line1Point; _x2 = line2Point; _dimLine = dimensionLinePoint; }
        public double Rotation { get => _rotation; set => Set(ref _rotation, value); }
        public Point3d XLine1Point { get => _x1; set => Set(ref _x1, value); }
        public Point3d XLine2Point { get => _x2; set => Set(ref _x2, value); }
        public Point3d DimLinePoint { get => _dimLine; set => Set(ref _dimLine, value); }
        private Vector3d Dir => new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0);
        public override double Measurement => Math.Abs((_x2 - _x1).DotProduct(Dir));
        private Point3d Project(Point3d p) => _dimLine + Dir * (p - _dimLine).DotProduct(Dir);
        internal override (Point3d A, Point3d B) DimensionLine() => (Project(_x1), Project(_x2));
        internal override IEnumerable<(Point3d From, Point3d To)> ExtensionLines() { yield return (_x1, Project(_x1)); yield return (_x2, Project(_x2)); }
        internal override void TransformPoints(Matrix3d m)
        {
            var d = Dir.TransformBy(m);
            _x1 = _x1.TransformBy(m); _x2 = _x2.TransformBy(m); _dimLine = _dimLine.TransformBy(m);
            _rotation = PieceMath.Norm(PieceMath.Angle(d));
        }
    }

    public sealed class AlignedDimension : Dimension
    {
        private Point3d _x1, _x2, _dimLine;
        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle) { _x1 = line1Point; _x2 = line2Point; _dimLine = dimensionLinePoint; }
        public Point3d XLine1Point { get => _x1; set => Set(ref _x1, value); }
        public Point3d XLine2Point { get => _x2; set => Set(ref _x2, value); }
        public override double Measurement => _x1.DistanceTo(_x2);
        private Vector3d Offset()
        {
            var d = (_x2 - _x1).Length > 0 ? (_x2 - _x1).GetNormal() : Vector3d.XAxis;
            var v = _dimLine - _x1;
            return v - d * v.DotProduct(d);
        }
        internal override (Point3d A, Point3d B) DimensionLine() => (_x1 + Offset(), _x2 + Offset());
        internal override IEnumerable<(Point3d From, Point3d To)> ExtensionLines() { yield return (_x1, _x1 + Offset()); yield return (_x2, _x2 + Offset()); }
        internal override void TransformPoints(Matrix3d m) { _x1 = _x1.TransformBy(m); _x2 = _x2.TransformBy(m); _dimLine = _dimLine.TransformBy(m); }
    }

    public sealed class RadialDimension : Dimension
    {
        private Point3d _center, _chord;
        private double _leader;
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle) { _center = center; _chord = chordPoint; _leader = leaderLength; }
        public Point3d Center { get => _center; set => Set(ref _center, value); }
        public Point3d ChordPoint { get => _chord; set => Set(ref _chord, value); }
        public override double Measurement => _center.DistanceTo(_chord);
        internal override string Prefix => "R";
        internal override bool ArrowAtA => false;
        private Vector3d Out => (_chord - _center).Length > 0 ? (_chord - _center).GetNormal() : Vector3d.XAxis;
        internal override (Point3d A, Point3d B) DimensionLine() => (_chord + Out * _leader, _chord);
        internal override IEnumerable<(Point3d From, Point3d To)> ExtensionLines() => Enumerable.Empty<(Point3d, Point3d)>();
        internal override Point3d DefaultTextPosition() => _chord + Out * (_leader + TextHeight);
        internal override void TransformPoints(Matrix3d m) { _center = _center.TransformBy(m); _chord = _chord.TransformBy(m); _leader *= m.GetScale(); }
    }

    public sealed class DiametricDimension : Dimension
    {
        private Point3d _chord, _far;
        private double _leader;
        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle) { _chord = chordPoint; _far = farChordPoint; _leader = leaderLength; }
        public Point3d ChordPoint { get => _chord; set => Set(ref _chord, value); }
        public Point3d FarChordPoint { get => _far; set => Set(ref _far, value); }
        public override double Measurement => _chord.DistanceTo(_far);
        internal override string Prefix => "%%c";
        private Vector3d Out => (_chord - _far).Length > 0 ? (_chord - _far).GetNormal() : Vector3d.XAxis;
        internal override (Point3d A, Point3d B) DimensionLine() => (_far, _chord);
        internal override IEnumerable<(Point3d From, Point3d To)> ExtensionLines() => Enumerable.Empty<(Point3d, Point3d)>();
        internal override Point3d DefaultTextPosition() => _chord + Out * (_leader + TextHeight);
        internal override void TransformPoints(Matrix3d m) { _chord = _chord.TransformBy(m); _far = _far.TransformBy(m); _leader *= m.GetScale(); }
    }

    public sealed class LineAngularDimension2 : Dimension
    {
        private Point3d _s1, _e1, _s2, _e2, _arc;
        public LineAngularDimension2(Point3d line1Start, Point3d line1End, Point3d line2Start, Point3d line2End, Point3d arcPoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle) { _s1 = line1Start; _e1 = line1End; _s2 = line2Start; _e2 = line2End; _arc = arcPoint; }

        /// <summary>Vertex where the two lines meet, and the start/end angles of the sector that holds ArcPoint.</summary>
        private (Point3d Center, double Radius, double A0, double A1) Sector()
        {
            var hits = PieceMath.Intersect(Piece.Seg(_s1, _e1), Piece.Seg(_s2, _e2), true, true).ToList();
            if (hits.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The lines of an angular dimension are parallel.");
            var c = hits[0];
            double d1 = PieceMath.Angle(_e1 - _s1), d2 = PieceMath.Angle(_e2 - _s2), t = PieceMath.Norm(PieceMath.Angle(_arc - c));
            foreach (var a in new[] { d1, d1 + Math.PI, d2, d2 + Math.PI })
                foreach (var b in a == d1 || a == d1 + Math.PI ? new[] { d2, d2 + Math.PI } : new[] { d1, d1 + Math.PI })
                {
                    double a0 = PieceMath.Norm(a), sweep = PieceMath.Norm(b - a);
                    if (sweep < Math.PI && PieceMath.Norm(t - a0) <= sweep + 1e-12) return (c, c.DistanceTo(_arc), a0, a0 + sweep);
                }
            return (c, c.DistanceTo(_arc), PieceMath.Norm(d1), PieceMath.Norm(d1) + PieceMath.Norm(d2 - d1));
        }

        public override double Measurement { get { var s = Sector(); return s.A1 - s.A0; } }

        internal override string FormattedMeasurement()
        {
            // A negative Dimadec gives zero decimals here, because of the Math.Max below. In
            // AutoCAD, a Dimadec of -1 means the value of Dimdec is used instead.
            var digits = Database is null && DimensionStyle.Target is null ? 0 : ((DimensionStyle.Target as DimStyleTableRecord)?.Dimadec ?? 0);
            var text = (Measurement * 180 / Math.PI).ToString("F" + Math.Max(0, digits), CultureInfo.InvariantCulture);
            // This stub always strips trailing zeros from angles and never reads Dimazin. It also
            // always writes decimal degrees, even where AutoCAD would use another angle unit
            // chosen by Dimaunit.
            if (text.Contains('.')) text = text.TrimEnd('0').TrimEnd('.');
            return text + "%%d";
        }

        internal override (Point3d A, Point3d B) DimensionLine()
        {
            var (c, r, a0, a1) = Sector();
            return (Piece.At(c, r, a0), Piece.At(c, r, a1));
        }

        internal override IEnumerable<(Point3d From, Point3d To)> ExtensionLines()
        {
            var (a, b) = DimensionLine();
            Point3d Near(Point3d p, Point3d s, Point3d e) => p.DistanceTo(s) <= p.DistanceTo(e) ? s : e;
            yield return (Near(a, _s1, _e1).DistanceTo(a) < Near(a, _s2, _e2).DistanceTo(a) ? Near(a, _s1, _e1) : Near(a, _s2, _e2), a);
            yield return (Near(b, _s2, _e2).DistanceTo(b) < Near(b, _s1, _e1).DistanceTo(b) ? Near(b, _s2, _e2) : Near(b, _s1, _e1), b);
        }

        internal override Point3d DefaultTextPosition()
        {
            var (c, r, a0, a1) = Sector();
            return Piece.At(c, r + Dimgap * Dimscale + TextHeight / 2, (a0 + a1) / 2);
        }

        internal override IEnumerable<Entity> Block()
        {
            var (c, r, a0, a1) = Sector();
            foreach (var (from, to) in ExtensionLines())
                if ((to - from).Length > 1e-12)
                {
                    var u = (to - from).GetNormal();
                    yield return Styled(new Line(from + u * (Dimexo * Dimscale), to + u * (Dimexe * Dimscale)));
                }
            yield return Styled(new Arc(c, r, a0, a1));
            if (TextPiece() is { } text)
            {
                text.Rotation = PieceMath.Norm((a0 + a1) / 2 - Math.PI / 2);
                yield return text;
            }
        }

        internal override void TransformPoints(Matrix3d m)
        {
            _s1 = _s1.TransformBy(m); _e1 = _e1.TransformBy(m); _s2 = _s2.TransformBy(m); _e2 = _e2.TransformBy(m); _arc = _arc.TransformBy(m);
        }
    }

    public sealed class Leader : Curve
    {
        private List<Point3d> _v = new List<Point3d>();
        private ObjectId _style;
        private double _dimscale = 1, _dimasz = double.NaN;
        private bool _hasArrow = true;
        public Leader() { }

        public int NumVertices => _v.Count;
        public bool AppendVertex(Point3d vertex) { BeginWrite(); _v.Add(vertex); return true; }
        public void SetVertexAt(int index, Point3d point) { VertexAt(index); BeginWrite(); _v[index] = point; }
        public Point3d VertexAt(int index) => index >= 0 && index < _v.Count ? _v[index] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        public ObjectId DimensionStyle { get => _style; set => Set(ref _style, value); }
        public double Dimscale { get => _dimscale; set => Set(ref _dimscale, value); }
        public double Dimasz { get => double.IsNaN(_dimasz) ? (_style.Target as DimStyleTableRecord)?.Dimasz ?? 2.5 : _dimasz; set => Set(ref _dimasz, value); }
        public bool HasArrowHead { get => _hasArrow; set => Set(ref _hasArrow, value); }
        public override double EndParam => Math.Max(0, _v.Count - 1);
        public override Point3d GetPointAtParameter(double value)
        {
            if (_v.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            var i = Math.Min((int)Math.Floor(Math.Max(0, value)), Math.Max(0, _v.Count - 2));
            if (_v.Count == 1) return _v[0];
            return _v[i] + (_v[i + 1] - _v[i]) * (value - i);
        }
        internal override IEnumerable<Piece> Pieces()
        {
            for (var i = 0; i + 1 < _v.Count; i++) yield return Piece.Seg(_v[i], _v[i + 1]);
            if (_hasArrow && _v.Count > 1 && (_v[1] - _v[0]).Length > 0)
            {
                var u = (_v[1] - _v[0]).GetNormal(); var size = Dimasz * _dimscale; var n = new Vector3d(-u.Y, u.X, 0) * (size / 6);
                // The arrowhead of a leader adds only a crossbar segment at the arrow's base to
                // the pieces in this stub. Dimensions, by contrast, get a filled triangle as their
                // arrowhead.
                yield return Piece.Seg(_v[0] + u * size + n, _v[0] + u * size - n);
            }
        }
        internal override void Transform(Matrix3d m) { _v = _v.Select(p => p.TransformBy(m)).ToList(); _dimscale *= m.GetScale(); }
    }

    /// <summary>
    /// Only straight leaders exist in this stub. AutoCAD's LeaderType also offers spline leaders
    /// and invisible leaders.
    /// </summary>
    public enum LeaderType { StraightLeader = 0 }
    public enum BlockConnectionType { ConnectExtents = 0, InsertionPoint = 1 }

    internal sealed class LeaderLineData : ICopyable
    {
        public int Leader;
        public List<Point3d> Points = new List<Point3d>();
        public object CopyValue() => new LeaderLineData { Leader = Leader, Points = Points.ToList() };
    }

    public sealed class MLeader : Entity
    {
        private int _leaders;
        private List<LeaderLineData> _lines = new List<LeaderLineData>();
        private double _arrowSize = 2.5, _scale = 1;
        private ObjectId _arrowSymbol, _blockContent, _style;
        private Point3d _blockPosition;
        private Scale3d _blockScale = new Scale3d(1);
        private BlockConnectionType _connection;
        private ContentType _content = ContentType.MTextContent;
        private bool _dogleg = true, _landing = true;
        private double _doglegLength = 2.5, _landingGap = 1;
        private LeaderType _lineType = LeaderType.StraightLeader;
        private Dictionary<string, string> _attributes = new Dictionary<string, string>();
        private Point3d _textLocation;
        private MText _mtext;

        public MLeader() { }
        public int AddLeader() { BeginWrite(); return _leaders++; }
        public int AddLeaderLine(int leaderIndex) { BeginWrite(); _lines.Add(new LeaderLineData { Leader = leaderIndex }); return _lines.Count - 1; }
        private LeaderLineData Line(int index) => index >= 0 && index < _lines.Count ? _lines[index] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        public void AddFirstVertex(int leaderLineIndex, Point3d point) { var l = Line(leaderLineIndex); BeginWrite(); l.Points.Insert(0, point); }
        public void AddLastVertex(int leaderLineIndex, Point3d point) { var l = Line(leaderLineIndex); BeginWrite(); l.Points.Add(point); }

        public double ArrowSize { get => _arrowSize; set => Set(ref _arrowSize, value); }
        public ObjectId ArrowSymbolId { get => _arrowSymbol; set => Set(ref _arrowSymbol, value); }
        public BlockConnectionType BlockConnectionType { get => _connection; set => Set(ref _connection, value); }
        public ObjectId BlockContentId { get => _blockContent; set => Set(ref _blockContent, value); }
        public Point3d BlockPosition { get => _blockPosition; set => Set(ref _blockPosition, value); }
        public Scale3d BlockScale { get => _blockScale; set => Set(ref _blockScale, value); }
        public ContentType ContentType { get => _content; set => Set(ref _content, value); }
        public bool EnableDogleg { get => _dogleg; set => Set(ref _dogleg, value); }
        public bool EnableLanding { get => _landing; set => Set(ref _landing, value); }
        public double DoglegLength { get => _doglegLength; set => Set(ref _doglegLength, value); }
        public double LandingGap { get => _landingGap; set => Set(ref _landingGap, value); }
        public LeaderType LeaderLineType { get => _lineType; set => Set(ref _lineType, value); }
        public double Scale { get => _scale; set => Set(ref _scale, value); }
        public ObjectId MLeaderStyle { get => _style; set => Set(ref _style, value); }

        /// <summary>A copy of the text content (empty when none); setting stores a copy.</summary>
        public MText MText
        {
            get => _mtext is null ? new MText() : (MText)_mtext.Clone();
            set { BeginWrite(); _mtext = value is null ? null : (MText)value.Clone(); if (_mtext is not null) _textLocation = _mtext.Location; }
        }

        public void SetBlockAttribute(ObjectId attdefId, AttributeReference attr)
        {
            if (attdefId.Target is not AttributeDefinition def) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            BeginWrite();
            _attributes[def.Tag] = attr.TextString;
        }

        private Matrix3d BlockTransform => Matrix3d.Displacement(_blockPosition.GetAsVector())
            * Matrix3d.FromArray(new double[] { _blockScale.X * _scale, 0, 0, 0, 0, _blockScale.Y * _scale, 0, 0, 0, 0, _blockScale.Z * _scale, 0, 0, 0, 0, 1 });

        private IEnumerable<Entity> Content()
        {
            if (_content == ContentType.MTextContent && _mtext is not null && _mtext.Contents.Length > 0) yield return (MText)_mtext.Clone();
            if (_content != ContentType.BlockContent || _blockContent.Target is not BlockTableRecord b) yield break;
            var m = BlockTransform;
            foreach (var id in b.Entities)
                if (id.Target is Entity e && !e.IsErased)
                {
                    if (e is AttributeDefinition def)
                    {
                        if (def.Invisible) continue;
                        var a = (AttributeReference)Styled(new AttributeReference());
                        a.SetAttributeFromBlock(def, m);
                        if (_attributes.TryGetValue(def.Tag, out var text)) a.TextString = text;
                        yield return a;
                    }
                    else yield return e.GetTransformedCopy(m);
                }
        }

        /// <summary>
        /// Each leader line adds only the straight segments between its points. EnableDogleg,
        /// DoglegLength, EnableLanding, LandingGap, ArrowSize and ArrowSymbolId are stored but
        /// never drawn in this stub, whereas AutoCAD draws the dogleg and the arrowheads.
        /// </summary>
        internal override IEnumerable<Piece> Pieces() =>
            _lines.SelectMany(l => l.Points.Zip(l.Points.Skip(1), Piece.Seg)).Concat(Content().SelectMany(e => e.Pieces()));

        public override void Explode(DBObjectCollection entitySet)
        {
            // Explode turns each leader line into plain Line entities only, with no arrowheads and
            // no dogleg.
            foreach (var l in _lines)
                for (var i = 0; i + 1 < l.Points.Count; i++) entitySet.Add(Styled(new Line(l.Points[i], l.Points[i + 1])));
            foreach (var e in Content()) entitySet.Add(e);
        }

        internal override void Transform(Matrix3d m)
        {
            foreach (var l in _lines) l.Points = l.Points.Select(p => p.TransformBy(m)).ToList();
            _blockPosition = _blockPosition.TransformBy(m);
            _textLocation = _textLocation.TransformBy(m);
            if (_mtext is not null) { var t = (MText)_mtext.Clone(); t.Transform(m); _mtext = t; }
            _scale *= m.GetScale();
        }
    }

    public sealed class FeatureControlFrame : Entity
    {
        private string _text = "";
        private Point3d _location;
        private ObjectId _style;
        private Vector3d _direction = Vector3d.XAxis;
        private double _dimgap = double.NaN, _dimscale = double.NaN, _dimtxt = double.NaN;

        public FeatureControlFrame() { }
        public string Text { get => _text; set => Set(ref _text, value ?? ""); }
        public Point3d Location { get => _location; set => Set(ref _location, value); }
        public ObjectId DimensionStyle { get => _style; set => Set(ref _style, value); }
        private DimStyleTableRecord Style => _style.Target as DimStyleTableRecord;
        public double Dimgap { get => double.IsNaN(_dimgap) ? Style?.Dimgap ?? 0.625 : _dimgap; set => Set(ref _dimgap, value); }
        public double Dimscale { get => double.IsNaN(_dimscale) ? Style?.Dimscale ?? 1 : _dimscale; set => Set(ref _dimscale, value); }
        public double Dimtxt { get => double.IsNaN(_dimtxt) ? Style?.Dimtxt ?? 2.5 : _dimtxt; set => Set(ref _dimtxt, value); }

        /// <summary>Rows split at "^J", cells at "%%v"; the location is the left end of the first row's middle.</summary>
        internal Point3d[] Corners()
        {
            var h = Dimtxt * Dimscale; var gap = Dimgap * Dimscale;
            var rows = _text.Split(new[] { "^J" }, StringSplitOptions.None);
            var rowHeight = h + 2 * gap;
            var width = rows.Select(r => r.Split(new[] { "%%v" }, StringSplitOptions.None)
                .Sum(c => PieceMath.TextWidth(System.Text.RegularExpressions.Regex.Replace(c, @"\{\\Fgdt;([^}]*)\}", "$1"), h, 1) + 2 * gap)).DefaultIfEmpty(0).Max();
            var angle = PieceMath.Angle(_direction);
            var down = new Vector3d(Math.Sin(angle), -Math.Cos(angle), 0);
            var origin = _location + down * (rowHeight / 2 + rowHeight * (rows.Length - 1));
            return PieceMath.Box(origin, Math.Max(width, 1e-9), rowHeight * rows.Length, angle);
        }

        /// <summary>
        /// Only the outer rectangle of the frame becomes geometry in this stub. AutoCAD also draws
        /// the dividers between cells and the text and symbols inside them.
        /// </summary>
        internal override IEnumerable<Piece> Pieces() => PieceMath.Outline(Corners());

        internal override void Transform(Matrix3d m)
        {
            _location = _location.TransformBy(m);
            _direction = _direction.TransformBy(m).GetNormal();
            if (Math.Abs(m.GetScale() - 1) > 1e-12) _dimscale = Dimscale * m.GetScale();
        }
    }
}
