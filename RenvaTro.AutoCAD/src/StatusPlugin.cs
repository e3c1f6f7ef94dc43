/*
 * Hosts the add-in inside the CAD process and connects two local pipes to the drawing. A status
 * pipe serves the latest CadStatus snapshot, which Capture rebuilds on document, command and idle
 * events. Tool requests from the other pipe arrive in DispatchTool, where they are authorized,
 * validated, account-checked when they change the drawing, claimed by request id and queued.
 * OnIdle drains that queue on the CAD thread through ExecuteInCadContextAsync. Drawing-changing
 * work runs inside a command context, and its result is parked in _commandReply until a later Idle
 * pass sees the command has finished. ExecuteQueuedToolCore decodes arguments by tool id and runs
 * the matching executor under a document lock and a transaction.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using DocumentLockMode = Autodesk.AutoCAD.ApplicationServices.DocumentLockMode;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using UnitsValue = Autodesk.AutoCAD.DatabaseServices.UnitsValue;
using PromptStatus = Autodesk.AutoCAD.EditorInput.PromptStatus;
using Exception = System.Exception;

namespace RenvaTro.AutoCAD;

/// <summary>
/// The host calls Initialize on load and Terminate on unload. All state is static, so these two,
/// the command methods, the event handlers and the pipe callbacks all share the same fields.
/// </summary>
public sealed class StatusPlugin : IExtensionApplication
{
    /// <summary>
    /// Status pipe server. Being non-null is also what makes a second Initialize call return early.
    /// </summary>
    private static StatusServer? _server;
    /// <summary>
    /// Tool pipe server, whose handler is DispatchTool. Terminate disposes it synchronously and
    /// clears it.
    /// </summary>
    private static ToolServer? _toolServer;
    /// <summary>
    /// Hex SHA-256 of the file this add-in's own assembly was loaded from, computed once when the
    /// type initializes. drawing.sheet.capabilities reports it next to that file's path.
    /// </summary>
    private static readonly string LoadedBinaryHash = ReadLoadedBinaryHash(
        typeof(StatusPlugin));
    /// <summary>
    /// Same hash for the assembly that holds StatusProtocol.
    /// </summary>
    private static readonly string LoadedContractsHash = ReadLoadedBinaryHash(
        typeof(StatusProtocol));
    /// <summary>
    /// Same hash for the assembly that holds RevolveDrawingTools.
    /// </summary>
    private static readonly string LoadedDomainHash = ReadLoadedBinaryHash(
        typeof(RevolveDrawingTools));
    /// <summary>
    /// Same hash for the assembly that holds StatusClient.
    /// </summary>
    private static readonly string LoadedTransportHash = ReadLoadedBinaryHash(
        typeof(StatusClient));

    /// <summary>
    /// Reads the whole assembly file at type.Assembly.Location and hashes it. Only IO and access
    /// errors are turned into an empty string. Any other exception escapes from the static
    /// initializer, and the language then raises TypeInitializationException for the class.
    /// </summary>
    private static string ReadLoadedBinaryHash(Type type)
    {
        try
        {
            // SHA256.HashData gives 32 bytes, which Convert.ToHexString renders as 64 uppercase
            // hex characters.
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(type.Assembly.Location)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An empty result tells the caller that the file could not be read.
            return "";
        }
    }

    /// <summary>
    /// Gives each open drawing a random id without keeping the drawing alive. GetOrCreateValue
    /// returns the same Identity for the same document object for as long as it lives, so the id in
    /// the snapshot stays stable even when two drawings share a name.
    /// </summary>
    private static readonly ConditionalWeakTable<AcadDocument, Identity> DocumentIds = new();
    /// <summary>
    /// A new value each time this type initializes in a process, so it differs between loads of the
    /// add-in.
    /// </summary>
    private static readonly string SessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Immutable record that is always replaced whole and published with Volatile.Write, so pipe
    /// threads reading it through Volatile.Read see one consistent state. It starts as Unknown,
    /// with no document and a MinValue timestamp, until Initialize runs the first Capture.
    /// </summary>
    private static CadStatus _snapshot = new(
        Environment.ProcessId,
        SessionId,
        typeof(AcadDocument).Assembly.GetName().Version?.ToString() ?? "unknown",
        DateTimeOffset.MinValue,
        CadReadiness.Unknown,
        null,
        "等待 CAD 状态。",
        ProductBuild.Version);
    /// <summary>
    /// Registry of every known tool id and whether that tool changes the drawing. The catalog's
    /// definitions come first, then three internal tools that ToolCatalog does not list. Of those
    /// three, only standard.part.insert is marked as changing the drawing.
    /// </summary>
    private static readonly ToolRegistry Tools = new(ToolCatalog.Definitions.Select(
            item => new ToolDescriptor(item.Id, item.MutatesDrawing, item.Name))
        .Append(new ToolDescriptor("standard.template.inspect", false, "内部模板副本探查"))
        .Append(new ToolDescriptor("standard.part.insert", true, "已发布标准件插入"))
        .Append(new ToolDescriptor("view.task_follow", false, "内部任务视窗跟随")));
    /// <summary>
    /// Ledger of claimed request ids, built with 4096 as its argument. A non-null result from Claim
    /// means the id has already been handled or the session limit has been reached.
    /// </summary>
    private static readonly ToolRequestLedger Requests = new(4096);
    /// <summary>
    /// Filled from pipe threads by DispatchTool. It is drained only from OnIdle, on the CAD thread,
    /// and stopped in Terminate.
    /// </summary>
    private static readonly AsyncToolExecutionQueue ExecutionQueue = new();
    /// <summary>
    /// Set of documents whose events are subscribed. It makes Attach and Detach idempotent, so no
    /// handler is ever added twice or removed without having been added.
    /// </summary>
    private static readonly HashSet<AcadDocument> ObservedDocuments = new();
    /// <summary>
    /// Written only by the callback passed to CadCommandContext.RunAsync. While it is non-null,
    /// OnIdle skips its whole pass, and AuthorizeExecution treats this document as Ready when it is
    /// the active one.
    /// </summary>
    private static AcadDocument? _commandDocument;
    /// <summary>
    /// Holds at most one parked result of a drawing-changing tool. ExecuteInCadContextAsync writes
    /// it; OnIdle or Terminate completes and releases it.
    /// </summary>
    private static CommandReply? _commandReply;
    /// <summary>
    /// Time of the last Capture, used by OnIdle to capture at most once every 200 ms.
    /// </summary>
    private static DateTimeOffset _lastCapture;

    /// <summary>
    /// Reference-type wrapper around the id, because ConditionalWeakTable values must be classes.
    /// GetOrCreateValue builds one with a fresh GUID the first time a document is looked up.
    /// </summary>
    private sealed class Identity
    {
        public string Value { get; } = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Sets everything up in order: the account gate first, then every open document is attached,
    /// document events are subscribed, optional features are registered and the first snapshot is
    /// captured. Only after that do the two pipe servers start, so the first status reply already
    /// reflects real CAD state.
    /// </summary>
    public void Initialize()
    {
        // A repeated Initialize call changes nothing.
        if (_server is not null)
            return;

        NativeAccountGate.Start();
        // Covers drawings already open at load time. Drawings opened later arrive through
        // DocumentCreated.
        foreach (var item in Application.DocumentManager)
            Attach((AcadDocument)item);
        Application.DocumentManager.DocumentCreated += OnDocumentCreated;
        // Each registration is wrapped on its own, so an exception from one still lets the others
        // run and the pipes start.
        try { BomDoubleClick.Register(); } catch (Exception) { }
        try { GbEnvironment.Register(); } catch (Exception) { }
        try { StartupDrawing.Register(); } catch (Exception) { }
        Application.DocumentManager.DocumentToBeDestroyed += OnDocumentClosing;
        Application.DocumentManager.DocumentActivated += OnDocumentActivated;
        Application.Idle += OnIdle;
        // Replaces the initial Unknown snapshot before any client can connect.
        Capture();
        // Made on the CAD thread, so DrawingDisplay knows where later wake-ups from the pipe
        // threads go.
        DrawingDisplay.WakeHost();
        // The pipe name is derived from the process id, so each CAD instance has its own pipe. The
        // delegate reads the newest snapshot on every request instead of capturing a copy.
        _server = new StatusServer(StatusProtocol.PipeName(Environment.ProcessId), () => Volatile.Read(ref _snapshot));
        _server.Start();
        // DispatchTool runs on the tool server's threads, not the CAD thread. It only reaches the
        // drawing by enqueueing work that OnIdle drains.
        _toolServer = new ToolServer(ToolProtocol.PipeName(Environment.ProcessId), DispatchTool);
        _toolServer.Start();
        // The load message is written only when a drawing is active.
        Application.DocumentManager.MdiActiveDocument?.Editor
            .WriteMessage($"\nCAD AI 插件已加载（状态、受控绘图与编辑）。实例 {Environment.ProcessId}；命令 RENVATRO_STATUS 查看状态。\n");
    }

    /// <summary>
    /// Subscribes one document once. Add returns false for a document that is already observed, and
    /// null is ignored. The end, cancel and fail events all go to OnCommandFinished, so every way a
    /// command can stop refreshes the snapshot.
    /// </summary>
    private static void Attach(AcadDocument? document)
    {
        if (document is null || !ObservedDocuments.Add(document))
            return;
        document.CommandWillStart += OnCommandStarting;
        DraftTitleSynchronization.Attach(document);
        BalloonFollow.Attach(document);
        FrameFollow.Attach(document);
        AutoFrameFollow.Attach(document);
        document.CommandEnded += OnCommandFinished;
        document.CommandCancelled += OnCommandFinished;
        document.CommandFailed += OnCommandFinished;
    }

    /// <summary>
    /// Mirrors Attach exactly. Remove returning false means nothing was subscribed, so nothing is
    /// unsubscribed.
    /// </summary>
    private static void Detach(AcadDocument? document)
    {
        if (document is null || !ObservedDocuments.Remove(document))
            return;
        document.CommandWillStart -= OnCommandStarting;
        DraftTitleSynchronization.Detach(document);
        BalloonFollow.Detach(document);
        FrameFollow.Detach(document);
        AutoFrameFollow.Detach(document);
        document.CommandEnded -= OnCommandFinished;
        document.CommandCancelled -= OnCommandFinished;
        document.CommandFailed -= OnCommandFinished;
    }

    /// <summary>
    /// A new drawing is attached first and then captured, so the snapshot can carry its identity if
    /// it became the active one.
    /// </summary>
    private static void OnDocumentCreated(object? sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs args)
    {
        Attach(args.Document);
        Capture();
    }

    private static void OnDocumentActivated(object? sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs args)
    {
        // Another open drawing may hold the original drawing selection. Drop this
        // drawing's held preflight immediately instead of waiting for Editor.Idle.
        EditingExecutor.Invalidate(args.Document);
        // Capture records the newly active drawing's id and name in the snapshot.
        Capture();
    }

    /// <summary>
    /// Sets the snapshot straight to Unknown with no document instead of calling Capture, so
    /// requests authorized during the close see no drawing. The document is detached and its held
    /// preflight is dropped first.
    /// </summary>
    private static void OnDocumentClosing(object? sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs args)
    {
        Detach(args.Document);
        EditingExecutor.Invalidate(args.Document);
        Volatile.Write(ref _snapshot, _snapshot with
        {
            ObservedAtUtc = DateTimeOffset.UtcNow,
            Readiness = CadReadiness.Unknown,
            Document = null,
            Message = "图纸正在关闭。"
        });
    }

    /// <summary>
    /// forceBusy makes the snapshot read Busy from the moment a command is announced, whatever the
    /// editor reports.
    /// </summary>
    private static void OnCommandStarting(object? sender, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs args)
    {
        Capture(forceBusy: true);
    }

    /// <summary>
    /// Also forced Busy. The snapshot stays Busy until the next plain Capture, which OnIdle makes
    /// at most 200 ms later, or at once when a reply is parked.
    /// </summary>
    private static void OnCommandFinished(object? sender, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs args)
    {
        Capture(forceBusy: true);
    }

    /// <summary>
    /// Runs on the CAD thread for each Idle event. It releases a parked reply once the command that
    /// produced it is over, lets the view follow the user, refreshes the snapshot when it is 200 ms
    /// old, and drains queued tools. Being async void, it must not let exceptions escape, so the
    /// catch below turns any failure into a Busy snapshot.
    /// </summary>
    private static async void OnIdle(object? sender, EventArgs args)
    {
        try
        {
            // While a tool is running inside a command context, the whole pass is skipped, so no
            // queued work and no reply release can interleave with it.
            if (_commandDocument is not null)
                return;
            // Read with Volatile.Read because Terminate may also read and complete the same reply.
            var reply = Volatile.Read(ref _commandReply);
            if (reply is not null)
            {
                // Captures before deciding, so the snapshot already reflects the state after the
                // command when the reply is released.
                Capture();
                var activeDocument = Application.DocumentManager.MdiActiveDocument;
                // While the active command name still contains EXECUTEFUNCTION, the reply stays
                // parked for a later Idle pass.
                if (activeDocument?.CommandInProgress?.Contains(
                        "EXECUTEFUNCTION", StringComparison.OrdinalIgnoreCase) == true)
                    return;
                // Editor.Idle can precede the completed-command notification. Do not
                // consume a valid new command reply just because CAD has not announced
                // CommandEnded yet. A genuinely stale document is allowed out after 500 ms.
                if (activeDocument is not null &&
                    string.IsNullOrEmpty(activeDocument.CommandInProgress) &&
                    !activeDocument.Editor.IsQuiescent &&
                    DateTimeOffset.UtcNow - reply.Created <
                        TimeSpan.FromMilliseconds(500d))
                {
                    // Asks the host for another pass so that the parked reply is looked at again.
                    DrawingDisplay.WakeHost();
                    return;
                }
                // The field is cleared before completion, so a later Idle cannot hand out the same
                // reply twice. TrySetResult also ignores a second completion.
                Volatile.Write(ref _commandReply, null);
                // Because the completion source was created with RunContinuationsAsynchronously,
                // the awaiting ExecuteInCadContextAsync resumes later, not inline inside this
                // handler.
                reply.Completion.TrySetResult(reply.Result);
            }
            ViewFollowService.ObserveUserView(
                Application.DocumentManager.MdiActiveDocument);
            ViewFollowService.FlushPending(Application.DocumentManager.MdiActiveDocument);
            // Example: a capture at t=0 is skipped on an Idle at t=150 ms and repeated on an Idle
            // at t=210 ms.
            if (DateTimeOffset.UtcNow - _lastCapture >= TimeSpan.FromMilliseconds(200)) Capture();
            // Each queued invocation goes through ExecuteInCadContextAsync. Awaiting lets this
            // handler return to the host while a drawing-changing tool waits for its parked reply.
            await ExecutionQueue.DrainAsync(ExecuteInCadContextAsync);
        }
        catch (Exception)
        {
            // Any failure in the pass marks the snapshot Busy, so work waits until a later clean
            // capture.
            Capture(forceBusy: true);
        }
    }

    /// <summary>
    /// Runs one queued invocation on the CAD thread. It authorizes again against a fresh capture,
    /// runs read-only work directly, and runs drawing-changing work, plus every view.task_follow
    /// action except capabilities, inside a command context. The result of that work is parked in
    /// _commandReply and returned only after OnIdle, or Terminate, completes it.
    /// </summary>
    private static async Task<ToolExecutionResult> ExecuteInCadContextAsync(
        AuthorizedToolInvocation invocation)
    {
        Capture();
        // Time has passed since DispatchTool checked, so the check is repeated against a snapshot
        // captured just now.
        var authorization = ToolExecutionPolicy.Authorize(
            invocation.Invocation, Tools, Volatile.Read(ref _snapshot), DateTimeOffset.UtcNow);
        if (!authorization.Allowed)
            return ToolExecutionResult.Failed(authorization.ErrorCode, authorization.Message);
        // Read-only tools other than view.task_follow return straight away, with no command
        // context and no parked reply.
        if (!invocation.Tool.MutatesDrawing &&
            invocation.Invocation.ToolId != "view.task_follow")
            return ExecuteQueuedTool(invocation);

        // The capabilities action of view.task_follow changes nothing, so it takes the direct
        // path. Other actions, and arguments that do not decode, fall through to the command path.
        if (invocation.Invocation.ToolId == "view.task_follow" &&
            ViewFollowControl.Decode(
                invocation.Invocation.Arguments, out var follow).Valid &&
            follow.Action == "capabilities")
            return ExecuteQueuedTool(invocation);

        // The pickfirst set is captured before the command context starts, and the finally block
        // forgets it, so it never outlives this one invocation, even when execution throws.
        EditingExecutor.CapturePickfirst(Application.DocumentManager.MdiActiveDocument);
        ToolExecutionResult result;
        try
        {
            result = await RunInCommandContextAsync(() => ExecuteQueuedTool(invocation));
        }
        finally
        {
            EditingExecutor.ForgetPickfirst();
        }

        // The TaskCompletionSource lets this method wait for OnIdle without blocking the CAD
        // thread.
        var completion = new TaskCompletionSource<ToolExecutionResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The Created stamp starts the 500 ms window that OnIdle checks before releasing the
        // reply.
        Volatile.Write(ref _commandReply, new CommandReply(result, completion, DateTimeOffset.UtcNow));
        // The background host also repaints while the recorded command is in
        // progress. This covers the gap if CAD drops the foreground-thread Idle
        // notification.
        DrawingDisplay.WakeHost();
        // Returns the same result that was parked, once OnIdle or Terminate completes the source.
        return await completion.Task;
    }

    /// <summary>
    /// Wraps CadCommandContext.RunAsync with a callback that is the only writer of _commandDocument
    /// in this class.
    /// </summary>
    internal static Task<ToolExecutionResult> RunInCommandContextAsync(
        Func<ToolExecutionResult> execute) =>
        CadCommandContext.RunAsync(execute, document => _commandDocument = document);

    /// <summary>
    /// Used once a tool is already on the CAD thread. While this tool's own command is running,
    /// Capture sees a command in progress and reports Busy. The override turns that back into
    /// Ready, but only when the command's document is still the active one. For any other active
    /// document, the fresh capture stands.
    /// </summary>
    private static ToolAuthorization AuthorizeExecution(ToolInvocation request)
    {
        Capture();
        var snapshot = Volatile.Read(ref _snapshot);
        if (_commandDocument is not null &&
            Application.DocumentManager.MdiActiveDocument == _commandDocument)
            snapshot = snapshot with { Readiness = CadReadiness.Ready };
        return ToolExecutionPolicy.Authorize(request, Tools, snapshot, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Pipe-thread entry for every tool request. The checks run in order: authorization against the
    /// last snapshot, argument validation, an account check for drawing-changing tools only, then
    /// the request-id claim, and finally queueing. Because the claim comes last, a request rejected
    /// earlier does not use up its id. It can be sent again with the same id, while a request that
    /// reached Claim cannot.
    /// </summary>
    private static async Task<ToolExecutionResult> DispatchTool(
        ToolInvocation request, CancellationToken token)
    {
        // Noted before any check, so rejected requests are recorded as well.
        AutoFrameFollow.NoteToolActivity();
        // Uses the snapshot last published by the CAD thread. There is no Capture on this pipe
        // thread.
        var authorization = ToolExecutionPolicy.Authorize(
            request, Tools, Volatile.Read(ref _snapshot), DateTimeOffset.UtcNow);
        if (!authorization.Allowed)
            return ToolExecutionResult.Failed(authorization.ErrorCode, authorization.Message);
        var incomingValidation = ValidateIncomingTool(request.ToolId, request.Arguments);
        if (!incomingValidation.Valid)
            return ToolExecutionResult.Failed(
                incomingValidation.ErrorCode, incomingValidation.Message);
        // The result of TryGet is ignored. An unknown descriptor is null here and is treated as
        // not changing the drawing, so no account check is made.
        Tools.TryGet(request.ToolId, out var descriptor);
        if (descriptor?.MutatesDrawing == true)
        {
            // The caller's cancellation token is passed to the account check.
            var account = await NativeAccountGate.VerifyAsync(token);
            if (!account.Allowed)
                return ToolExecutionResult.Failed(account.Code, account.Message);
        }
        // The id is claimed only after every earlier rejection, so a claim always stands for a
        // request that was queued.
        var claim = Requests.Claim(request.RequestId);
        if (claim is not null)
            return ToolExecutionResult.Failed(claim,
                "请求已处理或会话请求上限已到，请检查图纸；不要自动重试。");
        // The returned task finishes when OnIdle drains this invocation. WakeHost prompts that
        // Idle pass.
        var work = ExecutionQueue.Enqueue(authorization.AuthorizedInvocation, token);
        DrawingDisplay.WakeHost();
        return await work;
    }

    /// <summary>
    /// Validates the arguments of every incoming tool request. A failed validation
    /// occurs before account preflight and before the request can execute.
    /// </summary>
    internal static ToolArgumentValidation ValidateIncomingTool(
        string toolId, JsonElement? arguments) =>
        toolId switch
        {
            "view.task_follow" =>
                ViewFollowControl.Decode(arguments, out _),
            "standard.template.inspect" =>
                StandardPartTemplateTools.Decode(arguments, out _),
            "standard.part.insert" =>
                StandardPartInsertTools.Decode(arguments, out _),
            "standard.builtin.insert" =>
                BuiltInStandardParts.Decode(arguments, out _),
            _ => ToolCatalog.Validate(toolId, arguments)
        };

    /// <summary>
    /// Wraps the core execution for one queued tool. view.task_follow is authorized, decoded and
    /// handed to ViewFollowService on its own. Every other tool runs with a view-follow trace and a
    /// unit guard. On success, the guard is committed and unit and font notes are appended to the
    /// message. Successful drawing-changing tools then get a display refresh.
    /// </summary>
    private static ToolExecutionResult ExecuteQueuedTool(AuthorizedToolInvocation invocation)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (invocation.Invocation.ToolId == "view.task_follow")
        {
            // view.task_follow skips ExecuteQueuedToolCore, so it gets its own authorization here.
            var authorization = AuthorizeExecution(invocation.Invocation);
            if (!authorization.Allowed)
                return ToolExecutionResult.Failed(authorization.ErrorCode, authorization.Message);
            // Arguments that do not decode, or the lack of an active drawing, give
            // invalid_view_control.
            if (!ViewFollowControl.Decode(
                    invocation.Invocation.Arguments, out var request).Valid ||
                document is null)
                return ToolExecutionResult.Failed(
                    "invalid_view_control",
                    "视窗控制无效。");
            return ViewFollowService.Control(document, request);
        }
        // Both using declarations accept null when no drawing is active. They are disposed when
        // the method returns, after the display refresh below.
        using var followTrace = document is null
            ? null : ViewFollowService.Track(document);
        // One guard is made for every tool when a drawing is active. Prepare is called only for
        // drawing-changing tools in drawings not set to millimetres, and Commit only after a
        // successful result.
        using var unitGuard = document is null ? null : new DrawingUnitGuard(document.Database);
        // Discards any font note left by an earlier run, so a note taken after success belongs to
        // this run.
        ExtendedDrawingExecutor.TakeFontNote();
        var result = ExecuteQueuedToolCore(invocation, unitGuard);
        if (result.Success)
        {
            unitGuard?.Commit();
            // Changed is read only after Commit. When it is true, the unit note is put in front of
            // the tool's own message.
            if (unitGuard?.Changed == true)
                result = result with { Message = $"新空图纸已自动设为毫米。{result.Message}" };
            if (ExtendedDrawingExecutor.TakeFontNote() is { } fontNote)
                result = result with { Message = result.Message + "\n" + fontNote };
        }
        // The trace completion and the display refresh happen only for a successful
        // drawing-changing tool with a drawing. Every other result is returned as it is.
        if (result.Success && document is not null &&
            Tools.TryGet(invocation.Invocation.ToolId, out var descriptor) &&
            descriptor?.MutatesDrawing == true)
        {
            followTrace?.Complete(result.Success);
            // Refresh returns the result to send back, and the callback records the refreshed
            // display for view following.
            return DrawingDisplay.Refresh(
                document, result, refreshed =>
                    ViewFollowService.RecordDisplay(document, refreshed));
        }
        return result;
    }

    /// <summary>
    /// Re-checks the account, decodes the arguments into the one holder that matches the tool id,
    /// and then runs the first branch whose holder is set or whose tool id matches. Every branch
    /// takes the document lock and a transaction itself. Failures inside the try are returned as
    /// failed results rather than thrown.
    /// </summary>
    private static ToolExecutionResult ExecuteQueuedToolCore(
        AuthorizedToolInvocation invocation, DrawingUnitGuard? unitGuard)
    {
        // Authorization normally happened before this background worker. Authorize
        // once more before touching the drawing.
        var authorization = AuthorizeExecution(invocation.Invocation);
        if (!authorization.Allowed)
            return ToolExecutionResult.Failed(authorization.ErrorCode, authorization.Message);

        Tools.TryGet(invocation.Invocation.ToolId, out var descriptor);
        if (descriptor?.MutatesDrawing == true)
        {
            // Task.Run moves the async check off this thread before blocking on it, so its
            // continuations never need the thread that is blocked waiting.
            var account = Task.Run(() => NativeAccountGate.VerifyAsync()).GetAwaiter().GetResult();
            if (!account.Allowed)
                return ToolExecutionResult.Failed(account.Code, account.Message);
        }

        // At most one of these holders is filled by the switch below. The branches after it test
        // them in a fixed order, so the first holder that is set chooses the executor. Some tools
        // fill no holder and are chosen by tool id instead.
        DrawLineArguments? draw = null;
        DrawCircleArguments? circle = null;
        DrawRectangleArguments? rectangle = null;
        DrawPolylineArguments? polyline = null;
        DrawArcArguments? arc = null;
        DrawPathArguments? path = null;
        DrawingArguments? extended = null;
        EditingArguments? editing = null;
        LinearDimensionArguments? linearDimension = null;
        SelectedDimensionArguments? selectedDimension = null;
        DimensionToleranceArguments? dimensionTolerance = null;
        SelectedRoughnessArguments? selectedRoughness = null;
        SelectedDatumArguments? selectedDatum = null;
        SelectedGeometricArguments? selectedGeometric = null;
        JsonElement? titleArguments = null;
        FrameOptions? frame = null;
        FramePatch? framePatch = null;
        BomToolArguments? bomArguments = null;
        TemplateInspectArguments? templateInspectArguments = null;
        StandardPartInsertArguments? standardPartInsertArguments = null;
        BuiltInPartInsertArguments? builtInPartInsertArguments = null;
        PartRowArguments? partRowArguments = null;
        SheetDrawingArguments? sheetArguments = null;
        SheetProbeArguments? sheetProbeArguments = null;
        SheetDetailArguments? sheetDetailArguments = null;
        SheetInformationArguments? sheetInformationArguments = null;
        SheetViewsArguments? sheetViewsArguments = null;
        PlateDrawingArguments? plateArguments = null;
        RevolveDrawingArguments? revolveArguments = null;
        ProfileDrawingArguments? profileArguments = null;
        BendDrawingArguments? bendArguments = null;
        BoltedJointArguments? assemblyArguments = null;
        ParametricPartUpdate? partArguments = null;
        // drawing.part.read, drawing.sheet.capabilities and gb.layers.setup only have their
        // arguments checked by GbLayerSetupTool.Validate. Ids that no arm names fall through to
        // ExtendedDrawingTools, which fills extended.
        var validation = invocation.Invocation.ToolId switch
        {
            "drawing.plate.create" => PlateDrawingTools.Decode(
                invocation.Invocation.Arguments, out plateArguments),
            "drawing.profile.create" => ProfileDrawingTools.Decode(
                invocation.Invocation.Arguments, out profileArguments),
            "drawing.bend.create" => BendDrawingTools.Decode(
                invocation.Invocation.Arguments, out bendArguments),
            "drawing.assembly.bolted" => BoltedJoint.Decode(
                invocation.Invocation.Arguments, out assemblyArguments),
            "drawing.revolve.create" => RevolveDrawingTools.Decode(
                invocation.Invocation.Arguments, out revolveArguments),
            "drawing.part.update" => ParametricPartTools.Decode(
                invocation.Invocation.Arguments, out partArguments),
            "drawing.part.read" => GbLayerSetupTool.Validate(
                invocation.Invocation.Arguments),
            "drawing.sheet.create" or "drawing.sheet.inspect" =>
                SheetDrawingTools.Decode(
                    invocation.Invocation.ToolId, invocation.Invocation.Arguments,
                    out sheetArguments, out sheetProbeArguments),
            "drawing.sheet.detail" => SheetDetails.Decode(
                invocation.Invocation.Arguments, out sheetDetailArguments),
            "drawing.sheet.information" => SheetInformation.Decode(
                invocation.Invocation.Arguments, out sheetInformationArguments),
            "drawing.sheet.views" => SheetViews.Decode(
                invocation.Invocation.Arguments, out sheetViewsArguments),
            "drawing.sheet.capabilities" => GbLayerSetupTool.Validate(
                invocation.Invocation.Arguments),
            "example.flange.create" => WelcomeExamples.DecodeFlange(
                invocation.Invocation.Arguments),
            "standard.template.inspect" => StandardPartTemplateTools.Decode(
                invocation.Invocation.Arguments, out templateInspectArguments),
            "standard.part.insert" => StandardPartInsertTools.Decode(
                invocation.Invocation.Arguments, out standardPartInsertArguments),
            "standard.builtin.insert" => BuiltInStandardParts.Decode(
                invocation.Invocation.Arguments, out builtInPartInsertArguments),
            "standard.builtin.row" => StandardPartRowTool.Decode(
                invocation.Invocation.Arguments, out partRowArguments),
            "title.draft.write" or "title.draft.read" =>
                DraftTitleTools.Decode(
                    invocation.Invocation.ToolId, invocation.Invocation.Arguments,
                    out titleArguments),
            "bom.consistency.repair" or "bom.consistency.check" or
            "bom.read" or "bom.add" or "bom.update" or
            "bom.delete" or "bom.table.draw" or "bom.table.save" or
            "bom.balloons.order" =>
                BomTools.Decode(invocation.Invocation.ToolId, invocation.Invocation.Arguments,
                    out bomArguments),
            "draw.line" => DrawLineTool.Decode(
                invocation.Invocation.Arguments, out draw),
            "draw.circle" => DrawCircleTool.Decode(
                invocation.Invocation.Arguments, out circle),
            "draw.rectangle" => DrawRectangleTool.Decode(
                invocation.Invocation.Arguments, out rectangle),
            "draw.polyline" => DrawPolylineTool.Decode(
                invocation.Invocation.Arguments, out polyline),
            "draw.path" => DrawPathTool.Decode(
                invocation.Invocation.Arguments, out path),
            "draw.arc" => DrawArcTool.Decode(
                invocation.Invocation.Arguments, out arc),
            "gb.layers.setup" => GbLayerSetupTool.Validate(
                invocation.Invocation.Arguments),
            "gb.dimensions.setup" or "dim.linear" =>
                DimensionTools.Decode(
                    invocation.Invocation.ToolId, invocation.Invocation.Arguments,
                    out linearDimension),
            "dim.selected" => SelectedDimensionTool.Decode(
                invocation.Invocation.Arguments, out selectedDimension),
            "dim.tolerance" => AnnotationTools.Decode(
                invocation.Invocation.Arguments, out dimensionTolerance),
            "annot.roughness" => AnnotationTools.Decode(
                invocation.Invocation.Arguments, out selectedRoughness),
            "annot.datum" => AnnotationTools.Decode(
                invocation.Invocation.Arguments, out selectedDatum),
            "annot.gtol" => AnnotationTools.Decode(
                invocation.Invocation.Arguments, out selectedGeometric),
            "frame.geometry.read" or "frame.geometry.create" or "frame.geometry.modify" =>
                FrameTools.Decode(invocation.Invocation.ToolId,
                    invocation.Invocation.Arguments, out frame, out framePatch),
            _ when invocation.Invocation.ToolId == "cad.selection.read" ||
                   EditingTools.Contains(invocation.Invocation.ToolId) =>
                EditingTools.Decode(
                    invocation.Invocation.ToolId, invocation.Invocation.Arguments,
                    out editing),
            _ => ExtendedDrawingTools.Decode(
                invocation.Invocation.ToolId, invocation.Invocation.Arguments,
                out extended)
        };
        // Invalid arguments fail before any lock or transaction is taken.
        if (!validation.Valid)
            return ToolExecutionResult.Failed(validation.ErrorCode, validation.Message);

        var document = Application.DocumentManager.MdiActiveDocument;
        // When no drawing is active, the request fails with document_changed.
        if (document is null)
            return ToolExecutionResult.Failed("document_changed", "没有活动图纸。");
        // A CadOperationException keeps its own code and message. Any other exception becomes
        // drawing_failed, so the caller always gets a result.
        try
        {
            // For a drawing-changing tool in a drawing that is not set to millimetres, the unit
            // guard prepares its change in a separate committed transaction before the drawing
            // work starts. unitGuard is non-null because ExecuteQueuedTool creates it whenever a
            // drawing is active.
            if (descriptor?.MutatesDrawing == true &&
                document.Database.Insunits != UnitsValue.Millimeters)
            {
                using var lockAndTransaction = document.LockDocument();
                using var transaction = document.Database.TransactionManager.StartTransaction();
                unitGuard!.Prepare(transaction);
                transaction.Commit();
            }
            // A read-only report, version 9, with the four assembly hashes, the file paths they
            // came from, and the content extents of the drawing.
            if (invocation.Invocation.ToolId == "drawing.sheet.capabilities")
            {
                double[] extents;
                using (document.LockDocument())
                {
                    using var transaction = document.Database.TransactionManager
                        .StartOpenCloseTransaction();
                    extents = PlateDrawingExecutor.ContentExtents(
                        document.Database, transaction);
                    transaction.Commit();
                }
                return ToolExecutionResult.Completed(
                    "支持参数化板件、回转体双视图、关联法兰视图及图纸信息。", null,
                    SheetDrawingTools.Encode(new
                    {
                        version = 9,
                        binaryHash = LoadedBinaryHash,
                        contractsHash = LoadedContractsHash,
                        domainHash = LoadedDomainHash,
                        transportHash = LoadedTransportHash,
                        loadedPaths = new
                        {
                            binaryHash = typeof(StatusPlugin).Assembly.Location,
                            contractsHash = typeof(StatusProtocol).Assembly.Location,
                            domainHash = typeof(RevolveDrawingTools).Assembly.Location,
                            transportHash = typeof(StatusServer).Assembly.Location
                        },
                        extents
                    }));
            }
            if (invocation.Invocation.ToolId == "drawing.part.read")
            {
                using var _ = document.LockDocument();
                using var transaction = document.Database.TransactionManager.StartTransaction();
                // SelectImplied reads the current pickfirst set. When its status is not OK, an
                // empty list of handles is passed instead.
                var selection = document.Editor.SelectImplied();
                return ParametricPartExecutor.Read(
                    document.Database, transaction, selection.Status == PromptStatus.OK
                        ? selection.Value.GetObjectIds().Select(id => id.Handle.ToString())
                        : Array.Empty<string>());
            }
            // Each generator branch from here on follows the same order: lock the document, create
            // a FrameEnvironmentGuard, start a transaction, draw, then let edit.Commit finish the
            // transaction. If the executor throws, the transaction is disposed without a commit,
            // and the catch below reports the failure.
            if (partArguments is not null)
            {
                using var _ = document.LockDocument();
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var result = ParametricPartExecutor.Update(
                    document.Database, transaction, partArguments, edit);
                edit.Commit(transaction);
                return result;
            }
            if (plateArguments is not null)
            {
                using var _ = document.LockDocument();
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var result = PlateDrawingExecutor.Draw(
                    document.Database, transaction, plateArguments, edit);
                edit.Commit(transaction);
                return result;
            }
            if (profileArguments is not null)
            {
                using var _ = document.LockDocument();
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var result = ProfileDrawingExecutor.Draw(
                    document.Database, transaction, profileArguments, edit);
                edit.Commit(transaction);
                return result;
            }
            if (bendArguments is not null)
            {
                using var _ = document.LockDocument();
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var result = BendDrawingExecutor.Draw(
                    document.Database, transaction, bendArguments, edit);
                edit.Commit(transaction);
                return result;
            }
            if (assemblyArguments is not null)
            {
                using var _ = document.LockDocument();
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var result = AssemblyDrawingExecutor.Draw(
                    document.Database, transaction, assemblyArguments, edit);
                edit.Commit(transaction);
                return result;
            }
            if (revolveArguments is not null)
            {
                // When no views are given, the default plan used is auto, A, and the remaining
                // options off or null.
                revolveArguments = revolveArguments with { Views = revolveArguments.Views ?? new(
                    "auto", "A", false, null, false, null) };
                using var _ = document.LockDocument();
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var result = RevolveDrawingExecutor.Draw(
                    document.Database, transaction, revolveArguments, edit);
                edit.Commit(transaction);
                return result;
            }
            // Probe takes only the document lock. No transaction is opened here.
            if (sheetProbeArguments is not null)
            {
                using var _ = document.LockDocument();
                return SheetDrawingExecutor.Probe(document.Database, sheetProbeArguments);
            }
            // Capacity is checked before the transaction starts. The receipt is built inside the
            // transaction, and Remember is called only after Commit, so only committed receipts
            // are kept.
            if (sheetViewsArguments is not null)
            {
                using var _ = document.LockDocument();
                SheetDrawingExecutor.CheckCapacity(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var handles = SheetViewExecutor.Draw(
                    document.Database, transaction, sheetViewsArguments);
                var receipt = SheetDrawingExecutor.Receipt(
                    document.Database, transaction, invocation.Invocation.RequestId, handles);
                transaction.Commit();
                SheetDrawingExecutor.Remember(document.Database, receipt);
                var views = sheetViewsArguments.Plan.Views;
                // The section and detail sentences are added only when those views exist in the
                // plan.
                return ToolExecutionResult.Completed(
                    $"已建立{SheetViews.Definitions(sheetViewsArguments.Plan).Length}个关联视图，" +
                    "使用同一法兰定义，第一角投影。" +
                    (views.Section is null ? "" : $" {views.Section.Name}-{views.Section.Name}剖视仅填充真实材料区域。") +
                    (views.Detail is null ? "" :
                        $" {views.Detail.Name}局部放大取第{views.Detail.HoleIndex}孔，比例{SheetDerivedViews.Ratio(views.Detail.Scale)}。"),
                    handles.FirstOrDefault(), SheetDrawingTools.Encode(receipt));
            }
            // The Dimensions flag chooses between the dimension message and the bolt-head message.
            // With dimensions on, the ending mentions thickness only when the flange has one.
            if (sheetDetailArguments is not null)
            {
                using var _ = document.LockDocument();
                SheetDrawingExecutor.CheckCapacity(document.Database);
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var handles = SheetDetailExecutor.Draw(
                    document.Database, transaction, sheetDetailArguments);
                var receipt = SheetDrawingExecutor.Receipt(
                    document.Database, transaction, invocation.Invocation.RequestId, handles);
                edit.Commit(transaction);
                SheetDrawingExecutor.Remember(document.Database, receipt);
                return ToolExecutionResult.Completed(
                    sheetDetailArguments.Dimensions
                        ? $"已标注{handles.Length}项主要尺寸：外径、内径、均布通孔、分布圆" +
                          (sheetDetailArguments.Plan.Flange.Thickness is null ? "。" : "及厚度。")
                        : $"已按{handles.Length}个实际孔位布置" +
                          $"{BuiltInStandardParts.Find(sheetDetailArguments.Plan.Bolts.PartId).Specification}" +
                          "螺栓头端视示意，保留孔轮廓；未绘制侧视装配或校核装配间隙。",
                    handles.FirstOrDefault(), SheetDrawingTools.Encode(receipt));
            }
            if (sheetInformationArguments is not null)
            {
                using var _ = document.LockDocument();
                SheetDrawingExecutor.CheckCapacity(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                // Computed before Draw on the same transaction. When it is true, the reply says
                // that the parts list and balloons were not drawn on this sheet.
                var secondSheetRedirect = SheetInformationExecutor.SecondSheet(
                    document.Database, transaction, sheetInformationArguments.Plan);
                var handles = SheetInformationExecutor.Draw(
                    document.Database, transaction, sheetInformationArguments);
                var receipt = SheetDrawingExecutor.Receipt(
                    document.Database, transaction, invocation.Invocation.RequestId, handles);
                transaction.Commit();
                SheetDrawingExecutor.Remember(document.Database, receipt);
                var info = sheetInformationArguments.Plan.Information;
                if (secondSheetRedirect)
                    return ToolExecutionResult.Completed(
                        $"已填写{info.TechnicalRequirements?.Length ?? 0}条技术要求。\n" +
                        "提醒：图上已有带明细表的零件图（一张图只放一个明细表），这张未画明细表和球标；需要的话请在新图纸里画。",
                        handles.FirstOrDefault(), SheetDrawingTools.Encode(receipt));
                // The balloon count equals the item count only when Balloons is set. Example: 5
                // items with Balloons off report 5 items and 0 balloons.
                return ToolExecutionResult.Completed(
                    $"图纸信息已完成：{info.Items?.Length ?? 0}条明细、" +
                    $"{(info.Balloons ? info.Items?.Length ?? 0 : 0)}个关联球标、" +
                    $"{info.TechnicalRequirements?.Length ?? 0}条技术要求；球标已自动避让，实际数量与关联已核验。",
                    handles.FirstOrDefault(), SheetDrawingTools.Encode(receipt));
            }
            // The message is built from an optional frame sentence and an optional flange sentence
            // joined by a space. If neither part is present, the message is empty.
            if (sheetArguments is not null)
            {
                using var _ = document.LockDocument();
                SheetDrawingExecutor.CheckCapacity(document.Database);
                using var edit = new FrameEnvironmentGuard(document.Database);
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var handles = SheetDrawingExecutor.Draw(
                    document.Database, transaction, sheetArguments, edit);
                var receipt = SheetDrawingExecutor.Receipt(
                    document.Database, transaction, invocation.Invocation.RequestId, handles);
                edit.Commit(transaction);
                SheetDrawingExecutor.Remember(document.Database, receipt);
                var parts = new List<string>();
                // For the title phrase, user title fields win over a draft title block, and a
                // frame with neither says that it has no title block.
                if (sheetArguments.Frame is { } sheetFrame)
                    parts.Add($"{sheetFrame.Paper}{(sheetFrame.Orientation == "landscape" ? "横向" : "纵向")}图框已创建，比例{DrawingScale.Text(sheetFrame.Scale)}。" +
                        (sheetArguments.Title?.Count > 0 ? "用户指定标题字段已填写。" :
                            sheetFrame.DraftTitle ? "含草案标题栏。" : "不含标题栏。"));
                if (sheetArguments.Flange is { } flange)
                    parts.Add($"法兰已创建：外径Ø{flange.OuterDiameter}、内径Ø{flange.InnerDiameter}、" +
                        $"{flange.HoleCount}×Ø{flange.HoleDiameter}均布孔，分布圆Ø{flange.PitchDiameter}，" +
                        $"首孔{flange.FirstHoleDegrees}°；含中心线。" +
                        (flange.Thickness is { } thicknessValue ? $"厚{thicknessValue}，在圆形视图左侧生成A-A全剖主视图。" : ""));
                return ToolExecutionResult.Completed(string.Join(" ", parts), handles.FirstOrDefault(),
                    SheetDrawingTools.Encode(receipt));
            }
            // No document lock is taken. Errors are caught here so they get
            // template_inspection_failed rather than the general drawing_failed.
            if (templateInspectArguments is not null)
            {
                try
                {
                    var inspection = StandardPartTemplateInspector.Inspect(templateInspectArguments.Path);
                    return ToolExecutionResult.Completed(
                        "模板副本只读探查完成。", null,
                        JsonSerializer.SerializeToElement(inspection));
                }
                catch (Exception exception)
                {
                    return ToolExecutionResult.Failed(
                        "template_inspection_failed",
                        $"模板副本探查失败：{exception.Message}");
                }
            }
            if (standardPartInsertArguments is not null)
            {
                using var _ = document.LockDocument();
                // Published standard-part assets are read from RenvaTro\StandardParts under the
                // user's local application-data folder.
                var assets = new StandardPartAssetCatalog(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RenvaTro", "StandardParts"));
                var standardPart = StandardPartExecutionCoordinator.Execute(
                    document, assets, standardPartInsertArguments.Preview,
                    standardPartInsertArguments.RequestedFields,
                    new Autodesk.AutoCAD.Geometry.Point3d(
                        standardPartInsertArguments.X, standardPartInsertArguments.Y, 0d));
                return ToolExecutionResult.Completed(
                    "标准件已插入：" +
                    $"{standardPartInsertArguments.Preview.Name} · {standardPartInsertArguments.Preview.Specification}" +
                    (standardPartInsertArguments.Preview.Length is null
                        ? ""
                        : $" · 长度 {standardPartInsertArguments.Preview.Length}") +
                    (standardPartInsertArguments.Preview.UsedDefaultLength ? "（按 5D 选取）" : ""),
                    standardPart.Handle.ToString());
            }
            // The part and its family are looked up before any lock, so their names are ready for
            // the reply.
            if (builtInPartInsertArguments is not null)
            {
                var part = BuiltInStandardParts.Find(builtInPartInsertArguments.Id);
                var family = BuiltInStandardParts.FindFamily(part.FamilyId);
                // The view centre is held in view (display) coordinates. The transform maps it to
                // world coordinates: first the plane for the view direction, then a move to the
                // view target, then a rotation by the negated view twist about the target.
                if (builtInPartInsertArguments.UseViewCenter)
                {
                    using var viewRecord = document.Editor.GetCurrentView();
                    var world = viewRecord.ViewDirection;
                    var transform = Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(world);
                    transform = Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(
                        viewRecord.Target - Autodesk.AutoCAD.Geometry.Point3d.Origin) * transform;
                    transform = Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(
                        -viewRecord.ViewTwist, world, viewRecord.Target) * transform;
                    var center = new Autodesk.AutoCAD.Geometry.Point3d(
                        viewRecord.CenterPoint.X, viewRecord.CenterPoint.Y, 0d).TransformBy(transform);
                    // A non-finite centre fails with viewport_invalid before the document is
                    // locked.
                    if (!double.IsFinite(center.X) || !double.IsFinite(center.Y))
                        return ToolExecutionResult.Failed(
                            "viewport_invalid", "当前视口中心无法确定，请调整视口后重试。");
                    // The arguments are replaced with the computed world point, and UseViewCenter
                    // is cleared, so the executor only sees a fixed position.
                    builtInPartInsertArguments = builtInPartInsertArguments with
                    {
                        X = center.X,
                        Y = center.Y,
                        UseViewCenter = false
                    };
                }
                using var _ = document.LockDocument();
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var handle = BuiltInPartExecutor.Insert(
                    document.Database, transaction, builtInPartInsertArguments);
                transaction.Commit();
                return ToolExecutionResult.Completed(
                    $"标准件已插入：{family.Name} · {part.Specification}。",
                    handle.Handle.ToString());
            }
            if (partRowArguments is not null)
            {
                using var _ = document.LockDocument();
                using var transaction = document.Database.TransactionManager.StartTransaction();
                // The last argument is null. The reply counts the inserted parts and returns the
                // first handle.
                var part = PartRowExecutor.Insert(
                    document.Database, transaction, partRowArguments, null);
                transaction.Commit();
                return ToolExecutionResult.Completed(
                    $"已在图框可用区内并排插入{part.Length}个标准件，逐件通过实体核验。",
                    part[0]);
            }
            // The preflights below run under a Read lock and their own committed transaction. They
            // return nothing, so they can only stop the tool by throwing, which the catch turns
            // into a failure before any write lock is taken. Execution then continues into the
            // write block further down.
            if (editing is not null)
                using (var _ = document.LockDocument(
                    DocumentLockMode.Read, null, null, false))
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    EditingExecutor.Preflight(
                        document, transaction, invocation.Invocation.ToolId, editing);
                    transaction.Commit();
                }
            // Same preflight pattern for a selected dimension.
            if (selectedDimension is not null)
                using (var _ = document.LockDocument(
                    DocumentLockMode.Read, null, null, false))
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    SelectedDimensionExecutor.Preflight(
                        document, transaction, selectedDimension);
                    transaction.Commit();
                }
            // Only one annotation holder can be set, so exactly one preflight overload runs.
            if (dimensionTolerance is not null || selectedRoughness is not null ||
                selectedDatum is not null || selectedGeometric is not null)
                using (var _ = document.LockDocument(
                    DocumentLockMode.Read, null, null, false))
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    if (dimensionTolerance is not null)
                        SelectedAnnotationExecutor.Preflight(
                            document, transaction, dimensionTolerance);
                    else if (selectedRoughness is not null)
                        SelectedAnnotationExecutor.Preflight(
                            document, transaction, selectedRoughness);
                    else if (selectedDatum is not null)
                        SelectedAnnotationExecutor.Preflight(
                            document, transaction, selectedDatum);
                    else
                        SelectedAnnotationExecutor.Preflight(
                            document, transaction, selectedGeometric!);
                    transaction.Commit();
                }
            // Frame create and modify are preflighted. frame.geometry.read is not.
            if (invocation.Invocation.ToolId is "frame.geometry.create" or "frame.geometry.modify")
                using (var _ = document.LockDocument(
                    DocumentLockMode.Read, null, null, false))
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    FrameExecutor.Preflight(document.Database, transaction,
                        invocation.Invocation.ToolId, frame, framePatch);
                    transaction.Commit();
                }
            {
                // Tool ids that only read get a Read lock; every other tool gets the default write
                // lock.
                using var lockAndTransaction = invocation.Invocation.ToolId is
                    "cad.selection.read" or "frame.geometry.read" or "title.draft.read" or
                    "bom.read" or "bom.consistency.check"
                        ? document.LockDocument(DocumentLockMode.Read, null, null, false)
                        : document.LockDocument();
                // Only frame create and modify get a FrameEnvironmentGuard. For every other tool
                // it is null and the transaction commits directly.
                using var frameEdit = invocation.Invocation.ToolId
                        is "frame.geometry.create" or "frame.geometry.modify"
                    ? new FrameEnvironmentGuard(document.Database) : null;
                using var transaction = document.Database.TransactionManager.StartTransaction();
                if (invocation.Invocation.ToolId == "example.flange.create")
                {
                    // A fixed example that needs no arguments. Its sizes are stated in the reply
                    // text.
                    var example = WelcomeExampleExecutor.DrawFlange(document.Database, transaction);
                    transaction.Commit();
                    return ToolExecutionResult.Completed(
                        "法兰二维示例已创建：外径100、内径60、厚20、4×Ø10通孔，分布圆Ø80。" +
                        "俯视与侧视；原创练习零件。",
                        example.Handle.ToString());
                }
                if (DraftTitleTools.Contains(invocation.Invocation.ToolId))
                {
                    // The current selection is passed so the title result can follow the user's
                    // selection order.
                    var responseOrder = EditingExecutor.SelectedNow(document);
                    var titleResult = FrameExecutor.Title(
                        document.Database, transaction, titleArguments, responseOrder);
                    transaction.Commit();
                    return titleResult;
                }
                if (BomTools.Contains(invocation.Invocation.ToolId))
                {
                    var bomResult = BomExecutor.Execute(document.Database, transaction,
                        invocation.Invocation.ToolId, bomArguments);
                    transaction.Commit();
                    return bomResult;
                }
                if (FrameTools.Contains(invocation.Invocation.ToolId))
                {
                    var frameResult = invocation.Invocation.ToolId == "frame.geometry.read"
                        ? FrameExecutor.Read(document.Database, transaction)
                        : FrameExecutor.Apply(
                            document.Database, transaction, invocation.Invocation.ToolId,
                            frame, framePatch, frameEdit);
                    // The new frame is adopted for automatic following only after a successful
                    // edit, and inside the same transaction.
                    if (frameEdit is not null && frameResult.Success)
                        AutoFrameFollow.Adopt(document.Database, transaction);
                    // When there is a guard, the guard commits the transaction; otherwise the
                    // transaction commits itself.
                    if (frameEdit is null) transaction.Commit();
                    else frameEdit.Commit(transaction);
                    return frameResult;
                }
                if (selectedDimension is not null)
                {
                    var dimResult = SelectedDimensionExecutor.Execute(
                        document, transaction, selectedDimension);
                    transaction.Commit();
                    // After a committed change, the held preflight for this drawing is dropped, so
                    // a later request checks again.
                    EditingExecutor.Invalidate(document);
                    return dimResult;
                }
                if (dimensionTolerance is not null || selectedRoughness is not null ||
                    selectedDatum is not null || selectedGeometric is not null)
                {
                    // Chooses the Execute overload that matches the single annotation holder that
                    // is set, in the same order as its preflight.
                    var annotationResult = dimensionTolerance is not null
                        ? SelectedAnnotationExecutor.Execute(document, transaction, dimensionTolerance)
                        : selectedRoughness is not null
                            ? SelectedAnnotationExecutor.Execute(document, transaction, selectedRoughness)
                            : selectedDatum is not null
                                ? SelectedAnnotationExecutor.Execute(document, transaction, selectedDatum)
                                : SelectedAnnotationExecutor.Execute(
                                    document, transaction, selectedGeometric!);
                    transaction.Commit();
                    EditingExecutor.Invalidate(document);
                    return annotationResult;
                }
                if (DimensionTools.Contains(invocation.Invocation.ToolId))
                {
                    // gb.dimensions.setup returns the setup result. dim.linear wraps the new
                    // dimension's handle in a fixed message.
                    var dimResult = invocation.Invocation.ToolId == "gb.dimensions.setup"
                        ? DimensionExecutor.Setup(document.Database, transaction)
                        : ToolExecutionResult.Completed(
                            "线性标注已创建（真实尺寸，测量比例1）。",
                            DimensionExecutor.Linear(document.Database, transaction,
                                linearDimension!).Handle.ToString());
                    transaction.Commit();
                    return dimResult;
                }
                if (invocation.Invocation.ToolId == "cad.selection.read")
                {
                    // The expected document id from the request is passed along with the read.
                    var selectionResult = EditingExecutor.Read(document, transaction, invocation.Invocation.ExpectedDocumentId);
                    transaction.Commit();
                    return selectionResult;
                }
                // This runs after the read-lock preflight above has passed, now under the write
                // lock.
                if (editing is not null)
                {
                    var editResult = EditingExecutor.Execute(
                        document, transaction, invocation.Invocation.ToolId, editing);
                    transaction.Commit();
                    EditingExecutor.Invalidate(document);
                    return editResult;
                }
                // extended is set for any tool id that no earlier arm of the decode switch named.
                if (extended is not null)
                {
                    var extendedResult = ExtendedDrawingExecutor.Execute(
                        invocation.Invocation.ToolId, extended, document.Database, transaction);
                    transaction.Commit();
                    return extendedResult;
                }
                if (invocation.Invocation.ToolId == "gb.layers.setup")
                {
                    // The count returned is the number of layers newly created. Matching layers
                    // that already exist are kept.
                    var count = GbLayerExecutor.Apply(document.Database, transaction);
                    transaction.Commit();
                    return ToolExecutionResult.Completed(
                        $"GB 图层已就绪：新建 {count} 个，保留已有匹配图层。");
                }
                // An id that reaches this switch without a matching arm throws, which the general
                // catch reports as drawing_failed.
                ObjectId added = invocation.Invocation.ToolId switch
                {
                    "draw.line" => DrawLineExecutor.Append(
                        document.Database, transaction, draw!),
                    "draw.circle" => DrawCircleExecutor.Append(
                        document.Database, transaction, circle!),
                    "draw.rectangle" => BasicGeometryExecutor.Rectangle(
                        document.Database, transaction, rectangle!),
                    "draw.polyline" => BasicGeometryExecutor.Polyline(
                        document.Database, transaction, polyline!),
                    "draw.path" => BasicGeometryExecutor.Path(
                        document.Database, transaction, path!),
                    "draw.arc" => BasicGeometryExecutor.Arc(
                        document.Database, transaction, arc!),
                    _ => throw new InvalidOperationException("工具未实现。")
                };
                transaction.Commit();
                // The line is recorded only after the commit, so only committed lines are
                // recorded.
                if (invocation.Invocation.ToolId == "draw.line")
                    ExtendedDrawingExecutor.RecordLine(document.Database, added);
                var message = invocation.Invocation.ToolId == "draw.path"
                    ? "连续线弧轮廓已创建，已逐段核对输入线弧。"
                    : "图元已创建。";
                return ToolExecutionResult.Completed(message, added.Handle.ToString());
            }
        }
        catch (CadOperationException exception)
        {
            return ToolExecutionResult.Failed(exception.Code, exception.Message);
        }
        catch (Exception exception)
        {
            return ToolExecutionResult.Failed("drawing_failed", $"绘图失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Builds and publishes a new snapshot from the active document. No document gives Unavailable.
    /// forceBusy, a non-quiescent editor or a command in progress gives Busy. Otherwise the state
    /// is Ready. Example: a quiescent editor with an empty CommandInProgress and no forceBusy reads
    /// as Ready. Any exception publishes Unknown with no document. _lastCapture is updated either
    /// way.
    /// </summary>
    private static void Capture(bool forceBusy = false)
    {
        var observedAt = DateTimeOffset.UtcNow;
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            var readiness = document is null
                ? CadReadiness.NoDocument
                : forceBusy ||
                  !document.Editor.IsQuiescent ||
                  !string.IsNullOrEmpty(document.CommandInProgress)
                    ? CadReadiness.Busy
                    : CadReadiness.Ready;
            // The document id comes from the weak table and stays the same for this document
            // object's lifetime.
            var documentState = document is null
                ? null
                : new DocumentState(DocumentIds.GetOrCreateValue(document).Value, document.Name);
            Volatile.Write(ref _snapshot, _snapshot with
            {
                ObservedAtUtc = observedAt,
                Readiness = readiness,
                Document = documentState,
                Message = readiness == CadReadiness.Busy
                    ? "CAD 正忙，请完成当前命令。"
                    : readiness == CadReadiness.NoDocument
                        ? "CAD 中没有活动图纸。"
                        : "已连接，CAD 空闲。"
            });
        }
        catch (Exception)
        {
            // When reading state fails, the snapshot drops the document and records the time of
            // the attempt.
            Volatile.Write(ref _snapshot, _snapshot with
            {
                ObservedAtUtc = observedAt,
                Readiness = CadReadiness.Unknown,
                Document = null,
                Message = "CAD 状态读取失败，按忙态处理。"
            });
        }
        // Updated on both paths, so a failing capture is also throttled to once every 200 ms by
        // OnIdle.
        _lastCapture = observedAt;
    }

    /// <summary>
    /// Only diagnoses the account and prints the result; no drawing is changed. Task.Run keeps the
    /// async diagnosis off the command thread while this method blocks on it.
    /// </summary>
    [CommandMethod("RENVATRO_ACCOUNT")]
    public static void AccountStatusCommand()
    {
        var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
        if (editor is null)
            return;

        var account = Task.Run(() => NativeAccountGate.DiagnoseAsync())
            .GetAwaiter().GetResult();
        editor.WriteMessage(
            $"\n账号诊断 · 插件 {ProductBuild.Version} · {account.Code}\n" +
            $"{account.Message}\n此命令只核验账号，不调用 AI，不修改图纸。\n");
    }

    /// <summary>
    /// Prints the last snapshot's process and session ids, the status server's last error or a
    /// running note, the add-in path, and the names of the extended drawing tools. Nothing is
    /// printed when no drawing is active.
    /// </summary>
    [CommandMethod("RENVATRO_STATUS")]
    public static void PrintStatus()
    {
        var snapshot = Volatile.Read(ref _snapshot);
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
            return;
        var editor = document.Editor;
        editor.WriteMessage(
            $"\nCAD AI | PID={snapshot.ProcessId} | 会话={snapshot.SessionId} | {_server?.LastError ?? "只读服务运行中"}" +
            $"\n插件路径：{typeof(StatusPlugin).Assembly.Location}" +
            $"\n绘图扩展：{string.Join(", ", ExtendedDrawingTools.Definitions.Select(item => item.Item1))}\n");
    }

    /// <summary>
    /// Tears down in order: the account gate, the event subscriptions, each observed document, and
    /// the queue. Then any parked reply is released so its awaiting invocation can finish, and both
    /// pipe servers are disposed synchronously before their fields are cleared.
    /// </summary>
    public void Terminate()
    {
        NativeAccountGate.Stop();
        Application.Idle -= OnIdle;
        Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
        try { BomDoubleClick.Unregister(); }
        catch (Exception) { }
        try { GbEnvironment.Unregister(); } catch (Exception) { }
        Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentClosing;
        Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
        // ToArray is needed because Detach removes entries from the set, and changing a HashSet
        // during a foreach over it throws.
        foreach (var document in ObservedDocuments.ToArray())
            Detach(document);
        ExecutionQueue.Stop();
        var pending = Volatile.Read(ref _commandReply);
        // Completes the waiting ExecuteInCadContextAsync with its own result. TrySetResult does
        // nothing if OnIdle has already completed it.
        pending?.Completion.TrySetResult(pending.Result);
        _toolServer?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _toolServer = null;
        _server?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _server = null;
    }

    /// <summary>
    /// One parked result: the tool outcome, the source its awaiting invocation is waiting on, and
    /// its creation time, which OnIdle compares against 500 ms.
    /// </summary>
    private sealed record CommandReply(
        ToolExecutionResult Result,
        TaskCompletionSource<ToolExecutionResult> Completion,
        DateTimeOffset Created);
}
