/*
 * Connects a WorkflowRunner to the window and mirrors its snapshots into the drawing task, the
 * compact task panel, the buttons and the chat. AttachWorkflow unsubscribes any earlier runner and
 * prepares the compact panel. It adds the request and a ready notice once per workflow id, then
 * subscribes PresentWorkflow to Changed and presents the current snapshot at once. PresentWorkflow
 * ignores snapshots from other workflows or with an older revision, tracked in _workflowRevision,
 * which attach and detach reset to -1.
 */
using System.Text.Json;
using System.Windows;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    internal void AttachWorkflow(WorkflowRunner runner)
    {
        // Refuses while a plan is executing or planning or a workflow is busy, leaving the current
        // runner untouched.
        if (_executing || _planning || WorkflowBusy) throw new InvalidOperationException("已有任务处理中。");
        // Unsubscribes the old runner first so its later changes cannot reach PresentWorkflow.
        if (_workflowRunner is not null && _workflowObserver is not null) _workflowRunner.Changed -= _workflowObserver;
        ClearPendingPlan();
        // When the panel is already running for the same request text, it is reused. The old
        // runner is detached and the step list and stop flag are reset, rather than a new compact
        // task being started. WorkflowBusy was checked above, so DetachWorkflow does not throw
        // here.
        if (_compactTaskActive && _compactState?.Kind is CompactTaskKind.Running &&
            _compactRequest == runner.Definition.Request)
        {
            DetachWorkflow();
            _compactSteps.Clear();
            _stopAfterCurrentStep = false;
        }
        else
        {
            BeginCompactTask(runner.Definition.Request);
        }
        _workflowRunner = runner;
        // Reset to -1 so the first snapshot, at revision 0 or above, passes the ordering check.
        _workflowRevision = -1;
        _taskChatId = runner.Definition.Id;
        var conversation = CurrentLocalConversation();
        // Adds the user request only once per workflow id, so attaching the same workflow again
        // does not duplicate it.
        if (!conversation.Messages.Any(item => item.TaskId == _taskChatId && item.Role == "user"))
        {
            conversation.Messages.Add(new LocalChatEntry("user", runner.Definition.Request, _taskChatId, DateTimeOffset.Now));
        }
        // The ready notice is skipped when an assistant message for this task already starts with
        // the completed or to-be-continued prefix.
        if (!conversation.Messages.Any(item => item.TaskId == _taskChatId && item.Role == "assistant" &&
                (item.Content.StartsWith("任务已完成", StringComparison.Ordinal) ||
                 item.Content.StartsWith("任务待续", StringComparison.Ordinal))))
        {
            conversation.Messages.Add(new LocalChatEntry("assistant", "任务已准备。", _taskChatId, DateTimeOffset.Now));
        }
        // The delegate is stored so the same instance can be removed later; a new lambda would not
        // unsubscribe.
        _workflowObserver = new WorkflowBinding { window = this, runner = runner }.OnWorkflowSnapshot;
        runner.Changed += _workflowObserver;
        PresentWorkflow(runner.Snapshot);
    }

    private void DetachWorkflow()
    {
        if (WorkflowBusy) throw new InvalidOperationException("工作流尚在执行，请先停止。");
        if (_workflowRunner is not null && _workflowObserver is not null) _workflowRunner.Changed -= _workflowObserver;
        _workflowRunner = null;
        _workflowObserver = null;
        _workflowRevision = -1;
        _sheetWorkflowPlan = null;
    }

    private void PresentWorkflow(WorkflowSnapshot snapshot)
    {
        // An equal revision is still accepted, so the same snapshot may be presented twice; e.g.
        // with _workflowRevision at 4, revision 3 is dropped and 4 is shown again.
        if (_workflowRunner is null || snapshot.Id != _workflowRunner.Definition.Id || snapshot.Revision < _workflowRevision) return;
        _workflowRevision = snapshot.Revision;
        // A new DrawingTask is made when none exists, or when the workflow runs again after the
        // previous task reached a terminal status.
        if (_drawingTask is null ||
            (snapshot.State == WorkflowState.Running && DrawingTask.Terminal(_drawingTask.Snapshot.Status)))
        {
            _drawingTask = new DrawingTask(snapshot.Request);
        }
        _drawingTask.BindPlan(snapshot.Id);
        _taskChatId = snapshot.Id;
        // The target is set only when a sheet workflow plan exists; otherwise the task keeps any
        // target it had.
        if (_sheetWorkflowPlan is not null)
        {
            _drawingTask.SetTarget(new DrawingTaskTarget(
                _sheetWorkflowPlan.ProcessId,
                _sheetWorkflowPlan.SessionId,
                _sheetWorkflowPlan.DocumentId,
                _sheetWorkflowPlan.DocumentName));
        }
        // Rebuilds every step line in definition order, outcome then stage, as "outcome · stage ·
        // label" plus the stage message when it has one.
        _compactSteps.Clear();
        foreach (var outcome in _workflowRunner.Definition.Outcomes)
        {
            foreach (var stage in outcome.Stages)
            {
                // Single throws if the snapshot lacks a defined stage or has it twice.
                var record = snapshot.Stages.Single(item => item.Id == stage.Id);
                var label = record.State switch
                {
                    WorkflowStageState.Completed => "✓ 已完成",
                    WorkflowStageState.Running => "● 执行中",
                    WorkflowStageState.NeedsInput => "等待补充",
                    WorkflowStageState.Unknown => "结果待核对",
                    WorkflowStageState.Failed => "未完成",
                    WorkflowStageState.Blocked => "已暂停",
                    WorkflowStageState.Cancelled => "已停止",
                    _ => "待执行"
                };
                _compactSteps.Add($"{outcome.Name} · {stage.Name} · {label}" +
                    (string.IsNullOrWhiteSpace(record.Message) ? "" : " · " + record.Message));
            }
        }
        // Pending and any unlisted state map to Draft.
        var compactStatus = snapshot.State switch
        {
            WorkflowState.Completed => DrawingTaskStatus.Succeeded,
            WorkflowState.NeedsInput => DrawingTaskStatus.NeedsInput,
            WorkflowState.Unknown => DrawingTaskStatus.Unknown,
            WorkflowState.Blocked => DrawingTaskStatus.Failed,
            WorkflowState.Stopped => DrawingTaskStatus.Cancelled,
            WorkflowState.Partial => DrawingTaskStatus.Paused,
            WorkflowState.Running => DrawingTaskStatus.Drawing,
            _ => DrawingTaskStatus.Draft
        };
        _drawingTask.Update(compactStatus, snapshot.Summary);
        _outcomeUnknown = snapshot.State == WorkflowState.Unknown;
        _compactTaskActive = snapshot.State == WorkflowState.Running;
        // Failed, uncertain, paused and cancelled all show as Attention.
        var compactKind = snapshot.State switch
        {
            WorkflowState.Completed => CompactTaskKind.Success,
            WorkflowState.NeedsInput => CompactTaskKind.Question,
            WorkflowState.Running => CompactTaskKind.Running,
            WorkflowState.Ready => CompactTaskKind.Information,
            _ => CompactTaskKind.Attention
        };
        var compactTitle = snapshot.State == WorkflowState.Running
            ? "正在执行制图任务"
            : snapshot.State == WorkflowState.Completed
                ? "任务已完成"
                : "任务状态";
        var compactMessage = snapshot.Summary;
        var compactOutcome = snapshot.Summary;
        var compactDetails = snapshot.State == WorkflowState.Running;
        var compactControls = false;
        var compactUnknown = false;
        var compactCanResume = CanResumeSheetWorkflow;
        // Progress is completed stages over all stages, e.g. 2 of 5.
        var completed = snapshot.Stages.Count(stage => stage.State == WorkflowStageState.Completed);
        var total = snapshot.Stages.Count;
        // Expanded when not running, so the final or waiting state is shown open.
        ShowCompactTask(new CompactTaskState(
            compactKind, compactTitle, compactMessage, compactOutcome, compactDetails,
            null, compactControls, null, null, compactUnknown, compactCanResume, null, completed, total), immediate: snapshot.State != WorkflowState.Running);
        PreparePlanButton.IsEnabled = snapshot.State != WorkflowState.Running;
        CancelCloudTaskButton.IsEnabled = snapshot.State == WorkflowState.Running;
        SetTaskState(snapshot.Summary);
        // Saves at once when the workflow is not running, instead of waiting for a scheduled save.
        if (snapshot.State != WorkflowState.Running) SaveLocalWorkspace();
    }
}
