/*
 * Drives the main window's chat, connection and manual drawing controls. Task progress is written
 * into the current local conversation as one user entry and one assistant entry per task id.
 * RenderChat then turns those entries into reusable message views, updating them by position. On
 * load the window starts services once, then finds CAD instances and connects to one. Connecting
 * resets all session state through ClearStatus before polling again. Each drawing button checks
 * its text fields, validates the arguments and passes a cancellable call to SubmitAsync, using the
 * status captured at click time.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using WpfPanel = System.Windows.Controls.Panel;

namespace RenvaTro.Desktop;

/// <summary>Small safety-first desktop shell for one verified AutoCAD instance.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Returns a copy of the compact steps only when the plan id or task id matches the active
    /// drawing task, or the task id matches the conversation snapshot. Otherwise it returns null.
    /// The copy keeps later step changes out of the caller's array.
    /// </summary>
    private string[]? TaskStepsFor(string? planId, string taskId) =>
        _drawingTask != null && (planId == _drawingTask.Snapshot.PlanId || taskId == _drawingTask.Snapshot.Id || taskId == _conversation.Snapshot.Id)
            ? _compactSteps.ToArray()
            : null;
    /// <summary>
    /// Builds one chat card from a stored entry. Only the assistant entry of the current task chat
    /// gets live action flags and an activity panel; older entries render static.
    /// </summary>
    private ChatMessageView MessageView(LocalChatEntry message)
    {
        var isTaskAssistant = message.Role == "assistant" && message.TaskId == _taskChatId;
        var time = message.At.ToLocalTime().ToString("HH:mm");
        // A negative or missing elapsed time leaves the bare clock. For example, 125000 ms renders
        // as "14:03 · 用时 2 分 5 秒".
        if (message.Role == "assistant" && message.ElapsedMilliseconds is { } ms && ms >= 0)
        {
            time += " · 用时 " + FormatTaskElapsed(ms);
        }
        // The flags are computed only for the current task's assistant card. One is set when
        // geometry exists, one when a plan is pending in the Confirmation state, one when the task
        // is waiting for the user or has failed, and one when the sheet workflow can resume.
        var view = new ChatMessageView(
            message.Role == "user" ? "你" : "RENVATRO",
            message.Role == "user" ? message.Content : TaskFeedback.Clean(message.Content),
            time,
            isTaskAssistant && _hasTaskGeometry,
            string.Join("\n", message.Steps ?? Array.Empty<string>()),
            isTaskAssistant && _pendingPlan is not null && _compactState?.Kind == CompactTaskKind.Confirmation,
            isTaskAssistant && _drawingTask?.Snapshot.Status is DrawingTaskStatus.NeedsInput or DrawingTaskStatus.Failed,
            isTaskAssistant && CanResumeSheetWorkflow);
        // A state without a start time uses the current UTC time, so the elapsed display starts
        // from zero.
        if (isTaskAssistant && _compactState is { } state)
        {
            view.SetActivity(new TaskActivityInfo(state.Title, state.Summary, state.StartedAt ?? DateTimeOffset.UtcNow, state.Completed, state.Total, state.Stage));
        }
        return view;
    }

    /// <summary>
    /// Lists the planning states treated as finished: Answered, Ready, Completed, Unknown
    /// and Stopped.
    /// </summary>
    private static bool TerminalPlanningState(PlanningTaskState state) =>
        state is PlanningTaskState.Answered or PlanningTaskState.Ready or PlanningTaskState.Completed or PlanningTaskState.Unknown or PlanningTaskState.Stopped;

    /// <summary>
    /// A default start time means no activity was recorded, which gives null. Math.Max keeps the
    /// value at zero or above if the clock moved backwards.
    /// </summary>
    private long? CurrentTaskElapsedMilliseconds() =>
        _taskActivityStarted == default
            ? null
            : Math.Max(0, (long)(DateTimeOffset.UtcNow - _taskActivityStarted).TotalMilliseconds);

    /// <summary>
    /// Rounds up to whole seconds with a minimum of one. For example, 0 ms gives "1 秒", 1500 ms
    /// gives "2 秒" and 125000 ms gives "2 分 5 秒".
    /// </summary>
    private static string FormatTaskElapsed(long milliseconds)
    {
        var seconds = Math.Max(1, (long)Math.Ceiling(milliseconds / 1000d));
        return seconds >= 60 ? $"{seconds / 60} 分 {seconds % 60} 秒" : $"{seconds} 秒";
    }

    /// <summary>
    /// Merges a compact task state into the stored conversation. It finds the last assistant entry
    /// for the task, creating the entry if needed, then rewrites its content and steps, re-renders
    /// and schedules a save.
    /// </summary>
    private void UpdateTaskChat(CompactTaskState state)
    {
        // Skipped while a conversation is being restored, so replaying history never adds or
        // rewrites entries.
        if (_drawingTask is null || _restoringConversation) return;
        var conversation = CurrentLocalConversation();
        // Prefers the task chat id over the snapshot id, so updates land on the entry the chat
        // card was built from.
        var taskId = _taskChatId ?? _drawingTask.Snapshot.Id;
        var assistantIndex = conversation.Messages.FindLastIndex(m => m.TaskId == taskId && m.Role == "assistant");
        if (assistantIndex < 0)
        {
            // Before an assistant entry exists, progress is only shown on the last running
            // assistant card and nothing is persisted. An entry is stored only for a non-progress
            // state.
            if (state.Kind == CompactTaskKind.Progress)
            {
                var liveCard = _chatViews.LastOrDefault(v => v.IsAssistant && v.IsRunning);
                liveCard?.SetActivity(new TaskActivityInfo(state.Title, state.Summary, state.StartedAt ?? DateTimeOffset.UtcNow, state.Completed, state.Total, state.Stage));
                return;
            }
            // The user request is added at most once per task, and only when request text exists,
            // so the stored pair stays in user-then-assistant order.
            if (!conversation.Messages.Any(m => m.TaskId == taskId && m.Role == "user") && !string.IsNullOrWhiteSpace(_compactRequest))
                conversation.Messages.Add(new LocalChatEntry("user", _compactRequest!, taskId, DateTimeOffset.Now));
            conversation.Messages.Add(new LocalChatEntry("assistant", state.Summary, taskId, DateTimeOffset.Now, _compactSteps.ToArray()));
            assistantIndex = conversation.Messages.Count - 1;
        }
        // The entry is replaced by a copy rather than edited. A Confirmation state stores its
        // Detail, which the null-forgiving operator expects to be set; other states store the
        // Summary.
        conversation.Messages[assistantIndex] = conversation.Messages[assistantIndex] with
        {
            Content = state.Kind == CompactTaskKind.Confirmation ? state.Detail! : state.Summary,
            Steps = _compactSteps.ToArray()
        };
        RenderStoredChat();
        ScheduleLocalWorkspaceSave();
    }

    private void ChatConfirmClicked(object sender, RoutedEventArgs e) => ConfirmCompactTask();

    private void ChatStopClicked(object sender, RoutedEventArgs e) => StopCompactTask();

    /// <summary>
    /// The clicked button's DataContext is the message card. Its content and process text are
    /// copied together.
    /// </summary>
    private async void CopyChatResultClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not ChatMessageView message) return;
        await MessageCopy.CopyAsync(button, MessageCopy.FullText(message.Content, message.Process),
            "复制完整消息");
    }

    private async void CopyConversationClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        var text = MessageCopy.Conversation(_chatViews);
        // An empty conversation only changes the tooltip, so nothing is put on the clipboard.
        if (string.IsNullOrWhiteSpace(text))
        {
            button.ToolTip = "当前对话还没有消息";
            return;
        }
        await MessageCopy.CopyAsync(button, text, "复制当前对话的全部消息");
    }

    /// <summary>
    /// Shows the chat immediately after submission, before the task is stored. Saved messages are
    /// rebuilt without action flags and blank ones are dropped. The new request and a placeholder
    /// assistant card are then appended.
    /// </summary>
    private void RenderTransientChat(string text, bool answer)
    {
        var active = _localWorkspace.Conversations
            .FirstOrDefault(c => c.Id == _localWorkspace.CurrentConversationId);
        var messages = (active?.Messages ?? [])
            .Select(m => new ChatMessageView(
                m.Role == "user" ? "你" : "RENVATRO",
                m.Role == "user" ? m.Content : TaskFeedback.Clean(m.Content),
                m.At.ToLocalTime().ToString("HH:mm"), false, "", false, false, false))
            .Where(m => !string.IsNullOrWhiteSpace(m.Content))
            .ToList();
        messages.Add(new ChatMessageView("你", text, answer ? "补充当前任务" : "新任务",
            false, "", false, false, false));
        // The placeholder reuses _taskActivityStarted when it is set, so the elapsed clock does
        // not restart on a re-render.
        messages.Add(new ChatMessageView("RENVATRO", "正在理解需求…", "", false, "", false, true, false));
        messages[^1].SetActivity(new TaskActivityInfo("正在准备绘图任务", "读取必要上下文后生成方案。", _taskActivityStarted == default ? DateTimeOffset.UtcNow : _taskActivityStarted, 0, 0, 0));
        RenderChat(messages);
    }

    /// <summary>
    /// Keeps the view list in step with the message list by position, reusing existing views so
    /// cards are updated in place instead of recreated.
    /// </summary>
    private void RenderChat(IReadOnlyList<ChatMessageView> messages)
    {
        // A switched conversation or an empty list discards all views and turns auto-follow back
        // on.
        if (_renderedConversationId != _localWorkspace.CurrentConversationId || messages.Count == 0)
        {
            _followLatestChat = true;
            _chatViews.Clear();
        }
        _renderedConversationId = _localWorkspace.CurrentConversationId;
        ChatMessages.ItemsSource = _chatViews;
        // Measured before trimming and adding. For example, with 3 views and 4 messages only the
        // fourth card fades in; equal or shorter lists get no animation.
        var appended = messages.Count > _chatViews.Count;
        while (_chatViews.Count > messages.Count) _chatViews.RemoveAt(_chatViews.Count - 1);
        for (var index = 0; index < messages.Count; index++)
        {
            if (index < _chatViews.Count) _chatViews[index].Update(messages[index]);
            else _chatViews.Add(messages[index]);
        }
        // Queued at Loaded priority so the container for the new last item has been generated
        // before the fade starts.
        if (appended)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (ChatMessages.ItemContainerGenerator.ContainerFromIndex(_chatViews.Count - 1) is FrameworkElement element)
                    element.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            });
        WelcomeSection.Visibility = messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FollowLatestChat();
    }

    /// <summary>
    /// Refused while any task, plan or workflow is running. After confirmation it removes every
    /// conversation of the current project and starts a fresh conversation id; drawings are
    /// untouched.
    /// </summary>
    private void ClearProjectHistoryClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _planning || WorkflowBusy)
        {
            AddLog("任务处理中，请完成或取消后清理历史。");
            return;
        }
        if (MessageBox.Show(this, "清除当前项目的本地对话历史？图纸不受影响。",
            "清除本地历史", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        ResetConversationView();
        ClearPendingPlan("历史已清除，请重新准备任务。");
        var project = NormalizeProjectPath(_localWorkspace.ProjectFolderPath);
        // Paths are normalized and compared case-insensitively, so differently written paths to
        // the same folder are all cleared.
        _localWorkspace.Conversations.RemoveAll(c => string.Equals(
            NormalizeProjectPath(c.ProjectFolderPath), project, StringComparison.OrdinalIgnoreCase));
        _localWorkspace.CurrentConversationId = Guid.NewGuid().ToString("N");
        // Raising the restore flag around the clear makes code that checks it, such as
        // UpdateTaskChat, skip work while the input empties.
        _restoringConversation = true;
        PlanInput.Clear();
        _restoringConversation = false;
        SaveLocalWorkspace();
        RefreshLocalConversationHistory();
    }

    /// <summary>
    /// Discovery is held in settable delegates so the lookup can be replaced. By default they use
    /// CadInstanceDiscovery.
    /// </summary>
    internal Func<IReadOnlyList<int>> DiscoverCadInstances { get; set; } = CadInstanceDiscovery.Discover;
    internal Func<int> DiscoverCadHostCount { get; set; } = CadInstanceDiscovery.CountHosts;
    public MainWindow() : this(connectGateway: true)
    {
    }
    /// <summary>
    /// Runs its startup work once, and only when services are enabled. Trace handlers are attached
    /// before ApplicationStarted is recorded, so that event reaches RecordOperation.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_initializeServices || _servicesStarted) return;
        _servicesStarted = true;
        OperationTrace.Recorded += RecordOperation;
        ToolClient.Rejected += RecordToolRejection;
        OperationTrace.Record(OperationEvent.ApplicationStarted);
        var preferences = DesktopUiPreferencesStore.Load();
        ApplyTheme(preferences.Theme);
        InitializeLocalWorkspace();
        _ = InitializeAccountAsync();
        RefreshInstances();
        _timer.Start();
        // The plugin check is kept as a task so AutoCAD is opened only after it finishes;
        // connection upkeep runs without awaiting.
        var pluginCheck = MaintainPluginPackageAsync();
        _ = MaintainConnectionAsync();
        InitializeMiniBar();
        InitializeTray();
        PlayIntro(false);
        if (preferences.OpenCad) _ = OpenCadAfterPluginCheckAsync(pluginCheck);
    }

    /// <summary>
    /// Checks _closed again after each await, because the window may close while the check or the
    /// launch is running. The launch runs on the thread pool.
    /// </summary>
    private async Task OpenCadAfterPluginCheckAsync(Task pluginCheck)
    {
        await pluginCheck;
        if (_closed) return;
        var message = await Task.Run(CadLauncher.OpenIfClosed);
        if (message is not null && !_closed) _tray?.NotifyTask("AutoCAD", message);
    }

    /// <summary>
    /// Placement and the native theme are applied even without services; the hotkey is created only
    /// when services are enabled.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        RestoreMainWindowPlacement();
        NativeWindowTheme.Apply(this, _theme == "dark");
        if (!_initializeServices) return;
        // The process id is read through a lambda, so the hotkey always sees the current
        // connection. The foreground callback keeps a visible mini bar topmost only while it is
        // active.
        _cadForegroundHotkey = new CadForegroundHotkey(
            this,
            () => _processId,
            ToggleMiniBar,
            active =>
            {
                if (_miniBar?.IsVisible == true) _miniBar.Topmost = active;
            });
        _cadForegroundHotkey.Start();
    }

    private void RefreshClicked(object sender, RoutedEventArgs e) => RefreshInstances();
    /// <summary>
    /// Rebuilds the instance list while keeping the previous selection by id. A lone instance is
    /// auto-selected. Only IO and access errors are caught and logged.
    /// </summary>
    private void RefreshInstances()
    {
        var selected = (Instances.SelectedItem as InstanceItem)?.Id;
        try
        {
            var items = DiscoverCadInstances().Select(id => new InstanceItem(id)).ToArray();
            Instances.ItemsSource = items;
            Instances.SelectedItem = items.FirstOrDefault(item => item.Id == selected);
            if (Instances.SelectedItem is null && items.Length == 1) Instances.SelectedIndex = 0;
            AddLog(items.Length == 0
                ? "正在等待 AutoCAD 自动加载配套插件。" : $"发现 {items.Length} 个实例；将自动连接单一实例。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AddLog("实例发现失败：" + exception.Message);
        }
    }

    private async void ConnectClicked(object sender, RoutedEventArgs e)
    {
        if (_reading || _executing) return;
        if (Instances.SelectedItem is not InstanceItem item)
        {
            AddLog("请先选择一个 CAD 实例。");
            return;
        }
        await ConnectInstanceAsync(item.Id);
    }

    /// <summary>
    /// Switching instances is blocked during reads, execution or a pending submission. The session
    /// is cleared and the status reset before polling. The timer restarts only if a process id is
    /// still set afterwards.
    /// </summary>
    private async Task ConnectInstanceAsync(int id)
    {
        if (_closed || _reading || _executing || _submissionPending) return;
        _processId = id;
        _session = null;
        ClearStatus("连接中", "正在核对 CAD 实例身份。");
        await PollAsync();
        if (_processId != null && !_closed) _timer.Start();
    }

    /// <summary>
    /// Polls when an instance is set. Otherwise discovery runs at most once every five seconds: a
    /// single instance is connected, several ask the user to choose, and none tells an open AutoCAD
    /// without the plug-in apart from no AutoCAD at all.
    /// </summary>
    private async Task MaintainConnectionAsync()
    {
        if (_closed || _reading || _executing) return;
        if (_processId != null)
        {
            await PollAsync();
            return;
        }
        if (DateTimeOffset.UtcNow < _nextDiscovery) return;
        _nextDiscovery = DateTimeOffset.UtcNow.AddSeconds(5);
        try
        {
            var discovered = DiscoverCadInstances();
            if (discovered.Count == 1)
            {
                await ConnectInstanceAsync(discovered[0]);
            }
            else if (discovered.Count > 1)
            {
                TopConnectionStatus.Text = "○ 请选择 CAD";
                TopConnectionStatus.ToolTip = "发现多个 CAD 实例，点击 CAD 状态选择目标。";
            }
            else
            {
                // The host count is queried only when services are enabled; otherwise the status
                // reads as no CAD.
                var hasHost = _initializeServices && DiscoverCadHostCount() > 0;
                TopConnectionStatus.Text = hasHost ? "○ 等待插件加载" : "○ 等待 CAD";
                TopConnectionStatus.ToolTip = hasHost
                    ? "已发现AutoCAD窗口，尚未发现配套插件通道；请等待启动完成，或从配套入口修复插件。"
                    : "打开AutoCAD后将自动连接；后台打印及测试进程不作为用户CAD。";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TopConnectionStatus.ToolTip = "正在等待 CAD 连接。";
        }
    }
    /// <summary>
    /// Drops every verified and observed plug-in identity, cancels the conversation and clears the
    /// pending plan. It then disables all drawing buttons and resets every connection label to the
    /// disconnected look.
    /// </summary>
    private void ClearStatus(string title, string message)
    {
        // Never overwrite a continuously pending outcome's last durable details.
        var preserve = _outcomeUnknown ? PlanPreview.Text : null;
        _status = null; _verifiedPluginSession = null; _observedPluginSession = null; _loadedPluginHash = null; _loadedDomainHash = null;
        _inspectedPluginSession = null;
        UpdateBuildBadge(null);
        _conversation.Cancel();
        ClearPendingPlan("连接已变化，请重新准备计划。");
        // Reapplied after ClearPendingPlan has run, so the kept text is what remains in the
        // preview.
        if (preserve is not null) PlanPreview.Text = preserve;
        ClearEditingSelection();
        // The click handlers also return early while _status is null, which this method has just
        // set.
        DrawButton.IsEnabled = CircleButton.IsEnabled = SetupLayersButton.IsEnabled = DraftTitleButton.IsEnabled = BomEditorButton.IsEnabled = RectangleButton.IsEnabled = PolylineButton.IsEnabled = ArcButton.IsEnabled = ExtendedButton.IsEnabled = false;
        StatusTitle.Text = title; StatusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 126, 126));
        DocumentName.Text = "当前图纸：—"; DocumentName.ToolTip = null; _miniBar?.SetConnection(null, false, false); InstanceLabel.Text = "无有效连接";
        TopConnectionStatus.Text = "○ 插件未连接"; TopConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(156, 175, 196));
        SidebarDocument.Text = "图纸：未连接";
        SidebarCadReady.Text = "未连接"; SidebarCadReady.Foreground = new SolidColorBrush(Color.FromRgb(244, 126, 126));
        SidebarSelection.Text = "选择：尚未读取";
        StatusMessage.Text = message; _lastDisplay = null;
    }
    /// <summary>
    /// Each drawing handler follows the same order: return when busy, closed or disconnected; parse
    /// the fields; validate; then submit. The status is captured as target so a later reset cannot
    /// change the instance the call goes to.
    /// </summary>
    private async void DrawClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _reading || _closed || _status is not { } target) return;
        if (!TryParseInvariantDouble(StartX.Text, out var x1) || !TryParseInvariantDouble(StartY.Text, out var y1) || !TryParseInvariantDouble(EndX.Text, out var x2) || !TryParseInvariantDouble(EndY.Text, out var y2))
        { AddLog("坐标须为有限数值，小数使用点号。"); return; }
        // A blank colour field means no colour. Only integer form is checked here, using invariant
        // culture.
        short? color = null;
        if (!string.IsNullOrWhiteSpace(LineColor.Text))
        {
            if (!short.TryParse(LineColor.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) { AddLog("ACI 色号须为整数 1–256。"); return; }
            color = parsed;
        }
        // A blank layer becomes null and a given one is trimmed. The same rule is in
        // OptionalLayer.
        var arguments = new DrawLineArguments(new CadPoint(x1, y1), new CadPoint(x2, y2), string.IsNullOrWhiteSpace(LineLayer.Text) ? null : LineLayer.Text.Trim(), null, color);
        var check = DrawLineTool.Validate(arguments);
        if (!check.Valid) { AddLog(check.Message); return; }
        await SubmitAsync(target, "直线", ct => _tools.DrawLineAsync(target, arguments, ct));
    }
    private async void CircleClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _reading || _closed || _status is not { } target) return;
        if (!TryParseInvariantDouble(CenterX.Text, out var x) || !TryParseInvariantDouble(CenterY.Text, out var y) || !TryParseInvariantDouble(CircleRadius.Text, out var radius)) { AddLog("圆心和半径须为有限数值，小数使用点号。"); return; }
        var arguments = new DrawCircleArguments(new CadPoint(x, y), radius, string.IsNullOrWhiteSpace(CircleLayer.Text) ? null : CircleLayer.Text.Trim());
        var check = DrawCircleTool.Validate(arguments);
        if (!check.Valid) { AddLog(check.Message); return; }
        await SubmitAsync(target, "圆", ct => _tools.DrawCircleAsync(target, arguments, ct));
    }

    /// <summary>
    /// Accepts exactly "X,Y". For example, "3, 4.5" parses because NumberStyles.Float allows
    /// surrounding spaces, while "3" or "1,2,3" fail on the part count.
    /// </summary>
    private static bool ParsePoint(string text, out CadPoint point)
    {
        point = default;
        var parts = text.Split(',');
        if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return false;
        point = new CadPoint(x, y);
        // The invariant parse accepts symbols such as NaN and Infinity, so success is reported
        // only when the point is finite.
        return point.IsFinite;
    }

    private static string? OptionalLayer(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private async void RectangleClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _reading || _closed || _status is not { } target) return;
        if (!ParsePoint(RectangleFirst.Text, out var first) || !ParsePoint(RectangleOpposite.Text, out var opposite)) { AddLog("对角点格式为 X,Y，小数使用点号。"); return; }
        var arguments = new DrawRectangleArguments(first, opposite, OptionalLayer(RectangleLayer.Text));
        var check = DrawRectangleTool.Validate(arguments);
        if (!check.Valid) { AddLog(check.Message); return; }
        await SubmitAsync(target, "矩形", ct => _tools.DrawRectangleAsync(target, arguments, ct));
    }

    private async void PolylineClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _reading || _closed || _status is not { } target) return;
        // TrimEntries also strips the carriage return left by Windows line endings. Blank lines
        // are dropped, so the row number in an error counts only non-blank lines.
        var lines = PolylinePoints.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The count is checked before the point array is allocated.
        if (lines.Length > DrawPolylineTool.MaximumPoints) { AddLog("点数过多，最多 1024 点。"); return; }
        var points = new CadPoint[lines.Length];
        for (var index = 0; index < lines.Length; index++)
        {
            if (!ParsePoint(lines[index], out points[index])) { AddLog($"第 {index + 1} 行格式应为 X,Y，小数使用点号。"); return; }
        }
        var arguments = new DrawPolylineArguments(points, PolylineClosed.IsChecked == true, OptionalLayer(PolylineLayer.Text));
        var check = DrawPolylineTool.Validate(arguments);
        if (!check.Valid) { AddLog(check.Message); return; }
        await SubmitAsync(target, "多段线", ct => _tools.DrawPolylineAsync(target, arguments, ct));
    }

    private async void ArcClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _reading || _closed || _status is not { } target) return;
        // The radius and angles are checked here only for numeric form, using invariant culture;
        // the arguments then go through DrawArcTool.Validate.
        if (!ParsePoint(ArcCenter.Text, out var center) || !double.TryParse(ArcRadius.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var radius)
            || !double.TryParse(ArcStart.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var start)
            || !double.TryParse(ArcEnd.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var end))
        { AddLog("圆心格式为 X,Y；半径和角度须为数值，小数使用点号。"); return; }
        var arguments = new DrawArcArguments(center, radius, start, end, OptionalLayer(ArcLayer.Text));
        var check = DrawArcTool.Validate(arguments);
        if (!check.Valid) { AddLog(check.Message); return; }
        await SubmitAsync(target, "圆弧", ct => _tools.DrawArcAsync(target, arguments, ct));
    }

    private async void SetupLayersClicked(object sender, RoutedEventArgs e)
    {
        // Layer setup takes no arguments, so only the busy, closed and connection guards apply.
        if (_executing || _reading || _closed || _status is not { } target) return;
        // Toolbar button: no saved principle yet, so its commit authority remains
        // exactly as one-time as before until the user confirms it on-screen.
        await SubmitAsync(target, "GB 图层", ct => _tools.SetupGbLayersAsync(target, ct));
    }
}
