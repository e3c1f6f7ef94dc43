/*
 * Builds a fresh, uniquely named block definition for one catalogued standard part and draws it
 * through the renderer registered for the part's family. It then places a reference in model
 * space, attaches an encoded identity record and runs the family's geometry audit. Renderers are
 * looked up by ordinal family id in a table built once, while audits are chosen by the concrete
 * part type. The identity record lives in the reference's extension dictionary as binary chunks
 * and is read back the same way.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;
using AcadLine = Autodesk.AutoCAD.DatabaseServices.Line;
using AcadArc = Autodesk.AutoCAD.DatabaseServices.Arc;
using AcadCircle = Autodesk.AutoCAD.DatabaseServices.Circle;
using AcadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Exception = System.Exception;

namespace RenvaTro.AutoCAD;

internal static class BuiltInPartExecutor
{
    /// <summary>
    /// The table is keyed by FamilyId with ordinal comparison. ToDictionary throws if two renderers
    /// report the same id, so a catalogue family id that repeats an explicit entry such as
    /// hex-head-bolt fails type initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IBuiltInPartRenderer> Renderers =
        new IBuiltInPartRenderer[]
        {
            new HexBoltPartRenderer("hex-head-bolt"),
            new SocketHeadScrewPartRenderer()
        }.Concat(BuiltInSourceHexBolts.Families.Select(f => new HexBoltPartRenderer(f.Id)))
         .Concat(BuiltInPlainWashers.Families.Select(f => new PlainWasherPartRenderer(f.Id)))
         .Concat(BuiltInHexNuts.Families.Select(f => new HexNutPartRenderer(f.Id)))
         .Append(new RoundNutPartRenderer())
         .Append(new ORingPartRenderer())
         .Concat(BuiltInStraightPins.Families.Select(f => new StraightPinPartRenderer(f.Id)))
         .Append(new ParallelKeyPartRenderer())
         .Append(new DeepGrooveBearingPartRenderer())
         .Append(new SlottedSpringPinPartRenderer())
         .Concat(BuiltInRemainingSourceParts.Families.Select(f => new RemainingSourcePartRenderer(f.Id)))
         .Concat(BuiltInMachineScrews.Families.Select(f => new MachineScrewPartRenderer(f.Id)))
         .ToDictionary(r => r.FamilyId, StringComparer.Ordinal);

    static BuiltInPartExecutor()
    {
        // This runs once, on first use. Any catalogued family without a renderer throws here, and
        // the failure surfaces as a TypeInitializationException on every later access to this
        // class, not as a per-part failure in Insert.
        if (BuiltInStandardParts.Families.Any(family => !Renderers.ContainsKey(family.Id)))
            throw new InvalidOperationException("内置标准件系列缺少 CAD 绘图器。");
    }

    /// <summary>
    /// Makes color (256 means ByLayer), lineweight, linetype, linetype scale and transparency
    /// follow the layer. It also zeroes extrusion thickness on lines, arcs and circles so they stay
    /// flat.
    /// </summary>
    internal static void ByLayer(AcadEntity e, Database db)
    {
        e.ColorIndex = 256;
        e.LineWeight = LineWeight.ByLayer;
        e.LinetypeId = db.ByLayerLinetype;
        e.LinetypeScale = 1.0;
        e.Transparency = new Transparency(TransparencyMethod.ByLayer);
        if (e is AcadLine line) line.Thickness = 0.0;
        else if (e is AcadArc arc) arc.Thickness = 0.0;
        else if (e is AcadCircle circle) circle.Thickness = 0.0;
    }

    /// <summary>
    /// 受信封装的内置件同时保留常规块外形和结构化创建指纹:更换基件或标记
    /// 时无需反解点线,且普通图元仍可按块边界跨写入批次插入或撤销。
    /// </summary>
    public static ObjectId Insert(Database database, Transaction transaction,
        BuiltInPartInsertArguments arguments, bool endView = false)
    {
        // These checks run first, so a wrong transaction, disabled undo or a non-millimetre
        // drawing rejects the call before any layer or block is created.
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
        var part = BuiltInStandardParts.Find(arguments.Id) ??
            throw new CadOperationException("unknown_part", "内置件目录中没有该规格。");
        // A part found in the catalogue still needs a renderer for its FamilyId, and a miss is
        // reported with the unsupported_family code.
        if (!Renderers.TryGetValue(part.FamilyId, out var renderer))
            throw new CadOperationException("unsupported_family", "该内置件系列尚无 CAD 绘图器。");
        var surface = GbLayerExecutor.EnsureForStandardPart(database, transaction,
            "1轮廓实线层");
        // Socket-head screws get a different layer for their hidden edges than every other family,
        // and the renderer receives it as the dashed layer.
        var dashed = GbLayerExecutor.EnsureForStandardPart(database, transaction,
            (part is BuiltInSocketHeadScrewPart) ? "4虚线层" :
                "2细线层");
        // Only the listed part types, or a part whose id ends in -v2, get a centerline layer.
        // Other hex bolts are handed ObjectId.Null for it.
        var centerline = part is BuiltInPlainWasherPart or BuiltInHexNutPart
            or BuiltInRoundNutPart or BuiltInORingPart or BuiltInStraightPinPart
            or BuiltInParallelKeyPart or BuiltInDeepGrooveBearingPart or BuiltInSlottedSpringPinPart
            or BuiltInSocketHeadScrewPart or BuiltInRemainingSourcePart or BuiltInMachineScrewPart ||
            part.Id.EndsWith("-v2", StringComparison.Ordinal)
                ? GbLayerExecutor.EnsureForStandardPart(database, transaction,
                    "3中心线层")
                : ObjectId.Null;
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
        // A new GUID-based name on every insert gives each reference its own definition, so
        // redrawing one part never alters another and the name cannot collide with an existing
        // block.
        var definition = new BlockTableRecord
        {
            Name = "RENVATRO_PART_" + Guid.NewGuid().ToString("N"),
            Units = UnitsValue.Millimeters
        };
        // The finally blocks dispose the managed wrappers on both success and failure. An
        // exception leaves any objects already added in the caller's transaction, and the caller
        // decides whether to abort it.
        try
        {
            var definitionId = table.Add(definition);
            transaction.AddNewlyCreatedDBObject(definition, true);
            renderer.Draw(database, transaction, definition, part, surface, dashed, centerline, endView);
            var model = (BlockTableRecord)transaction.GetObject(
                table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var reference = new BlockReference(new Point3d(arguments.X, arguments.Y, 0), definitionId);
            try
            {
                reference.SetDatabaseDefaults(database);
                // The reference sits on the outline layer with ByLayer properties, so both the
                // reference and the block's entities follow that layer's settings.
                reference.LayerId = surface;
                ByLayer(reference, database);
                var id = model.AppendEntity(reference);
                transaction.AddNewlyCreatedDBObject(reference, true);
                var listedFamily = BuiltInStandardParts.FindFamily(part.FamilyId);
                // The identity is written only after the reference has been appended and
                // registered with the transaction, because it goes into an extension dictionary
                // created on the database-resident reference.
                BuiltInPartIdentityNative.Write(reference, transaction,
                    BuiltInPartInstance.Create(part, listedFamily, endView));
                // Passing the new definition id and the insertion point lets the family audit
                // check the freshly drawn block and its placement. An audit that throws ends the
                // insert without returning an id.
                Verify(database, transaction, id, part, endView, definitionId,
                    new CadPoint(arguments.X, arguments.Y));
                return id;
            }
            finally { reference.Dispose(); }
        }
        finally { definition.Dispose(); }
    }

    /// <summary>
    /// Dispatches on the concrete part type, with hex bolts tested last. Only the washer and bolt
    /// audits receive endView. A part matching none of the types throws unsupported_family.
    /// </summary>
    internal static FeatureAuditResult Verify(Database db, Transaction tx, ObjectId id,
        BuiltInPart part, bool endView,
        ObjectId? createdDefinition = null, CadPoint? insertion = null) =>
        part is BuiltInPlainWasherPart washerPart
            ? PlainWasherNativeAudit.Verify(db, tx, id, washerPart, endView, createdDefinition, insertion)
            : part is BuiltInHexNutPart hexNutPart
                ? HexNutNativeAudit.Verify(db, tx, id, hexNutPart, createdDefinition, insertion)
                : part is BuiltInRoundNutPart roundNutPart
                    ? RoundNutNativeAudit.Verify(db, tx, id, roundNutPart, createdDefinition, insertion)
                    : part is BuiltInORingPart oRingPart
                        ? ORingNativeAudit.Verify(db, tx, id, oRingPart, createdDefinition, insertion)
                        : part is BuiltInStraightPinPart straightPinPart
                            ? StraightPinNativeAudit.Verify(db, tx, id, straightPinPart, createdDefinition, insertion)
                            : part is BuiltInParallelKeyPart parallelKeyPart
                                ? ParallelKeyNativeAudit.Verify(db, tx, id, parallelKeyPart, createdDefinition, insertion)
                                : part is BuiltInDeepGrooveBearingPart bearingPart
                                    ? DeepGrooveBearingNativeAudit.Verify(db, tx, id, bearingPart, createdDefinition, insertion)
                                    : part is BuiltInSlottedSpringPinPart slottedSpringPinPart
                                        ? SlottedSpringPinNativeAudit.Verify(db, tx, id, slottedSpringPinPart, createdDefinition, insertion)
                                        : part is BuiltInSocketHeadScrewPart screwPart
                                            ? SocketHeadScrewNativeAudit.Verify(db, tx, id, screwPart, createdDefinition, insertion)
                                            : part is BuiltInMachineScrewPart machineScrewPart
                                                ? MachineScrewNativeAudit.Verify(db, tx, id, machineScrewPart, createdDefinition, insertion)
                                                : part is BuiltInRemainingSourcePart remainingSourcePart
                                                    ? RemainingSourcePartNativeAudit.Verify(db, tx, id, remainingSourcePart, createdDefinition, insertion)
                                            : part is BuiltInHexBoltPart bolt
                                                ? BuiltInBoltNativeAudit.Verify(db, tx, id, bolt, endView, createdDefinition, insertion, true)
                                                : throw new CadOperationException("unsupported_family",
                                                    "标准件系列尚无独立特征核验。");
}

/// <summary>
/// Stores and restores a part instance's encoded bytes under one key in a block reference's
/// extension dictionary, split into DXF 310 binary chunks.
/// </summary>
internal static class BuiltInPartIdentityNative
{
    internal const string Key = "RENVATRO_BUILTIN_PART_V1";
    /// <summary>
    /// Each 310 binary chunk holds at most 127 bytes, so a 300-byte payload is written as chunks of
    /// 127, 127 and 46 bytes.
    /// </summary>
    private const int ChunkSize = 127;

    public static void Write(BlockReference reference, Transaction transaction,
        BuiltInPartInstance instance)
    {
        // Any reference that already has an extension dictionary is refused, so existing data is
        // never overwritten and Write succeeds at most once per reference.
        if (!reference.ExtensionDictionary.IsNull)
            throw new CadOperationException("part_metadata_conflict", "实例已有扩展数据，拒绝覆盖。");
        var payload = instance.Encode();
        var values = new List<TypedValue>();
        for (var i = 0; i < payload.Length; i += ChunkSize)
        {
            var n = Math.Min(ChunkSize, payload.Length - i);
            var b = new byte[n];
            Array.Copy(payload, i, b, 0, n);
            values.Add(new TypedValue(310, b));
        }
        // The dictionary must exist before the Xrecord is stored. SetAt then files the record
        // under Key, and the transaction takes it as a new object.
        reference.CreateExtensionDictionary();
        var dictionary = (DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary, OpenMode.ForWrite);
        using var record = new Xrecord();
        using var data = new ResultBuffer(values.ToArray());
        record.Data = data;
        dictionary.SetAt(Key, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    public static BuiltInPartInstance? Read(BlockReference reference, Transaction transaction)
    {
        // A missing extension dictionary or a missing entry under Key means the reference carries
        // no built-in part identity, which is reported as null rather than as an error.
        if (reference.ExtensionDictionary.IsNull) return null;
        var dictionary = (DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(Key)) return null;
        if (transaction.GetObject(dictionary.GetAt(Key), OpenMode.ForRead) is not Xrecord record)
            throw new InvalidDataException("内置件身份记录类型无效。");
        using var data = record.Data ?? throw new InvalidDataException("内置件身份记录为空。");
        using var stream = new MemoryStream();
        foreach (var value in data.AsArray())
        {
            // Each entry must be a 310 chunk of 1 to 127 bytes, and the running total is capped at
            // 8192 bytes. Anything else is treated as corrupt data rather than skipped.
            if (value.TypeCode != 310 || value.Value is not byte[] chunk ||
                chunk.Length is < 1 or > ChunkSize || stream.Length + chunk.Length > 8192)
                throw new InvalidDataException("内置件身份数据块无效。");
            stream.Write(chunk);
        }
        // Chunks are joined in their stored order, mirroring Write, before decoding.
        return BuiltInPartInstance.Decode(stream.ToArray());
    }
}
