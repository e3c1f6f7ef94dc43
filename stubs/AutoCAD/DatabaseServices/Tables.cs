/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Symbol tables and
 * their records (blocks, layers, linetypes with the stand-in's acadiso.lin, text styles, dimension styles,
 * registered applications, views), dictionaries, Xrecords, layouts, multileader styles and draw order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>, IEnumerable
    {
        internal List<ObjectId> Records = new List<ObjectId>();

        internal SymbolTableRecord Find(string name) => Records.Select(id => id.Target).OfType<SymbolTableRecord>()
            .FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Find(key) is not null;

        public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (string.IsNullOrEmpty(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Record has no name.");
            if (Find(value.Name) is not null) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value.Name);
            if (Link is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            BeginWrite();
            var id = Link.Database.AddObject(value, ObjectId);
            Records.Add(id);
            return id;
        }

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(Records);
        internal override void OnErasing(bool erasing) { }

        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (Link is not null && OwnerId.Target is SymbolTable t && t.Find(value) is { } other && !ReferenceEquals(other, this))
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value);
                Set(ref _name, value);
            }
        }
        internal void SetNameRaw(string name) => _name = name;
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class ViewTable : SymbolTable { }
    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<ObjectId> Entities = new List<ObjectId>();
        private Point3d _origin;
        private UnitsValue _units = UnitsValue.Undefined;
        private ObjectId _layoutId;

        public Point3d Origin { get => _origin; set => Set(ref _origin, value); }
        public UnitsValue Units { get => _units; set => Set(ref _units, value); }
        public ObjectId LayoutId { get => _layoutId; set => Set(ref _layoutId, value); }
        public bool IsLayout => !_layoutId.IsNull;
        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        /// <summary>
        /// Always false in this stub, whereas AutoCAD reports true for a block that comes from an
        /// external reference.
        /// </summary>
        public bool IsFromExternalReference => false;
        internal List<DynamicPropertyData> DynamicProperties = new List<DynamicPropertyData>();

        public ObjectId AppendEntity(Entity entity)
        {
            if (Link is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            BeginWrite();
            var id = Link.Database.AddObject(entity, ObjectId);
            Entities.Add(id);
            return id;
        }

        /// <summary>The block's sort-entities table, made on first use in the extension dictionary.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (Link is null) return ObjectId.Null;
                var db = Link.Database;
                var loading = db.Loading;
                db.Loading = true;
                try
                {
                    if (ExtensionDictionary.IsNull) CreateExtensionDictionary();
                    var dict = (DBDictionary)ExtensionDictionary.Target;
                    if (dict.Entries.TryGetValue("ACAD_SORTENTS", out var id) && !id.IsErased) return id;
                    return dict.SetAt("ACAD_SORTENTS", new DrawOrderTable { BlockId = ObjectId });
                }
                finally { db.Loading = loading; }
            }
        }

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(Entities);

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DrawOrderTable : DBObject
    {
        internal ObjectId BlockId;
        public void MoveToTop(ObjectIdCollection ids) => Move(ids, true);
        public void MoveToBottom(ObjectIdCollection ids) => Move(ids, false);

        /// <summary>
        /// This stub reorders the block's own entity list, so enumerating the block afterwards
        /// follows the new order. In AutoCAD the draw order is kept in the sort-entities table, and
        /// the block record keeps its own order.
        /// </summary>
        private void Move(ObjectIdCollection ids, bool top)
        {
            BeginWrite();
            var block = Link.Database.Writable<BlockTableRecord>(BlockId);
            block.BeginWrite();
            var moving = block.Entities.Where(ids.Contains).ToList();
            block.Entities.RemoveAll(ids.Contains);
            if (top) block.Entities.AddRange(moving); else block.Entities.InsertRange(0, moving);
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        private Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        private bool _frozen, _locked, _off, _plottable = true;
        private LineWeight _lineWeight = LineWeight.ByLineWeightDefault;
        private ObjectId _linetype;

        public Color Color { get => _color; set => Set(ref _color, value); }
        public bool IsFrozen { get => _frozen; set => Set(ref _frozen, value); }
        public bool IsLocked { get => _locked; set => Set(ref _locked, value); }
        public bool IsOff { get => _off; set => Set(ref _off, value); }
        public bool IsPlottable { get => _plottable; set => Set(ref _plottable, value); }
        public LineWeight LineWeight { get => _lineWeight; set => Set(ref _lineWeight, value); }
        public ObjectId LinetypeObjectId { get => _linetype; set => Set(ref _linetype, value); }

        internal override void OnAppended(Database db)
        {
            if (_linetype.IsNull || _linetype.Database != db) _linetype = db.ContinuousLinetype;
        }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        private string _fileName = "txt.shx", _bigFontFileName = "";
        private double _textSize, _xScale = 1;

        public string FileName { get => _fileName; set => Set(ref _fileName, value ?? ""); }
        public string BigFontFileName { get => _bigFontFileName; set => Set(ref _bigFontFileName, value ?? ""); }
        public double TextSize { get => _textSize; set => Set(ref _textSize, value); }
        public double XScale { get => _xScale; set => Set(ref _xScale, value); }
    }

    /// <summary>One dash of a linetype: length, and an optional shape or text.</summary>
    internal readonly struct LinetypeDash
    {
        public LinetypeDash(double length, int shape = 0, string text = null, ObjectId style = default)
        { Length = length; Shape = shape; Text = text; Style = style; }
        public double Length { get; }
        public int Shape { get; }
        public string Text { get; }
        public ObjectId Style { get; }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        private List<LinetypeDash> _dashes = new List<LinetypeDash>();
        private string _description = "";

        public string AsciiDescription { get => _description; set => Set(ref _description, value ?? ""); }
        public int NumDashes { get => _dashes.Count; set { BeginWrite(); while (_dashes.Count < value) _dashes.Add(new LinetypeDash(0)); if (_dashes.Count > value) _dashes.RemoveRange(value, _dashes.Count - value); } }
        public double PatternLength => _dashes.Sum(d => Math.Abs(d.Length));

        internal void SetDashes(IEnumerable<LinetypeDash> dashes) { BeginWrite(); _dashes = dashes.ToList(); }

        private LinetypeDash Dash(int index) => index >= 0 && index < _dashes.Count ? _dashes[index] : throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        public double DashLengthAt(int index) => Dash(index).Length;
        public int ShapeNumberAt(int index) => Dash(index).Shape;
        /// <summary>Throws NotApplicable for a dash without a shape or text.</summary>
        public ObjectId ShapeStyleAt(int index) => Dash(index) is { Shape: 0, Text: null } ? throw new Runtime.Exception(ErrorStatus.NotApplicable) : Dash(index).Style;
        /// <summary>Throws NotApplicable for a dash without text.</summary>
        public string TextAt(int index) => Dash(index).Text ?? throw new Runtime.Exception(ErrorStatus.NotApplicable);
    }

    /// <summary>Reads .lin files; acadiso.lin and acad.lin are built into the stand-in when no such file is found.</summary>
    internal static class LinFile
    {
        internal sealed record Definition(string Name, string Description, List<LinetypeDash> Dashes);

        private const string AcadIso =
@"*BORDER,Border __ __ . __ __ . __ __ . __ __ . __ __ .
A,12.7,-6.35,12.7,-6.35,0,-6.35
*CENTER,Center ____ _ ____ _ ____ _ ____ _ ____ _ ____
A,31.75,-6.35,6.35,-6.35
*CENTER2,Center (.5x) ___ _ ___ _ ___ _ ___ _ ___ _ ___
A,19.05,-3.175,3.175,-3.175
*CENTERX2,Center (2x) ________  __  ________  __  _____
A,63.5,-12.7,12.7,-12.7
*DASHDOT,Dash dot __ . __ . __ . __ . __ . __ . __ . __
A,12.7,-6.35,0,-6.35
*DASHED,Dashed __ __ __ __ __ __ __ __ __ __ __ __ __ _
A,12.7,-6.35
*DASHED2,Dashed (.5x) _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _
A,6.35,-3.175
*DASHEDX2,Dashed (2x) ____  ____  ____  ____  ____  ___
A,25.4,-12.7
*DOT,Dot . . . . . . . . . . . . . . . . . . . . . . . .
A,0,-6.35
*HIDDEN,Hidden __ __ __ __ __ __ __ __ __ __ __ __ __ __
A,6.35,-3.175
*HIDDEN2,Hidden (.5x) _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _ _
A,3.175,-1.5875
*PHANTOM,Phantom ______  __  __  ______  __  __  ______
A,31.75,-6.35,6.35,-6.35,6.35,-6.35
*PHANTOM2,Phantom (.5x) ___ _ _ ___ _ _ ___ _ _ ___ _ _ ___
A,15.875,-3.175,3.175,-3.175,3.175,-3.175
";

        public static List<Definition> Read(string fileName, Database db)
        {
            string text = null;
            try { var path = HostApplicationServices.Current.FindFile(fileName, db, FindFileHint.Default); if (File.Exists(path)) text = File.ReadAllText(path); }
            catch (Runtime.Exception) { }
            if (text is null)
            {
                var name = Path.GetFileName(fileName);
                if (name.Equals("acadiso.lin", StringComparison.OrdinalIgnoreCase)) text = AcadIso;
                else if (name.Equals("acad.lin", StringComparison.OrdinalIgnoreCase)) text = Inches(AcadIso);
                else throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            }
            return Parse(text);
        }

        private static string Inches(string iso) => string.Join("\n", iso.Split('\n').Select(line => line.StartsWith("A,", StringComparison.Ordinal)
            ? "A," + string.Join(",", line.Trim().Substring(2).Split(',').Select(v => (double.Parse(v, CultureInfo.InvariantCulture) / 25.4).ToString("0.####", CultureInfo.InvariantCulture)))
            : line));

        public static List<Definition> Parse(string text)
        {
            var list = new List<Definition>();
            string name = null, description = null;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal)) continue;
                if (line.StartsWith("*", StringComparison.Ordinal))
                {
                    var comma = line.IndexOf(',');
                    name = comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1);
                    description = comma < 0 ? "" : line.Substring(comma + 1);
                }
                else if (name is not null && line.StartsWith("A,", StringComparison.OrdinalIgnoreCase))
                {
                    var dashes = new List<LinetypeDash>();
                    foreach (var part in SplitTop(line.Substring(2)))
                    {
                        if (part.StartsWith("[", StringComparison.Ordinal))
                        {
                            // [shape-or-"text",style,...] attaches to the previous dash
                            var inner = part.Trim('[', ']').Split(',');
                            // Only the first item inside the brackets is kept, and the style,
                            // scale, rotation and offsets are dropped. So ShapeStyleAt gives a
                            // null id for these dashes, unlike AutoCAD, which gives the text style
                            // the linetype names.
                            var first = inner[0].Trim();
                            var prev = dashes.Count > 0 ? dashes[^1] : new LinetypeDash(0);
                            // A shape's number here is the shape name's hash code masked to the
                            // low byte with bit 0 set, so it is odd and between 1 and 255. AutoCAD
                            // takes the number from the shape file.
                            var dash = first.StartsWith("\"", StringComparison.Ordinal)
                                ? new LinetypeDash(prev.Length, 0, first.Trim('"'))
                                : new LinetypeDash(prev.Length, first.GetHashCode() & 0xff | 1);
                            if (dashes.Count > 0) dashes[^1] = dash; else dashes.Add(dash);
                        }
                        else dashes.Add(new LinetypeDash(double.Parse(part, CultureInfo.InvariantCulture)));
                    }
                    list.Add(new Definition(name, description, dashes));
                    name = null;
                }
            }
            return list;
        }

        private static IEnumerable<string> SplitTop(string s)
        {
            var depth = 0; var start = 0;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '[') depth++;
                else if (s[i] == ']') depth--;
                else if (s[i] == ',' && depth == 0) { yield return s.Substring(start, i - start).Trim(); start = i + 1; }
            }
            if (start < s.Length) yield return s.Substring(start).Trim();
        }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        private static readonly Color ByBlock = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        private int _dimadec, _dimatfit = 3, _dimaunit, _dimdec = 4, _dimjust, _dimlunit = 2, _dimtad, _dimtfill, _dimtmove, _dimzin;
        private bool _dimalt, _dimfxlenOn, _dimlim, _dimsah, _dimsd1, _dimsd2, _dimse1, _dimse2, _dimsoxd, _dimtih = true, _dimtoh = true, _dimtol;
        private double _dimasz = 0.18, _dimcen = 0.09, _dimdli = 0.38, _dimexe = 0.18, _dimexo = 0.0625, _dimgap = 0.09, _dimlfac = 1, _dimrnd, _dimscale = 1, _dimtsz, _dimtxt = 0.18;
        private ObjectId _dimblk, _dimblk1, _dimblk2, _dimtxsty;
        private Color _dimclrd = ByBlock, _dimclre = ByBlock, _dimclrt = ByBlock;
        private char _dimdsep = '.';
        private LineWeight _dimlwd = LineWeight.ByBlock, _dimlwe = LineWeight.ByBlock;
        private string _dimpost = "";

        internal static DimStyleTableRecord Iso25(ObjectId textStyle) => new DimStyleTableRecord
        {
            Name = "ISO-25", Dimasz = 2.5, Dimcen = 2.5, Dimdli = 3.75, Dimexe = 1.25, Dimexo = 0.625, Dimgap = 0.625,
            Dimtxt = 2.5, Dimtad = 1, Dimtih = false, Dimtoh = false, Dimdec = 2, Dimdsep = ',', Dimzin = 8, Dimtxsty = textStyle,
            Dimatfit = 3, Dimjust = 0,
        };

        public int Dimadec { get => _dimadec; set => Set(ref _dimadec, value); }
        public int Dimatfit { get => _dimatfit; set => Set(ref _dimatfit, value); }
        public int Dimaunit { get => _dimaunit; set => Set(ref _dimaunit, value); }
        public int Dimdec { get => _dimdec; set => Set(ref _dimdec, value); }
        public int Dimjust { get => _dimjust; set => Set(ref _dimjust, value); }
        public int Dimlunit { get => _dimlunit; set => Set(ref _dimlunit, value); }
        public int Dimtad { get => _dimtad; set => Set(ref _dimtad, value); }
        public int Dimtfill { get => _dimtfill; set => Set(ref _dimtfill, value); }
        public int Dimtmove { get => _dimtmove; set => Set(ref _dimtmove, value); }
        public int Dimzin { get => _dimzin; set => Set(ref _dimzin, value); }
        public bool Dimalt { get => _dimalt; set => Set(ref _dimalt, value); }
        public bool DimfxlenOn { get => _dimfxlenOn; set => Set(ref _dimfxlenOn, value); }
        public bool Dimlim { get => _dimlim; set => Set(ref _dimlim, value); }
        public bool Dimsah { get => _dimsah; set => Set(ref _dimsah, value); }
        public bool Dimsd1 { get => _dimsd1; set => Set(ref _dimsd1, value); }
        public bool Dimsd2 { get => _dimsd2; set => Set(ref _dimsd2, value); }
        public bool Dimse1 { get => _dimse1; set => Set(ref _dimse1, value); }
        public bool Dimse2 { get => _dimse2; set => Set(ref _dimse2, value); }
        public bool Dimsoxd { get => _dimsoxd; set => Set(ref _dimsoxd, value); }
        public bool Dimtih { get => _dimtih; set => Set(ref _dimtih, value); }
        public bool Dimtoh { get => _dimtoh; set => Set(ref _dimtoh, value); }
        public bool Dimtol { get => _dimtol; set => Set(ref _dimtol, value); }
        public double Dimasz { get => _dimasz; set => Set(ref _dimasz, value); }
        public double Dimcen { get => _dimcen; set => Set(ref _dimcen, value); }
        public double Dimdli { get => _dimdli; set => Set(ref _dimdli, value); }
        public double Dimexe { get => _dimexe; set => Set(ref _dimexe, value); }
        public double Dimexo { get => _dimexo; set => Set(ref _dimexo, value); }
        public double Dimgap { get => _dimgap; set => Set(ref _dimgap, value); }
        public double Dimlfac { get => _dimlfac; set => Set(ref _dimlfac, value); }
        public double Dimrnd { get => _dimrnd; set => Set(ref _dimrnd, value); }
        public double Dimscale { get => _dimscale; set => Set(ref _dimscale, value); }
        public double Dimtsz { get => _dimtsz; set => Set(ref _dimtsz, value); }
        public double Dimtxt { get => _dimtxt; set => Set(ref _dimtxt, value); }
        public ObjectId Dimblk { get => _dimblk; set => Set(ref _dimblk, value); }
        public ObjectId Dimblk1 { get => _dimblk1; set => Set(ref _dimblk1, value); }
        public ObjectId Dimblk2 { get => _dimblk2; set => Set(ref _dimblk2, value); }
        public ObjectId Dimtxsty { get => _dimtxsty; set => Set(ref _dimtxsty, value); }
        public Color Dimclrd { get => _dimclrd; set => Set(ref _dimclrd, value); }
        public Color Dimclre { get => _dimclre; set => Set(ref _dimclre, value); }
        public Color Dimclrt { get => _dimclrt; set => Set(ref _dimclrt, value); }
        public char Dimdsep { get => _dimdsep; set => Set(ref _dimdsep, value); }
        public LineWeight Dimlwd { get => _dimlwd; set => Set(ref _dimlwd, value); }
        public LineWeight Dimlwe { get => _dimlwe; set => Set(ref _dimlwe, value); }
        public string Dimpost { get => _dimpost; set => Set(ref _dimpost, value ?? ""); }

        internal override void OnAppended(Database db)
        {
            if (_dimtxsty.IsNull || _dimtxsty.Database != db) _dimtxsty = db.Textstyle;
        }
    }

    public sealed class ViewTableRecord : SymbolTableRecord
    {
        private Point2d _center;
        private double _height = 297, _width = 420, _twist;
        private Point3d _target;
        private Vector3d _direction = Vector3d.ZAxis;
        private bool _perspective;

        public Point2d CenterPoint { get => _center; set => Set(ref _center, value); }
        public double Height { get => _height; set => Set(ref _height, value); }
        public double Width { get => _width; set => Set(ref _width, value); }
        public double ViewTwist { get => _twist; set => Set(ref _twist, value); }
        public Point3d Target { get => _target; set => Set(ref _target, value); }
        public Vector3d ViewDirection { get => _direction; set => Set(ref _direction, value); }
        public bool PerspectiveEnabled { get => _perspective; set => Set(ref _perspective, value); }
    }

    public readonly struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>, IEnumerable
    {
        internal SortedDictionary<string, ObjectId> Entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        private IEnumerable<KeyValuePair<string, ObjectId>> Live => Entries.Where(e => !e.Value.IsErased);
        public int Count => Live.Count();
        public bool Contains(string searchKey) => Entries.TryGetValue(searchKey, out var id) && !id.IsErased;

        public ObjectId GetAt(string entryName) =>
            Entries.TryGetValue(entryName, out var id) && !id.IsErased ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, entryName);

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Link is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            BeginWrite();
            if (Entries.TryGetValue(searchKey, out var old) && old.Target is DBObject previous && !ReferenceEquals(previous, newValue) && !previous.IsErased)
            {
                previous.Link.WriteEnabled = true;
                previous.Erase();
            }
            var id = newValue.Link is null ? Link.Database.AddObject(newValue, ObjectId) : newValue.ObjectId;
            if (newValue.Link.Database == Link.Database && newValue.OwnerId != ObjectId) newValue.SetOwner(ObjectId);
            Entries[searchKey] = id;
            return id;
        }

        public string NameAt(ObjectId id) => Live.FirstOrDefault(e => e.Value == id).Key;

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(Entries.Values);

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] _data;
        public Xrecord() { }
        public ResultBuffer Data
        {
            get => _data is null ? null : new ResultBuffer(_data);
            set { BeginWrite(); _data = value?.AsArray(); }
        }
    }

    public sealed class MLeaderStyle : DBObject
    {
        private double _arrowSize = 2.5, _doglegLength = 2.5, _landingGap = 1, _scale = 1, _textHeight = 2.5;
        private ObjectId _arrowSymbolId, _textStyleId;
        private ContentType _contentType = ContentType.MTextContent;
        private bool _enableDogleg = true, _enableLanding = true;
        private Color _leaderLineColor = Color.FromColorIndex(ColorMethod.ByBlock, 0), _textColor = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        private LineWeight _leaderLineWeight = LineWeight.ByBlock;
        private string _name = "Standard";

        public double ArrowSize { get => _arrowSize; set => Set(ref _arrowSize, value); }
        public ObjectId ArrowSymbolId { get => _arrowSymbolId; set => Set(ref _arrowSymbolId, value); }
        public ContentType ContentType { get => _contentType; set => Set(ref _contentType, value); }
        public double DoglegLength { get => _doglegLength; set => Set(ref _doglegLength, value); }
        public bool EnableDogleg { get => _enableDogleg; set => Set(ref _enableDogleg, value); }
        public bool EnableLanding { get => _enableLanding; set => Set(ref _enableLanding, value); }
        public double LandingGap { get => _landingGap; set => Set(ref _landingGap, value); }
        public Color LeaderLineColor { get => _leaderLineColor; set => Set(ref _leaderLineColor, value); }
        public LineWeight LeaderLineWeight { get => _leaderLineWeight; set => Set(ref _leaderLineWeight, value); }
        public double Scale { get => _scale; set => Set(ref _scale, value); }
        public Color TextColor { get => _textColor; set => Set(ref _textColor, value); }
        public double TextHeight { get => _textHeight; set => Set(ref _textHeight, value); }
        public ObjectId TextStyleId { get => _textStyleId; set => Set(ref _textStyleId, value); }

        /// <summary>Adds the style to the database's multileader style dictionary under the name.</summary>
        public ObjectId PostMLeaderStyleToDb(Database db, string styleName)
        {
            var dict = db.Writable<DBDictionary>(db.MLeaderStyleDictionaryId);
            _name = styleName;
            var id = dict.SetAt(styleName, this);
            db.CloseIfNoTransaction(dict);
            return id;
        }
    }

    public enum ContentType { BlockContent = 1, MTextContent = 2 }

    // ---- associativity (the stand-in keeps no associative networks) -------------------------------

    public class AssocNetwork : DBObject
    {
        /// <summary>The network attached to an object; the stand-in keeps none, so Null unless createIfDoesNotExist.</summary>
        public static ObjectId GetInstanceFromObject(ObjectId owningObjectId, bool createIfDoesNotExist, bool addToTopLevelNetwork, string dictionaryKey)
        {
            if (!createIfDoesNotExist) return ObjectId.Null;
            // AutoCAD creates and returns a new network when asked to, whereas this stub throws
            // NotApplicable.
            throw new Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in keeps no associative networks.");
        }
    }

    public class AssocAction : DBObject
    {
        /// <summary>Actions depending on an object; the stand-in keeps none.</summary>
        public static ObjectIdCollection GetActionsDependentOnObject(DBObject dbObject, bool readDependenciesWanted, bool writeDependenciesWanted) =>
            new ObjectIdCollection();
    }
}
