/*
 * Creates and validates the GB layers and their linetypes in a drawing without overwriting
 * conflicting definitions. GbLayerSetupTool.Layers supplies each layer's name, colour index,
 * linetype, lineweight and plot flag. Linetype definitions are checked by loading the same names
 * from acadiso.lin into a throwaway database and comparing dash patterns with SamePattern. Apply
 * sets up the whole list: it checks every conflict before it loads or adds anything.
 * EnsureForDrawing creates one layer on demand, and EnsureForStandardPart additionally requires an
 * existing layer to match the standard and be usable.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace RenvaTro.AutoCAD;

public static class GbLayerExecutor
{
    /// <summary>
    /// A layer that already exists is returned unchanged by EnsureForDrawing, so the verification
    /// step is what rejects one that has drifted from the standard.
    /// </summary>
    internal static ObjectId EnsureForStandardPart(Database db, Transaction tx, string name)
    {
        var id = EnsureForDrawing(db, tx, name);
        VerifyForStandardPart(db, tx, name);
        return id;
    }

    internal static void VerifyForStandardPart(Database db, Transaction tx, string name)
    {
        // Single throws unless the name occurs exactly once in the standard list, so custom layer
        // names are not accepted here.
        var standard = GbLayerSetupTool.Layers.Single(s => s.Name == name);
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!layers.Has(name))
            throw new CadOperationException("layer_missing", $"标准件缺少GB用途图层：{name}");
        var record = (LayerTableRecord)tx.GetObject(layers[name], OpenMode.ForRead);
        if (record.IsLocked)
            throw new CadOperationException("layer_locked", $"标准件用途图层已锁定：{name}");
        if (record.IsOff || record.IsFrozen)
            throw new CadOperationException("layer_not_visible", $"标准件用途图层不可见：{name}");
        var linetype = (LinetypeTableRecord)tx.GetObject(record.LinetypeObjectId, OpenMode.ForRead);
        // The linetype name is compared case-insensitively, while colour, lineweight and plot flag
        // must match exactly.
        if (record.Color.ColorIndex != standard.ColorIndex ||
            record.LineWeight != (LineWeight)standard.LineWeight ||
            record.IsPlottable != standard.Plottable ||
            !string.Equals(linetype.Name, standard.Linetype, StringComparison.OrdinalIgnoreCase))
            throw new CadOperationException("layer_conflict", $"标准件用途图层与GB配置冲突，未覆盖：{name}");
        // A fresh database already contains Continuous, so only other linetypes need loading
        // before the reference record is looked up.
        using var source = new Database(true, true);
        var acad = "acadiso.lin";
        if (standard.Linetype != "Continuous")
            source.LoadLineTypeFile(standard.Linetype, acad);
        using var seedTx = source.TransactionManager.StartTransaction();
        var expectedTable = (LinetypeTable)seedTx.GetObject(source.LinetypeTableId, OpenMode.ForRead);
        if (!SamePattern(linetype, (LinetypeTableRecord)seedTx.GetObject(expectedTable[standard.Linetype], OpenMode.ForRead)))
            throw new CadOperationException("linetype_conflict", $"标准件用途线型定义冲突，未覆盖：{name}");
    }

    internal static ObjectId EnsureForDrawing(Database database, Transaction transaction, string name)
    {
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // An existing layer is accepted as is, whatever its properties.
        if (layers.Has(name)) return layers[name];
        var standard = GbLayerSetupTool.Layers.SingleOrDefault(s => s.Name == name);
        if (standard is null)
            throw new CadOperationException("layer_missing", $"指定图层“{name}”不存在；请创建该自定义图层或选择系统绘图用途。");
        var linetypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
        // Continuous is always present in a database, so it needs no load or pattern check.
        if (standard.Linetype != "Continuous")
        {
            // Check the exact loaded definition before AutoCAD overwrites/reuses an existing name.
            using (var source = new Database(true, true))
            {
                source.LoadLineTypeFile(standard.Linetype, "acadiso.lin");
                using var tx = source.TransactionManager.StartTransaction();
                var sourceTable = (LinetypeTable)tx.GetObject(source.LinetypeTableId, OpenMode.ForRead);
                if (linetypes.Has(standard.Linetype) &&
                    !SamePattern((LinetypeTableRecord)transaction.GetObject(linetypes[standard.Linetype], OpenMode.ForRead),
                        (LinetypeTableRecord)tx.GetObject(sourceTable[standard.Linetype], OpenMode.ForRead)))
                    throw new CadOperationException("linetype_conflict", $"已有线型“{standard.Linetype}”与标准定义冲突，未覆盖。");
                // The linetype is loaded only when its name is absent, so an existing definition
                // that passed the pattern check is never reloaded.
                if (!linetypes.Has(standard.Linetype)) database.LoadLineTypeFile(standard.Linetype, "acadiso.lin");
            }
        }
        // The layer table must be opened for write before Add; it was opened read-only above for
        // the lookups.
        layers.UpgradeOpen();
        var record = new LayerTableRecord
        {
            Name = standard.Name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                standard.ColorIndex),
            LinetypeObjectId = linetypes[standard.Linetype],
            LineWeight = (LineWeight)standard.LineWeight,
            IsPlottable = standard.Plottable
        };
        try
        {
            var id = layers.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
            return id;
        }
        finally { record.Dispose(); }
    }


    private static bool SamePattern(LinetypeTableRecord first, LinetypeTableRecord second)
    {
        // Lengths are compared with a 1e-9 tolerance. Example: 12.7 and 12.7000000001 count as
        // equal, while a different dash count fails at once.
        if (Math.Abs(first.PatternLength - second.PatternLength) > 1e-9 || first.NumDashes != second.NumDashes)
            return false;
        for (var i = 0; i < first.NumDashes; i++)
        {
            // Any dash that refers to a shape style counts as a mismatch, even when both records
            // refer to the same style.
            if (Math.Abs(first.DashLengthAt(i) - second.DashLengthAt(i)) > 1e-9 ||
                first.ShapeNumberAt(i) != second.ShapeNumberAt(i) ||
                !string.Equals(ReadText(first, i), ReadText(second, i), StringComparison.Ordinal) ||
                HasShapeStyle(first, i) || HasShapeStyle(second, i))
                return false;
        }
        return true;
    }

    private static string ReadText(LinetypeTableRecord record, int index)
    {
        // A dash without text raises NotApplicable, which maps to an empty string so that two
        // plain dashes compare equal.
        try { return record.TextAt(index) ?? string.Empty; }
        catch (Exception ex) when (ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable)
        { return string.Empty; }
    }

    private static bool HasShapeStyle(LinetypeTableRecord record, int index)
    {
        try
        {
            var id = record.ShapeStyleAt(index);
            // A null id means the dash has no shape, and a NotApplicable error is treated the same
            // way.
            return !id.IsNull;
        }
        catch (Exception ex) when (ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable)
        { return false; }
    }

    /// <summary>
    /// Returns how many layers were newly created. It returns 0 when every standard layer already
    /// exists and matches, and it throws on the first conflict.
    /// </summary>
    public static int Apply(Database database, Transaction transaction)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var linetypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
        // Names are de-duplicated case-insensitively, so each linetype is loaded and checked only
        // once.
        var requiredLinetypes = GbLayerSetupTool.Layers.Select(layer => layer.Linetype)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        using (var source = new Database(true, true))
        {
            foreach (var name in requiredLinetypes.Where(name => name != "Continuous"))
                source.LoadLineTypeFile(name, "acadiso.lin");
            using var sourceTx = source.TransactionManager.StartTransaction();
            var sourceTable = (LinetypeTable)sourceTx.GetObject(source.LinetypeTableId, OpenMode.ForRead);
            foreach (var name in requiredLinetypes)
            {
                // Only linetypes already in the drawing are checked; missing ones are loaded later
                // from the same file.
                if (linetypes.Has(name) &&
                    !SamePattern((LinetypeTableRecord)transaction.GetObject(linetypes[name], OpenMode.ForRead),
                        (LinetypeTableRecord)sourceTx.GetObject(sourceTable[name], OpenMode.ForRead)))
                    throw new CadOperationException("linetype_conflict", $"已有线型“{name}”与标准定义冲突，未覆盖。");
            }
            foreach (var standard in GbLayerSetupTool.Layers)
            {
                // Missing layers are skipped here and created below; existing ones must match the
                // standard exactly.
                if (!layers.Has(standard.Name)) continue;
                var existing = (LayerTableRecord)transaction.GetObject(layers[standard.Name], OpenMode.ForRead);
                var existingLinetype = (LinetypeTableRecord)transaction.GetObject(existing.LinetypeObjectId, OpenMode.ForRead);
                if (existing.Color.ColorIndex != standard.ColorIndex ||
                        !string.Equals(existingLinetype.Name, standard.Linetype, StringComparison.OrdinalIgnoreCase) ||
                    existing.LineWeight != (LineWeight)standard.LineWeight ||
                    existing.IsPlottable != standard.Plottable)
                    throw new CadOperationException("layer_conflict", $"已有图层“{standard.Name}”与 GB 配置冲突，未覆盖。");
            }
        }
        // Loading starts only after every conflict check has passed, so a conflict leaves the
        // drawing unchanged.
        foreach (var name in requiredLinetypes)
            if (!linetypes.Has(name)) database.LoadLineTypeFile(name, "acadiso.lin");
        layers.UpgradeOpen();
        var created = 0;
        foreach (var standard in GbLayerSetupTool.Layers)
        {
            if (layers.Has(standard.Name)) continue;
            using var record = new LayerTableRecord
            {
                Name = standard.Name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                    standard.ColorIndex),
                LinetypeObjectId = linetypes[standard.Linetype],
                LineWeight = (LineWeight)standard.LineWeight,
                IsPlottable = standard.Plottable
            };
            layers.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
            created++;
        }
        return created;
    }
}
