/*
 * Stores, finds and verifies the links between a flange's source entities and the drawing views
 * made from it, as JSON in Xrecords under the drawing's named objects dictionary. Write splits a
 * record's JSON into short text values, and Parse joins those values back and checks them
 * strictly. All gathers every stored record. Require picks the record for a plan and refuses it if
 * the part, the view definitions or the source entities' fingerprint have changed since writing.
 * Mark tags each created entity with xdata naming the record, its view and its role.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class SheetViewContext
{
    /// <summary>
    /// Dictionary name of the first record; later records use this name plus "#" and their id, as
    /// Write chooses.
    /// </summary>
    private const string Key = "RENVATRO_SHEET_VIEWS_V1";
    internal const string AppName = "RENVATRO_SHEET_VIEW_V1";
    /// <summary>
    /// Yields the base key first when present, then every suffixed key in creation (handle) order, so
    /// Read returns the base record whenever one exists.
    /// </summary>
    static IEnumerable<string> Keys(DBDictionary root)
    {
        if (root.Contains(Key)) yield return Key;
        foreach (var entry in root.Cast<DBDictionaryEntry>().OrderBy(e => e.Value.Handle.Value))
            if (entry.Key.StartsWith(Key + "#", StringComparison.Ordinal)) yield return entry.Key;
    }
    internal static SheetViewRecord[] All(Database db, Transaction tx)
    {
        var root = (DBDictionary)tx.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // Every record is parsed, so one damaged record makes All, Read, Find and Require throw
        // instead of skipping it.
        return Keys(root).ToArray().Select(key => Parse(tx, root.GetAt(key))).ToArray();
    }
    internal static SheetViewRecord? Read(Database db, Transaction tx) => All(db, tx).FirstOrDefault();
    internal static SheetViewRecord? Find(Database db, Transaction tx, string id) =>
        All(db, tx).FirstOrDefault(c => c.Id == id);
    static SheetViewRecord Parse(Transaction tx, ObjectId id)
    {
        var data = tx.GetObject(id, OpenMode.ForRead) as Xrecord
            ?? throw new CadOperationException("sheet_views_invalid", "视图关联记录类型异常。");
        using var result = data.Data;
        // Only text values with code 1 are accepted; any other code throws straight out, past the
        // JsonException handler below. Null data gives empty text, which fails deserialization and
        // is reported as invalid.
        var text = string.Concat(result?.AsArray().Select(v => v.TypeCode == 1
            ? v.Value as string ?? ""
            : throw new CadOperationException("sheet_views_invalid", "视图关联记录格式异常。")) ?? []);
        try
        {
            if (text.Length > 262_144) throw new JsonException();
            var r = JsonSerializer.Deserialize<SheetViewRecord>(text, new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            }) ?? throw new JsonException();
            // Besides rejecting unknown JSON members, refuses any record whose id is not 32 hex
            // digits, whose projection is not "first" or whose part fails sheet validation. Its
            // views must number 2 to 5, with distinct ids from the five known names, finite
            // geometry, a non-negative crop radius, positive magnification, scale from 1 to 10,000
            // and at least one valid handle each.
            if (!Guid.TryParseExact(r.Id, "N", out _) || r.Projection != "first" || r.Part == null ||
                !SheetDrawingTools.Validate(new SheetDrawingArguments(Flange: r.Part)).Valid ||
                string.IsNullOrWhiteSpace(r.SourceVersion) || r.SourceHandles is not { Length: > 0 } ||
                r.SourceHandles.Any(h => !ExtendedDrawingTools.ValidHandle(h)) ||
                r.Views is not { Length: >= 2 and <= 5 } ||
                r.Views.Any(v => v?.View == null) ||
                r.Views.Select(v => v.View.Id).Distinct().Count() != r.Views.Length ||
                r.Views.Any(v => (v.View.Id is not ("main" or "top" or "direction" or "section" or "detail") ||
                    !v.View.Center.IsFinite || !v.View.Horizontal.IsFinite ||
                    !v.View.SourceCenter.IsFinite || !double.IsFinite(v.View.CropRadius) ||
                    v.View.CropRadius < 0 || !double.IsFinite(v.View.Magnification) ||
                    v.View.Magnification <= 0 || !double.IsFinite(v.View.AxialVertical) ||
                    !double.IsFinite(v.View.AngleDegrees) ||
                    !double.IsFinite(v.View.Scale) || v.View.Scale < 1 || v.View.Scale > 10_000 ||
                    v.Handles is not { Length: > 0 } ||
                    v.Handles.Any(h => !ExtendedDrawingTools.ValidHandle(h))))) throw new JsonException();
            return r;
        }
        catch (JsonException)
        {
            throw new CadOperationException("sheet_views_invalid", "视图关联记录无效，请核对图纸。");
        }
    }
    internal static SheetViewRecord Require(Database db, Transaction tx, SheetDrawingArguments plan)
    {
        var part = SheetDetails.Canonical(plan).Flange;
        var records = All(db, tx);
        // Takes the newest record for the same flange and falls back to the newest of any; that
        // fallback then fails the part check below, so a mismatch reports a change, not a missing
        // record.
        var r = records.LastOrDefault(c => c.Part == part) ?? records.LastOrDefault()
            ?? throw new CadOperationException("sheet_views_missing", "视图关联尚未建立，未执行后续标注。");
        // View definitions must match the plan in order, and the source entities' current
        // fingerprint must equal the one stored when the record was written.
        if (r.Part != part || !r.Views.Select(v => v.View).SequenceEqual(SheetViews.Definitions(plan)) ||
            SheetDrawingExecutor.Fingerprint(db, tx, r.SourceHandles) != r.SourceVersion)
            throw new CadOperationException("sheet_views_changed", "视图来源、定义或法兰实体已变化，未执行后续阶段。");
        return r;
    }
    internal static void Write(Database db, Transaction tx, SheetViewRecord context)
    {
        var root = (DBDictionary)tx.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        // The first record takes the plain key and later ones are suffixed with their id; a
        // repeated id is refused, never overwritten.
        var name = root.Contains(Key) ? Key + "#" + context.Id : Key;
        if (root.Contains(name)) throw new CadOperationException("sheet_views_existing", "当前图纸已有视图关联，本任务不会覆盖。");
        // The Xrecord is attached to the dictionary and the transaction before its data is set.
        using var data = new Xrecord(); root.SetAt(name, data); tx.AddNewlyCreatedDBObject(data, true);
        var text = JsonSerializer.Serialize(context);
        var outcome = new List<TypedValue>();
        // Splits the JSON into 120-character text values; 250 characters become values of 120, 120
        // and 10, which Parse concatenates back.
        for (var i = 0; i < text.Length; i += 120) outcome.Add(new TypedValue(1, text.Substring(i, Math.Min(120, text.Length - i))));
        using var buffer = new ResultBuffer(outcome.ToArray()); data.Data = buffer;
    }
    internal static void Mark(Database db, Transaction tx, Entity entity, string contextId, string viewId, string role)
    {
        var apps = (RegAppTable)tx.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The application name must be registered before xdata using it can be set on an entity.
        if (!apps.Has(AppName))
        {
            apps.UpgradeOpen(); using var app = new RegAppTableRecord { Name = AppName }; apps.Add(app); tx.AddNewlyCreatedDBObject(app, true);
        }
        // After the application name the tag holds the record id, the view id and the role, in
        // that order.
        using var buffer = new ResultBuffer(new TypedValue(1001, AppName), new TypedValue(1000, contextId),
            new TypedValue(1000, viewId), new TypedValue(1000, role));
        entity.XData = buffer;
    }
}
