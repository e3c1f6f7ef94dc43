/*
 * Runs one drawing task at a time. StartAsync and AnswerAsync take a single-slot gate, reset or
 * check the task state, and pass the request to RequestAsync. RequestAsync reaches either the
 * model through TimedPlanAsync or a rule-based designer such as DesignShaftAsync. Replies go
 * through NormalizeReply, which binds the user's dimensions and repairs the steps, and then
 * through ReviewPlan, which checks them against the live CAD status and selection. Publish then
 * marks the task Ready, Blocked or Failed, and ExecuteAsync runs only a Ready plan. The snapshot,
 * history records, phase timings and diagnostics are shared state: the lists each have their own
 * lock, and the snapshot is swapped with volatile writes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

/// <summary>安全外壳:固定上下文、单次提交、按实际 CAD 工具约束模型返回的草稿与执行。</summary>
public sealed partial class PlanningConversationSession
{
    /// <summary>
    /// Single-slot gate. Every public entry point waits on it with a zero timeout, so a second
    /// concurrent call gets the current snapshot or a task_busy result at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly StatusClient _status = new();
    private readonly ToolClient _tools = new();
    private readonly ToolPlanRunner _runner = new();
    /// <summary>
    /// Source of the task start time and the history record timestamps. The constructor falls back
    /// to the system clock.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Authorizes remote providers when a task starts and supplies the session identity that
    /// ExecuteAsync compares before and during execution.
    /// </summary>
    private readonly IPlanningAccessGate _remoteAccess;
    private readonly bool _allowMultiStep;
    /// <summary>
    /// Model, correction and local-review durations for the current task. StartAsync clears them,
    /// and TimedPlanAsync counts them to number its requests. The list itself is the lock object.
    /// </summary>
    private readonly List<PlanningPhaseTiming> _phaseTimings = [];
    /// <summary>
    /// Review and compile failures shown in the diagnostics panel. Both writers stop adding once 16
    /// entries exist, so later problems of the same task are dropped.
    /// </summary>
    private readonly List<string> _designDiagnostics = [];
    /// <summary>
    /// Checked in the constructor to lie above zero and no higher than DefaultModelWaitTimeout.
    /// </summary>
    private readonly TimeSpan _modelWaitTimeout;
    /// <summary>
    /// Task history with at most 50 entries, one per task id. It is guarded by _recordsGate rather
    /// than by the list itself.
    /// </summary>
    private readonly List<PlanningTaskRecord> _records = [];
    private readonly object _recordsGate = new();
    /// <summary>
    /// Notes left by the repairs, lenient review and automatic design choices. They are cleared per
    /// task and appended, deduplicated, to the message of a successful execution.
    /// </summary>
    private readonly List<string> _adjustments = [];
    /// <summary>
    /// Design-basis lines produced by the rule-based designers. They are replaced on each design
    /// and appended to a successful execution message.
    /// </summary>
    private string[] _basis = [];
    /// <summary>
    /// Options from the last blocked design. A user answer picks one by its 1-based position in
    /// this list.
    /// </summary>
    private IReadOnlyList<DesignChoice> _designChoices = [];
    /// <summary>
    /// Stop source for the current task. StartAsync replaces it under _stateGate and Cancel trips
    /// it. While it is cancelled, Publish turns Blocked or Ready into Stopped, and ExecuteAsync
    /// links it into the run token.
    /// </summary>
    private CancellationTokenSource _taskStop = new();
    /// <summary>
    /// Serializes Publish with the stop-source swap and Cancel, so a state change never sees a
    /// half-replaced stop source.
    /// </summary>
    private readonly object _stateGate = new();
    private DateTimeOffset _started;

    /// <summary>
    /// Raised only through Activity, which calls each subscriber separately.
    /// </summary>
    public event Action<PlanningActivity>? ActivityChanged;

    /// <summary>
    /// Set when a model request is sent and cleared when a new task starts, so it names the most
    /// recent provider request of this task.
    /// </summary>
    public string? LastRequestId { get; private set; }
    public string? LastScopeName { get; private set; }
    public IReadOnlyList<string> LastScopeToolIds { get; private set; } = [];

    // Last-request scope trace (schema only). Still no IPC.
    private void RecordScope(PlanningToolScope? scope)
    {
        // A null scope clears both the name and the tool id list.
        LastScopeName = scope?.Name;
        LastScopeToolIds =
            scope is null ? [] : [.. scope.Tools.Select(tool => tool.Id)];
    }

    // User-visible, actionable non-draw explanation. Not a CAD read.
    private static string FailureCategory(string? detail) =>
        detail?.StartsWith(
                "视图只能包含已开放的独立基础图形",
                StringComparison.Ordinal
            ) == true
            ? "原因：方案把标准件、标注或图纸工作流放进了自由轮廓视图，这种组合目前还不支持；可以先画轮廓，再单独插入标准件或标注。"
            : "";

    /// <summary>上一个任务的内部校验/工具细节，只用于诊断面板。</summary>
    // Bounded internal diagnostics; no CAD reads.
    public IReadOnlyList<string> DesignDiagnostics
    {
        // Returns a copy taken under the lock, so callers can enumerate it while a running task
        // keeps adding entries.
        get
        {
            lock (_designDiagnostics) return [.. _designDiagnostics];
        }
    }

    // Phase timings only; OperationTrace owns privacy-safe event timing.
    public IReadOnlyList<PlanningPhaseTiming> PhaseTimings
    {
        // Copy taken under the list's own lock, which is the same lock every writer uses.
        get
        {
            lock (_phaseTimings) return [.. _phaseTimings];
        }
    }

    /// <summary>
    /// Walks the invocation list one delegate at a time, so a throwing subscriber does not keep the
    /// later ones from hearing the update. The stage values used in this class are 2 for first
    /// planning and 3 for checking or correction.
    /// </summary>
    private void Activity(string title, string summary, int stage = 0)
    {
        // Clients subscribe to this and update a label.
        foreach (Delegate subscriber
            in ActivityChanged?.GetInvocationList() ?? [])
        {
            try
            {
                // Exceptions from handlers are ignored here.
                ((Action<PlanningActivity>)subscriber)(
                    new(title, summary, stage));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Null or whitespace gives null. Otherwise it keeps only the text before the first full-width
    /// semicolon, trimmed, and cuts it to 60 characters plus an ellipsis.
    /// </summary>
    private static string? Brief(string? problem)
    {
        if (string.IsNullOrWhiteSpace(problem))
            return null;
        var first = problem.Split('；')[0].Trim();
        // A 70-character first clause comes back as its first 60 characters followed by "…"; a
        // 60-character clause is returned whole.
        return first.Length <= 60 ? first : first[..60] + "…";
    }

    /// <summary>
    /// With more than six messages, only the latest user message is kept. With six or fewer, or
    /// with no user message at all, the list is returned as given.
    /// </summary>
    public static IReadOnlyList<PlanningMessage> Recent(
        IReadOnlyList<PlanningMessage> messages)
    {
        // For example, eight messages whose last user turn is the seventh reduce to just that
        // seventh message.
        if (messages.Count > 6 &&
            messages.LastOrDefault(m => m.Role == "user") is { } latest)
            return [latest];
        return messages;
    }

    /// <summary>
    /// Trims the text and returns it whole if it is at most 120 characters. Longer text is cut
    /// after its first full-width full stop if that stop lies at index 1 to 119; otherwise it
    /// becomes the first 120 characters plus an ellipsis.
    /// </summary>
    public static string Shown(string message)
    {
        message = message.Trim();
        if (message.Length <= 120)
            return message;
        var end = message.IndexOf('。');
        // For example, a 200-character text whose first full stop is at index 40 gives its first
        // 41 characters. A stop at index 150 or at index 0 gives the 120-character cut instead.
        return end <= 0 || end >= 120
            ? message[..120] + "…"
            : message[..(end + 1)];
    }

    /// <summary>
    /// Announces the phase, traces the request and calls the provider under a deadline. It relays
    /// the remote provider's progress and always records the elapsed time. Its own timeout becomes
    /// ModelWaitTimeout; any other failure is traced and rethrown.
    /// </summary>
    private async Task<string> TimedPlanAsync(
        PlanningRequest request,
        CancellationToken token,
        bool correction = false,
        bool expandingScope = false,
        string? reason = null)
    {
        // The expanding-scope wording wins over correction, which wins over first planning. The
        // stage is 3 for scope checks and corrections and 2 otherwise.
        Activity(
            expandingScope
                ? "正在核对绘图能力"
                : correction
                    ? "正在完善设计方案"
                    : _provider is RemotePlanningProvider
                        ? "正在准备绘图请求"
                        : "正在设计绘图方案",
            expandingScope
                ? "正在核对原需求所需的绘图能力。"
                : correction
                    ? reason is null
                        ? "正在内部调整轮廓与布局，你的给定尺寸保持不变。"
                        : "检查发现：" + reason + "。正在交给 AI 修正，你的给定尺寸不变。"
                    : "正在整理尺寸和必要上下文，准备绘图请求。",
            expandingScope || correction ? 3 : 2);
        // One timestamp serves the answer trace, the timeout exception and the phase timing, so
        // all three report the same span.
        var answerStarted = Stopwatch.GetTimestamp();
        // Stored before the call, so the id is still available when the provider fails or times
        // out.
        LastRequestId = request.RequestId;
        OperationTrace.Record(
            OperationEvent.ProviderRequest,
            request.RequestId,
            null,
            OperationResult.NotRequired,
            0,
            null,
            null,
            null,
            null,
            correction);
        // Fires on either the caller's token or the model deadline. The catch filters below tell
        // the two apart.
        using var modelDeadline = CancellationTokenSource
            .CreateLinkedTokenSource(token);
        // Only remote providers get a deadline; local rule providers run without one. _provider is
        // set by StartAsync before any planning call.
        if (_provider!.Mode == PlanningProviderMode.Remote)
            modelDeadline.CancelAfter(_modelWaitTimeout);
        var remote = _provider as RemotePlanningProvider;
        // Counts the earlier model and correction phases plus one. After one first plan and one
        // correction, the next correction is shown as the third request.
        int conversationCall;
        lock (_phaseTimings)
            conversationCall = _phaseTimings.Count(
                p => p.Phase is "模型方案" or "方案修正"
            ) + 1;
        // Rewrites the remote provider's waiting notice as a numbered message that says whether
        // this is a correction, unless the scope is being expanded. Other notices pass through, at
        // stage 3 for plan checks and corrections.
        void ModelWaiting(PlanningActivity activity)
        {
            if (activity.Title == "等待 AI 服务响应" && !expandingScope)
            {
                Activity(
                    correction
                        ? $"AI 正在修正方案（第{conversationCall}次请求）"
                        : $"AI 正在生成方案（第{conversationCall}次请求）",
                    correction
                        ? reason is null
                            ? "本地检查发现上一版方案有问题，已交给 AI 修正，你的给定尺寸不变；尚未绘图。"
                            : $"检查发现：{reason}。AI 正在修正，你的给定尺寸不变；尚未绘图。"
                        : "请求已发出，AI 正在把需求填成参数表，一般几秒到半分钟；尚未绘图。",
                    correction ? 3 : 2
                );
                return;
            }
            Activity(
                activity.Title,
                activity.Summary,
                activity.Title == "正在检查绘图方案" || correction
                    ? 3
                    : 2
            );
        }
        // Subscribes only to a remote provider. The finally block unsubscribes, so a later call
        // does not relay through a stale handler.
        if (remote is not null)
            remote.ActivityChanged += ModelWaiting;
        try
        {
            // WaitAsync applies the deadline even if the provider's task does not observe the
            // token it was given.
            var providerAnswer = await _provider!.PlanAsync(
                request,
                modelDeadline.Token
            ).WaitAsync(modelDeadline.Token);
            OperationTrace.Record(
                OperationEvent.ProviderAnswer,
                request.RequestId,
                null,
                OperationResult.Success,
                (long)Stopwatch.GetElapsedTime(answerStarted).TotalMilliseconds,
                null,
                null,
                null,
                null,
                correction);
            return providerAnswer;
        }
        catch (OperationCanceledException)
            when (!token.IsCancellationRequested &&
                modelDeadline.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller had not cancelled. A
            // cancellation by the caller goes to the general catch and is rethrown as the original
            // OperationCanceledException.
            OperationTrace.Record(
                OperationEvent.ProviderFailed,
                request.RequestId,
                null,
                OperationResult.TimedOut,
                0,
                null,
                null,
                null,
                null,
                correction);
            // Reports the phase label, the request id and the elapsed milliseconds of the
            // timed-out wait.
            throw new ModelWaitTimeout(
                correction ? "方案完善" : "首次方案",
                request.RequestId,
                (long)Stopwatch.GetElapsedTime(answerStarted).TotalMilliseconds);
        }
        catch (Exception exception)
        {
            // Every other failure is traced with its mapped result and rethrown unchanged.
            OperationTrace.Record(
                OperationEvent.ProviderFailed,
                request.RequestId,
                null,
                OperationTrace.Failure(exception),
                0,
                null,
                null,
                null,
                null,
                correction);
            throw;
        }
        finally
        {
            if (remote is not null)
                remote.ActivityChanged -= ModelWaiting;
            // Runs on success, timeout and failure alike. These entries are what conversationCall
            // counts on the next call.
            lock (_phaseTimings)
                _phaseTimings.Add(new PlanningPhaseTiming(
                    correction ? "方案修正" : "模型方案",
                    (long)Stopwatch.GetElapsedTime(answerStarted).TotalMilliseconds));
        }
    }

    /// <summary>
    /// Parses the plan against the current status and selection, then runs request-specific checks.
    /// A failing check replaces the preparation with an error, and since every later check needs a
    /// non-null plan, the first failure is the one reported. In lenient mode, standard-part
    /// mismatches become an adjustment note instead of a failure.
    /// </summary>
    private PlanPreparation ReviewPlan(
        CadStatus status,
        string json,
        CadSelectionSnapshot selection,
        int maximumSteps,
        IReadOnlyList<PlanningMessage>? messages = null,
        bool lenient = false)
    {
        var reviewStarted = Stopwatch.GetTimestamp();
        try
        {
            // The parser alone applies the CAD status, the selection and the step limit.
            var prepared = ToolPlanFactory.Parse(status, json, selection, maximumSteps);
            // The standard-part catalogue checks need the conversation, so they are skipped when
            // no messages are passed.
            if (prepared.Plan is { } parsed && messages is not null)
            {
                foreach (var step in parsed.Steps)
                {
                    string? partId = null;
                    // A part id can come from a built-in insert step or from the bolts of a sheet
                    // drawing. A step that yields none skips the selection check.
                    if (step.ToolId == "standard.builtin.insert" &&
                        BuiltInStandardParts.Decode(step.Arguments, out var insert).Valid)
                        partId = insert.Id;
                    if (step.ToolId == "drawing.sheet.create" &&
                        SheetDrawingTools.Decode(step.ToolId, step.Arguments, out var sheet, out _).Valid)
                        partId = sheet?.Bolts?.PartId;
                    if (partId is not null)
                    {
                        var selectionProblem = StandardPartPlanning.SelectionProblem(partId, messages);
                        if (selectionProblem is not null)
                        {
                            // In lenient mode the mismatch is noted and review moves on to the
                            // next step.
                            if (lenient)
                            {
                                // The note is added whatever other adjustments already exist;
                                // the reply lists each note once.
                                _adjustments.Add("没有完全一致的目录规格，已按方案中的规格画，请核对");
                                continue;
                            }
                            // In strict mode the first mismatching part ends the review.
                            return new PlanPreparation(
                                null, "invalid_standard_part", selectionProblem + "；尚未绘图。");
                        }
                    }
                    // A row step lists several parts. Each item id goes through the same selection
                    // check.
                    var rowArguments = default(PartRowArguments);
                    if (step.ToolId == "standard.builtin.row" &&
                        StandardPartRowTool.Decode(step.Arguments, out rowArguments).Valid)
                    {
                        foreach (var item in rowArguments.Items)
                        {
                            var rowProblem = StandardPartPlanning.SelectionProblem(item.Id, messages);
                            if (rowProblem is null)
                                continue;
                            if (!lenient)
                                return new PlanPreparation(
                                    null, "invalid_standard_part", rowProblem + "；尚未绘图。");
                            _adjustments.Add("没有完全一致的目录规格，已按方案中的规格画，请核对");
                        }
                    }
                }
            }
            // When the context read parametric parts, a plan that creates a new plate or revolved
            // part is rejected in place of an update.
            if (Snapshot.Context?.ParametricParts is { Count: > 0 } &&
                prepared.Plan?.Steps.Any(
                    step => step.ToolId is "drawing.plate.create" or "drawing.revolve.create") == true)
                return new PlanPreparation(
                    null, "invalid_part_update", "本轮要求修改已有零件，不能用新建零件代替；原图未修改。");
            // A single plate step is checked against what the user asked for.
            if (prepared.Plan is { Steps.Count: 1 } plate &&
                plate.Step.ToolId == "drawing.plate.create" &&
                messages is not null &&
                PlateDrawingTools.Decode(plate.Step.Arguments, out var plateArguments).Valid &&
                PlateDrawingTools.RequestProblem(plateArguments, messages) is { } plateProblem)
                prepared = new PlanPreparation(null, "invalid_plate", plateProblem + "；尚未绘图。");
            // A single revolve step is checked only when it carries no design block.
            if (prepared.Plan is { Steps.Count: 1 } revolve &&
                revolve.Step.ToolId == "drawing.revolve.create" &&
                messages is not null &&
                RevolveDrawingTools.Decode(revolve.Step.Arguments, out var revolveArguments).Valid &&
                revolveArguments.Design is null &&
                RevolveDrawingTools.RequestProblem(revolveArguments, messages) is { } revolveProblem)
                prepared = new PlanPreparation(null, "invalid_revolve", revolveProblem + "；尚未绘图。");
            // A single update step must name exactly one part from this session's context. It must
            // also satisfy the user's constraints and, for revolved parts, still pass the view
            // check after it is applied.
            if (prepared.Plan is { Steps.Count: 1 } change &&
                change.Step.ToolId == "drawing.part.update" &&
                ParametricPartTools.Decode(change.Step.Arguments, out var update).Valid)
            {
                ParametricPartSnapshot[] targets = Snapshot.Context?.ParametricParts?
                    .Where(part => part.Id == update.TargetId)
                    .ToArray() ?? [];
                try
                {
                    // Zero matches and duplicate ids are both rejected.
                    if (targets.Length != 1)
                        throw new ArgumentException("修改目标不在本次读取的零件上下文中，请明确目标");
                    if (messages is not null &&
                        ParametricPartIntent.ConstraintProblem(targets[0], update, messages) is { } constraint)
                        throw new ArgumentException(constraint);
                    // The applied arguments are used only for the revolve view check. An
                    // ArgumentException raised here also becomes an invalid_part_update failure.
                    var applied = ParametricPartTools.Apply(targets[0], update);
                    if (targets[0].Kind == "revolve" &&
                        RevolveDrawingTools.Decode(applied, out var view).Valid &&
                        messages is not null &&
                        RevolveDrawingTools.ViewRequestProblem(view, messages) is { } viewProblem)
                        throw new ArgumentException(viewProblem);
                }
                catch (ArgumentException exception)
                {
                    prepared = new PlanPreparation(
                        null, "invalid_part_update", exception.Message + "；原图未修改。");
                }
            }
            // Traced for every review, whether it passed or failed, with a reason mapped from the
            // error code.
            OperationTrace.Record(
                OperationEvent.PlanReviewed,
                null,
                null,
                prepared.Ready ? OperationResult.Success : OperationResult.Failed,
                0,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                OperationTrace.Reason(prepared.ErrorCode));
            // Failures go to diagnostics as "code · message" until the 16-entry cap is reached.
            if (!prepared.Ready)
            {
                lock (_designDiagnostics)
                {
                    if (_designDiagnostics.Count < 16)
                        _designDiagnostics.Add(prepared.ErrorCode + " · " + prepared.Message);
                }
            }
            return prepared;
        }
        finally
        {
            // Recorded in finally, so the review time is kept even when parsing throws.
            lock (_phaseTimings)
                _phaseTimings.Add(new PlanningPhaseTiming(
                    "本地方案检查",
                    (long)Stopwatch.GetElapsedTime(reviewStarted).TotalMilliseconds));
        }
    }

    /// <summary>
    /// Polls every 300 ms while CAD reports Busy. It returns on the first read that is not Busy,
    /// shows a different document, or comes at or after 6 seconds. The wait notice is shown only
    /// once, and a Busy result can still come back, which callers must treat as not ready.
    /// </summary>
    private async Task<CadStatus> ReadReviewStatusAsync(
        CadStatus target, CancellationToken token)
    {
        var waitStarted = Stopwatch.StartNew();
        var announced = false;
        while (true)
        {
            var status = await _status.ReadAsync(
                target.ProcessId, target.SessionId, token);
            // A document switch is returned at once, so the caller can report it instead of
            // waiting.
            if (status.Document is { } document &&
                document.Id != target.Document?.Id)
                return status;
            if (status.Readiness != CadReadiness.Busy ||
                waitStarted.Elapsed >= TimeSpan.FromSeconds(6))
                return status;
            if (!announced)
            {
                Activity("正在等待 CAD 就绪",
                    "方案已返回，正在等待 CAD 结束当前操作；不会重新请求 AI。", 3);
                announced = true;
            }
            // Throws on cancellation, which ends the wait with no further read.
            await Task.Delay(TimeSpan.FromMilliseconds(300), token);
        }
    }

    /// <summary>
    /// Applies the binds and repairs to PlanJson in a fixed order, compiles a design block when one
    /// is present, and binds layers and angles last. compilation stays null unless a design was
    /// compiled. Repairs add their notes to _adjustments.
    /// </summary>
    private PlanningReply NormalizeReply(
        PlanningReply reply,
        IReadOnlyList<PlanningMessage> messages,
        out DesignCompilation? compilation)
    {
        compilation = null;
        var latestUser = messages.LastOrDefault(m => m.Role == "user")?.Content;
        // When the latest user message asks for bill-of-materials rows but the reply is not a
        // plan, or is an empty one, a locally built plan replaces it, provided one can be built.
        if (BomRowRequest.Wants(latestUser) &&
            (reply.Kind != PlanningReplyKind.Plan ||
                BomRowRequest.IsEmptyPlan(reply.PlanJson)) &&
            BomRowRequest.Plan(latestUser, _adjustments) is { } bomPlan)
            reply = new PlanningReply(
                PlanningReplyKind.Plan, "按你给的内容加明细行并画表。", bomPlan);
        // Questions and other non-plan replies come back with no further changes.
        if (reply.Kind != PlanningReplyKind.Plan)
            return reply;
        // A bind message, when present, replaces the reply's message.
        var bound = ParametricDimensionIntent.Bind(
            reply.PlanJson, messages, out var boundMessage);
        reply = reply with { PlanJson = bound, Message = boundMessage ?? reply.Message };
        reply = reply with { PlanJson = RevolvePlanningContract.Bind(reply.PlanJson, messages) };
        reply = reply with
        {
            PlanJson = ParametricPartIntent.Bind(
                reply.PlanJson, Snapshot.Context?.ParametricParts, messages)
        };
        reply = reply with { PlanJson = TitleKeyRepair.RepairPlan(reply.PlanJson, _adjustments) };
        reply = reply with { PlanJson = ProfileDrawingTools.RepairPlan(reply.PlanJson, _adjustments) };
        reply = reply with { PlanJson = BendDrawingTools.RepairPlan(reply.PlanJson, _adjustments) };
        reply = reply with
        {
            PlanJson = BuiltInStandardParts.RepairPlan(
                reply.PlanJson, _adjustments, latestUser)
        };
        // sheetGiven is true if any user message names a sheet size A0 to A4, a sheet-format or
        // scale word, or a ratio such as "1:2" or "1：2".
        var sheetGiven = messages.Any(m =>
            m.Role == "user" &&
            Regex.IsMatch(m.Content, @"A[0-4]|图幅|幅面|比例|\d+\s*[:：]\s*\d+"));
        // Auto layout is told whether the user gave sheet details. When it arranged the sheet, a
        // note saying part sizes were kept is appended to the message.
        reply = reply with
        {
            PlanJson = SheetAutoLayout.Repair(reply.PlanJson, out var arranged, sheetGiven)
        };
        if (arranged)
            reply = reply with
            {
                Message = string.IsNullOrWhiteSpace(reply.Message)
                    ? "法兰图纸的图幅、比例和视图位置已按图框自动排布，零件尺寸未改变。"
                    : reply.Message + "\n法兰图纸的图幅、比例和视图位置已按图框自动排布，零件尺寸未改变。"
            };
        // Compilation runs only when the plan contains a design block.
        if (DesignDrawingCompiler.Contains(reply.PlanJson))
        {
            Activity("正在协调设计尺寸", "核对给定尺寸，计算各视图轮廓并安排绘制顺序。", 3);
            compilation = DesignDrawingCompiler.Compile(reply.PlanJson);
            var internalDetail = compilation.InternalDetail;
            // The trace reason checks the detail prefixes first, then NeedsAnswer, then any error
            // code, and otherwise records no reason.
            OperationTrace.Record(
                OperationEvent.DesignCompiled,
                null,
                null,
                compilation.PlanJson is not null
                    ? OperationResult.Success
                    : OperationResult.Failed,
                0,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                internalDetail?.StartsWith("计算式引用了未定义的尺寸", StringComparison.Ordinal) == true
                    ? OperationReason.UndefinedDimension
                    : internalDetail?.StartsWith("设计计算", StringComparison.Ordinal) == true
                        ? OperationReason.DesignCalculation
                        : compilation.NeedsAnswer
                            ? OperationReason.NeedsAnswer
                            : compilation.ErrorCode is not null
                                ? OperationReason.CompileFailed
                                : OperationReason.None);
            // Internal compiler detail goes to diagnostics under the same 16-entry cap.
            if (internalDetail is not null)
            {
                lock (_designDiagnostics)
                {
                    if (_designDiagnostics.Count < 16)
                        _designDiagnostics.Add("设计编排 · " + internalDetail);
                }
            }
            // On a failed compile the plan JSON stays uncompiled. Callers read compilation to
            // decide whether to ask the user.
            if (compilation.PlanJson is null)
                return reply;
            // An adjusted compilation drops the model's own message. Blank parts are skipped, the
            // rest are joined by line breaks, and the result is capped at 2048 characters.
            var combined = string.Join(
                "\n",
                new[] { compilation.Adjusted ? "" : reply.Message, compilation.Message }
                    .Where(text => !string.IsNullOrWhiteSpace(text)));
            reply = reply with
            {
                PlanJson = compilation.PlanJson,
                Message = combined.Length > 2048 ? combined[..2048] : combined
            };
            // The snapshot's design summary takes the combined message.
            Volatile.Write(
                ref _snapshot,
                Snapshot with { DesignSummary = reply.Message }
            );
        }
        // Layers are bound first and angles second, for compiled and uncompiled plans alike.
        return reply with
        {
            PlanJson = AiDrawingAngles.Bind(AiDrawingLayers.Bind(reply.PlanJson, messages))
        };
    }

    /// <summary>
    /// When a compilation is waiting on a choice, this picks the first option, rebuilds the plan
    /// and runs it through NormalizeReply again. If the result still needs an answer, the original
    /// reply and compilation are kept, so the caller can ask the user instead.
    /// </summary>
    private PlanningReply AutoChoose(
        PlanningReply reply,
        ref DesignCompilation? compilation,
        IReadOnlyList<PlanningMessage> messages)
    {
        if (compilation is not
            {
                NeedsAnswer: true,
                DrawingJson: { } drawing,
                Choices: { Count: > 0 } choices
            })
            return reply;
        var chosen = choices[0];
        using var document = JsonDocument.Parse(
            DesignDrawingCompiler.ApplyChoice(drawing, chosen));
        // Uses the same kind/message/plan shape that PlanningReplyParser reads.
        var json = JsonSerializer.Serialize(new
        {
            kind = "plan",
            message = "已按：" + chosen.Description + "。",
            plan = document.RootElement,
        });
        var normalized = NormalizeReply(
            PlanningReplyParser.Parse(json), messages, out var recompiled);
        // compilation is left as it was, so OfferDesignAdvice can still block on it.
        if (recompiled?.NeedsAnswer == true)
            return reply;
        compilation = recompiled;
        // With three choices, the note names the first and lists the other two joined by
        // full-width semicolons. With one choice there is no alternatives clause.
        _adjustments.Add(
            "给定尺寸有矛盾，已按“" + chosen.Description + "”画" +
            (choices.Count > 1
                ? "；其他做法：" + string.Join("；", choices.Skip(1).Select(choice => choice.Description))
                : ""));
        return normalized;
    }

    /// <summary>
    /// Keeps the drawing and its options for the user's next answer, then publishes Blocked with
    /// the compiler's question added as an assistant turn. Returns true when the caller should stop
    /// here.
    /// </summary>
    private bool OfferDesignAdvice(
        PlanningReply reply,
        DesignCompilation? compilation,
        IReadOnlyList<PlanningMessage> messages)
    {
        if (compilation?.NeedsAnswer != true)
            return false;
        _pendingDesign = compilation.DrawingJson;
        _designChoices = compilation.Choices ?? [];
        Publish(
            PlanningTaskState.Blocked,
            compilation.Message,
            null,
            Array.AsReadOnly([.. messages, new PlanningMessage("assistant", compilation.Message)]),
            null,
            compilation.ErrorCode);
        return true;
    }

    /// <summary>
    /// Accepts only a short answer that names option 1, 2 or 3 in digits or Chinese numerals, with
    /// an optional leading verb or word and an optional trailing word or stop. Any other input, or
    /// an index past the offered options, returns null.
    /// </summary>
    private string? ConsumeDesignChoice(string input)
    {
        if (_pendingDesign is null)
            return null;
        // The 100 ms match timeout limits the time spent on pasted input.
        var match = Regex.Match(
            input.Trim(),
            @"^(?:选择|选|按|采用)?(?:方案|第)?\s*([1-3一二三])(?:号|个|方案)?[。.!！]?$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
        string? chosen = null;
        // For example, "选第2个" gives 2 and "方案三" gives 3. A failed match gives 0, which selects
        // nothing.
        var index = match.Success
            ? match.Groups[1].Value switch
            {
                "一" => 1,
                "二" => 2,
                "三" => 3,
                var digit => int.Parse(digit, CultureInfo.InvariantCulture),
            }
            : 0;
        // With two stored options, an answer of 3 is out of range and yields null.
        if (index > 0 && index <= _designChoices.Count)
        {
            var choice = _designChoices[index - 1];
            using var document = JsonDocument.Parse(
                DesignDrawingCompiler.ApplyChoice(_pendingDesign, choice));
            chosen = JsonSerializer.Serialize(new
            {
                kind = "plan",
                message = "已按你的选择：" + choice.Description + "。",
                plan = document.RootElement,
            });
        }
        // The pending design is single-use: it is cleared whether or not the answer matched.
        _pendingDesign = null;
        _designChoices = [];
        return chosen;
    }

    /// <summary>
    /// CAD status the current task was started against.
    /// </summary>
    private CadStatus? _target;
    /// <summary>
    /// Starts Idle with an empty id until StartAsync writes a real task snapshot.
    /// </summary>
    private PlanningTaskSnapshot _snapshot = new("", PlanningTaskState.Idle, "", "", 0, null, [], null);
    /// <summary>
    /// Drawing JSON held while the user is asked to choose among _designChoices.
    /// </summary>
    private string? _pendingDesign;
    /// <summary>
    /// Internal request text paired with the text the user typed. Publish swaps them in the shown
    /// history.
    /// </summary>
    private (string Internal, string Shown)? _typedInput;

    /// <summary>
    /// Defaults to the system clock and the access gate type named below. A timeout of zero, a
    /// negative one or one above 190 seconds throws ArgumentOutOfRangeException.
    /// </summary>
    public PlanningConversationSession(
        TimeProvider? clock = null,
        IPlanningAccessGate? remoteAccess = null,
        bool allowMultiStep = false,
        TimeSpan? modelWaitTimeout = null
    )
    {
        _clock = clock ?? TimeProvider.System;
        _remoteAccess = remoteAccess ?? new DenyRemotePlanningAccessGate();
        _allowMultiStep = allowMultiStep;
        _modelWaitTimeout = modelWaitTimeout ?? DefaultModelWaitTimeout;
        if (_modelWaitTimeout <= TimeSpan.Zero ||
            _modelWaitTimeout > DefaultModelWaitTimeout)
            throw new ArgumentOutOfRangeException(nameof(modelWaitTimeout));
    }

    /// <summary>
    /// Timeout raised only by TimedPlanAsync. It carries the phase label, the request id and the
    /// elapsed milliseconds.
    /// </summary>
    private sealed class ModelWaitTimeout(
        string phase,
        string requestId,
        long milliseconds
    ) : TimeoutException
    {
        internal string Phase { get; } = phase;
        internal string RequestId { get; } = requestId;
        internal long Milliseconds { get; } = milliseconds;
    }

    /// <summary>
    /// Session identity captured at task start. A remote plan is refused at execution if the gate
    /// reports a different identity.
    /// </summary>
    private string _accountIdentity = "";

    /// <summary>
    /// Id of the task handed to an external sheet workflow. RecordWorkflowResume accepts only this
    /// id.
    /// </summary>
    private string? _externalWorkflowId;
    private IPlanningProvider? _provider;
    /// <summary>
    /// Provider dispatch count at task start. For example, 12 at start and 15 now gives a
    /// RemoteDispatchCount of 3.
    /// </summary>
    private int _providerDispatchBaseline;
    /// <summary>
    /// Volatile read, matching the volatile writes used everywhere the snapshot is replaced.
    /// </summary>
    public PlanningTaskSnapshot Snapshot => Volatile.Read(ref _snapshot);
    public int RemoteDispatchCount =>
        _provider is RemotePlanningProvider remote
            ? remote.DispatchCount - _providerDispatchBaseline
            : 0;
    /// <summary>
    /// Non-remote providers report no exchanges.
    /// </summary>
    public IReadOnlyList<PlanningExchangeMetrics> RemoteExchanges =>
        _provider is RemotePlanningProvider remote
            ? remote.Exchanges
            : Array.Empty<PlanningExchangeMetrics>();

    /// <summary>本地任务结果历史；最多50条。</summary>
    public IReadOnlyList<PlanningTaskRecord> Records
    {
        // Copy taken under _recordsGate, the same lock Publish uses.
        get
        {
            lock (_recordsGate) return [.. _records];
        }
    }

    /// <summary>给定默认给模型的时间充裕；测试或局域网部署可显式缩短。</summary>
    public static TimeSpan DefaultModelWaitTimeout { get; } =
        TimeSpan.FromSeconds(190);

    /// <summary>
    /// Under _stateGate, this builds the next snapshot, traces the state change and upserts the
    /// history record. Messages and rounds keep their previous values when null is passed, but
    /// errorCode is always replaced, so omitting it clears it.
    /// </summary>
    private void Publish(
        PlanningTaskState state,
        string message,
        ToolPlan? plan = null,
        IReadOnlyList<PlanningMessage>? messages = null,
        int? rounds = null,
        string? errorCode = null
    )
    {
        lock (_stateGate)
        {
            // After a stop request, a plan or question that arrives late is published as Stopped
            // and its plan is dropped.
            if (_taskStop.IsCancellationRequested &&
                state is PlanningTaskState.Blocked or PlanningTaskState.Ready)
            {
                state = PlanningTaskState.Stopped;
                message = "任务已取消，未执行 CAD 修改。";
                plan = null;
            }
            // Only user turns whose content equals the internal request text are replaced by the
            // typed text.
            if (messages is not null && _typedInput is { } typed)
                // History shows the text as typed, not the internal request text.
                messages = [.. messages.Select(m =>
                    m.Role == "user" && m.Content == typed.Internal
                        ? m with { Content = typed.Shown }
                        : m)];
            var next = Snapshot with
            {
                State = state,
                Message = message,
                Plan = plan,
                Messages = messages ?? Snapshot.Messages,
                Rounds = rounds ?? Snapshot.Rounds,
                ErrorCode = errorCode,
            };
            Volatile.Write(ref _snapshot, next);
            // Ready and Completed map to success, Stopped to cancelled and Failed to failed; every
            // other state is traced as not required.
            var result = state is PlanningTaskState.Ready or PlanningTaskState.Completed
                ? OperationResult.Success
                : state switch
                {
                    PlanningTaskState.Stopped => OperationResult.Cancelled,
                    PlanningTaskState.Failed => OperationResult.Failed,
                    _ => OperationResult.NotRequired,
                };
            OperationTrace.Record(
                OperationEvent.TaskState,
                null,
                null,
                result,
                0,
                taskId: next.Id,
                state: state);
            lock (_recordsGate)
            {
                var item = new PlanningTaskRecord(
                    next.Id,
                    _clock.GetUtcNow(),
                    state,
                    next.Provider,
                    message,
                    next.Rounds
                );
                // A repeated task id overwrites its record, so each task keeps one entry that
                // follows its latest state.
                int index = _records.FindIndex(
                    existing => existing.Id == next.Id
                );
                if (index >= 0)
                    _records[index] = item;
                else
                    _records.Add(item);
                // The 51st record removes the oldest entry in the list.
                if (_records.Count > 50)
                    _records.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Trips the stop source under the state lock without taking _gate, so it works during a
    /// running request. Only a Blocked or Ready task is published as Stopped here; an executing run
    /// sees the stop through its linked token.
    /// </summary>
    public void Cancel()
    {
        lock (_stateGate) _taskStop.Cancel();
        if (Snapshot.State is PlanningTaskState.Blocked
            or PlanningTaskState.Ready)
            Publish(
                PlanningTaskState.Stopped,
                "任务已取消，未执行 CAD 修改。"
            );
    }

    /// <summary>
    /// Fails fast when busy, retires any pending task, resets all per-task state, authorizes remote
    /// providers and writes a fresh snapshot. It then checks that a short shaft request has a
    /// complete specification and passes the cleaned input to RequestAsync.
    /// </summary>
    public async Task<PlanningTaskSnapshot> StartAsync(
        CadStatus target,
        string input,
        IPlanningProvider provider,
        CancellationToken cancellationToken = default,
        IReadOnlyList<PlanningMessage>? shaftSpecification = null)
    {
        // When another call holds the gate, the current snapshot is returned unchanged.
        if (!await _gate.WaitAsync(0, cancellationToken))
            return Snapshot;
        try
        {
            // The old task is stopped under its own id before the new snapshot replaces it.
            if (Snapshot.State is PlanningTaskState.Blocked or PlanningTaskState.Ready)
                Publish(PlanningTaskState.Stopped, "新任务替换旧任务；旧计划未执行。");
            // A stopped task gets a fresh stop source so a later
            // request is not cancelled by the previous Stop click.
            lock (_stateGate)
            {
                // The old source is disposed and replaced under the lock that Publish and Cancel
                // also take.
                _taskStop.Dispose();
                _taskStop = new CancellationTokenSource();
            }
            // Reset provider ownership for this new task.
            _provider = null;
            _providerDispatchBaseline = 0;
            _pendingDesign = null;
            _designChoices = [];
            LastRequestId = null;
            LastScopeName = null;
            LastScopeToolIds = [];
            // Authorization is checked only for remote providers. A denial becomes a Failed task
            // with a fresh id and the gate's message.
            if (provider.Mode == PlanningProviderMode.Remote)
            {
                var access = _remoteAccess.Authorize();
                if (!access.Allowed)
                {
                    Volatile.Write(
                        ref _snapshot,
                        new PlanningTaskSnapshot(
                            Guid.NewGuid().ToString("N"),
                            PlanningTaskState.Failed,
                            provider.Name,
                            access.Message,
                            0,
                            null,
                            [],
                            null
                        )
                    );
                    // Publish runs after the direct write, so the denial is also traced and kept
                    // in history.
                    Publish(PlanningTaskState.Failed, Snapshot.Message);
                    return Snapshot;
                }
            }
            // Target, provider and dispatch baseline are set only once authorization has passed.
            _target = target;
            _provider = provider;
            _providerDispatchBaseline =
                provider is RemotePlanningProvider remoteInput
                    ? remoteInput.DispatchCount
                    : 0;
            _started = _clock.GetUtcNow();
            // Identity captured here is what ExecuteAsync later compares against.
            _accountIdentity = _remoteAccess.SessionIdentity;
            // Timings, diagnostics, adjustments, basis and typed input all start empty for each
            // task.
            lock (_phaseTimings) _phaseTimings.Clear();
            lock (_designDiagnostics) _designDiagnostics.Clear();
            _adjustments.Clear();
            _basis = [];
            _typedInput = null;
            // Hold the provided specification with this task so later
            // feasibility review cannot depend on transient UI history.
            Volatile.Write(ref _snapshot, new PlanningTaskSnapshot(
                Guid.NewGuid().ToString("N"), PlanningTaskState.Idle, provider.Name, "", 0, null,
                RevolveSheetTask.ReadShortRequest(input) is not null &&
                shaftSpecification is not null
                    ? [.. shaftSpecification] : [], null));
            // A short shaft request fails unless the specification stored in the snapshot is
            // complete. That specification is kept only when the input is such a short request.
            if (RevolveSheetTask.ReadShortRequest(input) is not null &&
                !RevolveSheetTask.HasCompleteSource(Snapshot.Messages))
            {
                Publish(
                    PlanningTaskState.Failed,
                    "当前对话没有可复用的完整轴类规格。请提供各段长径和所需特征后再出图。",
                    null,
                    [new("user", input)],
                    null,
                    "shaft_specification_required");
                return Snapshot;
            }
            // Only StartAsync cleans the input; AnswerAsync passes its answer through as typed.
            return await RequestAsync(Cleaned(input), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>去掉输入两端的引号等符号；只剩符号时保留原文。</summary>
    public static string Cleaned(string input)
    {
        // Trims whitespace, then the listed quote marks and separators from both ends, then
        // whitespace again. For example, "“M10”" becomes "M10".
        var trimmed = input.Trim().Trim('`', '\'', '"', '“', '”', '‘', '’', '、', '·').Trim();
        // Input made only of these marks trims to nothing, so the original string is returned.
        return trimmed is { Length: > 0 } ? trimmed : input;
    }

    /// <summary>
    /// Continues a blocked task only. In any other state, or when busy, the current snapshot comes
    /// back unchanged.
    /// </summary>
    public async Task<PlanningTaskSnapshot> AnswerAsync(string input, CancellationToken cancellationToken = default)
    {
        if (!await _gate.WaitAsync(0, cancellationToken))
            return Snapshot;
        try
        {
            if (Snapshot.State != PlanningTaskState.Blocked)
                return Snapshot;
            return await RequestAsync(input, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rule-based design path that never calls a model. The designer is picked in this order:
    /// program, gear, bolted joint, balloon order, bearing redesign, bearing part, new shaft, shaft
    /// redesign. A plan is then checked against a fresh CAD status and selection before it is
    /// marked Ready.
    /// </summary>
    private async Task<PlanningTaskSnapshot> DesignShaftAsync(
        CadStatus target, CadStatus current,
        CadSelectionSnapshot selected, PlanningMessage[] messages, int maximumSteps,
        CancellationToken token, IReadOnlyList<ParametricPartSnapshot>? parts = null,
        bool bearingPart = false, bool bearingRedesign = false,
        bool balloonOrder = false, bool gearPart = false,
        bool boltedJoint = false,
        Func<List<string>, PlanningReply>? program = null,
        string? programActivity = null)
    {
        // Progress text follows a similar flag order to pick the designer, with bearingPart
        // covering bearing redesigns too.
        if (program is not null)
            Activity(programActivity ?? "正在读取参数",
                "程序逐项读出句中的尺寸、孔和材料并出图，不调用大模型。", 3);
        else if (gearPart)
            Activity("正在读取齿轮参数", "程序逐项读出模数、齿数、螺旋角、齿宽、内孔、腹板等，按 GB/T 1356、GB/T 10095.1 计算并出图。", 3);
        else if (boltedJoint)
            Activity("正在读取装配参数", "程序读出底板、压板、螺栓规格和间距，按 GB/T 5782、GB/T 5277 选螺栓长度和通孔。", 3);
        else if (balloonOrder)
            Activity("正在按位置重排序号", "按 GB/T 4458.2 顺时针（或逆时针）顺次编号，明细表跟着改。", 3);
        else if (bearingPart)
            Activity("正在按规则设计套筒/端盖", "按 GB/T 276、GB/T 5868、GB/T 5277、GB/T 1184 和设计手册表11-10 计算结构尺寸、公差和粗糙度。", 3);
        else
            Activity(parts is null ? "正在按国标规则设计" : "正在按新条件重新设计", "按 GB/T 275、GB/T 5868、GB/T 1095 等规则计算各段尺寸、公差、粗糙度和几何公差。", 3);
        // Collects design-basis lines from the designers that take a basis list; the rest leave it
        // empty.
        var basis = new List<string>();
        var reply = program?.Invoke(_adjustments) ?? (
            gearPart ? GearPartRequest.Reply(messages, _adjustments, basis) : boltedJoint ? BoltedJointRequest.Reply(messages, _adjustments) : balloonOrder ? BalloonOrderRequest.Reply(messages) : bearingRedesign ? BearingPartRequest.Redesign(messages, parts ?? [], _adjustments, basis) : bearingPart ? BearingPartRequest.Reply(messages, parts, _adjustments, basis) : parts is null ? ShaftDesignRequest.Reply(messages, _adjustments, basis) :
            ShaftDesignRequest.Redesign(messages, parts, _adjustments, basis));
        _basis = [.. basis];
        // History adds the designer's reply as an assistant turn.
        var history = Array.AsReadOnly([.. messages, new PlanningMessage("assistant", reply.Message)]);
        OperationTrace.Record(
            OperationEvent.DesignChecked,
            null,
            null,
            reply.Kind == PlanningReplyKind.Plan
                ? OperationResult.Success
                : OperationResult.Failed);
        // A question blocks the task. The error code is chosen only from bearingRedesign,
        // bearingPart and whether parts were given.
        if (reply.Kind == PlanningReplyKind.Clarification)
        {
            Publish(PlanningTaskState.Blocked, reply.Message, null, history,
                null, bearingRedesign ? "bearing_redesign_target"
                    : bearingPart ? "bearing_part_input"
                    : parts is null
                        ? "shaft_design_input"
                        : "shaft_redesign_target");
            return Snapshot;
        }
        // Any reply kind other than plan or question fails the task as rejected.
        if (reply.Kind != PlanningReplyKind.Plan)
        {
            Publish(PlanningTaskState.Failed, reply.Message, null, history,
                null, "shaft_design_rejected");
            return Snapshot;
        }
        // CAD is read again after the design, waiting briefly if it is busy, so a document switch
        // or a lingering busy state stops the plan.
        var latest = await ReadReviewStatusAsync(target, token);
        if (latest.Document is { } document &&
            document.Id != current.Document?.Id)
        {
            Publish(PlanningTaskState.Failed, "规划期间切换了目标图纸，计划未提交。", null, history,
                null, "planning_document_changed");
            return Snapshot;
        }
        // Still busy after the wait, or no open document, fails the task as not ready.
        if (latest.Readiness != CadReadiness.Ready ||
            latest.Document is null)
        {
            Publish(PlanningTaskState.Failed,
                UserFailure.Present("cad_not_ready_after_planning", ""),
                null, history,
                null, "cad_not_ready_after_planning");
            return Snapshot;
        }
        // The selection is read again, and a change of the current layer or the layer count since
        // planning fails the task.
        var secondSelection = await _tools.ReadSelectionAsync(latest, token);
        if (!secondSelection.Success)
        {
            Publish(PlanningTaskState.Failed, "规划后上下文读取失败，未执行CAD修改。", null, history);
            return Snapshot;
        }
        var selectedAfter = ToolClient.DecodeSelection(secondSelection);
        if (selectedAfter.CurrentLayer != selected.CurrentLayer ||
            selectedAfter.LayerCount != selected.LayerCount)
        {
            Publish(PlanningTaskState.Failed, "规划期间图层发生变化，请重新发起。", null, history);
            return Snapshot;
        }
        // Strict review, so a standard-part mismatch fails instead of adding a note.
        var prepared = ReviewPlan(
            latest,
            reply.PlanJson,
            selectedAfter,
            maximumSteps,
            messages,
            false
        );
        // Ready carries the designer's message; a failure carries the user-facing text for its
        // error code.
        Publish(
            prepared.Ready ? PlanningTaskState.Ready : PlanningTaskState.Failed,
            prepared.Ready ? reply.Message : UserFailure.Present(prepared.ErrorCode, prepared.Message), prepared.Plan,
            history, null, prepared.ErrorCode);
        return Snapshot;
    }

    /// <summary>
    /// Runs only a Ready plan, after refusing a busy gate, a sheet workflow given anything other
    /// than one sheet.create step, and a changed remote identity. It publishes Executing, runs the
    /// plan, appends the basis and adjustment notes on success and maps the result to the final
    /// state.
    /// </summary>
    public async Task<ToolExecutionResult> ExecuteAsync(
        CancellationToken cancellationToken = default,
        Func<bool>? stopRequested = null,
        Action<int, int, string>? progress = null,
        Func<int, ToolExecutionResult, Task>? afterStep = null,
        Func<ToolPlan, CancellationToken, Task<ToolExecutionResult>>?
            sheetWorkflow = null
    )
    {
        if (!await _gate.WaitAsync(0, cancellationToken))
            return ToolExecutionResult.Failed(
                "task_busy",
                "任务正在处理。"
            );
        try
        {
            if (Snapshot.State != PlanningTaskState.Ready ||
                Snapshot.Plan is not { } plan)
            {
                return ToolExecutionResult.Failed(
                    "task_not_ready",
                    "没有可执行的待核对计划。"
                );
            }
            if (sheetWorkflow is not null &&
                (plan.Steps.Count != 1 ||
                plan.Step.ToolId != "drawing.sheet.create"))
            {
                return ToolExecutionResult.Failed(
                    "workflow_tool_not_allowed",
                    "该方案不能交给图纸工作流执行器。"
                );
            }
            // A remote plan is tied to the identity captured at start. A change fails the task
            // before any CAD step runs.
            if (_provider?.Mode == PlanningProviderMode.Remote &&
                _accountIdentity != _remoteAccess.SessionIdentity)
            {
                Publish(
                    PlanningTaskState.Failed,
                    "账号已变化，旧计划失效。"
                );
                return ToolExecutionResult.Failed(
                    "account_changed",
                    Snapshot.Message
                );
            }
            // Linking the stop source lets Cancel interrupt execution as well as planning.
            using var linked =
                CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    _taskStop.Token
                );
            using var operationScope = OperationTrace.Begin(Snapshot.Id);
            // Remembered so a later workflow resume can be matched to this task.
            if (sheetWorkflow is not null)
                _externalWorkflowId = Snapshot.Id;
            Publish(
                PlanningTaskState.Executing,
                "正在执行已核对的受控工具……"
            );
            try
            {
                // The runner receives a predicate that is true for non-remote providers, or while
                // the session identity is unchanged.
                var result = sheetWorkflow is null
                    ? await _runner.ExecuteAsync(
                        plan,
                        linked.Token,
                        () => _provider?.Mode != PlanningProviderMode.Remote ||
                            _accountIdentity == _remoteAccess.SessionIdentity,
                        stopRequested,
                        progress,
                        afterStep)
                    : await sheetWorkflow(plan, linked.Token);
                // The basis is appended only to successful results.
                if (result.Success &&
                    _basis.Length > 0)
                    result = result with
                    {
                        Message = result.Message + "\n设计依据：" +
                            string.Join("；", _basis)
                    };
                // Notes lose trailing stops and semicolons, blanks are dropped and duplicates
                // removed. For example, "a。" and "a" become one "a"; the notes are then joined by
                // full-width semicolons and end with a full stop.
                if (result.Success && _adjustments.Count > 0)
                    result = result with
                    {
                        Message = result.Message + "\n提醒：" +
                            string.Join(
                                "；",
                                _adjustments.Select(
                                    note => note.Trim().TrimEnd('。', '；', ';', '.')
                                ).Where(
                                    note => note.Length > 0
                                ).Distinct()
                            ) + "。"
                    };
                // Arrange runs last, over the message with both note blocks already appended.
                if (result.Success)
                    result = result with
                    {
                        Message = CompletionNotes.Arrange(result.Message)
                    };
                // workflow_unknown maps to Unknown and workflow_stopped to Stopped; every other
                // failure code maps to Failed.
                Publish(result.Success
                        ? PlanningTaskState.Completed
                        : result.ErrorCode == "workflow_unknown"
                            ? PlanningTaskState.Unknown
                            : result.ErrorCode == "workflow_stopped"
                                ? PlanningTaskState.Stopped
                                : PlanningTaskState.Failed,
                    result.Message);
                return result;
            }
            catch (Exception exception)
                when (exception is IOException or InvalidDataException or
                    OperationCanceledException or JsonException or
                    UnauthorizedAccessException)
            {
                // Only these exception types publish Unknown with a warning not to retry; the
                // exception is then rethrown. Other exceptions propagate without a state change
                // here.
                Publish(
                    PlanningTaskState.Unknown,
                    "结果未确认，请先检查图纸；不得自动重试。" +
                        exception.Message
                );
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    // Progress path only; no CAD write permitted from here.
    public void RecordWorkflowResume(WorkflowSnapshot workflow)
    {
        // Non-blocking: while another call holds the gate, the resume update is skipped.
        if (!_gate.Wait(0))
            return;
        try
        {
            // Both the remembered workflow id and the current task id must match the workflow, so
            // a resume from an older task is ignored.
            if (workflow.Id != _externalWorkflowId ||
                Snapshot.Id != workflow.Id)
                return;
            // Completed, Unknown and Stopped map to the matching task states; any other workflow
            // state is published as Failed.
            Publish(
                workflow.State == WorkflowState.Completed
                    ? PlanningTaskState.Completed
                    : workflow.State == WorkflowState.Unknown
                        ? PlanningTaskState.Unknown
                        : workflow.State == WorkflowState.Stopped
                            ? PlanningTaskState.Stopped
                            : PlanningTaskState.Failed,
                workflow.Summary);
        }
        finally
        {
            _gate.Release();
        }
    }
}
