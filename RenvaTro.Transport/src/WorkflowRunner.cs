/*
 * Runs the stages of a drawing plan through an executor one at a time, keeping per-stage records,
 * produced objects, supplied inputs and a numbered event log that together form a snapshot
 * checkpoint. SetInput, RunAsync and ReconcileAsync each take a non-blocking gate, so only one of
 * them works at a time and a competing call is refused rather than queued. RunAsync checks inputs,
 * runs a preflight and then runs each stage once its dependencies are complete. It checks every
 * result against the stage's declared outputs before accepting it. Restore rebuilds a runner from
 * a snapshot, and a stage that was running when the snapshot was taken becomes Unknown. Only
 * ReconcileAsync resolves an Unknown stage, by inspecting live evidence.
 */
using RenvaTro.Domain;
using System.Text.Json;

namespace RenvaTro.Transport;

/// <summary>Serialised checkpointed executor.</summary>
public sealed class WorkflowRunner
{
    private readonly DrawingWorkflow _plan;
    private readonly IWorkflowExecutor _executor;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Shared by SetInput, RunAsync and ReconcileAsync; all three enter with a zero timeout, so a
    /// second caller fails immediately instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by stage id across all outcomes; records are immutable and replaced through
    /// with-expressions, never edited in place.
    /// </summary>
    private readonly Dictionary<string, WorkflowStageRecord> _stages = new(StringComparer.Ordinal);
    /// <summary>
    /// Objects accepted by AcceptEvidence, keyed by object id; an id may be accepted once only,
    /// which makes a second acceptance fail.
    /// </summary>
    private readonly Dictionary<string, WorkflowObject> _objects = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonElement> _inputs = new(StringComparer.Ordinal);
    private readonly List<WorkflowEvent> _events = [];
    private WorkflowSnapshot _snapshot;
    /// <summary>
    /// These are ints rather than bools so they can be used with Interlocked and Volatile; 1 means
    /// set.
    /// </summary>
    private int _running;
    private int _stop;
    /// <summary>
    /// Incremented by each Publish and carried into every snapshot, so observers can order
    /// snapshots; Restore continues from the saved value.
    /// </summary>
    private long _revision;
    public event Action<WorkflowSnapshot>? Changed;
    public bool IsRunning => Volatile.Read(ref _running) == 1;
    public DrawingWorkflow Definition => _plan;
    public WorkflowSnapshot Snapshot => Volatile.Read(ref _snapshot);

    public WorkflowRunner(DrawingWorkflow plan, IWorkflowExecutor executor, TimeProvider? clock = null)
    {
        _plan = plan; _executor = executor; _clock = clock ?? TimeProvider.System;
        // Dictionary.Add throws if two stages anywhere in the plan share an id, so stage ids must
        // be unique across outcomes.
        foreach (var stage in plan.Outcomes.SelectMany(o => o.Stages))
            _stages.Add(stage.Id, new(stage.Id, WorkflowStageState.Pending, 0, "", [], null));
        // Built directly, not through Publish, so construction raises no Changed event and leaves
        // the revision at 0.
        _snapshot = BuildSnapshot(WorkflowState.Ready, "待执行");
    }

    /// <summary>Requests cooperative stop between explicitly checkpointed stages.</summary>
    public void RequestStop()
    {
        // RunAsync clears the flag when it starts, so a request made while nothing is running
        // would have no effect anyway; it is only read between stages.
        if (IsRunning) Interlocked.Exchange(ref _stop, 1);
    }

