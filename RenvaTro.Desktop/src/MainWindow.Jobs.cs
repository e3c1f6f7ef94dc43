/*
 * The main window's constructor and the shared paths every job goes through. PollAsync reads the
 * CAD status once and spreads it over the labels, the sidebar, the mini bar and the readiness
 * checks. SubmitAsync is the one executor behind the manual forms, the selection editor and plan
 * execution: it admits the drawing engine, runs the call under _executing and reports the result,
 * or an unknown outcome when the pipe breaks mid-call. PrepareInputAsync routes the composer text;
 * PrepareNaturalLanguageAsync runs cloud planning through the conversation session, and
 * ExecuteSheetWorkflowAsync runs a drawing.sheet.create plan as a staged workflow. The frame,
 * title-block and parts-list panels, and the small UI and parse helpers the other parts call,
 * close the file.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// connectGateway false builds the window without starting services (no account, CAD polling,
    /// tray, hotkey or placement). The window events are wired in MainWindow.xaml.
    /// </summary>
    public MainWindow(bool connectGateway)
    {
        _initializeServices = connectGateway;
        _client = new StatusClient();
        _tools = new ToolClient();
        // App.xaml seeds the dark palette, so the native frame starts dark until ApplyTheme runs.
        _theme = "dark";
        InitializeComponent();
        // One tick runs the plug-in upkeep, the connection upkeep and the readiness refresh.
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += OnCadConnectionChanged;
        _workspaceSaveTimer.Interval = TimeSpan.FromMilliseconds(800);
        ActivityLog.ItemsSource = _activityLines;
        InitializeEditing();
        InitializeExtendedDrawing();
        InitializeProductWorkspace();
        InitializeOnboarding();
    }

    /// <summary>Lets the mini bar tell a real close of the assistant from a close of itself.</summary>
    internal bool IsClosed => _closed;

    /// <summary>
    /// One status read of the connected instance under _reading. A changed session drops the
    /// remembered one so the next read adopts it; an instance that is gone is forgotten, so
    /// discovery can find the next one.
    /// </summary>
    private async Task PollAsync()
    {
        if (_closed || _reading || _processId is not { } processId) return;
        _reading = true;
        try
        {
            var status = await _client.ReadAsync(processId, _session, _lifetime.Token);
            if (_closed || _processId != processId) return;
            _status = status;
            _session = status.SessionId;
            _lastConnectionFailure = null;
            var ready = status.Readiness == CadReadiness.Ready;
            var document = status.Document?.Name;
            var readiness = status.Readiness switch
            {
                CadReadiness.Ready => "空闲",
                CadReadiness.Busy => "忙碌",
                CadReadiness.NoDocument => "未打开图纸",
                _ => "状态暂不可读",
            };
            var display = $"{status.ProcessId}|{status.SessionId}|{readiness}|{document}";
            if (display != _lastDisplay)
            {
                _lastDisplay = display;
                AddLog($"CAD 实例 {status.ProcessId}：{readiness}" + (document is null ? "" : " · " + document));
            }
            var color = ready ? Color.FromRgb(123, 216, 143) : Color.FromRgb(246, 195, 98);
            StatusTitle.Text = "已连接 · " + readiness;
            StatusDot.Fill = new SolidColorBrush(color);
            DocumentName.Text = "当前图纸：" + (document ?? "—");
            DocumentName.ToolTip = document;
            InstanceLabel.Text = $"AutoCAD {status.HostVersion} · 实例 {status.ProcessId}";
            StatusMessage.Text = status.Message;
            TopConnectionStatus.Text = ready ? "● CAD已连接" : "● CAD " + readiness;
            TopConnectionStatus.ToolTip = status.Message;
            TopConnectionStatus.Foreground = new SolidColorBrush(color);
            SidebarDocument.Text = "图纸：" + (document ?? "未打开");
            SidebarCadReady.Text = readiness;
            SidebarCadReady.Foreground = new SolidColorBrush(color);
            _miniBar?.SetConnection(document, ready, true);
            UpdateEditingStatus(status);
            UpdatePlanningStatus(status);
            await VerifyLoadedPluginAsync(status);
            if (_closed || _status != status) return;
            UpdateBuildBadge(status);
            DrawButton.IsEnabled = CircleButton.IsEnabled = SetupLayersButton.IsEnabled = DraftTitleButton.IsEnabled =
                BomEditorButton.IsEnabled = RectangleButton.IsEnabled = PolylineButton.IsEnabled = ArcButton.IsEnabled =
                ExtendedButton.IsEnabled = ready && PluginReady;
            ApplyPluginReadiness();
        }
        catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException
            or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            if (_closed || _processId != processId) return;
            var code = error switch
            {
                UnauthorizedAccessException => "access_denied",
                InvalidDataException or JsonException => "response_invalid",
                OperationCanceledException or TimeoutException => "timeout",
                _ => "not_running",
            };
            var text = DescribeConnectionError(code);
            if (text != _lastConnectionFailure)
            {
                _lastConnectionFailure = text;
                AddLog($"CAD 实例 {processId}：{text}" + (error is InvalidDataException ? "（" + error.Message + "）" : ""));
            }
            // A refused read (for example a new session) is re-read without the old session.
            if (error is InvalidDataException) _session = null;
            try
            {
                if (!DiscoverCadInstances().Contains(processId)) _processId = null;
            }
            catch (Exception discovery) when (discovery is IOException or UnauthorizedAccessException) { }
            ClearStatus("未连接", text);
        }
        finally
        {
            _reading = false;
        }
    }

    /// <summary>
    /// The one executor behind every drawing call. cloudPlanned marks a plan from the cloud
    /// planner, whose model-request notice is settled against the refreshed account balance.
    /// </summary>
    private async Task SubmitAsync(CadStatus target, string label, Func<CancellationToken, Task<ToolExecutionResult>> action, bool cloudPlanned = false)
    {
        if (_closed || _executing) return;
        PlanResultPanel.Visibility = Visibility.Visible;
        if (!await EnsureDrawingEngineAsync(target))
        {
            var refusal = _engineAdmissionFailure;
            PlanPreview.Text = refusal.Message;
            AddLog($"{label}：{refusal.Message}");
            _drawingTask?.Update(DrawingTaskStatus.Failed, refusal.Message, refusal.ErrorCode);
            if (_compactTaskActive)
                ShowCompactTask(new CompactTaskState(CompactTaskKind.Attention, "尚未绘图", refusal.Message, refusal.Message), true);
            return;
        }
        if (_closed || _executing) return;
        _executing = true;
        _outcomeUnknown = false;
        PreparePlanButton.IsEnabled = false;
        var shownBefore = PlanPreview.Text;
        AddLog($"{label}：已发送到 CAD");
        using var operationScope = OperationTrace.Begin(_taskChatId);
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var result = await action(_lifetime.Token);
            OperationTrace.Record(OperationEvent.TaskState, null, null, result.Success ? OperationResult.Success : OperationResult.Failed,
                elapsed.ElapsedMilliseconds, target.ProcessId, cadState: target.Readiness);
            if (_closed) return;
            AddLog($"{label}：{(result.Success ? "完成" : "未完成")} · {TaskFeedback.Clean(result.Message)}");
            // Plan execution reports through its own scope; a plain tool call is reported here.
            if (PlanPreview.Text == shownBefore)
            {
                PlanPreview.Text = result.Success
                    ? $"{label}：{TaskFeedback.Clean(result.Message)}"
                    : TaskFeedback.Failure(result.ErrorCode ?? "", result.Message, 0);
                if (_compactTaskActive)
                {
                    _drawingTask?.RecordEntity(result.EntityHandle);
                    _drawingTask?.Update(result.Success ? DrawingTaskStatus.Succeeded : TaskFeedback.FailureStatus(result.ErrorCode ?? "", 0), PlanPreview.Text, result.ErrorCode);
                    ShowCompactTask(new CompactTaskState(result.Success ? CompactTaskKind.Success : CompactTaskKind.Attention,
                        result.Success ? label + "已完成" : "暂时无法完成", PlanPreview.Text, PlanPreview.Text), !result.Success);
                }
            }
        }
        catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException
            or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            OperationTrace.Record(OperationEvent.TaskState, null, null, OperationResult.Unknown,
                elapsed.ElapsedMilliseconds, target.ProcessId, cadState: target.Readiness);
            if (_closed) return;
            // The request may already have reached CAD, so nothing is retried and the outcome is
            // left for the user to check.
            _outcomeUnknown = true;
            PlanPreview.Text = $"{label}：与 CAD 的连接中断，本次结果未确认（{error.Message}）。请在 CAD 中核对后再继续，不要重复提交。";
            AddLog(PlanPreview.Text);
            _drawingTask?.Update(DrawingTaskStatus.Unknown, PlanPreview.Text, "outcome_unknown");
            if (_compactTaskActive)
                ShowCompactTask(new CompactTaskState(CompactTaskKind.Attention, "结果待核对", PlanPreview.Text, PlanPreview.Text), true);
        }
        finally
        {
            _executing = false;
            if (!_closed) PreparePlanButton.IsEnabled = !_planning;
        }
        if (cloudPlanned && !_closed) await SettleCloudUsageAsync(_conversation.Snapshot.Id);
    }

    /// <summary>
    /// Refreshes the account and records how many model requests the task made and how the
    /// balance moved, starting from the balance noted when planning began.
    /// </summary>
    private async Task SettleCloudUsageAsync(string taskId)
    {
        if (_account is null || string.IsNullOrEmpty(taskId)) return;
        int? before = _cloudUsageNotices.TryGetValue(taskId, out var earlier) ? earlier.InitialBalance : null;
        try
        {
            await _account.RefreshAsync(_lifetime.Token);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException or GalmeniaException or JsonException)
        {
            AddLog("余额刷新未完成：" + error.Message);
        }
        if (_closed) return;
        int? after = _account.Snapshot.Identity?.QuotaRemaining;
        var notice = PlanningUsageNotice.Cloud(_conversation.RemoteDispatchCount, before, after);
        _cloudUsageNotices[taskId] = notice;
        SetPlanningMode(notice.Title, notice.Detail);
    }

    /// <summary>
    /// Text typed while the planning conversation waits for an answer continues that task;
    /// everything else goes through the ordinary routing of SubmitPlanAsync.
    /// </summary>
    private async Task PrepareInputAsync()
    {
        var input = PlanInput.Text;
        if (_conversation.Snapshot.State == PlanningTaskState.Blocked
            && !string.IsNullOrWhiteSpace(input) && !input.TrimStart().StartsWith('/'))
        {
            await PrepareNaturalLanguageAsync(input);
            return;
        }
        await SubmitPlanAsync();
    }

    /// <summary>
    /// Plans a free-text request with the cloud planner, or answers the question the planner
    /// asked. The balance before the task is kept for the usage notice; a plan that is ready and
    /// allowed by the policy runs at once.
    /// </summary>
    private async Task PrepareNaturalLanguageAsync(string input, bool simulation = false)
    {
        if (_closed || _planning || _executing) return;
        PlanResultPanel.Visibility = Visibility.Visible;
        if (string.IsNullOrWhiteSpace(input))
        {
            PlanPreview.Text = "请先描述要画的内容。";
            return;
        }
        if (_status is not { } target)
        {
            PlanPreview.Text = "请先连接 CAD，再描述绘图需求。输入已保留。";
            return;
        }
        if (simulation)
        {
            // No local planning provider ships with this build, so the simulation box cannot plan.
            PlanPreview.Text = "开发模拟规划未随本版本提供；未调用云端，未扣 AI 次数。";
            SetPlanningMode("开发模拟 · 不扣 AI 次数", PlanPreview.Text);
            return;
        }
        if (_account is null)
        {
            PlanPreview.Text = "账号服务尚未就绪，请稍后重试；尚未发送 AI 请求。";
            return;
        }
        var answer = _conversation.Snapshot.State == PlanningTaskState.Blocked;
        if (!answer)
        {
            // A new task refreshes the account first, so the decision and its reason follow the
            // current state; a denial sends nothing.
            PlanningAccess access;
            try { access = await _account.VerifyPlanningAccessAsync(_lifetime.Token); }
            catch (OperationCanceledException) { return; }
            if (_closed || _planning || _executing) return;
            if (!access.Allowed)
            {
                PlanPreview.Text = access.Message;
                return;
            }
        }
        _planning = true;
        PreparePlanButton.IsEnabled = false;
        CancelCloudTaskButton.IsEnabled = true;
        SetPlanningMode("云端 AI", "正在理解需求；账户余额以服务端为准。");
        RenderTransientChat(input, answer);
        ConsumeSubmittedDraft(input);
        var progress = new CatalogPlanningProgress
        {
            window = this,
            viewGeneration = _conversationViewGeneration,
            accountGeneration = _account?.Snapshot.Generation,
        };
        _conversation.ActivityChanged += progress.OnCatalogPlanningProgress;
        int? balanceBefore = _account.Snapshot.Identity?.QuotaRemaining;
        PlanningTaskSnapshot snapshot;
        try
        {
            snapshot = answer
                ? await _conversation.AnswerAsync(input, _lifetime.Token)
                : await _conversation.StartAsync(target, input, _account.CreatePlanningProvider(_planningHttp), _lifetime.Token);
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or HttpRequestException
            or InvalidDataException or JsonException or TimeoutException)
        {
            snapshot = _conversation.Snapshot;
            if (!_closed) AddLog("需求解析未完成：" + error.Message);
        }
        finally
        {
            _conversation.ActivityChanged -= progress.OnCatalogPlanningProgress;
            _planning = false;
            if (!_closed) PreparePlanButton.IsEnabled = !_executing;
        }
        if (_closed) return;
        if (snapshot.Provider == "云端规划" && !_cloudUsageNotices.ContainsKey(snapshot.Id))
            _cloudUsageNotices[snapshot.Id] = PlanningUsageNotice.Cloud(_conversation.RemoteDispatchCount, balanceBefore, null);
        new PlanningDiagnosticsStore(null).Append(snapshot, _conversation.PhaseTimings, _conversation.RemoteExchanges,
            _conversation.LastRequestId, _conversation.LastScopeName, _conversation.LastScopeToolIds);
        DisplayConversation(snapshot);
        SaveConversationSnapshot(snapshot);
        await ExecuteReadyAiTaskAsync(snapshot);
    }

    /// <summary>
    /// Runs a drawing.sheet.create plan as a staged workflow (frame, part, views, dimensions,
    /// bolts), each stage verified before the next; the outcome maps to one tool result, with the
    /// stopped and unknown codes the planning conversation reads.
    /// </summary>
    private async Task<ToolExecutionResult> ExecuteSheetWorkflowAsync(ToolPlan plan, CancellationToken cancellationToken)
    {
        var validation = SheetDrawingTools.Decode(plan.Step.ToolId, plan.Step.Arguments, out var arguments, out _);
        if (!validation.Valid || arguments is null)
            return ToolExecutionResult.Failed(validation.ErrorCode ?? "invalid_arguments", validation.Message);
        var target = new WorkflowTarget(plan.ProcessId, plan.SessionId, plan.DocumentId);
        var callbacks = new PlanToolCallbacks { StatusClient = _client, Window = this, AccountGeneration = _account?.Snapshot.Generation ?? 0 };
        WorkflowRunner runner;
        try
        {
            var workflow = SheetWorkflowExecutor.Create(target, arguments, string.IsNullOrWhiteSpace(_compactRequest) ? PlanPresentation.Step(plan.Step) : _compactRequest, plan.Id);
            runner = new WorkflowRunner(workflow, new SheetWorkflowExecutor(arguments, callbacks.ReadStatusAsync, callbacks.ExecuteAsync, callbacks.RecordResultAsync));
            AttachWorkflow(runner);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            return ToolExecutionResult.Failed("workflow_rejected", error.Message);
        }
        _sheetWorkflowPlan = plan;
        _sheetWorkflowStarting = true;
        try
        {
            await BeginViewFollowAsync(plan, cancellationToken);
            try
            {
                await runner.RunAsync(null, true, cancellationToken);
            }
            finally
            {
                await EndViewFollowAsync(plan, runner.Snapshot.State == WorkflowState.Completed);
            }
        }
        finally
        {
            _sheetWorkflowStarting = false;
        }
        var snapshot = runner.Snapshot;
        return snapshot.State == WorkflowState.Completed
            ? ToolExecutionResult.Completed(snapshot.Summary)
            : ToolExecutionResult.Failed(snapshot.State switch
            {
                WorkflowState.Stopped => "workflow_stopped",
                WorkflowState.Unknown => "workflow_unknown",
                _ => "workflow_incomplete",
            }, snapshot.Summary);
    }

    /// <summary>
    /// Sends one frame command to the plug-in's follow tool: frame_set with an encoded
    /// FrameCommand, frame_fit, or frame_auto with "on"/"off". Only one runs at a time.
    /// </summary>
    private async Task FrameControlAsync(string action, string? value, bool fromMiniBar)
    {
        if (_frameControlBusy) return;
        var status = _status;
        if (status?.Document is null)
        {
            ShowPlanResult("请先连接空闲 CAD，再调整图框。", "图框未调整", fromMiniBar);
            return;
        }
        _frameControlBusy = true;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            var result = await _tools.ExecuteAsync(status.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"),
                ViewFollowControl.Id, status.SessionId, status.Document.Id,
                ViewFollowControl.Encode(new ViewFollowRequest(Guid.NewGuid().ToString("N"), action, true, value))), deadline.Token);
            if (_closed) return;
            if (result.Success && action == "frame_auto") AutoFrameEnabled = value == "on";
            AddLog("图框：" + result.Message);
            ShowPlanResult(result.Success ? result.Message : "图框未调整：" + result.Message,
                result.Success ? "图框已更新" : "图框未调整", fromMiniBar);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException
            or OperationCanceledException or UnauthorizedAccessException)
        {
            if (!_closed) ShowPlanResult("图框未调整：" + error.Message, "图框未调整", fromMiniBar);
        }
        finally
        {
            _frameControlBusy = false;
        }
    }

    /// <summary>
    /// The title-block form: one box per title field of the current frame, filled from the drawing,
    /// with the saved title presets above it. Applying writes the changed fields through
    /// title.draft.write.
    /// </summary>
    private async Task OpenDraftTitlePanel()
    {
        var target = _status;
        if (target?.Document is null)
        {
            PlanPreview.Text = "请先连接空闲 CAD，再填写标题栏。";
            return;
        }
        var frame = await ReadCurrentFrame(target);
        if (_closed) return;
        if (frame is null || !frame.DraftTitle)
        {
            PlanResultPanel.Visibility = Visibility.Visible;
            PlanPreview.Text = "当前图纸没有带标题栏的图框。请先用 /图框 建立图框（勾选标题栏），再填写标题栏。";
            return;
        }
        var current = await ReadTitleValuesAsync(target);
        if (_closed) return;
        var dialog = new Window { Owner = this, Title = "标题栏", Width = 560, Height = 680, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        DialogUiBehavior.CloseOnEscape(dialog);
        var panel = new StackPanel { Margin = new Thickness(16) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var colors = Strip();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        var chips = new WrapPanel();
        var editors = new Dictionary<string, TextBox>(StringComparer.Ordinal);
        var strip = new TitlePresetStrip { Document = CommonContent.LoadTitles(), Status = status, Chips = chips, Colors = colors, Editors = editors, Owner = dialog };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var more = new Button { Content = "⋯", Padding = new Thickness(8, 0, 8, 0) };
        DockPanel.SetDock(more, Dock.Right);
        header.Children.Add(more);
        header.Children.Add(new TextBlock { Text = "常用标题栏", FontWeight = FontWeights.SemiBold });
        strip.More = more;
        strip.MoreMenu = new ContextMenu();
        strip.MoreMenu.Items.Add(Item("导入 CSV…", strip.Import));
        strip.MoreMenu.Items.Add(Item("导出 CSV…", strip.Export));
        more.Click += strip.More_Click;
        panel.Children.Add(header);
        panel.Children.Add(chips);
        var saveCurrent = new Button { Content = "＋ 存当前标题栏", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        saveCurrent.Click += strip.SaveCurrent_Click;
        panel.Children.Add(saveCurrent);
        foreach (var field in TitleBlockData.Fields.Where(f => !f.Automatic && (frame.Additional || !f.Additional)))
        {
            AddField(panel, field.Label);
            var box = new TextBox { Text = current.GetValueOrDefault(field.Tag, ""), Margin = new Thickness(0, 2, 0, 6) };
            editors[field.Tag] = box;
            panel.Children.Add(box);
        }
        // A default preset fills an empty title block, the way a new frame would use it.
        if (current.Values.All(string.IsNullOrEmpty) && strip.Document.Presets.FirstOrDefault(p => p.Name == strip.Document.DefaultName) is { } preset)
            foreach (var (key, value) in preset.Values)
                if (editors.TryGetValue(key, out var editor)) editor.Text = value;
        strip.Render();
        panel.Children.Add(status);
        var apply = new Button { Content = "生成预览计划", Margin = new Thickness(0, 6, 0, 0) };
        if (TryFindResource("PrimaryButton") is Style primary) apply.Style = primary;
        panel.Children.Add(apply);
        Dictionary<string, string>? changed = null;
        apply.Click += (_, _) =>
        {
            var values = editors.Where(pair => pair.Value.Text != current.GetValueOrDefault(pair.Key, ""))
                .ToDictionary(pair => pair.Key, pair => pair.Value.Text, StringComparer.Ordinal);
            if (values.Count == 0)
            {
                status.Text = "没有改动。";
                return;
            }
            var check = DraftTitleTools.Decode(DraftTitleTools.WriteId, JsonSerializer.SerializeToElement(new DraftTitleWriteArguments(values), ToolArgumentJson), out _);
            if (!check.Valid)
            {
                status.Text = check.Message;
                return;
            }
            changed = values;
            dialog.DialogResult = true;
        };
        if (dialog.ShowDialog() != true || changed is null) return;
        if (_status?.SessionId != target.SessionId || _status?.Document?.Id != target.Document.Id)
        {
            PlanPreview.Text = "表单打开期间目标图纸已变化，请重新打开。";
            return;
        }
        await RunFormToolAsync(target, DraftTitleTools.WriteId,
            JsonSerializer.SerializeToElement(new DraftTitleWriteArguments(changed), ToolArgumentJson),
            $"标题栏：更新 {changed.Count} 项");
    }

    /// <summary>The current title values by tag; an empty map when the read fails.</summary>
    private async Task<Dictionary<string, string>> ReadTitleValuesAsync(CadStatus target)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var result = await _tools.ExecuteAsync(target.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"),
                DraftTitleTools.ReadId, target.SessionId, target.Document!.Id, JsonSerializer.SerializeToElement(new { })), _lifetime.Token);
            if (result.Success && result.Data is { ValueKind: JsonValueKind.Object } data)
            {
                var source = data.TryGetProperty("values", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : data;
                foreach (var property in source.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String))
                    values[property.Name] = property.Value.GetString()!;
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or OperationCanceledException or UnauthorizedAccessException)
        {
            AddLog("读取标题栏未完成：" + error.Message);
        }
        return values;
    }

    /// <summary>
    /// The parts-list editor: the drawing's BOM rows in a grid, the saved parts and named sets
    /// above it, CSV and Excel round trips, and the consistency check. Saving turns the grid into
    /// a bom.table.save plan; a requested repair into bom.consistency.repair.
    /// </summary>
    private async Task OpenBomEditorPanel()
    {
        var target = _status;
        if (target?.Document is null)
        {
            PlanPreview.Text = "请先连接空闲 CAD，再编辑明细表。";
            return;
        }
        BomDataDocument current;
        try
        {
            var read = await _tools.ExecuteAsync(target.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"),
                BomTools.ReadId, target.SessionId, target.Document.Id, JsonSerializer.SerializeToElement(new { })), _lifetime.Token);
            if (_closed) return;
            if (!read.Success || read.Data is not { } data)
            {
                PlanResultPanel.Visibility = Visibility.Visible;
                PlanPreview.Text = "读取明细表未完成：" + read.Message;
                return;
            }
            current = BomData.Decode(data.GetRawText());
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or ArgumentException
            or OperationCanceledException or UnauthorizedAccessException)
        {
            if (!_closed) PlanPreview.Text = "读取明细表未完成：" + error.Message;
            return;
        }
        var rows = new ObservableCollection<BomEditRow>(BomData.DisplayOrder(current).Select(row =>
            new BomEditRow(new BomRowDraft(row.Sequence, row.Code, row.Name, row.Quantity, row.Material, row.UnitWeight, row.TotalWeight, row.Remark),
                row.InternalId.ToString("D"), row.TotalWeight)));
        var dialog = new Window { Owner = this, Title = "明细表", Width = 1180, Height = 760, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        DialogUiBehavior.CloseOnEscape(dialog);
        var colors = Strip();
        var root = new DockPanel { Margin = new Thickness(14) };
        dialog.Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, Margin = new Thickness(0, 6, 0, 6) };
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        var check = new Button { Content = "校验一致性", Margin = new Thickness(0, 0, 6, 0) };
        var repair = new Button { Content = "生成修复计划", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 6, 0) };
        var auditOutput = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var editor = new MainWindowDataEditor
        {
            grid = grid, owner = this, current = current, rows = rows, feedback = feedback, check = check,
            repair = repair, target = target, auditOutput = auditOutput, dialog = dialog,
        };
        var handlers = BindBomEditor(grid, rows, current, feedback, check, repair, target, auditOutput);
        editor.changed = handlers.Changed;

        // Saved single parts and named sets of rows.
        var partChips = new WrapPanel();
        var partStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var parts = new CommonPartsStrip { Document = CommonContent.LoadParts(), Status = partStatus, Chips = partChips, Colors = colors, Grid = grid, Rows = rows, Owner = dialog, More = new Button { Content = "⋯", Padding = new Thickness(8, 0, 8, 0) }, MoreMenu = new ContextMenu() };
        parts.MoreMenu.Items.Add(Item("导入 CSV…", parts.Import));
        parts.MoreMenu.Items.Add(Item("导出 CSV…", parts.ExportCsv));
        parts.More.Click += parts.OpenMoreMenu;
        var saveSelected = new Button { Content = "＋ 存选中行", Margin = new Thickness(0, 0, 6, 0) };
        saveSelected.Click += parts.SaveSelected_Click;
        top.Children.Add(StripHeader("常用零件", saveSelected, parts.More));
        top.Children.Add(partChips);
        top.Children.Add(partStatus);
        parts.Render();
        var setChips = new WrapPanel();
        var setStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var sets = new CommonSetsStrip { doc = CommonContent.LoadBomSets(), status = setStatus, grid = grid, rows = rows, owner = dialog, chips = setChips, c = colors, more = new Button { Content = "⋯", Padding = new Thickness(8, 0, 8, 0) }, moreMenu = new ContextMenu() };
        sets.moreMenu.Items.Add(Item("导入 CSV…", sets.ImportCsv));
        sets.moreMenu.Items.Add(Item("导出 CSV…", sets.ExportCsv));
        sets.more.Click += sets.OpenMoreMenu;
        var saveSet = new Button { Content = "＋ 存当前明细表", Margin = new Thickness(0, 0, 6, 0) };
        saveSet.Click += sets.SaveCurrent;
        top.Children.Add(StripHeader("常用明细表", saveSet, sets.more));
        top.Children.Add(setChips);
        top.Children.Add(setStatus);
        sets.Show();

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        var tools = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        tools.Children.Add(Action("加一行", handlers.Add));
        tools.Children.Add(Action("删除选中行", handlers.Remove));
        tools.Children.Add(Action("导入 CSV…", editor.OnImportCsv));
        tools.Children.Add(Action("导出 CSV…", editor.OnExportCsv));
        tools.Children.Add(Action("导入 Excel…", editor.OnImportExcel));
        tools.Children.Add(Action("导出 Excel…", handlers.Export));
        check.Click += (_, e) => editor.OnCheck(check, e);
        repair.Click += editor.OnPrepareRepair;
        tools.Children.Add(check);
        tools.Children.Add(repair);
        var save = new Button { Content = "生成保存计划" };
        if (TryFindResource("PrimaryButton") is Style primary) save.Style = primary;
        save.Click += (_, e) => editor.Save(save, e);
        tools.Children.Add(save);
        bottom.Children.Add(tools);
        bottom.Children.Add(feedback);
        bottom.Children.Add(auditOutput);
        root.Children.Add(grid);

        if (dialog.ShowDialog() != true) return;
        if (_status?.SessionId != target.SessionId || _status?.Document?.Id != target.Document.Id)
        {
            PlanPreview.Text = "表单打开期间目标图纸已变化，请重新打开。";
            return;
        }
        if (editor.prepareRepair)
            await RunFormToolAsync(target, BomTools.RepairConsistencyId, JsonSerializer.SerializeToElement(new { }), "明细表：按 DWG 数据修复表格与球标");
        else if (editor.replacement is { } replacement)
            await RunFormToolAsync(target, BomTools.SaveTableId,
                JsonSerializer.SerializeToElement(new BomTableSaveArguments(replacement), ToolArgumentJson),
                $"明细表：保存 {replacement.Length} 行并重绘");

        Button Action(string text, RoutedEventHandler handler)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0) };
            button.Click += handler;
            return button;
        }

        DockPanel StripHeader(string title, Button add, Button moreButton)
        {
            var header = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
            DockPanel.SetDock(moreButton, Dock.Right);
            DockPanel.SetDock(add, Dock.Right);
            header.Children.Add(moreButton);
            header.Children.Add(add);
            header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            return header;
        }
    }

    /// <summary>Tool arguments the way the tools read them: camelCase names.</summary>
    private static readonly JsonSerializerOptions ToolArgumentJson = new(JsonSerializerDefaults.Web);

    /// <summary>Chip colours for the preset strips, from the current theme brushes.</summary>
    private StripColors Strip()
    {
        Brush Find(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
        return new StripColors(Find("AppCardBrush", Brushes.White), Find("AppBorderBrush", Brushes.Gray),
            Find("AppButtonBrush", Brushes.WhiteSmoke), Find("AppForegroundBrush", Brushes.Black),
            Find("AppMutedBrush", Brushes.Gray), Find("AppAccentBrush", Brushes.SteelBlue));
    }

    /// <summary>Scrolls to the newest card once it is laid out, while the chat follows the latest.</summary>
    private void FollowLatestChat()
    {
        if (!_followLatestChat) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, TaskChatScroll.ScrollToEnd);
        JumpToLatestButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>SHA-256 of a file as uppercase hex, the form the plug-in reports.</summary>
    internal static string HashFile(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Probe failure codes in the same words as a failed connection; null means no answer.</summary>
    private static string ProbeFailureText(string? code) => code switch
    {
        "connection_failed" => "无法建立连接",
        null or "" => "未响应",
        _ => DescribeConnectionError(code),
    };

    private static void AddField(StackPanel panel, string label) =>
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 2) });

    /// <summary>A one-line question; null when cancelled or left blank.</summary>
    private static string? AskText(Window owner, string title, string initial)
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 0, 0, 10) };
        var ok = new Button { Content = "确定", IsDefault = true, Width = 80, HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(box);
        panel.Children.Add(ok);
        var dialog = new Window { Owner = owner, Title = title, Width = 340, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Content = panel };
        DialogUiBehavior.CloseOnEscape(dialog);
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(box.Text) ? box.Text.Trim() : null;
    }

    /// <summary>A preset chip: caption, a detail line under it, and the full content as tooltip.</summary>
    private static Button Chip(StripColors colors, string caption, string detail, string toolTip)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = caption, Foreground = colors.Text, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(detail))
            content.Children.Add(new TextBlock { Text = detail, Foreground = colors.Muted, FontSize = 11 });
        return new Button
        {
            Content = content, ToolTip = toolTip, Background = colors.Chip, BorderBrush = colors.Border,
            Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 6),
        };
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>One tooltip line of a title preset: the field label, or the tag when unknown.</summary>
    private static string PresetValueLine(KeyValuePair<string, string> pair) =>
        (TitleBlockData.Fields.FirstOrDefault(f => f.Tag == pair.Key)?.Label ?? pair.Key) + "：" + pair.Value;

    // Field helpers of the extended drawing form; a bad value is a FormatException for the caller.
    private void Text(string key, string label, string value, bool wide = false) => AddDrawingField(key, label, value, wide);

    private string Field(string key) => _drawingFields.TryGetValue(key, out var box) ? box.Text.Trim() : "";

    private CadPoint Point3(string key) =>
        ParsePoint(Field(key), out var point) ? point : throw new FormatException($"{FieldLabel(key)}格式为 X,Y，小数使用点号。");

    private double Number(string key) =>
        TryParseInvariantDouble(Field(key), out var value) ? value : throw new FormatException($"{FieldLabel(key)}须为有限数值，小数使用点号。");

    private CadPoint[] ParsePoints()
    {
        var lines = Field("points").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var points = new CadPoint[lines.Length];
        for (var index = 0; index < lines.Length; index++)
            if (!ParsePoint(lines[index], out points[index])) throw new FormatException($"第 {index + 1} 行格式应为 X,Y，小数使用点号。");
        return points;
    }

    /// <summary>The label shown beside a drawing field, for error messages.</summary>
    private string FieldLabel(string key) =>
        _drawingFields.TryGetValue(key, out var box) && box.Parent is Grid row && row.Children[0] is TextBlock label ? label.Text : key;
}

public partial class MainWindow
{
    /// <summary>The parts-list dialog's state that its handlers share.</summary>
    private sealed partial class MainWindowDataEditor
    {
        public DataGrid grid = null!;
        public MainWindow owner = null!;
        public BomDataDocument current = null!;
        public ObservableCollection<BomEditRow> rows = null!;
        public TextBlock feedback = null!;
        public Button check = null!;
        public Button repair = null!;
        public CadStatus target = null!;
        public TextBox auditOutput = null!;
        public Window dialog = null!;
        /// <summary>Set by Save: the rows of the plan to write.</summary>
        public BomReplacementRow[]? replacement;
        /// <summary>Set by OnPrepareRepair: the dialog closed to plan a consistency repair.</summary>
        public bool prepareRepair;
        /// <summary>The editor's comparison of the grid with the rows read from the drawing.</summary>
        public Func<bool> changed = null!;

        internal bool HasUnsavedChanges() => changed();
    }

    private sealed partial class PlanProgress
    {
        /// <summary>
        /// Reports through PlanProgressReporter and keeps its last completed count, so a failed
        /// run marks the step that was running.
        /// </summary>
        internal void ReportProgress(int completed, int total, string toolId)
        {
            var reporter = new PlanProgressReporter { LastCompleted = lastCompleted, Window = scope.owner, Plan = scope.plan };
            reporter.Report(completed, total, toolId);
            lastCompleted = reporter.LastCompleted;
        }
    }
}
