/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Texts: DBText with
 * justification, MText with attachment and wrapping, attribute definitions and references. Text extents
 * use a plain width estimate (CJK characters full height wide, others 0.7 of the height).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Single-line text, multiline text and attribute entities kept in memory, with sizes taken
    /// from an estimated character width instead of font metrics. Their corners, outlines, extents
    /// and exploded lines all rest on that estimate, so they only approximate what AutoCAD would
    /// draw.
    /// </summary>
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
        BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18,
        MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24,
    }

    public class DBText : Entity
    {
        private Point3d _position, _alignment;
        private double _height = 2.5, _rotation, _widthFactor = 1, _thickness;
        private string _text = "";
        private ObjectId _style;
        private TextHorizontalMode _h;
        private TextVerticalMode _v;
        private Vector3d _normal = Vector3d.ZAxis;

        public DBText() { }

        private bool LeftBase => _h == TextHorizontalMode.TextLeft && _v == TextVerticalMode.TextBase;

        /// <summary>For left/base text the insertion point; otherwise worked out from AlignmentPoint.</summary>
        public Point3d Position
        {
            // In this stub Position is worked out again on every read from AlignmentPoint, the
            // rotation and the estimated width, for any justification other than left/base.
            // AutoCAD instead keeps a stored Position and updates it through AdjustAlignment or
            // when the object closes.
            get
            {
                if (LeftBase) return _position;
                var w = Width;
                double dx = _h switch { TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => -w / 2, TextHorizontalMode.TextRight => -w, _ => 0 };
                double dy = _h == TextHorizontalMode.TextMid ? -_height / 2 : _v switch { TextVerticalMode.TextVerticalMid => -_height / 2, TextVerticalMode.TextTop => -_height, _ => 0 };
                return _alignment + new Vector3d(dx * Math.Cos(_rotation) - dy * Math.Sin(_rotation), dx * Math.Sin(_rotation) + dy * Math.Cos(_rotation), 0);
            }
            set => Set(ref _position, value);
        }

        public Point3d AlignmentPoint { get => LeftBase ? _position : _alignment; set => Set(ref _alignment, value); }
        public double Height { get => _height; set => Set(ref _height, value); }
        public double Rotation { get => _rotation; set => Set(ref _rotation, value); }
        public double WidthFactor { get => _widthFactor; set => Set(ref _widthFactor, value); }
        public double Thickness { get => _thickness; set => Set(ref _thickness, value); }
        public string TextString { get => _text; set => Set(ref _text, value ?? ""); }
        public ObjectId TextStyleId { get => _style; set => Set(ref _style, value); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }
        public TextHorizontalMode HorizontalMode { get => _h; set => Set(ref _h, value); }
        public TextVerticalMode VerticalMode { get => _v; set => Set(ref _v, value); }

        public AttachmentPoint Justify
        {
            get => _h switch
            {
                TextHorizontalMode.TextMid => AttachmentPoint.MiddleMid,
                TextHorizontalMode.TextAlign => AttachmentPoint.BaseAlign,
                TextHorizontalMode.TextFit => AttachmentPoint.BaseFit,
                _ => (AttachmentPoint)((_v switch { TextVerticalMode.TextTop => 1, TextVerticalMode.TextVerticalMid => 4, TextVerticalMode.TextBottom => 7, _ => 10 }) + (int)_h),
            };
            set
            {
                BeginWrite();
                var n = (int)value;
                if (n >= 1 && n <= 12)
                {
                    _h = (TextHorizontalMode)((n - 1) % 3);
                    _v = n <= 3 ? TextVerticalMode.TextTop : n <= 6 ? TextVerticalMode.TextVerticalMid : n <= 9 ? TextVerticalMode.TextBottom : TextVerticalMode.TextBase;
                }
                else if (value is AttachmentPoint.MiddleMid or AttachmentPoint.BaseMid) { _h = TextHorizontalMode.TextMid; _v = TextVerticalMode.TextBase; }
                else { _h = value is AttachmentPoint.BaseFit or AttachmentPoint.BottomFit or AttachmentPoint.MiddleFit or AttachmentPoint.TopFit ? TextHorizontalMode.TextFit : TextHorizontalMode.TextAlign; _v = TextVerticalMode.TextBase; }
            }
        }

        /// <summary>Works out Position from AlignmentPoint (Position is always derived in this stand-in).</summary>
        public void AdjustAlignment(Database alignmentDb) { if (!LeftBase) { BeginWrite(); _position = Position; } }

        internal double Width => PieceMath.TextWidth(_text, _height, _widthFactor);

        internal override void OnDefaults(Database db) { _style = db.Textstyle; _height = db.Textsize; }
        internal override void OnAppended(Database db)
        {
            base.OnAppended(db);
            if (_style.IsNull || _style.Database != db) _style = db.Textstyle;
        }

        internal Point3d[] Corners() => PieceMath.Box(Position, Math.Max(Width, 1e-9), _height, _rotation);
        internal override IEnumerable<Piece> Pieces() => PieceMath.Outline(Corners());

        internal override void Transform(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(m);
            var scale = m.GetScale();
            _position = _position.TransformBy(m);
            _alignment = _alignment.TransformBy(m);
            _height *= scale;
            _rotation = PieceMath.Norm(PieceMath.Angle(x));
            _normal = _normal.TransformBy(m).GetNormal();
        }
    }

    public sealed class MText : Entity
    {
        private Point3d _location;
        private string _contents = "";
        private double _height = 2.5, _width, _rotation, _lineSpacingFactor = 1;
        private AttachmentPoint _attachment = AttachmentPoint.TopLeft;
        private ObjectId _style;
        private Vector3d _normal = Vector3d.ZAxis;

        public MText() { }
        public Point3d Location { get => _location; set => Set(ref _location, value); }
        public string Contents { get => _contents; set => Set(ref _contents, value ?? ""); }
        public double TextHeight { get => _height; set => Set(ref _height, value); }
        public double Width { get => _width; set => Set(ref _width, value); }
        public double Rotation { get => _rotation; set => Set(ref _rotation, value); }
        public Vector3d Direction
        {
            get => new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0);
            set => Rotation = PieceMath.Norm(PieceMath.Angle(value));
        }
        public AttachmentPoint Attachment { get => _attachment; set => Set(ref _attachment, value); }
        public ObjectId TextStyleId { get => _style; set => Set(ref _style, value); }
        public Vector3d Normal { get => _normal; set => Set(ref _normal, value.GetNormal()); }

        /// <summary>Plain lines of the contents: format codes dropped, \P and newlines split, wrapped at Width.</summary>
        internal List<string> Lines()
        {
            var s = Regex.Replace(_contents, @"\\[ACcFfHhLlOoQqTtWw][^;\\{}]*;|\\[LlOoKk]|[{}]", "");
            s = Regex.Replace(s, @"\\S([^;]*)[\^/#]([^;]*);", "$1/$2").Replace("\\~", " ").Replace("\\\\", "\\");
            var lines = new List<string>();
            foreach (var raw in s.Replace("\r\n", "\n").Replace("\\P", "\n").Split('\n'))
            {
                if (_width <= 0) { lines.Add(raw); continue; }
                var line = raw;
                while (line.Length > 1 && PieceMath.TextWidth(line, _height, 1) > _width + 1e-9)
                {
                    var take = line.Length - 1;
                    while (take > 1 && PieceMath.TextWidth(line.Substring(0, take), _height, 1) > _width) take--;
                    lines.Add(line.Substring(0, take));
                    line = line.Substring(take);
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// ActualWidth and ActualHeight come from the estimated character widths and a fixed line
        /// pitch of 5/3 of the height times the spacing factor. AutoCAD renders the text with the
        /// real font, so these values only approximate AutoCAD's.
        /// </summary>
        public double ActualWidth => Lines().Select(l => PieceMath.TextWidth(l, _height, 1)).DefaultIfEmpty(0).Max();
        public double ActualHeight { get { var n = Lines().Count; return _height + (n - 1) * _height * 5.0 / 3.0 * _lineSpacingFactor; } }

        internal override void OnDefaults(Database db) { _style = db.Textstyle; _height = db.Textsize; }
        internal override void OnAppended(Database db)
        {
            base.OnAppended(db);
            if (_style.IsNull || _style.Database != db) _style = db.Textstyle;
        }

        internal Point3d[] Corners()
        {
            double w = ActualWidth, h = ActualHeight;
            var n = (int)_attachment;
            if (n < 1 || n > 9) n = 1;
            var dx = ((n - 1) % 3) * -w / 2;
            var dy = n <= 3 ? -h : n <= 6 ? -h / 2 : 0;
            var origin = _location + new Vector3d(dx * Math.Cos(_rotation) - dy * Math.Sin(_rotation), dx * Math.Sin(_rotation) + dy * Math.Cos(_rotation), 0);
            return PieceMath.Box(origin, Math.Max(w, 1e-9), h, _rotation);
        }

        internal override IEnumerable<Piece> Pieces() => PieceMath.Outline(Corners());

        public override void Explode(DBObjectCollection entitySet)
        {
            var lines = Lines();
            var c = Corners();
            for (var i = 0; i < lines.Count; i++)
            {
                var y = new Vector3d(-Math.Sin(_rotation), Math.Cos(_rotation), 0) * (ActualHeight - _height - i * _height * 5.0 / 3.0 * _lineSpacingFactor);
                entitySet.Add(Styled(new DBText { TextString = lines[i], Height = _height, Rotation = _rotation, Position = c[0] + y, TextStyleId = _style }));
            }
        }

        internal override void Transform(Matrix3d m)
        {
            var x = Direction.TransformBy(m);
            var scale = m.GetScale();
            _location = _location.TransformBy(m);
            _height *= scale; _width *= scale;
            _rotation = PieceMath.Norm(PieceMath.Angle(x));
        }
    }

    public sealed class AttributeDefinition : DBText
    {
        private string _tag = "", _prompt = "";
        private bool _constant, _preset, _verifiable, _invisible, _lockPosition, _isMText;
        public AttributeDefinition() { }
        public AttributeDefinition(Point3d position, string value, string tag, string prompt, ObjectId style)
        {
            Position = position; TextString = value; _tag = tag; _prompt = prompt; TextStyleId = style;
        }
        public string Tag { get => _tag; set => Set(ref _tag, (value ?? "").ToUpperInvariant()); }
        public string Prompt { get => _prompt; set => Set(ref _prompt, value ?? ""); }
        public bool Constant { get => _constant; set => Set(ref _constant, value); }
        public bool Preset { get => _preset; set => Set(ref _preset, value); }
        public bool Verifiable { get => _verifiable; set => Set(ref _verifiable, value); }
        public bool Invisible { get => _invisible; set => Set(ref _invisible, value); }
        public bool LockPositionInBlock { get => _lockPosition; set => Set(ref _lockPosition, value); }
        public bool IsMTextAttributeDefinition { get => _isMText; set => Set(ref _isMText, value); }
    }

    public sealed class AttributeReference : DBText
    {
        private string _tag = "";
        private bool _invisible, _isMText, _lockPosition;
        public AttributeReference() { }
        public string Tag { get => _tag; set => Set(ref _tag, (value ?? "").ToUpperInvariant()); }
        public bool Invisible { get => _invisible; set => Set(ref _invisible, value); }
        public bool IsMTextAttribute { get => _isMText; set => Set(ref _isMText, value); }
        /// <summary>
        /// HasFields is always false in this stub, whatever the text holds, while AutoCAD reports
        /// whether the attribute actually contains fields.
        /// </summary>
        public bool HasFields => false;

        /// <summary>Takes the definition's text properties, placed through the block reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            BeginWrite();
            var d = attributeDefinition;
            _tag = d.Tag; _invisible = d.Invisible; _isMText = d.IsMTextAttributeDefinition; _lockPosition = d.LockPositionInBlock;
            var copy = (DBText)d.Clone();
            copy.Transform(blockTransform);
            Layer = d.Layer;
            ColorIndex = d.ColorIndex;
            HorizontalMode = copy.HorizontalMode; VerticalMode = copy.VerticalMode;
            Position = copy.Position; AlignmentPoint = copy.AlignmentPoint;
            Height = copy.Height; Rotation = copy.Rotation; WidthFactor = copy.WidthFactor; Normal = copy.Normal;
            TextStyleId = d.TextStyleId.Database == Database || Database is null ? d.TextStyleId : TextStyleId;
            TextString = d.TextString;
        }

        internal override IEnumerable<Piece> Pieces() => _invisible ? Enumerable.Empty<Piece>() : base.Pieces();
        internal override IEnumerable<Point3d> ExtentPoints() => base.Pieces().SelectMany(p => p.Bounds());
    }
}
