/*
 * Keeps the drawing view following entities an assistant adds during a task, with one state record
 * per open document. A Tracking, obtained from Track only while a task is active, collects
 * entities appended to the database. On successful completion it fingerprints the model-space
 * ones, grows the total bounds and zooms to them through Fit. ObserveUserView and Fit compare the
 * current view with the signature stored after the last automatic move, and pause following once
 * the user changes the view. Undo later erases only the recorded entities whose fingerprints still
 * match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using RenvaTro.Contracts;
using RenvaTro.Transport;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace RenvaTro.AutoCAD;

internal static class ViewFollowService
{
    /// <summary>
    /// The table is weakly keyed on the document, so a document's state lives only as long as the
    /// document does and is never shared between drawings.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, State> States = new();

    private sealed class State
    {
        internal required string Task;
        internal string Message = "跟随绘图";
        /// <summary>
        /// Each entry pairs a created entity with its fingerprint at commit time, so Undo can skip
        /// entities changed since then.
        /// </summary>
        internal readonly List<(ObjectId Id, string Fingerprint)> Created = new();
        internal bool Active = true;
        internal bool Enabled;
        internal bool Paused;
        internal Extents3d? Total;
        internal Extents3d? Latest;
        /// <summary>
        /// Signature of the view as read back after the last automatic move; a view that differs
        /// from it is taken as a user move.
        /// </summary>
        internal double[]? Signature;
        /// <summary>
        /// Bounds that were throttled in Fit and still wait to be applied by FlushPending.
        /// </summary>
        internal Extents3d? Pending;
        internal bool RefreshCompleted;
        internal DateTimeOffset LastMove;
        internal DateTimeOffset Touched = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Collects IDs of entities appended while it is subscribed; the caller must call Complete or
    /// Dispose so the database event handler is removed.
    /// </summary>
    internal sealed class Tracking : IDisposable
    {
        private readonly Document _doc;
        private readonly HashSet<ObjectId> _ids = new();

        internal Tracking(Document doc)
        {
            _doc = doc;
            doc.Database.ObjectAppended += Appended;
        }

        private void Appended(object? sender, ObjectEventArgs e)
        {
            if (e.DBObject is Entity) _ids.Add(e.DBObject.ObjectId);
        }

        /// <summary>
        /// Unsubscribes first, so entities appended during this processing are not collected.
        /// Nothing is recorded on failure or when the document has no state.
        /// </summary>
        internal void Complete(bool success)
        {
            Dispose();
            if (!success || !States.TryGetValue(_doc, out var state)) return;
            try
            {
                state.Touched = DateTimeOffset.UtcNow;
                Extents3d? delta = null;
                using (var tr = _doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var owner = SymbolUtilityServices.GetBlockModelSpaceId(_doc.Database);
                    foreach (var id in _ids)
                    {
                        if (id.IsNull || id.IsErased || !id.IsValid) continue;
                        try
                        {
                            // Only model-space entities are recorded; entities appended inside
                            // block definitions or layouts are ignored.
                            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e.OwnerId != owner) continue;
                            state.Created.Add((id, Fingerprint(e)));
                            if (!TryFiniteBounds(e, out var bounds)) continue;
                            // Extents3d is a struct, so AddExtents changes the local copy, and the
                            // result must be written back.
                            if (delta is { } value) { value.AddExtents(bounds); delta = value; } else delta = bounds;
                        }
                        catch (AcRx.Exception) { }
                    }
                }
                if (delta is not { } changed) return;
                state.Latest = changed;
                if (state.Total is { } total) { total.AddExtents(changed); state.Total = total; } else state.Total = changed;
                Fit(_doc, state, state.Total.Value, false);
            }
            catch (Exception) { state.Paused = true; state.Message = "图形已提交，视窗跟随暂停。"; }
        }

        public void Dispose() => _doc.Database.ObjectAppended -= Appended;
    }

    /// <summary>
    /// Returns false only for Xline and Ray, whose extents are unbounded; every other entity's
    /// GeometricExtents is read directly.
    /// </summary>
    internal static bool TryFiniteBounds(Entity entity, out Extents3d bounds)
    {
        bounds = default;
        if (entity is Xline or Ray) return false;
        bounds = entity.GeometricExtents;
        return true;
    }

    private static double[] Signature(ViewTableRecord view) => new[]
    {
        view.CenterPoint.X, view.CenterPoint.Y, view.Width, view.Height,
        view.Target.X, view.Target.Y, view.Target.Z,
        view.ViewDirection.X, view.ViewDirection.Y, view.ViewDirection.Z,
        view.ViewTwist, view.PerspectiveEnabled ? 1 : 0
    };

    /// <summary>
    /// Values match within 1e-6 plus 1e-9 of the larger magnitude. For example, 1000 and
    /// 1000.000001 differ by 1e-6 against a tolerance of 2e-6, so they match. Any NaN or infinity
    /// makes the views differ.
    /// </summary>
    internal static bool SameView(double[] first, double[] second)
        => first.Length == second.Length && first.Zip(second).All(pair =>
            double.IsFinite(pair.First) && double.IsFinite(pair.Second) &&
            Math.Abs(pair.First - pair.Second) <= 1e-6 + 1e-9 * Math.Max(Math.Abs(pair.First), Math.Abs(pair.Second)));

    /// <summary>
    /// Fitting is done only in model space, in a non-perspective plan view that looks along the Z
    /// axis.
    /// </summary>
    private static bool Supported(Document doc, ViewTableRecord view) =>
        doc.Database.TileMode && !view.PerspectiveEnabled && view.ViewDirection.IsParallelTo(Vector3d.ZAxis);

    internal static void ObserveUserView(Document? doc)
    {
        if (doc is null || !States.TryGetValue(doc, out var state)) return;
        try
        {
            // An active state untouched for more than two minutes is dropped entirely, which ends
            // following for that document.
            if (state.Active && DateTimeOffset.UtcNow - state.Touched > TimeSpan.FromMinutes(2)) { States.Remove(doc); return; }
            using var view = doc.Editor.GetCurrentView();
            var signature = Signature(view);
            // Pauses only when following is enabled, not already paused, and a reference signature
            // exists.
            if (state.Enabled && !state.Paused && state.Signature is { } known && !SameView(signature, known))
            { state.Paused = true; state.Message = "视窗已变化，跟随暂停；可恢复跟随。"; }
        }
        catch (Exception) { state.Paused = true; state.Message = "当前视窗不可读，跟随已暂停。"; }
    }

    /// <summary>
    /// Reapplies throttled bounds; Fit may defer them again if the last move was under 500 ms ago.
    /// </summary>
    internal static void FlushPending(Document? doc)
    {
        if (doc is not null && States.TryGetValue(doc, out var state) && state.Pending is { } bounds)
        {
            try { Fit(doc, state, bounds, false); }
            catch (Exception) { state.Paused = true; state.Message = "视窗更新暂停；绘图结果已保留。"; }
        }
    }

    /// <summary>
    /// Key built from the type name, layer and type-specific data, with coordinates rounded to
    /// three decimals in invariant culture, so R(1.23456) gives "1.235" and R(2.0) gives "2". Other
    /// entity types yield only type and layer.
    /// </summary>
    private static string Fingerprint(Entity entity)
    {
        string R(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        var s = new StringBuilder(entity.GetType().Name).Append('|').Append(entity.Layer);
        switch (entity)
        {
            case Curve when TryFiniteBounds(entity, out var b):
                s.Append('|').Append(R(b.MinPoint.X)).Append(',').Append(R(b.MinPoint.Y)).Append(',')
                    .Append(R(b.MaxPoint.X)).Append(',').Append(R(b.MaxPoint.Y));
                break;
            case BlockReference r:
                s.Append('|').Append(r.Name).Append('|').Append(R(r.Position.X)).Append(',').Append(R(r.Position.Y));
                break;
            case DBText t: s.Append('|').Append(t.TextString).Append('|').Append(R(t.Position.X)).Append(',').Append(R(t.Position.Y)); break;
            case MText t: s.Append('|').Append(t.Contents).Append('|').Append(R(t.Location.X)).Append(',').Append(R(t.Location.Y)); break;
            case Dimension d: s.Append('|').Append(d.DimensionText); break;
        }
        return s.ToString();
    }

    private static ToolExecutionResult ExportPdf(Document doc)
    {
        var written = PdfExporter.Export(doc);
        return written.Success ? ToolExecutionResult.Completed(written.Message, null,
            System.Text.Json.JsonSerializer.SerializeToElement(new ViewFollowState(false, true, written.Message, 2, false, true))) : written;
    }

    private static ToolExecutionResult Undo(Document doc, string taskId)
    {
        // Requires the same task and at least one recorded entity, and refuses while the task is
        // still active or undo recording is off.
        if (!States.TryGetValue(doc, out var state) || state.Task != taskId || state.Created.Count == 0)
            return ToolExecutionResult.Failed("nothing_to_undo", "没有可撤销的本次绘图（任务已变化、图纸已切换或本次没有新建图元）。");
        if (state.Active) return ToolExecutionResult.Failed("task_running", "本次任务还在绘制，请结束后再撤销。");
        var database = doc.Database;
        if (!database.UndoRecording) return ToolExecutionResult.Failed("undo_disabled", "图纸未启用撤销记录，未删除任何图元。");
        int erased = 0, preserved = 0, missing = 0;
        try
        {
            using (doc.LockDocument())
            using (var tr = database.TransactionManager.StartTransaction())
            {
                foreach (var (id, fingerprint) in state.Created)
                {
                    if (id.IsNull || !id.IsValid || id.IsErased) { missing++; continue; }
                    try
                    {
                        var entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        // An entity whose fingerprint changed, or which fails to open for write,
                        // is kept and counted as preserved. Missing entities are counted but not
                        // reported.
                        if (Fingerprint(entity) != fingerprint) { preserved++; continue; }
                        entity.Erase();
                        erased++;
                    }
                    catch (AcRx.Exception) { preserved++; }
                }
                tr.Commit();
            }
        }
        catch (Exception) { return ToolExecutionResult.Failed("undo_failed", "撤销未完成，已回滚，图纸保持原样。"); }
        state.Created.Clear();
        // The tracked geometry is cleared so a second Undo reports nothing to undo.
        state.Total = state.Latest = state.Pending = null;
        try { doc.Editor.Regen(); } catch (Exception) { }
        string message = $"已撤销本次绘图：删除{erased}个图元" + (preserved > 0 ? $"；{preserved}个已被改动或锁定，予以保留" : "") + "。";
        return ToolExecutionResult.Completed(message, null,
            System.Text.Json.JsonSerializer.SerializeToElement(new ViewFollowState(false, true, message, 2, false, true)));
    }

    /// <summary>
    /// Carries out one view.task_follow action. begin starts following for the task and every
    /// other task action needs that same task; undo, export_pdf, new_gb, run_command and the frame
    /// actions work without one. Task actions answer with the follow state as data.
    /// </summary>
    internal static ToolExecutionResult Control(Document doc, ViewFollowRequest request)
    {
        switch (request.Action)
        {
            case "capabilities":
                return Reply(new ViewFollowState(false, false, "视窗跟随可用。", 2));
            case "undo": return Undo(doc, request.TaskId);
            case "export_pdf": return ExportPdf(doc);
            case "new_gb": return GbEnvironment.RequestNewDrawing(doc);
            case "run_command":
                // Decode only lets the note commands through; the trailing space submits it.
                doc.SendStringToExecute(request.Value + " ", true, false, false);
                return ToolExecutionResult.Completed($"已在 CAD 中启动 {request.Value}，请按命令行提示操作。");
            case "frame_auto" or "frame_fit" or "frame_scale" or "frame_set" or "frame_info":
                return AutoFrameFollow.Control(doc, request);
            case "begin":
                States.AddOrUpdate(doc, new State { Task = request.TaskId, Enabled = request.Enabled });
                break;
        }
        if (!States.TryGetValue(doc, out var state) || state.Task != request.TaskId)
            return ToolExecutionResult.Failed("view_task_missing", "本图纸没有这个任务的视窗跟随（任务已结束或图纸已切换）。");
        state.Touched = DateTimeOffset.UtcNow;
        try
        {
            switch (request.Action)
            {
                case "pause":
                    state.Paused = true; state.Message = "跟随已暂停；可恢复跟随。";
                    break;
                case "resume" or "show":
                    // The stored signature is dropped, so the view the user chose is not taken as
                    // a new user move; show also works after the task has ended.
                    state.Paused = false; state.Signature = null; state.Message = "跟随绘图";
                    if (request.Action == "show") state.Enabled = true;
                    if (state.Total is { } shown) Fit(doc, state, shown, request.Action == "show", true);
                    break;
                case "stage":
                    if (state.Total is { } staged) Fit(doc, state, staged, false, true);
                    break;
                case "finish":
                    state.Active = false; state.Message = "本次绘图已完成。";
                    if (state.Total is { } total) Fit(doc, state, total, true);
                    break;
                case "stop":
                    state.Active = false; state.Pending = null; state.Message = "视窗跟随已结束。";
                    break;
            }
        }
        catch (Exception) { state.Paused = true; state.Message = "视窗更新暂停；绘图结果已保留。"; }
        return Reply(new ViewFollowState(state.Enabled, state.Paused, state.Message, 2, state.Created.Count > 0, state.RefreshCompleted));
    }

    private static ToolExecutionResult Reply(ViewFollowState state) =>
        ToolExecutionResult.Completed(state.Message, null, System.Text.Json.JsonSerializer.SerializeToElement(state));

    internal static Tracking? Track(Document doc) => States.TryGetValue(doc, out var state) && state.Active ? new(doc) : null;

    internal static void RecordDisplay(Document doc, bool completed)
    {
        if (States.TryGetValue(doc, out var state)) state.RefreshCompleted = completed;
    }

    private static void Fit(Document doc, State state, Extents3d bounds, bool finish, bool force = false)
    {
        // The user's view is checked first, so a manual move pauses following before the view is
        // changed.
        ObserveUserView(doc);
        if (!state.Enabled || state.Paused) return;
        // A non-final fit within 500 ms of the last move only replaces Pending, so bursts of
        // commits collapse into one later move.
        if (!finish && !force && DateTimeOffset.UtcNow - state.LastMove < TimeSpan.FromMilliseconds(500))
        { state.Pending = bounds; return; }
        state.Pending = null;
        using var current = doc.Editor.GetCurrentView();
        if (!Supported(doc, current))
        { state.Paused = true; state.Message = "当前视图无法自动定位，请切换二维模型空间后查看成果。"; return; }
        // These steps build the view's display-to-world transform from direction, target and
        // twist. Its inverse brings the bounds into the same 2D space as CenterPoint, Width and
        // Height.
        var toView = Matrix3d.PlaneToWorld(current.ViewDirection);
        toView = Matrix3d.Displacement(current.Target - Point3d.Origin) * toView;
        toView = Matrix3d.Rotation(-current.ViewTwist, current.ViewDirection, current.Target) * toView;
        bounds.TransformBy(toView.Inverse());
        var result = ViewFollowPolicy.Fit(new ViewRectangle(current.CenterPoint.X - current.Width / 2,
            current.CenterPoint.Y - current.Height / 2, current.CenterPoint.X + current.Width / 2,
            current.CenterPoint.Y + current.Height / 2), new ViewRectangle(bounds.MinPoint.X,
            bounds.MinPoint.Y, bounds.MaxPoint.X, bounds.MaxPoint.Y), finish);
        // A null policy result leaves the view unchanged.
        if (result is not { } next) return;
        current.CenterPoint = new Point2d(next.Left + next.Width / 2, next.Bottom + next.Height / 2);
        current.Width = next.Width;
        current.Height = next.Height;
        doc.Editor.SetCurrentView(current);
        var applied = doc.Editor.GetCurrentView();
        try
        {
            // The signature is taken from the view the editor actually applied, not the requested
            // one, so rounding by the host is not mistaken for a user move.
            state.Signature = Signature(applied);
            state.LastMove = DateTimeOffset.UtcNow;
            doc.Editor.UpdateScreen();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
            DrawingDisplay.RepaintHost();
        }
        finally { applied?.Dispose(); }
    }
}
