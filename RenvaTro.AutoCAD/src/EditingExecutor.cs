/*
 * Reads the CAD selection that is active before a command runs, rates each selected entity as
 * editable or not, and stores the set of ids per document under a new random token. Later, Execute
 * and Preflight resolve that token through ValidateSelection and pass the stored selection to
 * ApplyCore. The flag they pass is false for Execute and true for Preflight. When CapturePickfirst
 * has stored a set, SelectedNow and ValidateSelection use that set instead of the live selection,
 * until ForgetPickfirst clears it.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CADAPP = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public sealed record EditingSelection(string Token, ObjectId[] Ids);

public static partial class EditingExecutor
{
    /// <summary>
    /// The table is keyed by Document, so the state goes away with the document. Each document
    /// holds one selection, and every Read replaces the token from before it.
    /// </summary>
    static readonly ConditionalWeakTable<Document, SelectionState> States = [];
    /// <summary>
    /// This one static field is shared by all documents, so a captured set is not tied to the
    /// document it came from.
    /// </summary>
    static ObjectId[]? _pickfirstBeforeCommand;

    sealed class SelectionState
    {
        public EditingSelection? Selection;
    }

    internal static void CapturePickfirst(Document? document)
    {
        try
        {
            // Any failure, including PICKFIRST being off, leaves nothing captured, so later calls
            // fall back to the live selection.
            _pickfirstBeforeCommand = document == null ? null : CurrentIds(document);
        }
        catch (System.Exception)
        {
            _pickfirstBeforeCommand = null;
        }
    }

    internal static void ForgetPickfirst() => _pickfirstBeforeCommand = null;

    internal static ObjectId[] SelectedNow(Document document)
    {
        // A captured empty array still matches here and wins over the live selection.
        if (_pickfirstBeforeCommand is { } captured) return captured;
        try { return CurrentIds(document); }
        catch (System.Exception) { return []; }
    }

    public static void Invalidate(Document? document)
    {
        if (document != null) States.Remove(document);
    }

    static ObjectId[] CurrentIds(Document document)
    {
        // When PICKFIRST is not 1, this throws selection_disabled instead of returning an empty
        // array.
        if (Convert.ToInt32(CADAPP.GetSystemVariable("PICKFIRST")) != 1)
            throw new CadOperationException("selection_disabled", "请在 CAD 中启用 PICKFIRST=1，然后重新选择对象。");
        PromptSelectionResult result = document.Editor.SelectImplied();
        // Any status other than OK, such as an empty selection, gives an empty array.
        return result.Status == PromptStatus.OK ? result.Value.GetObjectIds() : [];
    }

    public static ToolExecutionResult Read(Document document, Transaction transaction, string documentId)
    {
        var ids = _pickfirstBeforeCommand ?? CurrentIds(document);
        // The limit is checked before any object is opened, so a selection of 257 ids fails at
        // once.
        if (ids.Length > 256) throw new CadOperationException("selection_limit", "本次最多读取 256 个对象，请分组选择。");
        var database = document.Database;
        var entities = ids.Select(id =>
        {
            var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
            // An object that is not an Entity is marked unsupported_entity. Editable is true only
            // when no reason is found.
            string? reason = entity == null ? "unsupported_entity" : Ineligibility(database, transaction, entity);
            return new SelectedCadEntity(id.Handle.ToString(), entity?.GetType().Name ?? "未知对象", reason == null, reason);
        }).ToArray();
        var selection = new EditingSelection(Guid.NewGuid().ToString("N"), ids);
        // This overwrites any earlier selection, so the token from an older Read fails from now on
        // with selection_expired.
        States.GetValue(document, _ => new SelectionState()).Selection = selection;
        var layer = (LayerTableRecord)transaction.GetObject(database.Clayer, OpenMode.ForRead);
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // The layer count walks every record in the layer table.
        var snapshot = new CadSelectionSnapshot(selection.Token, documentId, layer.Name, layers.Cast<ObjectId>().Count(), entities);
        return new ToolExecutionResult(true, null, $"已读取 {entities.Length} 个选中对象，其中 {entities.Count(item => item.Editable)} 个可修改。",
            null, JsonSerializer.SerializeToElement(snapshot));
    }

    public static ToolExecutionResult Execute(Document document, Transaction transaction, string tool, EditingArguments arguments) =>
        Apply(document.Database, transaction, tool, arguments, ValidateSelection(document, arguments));

    public static EditingSelection ValidateSelection(Document document, EditingArguments arguments) => ValidateSelection(document, arguments.SelectionId);
    public static EditingSelection ValidateSelection(Document document, string selectionId) => ValidateSelection(document, selectionId, true);
    public static EditingSelection ValidateSelection(Document document, string selectionId, bool requireCurrent)
    {
        // A missing state, an invalidated document, or a token that differs all give the same
        // selection_expired error.
        if (!States.TryGetValue(document, out var state) || state.Selection is not { } current || current.Token != selectionId)
            throw new CadOperationException("selection_expired", "选择已失效，请重新读取 CAD 当前选择。");
        if (!requireCurrent) return current;
        // The check is a set comparison, so order and duplicates do not count. A stored [A,B]
        // passes against a current [B,A], but fails against [A]. Reading the live selection can
        // also throw selection_disabled.
        var currentIds = (_pickfirstBeforeCommand ?? CurrentIds(document)).ToHashSet();
        if (!currentIds.SetEquals(current.Ids)) throw new CadOperationException("selection_changed", "CAD 选择集已变化，请重新读取并核对对象。");
        return current;
    }

    public static ToolExecutionResult Apply(Database database, Transaction transaction, string tool, EditingArguments arguments, EditingSelection selection) =>
        ApplyCore(database, transaction, tool, arguments, selection, false);

    /// <summary>
    /// Preflight always requires the current selection to match, because the single-argument
    /// overload passes requireCurrent as true.
    /// </summary>
    public static void Preflight(Document document, Transaction transaction, string tool, EditingArguments arguments) =>
        ApplyCore(document.Database, transaction, tool, arguments, ValidateSelection(document, arguments), true);


    /// <summary>
    /// The Z coordinate is always set to 0, which matches the flat-geometry rule in Planar.
    /// </summary>
    static Point3d Point(CadPoint point) => new(point.X, point.Y, 0);

    /// <summary>
    /// The checks run in a fixed order and the first failure is reported. For example, an entity on
    /// a locked layer in paper space reports unsupported_owner.
    /// </summary>
    static string? Ineligibility(Database database, Transaction transaction, Entity entity)
    {
        var model = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        if (entity.OwnerId != model[BlockTableRecord.ModelSpace]) return "unsupported_owner";
        if (((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked) return "layer_locked";
        // The XData buffer is disposed once it has been tested.
        using (var data = entity.XData)
        {
            // Any XData or any extension dictionary marks the entity as linked.
            if (data != null || !entity.ExtensionDictionary.IsNull) return "linked_entity";
        }
        if (entity is Hatch { Associative: true }) return "linked_entity";
        return Planar(entity) ? null : "unsupported_entity";
    }

    /// <summary>
    /// The normal must be +Z or -Z within 1e-8, so (0,0,-1) passes and (0,0.1,0.99) fails.
    /// </summary>
    static bool Normal(Vector3d normal) => Math.Abs(Math.Abs(normal.Z) - 1) < 1e-8 && Math.Abs(normal.X) < 1e-8 && Math.Abs(normal.Y) < 1e-8;
    /// <summary>
    /// A NaN Z fails, because Math.Abs(NaN) &lt; 1e-8 is false.
    /// </summary>
    static bool Position(Point3d point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && Math.Abs(point.Z) < 1e-8;
    static bool Planar(Entity entity)
    {
        bool supported = entity switch
        {
            Line line => Position(line.StartPoint) && Position(line.EndPoint) && line.Thickness == 0,
            Circle circle => Position(circle.Center) && Normal(circle.Normal) && double.IsFinite(circle.Radius) && circle.Radius > 0 && circle.Thickness == 0,
            Arc arc => Position(arc.Center) && Normal(arc.Normal) && double.IsFinite(arc.Radius) && arc.Radius > 0 && arc.Thickness == 0,
            Polyline polyline => Normal(polyline.Normal) && Math.Abs(polyline.Elevation) < 1e-8 && polyline.Thickness == 0,
            Ellipse ellipse => Position(ellipse.Center) && Normal(ellipse.Normal),
            Xline xline => Position(xline.BasePoint) && Math.Abs(xline.UnitDir.Z) < 1e-8,
            DBPoint point => Position(point.Position) && point.Thickness == 0,
            DBText text => Position(text.Position) && Position(text.AlignmentPoint) && Normal(text.Normal) && double.IsFinite(text.Height) && text.Height > 0 && double.IsFinite(text.WidthFactor) && text.WidthFactor > 0 && double.IsFinite(text.Rotation) && text.Thickness == 0,
            MText text => Position(text.Location) && Normal(text.Normal) && double.IsFinite(text.TextHeight) && text.TextHeight > 0 && double.IsFinite(text.Width) && text.Width >= 0 && double.IsFinite(text.Rotation),
            Hatch hatch => Normal(hatch.Normal) && Math.Abs(hatch.Elevation) < 1e-8,
            Spline => true,
            _ => false
        };
        // Unsupported types return false here. Xline, points and text skip the extents check, so
        // only their own fields decide.
        if (!supported || entity is Xline or DBPoint or DBText or MText) return supported;
        try
        {
            // Reading the extents can throw for degenerate geometry. That case is treated as not
            // planar instead of failing the whole Read.
            var extents = entity.GeometricExtents;
            return Position(extents.MinPoint) && Position(extents.MaxPoint);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return false;
        }
    }
}
