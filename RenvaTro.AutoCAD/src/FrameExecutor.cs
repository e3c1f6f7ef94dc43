/*
 * Finds, validates, creates and replaces the single product frame insert in model space, all
 * inside one transaction supplied by the caller. Each insert's identity is a JSON Metadata record
 * in its extension dictionary, and a marker record on the block definition ties the definition's
 * name to its geometry. Find parses both records, and ValidateDefinition re-checks every entity of
 * the definition in the order Definition appended them. Preflight runs every check before anything
 * is written, so Apply can build the new definition and insert, carry over title values and then
 * erase the old insert. A thrown CadOperationException leaves rollback to the caller's
 * transaction, and Title, TitleRefreshNeeded and the part-sheet helpers reuse the same lookup.
 */
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>聊天是图框几何的唯一写入口；参数校验、身份、锁和事务回滚全部留在 AutoCAD 内。</summary>
public static class FrameExecutor
{
    /// <summary>
    /// Key of the extension-dictionary Xrecord on a frame insert that holds the serialized
    /// Metadata. Find treats any model-space insert carrying this key as a product frame.
    /// </summary>
    public const string MetadataKey = "RENVATRO_GF_FRAME";
    /// <summary>
    /// Key of the marker Xrecord on a block definition. ValidateDefinition accepts the definition
    /// only if this record's text equals the definition's own name.
    /// </summary>
    private const string DefinitionKey = "RENVATRO_GF_FRAME_DEFINITION";
    internal const string SecondBomNote = "图上已有带明细表的零件图（一张图只放一个明细表），这张未画明细表和球标；需要的话请在新图纸里画";
    /// <summary>
    /// Web defaults give camelCase property names. Disallowing unmapped members makes a record with
    /// extra fields fail to deserialize, which Find reports as frame_metadata_invalid. Writes use
    /// the same options, so stored records round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };

