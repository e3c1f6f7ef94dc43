/*
 * Drives the compact view of a single drawing task, from the typed request to its result.
 * BeginCompactTask resets the per-task fields and creates or reuses a DrawingTask. Every later
 * update then goes through ShowCompactTask, which turns the compact kind into a DrawingTaskStatus,
 * rewrites the step lines and adds follow and undo info. It then pushes the state to the task
 * chat, the mini bar and the tray. Planning snapshots reach that same path through
 * DisplayConversation and PresentCompactConversation, and the stop and cancel handlers pick a
 * gentler or harder stop depending on what is busy.
 */
using System.Windows;
using System.Windows.Controls;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Must run before updates for a new request, because it clears the steps, the notification
    /// flag and the view-follow fields that ShowCompactTask reads.
    /// </summary>
    private void BeginCompactTask(string request)
    {
        DetachWorkflow();
        _compactTaskActive = true;
        _stopAfterCurrentStep = false;
        _compactRequest = request;
        _taskActivityStarted = DateTimeOffset.UtcNow;
        // The existing task is kept only when a held plan belongs to it, so confirming a reviewed
        // plan continues the same task id instead of starting another.
        if (_pendingPlan is null || _drawingTask?.Snapshot.PlanId != _pendingPlan.Id)
        {
            _drawingTask = new DrawingTask(request);
        }

        // The chat id is taken from the task snapshot before the trace is recorded, so the
        // TaskStarted entry carries the id that later updates use.
        _taskChatId = _drawingTask.Snapshot.Id;
        OperationTrace.Record(OperationEvent.TaskStarted, null, null, OperationResult.None, 0, null, null, null, null, false, null,
            _taskChatId, null, null, OperationReason.None);
        _compactState = null;
        _viewFollowMessage = null;
        _viewFollowPlan = null;
        _lastViewPlan = null;
        _hasTaskGeometry = false;
        PlanFollowButton.Visibility = Visibility.Collapsed;
        PlanUndoButton.Visibility = Visibility.Collapsed;
        _compactSteps.Clear();
        // Reset so the tray can notify once for this task.
        _compactNotified = false;
        _miniBar?.BeginTask();
        ShowCompactTask(new CompactTaskState(CompactTaskKind.Running, "正在准备操作", request, request,
            false, null, false, null, null, false, false, null, 0, 0, 0, false), false);
    }

    /// <summary>
    /// All compact updates share this path. The `immediate` flag is only passed through to the mini
    /// bar.
    /// </summary>
    private void ShowCompactTask(CompactTaskState state, bool immediate = false)
    {
        // Creates a task when updates arrive without BeginCompactTask, for example from a
        // conversation snapshot.
        _drawingTask ??= new DrawingTask(_compactRequest);

        // Attention is resolved by priority: unknown outcome first, then a user stop, then partial
        // completion, otherwise failure. For example, with step one completed and step two
        // failing, the status is PartiallyCompleted. Non-attention kinds without a mapping become
        // Running only while executing or while the workflow runner runs.
        var status = state.Kind switch
        {
            CompactTaskKind.Question => DrawingTaskStatus.NeedsInput,
            CompactTaskKind.Confirmation => DrawingTaskStatus.NeedsConfirmation,
            CompactTaskKind.Success => DrawingTaskStatus.Succeeded,
            CompactTaskKind.Attention => _outcomeUnknown
                ? DrawingTaskStatus.Unknown
                : _stopAfterCurrentStep
                    ? DrawingTaskStatus.Cancelled
                    : _drawingTask.Snapshot.Steps?.Any(step => step.Completed) == true
                        ? DrawingTaskStatus.PartiallyCompleted
                        : DrawingTaskStatus.Failed,
            _ => _executing || _workflowRunner?.IsRunning == true
                ? DrawingTaskStatus.Drawing
                : DrawingTaskStatus.Pending
        };

        // When the task already sits in a status that DrawingTask.Terminal accepts, that status
        // wins over the derived one.
        if (state.Kind == CompactTaskKind.Attention && DrawingTask.Terminal(_drawingTask.Snapshot.Status))
        {
            status = _drawingTask.Snapshot.Status;
        }

        // The existing ErrorCode is carried over unchanged.
        _drawingTask.Update(status, state.Summary, _drawingTask.Snapshot.ErrorCode);

        if (state.Kind == CompactTaskKind.Attention)
        {
            // Only step lines still containing the running marker change, and they get a marker
            // that matches the final status. Lines for finished steps keep their text.
            for (var index = 0; index < _compactSteps.Count; index++)
            {
                _compactSteps[index] = _compactSteps[index].Replace("● 执行中", status switch
                {
                    DrawingTaskStatus.Cancelled => "■ 已停止",
                    DrawingTaskStatus.Unknown => "? 结果待核对",
                    _ => "! 未完成"
                });
            }
        }

        PlanningChannel.Text = _drawingTask.Snapshot.Summary;
        // The summary is read back from the task snapshot after Update, so the channel text and
        // the displayed state always agree.
        state = state with { Summary = _drawingTask.Snapshot.Summary, Detail = TaskFeedback.Clean(state.Detail) };
        // When geometry exists but no follow plan does, a generic view message is shown and
        // following stays allowed.
        state = state with
        {
            Steps = _compactSteps.ToArray(),
            ViewMessage = _viewFollowPlan is null && _hasTaskGeometry ? "查看本次成果" : _viewFollowMessage,
            CanFollow = _viewFollowPlan is not null || _hasTaskGeometry,
            CanUndo = CanUndoLastTask
        };
        // Covers tasks shown without BeginCompactTask, so StartedAt is never left at its default.
        if (_taskActivityStarted == default)
        {
            _taskActivityStarted = DateTimeOffset.UtcNow;
        }

        state = state with { StartedAt = _taskActivityStarted };
        _compactState = state;
        UpdateTaskChat(state);
        _miniBar?.ShowTask(state, immediate);

        // The tray is notified at most once per task, only for question, success or attention. It
        // is also skipped while the window or the mini bar is visible.
        var shouldNotify = !_compactNotified
            && state.Kind is CompactTaskKind.Question or CompactTaskKind.Success or CompactTaskKind.Attention;
        if (shouldNotify && !IsVisible && _miniBar?.IsVisible != true && _tray is not null)
        {
            _compactNotified = true;
            _tray.NotifyTask(state.Title, state.Summary);
        }
    }

    /// <summary>
    /// Runs after a submission ends. The active flag is cleared once, so a second call returns
    /// early. The checks below pick the final view in order.
    /// </summary>
    private void CompleteCompactSubmission()
    {
        if (!_compactTaskActive || _closed)
        {
            return;
        }

        _compactTaskActive = false;
        // An unknown outcome keeps whatever is already shown.
        if (_outcomeUnknown)
        {
            return;
        }

        if (_compactState?.Kind == CompactTaskKind.Question)
        {
            return;
        }

        // A held plan always ends as a confirmation prompt built from the plan preview text.
        if (_pendingPlan is not null)
        {
            ShowCompactTask(new CompactTaskState(CompactTaskKind.Confirmation, "请核对这项操作", "涉及已有对象或需核对的参数。", PlanPreview.Text,
                false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
            return;
        }

        // A success or attention result already shown stays as it is.
        if (_compactState?.Kind is CompactTaskKind.Success or CompactTaskKind.Attention)
        {
            return;
        }

        var text = PlanPreview.Text;
        // With nothing to report, the mini bar task is dismissed.
        if (string.IsNullOrWhiteSpace(text))
        {
            _miniBar?.DismissTask(false);
            return;
        }

        // A request whose trimmed start is "/help" or "/schema", compared case-insensitively, is
        // shown as help rather than attention.
        var help = _compactRequest.TrimStart().StartsWith("/help", StringComparison.OrdinalIgnoreCase)
            || _compactRequest.TrimStart().StartsWith("/schema", StringComparison.OrdinalIgnoreCase);
        ShowCompactTask(new CompactTaskState(help ? CompactTaskKind.Help : CompactTaskKind.Attention, help ? "指令帮助" : "需要留意", text, text,
            false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
    }

    /// <summary>
    /// Only NeedsInput and the failed, cancelled, unknown or expired states change the compact
    /// view. Other states leave it untouched.
    /// </summary>
    private void PresentCompactConversation(PlanningTaskSnapshot snapshot)
    {
        if (snapshot.State == PlanningTaskState.Blocked)
        {
            ShowCompactTask(new CompactTaskState(CompactTaskKind.Question, "请补充一个信息", snapshot.Message,
                snapshot.Message + "\n在下方输入答案，按 Enter 继续。",
                false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
            return;
        }

        if (snapshot.State is PlanningTaskState.Failed or PlanningTaskState.Stopped
            or PlanningTaskState.Unknown or PlanningTaskState.Expired)
        {
            ShowCompactTask(new CompactTaskState(CompactTaskKind.Attention, StateName(snapshot.State),
                TaskFeedback.Clean(snapshot.Message), TaskFeedback.Clean(snapshot.Message),
                false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
        }
    }

    /// <summary>
    /// Chooses the least disruptive stop for whatever is active: the workflow runner, a running
    /// step, or planning.
    /// </summary>
    internal void StopCompactTask()
    {
        if (_workflowRunner?.IsRunning == true)
        {
            // The runner finishes its current stage, and the later stages are not sent.
            _workflowRunner.RequestStop();
            ShowCompactTask(new CompactTaskState(CompactTaskKind.Running, "将在当前阶段结束后停止", "等待当前阶段确认；后续阶段不再发送。", _compactRequest,
                false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
            return;
        }

        if (_executing)
        {
            // ShowCompactTask reads this flag to report Stopped, and work already sent to CAD is
            // neither interrupted nor undone.
            _stopAfterCurrentStep = true;
            ShowCompactTask(new CompactTaskState(CompactTaskKind.Running, "将在当前步骤结束后停止", "等待 CAD 返回当前步骤结果；不打断已发送的绘图，也不自动撤销。", _compactRequest,
                false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
            return;
        }

        if (_planning)
        {
            // Planning is cancelled through the same handler as the cancel button.
            CancelCloudTaskClicked(this, new RoutedEventArgs());
            ShowCompactTask(new CompactTaskState(CompactTaskKind.Attention, "已请求停止", "正在停止需求解析。", _compactRequest,
                false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
        }
    }

    internal void ConfirmCompactTask()
    {
        ExecutePlanClicked(this, new RoutedEventArgs());
    }

    private void SetPlanningMode(string title, string detail)
    {
        // The title depends only on whether the given title contains the cloud word.
        PlanningModeTitle.Text = title.Contains("云端") ? "智能绘图" : "绘图任务";
        PlanningModeDetail.Text = TaskFeedback.Clean(detail);
        PlanningChannel.Text = _drawingTask?.Snapshot.Summary ?? "准备就绪";
    }

    private async void SimulationSubmitClicked(object sender, RoutedEventArgs e)
    {
        // Ignored while any read, plan or execution is in progress, or after the window has
        // closed.
        if (_executing || _reading || _closed || _planning)
        {
            return;
        }

        if (SimulationEnabled.IsChecked == true)
        {
            await PrepareNaturalLanguageAsync(SimulationInput.Text, true);
        }
    }

    /// <summary>
    /// Runs automatically only cloud-planned plans that are ready and allowed by
    /// AiInteractionPolicy for the current selection count.
    /// </summary>
    private async Task ExecuteReadyAiTaskAsync(PlanningTaskSnapshot snapshot)
    {
        if (snapshot.Provider != "云端规划"
            || snapshot.State != PlanningTaskState.Ready
            || snapshot.Plan is not { } plan
            || !AiInteractionPolicy.ExecuteAutomatically(plan, snapshot.Context?.SelectedObjects.Count ?? 0))
        {
            return;
        }

        // Generation counters are captured before waiting, so a view reset or an account change
        // during the wait can be detected.
        var generation = _conversationViewGeneration;
        var accountGeneration = _account?.Snapshot.Generation;
        // Waits for a read to finish in 30 ms steps, up to 100 times, which is about 3 seconds.
        for (var attempt = 0; _reading && attempt < 100 && !_closed; attempt++)
        {
            await Task.Delay(30);
        }

        // Everything is checked again after the wait, because any change to the conversation, the
        // plan id or the busy flags means this plan is no longer the one shown.
        if (_closed || _planning || _executing || _reading
            || generation != _conversationViewGeneration
            || accountGeneration != _account?.Snapshot.Generation
            || _conversation.Snapshot.Id != snapshot.Id
            || _conversation.Snapshot.State != PlanningTaskState.Ready
            || _conversationPlanId != plan.Id)
        {
            return;
        }

        await ExecutePendingPlanAsync();
    }

    private void DisplayConversation(PlanningTaskSnapshot snapshot)
    {
        _taskChatId = snapshot.Id;
        PresentCompactConversation(snapshot);
        RefreshConversationRecords();
        SetTaskState(StateName(snapshot.State));

        if (snapshot.State == PlanningTaskState.Ready && snapshot.Plan is { } plan)
        {
            CadSelectionSnapshot? selection = null;
            // The selection is rebuilt from the plan's "selectionId" argument.
            // JsonElement.GetProperty throws when that property is absent.
            if (ToolPlanFactory.RequiresSelection(plan.Step.ToolId) && snapshot.Context is { } context)
            {
                selection = new CadSelectionSnapshot(
                    plan.Step.Arguments.GetProperty("selectionId").GetString(),
                    plan.DocumentId,
                    context.CurrentLayer,
                    context.LayerCount,
                    context.SelectedObjects.ToArray());
                PresentSelection(selection);
            }

            ShowPreparedPlan(new PlanPreparation(plan, null, snapshot.Message), selection, false,
                snapshot.Provider == "云端规划" ? "云端 AI" : "开发模拟", null, false);
            // Recorded so that ExecuteReadyAiTaskAsync can confirm it is still running the
            // displayed plan.
            _conversationPlanId = plan.Id;
            // For plans that will run on their own, the execute button is hidden and the preview
            // wording is switched to say execution is under way.
            if (snapshot.Provider == "云端规划"
                && AiInteractionPolicy.ExecuteAutomatically(plan, snapshot.Context?.SelectedObjects.Count ?? 0))
            {
                ExecutePlanButton.IsEnabled = false;
                ExecutePlanButton.Visibility = Visibility.Collapsed;
                PlanPreview.Text = PlanPreview.Text.Replace("核对内容后执行。", "AI 已理解需求，正在执行。");
            }
        }
        else
        {
            ClearPendingPlan(null);
            PlanPreview.Text = TaskFeedback.Clean(snapshot.Message);
        }

        PlanResultPanel.Visibility = Visibility.Visible;
        if (snapshot.Provider == "云端规划")
        {
            if (_cloudUsageNotices.TryGetValue(snapshot.Id, out var notice))
            {
                SetPlanningMode(notice.Title, notice.Detail);
            }
            else
            {
                SetPlanningMode("云端 AI", "账户余额以服务端为准；普通绘图自动执行，删除和批量修改需确认。");
            }
        }
        else
        {
            SetPlanningMode("开发模拟 · 不扣 AI 次数", "固定测试场景，不调用云端模型。");
        }

        // Cancelling is allowed only while the conversation waits for input or for execution.
        CancelCloudTaskButton.IsEnabled = snapshot.State is PlanningTaskState.Blocked or PlanningTaskState.Ready;
    }

    private void RefreshConversationRecords()
    {
        var snapshot = _conversation.Snapshot;
        // The header shows the state, the round count out of 4 and the provider, followed by each
        // message labelled as user or assistant and then the latest message.
        SimulationHistory.Text = $"{StateName(snapshot.State)} · {snapshot.Rounds}/4轮 · {snapshot.Provider}\n"
            + string.Join("\n", snapshot.Messages.Select(item => (item.Role == "user" ? "用户：" : "助手：") + item.Content))
            + "\n"
            + snapshot.Message;
        SimulationHistory.ScrollToEnd();
        // Records are listed newest first, with local times.
        SimulationRecords.Text = string.Join("\n", Enumerable.Reverse(_conversation.Records)
            .Select(item => $"{item.UpdatedAtUtc.ToLocalTime():HH:mm:ss} · {StateName(item.State)} · {item.Message}"));
    }

    private static string StateName(PlanningTaskState state) => state switch
    {
        PlanningTaskState.Planning => "规划中",
        PlanningTaskState.Blocked => "等待补充参数",
        PlanningTaskState.Ready => "待核对执行",
        PlanningTaskState.Executing => "执行中",
        PlanningTaskState.Completed => "成功",
        PlanningTaskState.Failed => "未完成",
        PlanningTaskState.Stopped => "已取消",
        PlanningTaskState.Unknown => "结果未确认",
        PlanningTaskState.Expired => "已过期",
        _ => "未开始"
    };

    private void CancelCloudTaskClicked(object sender, RoutedEventArgs e)
    {
        // While the workflow is busy, the stop path is used instead of cancelling the
        // conversation.
        if (WorkflowBusy)
        {
            StopCompactTask();
            return;
        }

        _conversation.Cancel();
        ClearPendingPlan("任务已取消。若请求已发送，额度以服务端为准；尚未自动写图。");
        // While planning is still running, the view and the saved snapshot are not refreshed here.
        if (!_planning)
        {
            DisplayConversation(_conversation.Snapshot);
            SaveConversationSnapshot(_conversation.Snapshot, null);
        }

        PreparePlanButton.Content = "发送";
    }

    /// <summary>
    /// Incrementing the view generation makes any waiting ExecuteReadyAiTaskAsync call give up.
    /// </summary>
    private void ResetConversationView()
    {
        DetachWorkflow();
        _lastViewPlan = null;
        _hasTaskGeometry = false;
        _compactTaskActive = false;
        _compactState = null;
        _miniBar?.BeginTask();
        _conversationViewGeneration++;
        _conversation.Cancel();
        ChatMessages.ItemsSource = null;
        WelcomeSection.Visibility = Visibility.Visible;
        CancelCloudTaskButton.IsEnabled = false;
        PreparePlanButton.Content = "发送";
        SetPlanningMode("操作方式与 AI 次数", "快捷命令、固定示例和参数工具不扣 AI 次数；自由描述及自然语言示例使用云端 AI，按任务计费。");
    }

    private void StartFreshTaskClicked(object sender, RoutedEventArgs e)
    {
        // A fresh task cannot start while execution or a workflow is running.
        if (_executing || WorkflowBusy)
        {
            return;
        }

        ResetConversationView();
        RenderStoredChat();
        ClearPendingPlan("新任务已准备。当前输入将作为新指令发送，不沿用原追问的计费任务编号。");
        SetTaskState("待准备新任务");
    }

    private void SimulationCancelClicked(object sender, RoutedEventArgs e)
    {
        CancelCloudTaskClicked(sender, e);
    }

    private void SimulationDisabled(object sender, RoutedEventArgs e)
    {
        // The null check skips calls that arrive before SimulationHistory is assigned. Cloud
        // conversations are never cancelled here.
        if (SimulationHistory is null || _conversation.Snapshot.Provider == "云端规划")
        {
            return;
        }

        _conversation.Cancel();
        // The held plan is cleared only when one came from this conversation.
        if (_conversationPlanId is not null)
        {
            ClearPendingPlan(null);
        }

        RefreshConversationRecords();
    }

    private void SimulationScenarioChanged(object sender, SelectionChangedEventArgs e)
    {
        SimulationDisabled(sender, e);
    }

    private void RecordOperation(OperationTraceEntry entry)
    {
        _operationJournal.Append(entry);
    }

    private static void RecordToolRejection(string toolId, string code, string message)
    {
        // A new diagnostics store, created with a null argument, handles each rejection.
        new PlanningDiagnosticsStore(null).AppendToolRejection(toolId, code, message);
    }
}
