/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Database: the object
 * store keyed by handle, the default tables and dictionaries of an ISO (metric) drawing, header variables,
 * database events, linetype loading from the stand-in's acadiso.lin, WblockCloneObjects and the drawing
 * file in the stand-in's own JSON format (see DwgFile.cs).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Header variables, kept together so the drawing file can store them.</summary>
    internal sealed class HeaderVars
    {
        public UnitsValue Insunits = UnitsValue.Millimeters;
        public MeasurementValue Measurement = MeasurementValue.Metric;
        public ObjectId Clayer, Textstyle, Dimstyle, MLeaderstyle, CurrentSpaceId, ByLayerLinetype, ByBlockLinetype, ContinuousLinetype;
        public double Dimscale = 1, Dimlfac = 1, Textsize = 2.5, Ltscale = 1;
        public bool LineWeightDisplay, TileMode = true;
        public DimStyleTableRecord DimData;
    }

    public sealed class Database : DisposableWrapper
    {
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        internal long NextHandle = 1;
        internal HeaderVars Header = new HeaderVars();
        internal ObjectId[] Roots = new ObjectId[8];
        private string _filename = "";
        /// <summary>Set while the stand-in builds or reads a drawing: open modes are not checked then.</summary>
        internal bool Loading;

        /// <summary>
        /// noDocument is ignored in this stub. In AutoCAD it keeps the new database from being tied
        /// to the current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaults();
        }

        public event EventHandler DatabaseToBeDestroyed;
        public event ObjectEventHandler ObjectAppended;
        public event ObjectErasedEventHandler ObjectErased;
        public event ObjectEventHandler ObjectModified;
        public event ObjectEventHandler ObjectOpenedForModify;

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => Roots[0];
        public ObjectId LayerTableId => Roots[1];
        public ObjectId LinetypeTableId => Roots[2];
        public ObjectId TextStyleTableId => Roots[3];
        public ObjectId DimStyleTableId => Roots[4];
        public ObjectId RegAppTableId => Roots[5];
        public ObjectId NamedObjectsDictionaryId => Roots[6];
        public ObjectId MLeaderStyleDictionaryId => NamedEntry("ACAD_MLEADERSTYLE");

        public UnitsValue Insunits { get => Header.Insunits; set => Header.Insunits = value; }
        public MeasurementValue Measurement { get => Header.Measurement; set => Header.Measurement = value; }
        public ObjectId Clayer { get => Header.Clayer; set => Header.Clayer = Checked(value, typeof(LayerTableRecord)); }
        public ObjectId Textstyle { get => Header.Textstyle; set => Header.Textstyle = Checked(value, typeof(TextStyleTableRecord)); }
        public ObjectId Dimstyle { get => Header.Dimstyle; set => Header.Dimstyle = Checked(value, typeof(DimStyleTableRecord)); }
        public ObjectId MLeaderstyle { get => Header.MLeaderstyle; set => Header.MLeaderstyle = Checked(value, typeof(MLeaderStyle)); }
        public ObjectId CurrentSpaceId => Header.CurrentSpaceId;
        public ObjectId ByLayerLinetype => Header.ByLayerLinetype;
        public ObjectId ContinuousLinetype => Header.ContinuousLinetype;
        public double Dimscale { get => Header.Dimscale; set => Header.Dimscale = value; }
        public double Dimlfac { get => Header.Dimlfac; set => Header.Dimlfac = value; }
        public double Textsize { get => Header.Textsize; set => Header.Textsize = value; }
        public double Ltscale { get => Header.Ltscale; set => Header.Ltscale = value; }
        public bool LineWeightDisplay { get => Header.LineWeightDisplay; set => Header.LineWeightDisplay = value; }
        public bool TileMode { get => Header.TileMode; set => Header.TileMode = value; }
        public string Filename => _filename;
        /// <summary>
        /// Always false in this stub. In AutoCAD it is true when the file read needed recovery.
        /// </summary>
        public bool NeedsRecovery => false;
        public bool UndoRecording { get; private set; } = true;
        public void DisableUndoRecording(bool disable) => UndoRecording = !disable;

        private ObjectId Checked(ObjectId id, Type type)
        {
            if (id.IsNull || id.Database != this || !type.IsInstanceOfType(id.Target)) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            return id;
        }

        private ObjectId NamedEntry(string key) =>
            NamedObjectsDictionaryId.Target is DBDictionary nod && nod.Entries.TryGetValue(key, out var id) ? id : ObjectId.Null;

        // ---- object store -------------------------------------------------------------------------

        internal DBObject Lookup(long handle) => Objects.TryGetValue(handle, out var o) ? o : null;

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = Objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>
        /// createIfNotFound and identifier are ignored, and an unknown handle always throws
        /// eKeyNotFound. With createIfNotFound set, AutoCAD makes an id for the handle instead.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (Objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Unknown handle " + objHandle);
        }

        /// <summary>Puts a new object into the store under an owner, in the top transaction when one is open.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId owner, long handle = 0)
        {
            if (obj.Link is not null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            if (handle == 0) handle = NextHandle++;
            obj.Link = new DbLink { Database = this, Handle = handle, WriteEnabled = true };
            obj.SetOwner(owner);
            Objects[handle] = obj;
            var top = TransactionManager.TopTransaction;
            if (top is not null) top.Created(obj);
            else obj.Link.WriteEnabled = false;
            obj.OnAppended(this);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return obj.ObjectId;
        }

        /// <summary>Same as AddObject but keeps a given handle (file reading, defaults).</summary>
        internal void Restore(DBObject obj, long handle)
        {
            obj.Link = new DbLink { Database = this, Handle = handle };
            Objects[handle] = obj;
            NextHandle = Math.Max(NextHandle, handle + 1);
        }

        internal void Remove(DBObject obj)
        {
            if (obj.Link is null) return;
            Objects.Remove(obj.Link.Handle);
            obj.Link = null;
        }

        internal void RaiseOpenedForModify(DBObject obj) => ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

        /// <summary>Opens an object for write for the stand-in's own bookkeeping, in the top transaction if any.</summary>
        internal T Writable<T>(ObjectId id) where T : DBObject
        {
            var obj = (T)id.Target;
            var top = TransactionManager.TopTransaction;
            if (top is not null) return (T)top.GetObject(id, OpenMode.ForWrite);
            obj.Link.WriteEnabled = true;
            return obj;
        }

        internal void CloseIfNoTransaction(DBObject obj)
        {
            if (TransactionManager.TopTransaction is null && obj?.Link is not null) obj.Link.WriteEnabled = false;
        }

        internal bool HasRegApp(string name) => RegAppTableId.Target is SymbolTable t && t.Find(name) is not null;

        // ---- defaults -----------------------------------------------------------------------------

        private ObjectId Root<T>(int slot) where T : DBObject, new()
        {
            var obj = new T();
            Roots[slot] = AddObject(obj, ObjectId.Null);
            return Roots[slot];
        }

        private ObjectId Record(ObjectId table, SymbolTableRecord record)
        {
            var t = (SymbolTable)table.Target;
            t.Link.WriteEnabled = true;
            var id = t.Add(record);
            t.Link.WriteEnabled = false;
            record.Link.WriteEnabled = false;
            return id;
        }

        private void BuildDefaults()
        {
            Loading = true;
            Root<BlockTable>(0); Root<LayerTable>(1); Root<LinetypeTable>(2); Root<TextStyleTable>(3);
            Root<DimStyleTable>(4); Root<RegAppTable>(5); Root<DBDictionary>(6); Root<ViewTable>(7);
            Header.ByBlockLinetype = Record(LinetypeTableId, new LinetypeTableRecord { Name = "ByBlock" });
            Header.ByLayerLinetype = Record(LinetypeTableId, new LinetypeTableRecord { Name = "ByLayer" });
            Header.ContinuousLinetype = Record(LinetypeTableId, new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            Header.Clayer = Record(LayerTableId, new LayerTableRecord { Name = "0", LinetypeObjectId = Header.ContinuousLinetype });
            Header.Textstyle = Record(TextStyleTableId, new TextStyleTableRecord { Name = "Standard", FileName = "txt.shx" });
            Record(RegAppTableId, new RegAppTableRecord { Name = "ACAD" });
            Record(DimStyleTableId, new DimStyleTableRecord { Name = "Standard", Dimtxsty = Header.Textstyle });
            Header.Dimstyle = Record(DimStyleTableId, DimStyleTableRecord.Iso25(Header.Textstyle));
            Header.DimData = DimStyleTableRecord.Iso25(Header.Textstyle);

            var nod = (DBDictionary)NamedObjectsDictionaryId.Target;
            var layouts = new DBDictionary();
            var styles = new DBDictionary();
            nod.Link.WriteEnabled = true;
            nod.SetAt("ACAD_GROUP", new DBDictionary());
            nod.SetAt("ACAD_LAYOUT", layouts);
            nod.SetAt("ACAD_MLEADERSTYLE", styles);
            layouts.Link.WriteEnabled = styles.Link.WriteEnabled = true;
            var standard = new MLeaderStyle { TextStyleId = Header.Textstyle };
            Header.MLeaderstyle = styles.SetAt("Standard", standard);

            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            Header.CurrentSpaceId = Record(BlockTableId, model);
            Record(BlockTableId, paper);
            model.LayoutId = layouts.SetAt("Model", new Layout(true) { LayoutName = "Model", BlockTableRecordId = model.ObjectId });
            paper.LayoutId = layouts.SetAt("Layout1", new Layout(false) { LayoutName = "Layout1", BlockTableRecordId = paper.ObjectId });
            foreach (var o in Objects.Values) o.Link.WriteEnabled = false;
            foreach (var o in Objects.Values) o.IsModified = false;
            Loading = false;
        }

        // ---- dimension style data -----------------------------------------------------------------

        public DimStyleTableRecord GetDimstyleData()
        {
            return (DimStyleTableRecord)Header.DimData.Clone();
        }

        public void SetDimstyleData(DimStyleTableRecord record) => Header.DimData = (DimStyleTableRecord)record.Clone();

        // ---- linetypes ----------------------------------------------------------------------------

        /// <summary>Loads a linetype (or "*" for all) from a .lin file; the stand-in's acadiso.lin is built in.</summary>
        public void LoadLineTypeFile(string linetypeName, string fileName)
        {
            var definitions = LinFile.Read(fileName, this);
            var wanted = definitions.Where(d => linetypeName == "*" || string.Equals(d.Name, linetypeName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (wanted.Count == 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Linetype not in " + fileName + ": " + linetypeName);
            var table = Writable<LinetypeTable>(LinetypeTableId);
            foreach (var d in wanted)
            {
                if (table.Has(d.Name)) continue;
                var record = new LinetypeTableRecord { Name = d.Name, AsciiDescription = d.Description };
                record.SetDashes(d.Dashes);
                table.Add(record);
                CloseIfNoTransaction(record);
            }
            CloseIfNoTransaction(table);
        }

        // ---- files --------------------------------------------------------------------------------

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            DwgFile.Read(this, fileName);
            _filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Does nothing in this stub. In AutoCAD it reads in any objects not yet loaded and, when
        /// closeFile is true, releases the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        public void SaveAs(string fileName, DwgVersion version)
        {
            DwgFile.Write(this, fileName);
            _filename = Path.GetFullPath(fileName);
            SavedAs = true;
        }

        internal bool SavedAs { get; private set; }

        // ---- cloning ------------------------------------------------------------------------------

        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // deferTranslation is ignored in this stub. In AutoCAD, setting it postpones the
            // translation of cloned ids.
            if (id.IsNull || id.Database is null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            Cloner.Clone(this, identifiers, id, mapping, cloning);
        }

        protected override void DeleteUnmanagedObject()
        {
            DatabaseToBeDestroyed?.Invoke(this, EventArgs.Empty);
            if (ReferenceEquals(HostApplicationServices.WorkingDatabase, this)) HostApplicationServices.WorkingDatabase = null;
        }
    }

    public class HostApplicationServices
    {
        private static Database _working;
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        public static Database WorkingDatabase { get => _working; set => _working = value; }

        /// <summary>Support files the stand-in host has (as an AutoCAD install ships them); hzfs.shx is not among them.</summary>
        internal static readonly string[] SupportFiles =
        {
            "acadiso.lin", "acad.lin", "acadiso.dwt", "acad.dwt", "acadiso.pat", "txt.shx", "simplex.shx", "romans.shx",
            "isocp.shx", "gbenor.shx", "gbeitc.shx", "gbcbig.shx", "DWG To PDF.pc3", "monochrome.ctb", "acad.ctb",
        };

        public static string SupportFolder => Path.Combine(AppContext.BaseDirectory, "Support");

        /// <summary>A file found beside the drawing, in the working folder or among the host's support files; else eFileNotFound.</summary>
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound);
            if (Path.IsPathRooted(fileName) && File.Exists(fileName)) return fileName;
            var folders = new List<string>();
            if (database is not null && !string.IsNullOrEmpty(database.Filename)) folders.Add(Path.GetDirectoryName(database.Filename));
            folders.Add(Directory.GetCurrentDirectory());
            folders.Add(SupportFolder);
            foreach (var folder in folders)
            {
                var path = Path.Combine(folder, fileName);
                if (File.Exists(path)) return path;
            }
            var name = Path.GetFileName(fileName);
            // A listed support name gives a path in the Support folder even when no such file is
            // on disk. AutoCAD's FindFile returns only files it actually finds.
            if (SupportFiles.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase))) return Path.Combine(SupportFolder, name);
            throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((SymbolTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace];
    }
}