    /// <summary>
    /// Lifts a 2D point onto the z=0 plane, where all frame geometry lives.
    /// </summary>
    private static Point3d P(CadPoint point) => new(point.X, point.Y, 0);
    /// <summary>
    /// Colour index 256 with the ByLayer method, so entities and inserts take their colour from
    /// their layer; ValidateDefinition later requires exactly this.
    /// </summary>
    private static Autodesk.AutoCAD.Colors.Color ByLayer() => Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);

    /// <summary>
    /// Returns null when the owner has no extension dictionary or lacks the key. An entry that is
    /// present must be an Xrecord holding exactly one text value; otherwise this throws instead of
    /// treating the object as unowned.
    /// </summary>
    private static string? GetRecord(DBObject owner, Transaction tx, string key)
    {
        if (owner.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)tx.GetObject(owner.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(key)) return null;
        var xrecord = tx.GetObject(dictionary.GetAt(key), OpenMode.ForRead) as Xrecord
            ?? throw new CadOperationException("frame_metadata_invalid", "图框元数据类型无效，未接管。");
        using var data = xrecord.Data;
        var values = data?.AsArray();
        // The 8192-character cap bounds the JSON that is parsed later. A record with two values,
        // or with one non-text value, fails here.
        if (values is not { Length: 1 } || values[0].TypeCode != (short)DxfCode.Text || values[0].Value is not string text || text.Length > 8192)
            throw new CadOperationException("frame_metadata_invalid", "图框元数据格式无效，未接管。");
        return text;
    }

    /// <summary>
    /// Never overwrites: an existing entry under the key throws frame_metadata_conflict, so a
    /// definition or insert can be stamped only once. CreateExtensionDictionary does nothing when a
    /// dictionary already exists.
    /// </summary>
    private static void SetRecord(DBObject owner, Transaction tx, string key, string value)
    {
        owner.CreateExtensionDictionary();
        var dictionary = (DBDictionary)tx.GetObject(owner.ExtensionDictionary, OpenMode.ForWrite);
        if (dictionary.Contains(key)) throw new CadOperationException("frame_metadata_conflict", "已有元数据，不覆盖。");
        using var xrecord = new Xrecord();
        using var buffer = new ResultBuffer(new TypedValue((short)DxfCode.Text, value));
        xrecord.Data = buffer;
        dictionary.SetAt(key, xrecord);
        tx.AddNewlyCreatedDBObject(xrecord, true);
    }

    /// <summary>
    /// Stored form on the insert. Find accepts Version 1 to 4, and every write here uses 4. FrameId
    /// must parse as a Guid in N format, meaning 32 hex digits with no hyphens.
    /// </summary>
    private sealed record Metadata(int Version, string FrameId, FrameOptions Options);
    /// <summary>
    /// Options holds the effective configuration, whose Origin comes from the insert's actual
    /// position rather than the stored value.
    /// </summary>
    private sealed record FoundFrame(BlockReference Reference, Metadata Metadata, FrameOptions Options);

    /// <summary>
    /// Scans every model-space block reference, so the cost grows with the drawing. Returns null
    /// when no insert is tagged and the single tagged insert otherwise, and throws frame_ambiguous
    /// as soon as a second one appears. Every frame returned has passed the metadata, transform and
    /// definition checks below.
    /// </summary>
    private static FoundFrame? Find(Database db, Transaction tx)
    {
        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)tx.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var result = new List<FoundFrame>();
        foreach (ObjectId id in model)
        {
            // Checking the class name first avoids opening every entity; erased ids are skipped.
            if (id.IsErased || id.ObjectClass.Name != "AcDbBlockReference") continue;
            var reference = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
            var raw = GetRecord(reference, tx, MetadataKey);
            if (raw is null) continue;
            // The throw happens on seeing a second tagged insert, before that insert is validated,
            // so any two product frames block every operation built on Find.
            if (result.Count > 0) throw new CadOperationException("frame_ambiguous", "存在多个本产品图框，不能猜测修改目标。");
            Metadata meta;
            Scale3d scale;
            Point3d position;
            FrameOptions effective;
            BlockTableRecord definition;
            try
            {
                using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 8 });
                // A duplicated key would let the parser silently keep one value, so duplicates
                // count as invalid metadata.
                if (ToolCatalog.HasDuplicateFields(document.RootElement)) throw new JsonException();
                meta = JsonSerializer.Deserialize<Metadata>(document.RootElement, Options) ?? throw new JsonException();
            }
            catch (JsonException) { throw new CadOperationException("frame_metadata_invalid", "图框元数据无法解析，未接管。"); }
            // The stored options must validate on their own before the insert's transform is
            // compared against them.
            if (meta.Version is < 1 or > 4 || !Guid.TryParseExact(meta.FrameId, "N", out _) || !FrameTools.Validate(meta.Options).Valid)
                throw new CadOperationException("frame_metadata_invalid", "图框元数据版本或配置不受支持，未接管。");
            scale = reference.ScaleFactors; position = reference.Position;
            // The insert must still look as Apply left it: Z-axis normal, no rotation, z of 0 and
            // all three scale factors equal to Options.Scale within 1e-8. For example, a stored
            // scale of 2 with an X factor of 2.0000001 fails. Attributes are allowed only on
            // draft-title frames.
            if (!reference.Normal.IsEqualTo(Vector3d.ZAxis) || Math.Abs(reference.Rotation) > 1e-9 || Math.Abs(position.Z) > 1e-8
                || Math.Abs(scale.X - meta.Options.Scale) > 1e-8 || Math.Abs(scale.Y - meta.Options.Scale) > 1e-8 || Math.Abs(scale.Z - meta.Options.Scale) > 1e-8
                || reference.IsDynamicBlock || (!meta.Options.DraftTitle && reference.AttributeCollection.Count > 0))
                throw new CadOperationException("frame_transform_changed", "图框已旋转、改比例或增加属性；未擅自替换。");
            // The stored origin is replaced by the insert's current position, so a frame the user
            // moved is accepted. That position must still pass FrameTools.Validate.
            effective = meta.Options with { Origin = new CadPoint(position.X, position.Y) };
            if (!FrameTools.Validate(effective).Valid) throw new CadOperationException("frame_transform_changed", "图框实际位置无效。");
            definition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            // The stored version is passed along, so the definition is checked against the name
            // for the revision it was created under.
            ValidateDefinition(db, tx, definition, effective, meta.Version);
            // The return value is discarded; any exception thrown here stops the lookup, as the
            // other checks do.
            if (effective.DraftTitle) DraftTitleNative.Values(reference, tx);
            result.Add(new FoundFrame(reference, meta, effective));
        }
        // At most one entry can exist, because a second tagged insert throws above.
        return result.SingleOrDefault();
    }

    /// <summary>
    /// Rebuilds the expected layout from the options and compares it entity by entity, in the same
    /// sequence Definition appends them: rectangles, lines, labels, then draft-title entities. Any
    /// mismatch throws frame_definition_conflict, so a same-named definition the user has edited is
    /// never reused or overwritten. revision defaults to the current version, 4.
    /// </summary>
    private static void ValidateDefinition(Database db, Transaction tx, BlockTableRecord block, FrameOptions options, int revision = 4)
    {
        void Check(bool condition)
        {
            if (!condition) throw new CadOperationException("frame_definition_conflict", "同名图框定义缺少本产品标记或几何已改变，未覆盖。");
        }
        // The marker record must hold the block's own name, so a same-named block that Definition
        // did not create fails. The block must also not come from an xref, must have its origin at
        // zero and must use millimetre units.
        Check(block.Name == FrameTools.DefinitionName(options, revision)
            && GetRecord(block, tx, DefinitionKey) == block.Name
            && !block.IsFromExternalReference
            && block.Origin.IsEqualTo(Point3d.Origin)
            && block.Units == UnitsValue.Millimeters);
        FrameLayout expected = AdditionalBand.Layout(options, options.Additional).Frame;
        // Non-erased ids, which the checks below pair with the layout purely by position.
        ObjectId[] ids = [.. block.Cast<ObjectId>().Where(id => !id.IsErased)];
        bool Near(Point3d a, CadPoint p) => a.DistanceTo(P(p)) < 1e-8;
        int baseCount = expected.Rectangles.Length + expected.Lines.Length + expected.Labels.Length;
        // Without a draft title the entity count must match exactly. With one, extra entities must
        // follow the base ones. For example, 2 rectangles, 10 lines and 6 labels give a base of
        // 18.
        Check(options.DraftTitle ? ids.Length > baseCount : ids.Length == baseCount);
        int index = 0;
        // Opens the next id in sequence and requires ByLayer colour, linetype and lineweight, a
        // linetype scale of 1 and the given layer, matching what Append in Definition sets.
        Entity Next(string layer)
        {
            var entity = tx.GetObject(ids[index++], OpenMode.ForRead) as Entity;
            Check(entity is not null);
            Check(entity!.Layer == layer && entity.LineWeight == LineWeight.ByLayer && entity.Color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByLayer
                && entity.Linetype == "ByLayer" && entity.LinetypeScale == 1.0);
            return entity;
        }
        foreach (var rectangle in expected.Rectangles)
        {
            // Each rectangle must be a flat, closed polyline with four vertices and zero elevation
            // and thickness.
            Check(Next(rectangle.Layer) is Polyline p && p.Closed && p.NumberOfVertices == 4
                && p.Normal.IsEqualTo(Vector3d.ZAxis) && p.Elevation == 0 && p.Thickness == 0);
            // Reopens the entity just checked so its vertices can be read.
            Polyline polyline = (Polyline)tx.GetObject(ids[index - 1], OpenMode.ForRead);
            var first = rectangle.First; var op = rectangle.Opposite;
            // Vertices run from the first corner, across in X, to the opposite corner, then back
            // in Y. For example, first (0,0) and opposite (420,297) expect (0,0), (420,0),
            // (420,297), (0,297). A polyline traced in the other direction fails.
            var expectedVertices = new[] { first, new CadPoint(op.X, first.Y), op, new CadPoint(first.X, op.Y) };
            // Every segment must be straight, with zero bulge and zero start and end widths.
            for (int i = 0; i < 4; i++) Check(Near(polyline.GetPoint3dAt(i), expectedVertices[i]) && polyline.GetBulgeAt(i) == 0 && polyline.GetStartWidthAt(i) == 0 && polyline.GetEndWidthAt(i) == 0);
        }
        foreach (var line in expected.Lines)
        { Check(Next(line.Layer) is Line l && Near(l.StartPoint, line.Start) && Near(l.EndPoint, line.End) && l.Thickness == 0); }
        var textStyles = (TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // The text style must exist before label style ids can be compared with it.
        Check(textStyles.Has("GB-汉字"));
        foreach (var label in expected.Labels)
        {
            // With centre/middle justification the alignment point is the anchor Definition sets,
            // so it is compared instead of Position. Height 3.5 and width factor 0.7 must match
            // exactly.
            Check(Next("6文字层") is DBText t && t.TextString == label.Text && Near(t.AlignmentPoint, label.Position)
                && t.Height == 3.5 && t.WidthFactor == 0.7 && t.TextStyleId == textStyles["GB-汉字"] && t.Normal.IsEqualTo(Vector3d.ZAxis)
                && t.Rotation == 0 && t.HorizontalMode == TextHorizontalMode.TextCenter && t.VerticalMode == TextVerticalMode.TextVerticalMid && t.Thickness == 0);
        }
        // The ids after the base entities belong to the draft title and are handed to
        // DraftTitleNative to check.
        if (options.DraftTitle) DraftTitleNative.ValidateDefinition(db, tx, [.. ids.Skip(baseCount)], options, revision);
    }

    /// <summary>先写定义，失败时保持工作图纸原状；成图框由调用方在同一事务内放置并写元数据。</summary>
    private static ObjectId Definition(Database db, Transaction tx, FrameOptions options)
    {
        // An existing definition with this name is reused only after it passes full validation; a
        // mismatch throws instead of being edited.
        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        // New definitions always use the name for revision 4.
        string name = FrameTools.DefinitionName(options, 4);
        if (blocks.Has(name))
        {
            var existing = (BlockTableRecord)tx.GetObject(blocks[name], OpenMode.ForRead);
            ValidateDefinition(db, tx, existing, options);
            return existing.ObjectId;
        }
        // The block table is opened for write only when a new record has to be added.
        blocks.UpgradeOpen();
        using var block = new BlockTableRecord { Name = name, Origin = Point3d.Origin, Units = UnitsValue.Millimeters };
        ObjectId id = blocks.Add(block);
        tx.AddNewlyCreatedDBObject(block, true);

        FrameLayout layout = AdditionalBand.Layout(options, options.Additional).Frame;
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Owns each new entity: it checks that the layer exists and is unlocked, applies database
        // defaults and then the ByLayer properties, appends the entity, and only then runs finish.
        // A missing or locked layer throws, and the transaction's rollback discards the partly
        // built block.
        void Append(Entity entity, string layer, Action? finish = null)
        { using (entity)
            {
                if (!layers.Has(layer) || ((LayerTableRecord)tx.GetObject(layers[layer], OpenMode.ForRead)).IsLocked)
                    throw new CadOperationException("layer_locked", "图框所需图层缺失或锁定。");
                // Database defaults are applied first, so the explicit layer and ByLayer settings
                // that follow override them.
                entity.SetDatabaseDefaults(db); entity.LayerId = layers[layer];
                entity.Color = ByLayer(); entity.LineWeight = LineWeight.ByLayer; entity.Linetype = "ByLayer"; entity.LinetypeScale = 1;
                block.AppendEntity(entity); tx.AddNewlyCreatedDBObject(entity, true);
                finish?.Invoke();
            } }
        // 0°/1:1 的局部图框保存在块定义中，插入件继承 ByLayer。
        foreach (var frameRectangle in layout.Rectangles)
        {
            var first = frameRectangle.First; var opposite = frameRectangle.Opposite;
            var vertices = new[] { first, new CadPoint(opposite.X, first.Y), opposite, new CadPoint(first.X, opposite.Y) };
            var rectangle = new Polyline(4) { Closed = true, Normal = Vector3d.ZAxis, Elevation = 0 };
            // Same vertex order that ValidateDefinition expects, with zero bulge and widths.
            for (int i = 0; i < 4; i++) rectangle.AddVertexAt(i, new Point2d(vertices[i].X, vertices[i].Y), 0, 0, 0);
            Append(rectangle, frameRectangle.Layer);
        }
        foreach (var line in layout.Lines) Append(new Line(P(line.Start), P(line.End)), line.Layer);
        var textStyles = (TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        foreach (FrameLabel label in layout.Labels)
        {
            var text = new DBText();
            Append(text, "6文字层", () =>
            {
                text.TextStyleId = textStyles["GB-汉字"]; text.Normal = Vector3d.ZAxis; text.Rotation = 0; text.TextString = label.Text;
                text.Height = 3.5; text.WidthFactor = 0.7;
                text.HorizontalMode = TextHorizontalMode.TextCenter; text.VerticalMode = TextVerticalMode.TextVerticalMid;
                // Position and alignment point both start at the label point; AdjustAlignment then
                // recomputes Position from the alignment point.
                text.Position = P(label.Position); text.AlignmentPoint = P(label.Position);
                // The target database is made the working database so the alignment is computed
                // against db, and the previous one is restored in finally even on failure.
                var previous = HostApplicationServices.WorkingDatabase;
                try { HostApplicationServices.WorkingDatabase = db; text.AdjustAlignment(db); }
                finally { HostApplicationServices.WorkingDatabase = previous; }
            });
        }
        // Draft-title entities go last, after the base entities, which is where ValidateDefinition
        // looks for them.
        if (options.DraftTitle) DraftTitleNative.Append(db, tx, block, options);
        // The marker record is written last, so if any earlier step throws, no marked definition
        // survives the rolled-back transaction.
        SetRecord(block, tx, DefinitionKey, name);
        return id;
    }

    /// <summary>
    /// Runs every check Apply needs without writing anything: a writable millimetre drawing, the
    /// existence rule for each tool, valid resolved options, a valid same-named definition if one
    /// exists, unlocked layers, and an old insert with no other attached data. Apply calls it
    /// first, so failures happen before any geometry changes.
    /// </summary>
    public static void Preflight(Database db, Transaction tx, string tool, FrameOptions options, FramePatch? patch)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        var existing = Find(db, tx);
        // Create is refused when a product frame exists, unless AutoFrameFollow reports owning
        // that frame; Apply then erases the owned frame once the new one is built.
        if (tool == "frame.geometry.create" && existing is not null && !AutoFrameFollow.Owns(db, tx, existing.Metadata.FrameId)) throw new CadOperationException("frame_exists", "已有本产品图框，请用修改图框几何，避免重复。");
        if (tool == "frame.geometry.modify" && existing is null) throw new CadOperationException("frame_missing", "没有本产品图框元数据，请先建立图框几何。");
        // Create takes the options as given, while modify applies the patch to the frame's
        // effective options.
        FrameOptions next = tool == "frame.geometry.create" ? options! : FrameTools.Apply(existing!.Options, patch!);
        // Turning the draft title off would drop attribute values, so that change is refused.
        if (existing?.Options.DraftTitle == true && !next.DraftTitle) throw new CadOperationException("title_removal_not_supported", "草案标题栏含属性；当前不支持移除，以免丢失内容。");
        // The result is discarded; anything this throws aborts the preflight.
        AdditionalBand.Layout(next, next.Additional);
        var validation = FrameTools.Validate(next);
        if (!validation.Valid) throw new CadOperationException(validation.ErrorCode!, validation.Message!);
        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        string definition = FrameTools.DefinitionName(next, 4);
        // Checking here moves the failure Definition would raise to before any write.
        if (blocks.Has(definition)) ValidateDefinition(db, tx, (BlockTableRecord)tx.GetObject(blocks[definition], OpenMode.ForRead), next);
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        // A layer that does not exist is not an error here; Definition throws only when it
        // actually needs a missing layer.
        foreach (string layer in new[] { "图框层", "7标注层", "1轮廓实线层", "6文字层" })
            if (layers.Has(layer) && ((LayerTableRecord)tx.GetObject(layers[layer], OpenMode.ForRead)).IsLocked) throw new CadOperationException("layer_locked", "图框所需图层已锁定，整组未执行。");
        if (existing is not null && ((LayerTableRecord)tx.GetObject(existing.Reference.LayerId, OpenMode.ForRead)).IsLocked)
            throw new CadOperationException("layer_locked", "旧图框图层已锁定，未替换。");
        // The extension dictionary exists because Find read the metadata from it. Replacing the
        // insert would lose XData or extra dictionary entries, so only the single metadata entry
        // is allowed.
        if (existing is not null)
        {
            using var xdata = existing.Reference.XData;
            var extensionDictionary = (DBDictionary)tx.GetObject(existing.Reference.ExtensionDictionary, OpenMode.ForRead);
            if (xdata is not null || extensionDictionary.Count != 1) throw new CadOperationException("linked_entity", "图框含其他关联数据，未擅自替换。");
        }
    }

    /// <summary>
    /// Read-only, but Find still runs all of its validation, so a tampered frame also fails to
    /// read.
    /// </summary>
    public static RenvaTro.Contracts.ToolExecutionResult Read(Database db, Transaction tx)
    {
        FoundFrame found = Find(db, tx) ?? throw new CadOperationException("frame_missing", "没有本产品图框元数据，请先建立图框几何。");
        return Result(found.Reference, found.Metadata.FrameId, found.Options, found.Options.DraftTitle ? "已读取图框（含待审核标题栏草案）。" : "已读取图框几何（不含标题栏）。");
    }

    /// <summary>
    /// Returns null when no frame exists; ambiguous frames and invalid metadata still throw.
    /// </summary>
    internal static (ObjectId Sheet, string FrameId, FrameOptions Options)? Current(Database db, Transaction tx)
    {
        FoundFrame? found = Find(db, tx);
        return found is null ? null : (found.Reference.ObjectId, found.Metadata.FrameId, found.Options);
    }
    /// <summary>
    /// Switches the insert to the definition for next and moves it while keeping attribute text.
    /// Each attribute whose tag exists in the new definition is re-based on that definition and its
    /// old text restored. Attributes with unknown tags are left as they are, and the metadata
    /// record is not rewritten here.
    /// </summary>
    internal static void ResizeSheet(Database db, Transaction tx, ObjectId sheet, FrameOptions next)
    {
        var validation = FrameTools.Validate(next);
        if (!validation.Valid) throw new CadOperationException(validation.ErrorCode!, validation.Message!);
        var reference = (BlockReference)tx.GetObject(sheet, OpenMode.ForRead);
        if (((LayerTableRecord)tx.GetObject(reference.LayerId, OpenMode.ForRead)).IsLocked) throw new CadOperationException("layer_locked", "图框图层锁定，未换图幅。");
        var definition = Definition(db, tx, next);
        reference.UpgradeOpen();
        // Position is set before the attributes are re-based, so BlockTransform already reflects
        // the new location.
        reference.BlockTableRecord = definition; reference.Position = P(next.Origin);
        var fields = new Dictionary<string, AttributeDefinition>(StringComparer.Ordinal);
        foreach (ObjectId id in (BlockTableRecord)tx.GetObject(definition, OpenMode.ForRead))
            if (tx.GetObject(id, OpenMode.ForRead) is AttributeDefinition f) fields.TryAdd(f.Tag, f);
        foreach (ObjectId id in reference.AttributeCollection)
        {
            var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForWrite);
            if (fields.TryGetValue(attribute.Tag, out var field))
            {
                // SetAttributeFromBlock also copies the definition's default text, so the current
                // value is saved first and then written back.
                var value = attribute.TextString; attribute.SetAttributeFromBlock(field, reference.BlockTransform); attribute.TextString = value;
                var previous = HostApplicationServices.WorkingDatabase;
                try { HostApplicationServices.WorkingDatabase = db; attribute.AdjustAlignment(db); }
                finally { HostApplicationServices.WorkingDatabase = previous; }
            }
        }
    }

    /// <summary>
    /// The full create-or-replace path runs Preflight, then Find again, and resolves the identity:
    /// modify keeps the old FrameId and create mints a new Guid. It then captures the title values,
    /// builds or reuses the definition, inserts and stamps the new reference, and only then erases
    /// the old insert. Title values from the old frame move to the new insert, so a paper change
    /// keeps what was typed.
    /// </summary>
    public static RenvaTro.Contracts.ToolExecutionResult Apply(Database db, Transaction tx, string tool, FrameOptions? options, FramePatch? patch, FrameEnvironmentGuard environment)
    {
        Preflight(db, tx, tool, options, patch);
        FoundFrame? existing = Find(db, tx);
        FrameOptions next = tool == "frame.geometry.create" ? options! : FrameTools.Apply(existing!.Options, patch!);
        string id = tool == "frame.geometry.modify" ? existing!.Metadata.FrameId : Guid.NewGuid().ToString("N");
        // Values are read only from a frame that has a draft title; otherwise this is null.
        IReadOnlyDictionary<string, string>? titleValues = existing?.Options.DraftTitle == true ? DraftTitleNative.Values(existing.Reference, tx) : null;
        if (tool == "frame.geometry.create") titleValues = CommonContent.ForNewFrame(titleValues);
        DimensionExecutor.Setup(db, tx);
        var definition = Definition(db, tx, next);
        using var reference = new BlockReference(P(next.Origin), definition);
        // The insert is appended first; normal, rotation, scale and ByLayer properties are then
        // set on the insert now in the database.
        BasicGeometryExecutor.Append(db, tx, reference, "图框层", "frame");
        reference.Normal = Vector3d.ZAxis; reference.Rotation = 0; reference.ScaleFactors = new Scale3d(next.Scale);
        reference.Color = ByLayer(); reference.LineWeight = LineWeight.ByLayer; reference.Linetype = "ByLayer"; reference.LinetypeScale = 1;
        if (next.DraftTitle) { DraftTitleNative.CreateAttributes(db, tx, reference, next, titleValues!); DraftTitleNative.ValidateFit(reference, tx); }
        // Metadata always records version 4 and the resolved options, including the new origin.
        SetRecord(reference, tx, MetadataKey, JsonSerializer.Serialize(new Metadata(4, id, next), Options));
        // The old insert is erased only after the new one is complete, and both changes commit or
        // roll back together.
        if (existing is not null) { existing.Reference.UpgradeOpen(); existing.Reference.Erase(); }
        // Only modify calls FollowFrame.
        if (tool == "frame.geometry.modify") BomTableExecutor.FollowFrame(db, tx);
        environment.Configure(db, tx, next);
        return Result(reference, id, next, $"图框几何{(existing is null?"已建立":"已替换")} · {next.Paper} · {RenvaTro.Domain.DrawingScale.Text(next.Scale)}；GB环境已设置。{(next.DraftTitle?"含待审核标题栏草案（非GB合规声明）":"不含标题栏")}，零件几何未缩放。");
    }

    /// <summary>外部错误校正后，图框身份和范围不变，但属性刷新需进入同次撤销组。</summary>
    internal static bool TitleRefreshNeeded(Database db, Transaction tx, ObjectId? sourceOwner = null)
    {
        // Returns false when there is no frame, the frame has no draft title, or sourceOwner names
        // a different insert.
        var found = Find(db, tx);
        if (found?.Options.DraftTitle != true || (sourceOwner is { } owner && found.Reference.ObjectId != owner)) return false;
        // Recomputes the derived values from the current attributes. A refresh is needed when
        // RENVATRO_CODE_VIEW differs from the computed DWG_CODE, or SCALE differs from the computed
        // SCALE.
        var expected = TitleBlockData.Read(DraftTitleNative.Values(found.Reference, tx), found.Options.Scale, true);
        foreach (ObjectId id in found.Reference.AttributeCollection)
        {
            var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
            if ((attribute.Tag == "RENVATRO_CODE_VIEW" && attribute.TextString != expected["DWG_CODE"])
                || (attribute.Tag == "SCALE" && attribute.TextString != expected["SCALE"])) return true;
        }
        return false;
    }

    /// <summary>明细表跟标题栏配对：在它之上加一张新图纸，标题栏和属性块一次画完——两个分槽随后条件式刷新会削掉明细表。</summary>
    internal static ObjectId AppendPartSheet(Database db, Transaction tx, FrameOptions options, IReadOnlyDictionary<string, string> values, FrameEnvironmentGuard environment)
    {
        // Unlike Apply, this runs neither Preflight nor Find: the sheet is added alongside any
        // existing frame, and no metadata record is written here.
        var validation = FrameTools.Validate(options);
        if (!validation.Valid) throw new CadOperationException(validation.ErrorCode!, validation.Message!);
        DimensionExecutor.Setup(db, tx);
        using var reference = new BlockReference(P(options.Origin), Definition(db, tx, options));
        var id = BasicGeometryExecutor.Append(db, tx, reference, "图框层", "frame");
        reference.Normal = Vector3d.ZAxis; reference.ScaleFactors = new Scale3d(options.Scale);
        reference.Color = ByLayer(); reference.Linetype = "ByLayer"; reference.LinetypeScale = 1;
        // Draft-title attributes are always created here, whatever options.DraftTitle says.
        DraftTitleNative.CreateAttributes(db, tx, reference, options, CommonContent.ForNewFrame(values));
        DraftTitleNative.ValidateFit(reference, tx);
        environment.Configure(db, tx, options);
        return id;
    }

    /// <summary>
    /// An ambiguous result still counts as having a frame, so two frames give true instead of
    /// throwing; other errors propagate.
    /// </summary>
    internal static bool HasProductFrame(Database db, Transaction tx)
    {
        try { return Find(db, tx) is not null; }
        catch (CadOperationException ex) when (ex.Code == "frame_ambiguous") { return true; }
    }

    /// <summary>
    /// True when a single frame exists that AutoFrameFollow does not own, or when the frames are
    /// ambiguous.
    /// </summary>
    internal static bool HasOwnedProductFrame(Database db, Transaction tx)
    {
        try { var current = Current(db, tx); return current.HasValue && !AutoFrameFollow.Owns(db, tx, current.Value.FrameId); }
        catch (CadOperationException ex) when (ex.Code == "frame_ambiguous") { return true; }
    }

    /// <summary>
    /// Stamps metadata onto a sheet insert. A different existing product frame makes this throw,
    /// and SetRecord refuses a sheet that is already stamped.
    /// </summary>
    internal static void MarkPartSheet(Database db, Transaction tx, ObjectId sheet, FrameOptions options, string? keepFrameId)
    {
        var existing = Find(db, tx);
        if (existing is not null && existing.Reference.ObjectId != sheet) throw new CadOperationException("frame_ambiguous", "当前图纸已有本产品图框，明细表无法确定与哪个标题栏对齐；请在新图纸中绘制。");
        var reference = (BlockReference)tx.GetObject(sheet, OpenMode.ForWrite);
        // 主按钮改标题时沿用原身份，重画明细表才能跟得上；新图纸里的明细表得到全新身份
        string id = keepFrameId is not null && Guid.TryParseExact(keepFrameId, "N", out _)
            ? keepFrameId : Guid.NewGuid().ToString("N");
        SetRecord(reference, tx, MetadataKey, JsonSerializer.Serialize(new Metadata(4, id, options), Options));
    }

    /// <summary>零件图框的身份（没有就返回 null）。</summary>
    internal static string? PartSheetFrameId(Transaction tx, ObjectId id)
    {
        // A lenient counterpart to Find: it returns null for null, erased or non-insert ids and
        // for unparsable JSON, and checks no version, transform or definition. A malformed Xrecord
        // still throws from GetRecord.
        if (id.IsNull || id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not BlockReference reference) return null;
        var raw = GetRecord(reference, tx, MetadataKey);
        if (raw is null) return null;
        try
        {
            using var document = JsonDocument.Parse(raw);
            return JsonSerializer.Deserialize<Metadata>(document.RootElement, Options)?.FrameId;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Does nothing when there is no frame or the frame has no draft title.
    /// </summary>
    internal static void RefreshTitle(Database db, Transaction tx)
    {
        var found = Find(db, tx);
        if (found?.Options.DraftTitle == true) DraftTitleNative.Refresh(db, tx, found.Reference, found.Options);
    }

    /// <summary>改标题要认零件图。没选中或选中的不是图框上的东西（主按钮也不带身份）时，
    /// 退回全图里有草案标题栏的图框；一张都没有才报图框未建。</summary>
    private static (FoundFrame Frame, string? Notice)? Chosen(Database db, Transaction tx, IReadOnlyCollection<ObjectId> selected)
    {
        // 只在含标题栏的零件图框里找；明细表身在图框内但不是该改的那张
        List<(FrameOptions Options, ObjectId Id)> partFrames = SheetFrames.WithIds(db, tx).Where(s => s.Frame.DraftTitle).ToList();
        // With no draft-title frame this returns null, and Title falls back to Find.
        if (partFrames.Count == 0) return null;
        (FrameOptions Options, ObjectId Id)? chosen = null;
        // The first selected object that settles the choice wins: either a frame insert itself, or
        // any entity whose extents centre lies inside a frame.
        foreach (var id in selected)
        {
            if (id.IsNull || id.IsErased || id.Database != db) continue;
            var owned = partFrames.FirstOrDefault(s => s.Id == id);
            if (!owned.Id.IsNull) { chosen = owned; break; }
            if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
            Extents3d extents;
            // Objects whose extents cannot be computed are skipped.
            try { extents = entity.GeometricExtents; } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            var mid = new CadPoint((extents.MinPoint.X + extents.MaxPoint.X) / 2, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2);
            // Bounds come from xs, and when frames overlap the smallest scale wins. For example, a
            // centre at (50,50) inside both a scale-1 and a scale-2 frame picks the scale-1 frame.
            var inside = partFrames.Where(s => { var (left, bottom, right, top) = xs(s.Options); return mid.X >= left && mid.X <= right && mid.Y >= bottom && mid.Y <= top; }).OrderBy(s => s.Options.Scale).FirstOrDefault();
            if (!inside.Id.IsNull) { chosen = inside; break; }
        }
        string? notice = null;
        if (chosen is null)
        {
            // The fallback takes the frame with the highest handle as the most recently created; a
            // notice is added only when there is more than one frame.
            chosen = partFrames.OrderByDescending(s => s.Id.Handle.Value).First();
            if (partFrames.Count > 1)
            {
                var reference = (BlockReference)tx.GetObject(chosen.Value.Id, OpenMode.ForRead);
                string name = DraftTitleNative.Values(reference, tx).TryGetValue("DWG_NAME", out var n) && !string.IsNullOrWhiteSpace(n) ? $"「{n}」" : "最近画的那张";
                notice = $"图上有 {partFrames.Count} 张图框，没选中哪张，改的是最近画的{name}；要改别的，先选中那张图框里的任意图元再发";
            }
        }
        var metadataReference = (BlockReference)tx.GetObject(chosen.Value.Id, OpenMode.ForRead);
        Metadata? meta = null;
        // Unlike Find, this path reads the metadata without validating it, and JSON errors are
        // swallowed.
        try { var raw = GetRecord(metadataReference, tx, MetadataKey); if (raw is not null) meta = JsonSerializer.Deserialize<Metadata>(raw, Options); } catch (JsonException) { }
        return (new FoundFrame(metadataReference, meta!, chosen.Value.Options), notice);
    }

    /// <summary>
    /// Reads the draft title of the chosen frame, and edits it when a patch is given. A selection
    /// narrows the choice through Chosen; otherwise Find supplies the single frame. Only attributes
    /// whose tag appears as a property of the patch are rewritten, after which the fit is validated
    /// and derived fields are refreshed.
    /// </summary>
    internal static RenvaTro.Contracts.ToolExecutionResult Title(Database db, Transaction tx, JsonElement? patch, IReadOnlyCollection<ObjectId>? selected = null)
    {
        string? notice = null; FoundFrame? frame = null;
        if (selected is not null)
        {
            var chosen = Chosen(db, tx, selected);
            if (chosen is { } c) { frame = c.Frame; notice = c.Notice; }
        }
        // Falls back to Find when there was no selection or no draft-title frame was found.
        frame ??= Find(db, tx) ?? throw new CadOperationException("frame_missing", "请先创建带草案标题栏的图框。");
        if (!frame.Options.DraftTitle) throw new CadOperationException("title_missing", "当前图框没有草案标题栏。");
        if (patch is { } editing)
        {
            CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
            if (((LayerTableRecord)tx.GetObject(frame.Reference.LayerId, OpenMode.ForRead)).IsLocked) throw new CadOperationException("layer_locked", "图框图层锁定。");
            var current = DraftTitleNative.Values(frame.Reference, tx);
            // TitleBlockData.Apply derives the full set of new values from the current ones plus
            // the patch; only the tags named in the patch are written back.
            var values = TitleBlockData.Apply(current, editing, frame.Options.Additional);
            foreach (ObjectId id in frame.Reference.AttributeCollection)
            {
                var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
                // JsonElement property lookup is case-sensitive, so a patch key must match the tag
                // exactly.
                if (editing.TryGetProperty(attribute.Tag, out _))
                {
                    if (((LayerTableRecord)tx.GetObject(attribute.LayerId, OpenMode.ForRead)).IsLocked) throw new CadOperationException("layer_locked", "标题属性图层锁定。");
                    // values must contain every tag named in the patch, or the indexer throws.
                    attribute.UpgradeOpen(); attribute.TextString = values[attribute.Tag];
                    var previous = HostApplicationServices.WorkingDatabase;
                    try { HostApplicationServices.WorkingDatabase = db; attribute.AdjustAlignment(db); }
                    finally { HostApplicationServices.WorkingDatabase = previous; }
                }
            }
            DraftTitleNative.ValidateFit(frame.Reference, tx);
            // Refresh runs after the edits, so derived fields follow the new values.
            DraftTitleNative.Refresh(db, tx, frame.Reference, frame.Options);
        }
        var result = TitleBlockData.Read(DraftTitleNative.Values(frame.Reference, tx), frame.Options.Scale, frame.Options.Additional);
        return new RenvaTro.Contracts.ToolExecutionResult(true, null, "待审核标题栏草案：" + (patch is null ? "已读取" : "已更新并同步图号") + (notice is null ? "" : "\n提醒：" + notice + "。"), frame.Reference.Handle.ToString(), JsonSerializer.SerializeToElement(result));
    }

    /// <summary>
    /// Frame bounds in drawing units: the origin plus the layout's width and height multiplied by
    /// scale. For example, width 420, height 297 and scale 2 at (0,0) give (0, 0, 840, 594).
    /// </summary>
    internal static (double Left, double Bottom, double Right, double Top) xs(RenvaTro.Domain.FrameOptions f)
    {
        var l = RenvaTro.Domain.FrameTools.Layout(f);
        return (f.Origin.X, f.Origin.Y, f.Origin.X + l.Width * f.Scale, f.Origin.Y + l.Height * f.Scale);
    }

    /// <summary>
    /// The insert handle appears both as the result's reference and inside the version-1 snapshot,
    /// next to the identity and the effective options.
    /// </summary>
    private static RenvaTro.Contracts.ToolExecutionResult Result(BlockReference reference, string frameId, FrameOptions options, string message)
    {
        var snapshot = new FrameSnapshot(1, frameId, reference.Handle.ToString(), options.Paper, options.Orientation, options.Scale, options.Origin.X, options.Origin.Y, options.Binding, options.Divisions, options.CenterMarks, options.DraftTitle, options.Additional);
        return new RenvaTro.Contracts.ToolExecutionResult(true, null, message, reference.Handle.ToString(), JsonSerializer.SerializeToElement(snapshot));
    }
}
