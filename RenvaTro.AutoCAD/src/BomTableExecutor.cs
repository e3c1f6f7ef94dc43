/*
 * Draws a parts-list table as lines and single-line texts in model space, tags every entity with
 * this table's registered-application XData, and stores the ordered handle list in an Xrecord
 * under the named-objects dictionary. Draw lays the table out from the parts-list data and the
 * current frame, checks any earlier table through ReadAndValidateMetadata, erases it and writes a
 * fresh instance whose lines come before its texts in the handle list. The same check guards
 * OwnedHandles, ReadSelectedRowIdentity and Inspect, so each of them refuses a table whose
 * handles, tags, owners or row identities no longer agree. Data cells carry their row identity as
 * a third XData string, which is how a selected text is mapped back to its parts-list row.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using DomainFrame = RenvaTro.Domain.FrameOptions;

namespace RenvaTro.AutoCAD;

internal static class BomTableExecutor
{
    /// <summary>
    /// Key of the Xrecord in the named-objects dictionary that holds the version, frame id,
    /// instance id and ordered handles of the drawn table.
    /// </summary>
    private const string MetadataKey = "RENVATRO_BOM_TABLE_V1";
    /// <summary>
    /// Registered application name written as the first XData value (code 1001) on every table
    /// entity; EnsureRegApp must have added it before SetAppData runs.
    /// </summary>
    private const string RegAppName = "RENVATRO_BOM_V1";
    /// <summary>
    /// Single cap used both when drawing (lines plus texts) and when reading back the handle list,
    /// so a record that Draw wrote always passes the read-side limit.
    /// </summary>
    private const int MaximumEntities = 100000;

    /// <summary>
    /// Returns the handles of the validated table for the current frame, or an empty array when no
    /// ownership record exists; any validation failure propagates as an exception.
    /// </summary>
    internal static string[] OwnedHandles(Database database, Transaction transaction)
    {
        FrameSnapshot frame = JsonSerializer.Deserialize<FrameSnapshot>(FrameExecutor.Read(database, transaction).Data!.Value)!;
        return ReadAndValidateMetadata(database, transaction, ModelSpace(database, transaction, OpenMode.ForRead), frame.FrameId)?.Handles.ToArray() ?? System.Array.Empty<string>();
    }

    /// <summary>
    /// Overload without supplied data, so the parts list is read from the drawing itself.
    /// </summary>
    public static ToolExecutionResult Draw(Database database,
        Transaction transaction) => Draw(database, transaction, null);

    /// <summary>
    /// Redraws only when an ownership record already exists, so drawings that never had a table are
    /// left untouched.
    /// </summary>
    internal static void FollowFrame(Database database, Transaction transaction)
    {
        if (!((DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead)).Contains(MetadataKey))
        {
            return;
        }

        Draw(database, transaction);
    }

    /// <summary>
    /// Case-insensitive set of the table's handles; a missing frame or an invalid table yields an
    /// empty set instead of an exception.
    /// </summary>
    internal static HashSet<string> TableHandles(Database database, Transaction transaction)
    {
        try
        {
            return OwnedHandles(database, transaction).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is CadOperationException or NullReferenceException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>
    /// Validates everything before the first change: frame with title block, layout fit, entity
    /// count, existing-table integrity and layer state. Only after all of these pass are the old
    /// entities erased and the new ones created.
    /// </summary>
    public static ToolExecutionResult Draw(Database database,
        Transaction transaction,
        BomDataDocument? supplied)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
        // Data passed in by the caller takes precedence over the parts list stored in the drawing.
        BomDataDocument bom = supplied ?? BomDataNative.Read(database, transaction);
        FrameSnapshot? frame = FrameExecutor.Read(database, transaction).Data is { } frameData
            ? JsonSerializer.Deserialize<FrameSnapshot>(frameData)
            : null;
        if (frame is null)
        {
            throw new CadOperationException("frame_missing", "请先建立带标题栏的 GB 图框，再绘制明细表。");
        }

        if (!frame.DraftTitle)
        {
            throw new CadOperationException("title_missing", "明细表须与已启用的标题栏对齐。");
        }

        // Rebuilds the domain frame options from the stored snapshot so the layout lines up with
        // the title block of the current frame.
        DomainFrame snapshot = new(
            frame.Paper,
            frame.Orientation,
            frame.Scale,
            new CadPoint(frame.OriginX, frame.OriginY),
            frame.Binding,
            frame.Divisions,
            frame.CenterMarks,
            frame.DraftTitle,
            frame.Additional);
        BomTableLayout layout;
        try
        {
            layout = BomTableGeometry.Layout(bom, snapshot);
        }
        catch (ArgumentException exception)
        {
            throw new CadOperationException("bom_table_overflow", exception.Message);
        }

        if (layout.Lines.Length + layout.Texts.Length > MaximumEntities)
        {
            throw new CadOperationException("bom_table_overflow", "明细表实体数量超过安全限制。");
        }

        BlockTableRecord modelSpace = ModelSpace(database, transaction, OpenMode.ForRead);
        // Runs before any change, so a tampered or copied table stops the call while the drawing
        // is still unmodified.
        Metadata? metadata = ReadAndValidateMetadata(database, transaction, modelSpace, frame.FrameId);
        LayerTable layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // Both layers must exist and be unlocked, because lines go on the first layer and texts on
        // the second.
        foreach (string name in new[] { "7标注层", "6文字层" })
        {
            if (!layers.Has(name))
            {
                throw new CadOperationException("layer_missing", "请先初始化 GB 图层。");
            }

            if (((LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForRead)).IsLocked)
            {
                throw new CadOperationException("layer_locked", "明细表所需图层已锁定，未更改既有表格。");
            }
        }

        ObjectId textStyle = ExtendedDrawingExecutor.EnsureTextStyles(database, transaction);
        // The application name must be registered before XData naming it can be attached to the
        // new entities.
        EnsureRegApp(database, transaction);
        if (metadata is not null)
        {
            // The old entities are erased only after metadata validation has confirmed that each
            // handle is an untouched entity of this table.
            foreach (string handle in metadata.Handles)
            {
                ObjectId id = ObjectIdFromHandle(database, handle);
                ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).Erase(true);
            }
        }

        modelSpace = ModelSpace(database, transaction, OpenMode.ForWrite);
        // A new instance id on every draw ties the new entities to the new record, so tags left on
        // old or copied entities no longer match.
        string instanceId = System.Guid.NewGuid().ToString("N");
        // Handles are collected in creation order, all lines first and then all texts; Inspect
        // depends on that order when it compares them with the layout.
        var handles = new List<string>(layout.Lines.Length + layout.Texts.Length);
        int fittedCells = 0;
        foreach (BomTableLine line in layout.Lines)
        {
            using Line entity = new(Point(line.Start), Point(line.End));
            entity.SetDatabaseDefaults(database);
            entity.Layer = "7标注层";
            // ColorIndex 256 means ByLayer, so color, line weight and line type all follow the
            // layer.
            entity.ColorIndex = 256;
            entity.LineWeight = LineWeight.ByLayer;
            entity.Linetype = "ByLayer";

            ObjectId id = modelSpace.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
            SetAppData(entity, instanceId);
            // Handle strings are hexadecimal, the same form that ObjectIdFromHandle parses back.
            handles.Add(transaction.GetObject(id, OpenMode.ForRead).Handle.ToString());
        }

        foreach (BomTableText cell in layout.Texts)
        {
            using DBText text = new();
            text.SetDatabaseDefaults(database);
            text.TextString = cell.Text;
            text.Height = cell.Height;
            text.WidthFactor = cell.WidthFactor;
            text.Rotation = 0.0;
            text.Normal = Vector3d.ZAxis;
            text.HorizontalMode = TextHorizontalMode.TextCenter;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            text.Position = Point(cell.Position);
            // With centered horizontal and middle vertical modes the alignment point is the one
            // that places the text; Position is set to the same point and is then recomputed by
            // Align.
            text.AlignmentPoint = Point(cell.Position);
            text.TextStyleId = textStyle;
            text.Layer = "6文字层";
            text.ColorIndex = 256;
            text.LineWeight = LineWeight.ByLayer;
            text.Linetype = "ByLayer";

            // Text extents are only meaningful after alignment, so Align must run before the fit
            // check measures them.
            Align(database, text);
            // Returns true when the width factor had to be narrowed; such cells are counted and
            // reported in the note.
            if (ValidateCellFit(database, text, cell))
            {
                fittedCells++;
            }

            ObjectId id = modelSpace.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            // Cells whose InternalId is null get the same two-value tag as lines; the others carry
            // their row identity as a third value.
            SetAppData(text, instanceId, cell.InternalId);
            handles.Add(transaction.GetObject(id, OpenMode.ForRead).Handle.ToString());
        }

        // The record is written after all entities exist, because it stores their handles; version
        // 1 matches the value that ReadAndValidateMetadata requires.
        WriteMetadata(database, transaction, new(
            1,
            frame.FrameId,
            instanceId,
            handles.ToArray()));
        using JsonDocument table = JsonDocument.Parse(BomData.Encode(bom));
        // The note reports row and column counts and adds a reminder only when at least one cell
        // had its text narrowed.
        string note = $"明细表已绘制：{bom.Rows.Length} 行、{layout.ColumnCount} 列。" +
            (fittedCells > 0 ? $"提醒：{fittedCells} 格文字较长，已压窄字宽放进格内。" : string.Empty);
        return ToolExecutionResult.Completed(note, null, table.RootElement.Clone());
    }

    /// <summary>
    /// Shrinks the text's width factor until its measured width fits the cell, then requires the
    /// result to fit both width and height. Returns whether any narrowing happened, and false for
    /// empty text.
    /// </summary>
    private static bool ValidateCellFit(Database database, DBText text, BomTableText cell)
    {
        if (string.IsNullOrEmpty(cell.Text))
        {
            return false;
        }

        try
        {
            bool compact = false;
            // At most four narrowing passes. Example: factor 1.0, measured width 50, cell width 40
            // gives 1.0 × 40 / 50 × 0.98 = 0.784, and the 2% margin makes a single pass usually
            // enough.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                double extentWidth = text.GeometricExtents.MaxPoint.X - text.GeometricExtents.MinPoint.X;
                // A zero or negative width cannot be scaled, so the loop stops instead of dividing
                // by it.
                if (extentWidth <= cell.CellWidth + 1e-6 || extentWidth <= 0.0)
                {
                    break;
                }

                text.WidthFactor = text.WidthFactor * cell.CellWidth / extentWidth * 0.98;
                Align(database, text);
                compact = true;
            }

            Extents3d extents = text.GeometricExtents;
            // Height is never adjusted, so text that is too tall always fails, as does text still
            // too wide after four passes.
            if (extents.MaxPoint.X - extents.MinPoint.X > cell.CellWidth + 1e-6 ||
                extents.MaxPoint.Y - extents.MinPoint.Y > cell.CellHeight + 1e-6)
            {
                throw new CadOperationException(
                    "bom_text_overflow",
                    $"明细表字段“{cell.Field}”超出单元格宽高，未更新表格。");
            }

            return compact;
        }
        catch (CadOperationException)
        {
            // Rethrows the overflow error unchanged so that the AutoCAD-exception handler below
            // does not rewrap it.
            throw;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception exception)
        {
            throw new CadOperationException(
                "bom_text_unreadable",
                $"无法测量明细表字段“{cell.Field}”的实际文字范围：{exception.Message}");
        }
    }

    private static void EnsureRegApp(Database database,
        Transaction transaction)
    {
        RegAppTable registry = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (registry.Has(RegAppName))
        {
            return;
        }

        // Upgrades the table to write only when the name is missing, so repeated draws leave the
        // registry untouched.
        registry.UpgradeOpen();
        using RegAppTableRecord record = new() { Name = RegAppName };
        registry.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Returns null when no record exists and no tagged entity is present; otherwise returns the
    /// metadata only if the record and every entity it lists are intact. Any inconsistency throws
    /// before the caller changes anything.
    /// </summary>
    private static Metadata? ReadAndValidateMetadata(Database database,
        Transaction transaction,
        BlockTableRecord modelSpace,
        string frameId)
    {
        DBDictionary namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!namedObjects.Contains(MetadataKey))
        {
            // Without a record, any entity still carrying the application tag is an orphan, and
            // drawing over it would leave duplicates.
            foreach (ObjectId id in modelSpace)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity && HasAppData(entity))
                {
                    throw new CadOperationException("bom_table_metadata_missing", "发现未登记的明细表实体，拒绝重复绘制或删除。");
                }
            }

            return null;
        }

        Xrecord record = transaction.GetObject(namedObjects.GetAt(MetadataKey), OpenMode.ForRead) as Xrecord
            ?? throw new CadOperationException("bom_table_metadata_invalid", "明细表所有权记录类型无效，未改动图纸。");
        using ResultBuffer? payload = record.Data;
        TypedValue[]? values = payload?.AsArray();
        // Every value must be a code-1 string: version, frame id and instance id, followed by the
        // handles, matching what WriteMetadata writes.
        if (values is null || values.Length < 3 || values.Any(value => value.TypeCode != 1 || value.Value is not string))
        {
            throw new CadOperationException("bom_table_metadata_invalid", "明细表所有权记录格式无效，未改动图纸。");
        }

        string[] strings = values.Select(value => (string)value.Value).ToArray();
        // The record must belong to the current frame; a record written for another frame id is
        // rejected rather than reused.
        if (strings[0] != "1" || strings[1] != frameId || !System.Guid.TryParseExact(strings[2], "N", out _) || strings.Length - 3 > MaximumEntities)
        {
            throw new CadOperationException("bom_table_metadata_invalid", "明细表所有权记录版本或图框身份无效，未改动图纸。");
        }

        string[] handles = strings.Skip(3).ToArray();
        // An empty, duplicated or malformed handle list is rejected; duplicates are compared
        // case-insensitively because handles are hexadecimal.
        if (handles.Length == 0 ||
            handles.Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != handles.Length ||
            handles.Any(handle => !ExtendedDrawingTools.ValidHandle(handle)))
        {
            throw new CadOperationException("bom_table_metadata_invalid", "明细表实体句柄列表损坏，未改动图纸。");
        }

        string instanceId = strings[2];
        ObjectId modelSpaceId = modelSpace.ObjectId;
        var claimed = new HashSet<string>(handles, System.StringComparer.OrdinalIgnoreCase);
        var rowIdCounts = new Dictionary<System.Guid, int>();
        foreach (string handle in handles)
        {
            ObjectId id = ObjectIdFromHandle(database, handle);
            if (id.IsNull || id.IsErased)
            {
                throw new CadOperationException("bom_table_entity_missing", "明细表实体被删除，未改动剩余内容。");
            }

            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity ||
                entity.OwnerId != modelSpaceId || entity.ExtensionDictionary != ObjectId.Null || !HasAppData(entity, instanceId))
            {
                throw new CadOperationException("bom_table_entity_changed", "明细表含外部关联或所有权不匹配，拒绝替换。");
            }

            if (entity is not Line && entity is not DBText)
            {
                throw new CadOperationException("bom_table_entity_changed", "明细表含不支持的实体类型，拒绝替换。");
            }

            // Called with the instance id, so a line with a matching two-value tag yields null,
            // while any malformed tag throws inside ReadRowIdentity.
            System.Guid? entityRowId = ReadRowIdentity(entity, instanceId);
            if (entity is Line && entityRowId.HasValue)
            {
                throw new CadOperationException("bom_table_entity_changed", "明细表边框意外携带行身份。");
            }

            if (entityRowId.HasValue)
            {
                rowIdCounts[entityRowId.Value] = rowIdCounts.GetValueOrDefault(entityRowId.Value) + 1;
            }
        }

        // Each row identity must occur a multiple of eight times across the texts; any other count
        // means cells were added or removed.
        if (rowIdCounts.Values.Any(count => count % 8 != 0))
        {
            throw new CadOperationException("bom_table_entity_changed", "明细表行单元格身份集合不完整，拒绝替换。");
        }

        // A tagged entity that is not in the claimed set, such as a copy that kept the XData,
        // blocks replacement.
        foreach (ObjectId id in modelSpace)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity &&
                HasAppData(entity) && !claimed.Contains(entity.Handle.ToString()))
            {
                throw new CadOperationException("bom_table_entity_changed", "发现复制或未登记的明细表实体，拒绝替换。");
            }
        }

        return new Metadata(1, frameId, instanceId, handles);
    }

    /// <summary>
    /// With no instance id, only checks that the first XData value names this application. With an
    /// id, it also requires the second value to match it and allows a third value only on DBText
    /// when that value is an "N"-format GUID.
    /// </summary>
    private static bool HasAppData(Entity entity, string? instanceId = null)
    {
        using ResultBuffer? data = entity.XData;
        TypedValue[]? values = data?.AsArray();
        if (values is null || values.Length == 0 || values[0].TypeCode != 1001 ||
            !string.Equals(values[0].Value as string, RegAppName, System.StringComparison.Ordinal))
        {
            return false;
        }

        if (instanceId is null)
        {
            return true;
        }

        if (values.Length < 2 || values[1].TypeCode != 1000 ||
            !string.Equals(values[1].Value as string, instanceId, System.StringComparison.Ordinal))
        {
            return false;
        }

        return values.Length == 2 ||
            (values.Length == 3 && entity is DBText && values[2].TypeCode == 1000 &&
                System.Guid.TryParseExact(values[2].Value as string, "N", out _));
    }

    /// <summary>
    /// Returns null for untagged entities and for two-value tags that match the expected instance.
    /// A three-value text tag yields its non-empty row GUID; every other tagged shape throws,
    /// including any two-value tag when no expected instance id is given.
    /// </summary>
    public static System.Guid? ReadRowIdentity(
        Entity entity,
        string? expectedInstanceId = null)
    {
        using ResultBuffer? data = entity.XData;
        TypedValue[]? values = data?.AsArray();
        if (values is null || values.Length == 0 || values[0].TypeCode != 1001 ||
            !string.Equals(values[0].Value as string, RegAppName, System.StringComparison.Ordinal))
        {
            return null;
        }

        if (values.Length == 2 && expectedInstanceId is not null &&
            values[1].TypeCode == 1000 &&
            string.Equals(values[1].Value as string, expectedInstanceId, System.StringComparison.Ordinal))
        {
            return null;
        }

        if (values.Length != 3 || entity is not DBText || values[1].TypeCode != 1000 ||
            (expectedInstanceId is not null &&
                !string.Equals(values[1].Value as string, expectedInstanceId, System.StringComparison.Ordinal)) ||
            values[2].TypeCode != 1000 ||
            !System.Guid.TryParseExact(values[2].Value as string, "N", out System.Guid rowId) ||
            rowId == System.Guid.Empty)
        {
            throw new CadOperationException("bom_table_entity_changed", "明细表单元格身份标记无效。");
        }

        return rowId;
    }

    /// <summary>
    /// Maps a selected text back to a row of the stored parts list. The text must be listed in the
    /// validated table, carry a row identity (cells without one are rejected), and that row must
    /// still exist.
    /// </summary>
    public static System.Guid? ReadSelectedRowIdentity(
        Database database,
        Transaction transaction,
        DBText selected)
    {
        FrameSnapshot? frame = FrameExecutor.Read(database, transaction).Data is { } frameData
            ? JsonSerializer.Deserialize<FrameSnapshot>(frameData)
            : null;
        if (frame is null)
        {
            throw new CadOperationException("frame_missing", "当前图纸没有可编辑的本产品明细表。");
        }

        BomDataDocument bom = BomDataNative.Read(database, transaction);
        BlockTableRecord modelSpace = ModelSpace(
            database, transaction, OpenMode.ForRead);
        Metadata metadata = ReadAndValidateMetadata(
            database, transaction, modelSpace, frame.FrameId)
            ?? throw new CadOperationException("bom_table_missing", "当前图纸没有已绘制的本产品明细表。");

        string selectedHandle = selected.Handle.ToString();
        if (!metadata.Handles.Contains(selectedHandle, System.StringComparer.OrdinalIgnoreCase))
        {
            throw new CadOperationException(
                "bom_table_entity_changed", "所选文字不属于当前登记的明细表。");
        }

        System.Guid? rowId = ReadRowIdentity(selected, metadata.InstanceId);
        if (!rowId.HasValue)
        {
            throw new CadOperationException(
                "bom_selection_invalid", "请选择明细表数据行的单元格文字，不要选择表头。");
        }

        if (!bom.Rows.Any(row => row.InternalId == rowId.Value))
        {
            throw new CadOperationException("bom_row_missing", "所选单元格关联的明细行已不存在。");
        }

        return rowId;
    }

    /// <summary>
    /// Expected means a table should be present, Present means a validated record was found, and
    /// MismatchCount counts differences from a fresh layout.
    /// </summary>
    internal sealed record Inspection(bool Expected, bool Present, int MismatchCount);

    public static Inspection Inspect(Database database,
        Transaction transaction,
        BomDataDocument bom)
    {
        ToolExecutionResult result;
        try { result = FrameExecutor.Read(database, transaction); }
        catch (CadOperationException exception) when (exception.Code == "frame_missing") { return new(false, false, 0); }
        FrameSnapshot frame = (result.Data is { } frameData ? JsonSerializer.Deserialize<FrameSnapshot>(frameData) : null)
           ?? throw new CadOperationException("frame_missing", "图框数据不可读。");
        if (!frame.DraftTitle) { return new(false, false, 0); }

        BlockTableRecord modelSpace = ModelSpace(database, transaction, OpenMode.ForRead);
        Metadata? metadata = ReadAndValidateMetadata(database, transaction, modelSpace, frame.FrameId);
        // When no record exists, one mismatch is counted only if the parts list has rows that
        // ought to be drawn.
        if (metadata is null) { return new(bom.Rows.Length > 0, false, bom.Rows.Length > 0 ? 1 : 0); }
        var snapshot = new DomainFrame(frame.Paper, frame.Orientation, frame.Scale, new(frame.OriginX, frame.OriginY), frame.Binding, frame.Divisions, frame.CenterMarks, frame.DraftTitle, frame.Additional);
        BomTableLayout layout;
        try { layout = BomTableGeometry.Layout(bom, snapshot); }
        catch (ArgumentException exception) { throw new CadOperationException("bom_table_overflow", exception.Message); }

        // Starts with the count difference. Example: 10 handles against 6 lines and 5 texts gives
        // 1; all 6 lines are checked, then texts while index + 6 < 10, so 4 texts, and the fifth
        // missing text is covered by the initial 1.
        int mismatch = System.Math.Abs(metadata.Handles.Length - layout.Lines.Length - layout.Texts.Length);
        int checkedLines = System.Math.Min(metadata.Handles.Length, layout.Lines.Length);
        for (int index = 0; index < checkedLines; index++)
        {
            // Relies on the handle order from Draw: the first handles are lines in layout order,
            // compared by layer and by both end points.
            if (transaction.GetObject(ObjectIdFromHandle(database, metadata.Handles[index]), OpenMode.ForRead) is not Line line ||
                line.Layer != "7标注层" ||
                !Same(line.StartPoint, layout.Lines[index].Start) || !Same(line.EndPoint, layout.Lines[index].End))
            {
                mismatch++;
            }
        }

        for (int index = 0; index < layout.Texts.Length && index + layout.Lines.Length < metadata.Handles.Length; index++)
        {
            DBObject dbObject = transaction.GetObject(
                ObjectIdFromHandle(database, metadata.Handles[index + layout.Lines.Length]), OpenMode.ForRead);
            BomTableText expected = layout.Texts[index];
            // A text matches only when layer, string, alignment point and height agree with the
            // layout, its width factor is no wider than the layout's (Draw narrows a cell that does
            // not fit), and its row identity equals the layout's InternalId.
            if (dbObject is DBText text && text.Layer == "6文字层" &&
                text.TextString == expected.Text && Same(text.AlignmentPoint, expected.Position) &&
                System.Math.Abs(text.Height - expected.Height) <= 1e-6 &&
                text.WidthFactor > 0 && text.WidthFactor <= expected.WidthFactor + 1e-6)
            {
                System.Guid? rowId = ReadRowIdentity(text, metadata.InstanceId);
                if (rowId == expected.InternalId)
                {
                    continue;
                }
            }

            mismatch++;
        }

        return new(true, true, mismatch);
    }

    /// <summary>
    /// Compares X and Y within 1e-6 and requires Z to be near zero, because entities are always
    /// created at Z = 0.
    /// </summary>
    private static bool Same(Point3d point, CadPoint expected) => System.Math.Abs(point.X - expected.X) <= 1e-6 && System.Math.Abs(point.Y - expected.Y) <= 1e-6 && System.Math.Abs(point.Z) <= 1e-6;

    private static void WriteMetadata(Database database,
        Transaction transaction,
        Metadata metadata)
    {
        var values = new List<TypedValue>(metadata.Handles.Length + 3)
        {
            new(1, metadata.Version.ToString(CultureInfo.InvariantCulture)),
            new(1, metadata.FrameId),
            new(1, metadata.InstanceId)
        };
        // Everything is stored as code-1 strings in the order version, frame id, instance id,
        // handles, the order ReadAndValidateMetadata expects.
        values.AddRange(metadata.Handles.Select(handle => new TypedValue(1, handle)));
        using ResultBuffer data = new(values.ToArray());
        DBDictionary namedObjects = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (namedObjects.Contains(MetadataKey))
        {
            Xrecord existing = (Xrecord)transaction.GetObject(namedObjects.GetAt(MetadataKey), OpenMode.ForWrite);
            // An existing record is overwritten in place, so the dictionary entry keeps its object
            // id across redraws.
            existing.Data = data;
            return;
        }

        // The dictionary is opened for write only when a new entry has to be added.
        namedObjects.UpgradeOpen();
        using Xrecord record = new() { Data = data };
        namedObjects.SetAt(MetadataKey, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    private static ObjectId ObjectIdFromHandle(Database database,
        string value)
    {
        try
        {
            // Parses the stored hexadecimal handle and looks it up without creating it, so an
            // unknown handle raises an AutoCAD exception that is mapped to entity_missing.
            return database.GetObjectId(false, new Handle(long.Parse(value,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture)), 0);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception exception)
        {
            throw new CadOperationException("bom_table_entity_missing",
                $"明细表句柄 {value} 不存在：{exception.Message}");
        }
        catch (FormatException)
        {
            throw new CadOperationException("bom_table_metadata_invalid",
                "明细表实体句柄格式无效。");
        }
        catch (OverflowException)
        {
            throw new CadOperationException("bom_table_metadata_invalid",
                "明细表实体句柄超出范围。");
        }
    }

    private static BlockTableRecord ModelSpace(Database database,
        Transaction transaction,
        OpenMode mode)
    {
        BlockTable table = (BlockTable)transaction.GetObject(
            database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(
            table[BlockTableRecord.ModelSpace], mode);
    }

    private static Point3d Point(CadPoint point) => new(point.X, point.Y, 0.0);

    /// <summary>
    /// AdjustAlignment works against the working database, so it is swapped in temporarily and
    /// always restored, even when alignment throws.
    /// </summary>
    private static void Align(Database database, DBText text)
    {
        Database previous = HostApplicationServices.WorkingDatabase;
        try
        {
            HostApplicationServices.WorkingDatabase = database;
            text.AdjustAlignment(database);
        }
        finally
        {
            HostApplicationServices.WorkingDatabase = previous;
        }
    }

    /// <summary>
    /// Lines, and texts whose cell has no row id, get a two-value tag of application name and
    /// instance id; row cells get a third value, the row GUID in "N" format.
    /// </summary>
    private static void SetAppData(Entity entity, string instanceId, System.Guid? rowId = null)
    {
        using ResultBuffer data = new(rowId is null ?
            new TypedValue[] { new(1001, RegAppName), new(1000, instanceId) } :
            new TypedValue[]
            {
                new(1001, RegAppName),
                new(1000, instanceId),
                new(1000, rowId.Value.ToString("N"))
            });
        entity.XData = data;
    }

    /// <summary>
    /// Version is always 1 here; Handles lists the lines first and then the texts, in creation
    /// order.
    /// </summary>
    private sealed record Metadata(int Version,
        string FrameId,
        string InstanceId,
        string[] Handles);
}