    /// <summary>Stores a missing argument in current session only; never invents it.</summary>
    public void SetInput(string key, JsonElement value)
    {
        // Wait(0) fails while a run or reconcile holds the gate, so inputs never change under an
        // executing stage.
        if (!_gate.Wait(0)) throw new InvalidOperationException("任务执行中不能更改参数。");
        try
        {
            // A key is accepted only if some stage requires it, or an executor earlier reported it
            // missing, or a stage recorded it as used.
            if (!_plan.Outcomes.SelectMany(o => o.Stages).Any(s => s.RequiredInputs?.Contains(key) == true || _stages[s.Id].MissingInputs.Contains(key) || _stages[s.Id].UsedInputs?.Contains(key) == true)) throw new ArgumentException("未声明的补充参数。");
            if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || value.GetRawText().Length > 16_384) throw new ArgumentException("补充参数为空或过长。");
            // Resending an identical value is allowed, but a different value for a key that a
            // Completed stage used is refused, because that stage's drawing would no longer match
            // the inputs.
            if (_inputs.TryGetValue(key, out var previous) && previous.GetRawText() != value.GetRawText() &&
                _stages.Values.Any(s => s.UsedInputs?.Contains(key) == true && s.State == WorkflowStageState.Completed)) throw new InvalidOperationException("该参数已用于完成的阶段，请新建任务修改，不能静默续做。");
            // Clone detaches the element from the caller's JsonDocument, so the stored value
            // outlives it.
            _inputs[key] = value.Clone();
            Publish(Snapshot.State, "补充信息已保存；尚未继续执行。");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the published snapshot in every normal path; only an ArgumentException can escape,
    /// and only when no stage is Unknown.
    /// </summary>
    public async Task<WorkflowSnapshot> RunAsync(IReadOnlyCollection<string>? selectedOutcomes = null, bool continueIndependent = true, CancellationToken token = default)
    {
        // The token only affects the wait; a busy gate throws rather than waiting.
        if (!await _gate.WaitAsync(0, token)) throw new InvalidOperationException("已有工作流执行中，未重复提交。");
        Interlocked.Exchange(ref _running, 1); Interlocked.Exchange(ref _stop, 0);
        try
        {
            var selected = _plan.Outcomes.Where(o => selectedOutcomes is null || selectedOutcomes.Contains(o.Id)).ToArray();
            // An unknown outcome id throws here, but the throw lands in the general catch below,
            // which rethrows it only when no stage is Unknown.
            if (selected.Length == 0 || selectedOutcomes?.Any(id => !_plan.Outcomes.Any(o => o.Id == id)) == true) throw new ArgumentException("选择的成果不存在。");
            // A fully completed selection is not executed again; it is only verified, so calling
            // RunAsync after a failed verification re-checks without redrawing.
            if (selected.All(o => o.Stages.All(s => _stages[s.Id].State == WorkflowStageState.Completed))) return await VerifyCompletedAsync(selected, token);
            // Any Unknown stage in the selection stops the run before anything is sent, because
            // resending could duplicate geometry whose commit is unconfirmed.
            if (selected.Any(o => o.Stages.Any(s => _stages[s.Id].State == WorkflowStageState.Unknown))) return Publish(WorkflowState.Unknown, "有阶段结果尚未确认，请先核对图纸；不会自动重发。");
            foreach (var outcome in selected) foreach (var stage in outcome.Stages)
            {
                if (_stages[stage.Id].State == WorkflowStageState.Completed) continue;
                // Declared inputs are merged with those the executor reported missing earlier. For
                // example, required "scale" plus earlier-missing "layer" with only "scale"
                // supplied gives missing = ["layer"].
                var missing = (stage.RequiredInputs ?? []).Concat(_stages[stage.Id].MissingInputs).Distinct(StringComparer.Ordinal).Where(k => !_inputs.ContainsKey(k)).ToArray();
                // All stages are checked for inputs before any stage runs, so a run never stops
                // for input partway through.
                if (missing.Length > 0) { _stages[stage.Id] = _stages[stage.Id] with { State = WorkflowStageState.NeedsInput, MissingInputs = Array.AsReadOnly(_stages[stage.Id].MissingInputs.Union(missing, StringComparer.Ordinal).ToArray()), Message = "请补充：" + string.Join("、", missing) }; return Publish(WorkflowState.NeedsInput, _stages[stage.Id].Message + "。本次尚未继续绘图。"); }
            }
            Publish(WorkflowState.Running, "正在核对图纸、参数与可用工具；尚未绘图。");
            // Preflight sees the whole plan, the selected outcomes and a copy of the inputs; a
            // refusal returns Blocked with no stage touched.
            var check = await _executor.PreflightAsync(_plan, Array.AsReadOnly(selected), InputSnapshot(), token);
            if (!check.Allowed) return Publish(WorkflowState.Blocked, check.Message);
            foreach (var outcome in selected)
            {
                var remaining = outcome.Stages.Where(s => _stages[s.Id].State != WorkflowStageState.Completed).ToList();
                var failed = false;
                while (remaining.Count > 0)
                {
                    if (Volatile.Read(ref _stop) != 0 || token.IsCancellationRequested) return Publish(WorkflowState.Stopped, "已停止，当前已完成成果保留；后续阶段尚未发送。");
                    // Picks the first remaining stage, in declared order, whose dependencies are
                    // Completed; dependencies may belong to another outcome.
                    var stage = remaining.FirstOrDefault(s => s.DependsOn.All(d => _stages[d].State == WorkflowStageState.Completed));
                    // No runnable stage remains, for example when a dependency lives in a later
                    // outcome; the rest stay as they are and the outcome is not counted as failed.
                    if (stage is null) break;
                    // Validation runs before each stage against the outcome's current objects, so
                    // a changed drawing blocks the next send.
                    var ready = await _executor.ValidateAsync(outcome, ObjectSnapshot(outcome), token);
                    if (!ready.Allowed) { _stages[stage.Id] = _stages[stage.Id] with { State = WorkflowStageState.Blocked, Message = ready.Message }; Record(stage.Id, "blocked", ready.Message); failed = true; break; }
                    // Checked again because validation awaited, and a stop may have arrived during
                    // it.
                    if (Volatile.Read(ref _stop) != 0 || token.IsCancellationRequested) return Publish(WorkflowState.Stopped, "已停止，下一阶段未发送。");
                    var request = Request(outcome, stage);
                    // Inputs are recorded as used before the call, so SetInput will guard them
                    // once the stage completes.
                    _stages[stage.Id] = _stages[stage.Id] with { State = WorkflowStageState.Running, Attempts = _stages[stage.Id].Attempts + 1, Message = "正在执行", UsedInputs = Array.AsReadOnly((stage.RequiredInputs ?? []).Concat(_stages[stage.Id].MissingInputs).Distinct(StringComparer.Ordinal).ToArray()) };
                    Record(stage.Id, "started", stage.Name);
                    Publish(WorkflowState.Running, outcome.Name + " · 正在" + stage.Name);
                    WorkflowStageResult outcomeResult;
                    try { outcomeResult = await _executor.ExecuteAsync(request, token); }
                    catch (Exception) { outcomeResult = new(WorkflowResultKind.Unknown, "阶段执行回执未确认，请检查图纸；不会自动重发。", null, null, false, null); }
                    // Objects returned without a Completed result mean something may have been
                    // drawn, so the stage is treated as Unknown rather than Failed.
                    if (outcomeResult.Kind != WorkflowResultKind.Completed && outcomeResult.Objects?.Count > 0) outcomeResult = new(WorkflowResultKind.Unknown, "阶段返回了对象但未确认提交状态，请核对图纸；不会重发。", null, null, false, null);
                    // A NeedsInput result must name at least one usable key (non-blank, at most
                    // 128 characters, no control characters); otherwise the stage counts as not
                    // applied, which leads to Failed.
                    if (outcomeResult.Kind == WorkflowResultKind.NeedsInput && (outcomeResult.MissingInputs is null || outcomeResult.MissingInputs.Count == 0 || outcomeResult.MissingInputs.Any(k => string.IsNullOrWhiteSpace(k) || k.Length > 128 || k.Any(char.IsControl)))) outcomeResult = new(WorkflowResultKind.NotApplied, "执行器未提供有效补充参数说明，本阶段未执行。", null, null, false, null);
                    // AcceptEvidence adds the objects to _objects only when every check passes; on
                    // rejection the stage becomes Unknown with its message.
                    if (outcomeResult.Kind == WorkflowResultKind.Completed && !AcceptEvidence(outcome, stage, outcomeResult, out var evidenceError)) outcomeResult = new(WorkflowResultKind.Unknown, evidenceError, null, null, false, null);
                    if (outcomeResult.Kind == WorkflowResultKind.Completed)
                    {
                        _stages[stage.Id] = _stages[stage.Id] with { State = WorkflowStageState.Completed, MissingInputs = [], Message = outcomeResult.Message };
                        Record(stage.Id, "completed", outcomeResult.RefreshCompleted ? outcomeResult.Message : outcomeResult.Message + "（显示刷新尚未确认）");
                        Publish(WorkflowState.Running, outcome.Name + " · " + stage.Name + "已完成");
                        remaining.Remove(stage);
                        continue;
                    }
                    // NotApplied maps to Failed and NeedsInput to NeedsInput; every other kind
                    // maps to Unknown.
                    var final = outcomeResult.Kind switch { WorkflowResultKind.NotApplied => WorkflowStageState.Failed, WorkflowResultKind.NeedsInput => WorkflowStageState.NeedsInput, _ => WorkflowStageState.Unknown };
                    // The reported missing keys are kept so the next run's input check, and
                    // SetInput, recognise them.
                    _stages[stage.Id] = _stages[stage.Id] with { State = final, Message = outcomeResult.Message, MissingInputs = Array.AsReadOnly((outcomeResult.MissingInputs ?? []).ToArray()) };
                    Record(stage.Id, final.ToString(), outcomeResult.Message);
                    failed = true;
                    break;
                }
                if (failed)
                {
                    // Pending stages, and stages paused this way before, are marked with the pause
                    // message. The failed stage keeps its own state because its message differs,
                    // and Summary skips the pause message when choosing what to report.
                    foreach (var stage in remaining.Where(s => _stages[s.Id].State == WorkflowStageState.Pending || _stages[s.Id].State == WorkflowStageState.Blocked && _stages[s.Id].Message == "本成果暂停；本阶段未发送。")) _stages[stage.Id] = _stages[stage.Id] with { State = WorkflowStageState.Blocked, Message = "本成果暂停；本阶段未发送。" };
                    // When continueIndependent is false, one failed outcome stops all later
                    // selected outcomes.
                    if (!continueIndependent) break;
                }
            }
            // Aggregate looks at every stage in the plan, not just the selection, so verification
            // runs only when the whole plan is complete.
            return Aggregate() == WorkflowState.Completed ? await VerifyCompletedAsync(selected, token) : Publish(Aggregate(), Summary());
        }
        catch (OperationCanceledException) { return Publish(WorkflowState.Stopped, "已停止；未确认的执行结果不会自动重发。"); }
        catch (Exception ex)
        {
            // Reached for failures outside the executor call itself, such as a missing object
            // input in Request; a stage left Running may already have been sent, so it becomes
            // Unknown.
            foreach (var stage in _stages.Values.Where(s => s.State == WorkflowStageState.Running).ToArray())
            {
                _stages[stage.Id] = stage with { State = WorkflowStageState.Unknown, Message = "执行回执无法核实，请检查图纸；不会自动重发。" };
                Record(stage.Id, nameof(WorkflowState.Unknown), _stages[stage.Id].Message);
            }
            if (_stages.Values.Any(s => s.State == WorkflowStageState.Unknown)) return Publish(WorkflowState.Unknown, Summary());
            // ArgumentException is rethrown only when nothing is Unknown; otherwise the Unknown
            // snapshot above takes precedence.
            if (ex is ArgumentException) throw;
            return Publish(WorkflowState.Blocked, "工作流检查未完成，未发送后续阶段。请核对连接和任务资料。");
        }
        finally { Interlocked.Exchange(ref _running, 0); _gate.Release(); }
    }

    public static WorkflowRunner Restore(DrawingWorkflow plan, IWorkflowExecutor executor, WorkflowSnapshot checkpoint, TimeProvider? clock = null)
    {
        // Null collections or null entries are refused before any field is read.
        if (checkpoint.Stages is null || checkpoint.Objects is null || checkpoint.Events is null || checkpoint.Inputs is null || checkpoint.Stages.Any(s => s is null || s.MissingInputs is null) || checkpoint.Objects.Any(o => o is null) || checkpoint.Events.Any(e => e is null)) throw new ArgumentException("执行记录不完整，不能恢复。");
        // The checkpoint must belong to the same plan and fingerprint at schema 1, with exactly
        // one record per plan stage, no duplicates, defined states and non-negative attempts.
        if (checkpoint.SchemaVersion != 1 || checkpoint.Id != plan.Id || checkpoint.Fingerprint != plan.Fingerprint ||
            checkpoint.Stages.Count != plan.Outcomes.Sum(o => o.Stages.Count) || checkpoint.Stages.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != checkpoint.Stages.Count ||
            checkpoint.Stages.Any(s => plan.Outcomes.SelectMany(o => o.Stages).All(d => d.Id != s.Id) || s.Attempts < 0 || !Enum.IsDefined(s.State))) throw new ArgumentException("执行记录与任务定义不一致，不能恢复。");
        // The constructor seeds every stage as Pending; those records are then replaced from the
        // checkpoint.
        var runner = new WorkflowRunner(plan, executor, clock);
        runner._revision = checkpoint.Revision;
        foreach (var stage in checkpoint.Stages)
            // A stage that was running when the checkpoint was taken is never auto-advanced.
            runner._stages[stage.Id] = stage with { State = stage.State == WorkflowStageState.Running ? WorkflowStageState.Unknown : stage.State, MissingInputs = Array.AsReadOnly(stage.MissingInputs.ToArray()), UsedInputs = Array.AsReadOnly((stage.UsedInputs ?? []).ToArray()) };
        // A Completed stage whose dependency is not Completed cannot arise from RunAsync's order,
        // so such a checkpoint is refused.
        foreach (var stage in plan.Outcomes.SelectMany(o => o.Stages)) if (runner._stages[stage.Id].State == WorkflowStageState.Completed) {
            if (stage.DependsOn.Any(id => runner._stages[id].State != WorkflowStageState.Completed)) throw new ArgumentException("完成阶段的前置记录不一致，不能恢复。"); }
        foreach (var outcome in plan.Outcomes) foreach (var stage in outcome.Stages)
        {
            // Objects are assigned to a stage by matching output ids.
            var objects = checkpoint.Objects.Where(obj => stage.Outputs.Any(output => output.Id == obj.Id)).ToArray();
            if (runner._stages[stage.Id].State == WorkflowStageState.Completed)
            {
                // Re-running AcceptEvidence both checks the saved objects and repopulates
                // _objects; the refresh flag plays no part in the check.
                if (!runner.AcceptEvidence(outcome, stage, new(WorkflowResultKind.Completed, "恢复证据", objects, null, false, null), out var error)) throw new ArgumentException("完成对象证据缺失或被更改，不能恢复。");
            }
            else if (objects.Length > 0) throw new ArgumentException("未完成阶段含不一致的对象记录。");
        }
        // Any saved object not claimed by a completed stage leaves the counts unequal.
        if (runner._objects.Count != checkpoint.Objects.Count) throw new ArgumentException("执行记录含未声明对象。");
        // Event numbers must run 1, 2, 3 … in order, which matches how Record numbers them, and
        // each must name a known stage.
        if (checkpoint.Events.Select((e, i) => e.Number).Where((n, i) => n != i + 1).Any() || checkpoint.Events.Any(e => !runner._stages.ContainsKey(e.StageId))) throw new ArgumentException("执行事件序列无效。");
        runner._events.AddRange(checkpoint.Events);
        // Saved inputs face the same key, null and size rules as SetInput, judged against the
        // restored used and missing lists.
        foreach (var input in checkpoint.Inputs) if (!plan.Outcomes.SelectMany(o => o.Stages).Any(s => (s.RequiredInputs?.Contains(input.Key) == true || runner._stages[s.Id].UsedInputs?.Contains(input.Key) == true || runner._stages[s.Id].MissingInputs.Contains(input.Key))) || input.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || input.Value.GetRawText().Length > 16_384) throw new ArgumentException("恢复参数无效。");
            else runner._inputs.Add(input.Key, input.Value.Clone());
        // Assigned directly rather than published, so restoring raises no Changed event and keeps
        // the saved revision.
        runner._snapshot = runner.BuildSnapshot(runner.Aggregate(), "已恢复执行记录；续做前将重新核验图纸与对象。");
        return runner;
    }

    /// <summary>Reconciles a prior commit-unknown stage by current live evidence only.</summary>
    public async Task<WorkflowSnapshot> ReconcileAsync(string stageId, CancellationToken token = default)
    {
        if (!await _gate.WaitAsync(0, token)) throw new InvalidOperationException("任务处理中，不能核对结果。");
        try
        {
            // Single throws if the id matches no stage, or matches a stage in more than one
            // outcome.
            var outcome = _plan.Outcomes.Single(o => o.Stages.Any(s => s.Id == stageId));
            var stage = outcome.Stages.Single(s => s.Id == stageId);
            if (_stages[stageId].State != WorkflowStageState.Unknown) throw new InvalidOperationException("只有未知结果需要核对。");
            var ready = await _executor.ValidateAsync(outcome, ObjectSnapshot(outcome), token);
            // If validation fails, the stage stays Unknown and nothing is inspected.
            if (!ready.Allowed) return Publish(WorkflowState.Unknown, ready.Message);
            var inspection = await _executor.InspectAsync(Request(outcome, stage), token);
            // Accepting the evidence also registers the objects, exactly as a normal completion
            // would.
            if (inspection.Kind == WorkflowInspectionKind.Committed && inspection.Evidence is { Kind: WorkflowResultKind.Completed } evidence && AcceptEvidence(outcome, stage, evidence, out _)) _stages[stageId] = _stages[stageId] with { State = WorkflowStageState.Completed, Message = "已核实阶段提交。" };
            else if (inspection.Kind == WorkflowInspectionKind.NotApplied) _stages[stageId] = _stages[stageId] with { State = WorkflowStageState.Pending, Message = "已核实未执行；可以明确续做。" };
            else return Publish(WorkflowState.Unknown, "仍无法确定结果，请检查图纸；不会重发。");
            Record(stageId, "inspected", _stages[stageId].Message);
            // Verification covers all outcomes of the plan, not a selection.
            return Aggregate() == WorkflowState.Completed ? await VerifyCompletedAsync(_plan.Outcomes, token) : Publish(Aggregate(), Summary());
        }
        finally { _gate.Release(); }
    }

    private bool AcceptEvidence(WorkflowOutcome outcome, WorkflowStage stage, WorkflowStageResult result, out string error)
    {
        // Preset because every rejection path below returns the same message.
        error = "阶段输出与预期对象不一致，结果待核对；不会重发。";
        var objects = result.Objects ?? [];
        // The result must have one object per declared output with no repeated ids. For example,
        // outputs [a, b] returned as [a, a] give a distinct count of 1, not 2, and are rejected.
        if (objects.Count != stage.Outputs.Count || objects.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() != objects.Count) return false;
        // Each object must match a declared output id and kind, belong to the outcome's target,
        // carry a version and only valid handles, and not already be registered.
        foreach (var obj in objects) if (obj is null || stage.Outputs.All(o => o.Id != obj.Id || o.Kind != obj.Kind) || obj.Target != outcome.Target || string.IsNullOrWhiteSpace(obj.Version) || obj.Handles is null || obj.Handles.Any(h => !ExtendedDrawingTools.ValidHandle(h)) || _objects.ContainsKey(obj.Id)) return false;
        // Objects are added only after every one has passed, so a rejected result leaves _objects
        // unchanged; handles are copied into a read-only array.
        foreach (var obj in objects) _objects.Add(obj.Id, obj with { Handles = Array.AsReadOnly(obj.Handles.ToArray()) });
        return true;
    }

    /// <summary>
    /// The dictionary indexer throws if a declared object input has not been registered yet.
    /// </summary>
    private WorkflowStageRequest Request(WorkflowOutcome outcome, WorkflowStage stage) => new(outcome, stage, new System.Collections.ObjectModel.ReadOnlyDictionary<string, WorkflowObject>(stage.ObjectInputs.ToDictionary(k => k, k => _objects[k])), InputSnapshot());

    private async Task<WorkflowSnapshot> VerifyCompletedAsync(IReadOnlyList<WorkflowOutcome> outcomes, CancellationToken token)
    {
        var verified = false;
        foreach (var outcome in outcomes)
        {
            WorkflowCheck check;
            try { check = await _executor.VerifyCompletedAsync(outcome, ObjectSnapshot(outcome), token); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or InvalidDataException) { check = new(false, "最终成果核验暂时无法连接CAD，请恢复连接后再核验。", null); }
            // The first failing outcome ends verification with Blocked, although every stage stays
            // Completed.
            if (!check.Allowed) return Publish(WorkflowState.Blocked, "绘图步骤已提交，但最终核验未通过：" + check.Message + " 已生成内容保留；再次核验不会重画。");
            // An empty message counts as a silent pass, so no event is recorded for it.
            if (check.Message.Length > 0) { verified = true; Record(outcome.Stages.Last().Id, "verified", check.Message); }
        }
        return Publish(Aggregate(), Summary() + (verified ? " 成果已核验。" : ""));
    }

    /// <summary>
    /// Filtered by target only, so outcomes that share a target see each other's objects.
    /// </summary>
    private IReadOnlyList<WorkflowObject> ObjectSnapshot(WorkflowOutcome outcome) => Array.AsReadOnly(_objects.Values.Where(o => o.Target == outcome.Target).ToArray());
    /// <summary>
    /// Each call gives a fresh cloned copy, so executors and snapshots cannot alter the runner's
    /// inputs.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement> InputSnapshot() => new System.Collections.ObjectModel.ReadOnlyDictionary<string, JsonElement>(_inputs.ToDictionary(p => p.Key, p => p.Value.Clone()));
    /// <summary>
    /// The leading 1 is the schema version that Restore requires.
    /// </summary>
    private WorkflowSnapshot BuildSnapshot(WorkflowState state, string summary) => new(1, _plan.Id, _plan.Request, _plan.Fingerprint, state, summary, Array.AsReadOnly(_stages.Values.ToArray()), Array.AsReadOnly(_objects.Values.ToArray()), Array.AsReadOnly(_events.ToArray()), InputSnapshot(), _revision);
    private WorkflowSnapshot Publish(WorkflowState state, string summary)
    {
        _revision++; var snapshot = BuildSnapshot(state, summary); Volatile.Write(ref _snapshot, snapshot);
        // Each subscriber is called separately and its exceptions are swallowed, so one handler
        // cannot stop the others or the run; handlers run synchronously while the gate is held.
        var changed = Changed; if (changed is not null) foreach (var subscriber in changed.GetInvocationList().Cast<Action<WorkflowSnapshot>>()) { try { subscriber(snapshot); } catch (Exception) { } }
        return snapshot;
    }
    /// <summary>
    /// Numbers continue from the count, so restored events keep the sequence unbroken.
    /// </summary>
    private void Record(string stage, string kind, string message) => _events.Add(new(_events.Count + 1, stage, kind, message, _clock.GetUtcNow()));
    /// <summary>
    /// Precedence is Unknown, then all Completed, then NeedsInput, then Blocked when nothing is
    /// completed, else Partial. For example, Completed, Failed and Blocked stages give Partial;
    /// Failed and Pending alone give Blocked.
    /// </summary>
    private WorkflowState Aggregate() => _stages.Values.Any(s => s.State == WorkflowStageState.Unknown) ? WorkflowState.Unknown : _stages.Values.All(s => s.State == WorkflowStageState.Completed) ? WorkflowState.Completed : _stages.Values.Any(s => s.State == WorkflowStageState.NeedsInput) ? WorkflowState.NeedsInput : !_stages.Values.Any(s => s.State == WorkflowStageState.Completed) ? WorkflowState.Blocked : WorkflowState.Partial;
    /// <summary>
    /// Reports the first stage needing attention, skipping stages only paused behind another
    /// stage's failure.
    /// </summary>
    private string Summary() { var done = _stages.Values.Count(s => s.State == WorkflowStageState.Completed); var current = _stages.Values.FirstOrDefault(s => s.State is WorkflowStageState.NeedsInput or WorkflowStageState.Failed or WorkflowStageState.Blocked or WorkflowStageState.Unknown && s.Message is not "本成果暂停；本阶段未发送。"); return $"已完成 {done}/{_stages.Count} 个阶段。" + (current is null ? "" : current.Message); }
}
