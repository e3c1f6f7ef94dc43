/*
 * Builds the standard-part drawer's specification pickers and inserts the chosen part through the
 * same prepare-then-execute plan path as other tools. It also resumes paused sheet workflows,
 * wrapping each run in a view-follow begin/end pair, and writes the summary text shown after a
 * task. It keeps the window alive in the tray, and allows an exit only when every busy flag
 * (_executing, _planning, _submissionPending, _installing, workflow start or run) is clear. The
 * drawer methods share _drawerSelectedPart, _drawerPartDetails and _drawerInsertButton. The
 * view-follow and engine methods share the _viewFollowPlan, _viewControl* and _engine* fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the spec controls under the first two children of selection, which are kept.
    /// Everything after them is removed first, so re-rendering for another family never stacks old
    /// combos.
    /// </summary>
    private void RenderDrawerSpecifiers(
        StackPanel selection,
        BuiltInPart[] parts,
        BuiltInPartFamily family)
    {
        while (selection.Children.Count > 2) selection.Children.RemoveAt(2);
        // Cleared before the new controls exist so a part from the previous list cannot be
        // inserted while the new lists are filling.
        _drawerSelectedPart = null;
        if (parts.Length == 0)
        {
            selection.Children.Add(Label("没有找到匹配的规格。", 11));
            return;
        }
        selection.Children.Add(Label("规格", 13, true));
        // The bolt layout is chosen from the first element only; OfType then drops any non-bolt
        // entries that follow it.
        if (parts[0] is BuiltInHexBoltPart first && first.CatalogFamilyId is null)
        {
            var bolts = parts.OfType<BuiltInHexBoltPart>().ToArray();
            var diameters = StandardPartSelection.BoltDiameters(bolts);
            var diameter = new ComboBox { ItemsSource = diameters, Margin = new Thickness(0, 5, 0, 8), MinHeight = 28 };
            var length = new ComboBox { Margin = new Thickness(0, 5, 0, 8), MinHeight = 28 };
            selection.Children.Add(Label("公称直径 d / mm", 11));
            selection.Children.Add(diameter);
            selection.Children.Add(Label("公称长度 L / mm", 11));
            selection.Children.Add(length);
            // Handlers are wired before SelectedIndex is set below, so selecting index 0 cascades:
            // the diameter handler fills lengths and picks the first, and the length handler looks
            // up the bolt and calls SetDrawerPart.
            diameter.SelectionChanged += (_, _) =>
            {
                // No selection arrives as null and is passed on as NaN.
                double? value = diameter.SelectedItem as double?;
                var lengths = StandardPartSelection.BoltLengths(value ?? double.NaN, bolts);
                length.ItemsSource = lengths;
                length.SelectedIndex = lengths.Count > 0 ? 0 : -1;
            };
            length.SelectionChanged += (_, _) =>
            {
                // Both combos must hold a double; otherwise the part is null, which disables
                // Insert.
                var selected = diameter.SelectedItem is double current && length.SelectedItem is double value
                    ? StandardPartSelection.Bolt(current, value, bolts) : null;
                SetDrawerPart(selected, family);
            };
            diameter.SelectedIndex = 0;
        }
        else
        {
            var specifications = new ComboBox { ItemsSource = parts, DisplayMemberPath = "Specification",
                Margin = new Thickness(0, 5, 0, 8), MinHeight = 28 };
            specifications.SelectionChanged += (_, _) =>
                SetDrawerPart(specifications.SelectedItem as BuiltInPart, family);
            selection.Children.Add(specifications);
            specifications.SelectedIndex = 0;
        }
        // These controls are created after the cascade above has already run, so SetDrawerPart at
        // that point updated stale or null fields.
        _drawerPartDetails = Label("", 11);
        _drawerPartDetails.Margin = new Thickness(0, 8, 0, 8);
        selection.Children.Add(_drawerPartDetails);
        _drawerInsertButton = new Button { Content = "插入当前视口中心",
            Style = (Style)FindResource("DrawerActionCard"), IsEnabled = false };
        _drawerInsertButton.Click += async (_, _) => await InsertDrawerPart();
        selection.Children.Add(_drawerInsertButton);
        // Re-applies whatever the cascade selected so the new label and button reflect it.
        SetDrawerPart(_drawerSelectedPart, family);
    }

    /// <summary>
    /// Null checks matter because selection handlers call this before the details label and button
    /// are rebuilt. Dimensions use up to three decimals in the invariant culture, so 12.5 prints
    /// "12.5", 10 prints "10" and 3.14159 prints "3.142". A missing unit defaults to mm.
    /// </summary>
    private void SetDrawerPart(BuiltInPart? part, BuiltInPartFamily family)
    {
        _drawerSelectedPart = part;
        if (_drawerPartDetails is not null)
            _drawerPartDetails.Text = part is null ? "选择有效规格后可插入。" :
                $"{part.Specification}\n" + string.Join(" · ", part.Dimensions.Select(d =>
                    $"{d.Label.Replace("示意", "")} {d.Millimeters.ToString("0.###", CultureInfo.InvariantCulture)} {d.Unit ?? "mm"}"));
        if (_drawerInsertButton is not null)
            _drawerInsertButton.IsEnabled = part is not null;
    }

    /// <summary>
    /// The part is captured before awaiting, so a selection change mid-insert does not alter what
    /// is sent. The button stays disabled for the whole call so a second click cannot queue a
    /// duplicate insert.
    /// </summary>
    private async Task InsertDrawerPart()
    {
        var part = _drawerSelectedPart;
        if (part is null || _drawerInsertButton is null) return;
        _drawerInsertButton.IsEnabled = false;
        try
        {
            // The insert call passes the origin coordinates and a true flag.
            var result = await InsertBuiltInPartAsync(new BuiltInPartInsertArguments(
                part.Id, 0, 0, true));
            if (_drawerPartDetails is not null)
                _drawerPartDetails.Text = result.Success ?
                    "已插入：" + part.Specification :
                    "插入未完成：" + result.Message;
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or OperationCanceledException)
        {
            // Transport, state or cancellation failures leave the outcome unknown, so the text
            // asks the user to check the drawing rather than claiming failure.
            if (_drawerPartDetails is not null)
                _drawerPartDetails.Text = "插入结果未确认，请核对当前图纸：" + error.Message;
        }
        finally
        {
            // Re-enabled from the current selection, which may have changed or been cleared while
            // awaiting.
            if (_drawerInsertButton is not null) _drawerInsertButton.IsEnabled = _drawerSelectedPart is not null;
        }
    }

    /// <summary>
    /// Rejects the call unless CAD reports Ready and no other execution or read is in flight. The
    /// prepared plan is shown even when preparation failed, so the user sees the error in the plan
    /// panel.
    /// </summary>
    private async Task<ToolExecutionResult> InsertBuiltInPartAsync(BuiltInPartInsertArguments arguments)
    {
        var target = _status;
        if (target?.Readiness != CadReadiness.Ready)
            return ToolExecutionResult.Failed("cad_not_ready", "请等待 CAD 连接并空闲后插入。");
        if (_executing || _reading) return ToolExecutionResult.Failed("cad_busy", "正在处理操作，请稍后重试。");
        var prepared = ToolPlanFactory.Prepare(target, "standard.builtin.insert",
            BuiltInStandardParts.Encode(arguments), null);
        PlanResultPanel.Visibility = Visibility.Visible;
        ShowPreparedPlan(prepared, null, true, "本地工具",
            prepared.Ready ? PlanPresentation.Step(prepared.Plan!.Step) : null, false);
        if (!prepared.Ready) return ToolExecutionResult.Failed(prepared.ErrorCode!, prepared.Message);
        var completed = await ExecutePendingPlanAsync();
        // A null execution result means completion was never confirmed, reported as
        // result_unknown.
        return completed ?? ToolExecutionResult.Failed("result_unknown", "插入结果未确认，请检查图纸后再操作。");
    }

    private void AddDrawerCard(StackPanel content)
    {
        var card = new Border
        {
            Child = content, Padding = new Thickness(12), CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12)
        };
        // Resource references, unlike fixed brushes, follow later theme resource changes.
        card.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");
        card.SetResourceReference(Border.BackgroundProperty, "AppBackgroundBrush");
        StandardDrawerCards.Children.Add(card);
    }

    private void OpenStandardPartGuide(object sender, RoutedEventArgs e)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Guides", "Guide_StandardPartLibrary.md");
        try
        {
            // Shell execution hands the markdown file to the system's default handler; a missing
            // file or handler is logged rather than thrown.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error) when (error is Win32Exception or IOException)
        {
            AddLog("无法打开指导手册：" + error.Message);
        }
    }

    private bool WorkflowBusy => _sheetWorkflowStarting || (_workflowRunner?.IsRunning ?? false);

    /// <summary>
    /// Resume is offered only with a stored plan and a runner in a stopped-but-recoverable state;
    /// Succeeded, Cancelled and running states are excluded.
    /// </summary>
    private bool CanResumeSheetWorkflow => _sheetWorkflowPlan is not null &&
        _workflowRunner?.Snapshot.State is WorkflowState.Partial or WorkflowState.ChangesPending
            or WorkflowState.Blocked or WorkflowState.Expired;

    /// <summary>
    /// Returns silently if anything else is busy or the runner is running. The three flags set here
    /// make CanExitAssistant and the other entry points refuse work until the outer finally clears
    /// them, which also happens on the early Succeeded return.
    /// </summary>
    internal async Task ResumeSheetWorkflowAsync()
    {
        if (_submissionPending || _planning || _executing ||
            _workflowRunner is not { IsRunning: false } runner || _sheetWorkflowPlan is not { } plan)
            return;
        _submissionPending = _sheetWorkflowStarting = _executing = true;
        try
        {
            // Each stage still marked Running is passed to ReconcileAsync first; if that alone
            // leaves the workflow Succeeded, nothing is rerun.
            foreach (var stage in runner.Snapshot.Stages.Where(s => s.State == WorkflowStageState.Running))
                await runner.ReconcileAsync(stage.Id, _lifetime.Token);
            if (runner.Snapshot.State == WorkflowState.Completed) return;
            // A resume response means the plugin still holds a follow session for this plan and
            // its state is reused; otherwise a fresh follow is begun.
            var startupState = await ViewControlAsync(plan, "resume", _lifetime.Token);
            if (startupState is null)
            {
                await BeginViewFollowAsync(plan, _lifetime.Token);
            }
            else
            {
                _viewFollowPlan = plan;
                ApplyViewState(startupState);
            }
            try
            {
                await runner.RunAsync(null, true, _lifetime.Token);
                _conversation.RecordWorkflowResume(runner.Snapshot);
                RefreshConversationRecords();
            }
            finally
            {
                // Always ends the follow session, passing whether the run completed, even when
                // RunAsync throws.
                await EndViewFollowAsync(plan,
                    runner.Snapshot.State == WorkflowState.Completed);
            }
        }
        finally
        {
            _submissionPending = _sheetWorkflowStarting = _executing = false;
        }
    }

    /// <summary>
    /// An async void handler, so only the listed exception types are caught and turned into a log
    /// line plus an attention card; the card's resume option reflects CanResumeSheetWorkflow at
    /// that moment.
    /// </summary>
    internal async void ResumeSheetWorkflowClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            await ResumeSheetWorkflowAsync();
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or InvalidOperationException)
        {
            AddLog("续做核验未完成：" + error.Message);
            ShowCompactTask(new CompactTaskState(CompactTaskKind.Attention, "续做尚未开始",
                "无法核实当前图纸或连接，请检查后再续做；不会重发已完成阶段。", "",
                false, null, false, null, null, false, CanResumeSheetWorkflow, null, 0, 0, 0, false), true);
        }
    }

    private void StandardPartLibraryClicked(object sender, RoutedEventArgs e)
    {
        if (_closed) return;
        // A button tag is adopted only if it names a known family; otherwise the previously chosen
        // family stays.
        if (sender is Button { Tag: string familyId } && BuiltInStandardParts.FindFamily(familyId) is not null)
            _drawerFamilyId = familyId;
        DrawerPanel.Visibility = Visibility.Visible;
        DrawerTabs.SelectedIndex = 0;
        MakeRoomForSidePanels();
        DrawerToggleButton.Content = "›";
        RefreshStandardDrawer();
    }

    private void StandardPartImportClicked(object sender, RoutedEventArgs e) =>
        OpenStandardPartImportPanel(null);

    /// <summary>
    /// Opens the import window with that published library part selected, where its specification
    /// is previewed and inserted.
    /// </summary>
    private void SelectLibraryPart(string versionId) => OpenStandardPartImportPanel(null, versionId);

    private void OpenStandardPartImportPanel(string? suggestedName, string? selectVersionId = null)
    {
        if (_closed) return;
        // Both callbacks read _status when invoked, not when the dialog opens, so readiness is
        // rechecked for every inspect and insert.
        var window = new StandardPartImportWindow(this, suggestedName, async path =>
        {
            var state = _status;
            if (state?.Readiness != CadReadiness.Ready) return null;
            var result = await _tools.InspectPartTemplateAsync(state, path, default);
            // A plugin lacking the inspect tool gets its own message; any other failure surfaces
            // its result message as an exception.
            if (result.ErrorCode == "tool_not_registered")
                throw new InvalidOperationException("当前 AutoCAD 已加载的 RENVATRO 插件版本不支持模板探查。请重启 AutoCAD，加载本次构建的插件后重新连接。");
            if (!result.Success) throw new InvalidOperationException(result.Message);
            return ToolClient.DecodePartTemplate(result);
        }, async arguments =>
        {
            var state = _status;
            if (state?.Readiness != CadReadiness.Ready)
                return ToolExecutionResult.Failed("cad_not_ready", "请先连接空闲的 AutoCAD 并核对当前图纸。");
            return await _tools.InsertStandardPartAsync(state, arguments, default);
        }, selectVersionId);
        // Modal: this method returns only after the import window closes.
        window.ShowDialog();
    }

    private static string TaskResultSummary(ToolPlan plan, ToolExecutionResult result) =>
        WithNotes(TaskHeadline(plan, result), result.Message);

    /// <summary>
    /// Appends note lines from message that start with one of the fixed prefixes and are not
    /// already inside the headline. For example, headline "H" with message "Done\r\n  提醒：X" gives
    /// "H\n提醒：X", because CRLF is normalised and lines are trimmed before matching.
    /// </summary>
    internal static string WithNotes(string headline, string? message)
    {
        var notes = (message ?? "").Replace("\r\n", "\n").Split('\n').Select(line => line.Trim())
            .Where(line => (line.StartsWith("提醒：", StringComparison.Ordinal) ||
                line.StartsWith("采用的假设：", StringComparison.Ordinal) ||
                line.StartsWith("✏️ 本次修改", StringComparison.Ordinal) ||
                line.StartsWith("📌 按规则补充", StringComparison.Ordinal) ||
                line.StartsWith("⚠️ 有矛盾，这样处理的", StringComparison.Ordinal)) && !headline.Contains(line, StringComparison.Ordinal)).ToArray();
        return notes.Length == 0 ? headline : headline + "\n" + string.Join("\n", notes);
    }

    /// <summary>
    /// With several steps, steps are grouped by tool; draw.* groups read as a count then the name,
    /// and others as the name then a count. For example, three draw.circle steps give "3 个" plus
    /// the circle tool's name. Single throws if a tool id is missing from ToolCatalog. A single
    /// step uses fixed text for three tools and the cleaned result message otherwise.
    /// </summary>
    private static string TaskHeadline(ToolPlan plan, ToolExecutionResult result) =>
        plan.Steps.Count > 1 ? "已完成绘图：" + string.Join("、", plan.Steps.GroupBy(s => s.ToolId).Select(group =>
            group.Key.StartsWith("draw.", StringComparison.Ordinal) ?
                $"{group.Count()} 个{ToolCatalog.Definitions.Single(t => t.Id == group.Key).Name}" :
                $"{ToolCatalog.Definitions.Single(t => t.Id == group.Key).Name} {group.Count()} 次")) + "。" :
        plan.Step.ToolId switch
        {
            "example.flange.create" => "已绘制法兰俯视图与侧视图，包含四个安装孔。",
            "standard.builtin.insert" => "已插入所选标准件。",
            "frame.geometry.create" => "已建立工程图框。",
            _ => TaskFeedback.Clean(result.Message)
        };

    private bool CanExitAssistant =>
        !_executing && !_planning && !_submissionPending && !_installing && !WorkflowBusy;

    private void InitializeTray()
    {
        // The restart server asks whether exit may proceed. When refused while no window or mini
        // bar is visible, the assistant is restored so the busy task is in view. Its pipe loop
        // runs off the UI thread, so both calls go through the dispatcher.
        _restartServer = new AssistantRestartServer(() => Dispatcher.Invoke(() =>
        {
            var accepted = CanExitAssistant;
            if (!accepted && !IsVisible && _miniBar?.IsVisible != true) RestoreAssistant();
            return accepted;
        }), () => Dispatcher.Invoke(ExitFromTray));
        _restartServer.Start();
        try
        {
            _tray = new DesktopTray(ShowFromMiniBar, ShowMiniFromTray, RestoreAssistant, HideAssistant, ExitFromTray,
                () => CanExitAssistant);
            _tray.SetTheme(_theme == "light");
        }
        catch (Exception error) when (error is Win32Exception or IOException or ArgumentException)
        {
            // A tray that cannot be created stays null, which makes OnClosing let the window close
            // and exit normally.
            _tray?.Dispose();
            _tray = null;
            AddLog("托盘入口不可用，关闭窗口将正常退出：" + error.Message);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The base handler runs first so its cancellation is respected. Hiding instead of closing
        // happens only after services start, while no exit was requested and a tray exists to
        // reopen from.
        if (e.Cancel || !_initializeServices || _exitRequested || _tray is null) return;
        e.Cancel = true;
        SaveLocalWorkspace();
        HideAssistant();
    }

    private void ShowMiniFromTray()
    {
        Hide();
        // Remembered so RestoreAssistant reopens the mini bar rather than the full window.
        _lastAssistantView = "mini";
        _miniBar?.Show();
        _miniBar?.Activate();
        _miniBar?.FocusInput();
    }

    internal void HideAssistant()
    {
        _miniBar?.Hide();
        Hide();
    }

    internal void RestoreAssistant()
    {
        if (_lastAssistantView == "mini") ShowMiniFromTray();
        else ShowFromMiniBar();
    }

    private void ExitFromTray()
    {
        // Guards against re-entry once shutdown has begun or the window is closed.
        if (_exitRequested || _closed) return;
        if (!CanExitAssistant)
        {
            RestoreAssistant();
            AddLog("任务正在进行，请等待完成或停止任务后退出。");
            return;
        }
        // Set before Shutdown so OnClosing lets the close through instead of hiding to the tray.
        _exitRequested = true;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Lets an external shutdown close the window instead of having OnClosing hide it.
    /// </summary>
    internal void AllowSystemExit() => _exitRequested = true;

    /// <summary>
    /// Returns whether drawing may start and leaves the reason for refusal in
    /// _engineAdmissionFailure. A successful capability check is cached per CAD session and process
    /// id, so later calls skip the round trip until either changes.
    /// </summary>
    private async Task<bool> EnsureDrawingEngineAsync(CadStatus target)
    {
        if (!PluginReady)
        {
            _engineAdmissionFailure = ToolExecutionResult.Failed("plugin_update_required",
                _automaticPluginUpdate?.StatusMessage ?? _pluginReadinessMessage ?? "配套插件尚未核验，未绘图。");
            return false;
        }
        if (_engineSession == target.SessionId && _engineProcess == target.ProcessId)
        {
            return true;
        }
        // Preset so the early returns below carry the not-ready failure.
        _engineAdmissionFailure = ToolExecutionResult.Failed("cad_not_ready", "当前 CAD 图纸或状态未就绪，请稍后重试。本次尚未绘图。");
        if (target.Document is null) return false;
        // This plan is never executed; it only carries the session, process and document ids that
        // the capabilities request needs.
        var probe = ToolPlanFactory.Prepare(target, "draw.circle",
            DrawCircleTool.Encode(new DrawCircleArguments(new CadPoint(0, 0), 1)), null).Plan;
        if (probe is null) return false;
        var capabilities = await ViewControlAsync(probe, "capabilities", _lifetime.Token);
        // Only engine version 2 is admitted. A reply with another version, or a plugin without the
        // follow tool, asks for a plugin update; no reply at all is treated as a connection
        // failure.
        if (capabilities?.EngineVersion != 2)
        {
            _engineAdmissionFailure = capabilities is not null || _viewControlErrorCode == "tool_not_registered" ?
                ToolExecutionResult.Failed("plugin_update_required", "请更新配套 CAD 插件后重启 AutoCAD。本次尚未绘图。") :
                ToolExecutionResult.Failed("cad_connection_failed", "连接绘图服务未完成，请确认 CAD 已启动并稍后重试。本次尚未绘图。");
            return false;
        }
        _engineProcess = target.ProcessId;
        _engineSession = target.SessionId;
        return true;
    }

    /// <summary>
    /// Sends one view.task_follow request with a fresh id and a two-second deadline linked to
    /// token. It records the error code and a user-facing failure text, and returns the decoded
    /// state only on success with data.
    /// </summary>
    private async Task<ViewFollowState?> ViewControlAsync(ToolPlan plan, string action,
        CancellationToken token)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            var result = await _tools.ExecuteAsync(plan.ProcessId, new ToolInvocation(1,
                Guid.NewGuid().ToString("N"), "view.task_follow", plan.SessionId,
                plan.DocumentId, ViewFollowControl.Encode(new ViewFollowRequest(
                    plan.Id, action, true))), deadline.Token);
            _viewControlErrorCode = result.ErrorCode;
            _viewControlFailure = result.Success ? null : result.ErrorCode == "tool_not_registered" ?
                "CAD 插件版本较旧，请更新配套插件后重启 CAD；当前保持原视野。" :
                "视窗跟随未就绪：" + result.Message;
            return result.Success && result.Data is { } data
                ? JsonSerializer.Deserialize<ViewFollowState>(data) : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or
            OperationCanceledException or UnauthorizedAccessException)
        {
            _viewControlErrorCode = "view_connection_failed";
            _viewControlFailure = "视窗跟随连接未完成；当前保持原视野。";
            return null;
        }
    }

    /// <summary>
    /// Resets all follow state, then starts following only if some step creates geometry. Because
    /// &amp;&amp; binds tighter than ||, a step qualifies if it is a draw.* tool needing no
    /// selection, or one of the listed creation tools.
    /// </summary>
    private async Task BeginViewFollowAsync(ToolPlan plan, CancellationToken token)
    {
        _viewFollowPlan = null;
        _lastViewPlan = null;
        _hasTaskGeometry = false;
        _viewFollowMessage = null;
        _viewControlFailure = null;
        if (!plan.Steps.Any(step => step.ToolId.StartsWith("draw.", StringComparison.Ordinal) &&
            !ToolPlanFactory.RequiresSelection(step.ToolId) ||
            step.ToolId is "drawing.plate.create" or "drawing.sheet.create" or "drawing.profile.create" or
                "drawing.revolve.create" or "drawing.bend.create" or "drawing.assembly.bolted" or
                "standard.builtin.insert" or "example.flange.create" or "frame.geometry.create"))
        {
            return;
        }
        var state = await ViewControlAsync(plan, "begin", token);
        // The plan is remembered only when the plugin accepted the begin request.
        _viewFollowPlan = state is null ? null : plan;
        ApplyViewState(state);
    }


    /// <summary>
    /// Undo is offered only after a follow session has ended, one was recorded, and that task
    /// produced geometry.
    /// </summary>
    private bool CanUndoLastTask =>
        _viewFollowPlan is null && _lastViewPlan is not null && _hasTaskGeometry;
}
