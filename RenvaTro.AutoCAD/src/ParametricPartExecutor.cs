/*
 * Stores a parametric part's kind, parameters, owned entity handles and SHA-256 fingerprints as
 * chunked JSON in an Xrecord on the first owned entity, and finds those records again by scanning
 * model space. Models is the shared entry point: Read builds snapshots from it, Unmodified and
 * Owns query it, and Update uses it to redraw a part in place. Update gets a snapshot, applies the
 * patch, keeps filled title-block values, erases and redraws the part, verifies the new drawing
 * and checks it for overlaps, then calls Record with the next revision. Every method works inside
 * the caller's transaction, so any exception thrown after the erase leaves the drawing unchanged
 * unless that transaction is committed. RescaleSheet is the one method that opens, commits and
 * disposes its own lock, guard and transaction.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>
/// All state lives in the drawing's extension dictionaries, so the class keeps no fields beyond the
/// record key.
/// </summary>
internal static class ParametricPartExecutor
{
    /// <summary>
    /// Key under which the current JSON record is stored. Models also reads records under two
    /// per-kind keys and turns them into models without fingerprints.
    /// </summary>
    private const string Key = "RENVATRO_PARAMETRIC_PART_V1";
    /// <summary>
    /// Handles are deduplicated without regard to case, so duplicates do not skew the fingerprint.
    /// The record is written on the entity named by the first handle, and an empty handle list
    /// throws when owned[0] is read. Passing an existing modelId and revision overwrites that
    /// model's record in place, which is how Refingerprint and Update reuse this method.
    /// </summary>
    internal static void Record(Database db, Transaction tx, string kind,
        JsonElement parameters, IEnumerable<string> handles,
        string? modelId = null, int revision = 1)
    {
        var owned = handles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Three fingerprints are taken: the full one, a title-free one that ignores the frame's
        // attribute values, and a 16-character hash for each handle that TraceHandEdit later uses
        // to name the entities that changed.
        var data = new Stored(modelId ?? Guid.NewGuid().ToString("N"), revision,
            kind, parameters, owned,
            Fingerprint(db, tx, owned), Fingerprint(db, tx, owned, true),
            ShapeTexts(db, tx, owned, true)
                .ToDictionary(item => item.Key, item => Short(item.Value), StringComparer.OrdinalIgnoreCase));
        var entity = (Entity)tx.GetObject(Resolve(db, owned[0]), OpenMode.ForWrite);
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
        var dictionary = (DBDictionary)tx.GetObject(
            entity.ExtensionDictionary, OpenMode.ForWrite);
        string serialized = JsonSerializer.Serialize(data);
        // The JSON is split into 1000-character text values. For example, 2500 characters gives
        // (2500+999)/1000 = 3 chunks of 1000, 1000 and 500. ReadRecord joins the chunks back in
        // the same order.
        var buffer = new ResultBuffer(Enumerable.Range(
            0, (serialized.Length + 999) / 1000).Select(i =>
            new TypedValue((int)DxfCode.Text, serialized.Substring(
                i * 1000, Math.Min(1000, serialized.Length - i * 1000)))).ToArray());
        try {
            // An existing record under the key is overwritten, so each carrier entity holds at
            // most one current record.
            if (dictionary.Contains(Key))
                ((Xrecord)tx.GetObject(dictionary.GetAt(Key),
                    OpenMode.ForWrite)).Data = buffer;
            else {
                using var record = new Xrecord { Data = buffer };
                dictionary.SetAt(Key, record);
                tx.AddNewlyCreatedDBObject(record, true);
            }
        } finally { buffer?.Dispose(); }
    }

    /// <summary>
    /// True when any model found by Models, including ones without a fingerprint, lists this
    /// entity's handle.
    /// </summary>
    internal static bool Owns(Database db, Transaction tx, ObjectId member)
    {
        string handle = member.Handle.ToString();
        return Models(db, tx).Any(model =>
            model.Data.Handles.Contains(handle, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the ids of the models that contain the entity and still match their recorded
    /// fingerprint. Models without a fingerprint are left out. If fingerprinting throws, for
    /// example because a handle was erased or a hatch boundary is no longer a polyline, the model
    /// counts as modified.
    /// </summary>
    internal static string[] Unmodified(Database db, Transaction tx,
        ObjectId member)
    {
        string handle = member.Handle.ToString();
        return Models(db, tx)
            .Where(model => model.Data.Fingerprint != null &&
                model.Data.Handles.Contains(handle, StringComparer.OrdinalIgnoreCase))
            .Where(model => {
                try { return AsDrawn(db, tx, model.Data).Unchanged; }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                { return false; } })
            .Select(model => model.Data.ModelId).ToArray();
    }

    /// <summary>
    /// Rewrites the listed models' records with their own kind, parameters, handles, id and
    /// revision, so the stored fingerprints take on the drawing's current state.
    /// </summary>
    internal static void Refingerprint(Database db, Transaction tx,
        IReadOnlyCollection<string> modelIds)
    {
        // An empty id list returns before Models scans the whole of model space.
        if (modelIds.Count == 0) return;
        foreach (var item in Models(db, tx)
            .Where(model => modelIds.Contains(model.Data.ModelId)).ToArray())
        {
            Record(db, tx, item.Data.Kind, item.Data.Parameters,
                item.Data.Handles, item.Data.ModelId, item.Data.Revision);
        }
    }

    /// <summary>
    /// Handles are hexadecimal strings. For example, "2A3" becomes 675 before the lookup. A handle
    /// that is invalid, missing or erased throws ArgumentException, which the callers treat as a
    /// part that cannot be edited.
    /// </summary>
    private static ObjectId Resolve(Database db, string handle)
    {
        if (!ExtendedDrawingTools.ValidHandle(handle))
            throw new ArgumentException("零件图元记录无效");
        var id = db.GetObjectId(false, new Handle(
            Convert.ToInt64(handle, 16)), 0);
        if (id.IsNull || id.IsErased)
            throw new ArgumentException("零件图元已删除，请核对原图后再修改");
        return id;
    }

    /// <summary>
    /// Joins every text value of the Xrecord in stored order. Values that are not strings become
    /// null, and string.Concat treats them as empty.
    /// </summary>
    private static string ReadRecord(Transaction tx, DBDictionary dictionary, string key) {
        using var buffer = ((Xrecord)tx.GetObject(
            dictionary.GetAt(key), OpenMode.ForRead)).Data;
        return string.Concat(buffer?.AsArray().Select(
            value => value.Value as string) ?? Array.Empty<string?>());
    }

    /// <summary>
    /// Scans every live model-space entity that has an extension dictionary. A record counts only
    /// if the entity carrying it is itself one of the record's listed handles, so an entity whose
    /// dictionary lists other handles is skipped.
    /// </summary>
    private static List<Model> Models(Database db, Transaction tx)
    {
        var images = new List<Model>();
        var ledgerOnly = new List<Model>();
        var space = (BlockTableRecord)tx.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in space) {
            if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not Entity entity)
                continue;
            if (entity.ExtensionDictionary.IsNull) continue;
            var record = (DBDictionary)tx.GetObject(
                entity.ExtensionDictionary, OpenMode.ForRead);
            try {
                if (record.Contains(Key))
                {
                    // A record that cannot be parsed is dropped by the catch below, and the scan
                    // goes on to the next entity.
                    var data = JsonSerializer.Deserialize<Stored>(ReadRecord(tx, record, Key));
                    if (data != null && data.Handles.Contains(
                        entity.Handle.ToString(), StringComparer.OrdinalIgnoreCase))
                        images.Add(new Model(id, data));
                    continue;
                }
                // Records under the revolve or plate keys are read from their own JSON layout. The
                // origin is merged into the parameters, the id becomes "legacy-" plus the
                // carrier's handle, and the fingerprint is null, so these models are never
                // reported as hand-edited or unmodified.
                string? kind = record.Contains("RENVATRO_REVOLVE_MODEL_V1") ? "revolve"
                    : record.Contains("RENVATRO_PLATE_MODEL_V1") ? "plate" : null;
                if (kind == null) continue;
                using var legacy = JsonDocument.Parse(ReadRecord(tx, record,
                    kind == "revolve" ? "RENVATRO_REVOLVE_MODEL_V1" : "RENVATRO_PLATE_MODEL_V1"));
                var root = legacy.RootElement;
                var parameters = JsonNode.Parse(root.GetProperty("parameters").GetRawText())!.AsObject();
                parameters["origin"] = JsonNode.Parse(
                    root.GetProperty("origin").GetRawText());
                var handles = root.GetProperty("handles").EnumerateArray()
                    .Select(value => value.GetString()!).ToArray();
                if (handles.Contains(entity.Handle.ToString(), StringComparer.OrdinalIgnoreCase))
                    ledgerOnly.Add(new Model(id, new Stored($"legacy-{entity.Handle}", 1,
                        kind, JsonSerializer.SerializeToElement(parameters),
                        handles, null)));
            } catch (Exception ex) when (ex is JsonException or
                KeyNotFoundException or InvalidOperationException) { }
        }
        // A model without a fingerprint is added only when none of its handles is owned by a
        // fingerprinted record, so a part redrawn and recorded by Record is never listed twice.
        var owned = images.SelectMany(item => item.Data.Handles)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        images.AddRange(ledgerOnly.Where(item => !item.Data.Handles.Any(owned.Contains)));
        return images;
    }

    /// <summary>
    /// Builds the read-only view of a model. Editable is true only when no reason was set, which
    /// means every handle resolved, no layer is locked, and the parameters decode and match the
    /// drawn features.
    /// </summary>
    private static ParametricPartSnapshot Snapshot(Database db, Transaction tx, Model model)
    {
        var data = model.Data;
        // The display name is the "name" parameter when it is present and not null. Otherwise the
        // kind string is used.
        string name = data.Parameters.TryGetProperty("name", out var value)
            ? value.GetString() ?? data.Kind : data.Kind;
        string? reason = null;
        bool hand = false;

        string shape;
        try {
            // 判断“有没有改过”的比较方式由当时记下来的指纹决定：记有去掉标题栏的
            // 指纹就按它比，老记录按完整方式比。
            var (current, unchanged) = AsDrawn(db, tx, data);
            shape = current;
            // Models without a fingerprint are never flagged as hand-edited, because they have
            // nothing to compare against. A mismatch also writes a diagnostic log entry.
            if (data.Fingerprint != null && !unchanged)
            {
                hand = true;
                TraceHandEdit(db, tx, data);
            }

            foreach (string handle in data.Handles)
            {
                var entity = (Entity)tx.GetObject(Resolve(db, handle),
                    OpenMode.ForRead);
                var layer = (LayerTableRecord)tx.GetObject(
                    entity.LayerId, OpenMode.ForRead);
                // Any owned entity on a locked layer makes the part read-only. The feature check
                // that follows is then skipped.
                if (layer.IsLocked)
                    reason = "该零件包含锁定图层，原图未修改。";
            }

            if (reason == null) CheckExisting(db, tx, data);
        }
        catch (Exception ex) when (ex is ArgumentException or CadOperationException or Autodesk.AutoCAD.Runtime.Exception) {
            // On failure the shape is a fixed placeholder, and the exception message becomes the
            // reason that blocks editing.
            shape = new string('0', 64);
            reason = ex.Message;
        }

        return new ParametricPartSnapshot(data.ModelId, data.Kind, name, data.Revision,
            shape, data.Parameters, reason == null, reason, false, hand);
    }

    /// <summary>
    /// Returns at most eight snapshots. Sorting on the selection flag puts selected models last,
    /// and TakeLast(8) keeps them. For example, with ten models and one selected, the result is the
    /// last seven unselected models in scan order plus the selected one.
    /// </summary>
    internal static ToolExecutionResult Read(Database db, Transaction tx,
        IEnumerable<string>? selectedHandles = null)
    {
        var selected = (selectedHandles ?? Array.Empty<string>())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var parts = Models(db, tx).OrderBy(model => model.Data.Handles.Any(selected.Contains))
            .TakeLast(8).Select(model => Snapshot(db, tx, model) with {
                Selected = model.Data.Handles.Any(selected.Contains) }).ToArray();
        return ToolExecutionResult.Completed(parts.Length == 0
            ? "当前图纸没有可读取的参数化零件（板件、回转体、钣金、型材）。"
            : $"已读取{parts.Length}个参数化零件。", null,
            SheetDrawingTools.Encode(new { parts }));
    }

    /// <summary>
    /// Checks that the stored parameters decode and still agree with what is drawn. Handles that no
    /// longer resolve are dropped before the check. Plate and revolve parts get a full feature
    /// check, and requireCurrentPresentation is true only when Update checks its own new drawing.
    /// </summary>
    private static void CheckExisting(Database db, Transaction tx, Stored data, bool requireCurrentPresentation = false)
    {
        var drawn = data.Handles.Select(handle => db.GetObjectId(false,
            new Handle(Convert.ToInt64(handle, 16)), 0))
            .Where(id => !id.IsNull && !id.IsErased).ToArray();
        if (data.Kind == "plate") {
            if (!PlateDrawingTools.Decode(data.Parameters, out var args).Valid)
                throw new ArgumentException("原板件参数记录无效");
            PlateDrawingExecutor.VerifyFeatureCoverage(
                tx, args, PlateDrawingTools.Layout(args), drawn, requireCurrentPresentation);
        }
        else if (data.Kind == "revolve") {
            if (!RevolveDrawingTools.Decode(data.Parameters, out var args).Valid)
                throw new ArgumentException("原回转体参数记录无效");
            // A revolve check needs one polyline on the outline layer. If none or several are found,
            // it throws ArgumentException.
            var outlines = drawn.Select(id => tx.GetObject(id, OpenMode.ForRead)).OfType<Polyline>()
                .Where(entity => entity.Layer == "1轮廓实线层").ToArray();
            var outline = outlines.Length == 1 ? outlines[0] : null;
            if (outline == null) throw new ArgumentException("原回转体外轮廓缺失或不唯一");
            RevolveDrawingExecutor.VerifyFeatureCoverage(tx, args,
                RevolveDrawingTools.Layout(args), drawn, outline.ObjectId, requireCurrentPresentation);
        }
        else if (data.Kind is "bend" or "profile")
        {
            // Bend and profile parts are checked only for decodable parameters and for every
            // recorded handle still being present.
            if ((data.Kind == "bend"
                    ? !BendDrawingTools.Decode(data.Parameters, out _).Valid
                    : !ProfileDrawingTools.Decode(data.Parameters, out _).Valid))
                throw new ArgumentException("原零件参数记录无效");
            if (drawn.Length != data.Handles.Length)
                throw new ArgumentException("零件图元已删除，请核对原图后再修改");
        }
        else
            throw new ArgumentException("不支持的参数化零件类型");
    }

    /// <summary>
    /// All checks that can fail before the erase throw CadOperationException with no change made.
    /// Checks after the redraw throw too and depend on the caller not committing the transaction,
    /// as RescaleSheet does.
    /// </summary>
    internal static ToolExecutionResult Update(Database db, Transaction tx,
        ParametricPartUpdate update, FrameEnvironmentGuard environment)
    {
        var parts = Models(db, tx);
        // The target has to be unique by id. Two records with the same id, for example after a
        // copy, make the target ambiguous.
        var targets = parts.Where(model => model.Data.ModelId == update.TargetId).ToArray();
        if (targets.Length != 1)
            throw new CadOperationException("part_target_ambiguous",
                "目标零件不存在或身份重复，请重新读取并明确目标；原图未修改。");
        var target = targets[0];
        var before = Snapshot(db, tx, target);
        JsonElement parameters;
        var warnings = new List<string>();
        // Apply builds the new parameters from the snapshot and the patch. An ArgumentException
        // from it is reported as a part state change, and warnings collects the notes that are
        // added to the message.
        try { parameters = ParametricPartTools.Apply(before, update, warnings); }
        catch (ArgumentException ex)
        { throw new CadOperationException("part_state_changed", ex.Message); }

        // Refuses when another model claims any of the target's handles, because erasing them
        // would damage that part.
        var owned = target.Data.Handles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (parts.Where(model => model != target).Any(model =>
            model.Data.Handles.Any(owned.Contains)))
            throw new CadOperationException("part_ownership_conflict",
                "零件图元归属冲突，原图未修改。");
        // Resolve runs before any erase, so a missing entity stops the update with the drawing
        // untouched.
        var ids = target.Data.Handles.Select(handle => Resolve(db, handle)).ToArray();
        // 重画前先记下标题栏上已填写的内容，重画后写回去。
        string? frame = ids.Select(id => FrameExecutor.PartSheetFrameId(tx, id))
            .FirstOrDefault(id => id != null);
        IReadOnlyDictionary<string, string>? filled = null;
        var block = ids.Select(id => tx.GetObject(id, OpenMode.ForRead))
            .OfType<BlockReference>().FirstOrDefault(item => IsFrame(tx, item));
        if (block != null)
        {
            // Reads the filled title-block attributes of the first frame block among the part's
            // entities.
            try { filled = DraftTitleNative.Values(block, tx); }
            // 图幅不认识就按老办法重写标题栏。
            catch (CadOperationException) { filled = null; }
        }
        // Merges the user's title-block values over the new title. Scale, drawing name, material
        // and the code-view tag are always taken from the new parameters, and blank values never
        // overwrite an entry.
        Dictionary<string, string>? KeepFilled(Dictionary<string, string>? title)
        {
            if (filled == null) return title;
            var merged = title == null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(title, StringComparer.Ordinal);
            foreach (var (tag, value) in filled)
                if (tag is not ("SCALE" or "DWG_NAME" or "MATERIAL" or
                    "RENVATRO_CODE_VIEW") && !string.IsNullOrWhiteSpace(value))
                    merged[tag] = value;
            return merged;
        }
        // Returns the filled value of a title tag, or null when the block is missing or the entry
        // is blank.
        string? FilledValue(string tag) => filled != null && filled.TryGetValue(tag, out var value)
            && !string.IsNullOrWhiteSpace(value) ? value : null;
        // Returns a string value of the old parameters, or null when there is none.
        string? OldValue(string key) => before.Parameters.ValueKind == JsonValueKind.Object
            && before.Parameters.TryGetProperty(key, out var oldValue)
            && oldValue.ValueKind == JsonValueKind.String ? oldValue.GetString() : null;
        var oldName = OldValue("name");
        // A drawing name typed into the title block wins only when it differs from the old
        // parameter name. For example, with an old name "A", a title showing "A" and a new name
        // "B", the result is "B". A title edited to "C" keeps "C".
        string? KeepName(string? name)
        {
            var edited = FilledValue("DWG_NAME");
            return edited != null && edited != oldName ? edited : name;
        }
        // A material typed into the title block wins only when it differs from the old parameter
        // material.
        string? KeepMaterial(string? material)
        {
            var edited = FilledValue("MATERIAL");
            return edited != null && edited != OldValue("material") ? edited : material;
        }
        // The old entities are erased before the redraw, so the new drawing can take the same
        // place without overlapping its own old copy.
        foreach (var id in ids) ((Entity)tx.GetObject(id, OpenMode.ForWrite)).Erase();
        // drawParameters holds the parameters as finally drawn, including any title values that
        // were kept. It is recorded and compared against instead of the plain patched parameters.
        JsonElement drawParameters = parameters;
        ToolExecutionResult redrawn;
        if (target.Data.Kind == "plate")
        {
            PlateDrawingTools.Decode(parameters, out PlateDrawingArguments? part);
            // Title values are kept only when the part draws a frame and filled values were read.
            if (filled != null && part != null && part.Frame)
            {
                part = part with { Title = KeepFilled(part.Title), Name = KeepName(part.Name),
                    Material = KeepMaterial(part.Material) };
                drawParameters = PlateDrawingTools.Encode(part);
            }
            redrawn = PlateDrawingExecutor.Draw(db, tx, part!,
                environment, false, frame);
        }
        else if (target.Data.Kind == "bend")
        {
            BendDrawingTools.Decode(parameters, out BendDrawingArguments? args);
            redrawn = BendDrawingExecutor.Draw(db, tx, args!, environment);
        }
        else if (target.Data.Kind == "profile")
        {
            ProfileDrawingTools.Decode(parameters, out ProfileDrawingArguments? args);
            redrawn = ProfileDrawingExecutor.Draw(db, tx, args!, environment);
        }
        else
        {
            RevolveDrawingTools.Decode(parameters, out var part);
            if (filled != null && part != null && part.Frame)
            {
                part = part with { Title = KeepFilled(part.Title), Name = KeepName(part.Name),
                    Material = KeepMaterial(part.Material) };
                drawParameters = RevolveDrawingTools.Encode(part);
            }
            redrawn = RevolveDrawingExecutor.Draw(db, tx, part!,
                environment, false, frame);
        }

        // The redraw result has to carry a "handles" array. These new handles replace the old ones
        // in the record.
        string[] handles = ((JsonElement)redrawn.Data!).GetProperty("handles")
            .EnumerateArray().Select(item => item.GetString()!).ToArray();
        // The new drawing is checked against the parameters it was drawn from, with
        // requireCurrentPresentation set.
        CheckExisting(db, tx, new Stored(target.Data.ModelId,
            target.Data.Revision + 1, target.Data.Kind, drawParameters, handles, null),
            requireCurrentPresentation: true);
        // The overlap test is strict, with a tolerance of 1e-6, so parts whose extents only touch
        // along an edge are accepted.
        var bounds = Bounds(db, tx, handles);
        foreach (var part in parts.Where(model => model != target))
        {
            var present = part.Data.Handles.Where(handle => {
                try { return !Resolve(db, handle).IsNull; }
                catch (ArgumentException) { return false; } }).ToArray();
            if (present.Length == 0) continue;
            var otherBounds = Bounds(db, tx, present);
            if (bounds.MinPoint.X < otherBounds.MaxPoint.X - .000001 &&
                bounds.MaxPoint.X > otherBounds.MinPoint.X + .000001 &&
                bounds.MinPoint.Y < otherBounds.MaxPoint.Y - .000001 &&
                bounds.MaxPoint.Y > otherBounds.MinPoint.Y + .000001)
                throw new CadOperationException("part_layout_collision",
                    "修改后的视图或图框会与另一参数化零件重叠，请先调整布局；原图未修改。");
        }
        // Recording last means a failed check never leaves a record that points at the new
        // handles.
        Record(db, tx, target.Data.Kind, drawParameters, handles,
            target.Data.ModelId, target.Data.Revision + 1);
        // The message names the new revision and lists the parameter changes. It then adds
        // warnings and, when the part was hand-edited earlier, a note that those manual
        // adjustments were redrawn.
        return redrawn with {
            Message = $"已原位更新{before.Name}（版本{target.Data.Revision + 1}），" +
                $"该零件的图形和标注已同步并通过特征核验。\n" +
                $"{ParametricPartTools.Changes(before, drawParameters)}" +
                $"{(warnings.Count > 0 ? "提醒：" + string.Join("；", warnings) + "。\n" : "")}" +
                $"{(before.HandEdited ? "提醒：这个零件之前在图上手工调整过（如挪过标注），" +
                "已按新尺寸整体重画，那些调整已重新排过；不满意可以撤销。\n" : "")}" +
                redrawn.Message };
    }

    // 带图框的零件图（板件、回转体）及其图框。
    private static (Model model, ObjectId frame)[] PartSheets(Database db, Transaction tx) =>
        Models(db, tx).Where(model => model.Data.Kind is "revolve" or "plate")
            .Select(model => (model, frame: model.Data.Handles
                .Select(handle => db.GetObjectId(false,
                    new Handle(Convert.ToInt64(handle, 16)), 0))
                .FirstOrDefault(id => !id.IsNull && !id.IsErased &&
                    tx.GetObject(id, OpenMode.ForRead) is BlockReference block
                    && IsFrame(tx, block))))
            .Where(item => !item.frame.IsNull).ToArray();

    /// <summary>
    /// Returns the frame block ids of all plate and revolve part sheets, in model scan order.
    /// </summary>
    internal static ObjectId[] PartSheetFrames(Database db, Transaction tx) =>
        PartSheets(db, tx).Select(item => item.frame).ToArray();

    // 给单张零件图换图幅或比例：沿用它自己的参数重画一遍。
    internal static ToolExecutionResult? RescaleSheet(Autodesk.AutoCAD.ApplicationServices.Document document,
        SheetFitPatch patch, ObjectId? frame = null)
    {
        // The document lock, frame guard and transaction are disposed in reverse order. The
        // transaction is committed only on success, so every failure path leaves the drawing as it
        // was.
        var db = document.Database;
        using var _ = document.LockDocument();
        using var environment = new FrameEnvironmentGuard(db);
        using var tx = db.TransactionManager.StartTransaction();
        // 指定了图框就只认它那张；没指定才退回“图纸上只有一张”的情况
        var sheets = PartSheets(db, tx).Where(item => !frame.HasValue || item.frame == frame.Value).ToArray();
        // Null tells the caller there is no part sheet to act on, which is different from a
        // failure.
        if (sheets.Length == 0) return null;
        // 歧义交给消息去说：猜一张图去改，比报错更糟
        if (sheets.Length > 1)
            return ToolExecutionResult.Failed("part_target_ambiguous",
                $"图中有 {sheets.Length} 张零件图，/图框 不知道改哪张；请双击那张图的标题栏改比例，或在对话里说明，例如“把减速器输入轴的比例改成 1:2”。");
        // Parts with a bill of materials or balloons are refused before any snapshot is taken.
        var model = sheets[0].Item1;
        // 明细表和球标在改图幅或比例后会和图形错位，所以这里不让改。
        if ((model.Data.Parameters.TryGetProperty("bom", out var bom)
                && bom.ValueKind == JsonValueKind.True)
            || (model.Data.Parameters.TryGetProperty("balloons", out var balloons)
                && balloons.ValueKind == JsonValueKind.True))
            return ToolExecutionResult.Failed("part_sheet_has_bom",
                 "这张零件图带明细表或球标，改图幅或比例会让它们与图形错位，暂不支持；原图未修改。");
        var before = Snapshot(db, tx, model);
        if (!before.Editable)
            return ToolExecutionResult.Failed("part_not_editable",
                (before.Reason ?? "零件状态不能安全修改") + "原图未修改。");
        try
        {
            // The patch is the only change passed. The id, revision and state token come from the
            // fresh snapshot, so Apply sees the state that was just read.
            var result = Update(db, tx, new ParametricPartUpdate(
                before.Id, before.Revision, before.StateToken, null, null, null, null, patch, null), environment);
            environment.Commit(tx);
            return result;
        }
        catch (CadOperationException error)
        {
            // Adds the unchanged-drawing note unless the message already contains it.
            return ToolExecutionResult.Failed(error.Code,
                error.Message + (error.Message.Contains("原图未修改") ? "" : "原图未修改。"));
        }
    }

    /// <summary>
    /// Joins the geometric extents of every handle. A handle that does not resolve throws in
    /// Resolve, and an empty list throws ArgumentException.
    /// </summary>
    private static Extents3d Bounds(Database db, Transaction tx,
        IEnumerable<string> handles)
    {
        Extents3d? extents = null;
        foreach (string handle in handles)
        {
            var entity = (Entity)tx.GetObject(Resolve(db, handle), OpenMode.ForRead);
            var next = entity.GeometricExtents;
            if (extents == null) extents = next;
            else { var value = extents.Value; value.AddExtents(next); extents = value; }
        }
        return extents ?? throw new ArgumentException("零件没有有效图元范围");
    }

    /// <summary>
    /// Compares in the mode the record was written in: title-free when a title-free fingerprint was
    /// stored, otherwise full. Returns the current fingerprint as well, so Snapshot can show it.
    /// </summary>
    private static (string Shape, bool Unchanged) AsDrawn(Database db, Transaction tx,
        Stored data)
    {
        string current = Fingerprint(db, tx, data.Handles, data.TitleFree != null);
        string expected = data.TitleFree ?? data.Fingerprint;
        return (current, current == expected);
    }

    /// <summary>
    /// Frame blocks are recognised only by an ordinal, case-sensitive prefix of their block
    /// definition name.
    /// </summary>
    private static bool IsFrame(Transaction tx, BlockReference block) =>
        ((BlockTableRecord)tx.GetObject(block.BlockTableRecord, OpenMode.ForRead)).Name.
            StartsWith("RENVATRO_GF_FRAME", StringComparison.Ordinal);

    /// <summary>
    /// Entity descriptions are sorted by handle, ignoring case, and joined as "handle:text" lines,
    /// so the order of the handle list does not change the hash. The result is an uppercase hex
    /// SHA-256 string of 64 characters.
    /// </summary>
    private static string Fingerprint(Database db, Transaction tx,
        IEnumerable<string> handles, bool titleFree = false)
    {
        string text = string.Join("\n", ShapeTexts(db, tx, handles, titleFree)
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.Key + ":" + item.Value));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// The first 16 hex characters of a SHA-256 hash, used as the short per-entity fingerprint that
    /// TraceHandEdit compares.
    /// </summary>
    private static string Short(string shape) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(shape)))[..16];

    /// <summary>
    /// Rounds to 8 decimals and formats with the invariant culture, without trailing zeros. For
    /// example, 12.5000000001 gives "12.5" and 3.0 gives "3", so tiny floating-point noise does not
    /// change a fingerprint.
    /// </summary>
    internal static string FormatNumber(double value) => Math.Round(value, 8)
        .ToString("0.########", CultureInfo.InvariantCulture);

    internal static string FormatPoint(Point3d point) => string.Join(",",
        new[] { point.X, point.Y, point.Z }.Select(FormatNumber));

    /// <summary>
    /// Each loop is a list of "x,y,bulge" vertices joined by ";", and loops are joined by "/". A
    /// loop that is not a polyline throws ArgumentException, which makes the whole part count as
    /// modified.
    /// </summary>
    internal static string FormatLoops(Hatch hatch) => string.Join("/",
        Enumerable.Range(0, hatch.NumberOfLoops).Select(i => {
            var loop = hatch.GetLoopAt(i);
            if (!loop.IsPolyline) throw new ArgumentException("剖面线边界已被修改");
            return string.Join(";", loop.Polyline.Cast<BulgeVertex>()
                .Select(vertex => FormatNumber(vertex.Vertex.X) + "," + FormatNumber(vertex.Vertex.Y) +
                    "," + FormatNumber(vertex.Bulge)));
        }));

    /// <summary>
    /// Appends a diagnostic entry to a log in local application data. The entry lists the handles
    /// whose short hash no longer matches, with each description cut to 800 characters.
    /// </summary>
    private static void TraceHandEdit(Database db, Transaction tx, Stored data)
    {
        try
        {
            var lines = new List<string> {
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {data.Kind} {data.ModelId} " +
                $"rev{data.Revision} handles={data.Handles.Length}" };
            if (data.Shapes == null)
                lines.Add("  (旧记录，没有逐图元指纹)");
            else
            {
                foreach (var (handle, text) in ShapeTexts(db, tx, data.Handles, true))
                    if (!data.Shapes.TryGetValue(handle, out var was)
                        || was != Short(text))
                        lines.Add("  changed " + handle + ": " +
                            (text.Length > 800 ? text[..800] + "…" : text));
                // Only the header line was written, so every entity matched and only the overall
                // fingerprint differed.
                if (lines.Count == 1)
                    lines.Add("  (逐图元指纹相同，整体指纹不同：可能是记录时与现在的标题栏计算方式不同)");
            }
            string path = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "Diagnostics");
            Directory.CreateDirectory(path);
            File.AppendAllLines(Path.Combine(path, "part-hand-edits.log"), lines, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or Autodesk.AutoCAD.Runtime.Exception)
        {
            // 诊断失败不能影响正常操作
        }
    }

    /// <summary>
    /// Builds one JSON description for each handle. The geometry string depends on the entity type,
    /// and layer, colour, linetype, scale, visibility and line weight are always included. Types
    /// without their own geometry string get an empty geometry but are still compared on these
    /// common properties.
    /// </summary>
    private static Dictionary<string, string> ShapeTexts(Database db, Transaction tx,
        IEnumerable<string> handles, bool titleFree)
    {
        string Describe(Entity entity, int depth = 0)
        {
            string data = entity switch {
                Line line => FormatPoint(line.StartPoint) + ";" + FormatPoint(line.EndPoint),
                Circle circle => FormatPoint(circle.Center) + ";" + FormatNumber(circle.Radius),
                Arc arc => FormatPoint(arc.Center) + ";" + FormatNumber(arc.Radius) + ";" +
                    FormatNumber(arc.StartAngle) + ";" + FormatNumber(arc.EndAngle),
                Polyline polyline => polyline.Closed + ":" + string.Join(";",
                    Enumerable.Range(0, polyline.NumberOfVertices)
                    .Select(i => FormatPoint(polyline.GetPoint3dAt(i)) + "," +
                        FormatNumber(polyline.GetBulgeAt(i)))),
                RotatedDimension dim => FormatPoint(dim.XLine1Point) + ";" +
                    FormatPoint(dim.XLine2Point) + ";" + FormatPoint(dim.DimLinePoint) + ";" +
                    FormatPoint(dim.TextPosition) + ";" + FormatNumber(dim.Rotation) + ";" +
                    dim.DimensionText + ";" + FormatNumber(dim.Dimscale),
                DiametricDimension dim => FormatNumber(dim.Measurement) + ";" +
                    dim.DimensionText + ";" + FormatNumber(dim.Dimscale),
                RadialDimension dim => FormatNumber(dim.Measurement) + ";" + dim.DimensionText,
                DBText text => FormatPoint(text.Position) + ";" + text.TextString + ";" + FormatNumber(text.Height),
                MText text => FormatPoint(text.Location) + ";" + text.Contents + ";" +
                    FormatNumber(text.Width) + ";" + FormatNumber(text.TextHeight),
                Hatch hatch => hatch.PatternName + ";" + FormatNumber(hatch.PatternAngle) + ";" +
                    FormatNumber(hatch.PatternSpace) + ";" + FormatLoops(hatch),
                Solid solid => string.Join(";", Enumerable.Range(0, 4)
                    .Select(i => FormatPoint(solid.GetPointAt((short)i)))),
                BlockReference block => FormatPoint(block.Position) + ";" + FormatNumber(block.ScaleFactors.X) +
                    "," + FormatNumber(block.ScaleFactors.Y) + "," + FormatNumber(block.ScaleFactors.Z) + ";" +
                    FormatNumber(block.Rotation) + ";" + (titleFree && IsFrame(tx, block) ? ""
                    : string.Join(";", block.AttributeCollection.Cast<ObjectId>()
                        .Select(id => Describe((Entity)tx.GetObject(id, OpenMode.ForRead), depth + 1)))) +
                    (depth < 2 ? string.Join(";", ((BlockTableRecord)tx.GetObject(
                        block.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>()
                        .Where(id => !id.IsErased).Select(id => tx.GetObject(id, OpenMode.ForRead))
                        .OfType<Entity>().Select(child => Describe(child, depth + 1))) : ""),
                _ => ""
            };
            // 标注的换算因子同样在图形里，改它不改尺寸值也要查得出来
            object? dimension = entity is Dimension dimEntity ? new { Style = dimEntity.DimensionStyle.Handle.ToString(),
                dimEntity.Dimlfac, dimEntity.Dimtxt, dimEntity.Dimasz,
                dimEntity.Dimtih, dimEntity.Dimtoh, dimEntity.TextRotation,
                Normal = FormatPoint(new Point3d(dimEntity.Normal.X, dimEntity.Normal.Y, dimEntity.Normal.Z)) } : null;
            return System.Text.Json.JsonSerializer.Serialize(new { type = entity.GetType().Name,
                entity.Layer, entity.ColorIndex, entity.Linetype, entity.LinetypeScale,
                entity.Visible, LineWeight = (int)entity.LineWeight, geometry = data, presentation = dimension });
        }
        // The output is keyed by handle without regard to case, matching how handles are compared
        // in Record and Models.
        var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string handle in handles)
            output[handle] = Describe((Entity)tx.GetObject(Resolve(db, handle), OpenMode.ForRead));
        return output;
    }

    /// <summary>
    /// Fingerprint is the full hash, TitleFree the hash that ignores frame attributes, and Shapes
    /// maps each handle to its short hash. Models without a fingerprint leave TitleFree and Shapes
    /// null.
    /// </summary>
    private sealed record Stored(string ModelId, int Revision, string Kind,
        JsonElement Parameters, string[] Handles, string Fingerprint,
        string? TitleFree = null, Dictionary<string, string>? Shapes = null);
    /// <summary>
    /// Owner is the entity whose extension dictionary holds the record.
    /// </summary>
    private sealed record Model(ObjectId Owner, Stored Data);
}
