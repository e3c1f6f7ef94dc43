/*
 * Keeps one automatic frame block in model space matched to what is drawn there, and stores its
 * choices as JSON in each drawing. Per-document database events mark the drawing dirty and grow a
 * remembered content box. A shared Windows Forms timer checks the active document once edits and
 * tool activity have gone quiet. It plans under a read lock and, if a change is due, queues
 * RENVATRO_AUTOFRAME, which calls Run. Run plans again under a write lock, creates, moves, resizes or
 * erases the frame, rescales annotation and writes the state back. User requests reach Run
 * directly through Control and ApplyFrame, after adjusting the paper, orientation and scale locks.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenvaTro.AutoCAD;

// Automatic drawing frame: when a drawing has no frame, draw one sized to the drawing
// on a paper that holds it; as the drawing grows past the border, step up again.
//
// Nothing is judged touch by touch: the timer only acts once the drawing has been
// quiet for a while and AutoCAD is idle. Changes are carried out by the command
// RENVATRO_AUTOFRAME, so each run is recorded as a command.
public static class AutoFrameFollow
{
    /// <summary>
    /// FollowCommand is registered under this name, and OnTick queues it by this name.
    /// OnCommandEnded matches the same name so the command's own edits do not mark the drawing
    /// dirty again.
    /// </summary>
    private const string CommandName = "RENVATRO_AUTOFRAME";
    /// <summary>
    /// Key in the named objects dictionary under which ReadState and WriteState keep one Xrecord
    /// holding the DrawingState JSON.
    /// </summary>
    private const string StateKey = "RENVATRO_AUTO_FRAME";

    /// <summary>
    /// One timer serves every document. The first Attach creates it, and Detach leaves it running;
    /// each tick looks only at the active document.
    /// </summary>
    private static System.Windows.Forms.Timer? _timer;
    /// <summary>
    /// Run sets this while it edits, so the Watch handlers ignore the events its own changes raise.
    /// Without it, placing a frame would mark the drawing dirty and trigger another run. It is
    /// static, so it mutes the watches of all documents while any Run is active.
    /// </summary>
    private static bool _updating;

    // Last UI tool activity; the timer stays still for a while after it.
    private static long _lastToolTicks;

    /// <summary>
    /// Stored as UTC ticks with Interlocked so OnTick's Interlocked.Read never sees half of a
    /// 64-bit value. OnTick waits 8 seconds after the latest stamp before it acts.
    /// </summary>
    internal static void NoteToolActivity() => Interlocked.Exchange(ref _lastToolTicks, DateTime.UtcNow.Ticks);
    /// <summary>
    /// Block references on any of these layers are scaled as symbols by Rescale, and circles only
    /// on the second one. Matching uses exact string equality on the layer name.
    /// </summary>
    private static readonly string[] AnnotationLayers = { "6文字层", "7标注层", "8符号标注层" };

    /// <summary>
    /// Only a settings file that reads explicitly as disabled turns following off. A missing file,
    /// a file without the field, a literal null (whose ?.Enabled is null, and null != false) or
    /// unreadable JSON all give true.
    /// </summary>
    private static bool LoadEnabled()
    {
        try
        {
            return !File.Exists(SettingsPath)
                || JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath), Json)?.Enabled != false;
        }
        catch (System.Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// The default of true makes a settings file without the field count as enabled.
    /// </summary>
    private sealed record Settings(bool Enabled = true);

    /// <summary>
    /// The in-memory flag is set before the write. If the write fails, the change still holds for
    /// this session, and the next session reads whatever file was there before.
    /// </summary>
    private static void SaveEnabled(bool enabled)
    {
        Enabled = enabled;
        try
        {
            // Creates the RenvaTro folder under local application data on first save. The directory
            // name is never null here, because SettingsPath always has a folder part.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings(enabled), Json));
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Must stay declared before Enabled. Static initializers run in text order, and Enabled's
    /// initializer calls LoadEnabled, which reads this path and the Json options.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenvaTro",
        "auto-frame.json");

    // Web defaults: camelCase names, read case-insensitively.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // One watch per document, so several open drawings each follow their own frame.
    private static readonly ConditionalWeakTable<Document, Watch> Watches = new();

    // Remembered across sessions: whether automatic framing is on.
    internal static bool Enabled { get; private set; } = LoadEnabled();

    /// <summary>
    /// The per-drawing record. Paper, Orientation and Scale are locks: a null value leaves
    /// AutoFrame free to choose it. FrameId names the frame this drawing manages. The Sheet fields
    /// keep a sheet frame's handle, plus the paper, orientation and origin it had when it was first
    /// seen.
    /// </summary>
    internal sealed record DrawingState(
        string? FrameId = null,
        string? Paper = null,
        string? Orientation = null,
        double? Scale = null,
        string? Sheet = null,
        string? SheetPaper = null,
        string? SheetOrientation = null,
        double SheetX = 0,
        double SheetY = 0)
    {
        /// <summary>
        /// Built fresh on each read from the three lock fields. Prepare passes it to
        /// AutoFrame.Decide, and uses Locks.Any to decide whether a frame on an empty drawing may
        /// be erased.
        /// </summary>
        internal FrameLocks Locks => new(Paper, Orientation, Scale);
    }

    // Per document: whether the drawing changed since the last check, and the frame
    // last placed. Object events carry no command name yet fire before the command
    // returns, so changes are recorded and settled once the drawing is quiet.
    private sealed class Watch
    {
        public required Document Document;
        /// <summary>
        /// Model-space block ID. Entities owned by anything else, such as paper space or block
        /// definitions, never mark the drawing dirty.
        /// </summary>
        public required ObjectId Model;
        /// <summary>
        /// Set by any qualifying model-space event. OnTick only inspects documents where it is set,
        /// and clears it before checking.
        /// </summary>
        public bool Dirty;
        /// <summary>
        /// True from the start of an undo-family command to its end, cancel or failure. Object
        /// events in between are dropped.
        /// </summary>
        public bool InUndo;
        /// <summary>
        /// UTC time of the last change, moved forward again when a dirtying command ends. OnTick
        /// waits one second past it.
        /// </summary>
        public DateTime Changed;

        // A delete or move could expose empty space.
        public bool MayShrink;
        /// <summary>
        /// True when the last plan found nothing this code may manage, for example non-millimetre
        /// units, too many entities, several frames or a frame that is not the drawing's own.
        /// Settled then reports quiet until a rescan or shrink is flagged.
        /// </summary>
        public bool Unmanaged;
        public bool Sheet;
        /// <summary>
        /// Frame options, frame entity and content extents as of the last plan. Touch then widens
        /// Content as objects are added or modified.
        /// </summary>
        public FrameOptions? Frame;
        public ObjectId FrameRef;
        public LayoutBox? Content;

        // The remembered content cannot be trusted; the next check reads the whole drawing.
        public bool Rescan = true;

        /// <summary>
        /// IDs appended since the last Remember. If one of them is modified later, it can only be
        /// widening. For example, a line appended and then edited by the same command leaves
        /// MayShrink clear, but editing an older line sets it.
        /// </summary>
        private readonly HashSet<ObjectId> _fresh = new();

        /// <summary>
        /// Called when a check leaves the frame as it is, or after Run applies one. It clears
        /// Rescan because Content now comes from a full scan.
        /// </summary>
        public void Remember(Plan plan, FrameOptions frame, ObjectId frameRef, LayoutBox? content)
        {
            Frame = frame;
            FrameRef = frameRef;
            Content = content;
            Unmanaged = plan.Unmanaged;
            Sheet = plan.SheetMode;
            Rescan = false;
            MayShrink = false;
            // The next event belongs to the next command, which may erase something.
            _fresh.Clear();
        }

        // Nothing needs inspecting: drop stale evidence, never an unread change.
        public void Consumed()
        {
            // Dirty is cleared before the check, so an event that arrives during the check sets it
            // again and gets its own later tick.
            Dirty = false;
            _fresh.Clear();
        }

        /// <summary>
        /// widenOnly is true for appends and false for modifications. Erases are handled by
        /// OnErased instead, because an erased object's extents would wrongly grow Content.
        /// </summary>
        private void Touch(Entity entity, bool widenOnly)
        {
            if (entity.OwnerId != Model)
            {
                return;
            }

            Dirty = true;
            Changed = DateTime.UtcNow;

            // An edit to the frame itself, or a block while no frame is managed,
            // needs the whole drawing read again.
            if (entity.ObjectId == FrameRef || entity is BlockReference && (Frame is null || Unmanaged))
            {
                Rescan = true;
                return;
            }

            // A new object can only add area. A modified object that was not appended since the
            // last Remember may have moved away from an edge, so shrinking has to be checked.
            if (widenOnly)
            {
                _fresh.Add(entity.ObjectId);
            }
            else if (!_fresh.Contains(entity.ObjectId))
            {
                MayShrink = true;
            }

            // For an erased entity, or while a full scan is already pending, folding extents is
            // pointless: the next scan replaces Content anyway.
            if (entity.IsErased || Rescan)
            {
                return;
            }

            // Fold the object's extents into the remembered content right away.
            try
            {
                // An entity with no finite bounds leaves Content unchanged.
                if (!ViewFollowService.TryFiniteBounds(entity, out var bounds))
                {
                    return;
                }

                var box = new LayoutBox(bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MaxPoint.X, bounds.MaxPoint.Y);
                // A union that only grows. For example, Content (0,0,100,50) with a box
                // (90,40,120,60) gives (0,0,120,60). Shrinking is settled by the full scan that
                // MayShrink causes.
                Content = Content is null
                    ? box
                    : new LayoutBox(
                        Math.Min(Content.Left, box.Left),
                        Math.Min(Content.Bottom, box.Bottom),
                        Math.Max(Content.Right, box.Right),
                        Math.Max(Content.Top, box.Top));
            }
            catch (System.Exception)
            {
                // If the extents cannot be read, the remembered box is untrusted and the whole
                // drawing is read again.
                Rescan = true;
            }
        }

        public void OnAppended(object sender, ObjectEventArgs args)
        {
            // Events raised by Run's own edits or by an undo-family command never count as drawing
            // changes.
            if (_updating || InUndo)
            {
                return;
            }

            try
            {
                if (args.DBObject is Entity entity)
                {
                    Touch(entity, true);
                }
            }
            catch (System.Exception)
            {
                Rescan = true;
            }
        }

        public void OnModified(object sender, ObjectEventArgs args)
        {
            if (_updating || InUndo)
            {
                return;
            }

            try
            {
                if (args.DBObject is Entity entity)
                {
                    Touch(entity, false);
                }
            }
            catch (System.Exception)
            {
                Rescan = true;
            }
        }

        public void OnErased(object sender, ObjectErasedEventArgs args)
        {
            if (_updating || InUndo)
            {
                return;
            }

            try
            {
                // Only model-space entities count. Any erase may expose empty space, so MayShrink
                // is always set.
                if (args.DBObject is Entity entity && entity.OwnerId == Model)
                {
                    Dirty = true;
                    Changed = DateTime.UtcNow;
                    MayShrink = true;
                    // The frame itself, or any block reference, forces a full scan, since an
                    // erased block may have been a frame block.
                    if (entity.ObjectId == FrameRef || entity is BlockReference)
                    {
                        Rescan = true;
                    }
                }
            }
            catch (System.Exception)
            {
                Rescan = true;
            }
        }

        // Nothing needs checking: no rescan or shrink is pending and the remembered
        // frame still holds the content; an unmanaged drawing is left alone.
        internal bool Settled => !Rescan && !MayShrink
            && (Unmanaged || Frame is not null && Content is not null
                && (Sheet ? AutoFrame.Region(Frame) : AutoFrame.Inner(Frame)).Contains(Content));
    }

    /// <summary>
    /// Creates a fresh Watch with Rescan set and stores it with AddOrUpdate, replacing any earlier
    /// one for the document. It then subscribes the watch to database events, and the shared
    /// handlers to command events.
    /// </summary>
    internal static void Attach(Document document)
    {
        try
        {
            var watch = new Watch { Document = document, Model = SymbolUtilityServices.GetBlockModelSpaceId(document.Database) };
            Watches.AddOrUpdate(document, watch);
            document.Database.ObjectAppended += watch.OnAppended;
            document.Database.ObjectModified += watch.OnModified;
            document.Database.ObjectErased += watch.OnErased;
            document.CommandWillStart += OnCommandStarting;
            document.CommandEnded += OnCommandEnded;
            // Cancelled and failed commands go to the same handler as ended ones, so InUndo is
            // cleared however an undo finishes.
            document.CommandCancelled += OnCommandEnded;
            document.CommandFailed += OnCommandEnded;

            StartTimer();
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Kept out of Attach and never inlined: where Windows Forms cannot load (no Windows desktop
    /// runtime), the failure surfaces at this call inside Attach's try, so the document's watches
    /// still stand and only the timer-driven following is missing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StartTimer()
    {
        if (_timer is null)
        {
            // The 400 ms interval only sets how often the quiet checks in OnTick run, not how
            // long they wait.
            _timer = new System.Windows.Forms.Timer { Interval = 400 };
            _timer.Tick += OnTick;
            _timer.Start();
        }
    }

    /// <summary>
    /// Unsubscribes the same Watch instance's handlers that Attach added. It does nothing for a
    /// document with no watch.
    /// </summary>
    internal static void Detach(Document document)
    {
        try
        {
            if (!Watches.TryGetValue(document, out var watch))
            {
                return;
            }

            document.Database.ObjectAppended -= watch.OnAppended;
            document.Database.ObjectModified -= watch.OnModified;
            document.Database.ObjectErased -= watch.OnErased;
            document.CommandWillStart -= OnCommandStarting;
            document.CommandEnded -= OnCommandEnded;
            document.CommandCancelled -= OnCommandEnded;
            document.CommandFailed -= OnCommandEnded;
            Watches.Remove(document);
        }
        catch (System.Exception)
        {
        }
    }

    // Changes made by undo and its kin are not drawing edits; detect them from the
    // command's own name.
    private static bool IsUndo(string name) =>
        name.ToUpperInvariant() is "U" or "UNDO" or "REDO" or "MREDO" or "OOPS";

    /// <summary>
    /// GlobalCommandName is checked, so localized names of undo and its kin are recognised too.
    /// </summary>
    private static void OnCommandStarting(object? sender, CommandEventArgs args)
    {
        if (sender is Document document && Watches.TryGetValue(document, out var watch) && IsUndo(args.GlobalCommandName))
        {
            watch.InUndo = true;
        }
    }

    private static void OnCommandEnded(object? sender, CommandEventArgs args)
    {
        if (sender is not Document document || !Watches.TryGetValue(document, out var watch))
        {
            return;
        }

        // An undo or redo may have removed or restored objects on its own — those changes
        // must not drive a frame rebuild, so record the drawing as unknown and rescan once.
        if (watch.InUndo)
        {
            // Clearing Dirty drops whatever the undo changed. Rescan makes the next real edit read
            // the whole drawing instead of trusting Content.
            watch.InUndo = false;
            watch.Dirty = false;
            watch.Rescan = true;
            return;
        }

        // The frame command edits the frame deliberately; never steer it.
        if (string.Equals(args.GlobalCommandName, CommandName, StringComparison.OrdinalIgnoreCase))
        {
            // Run has already remembered the frame it placed. Leaving Dirty set would make the
            // next tick check again for no reason.
            watch.Dirty = false;
            return;
        }

        // Restart the quiet period from the command's end.
        if (watch.Dirty)
        {
            // For a long command such as a drag, the one-second wait then counts from when it
            // finished, not from its first object event.
            watch.Changed = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Gates, in order: following enabled, 8 s since tool activity, an active watched document that
    /// is dirty, 1 s since the change, no command running and an idle editor. For example, with a
    /// tool used at 0 s and an edit at 2 s, every tick returns until 8 s; then the drawing is
    /// checked.
    /// </summary>
    private static void OnTick(object? sender, EventArgs args)
    {
        try
        {
            if (!Enabled
                || unchecked(DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastToolTicks)) < TimeSpan.FromSeconds(8).Ticks)
            {
                return;
            }

            // Only the active document is examined. A dirty background drawing waits until it
            // becomes active.
            var document = AcadApp.DocumentManager.MdiActiveDocument;
            if (document is null || !Watches.TryGetValue(document, out var watch) || !watch.Dirty)
            {
                return;
            }

            // Let the drawing settle before reacting; never steal a working command.
            if (DateTime.UtcNow - watch.Changed < TimeSpan.FromSeconds(1)
                || !string.IsNullOrEmpty(document.CommandInProgress)
                || !document.Editor.IsQuiescent)
            {
                return;
            }

            // Consumed runs before Settled, so a settled drawing stops being checked until a new
            // event arrives.
            watch.Consumed();

            // When the remembered frame still holds the drawing there is nothing to do.
            // Otherwise plan under a read lock and hand any change to the command.
            if (watch.Settled)
            {
                return;
            }

            bool planned;
            // Prepare only reads, so a read lock is enough. Any write happens later in the queued
            // command under Run's own lock.
            using (document.LockDocument(DocumentLockMode.Read, null, null, false))
            using (var tx = document.Database.TransactionManager.StartTransaction())
            {
                var plan = Prepare(document.Database, tx, false, null);
                // A change is due when a new frame is planned or an empty drawing's frame is to be
                // erased.
                planned = plan.Next is not null || plan.Erase;
                if (planned)
                {
                    // Rescan is set in case the queued command changes nothing or never runs.
                    // Run's Remember clears it again after a successful change.
                    watch.Rescan = true;
                }
                else
                {
                    // plan.Current may be null here, for an unmanaged or empty drawing. In that
                    // case Settled depends on the Unmanaged flag, or stays false until the next
                    // change.
                    watch.Remember(plan, plan.Current!, plan.FrameRef, plan.Content);
                }

                tx.Commit();
            }

            if (planned)
            {
                // The trailing space acts as Enter. The command runs after this tick returns, so
                // the frame change is recorded as a command and can be undone as one.
                document.SendStringToExecute(CommandName + " ", false, false, false);
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Runs as a timer-driven request with no lock changes. A message reaches the command line only
    /// when Prepare or Run returns one, which for such runs happens only when the frame changed.
    /// </summary>
    [CommandMethod(CommandName, CommandFlags.NoHistory)]
    public static void FollowCommand()
    {
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        try
        {
            var (changed, message) = Run(document, false, null);
            if (message is not null)
            {
                document.Editor.WriteMessage("\nCAD AI：" + message + "\n");
            }
        }
        catch (System.Exception)
        {
        }
    }

    // Handles the frame actions of a view-follow request: automatic on/off, fit,
    // scale, a frame command, and info.
    internal static ToolExecutionResult Control(Document document, ViewFollowRequest request)
    {
        try
        {
            switch (request.Action)
            {
                case "frame_auto":
                    // Only "on" and "off" persist the setting. Any other value just reports the
                    // current state.
                    if (request.Value is "on" or "off")
                    {
                        SaveEnabled(request.Value == "on");
                    }

                    string? sheetNote = null;
                    if (request.Value == "on")
                    {
                        // Turning following on runs once at once as a timer-style run, so a frame
                        // the drawing does not own is left alone. Its message is appended only if
                        // the drawing actually changed.
                        var (changed, start) = Run(document, false, null);
                        if (changed)
                        {
                            sheetNote = start;
                        }
                    }

                    var message = (Enabled ? "自动图框已打开：画图后自动配图框和比例。" : "自动图框已关闭：图框保持现状，可输入 /图框 自动 手动配一次。") + (sheetNote is null ? "" : " " + sheetNote);
                    return ToolExecutionResult.Completed(message, null, Data(message));
                case "frame_fit":
                    // Clears all three locks and runs as an explicit request, so paper,
                    // orientation and scale are chosen afresh, and a frame found in the drawing
                    // may be adopted.
                    var fit = Run(
                        document,
                        true,
                        state => state with { Paper = null, Orientation = null, Scale = null }).Message;
                    return ToolExecutionResult.Completed(fit ?? "图框已合适。", null, Data(fit));
                case "frame_scale":
                {
                    // A parametric sheet takes the scale itself.
                    double? scale = request.Value is "自动" or "auto"
                        ? null
                        : DrawingScale.TryParse(request.Value, out var number)
                            ? number
                            : throw new CadOperationException("invalid_scale", "比例请写成 1:N 或 2:1、5:1、10:1。");
                    if (ParametricPartExecutor.RescaleSheet(document, new SheetFitPatch(scale, scale is null, null, null)) is { } refused)
                    {
                        return FrameReply(refused);
                    }

                    var set = Run(
                        document,
                        true,
                        state => state with { Scale = scale }).Message;
                    return ToolExecutionResult.Completed(set ?? "比例已设置。", null, Data(set));
                }
                case "frame_set":
                {
                    // A value that cannot be decoded fails with a usage text listing the accepted
                    // forms.
                    var command = FrameCommand.Decode(request.Value)
                        ?? throw new CadOperationException(
                            "invalid_frame_command",
                            "用法：/图框 打开设置窗口；/图框 A3、/图框 1:2、/图框 A2 1:1 横向 直接改；/图框 自动 重新选图幅和比例（/图框 自动 A2 固定图幅选比例，/图框 自动 1:2 固定比例选图幅）；/图框 开|关 自动配图框。");
                    return ApplyFrame(document, command);
                }
                case "frame_info":
                {
                    var info = Info(document);
                    return ToolExecutionResult.Completed(info, null, Data(info));
                }
                default:
                    return ToolExecutionResult.Failed("invalid_view_control", "未知图框动作。");
            }
        }
        catch (CadOperationException exception)
        {
            // Carries the code and message of a known failure; every other failure is reported
            // with one generic code.
            return ToolExecutionResult.Failed(exception.Code, exception.Message);
        }
        catch (System.Exception)
        {
            return ToolExecutionResult.Failed("frame_follow_failed", "自动图框未完成，图纸未改动。");
        }
    }

    private static JsonElement Data(string? message)
    {
        // The payload has camelCase keys from the Web defaults, for example
        // {"enabled":true,"message":null}.
        return JsonSerializer.SerializeToElement(new { enabled = Enabled, message }, Json);
    }

    // Applies a parsed frame command: automatic picks from the drawing under the given
    // locks; otherwise the given fields replace the remembered ones.
    internal static ToolExecutionResult ApplyFrame(Document document, FrameCommand command, ObjectId? frame = null)
    {
        // A parametric sheet takes the command itself.
        if (ParametricPartExecutor.RescaleSheet(document, new SheetFitPatch(command.Scale, command.Auto, command.Paper, command.Orientation), frame) is { } handled)
        {
            // A reply from the parametric sheet handling is used in place of the free frame path,
            // and only a successful one is wrapped with the Data payload.
            return FrameReply(handled);
        }

        // Auto replaces all three locks with the command's values, so a field the command leaves
        // empty becomes free. The other branch overlays only the fields the command gives and
        // keeps the stored ones.
        var message = command.Auto
            ? Run(document, true, state => state with { Paper = command.Paper, Orientation = command.Orientation, Scale = command.Scale }).Message
            : Run(document, true, state => state with
                  {
                      Paper = command.Paper ?? state.Paper,
                      Orientation = command.Orientation ?? state.Orientation,
                      Scale = command.Scale ?? state.Scale,
                  }).Message;
        return ToolExecutionResult.Completed(message ?? "图框已合适。", null, Data(message));
    }

    private static ToolExecutionResult FrameReply(ToolExecutionResult part) =>
        part.Success ? ToolExecutionResult.Completed(part.Message, null, Data(part.Message)) : part;

    // Reports the frame on display: a part sheet, several sheets, a free frame, or none.
    private static string Info(Document document)
    {
        // A single part sheet is described through its frame from the sheet list, or with null if
        // it is not among them. Several part sheets or several frames report "parts".
        var database = document.Database;
        using var documentLock = document.LockDocument();
        using var tx = database.TransactionManager.StartTransaction();
        var parts = ParametricPartExecutor.PartSheetFrames(database, tx);
        var stack = SheetFrames.WithIds(database, tx);
        if (parts.Length == 1)
        {
            var part = stack.Where(s => s.Id == parts[0]).Select(s => s.Frame).FirstOrDefault();
            return FrameCommand.Info("part", part);
        }

        if (parts.Length > 1 || stack.Count > 1)
        {
            return FrameCommand.Info("parts", null);
        }

        return stack.Count == 1 ? FrameCommand.Info("free", stack[0].Frame) : FrameCommand.Info("none", null);
    }

    // Whether the drawing's remembered frame is this one.
    internal static bool Owns(Database db, Transaction tx, string frameId) => ReadState(db, tx).FrameId == frameId;

    // Records the frame on screen as the one this drawing follows.
    internal static void Adopt(Database db, Transaction tx)
    {
        if (FrameExecutor.Current(db, tx) is { } current)
        {
            // The frame's current paper, orientation and scale are written as locks. Any sheet
            // fields and earlier locks are dropped, because a fresh DrawingState replaces them.
            WriteState(db, tx, new DrawingState(current.Item2, current.Item3.Paper, current.Item3.Orientation, current.Item3.Scale));
        }
    }

    // Plans and applies the frame change under the document lock; returns whether the
    // drawing changed and a message for the user.
    internal static (bool Changed, string? Message) Run(Document document, bool explicitRequest, Func<DrawingState, DrawingState>? update)
    {
        var database = document.Database;

        // Set before the lock is taken and cleared in finally, so events from every path,
        // including failures, are ignored.
        _updating = true;
        try
        {
            using var documentLock = document.LockDocument();
            using var guard = new FrameEnvironmentGuard(database);
            using var tx = database.TransactionManager.StartTransaction();
            var plan = Prepare(database, tx, explicitRequest, update);
            // Nothing to create, resize or erase: the transaction is still committed through the
            // guard, so an updated state can be stored.
            if (plan.Next is null && !plan.Erase)
            {
                // No frame change: only record a changed state.
                if (update is not null)
                {
                    // Only a caller that changed the locks writes the state. Timer runs with
                    // nothing to do leave the drawing unmodified.
                    WriteState(database, tx, plan.State);
                }

                guard.Commit(tx);
                return (false, plan.Message);
            }

            if (plan.Erase)
            {
                ((DBObject)tx.GetObject(plan.FrameRef, OpenMode.ForWrite)).Erase();
                WriteState(database, tx, plan.State with { FrameId = null });
                guard.Commit(tx);
                if (Watches.TryGetValue(document, out var erasing))
                {
                    // The watch's Frame and FrameRef now point at the erased frame, so the next
                    // check reads the whole drawing.
                    erasing.Rescan = true;
                }

                return (true, "图中已没有图形，自动图框已移除。");
            }

            var next = plan.Next!;
            if (plan.SheetMode)
            {
                // A drawing sheet: only its paper and orientation follow the drawing;
                // the scale and the parts' text sizes stay. Parts left unmodified keep
                // their fingerprint.
                var pinned = ParametricPartExecutor.Unmodified(database, tx, plan.FrameRef);
                FrameExecutor.ResizeSheet(database, tx, plan.FrameRef, next);
                // The parts' tables follow the new paper.
                BomTableExecutor.FollowFrame(database, tx);
                ParametricPartExecutor.Refingerprint(database, tx, pinned);
                WriteState(database, tx, plan.State);
                guard.Commit(tx);
                if (Watches.TryGetValue(document, out var watchedSheet))
                {
                    watchedSheet.Remember(plan, next, plan.FrameRef, plan.Content);
                }

                // Say the sheet's original paper is restored when the new one matches it
                // in size and place; otherwise name the new paper.
                var original = plan.Original;
                var restored = original is not null
                    && AutoFrame.Same(original, next)
                    && Math.Abs(original.Origin.X - next.Origin.X) < 1e-6
                    && Math.Abs(original.Origin.Y - next.Origin.Y) < 1e-6;
                var placed = restored
                    ? "零件图已恢复原图幅：" + AutoFrame.Describe(next)
                    : "零件图图幅已换为 " + AutoFrame.Describe(next) + "（比例不变）";
                return (true, plan.Note is null ? placed : placed + "。" + plan.Note);
            }

            // The old scale comes from the current frame; without a frame, from the drawing's
            // Dimscale when it is positive and finite; otherwise 1. For example, with no frame and
            // Dimscale 0, the basis is 1.
            var basis = plan.Current?.Scale ?? (database.Dimscale > 0 && double.IsFinite(database.Dimscale) ? database.Dimscale : 1d);
            var ratio = AutoFrame.AnnotationRatio(basis, next.Scale);
            // With an existing frame only the paper, orientation, scale and origin are patched.
            // Without one, a new frame is created from the planned options.
            var result = plan.Current is not null
                ? FrameExecutor.Apply(database, tx, "frame.geometry.modify", null, new FramePatch(next.Paper, next.Orientation, next.Scale, next.Origin), guard)
                : FrameExecutor.Apply(database, tx, "frame.geometry.create", next, null, guard);
            var snapshot = JsonSerializer.Deserialize<FrameSnapshot>(result.Data!.Value)!;

            // Annotation text is sized by the frame's scale, so a new scale scales
            // the dimensions, leader notes, and symbols on the drawing along with it.
            var annotations = Math.Abs(ratio - 1) > 1e-9 ? Rescale(database, tx, ratio, database.GetObjectId(false, new Handle(Convert.ToInt64(snapshot.Handle, 16)), 0)) : 0;

            // Storing the new frame's ID lets the next Prepare recognise the frame as the
            // drawing's own instead of leaving it alone.
            WriteState(database, tx, plan.State with { FrameId = snapshot.FrameId });
            guard.Commit(tx);

            if (Watches.TryGetValue(document, out var watched))
            {
                watched.Remember(plan, next, database.GetObjectId(false, new Handle(Convert.ToInt64(snapshot.Handle, 16)), 0), plan.Content);
            }

            // When AutoFrame.Same finds no difference between the old and new options, the change
            // can only have been a move to where the drawing is.
            var unchanged = plan.Current is not null && AutoFrame.Same(plan.Current, next);
            var message = plan.Current is null
                ? "已自动加图框：" + AutoFrame.Describe(next)
                : unchanged ? "图框已移到图形处：" + AutoFrame.Describe(next) : "图框已调整为 " + AutoFrame.Describe(next);
            if (annotations > 0)
            {
                message += $"；{annotations} 处标注随比例调整";
            }

            return (true, plan.Note is null ? message : message + "。" + plan.Note);
        }
        finally
        {
            _updating = false;
        }
    }

    private sealed record Plan(DrawingState State, FrameOptions? Current, ObjectId FrameRef, FrameOptions? Next, bool Erase, string? Message, string? Note, LayoutBox? Content = null, bool Unmanaged = false, bool SheetMode = false, FrameOptions? Original = null);

    private static Plan Prepare(Database db, Transaction tx, bool explicitRequest, Func<DrawingState, DrawingState>? update)
    {
        // Lock changes are applied before anything is decided, so every rule below sees the
        // caller's paper, orientation and scale.
        var state = ReadState(db, tx);
        if (update is not null)
        {
            state = update(state);
        }

        // Drawings not in millimetres are never framed. Timer runs stay silent; only an explicit
        // request gets the reason.
        if (db.Insunits != UnitsValue.Millimeters)
        {
            return new Plan(state, null, ObjectId.Null, null, false, explicitRequest ? "图纸单位不是毫米，未自动加图框。" : null, null, Unmanaged: true);
        }

        var scan = Scan(db, tx);
        var frames = scan.Frames;
        var content = scan.Content;
        if (scan.TooLarge)
        {
            // A drawing past the measurable cap cannot be followed safely: a box that
            // covered only part of it would leave the rest exposed.
            return new Plan(state, null, ObjectId.Null, null, false, explicitRequest ? "图形超过 5 万个，自动图框不跟随，请用 /图框 手动设置。" : null, null, Unmanaged: true);
        }

        // Several frames mean part sheets, which are left alone.
        if (frames.Count > 1)
        {
            return new Plan(state, null, ObjectId.Null, null, false, explicitRequest ? "图中已有多张图框（零件图），自动图框只管理自由绘制的图，未改动。" : null, null, Unmanaged: true);
        }

        FrameOptions? current = null;
        var frame = ObjectId.Null;
        // With exactly one frame block, the frame tool's own view of the current frame decides
        // whether this is a managed frame or a drawing sheet.
        if (frames.Count == 1)
        {
            (ObjectId, string, FrameOptions)? found;
            try
            {
                // A failure inside the frame tool counts as no frame found, which sends the
                // drawing to the sheet path.
                found = FrameExecutor.Current(db, tx);
            }
            catch (CadOperationException)
            {
                found = null;
            }

            // The frame in the drawing is not the one the frame tool reports:
            // treat it as a drawing sheet.
            if (found is null || found.Value.Item1 != frames[0])
            {
                return Sheet(db, tx, state, frames[0], content, explicitRequest);
            }

            // A frame whose identifier differs from the stored FrameId belongs to something else,
            // for example a frame copied from another drawing.
            if (found.Value.Item2 != state.FrameId)
            {
                if (!explicitRequest)
                {
                    // Not this drawing's frame (another drawing's reference, or
                    // one drawn by hand): stay hands off until asked.
                    return new Plan(state, null, ObjectId.Null, null, false, null, null, Unmanaged: true);
                }

                // Asked explicitly: adopt it as the drawing's frame, unless a part program owns it.
                if (ParametricPartExecutor.Owns(db, tx, found.Value.Item1))
                {
                    return new Plan(state, null, ObjectId.Null, null, false, "零件图带明细表或球标，图框由零件程序管理，未改动。", null, Unmanaged: true);
                }

                // Adopting the frame means storing its identifier. The caller then writes the
                // state when the plan is applied or when locks changed.
                state = state with { FrameId = found.Value.Item2 };
            }

            current = found.Value.Item3;
            frame = found.Value.Item1;
        }

        if (content is null)
        {
            // Nothing drawn: an automatic frame with no locks is removed; otherwise wait for drawing.
            if (current is not null && !explicitRequest && !state.Locks.Any)
            {
                return new Plan(state, current, frame, null, true, null, null);
            }

            return new Plan(state, current, frame, null, false, explicitRequest ? "图中还没有图形；画图后会自动配图框。" : null, null);
        }

        // Decide receives the content box, the current frame and the locks. A null Next means the
        // current frame stays.
        var decision = AutoFrame.Decide(content, current, state.Locks);
        var message = decision.Next is null && explicitRequest && current is not null ? "图框已合适：" + AutoFrame.Describe(current) : null;
        return new Plan(state, current, frame, decision.Next, false, message, decision.Note, content);
    }

    // The drawing's content-sheet frame: the paper tracks the drawing, while the
    // scale and the parts' own text sizes stay untouched.
    private static Plan Sheet(Database db, Transaction tx, DrawingState state, ObjectId sheet, LayoutBox? content, bool explicitRequest)
    {
        // The sheet's options come from the sheet list. A sheet that is missing there, or a
        // drawing with no content, makes the drawing unmanaged.
        var frame = SheetFrames.WithIds(db, tx).Where(item => item.Id == sheet).Select(item => item.Frame).FirstOrDefault();
        if (frame is null || content is null)
        {
            return new Plan(state, null, ObjectId.Null, null, false, explicitRequest ? "图中的图框无法识别，未改动。" : null, null, Unmanaged: true);
        }

        // Adopt the sheet's paper and place when a different sheet is seen.
        var handle = sheet.Handle.ToString();
        // The handle string tells sheets apart. A sheet seen for the first time sets the
        // remembered paper, orientation and origin, and a known sheet keeps them across resizes.
        if (state.Sheet != handle)
        {
            state = state with { Sheet = handle, SheetPaper = frame.Paper, SheetOrientation = frame.Orientation, SheetX = frame.Origin.X, SheetY = frame.Origin.Y };
        }

        // Decide against the remembered paper and place; an invalid one falls back
        // to the sheet as it is.
        var basis = frame with { Paper = state.SheetPaper ?? frame.Paper, Orientation = state.SheetOrientation ?? frame.Orientation, Origin = new CadPoint(state.SheetX, state.SheetY) };
        // Remembered values that fail validation, for example after the sheet changed by hand,
        // fall back to the sheet as it now stands.
        if (!FrameTools.Validate(basis).Valid)
        {
            basis = frame;
        }

        var decision = AutoFrame.DecideSheet(content, frame, basis);
        var message = explicitRequest && decision.Next is null
            ? "零件图图框已合适：" + AutoFrame.Describe(frame) + (state.Scale.HasValue ? "；零件图比例由零件程序决定，未改。" : "")
            : null;
        // Current is the sheet as it is now and Original is the basis. Run compares the new
        // options with Original to tell a restored paper from a new one.
        return new Plan(state, frame, sheet, decision.Next, false, message, decision.Note, content, SheetMode: true, Original: basis);
    }

    // Finds the frame blocks in model space and the extents of everything else.
    private static (List<ObjectId> Frames, LayoutBox? Content, bool TooLarge) Scan(Database db, Transaction tx)
    {
        var space = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var frames = new List<ObjectId>();
        // Caches, per block definition, whether its name marks it as a frame, so each definition
        // is opened only once.
        var frameBlocks = new Dictionary<ObjectId, bool>();
        var left = double.MaxValue;
        var bottom = double.MaxValue;
        var right = double.MinValue;
        var top = double.MinValue;
        var found = false;
        var count = 0;
        foreach (ObjectId id in space)
        {
            if (id.IsErased)
            {
                continue;
            }

            // Counts every non-erased ID, including invisible objects and frames. For example, the
            // 50,001st ID stops the scan and marks the drawing as too large.
            if (++count > 50000)
            {
                return (frames, null, true);
            }

            try
            {
                if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity || !entity.Visible)
                {
                    continue;
                }

                if (entity is BlockReference reference)
                {
                    if (!frameBlocks.TryGetValue(reference.BlockTableRecord, out var isFrame))
                    {
                        // Frame blocks are recognised only by their definition name starting with
                        // this prefix.
                        isFrame = ((BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead)).Name.StartsWith("RENVATRO_GF_FRAME", StringComparison.Ordinal);
                        frameBlocks[reference.BlockTableRecord] = isFrame;
                    }

                    if (isFrame)
                    {
                        // Frames are collected but never widen the content box, so a frame cannot
                        // hold itself in place.
                        frames.Add(id);
                        continue;
                    }
                }

                if (!ViewFollowService.TryFiniteBounds(entity, out var bounds))
                {
                    continue;
                }

                // Bounds beyond 1e8 in these coordinates are skipped, so one stray far-off object
                // does not decide the paper.
                if (!double.IsFinite(bounds.MinPoint.X) || !double.IsFinite(bounds.MaxPoint.Y)
                    || Math.Abs(bounds.MinPoint.X) > 1e8 || Math.Abs(bounds.MaxPoint.Y) > 1e8)
                {
                    continue;
                }

                left = Math.Min(left, bounds.MinPoint.X);
                bottom = Math.Min(bottom, bounds.MinPoint.Y);
                right = Math.Max(right, bounds.MaxPoint.X);
                top = Math.Max(top, bounds.MaxPoint.Y);
                found = true;
            }
            catch (System.Exception)
            {
            }
        }

        // With no entity that has usable bounds, the content is null, which Prepare treats as an
        // empty drawing.
        return (frames, found ? new LayoutBox(left, bottom, right, top) : null, false);
    }

    // Annotation is sized by the frame's scale, so a new scale scales dimensions,
    // leaders, tolerance frames, text, symbol blocks and annotation circles with it.
    // Entities on locked layers are left as they are.
    private static int Rescale(Database db, Transaction tx, double ratio, ObjectId frame)
    {
        // A stored scale that is zero, negative or not finite counts as 1. For example, Dimscale 0
        // with ratio 2 becomes 2.
        static double Old(double width) => width > 0 && double.IsFinite(width) ? width : 1.0;

        var space = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

        // Locked layers are gathered once, so entities on them are skipped without opening their
        // layer each time.
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        var locked = new HashSet<ObjectId>();
        foreach (ObjectId id in layers)
        {
            var layer = (LayerTableRecord)tx.GetObject(id, OpenMode.ForRead);
            if (layer.IsLocked)
            {
                locked.Add(id);
            }
        }

        var tables = BomTableExecutor.TableHandles(db, tx);
        var count = 0;
        foreach (ObjectId id in space)
        {
            // The frame just created or patched is excluded by ID, so its own geometry is not
            // scaled.
            if (id == frame || id.IsErased)
            {
                continue;
            }

            // The BOM table follows the frame on its own; rescaling it here too
            // would compound the two steps.
            if (tables.Contains(id.Handle.ToString()))
            {
                continue;
            }

            try
            {
                if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity || locked.Contains(entity.LayerId))
                {
                    continue;
                }

                switch (entity)
                {
                    case Dimension dimension:
                        dimension.UpgradeOpen();
                        // Dimensions, leaders and tolerance frames scale through their own
                        // Dimscale. For example, 1 with ratio 2 becomes 2.
                        dimension.Dimscale = Old(dimension.Dimscale) * ratio;
                        break;
                    case Leader leader:
                        leader.UpgradeOpen();
                        leader.Dimscale = Old(leader.Dimscale) * ratio;
                        break;
                    case FeatureControlFrame control:
                        control.UpgradeOpen();
                        control.Dimscale = Old(control.Dimscale) * ratio;
                        break;
                    case MLeader mleader:
                        mleader.UpgradeOpen();
                        mleader.Scale = Old(mleader.Scale) * ratio;
                        break;
                    case MText mtext:
                        mtext.UpgradeOpen();
                        // Text height always scales. A width of zero is left at zero and only a
                        // set width grows with it.
                        mtext.TextHeight *= ratio;
                        if (mtext.Width > 0)
                        {
                            mtext.Width *= ratio;
                        }

                        break;
                    case DBText text:
                        text.UpgradeOpen();
                        text.Height *= ratio;

                        // Text anchored anywhere but base-left needs its alignment
                        // re-fitted to the new height.
                        if (text.Justify != AttachmentPoint.BaseLeft)
                        {
                            // AdjustAlignment works against the working database, so it is
                            // switched to this drawing and restored in finally, even if the
                            // adjustment throws.
                            var previous = HostApplicationServices.WorkingDatabase;
                            try
                            {
                                HostApplicationServices.WorkingDatabase = db;
                                text.AdjustAlignment(db);
                            }
                            finally
                            {
                                HostApplicationServices.WorkingDatabase = previous;
                            }
                        }

                        break;
                    case BlockReference symbol when AnnotationLayers.Contains(symbol.Layer):
                        symbol.UpgradeOpen();
                        // Symbols scale about their insertion point, so they stay attached where
                        // they were placed.
                        symbol.TransformBy(Matrix3d.Scaling(ratio, symbol.Position));
                        break;
                    case Circle circle when circle.Layer == "7标注层":
                        circle.UpgradeOpen();
                        circle.Radius *= ratio;
                        break;
                    default:
                        // Unscaled kinds leave the loop body with continue, so they are not
                        // counted.
                        continue;
                }

                // The count feeds the note in Run's message; entities that failed in the catch
                // below are not counted.
                count++;
            }
            catch (System.Exception)
            {
            }
        }

        return count;
    }

    // Persisted on the database so every later edit in the drawing can act on it too.
    private static DrawingState ReadState(Database db, Transaction tx)
    {
        try
        {
            var dictionary = (DBDictionary)tx.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // A missing key, a different object kind or empty data all give a default state with
            // no locks and no frame.
            if (!dictionary.Contains(StateKey) || tx.GetObject(dictionary.GetAt(StateKey), OpenMode.ForRead) is not Xrecord record || record.Data is null)
            {
                return new DrawingState();
            }

            using var buffer = record.Data;
            // The state is the first string value in the record's data.
            var json = buffer.AsArray().Select(v => v.Value as string).FirstOrDefault(v => v is not null);
            var state = json is null ? null : JsonSerializer.Deserialize<DrawingState>(json, Json);

            // Stored values come from the drawing file: keep only known papers,
            // orientations and valid scales.
            if (state is null)
            {
                return new DrawingState();
            }

            // Lock values are filtered; the sheet fields are kept as stored and checked later by
            // Sheet through FrameTools.Validate.
            return state with
            {
                Paper = FrameTools.Papers.Any(p => p.Id == state.Paper) ? state.Paper : null,
                Orientation = state.Orientation is "landscape" or "portrait" ? state.Orientation : null,
                Scale = state.Scale is { } stored && DrawingScale.Valid(stored) ? stored : null,
            };
        }
        catch (System.Exception)
        {
            // Any failure while reading gives a default state, so a damaged record loses its
            // stored choices instead of stopping the caller.
            return new DrawingState();
        }
    }

    private static void WriteState(Database db, Transaction tx, DrawingState state)
    {
        var json = JsonSerializer.Serialize(state, Json);
        // Opened for read first. It is upgraded for write only when a new record has to be added.
        var dictionary = (DBDictionary)tx.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        using var buffer = new ResultBuffer(new TypedValue((int)DxfCode.Text, json));
        if (dictionary.Contains(StateKey) && tx.GetObject(dictionary.GetAt(StateKey), OpenMode.ForWrite) is Xrecord existing)
        {
            // An existing record has its data replaced in place, so the key keeps pointing at the
            // same object.
            existing.Data = buffer;
            return;
        }

        dictionary.UpgradeOpen();
        var record = new Xrecord { Data = buffer };
        dictionary.SetAt(StateKey, record);
        // The new record has to be registered with the transaction so it is saved when Run
        // commits.
        tx.AddNewlyCreatedDBObject(record, true);
    }
}
