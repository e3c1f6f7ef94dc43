/*
 * Turns the extended drawing form into checked argument records and submits them as tool calls,
 * asks the drawing side for view-framing info, and keeps a per-project local workspace of
 * conversation drafts and chat messages. Typing updates the in-memory draft through
 * ScheduleLocalWorkspaceSave, which restarts _workspaceSaveTimer so that disk writes happen once
 * after a burst of edits. Plan and result archiving rewrite the messages keyed by a task ID in the
 * current conversation, then save and re-render the chat. Any code that changes PlanInput itself
 * must set _restoringConversation around the change so it is not treated as a user edit. Project
 * switching, restoring and starting a new conversation each flush pending saves before
 * CurrentConversationId changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the argument record for the chosen extended tool from the form fields, validates it
    /// and submits it. Bad input from the field helpers arrives as FormatException and is written
    /// to the log, so a malformed field never leaves this async void handler.
    /// </summary>
    private async void ExtendedClicked(object sender, RoutedEventArgs e)
    {
        // Nothing runs while a command is executing or reading, after close, without a known
        // status, or with no tool selected; the pattern also binds the non-null status to target.
        if (_executing || _reading || _closed || _status is not { } target || ExtendedChoice.SelectedItem is not DrawingChoice choice) return;
        try
        {
            string? layer = OptionalLayer(Field("layer"));
            DrawingArguments arguments;
            switch (choice.Id)
            {
                case "draw.point":
                    arguments = new PointArguments(Point3("position"), layer);
                    break;
                case "draw.xline":
                    // With no layer given, the record gets "aux" in its last argument; an explicit
                    // layer leaves that argument null.
                    arguments = new XlineArguments(Point3("first"), Point3("through"), layer, layer is null ? "aux" : null);
                    break;
                case "draw.ellipse":
                    arguments = new EllipseArguments(Point3("center"), Number("major"), Number("minor"), Number("rotation"), layer);
                    break;
                case "draw.spline":
                    CadPoint[] vertices = ParsePoints();
                    // Only text that bool.TryParse accepts ("true" or "false", any letter case)
                    // passes; an empty field also rejects the request.
                    if (!bool.TryParse(Field("closed"), out bool closed)) throw new FormatException("闭合请输入 true 或 false。");
                    arguments = new SplineArguments(vertices, closed, layer);
                    break;
                case "draw.donut":
                    arguments = new DonutArguments(Point3("center"), Number("inner"), Number("outer"), layer);
                    break;
                case "draw.hatch":
                    // Same rule as the xline: "hatch" is passed only when the layer field is
                    // empty.
                    arguments = new HatchArguments(ParsePoints(), Field("pattern"), Number("scale"), layer, layer is null ? "hatch" : null);
                    break;
                case "draw.mtext":
                case "draw.text":
                    // Both text tools share one record built from the same fields; the content is
                    // taken straight from its text box.
                    arguments = new TextArguments(Point3("position"), _drawingFields["content"].Text, Number("height"), Number("rotation"), null, "text");
                    break;
                case "draw.parallel":
                case "draw.perpendicular":
                    string reference = OptionalLayer(Field("handle"));
                    // An empty start, end, foot or length field becomes null, meaning not given;
                    // any other text must parse. Distance is read only for the parallel tool, so a
                    // perpendicular request never needs it.
                    CadPoint? referenceStart = Field("start") == "" ? null : Point3("start");
                    CadPoint? referenceEnd = Field("end") == "" ? null : Point3("end");
                    double? distance = choice.Id == "draw.parallel" ? Number("distance") : null;
                    CadPoint? foot = Field("foot") == "" ? null : Point3("foot");
                    double? drawingLength = Field("length") == "" ? null : Number("length");
                    arguments = new RelationArguments(reference, referenceStart, referenceEnd, distance, foot, drawingLength, Field("side"), layer);
                    break;
                case "draw.offset":
                    arguments = new OffsetArguments(Field("handle"), Number("distance"), layer);
                    break;
                default:
                    throw new FormatException("请选择绘图工具。");
            }
            // A failed validation only adds a log line. A valid record goes to SubmitAsync, whose
            // call passes "extended-" followed by the tool ID as well as the plain tool ID.
            var validation = ExtendedDrawingTools.Validate(choice.Id, arguments);
            if (!validation.Valid)
                AddLog(validation.Message);
            else
                await SubmitAsync(target, choice.Name, ct => _tools.ExecuteAsync(target.ProcessId, "extended-" + choice.Id, choice.Id, target.SessionId, target.Document.Id, arguments, ct));
        }
        catch (FormatException ex) { AddLog(ex.Message); }
    }

    internal bool AutoFrameEnabled { get; private set; }

    /// <summary>向图纸端查询当前定位信息；无法确认返回 null。</summary>
    private async Task<string?> FrameInfoAsync(CadStatus target)
    {
        // The linked source cancels when either the window lifetime ends or 20 seconds pass. That
        // cancellation, like the listed I/O, data and JSON errors, is caught below and becomes
        // null. Other exception types still propagate.
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            // Sends a one-off "view.task_follow" invocation whose encoded request asks for
            // "frame_info"; each call uses fresh IDs for both the invocation and the request.
            ToolExecutionResult result = await _tools.ExecuteAsync(target.ProcessId,
                new ToolInvocation(1, Guid.NewGuid().ToString("N"), "view.task_follow",
                    target.SessionId, target.Document.Id,
                    ViewFollowControl.Encode(new ViewFollowRequest(Guid.NewGuid().ToString("N"), "frame_info", true))),
                deadline.Token);
            // A failed result and a thrown error look the same to the caller: both give null.
            return result.Success ? result.Message : null;
        }
        catch (Exception exc) when (exc is IOException or InvalidDataException or JsonException or OperationCanceledException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Mini-bar entry points are async void wrappers; both pass true as the last argument to
    /// FrameControlAsync. frame_fit takes "on" (fit now); the follow tool refuses it without one.
    /// </summary>
    internal async void FitFrameFromMiniBar() { await FrameControlAsync("frame_fit", "on", true); }

    internal async void SetAutoFrameFromMiniBar(bool enabled)
    {
        // The flag is sent as the text "on" or "off" with the "frame_auto" command.
        await FrameControlAsync("frame_auto", enabled ? "on" : "off", true);
    }

    private void InitializeLocalWorkspace()
    {
        // Must run first, since every later step reads _localWorkspace.
        _localWorkspace = _localWorkspaceStore.Load();
        string? warning = _localWorkspaceStore.Warning;
        if (warning is not null) AddLog(warning);
        // The tick handler stops the timer before saving, so each scheduled save fires once
        // instead of repeating every interval.
        _workspaceSaveTimer.Tick += (_, _) =>
        {
            _workspaceSaveTimer.Stop();
            SaveLocalWorkspace();
        };
        UpdateProjectWorkspaceDisplay();
        // 启动是一个干净的新工作区：不恢复上一段聊天。
        _localWorkspace.CurrentConversationId = Guid.NewGuid().ToString("N");
        // The flag makes ScheduleLocalWorkspaceSave return early if it is reached while the input
        // is cleared, so clearing does not touch drafts.
        _restoringConversation = true;
        PlanInput.Clear();
        _restoringConversation = false;
        ResetConversationView();
        ClearPendingPlan(null);
        PlanResultPanel.Visibility = Visibility.Collapsed;
        SetTaskState("待准备");
        RefreshLocalConversationHistory();
        RenderStoredChat();
    }

    /// <summary>
    /// Mirrors the input box into the current conversation's draft in memory and restarts the save
    /// timer; the disk write happens on the timer tick.
    /// </summary>
    private void ScheduleLocalWorkspaceSave()
    {
        if (_restoringConversation)
        {
            return;
        }

        LocalConversationDraft? existing = _localWorkspace.Conversations.FirstOrDefault(item => item.Id == _localWorkspace.CurrentConversationId);
        // Blank input drops the current record only when it has no messages, so an abandoned empty
        // draft vanishes from history while a conversation with messages stays.
        if (string.IsNullOrWhiteSpace(PlanInput.Text))
        {
            if (existing is not null && existing.Messages.Count == 0)
            {
                _localWorkspace.Conversations.Remove(existing);
            }
        }
        else
        {
            LocalConversationDraft draft = existing ?? new LocalConversationDraft
            {
                Id = _localWorkspace.CurrentConversationId,
                ProjectFolderPath = _localWorkspace.ProjectFolderPath,
            };
            draft.Prompt = PlanInput.Text;
            draft.ProjectFolderPath = _localWorkspace.ProjectFolderPath;
            draft.UpdatedAt = DateTimeOffset.Now;
            // The draft may be newly created above; the reference check adds it only once.
            if (!_localWorkspace.Conversations.Contains(draft)) _localWorkspace.Conversations.Add(draft);
            // Keeps the 100 most recently updated records across all projects. A 101st record
            // pushes out the oldest one, whatever folder it belongs to.
            _localWorkspace.Conversations = _localWorkspace.Conversations
                .OrderByDescending(item => item.UpdatedAt)
                .Take(100)
                .ToList();
        }

        RefreshLocalConversationHistory();
        // Stopping before starting restarts the interval, so ten quick keystrokes lead to one save
        // after the last.
        _workspaceSaveTimer.Stop();
        _workspaceSaveTimer.Start();
    }

    private void SaveLocalWorkspace()
    {
        // Only I/O and access errors are logged; any other exception from Save propagates to the
        // caller.
        try { _localWorkspaceStore.Save(_localWorkspace); }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            AddLog("本地工作区保存失败：" + exc.Message);
        }
    }

    private void RefreshLocalConversationHistory()
    {
        // The list control may not exist yet when this runs early in window setup, so the method
        // then does nothing.
        if (ConversationHistoryList is null) return;
        string projectPath = NormalizeProjectPath(_localWorkspace.ProjectFolderPath);
        // Both sides are normalized and compared ignoring case, so records saved under "C:\Proj\"
        // and "c:\proj" list together. Records with no folder match the empty path of the personal
        // space.
        var items = _localWorkspace.Conversations
            .Where(item => StringComparer.OrdinalIgnoreCase.Equals(NormalizeProjectPath(item.ProjectFolderPath), projectPath))
            .OrderByDescending(item => item.UpdatedAt)
            .Select(item => new ConversationHistoryItem(
                item.Id,
                MakeConversationTitle(item.Messages.FirstOrDefault(m => m.Role == "user")?.Content ?? item.Prompt),
                item.UpdatedAt.ToLocalTime().ToString("MM-dd HH:mm")))
            .ToArray();
        ConversationHistoryList.ItemsSource = items;
        ConversationHistoryCount.Text = items.Length.ToString();
        ConversationHistoryEmpty.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // For "D:\Work\Tower\" the heading shows "Tower". For a root such as "C:\", the file name
        // is empty, so the full path is shown instead.
        ConversationHistoryHeading.Text = string.IsNullOrWhiteSpace(_localWorkspace.ProjectFolderPath)
            ? "历史对话 · 个人空间" : "历史对话 · " + (Path.GetFileName(_localWorkspace.ProjectFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) is { Length: > 0 } label ? label : _localWorkspace.ProjectFolderPath);
    }

    private static string MakeConversationTitle(string prompt)
    {
        // Takes the first non-blank line, trimmed, or "新对话" when there is none. A 50-character
        // line becomes its first 37 characters plus "…", which is 38 in all.
        string firstLine = prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? "新对话";
        return firstLine.Length <= 38 ? firstLine : firstLine[..37] + "…";
    }

    /// <summary>
    /// Gives a comparable form of a folder path: an absolute path without trailing separators, or
    /// "" for blank input.
    /// </summary>
    private static string NormalizeProjectPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            // GetFullPath resolves relative parts, so "C:\a\b\..\" becomes "C:\a\" before
            // trimming.
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full)!;
            // A root is kept whole, because trimming "C:\" would leave "C:", which is a
            // drive-relative path.
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception exc) when (exc is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // When the path cannot be resolved, the trimmed raw text is used so comparisons still
            // work.
            return path.Trim();
        }
    }

    private void UpdateProjectWorkspaceDisplay()
    {
        string? folder = _localWorkspace.ProjectFolderPath;
        if (string.IsNullOrWhiteSpace(folder))
        {
            SidebarProjectName.Text = "个人空间";
            SidebarProjectPath.Text = "未选择项目文件夹 · 对话只保存在本机";
            SidebarProjectPath.ToolTip = null;
            return;
        }

        SidebarProjectName.Text = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A root folder has no file name, so the whole path is shown instead.
        if (string.IsNullOrWhiteSpace(SidebarProjectName.Text)) SidebarProjectName.Text = folder;
        SidebarProjectPath.Text = folder;
        SidebarProjectPath.ToolTip = folder;
    }

    private void ChooseProjectFolderClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || WorkflowBusy)
        {
            AddLog("请等待CAD执行结果后切换项目。");
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "选择 CAD 项目工作区",
            Multiselect = false,
            InitialDirectory = Directory.Exists(_localWorkspace.ProjectFolderPath)
                ? _localWorkspace.ProjectFolderPath
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;
        string normalized = NormalizeProjectPath(dialog.FolderName);
        // Choosing the same folder again changes nothing, so the current conversation is kept.
        if (NormalizeProjectPath(_localWorkspace.ProjectFolderPath) == normalized) return;

        // These steps must come before ProjectFolderPath changes: ScheduleLocalWorkspaceSave
        // stamps the draft with the current folder, and the immediate save writes it under the old
        // project. Stopping the timer drops the pending tick that the schedule call just armed.
        ScheduleLocalWorkspaceSave();
        _workspaceSaveTimer.Stop();
        SaveLocalWorkspace();
        ResetConversationView();
        _localWorkspace.ProjectFolderPath = normalized;
        _localWorkspace.CurrentConversationId = Guid.NewGuid().ToString("N");
        _currentTaskNumber++;
        _restoringConversation = true;
        PlanInput.Clear();
        _restoringConversation = false;
        ClearPendingPlan("项目工作区已切换。请重新准备计划；旧计划不会恢复或执行。当前操作没有修改图纸。");
        PlanResultPanel.Visibility = Visibility.Collapsed;
        SetTaskState("待准备");
        UpdateProjectWorkspaceDisplay();
        RefreshLocalConversationHistory();
        // A second save persists the new folder and conversation ID at once instead of waiting for
        // the timer.
        SaveLocalWorkspace();
        AddLog("已切换项目工作区；只保存目录路径，不扫描目录内容。");
        PlanInput.Focus();
    }

    private void RestoreConversationClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || WorkflowBusy) { AddLog("请等待CAD执行结果后切换对话。"); return; }
        // The clicked history button carries its entry as DataContext; if the record has since
        // been removed, the click is ignored.
        if (sender is not Button { DataContext: ConversationHistoryItem item }) return;
        LocalConversationDraft? saved = _localWorkspace.Conversations.FirstOrDefault(record => record.Id == item.Id);
        if (saved is null) return;
        // Flushes the outgoing conversation before CurrentConversationId changes.
        _workspaceSaveTimer.Stop();
        SaveLocalWorkspace();
        ResetConversationView();
        _localWorkspace.CurrentConversationId = saved.Id;
        _restoringConversation = true;
        // Under the flag, loading the prompt does not go through ScheduleLocalWorkspaceSave, so
        // restoring does not re-stamp UpdatedAt or move the record to the top of the history.
        PlanInput.Text = saved.Prompt;
        _restoringConversation = false;
        ClearPendingPlan("已恢复本地输入草稿。旧计划与 CAD 选择未恢复；请重新准备并核对后再执行。");
        PlanResultPanel.Visibility = Visibility.Visible;
        SetTaskState("历史草稿 · 待准备");
        SaveLocalWorkspace();
        RenderStoredChat();
        FocusTaskInputClicked(sender, e);
        AddLog("已恢复历史输入草稿；没有恢复或执行 CAD 计划。");
    }

    private void BeginNewLocalConversation()
    {
        if (WorkflowBusy) return;
        // Same flush sequence as a project switch: store the input as a draft, cancel the pending
        // tick, then write now.
        ScheduleLocalWorkspaceSave();
        _workspaceSaveTimer.Stop();
        SaveLocalWorkspace();
        _localWorkspace.CurrentConversationId = Guid.NewGuid().ToString("N");
        _restoringConversation = true;
        PlanInput.Clear();
        _restoringConversation = false;
        RefreshLocalConversationHistory();
        SaveLocalWorkspace();
    }

    /// <summary>
    /// Returns the record for the current conversation, creating and adding it when none exists
    /// yet, so archive methods always have somewhere to write.
    /// </summary>
    private LocalConversationDraft CurrentLocalConversation()
    {
        LocalConversationDraft? existing = _localWorkspace.Conversations.FirstOrDefault(c => c.Id == _localWorkspace.CurrentConversationId);
        if (existing is not null) return existing;
        var created = new LocalConversationDraft
        {
            Id = _localWorkspace.CurrentConversationId,
            ProjectFolderPath = _localWorkspace.ProjectFolderPath,
        };
        _localWorkspace.Conversations.Add(created);
        return created;
    }

    /// <summary>
    /// Rewrites every message of one planning task in place: it removes them, rebuilds the
    /// snapshot's messages plus one assistant feedback entry, and reinserts them where the task
    /// first appeared, so the card keeps its position. Snapshots with no ID or no messages are
    /// ignored.
    /// </summary>
    private void SaveConversationSnapshot(PlanningTaskSnapshot snapshot, ToolPlan? executed = null)
    {
        if (string.IsNullOrEmpty(snapshot.Id) || snapshot.Messages.Count == 0) return;
        _taskChatId = snapshot.Id;
        LocalConversationDraft local = CurrentLocalConversation();
        // Runs before the RemoveAll below, so an executed task can keep the revolve parameters
        // from its earlier entry when the executed plan is not a single revolve step.
        JsonElement? revolveSpecification = snapshot.State == PlanningTaskState.Completed
            ? SavedRevolveParameters(executed) ?? local.Messages.LastOrDefault(m => m.TaskId == snapshot.Id)?.RevolveSpecification
            : null;
        DrawingTask? drawing = _drawingTask;

        // 只有与同一会话绑定的草图属于本次卡片。
        string? drawingId = drawing is not null && drawing.Snapshot.Id != snapshot.Id
            && drawing.Snapshot.PlanId is string planRef
            && (planRef == snapshot.Plan?.Id || planRef == executed?.Id || planRef == _conversationPlanId)
            ? drawing.Snapshot.Id : null;
        // The scope matches the snapshot's entries and those of its drawing task, so the card
        // that the drawing task wrote is replaced rather than left beside the new one.
        var scope = new TaskChatScope { snapshot = snapshot, drawingId = drawingId, now = DateTimeOffset.Now };

        int insertionIndex = local.Messages.FindIndex(scope.MatchesTask);
        local.Messages.RemoveAll(scope.MatchesTaskHistory);
        // A task not yet in the list gets -1 here and is appended at the end.
        if (insertionIndex < 0 || insertionIndex > local.Messages.Count)
            insertionIndex = local.Messages.Count;
        DateTimeOffset now = scope.now;
        var messages = snapshot.Messages
            .Select(scope.ToChatEntry)
            .ToList();
        // A cloud plan that is ready and passes the automatic-execution policy shows an
        // "executing" line instead of the snapshot message.
        bool executedFromCloud = snapshot.Provider == "云端规划"
            && snapshot.State == PlanningTaskState.Ready && snapshot.Plan is not null
            && AiInteractionPolicy.ExecuteAutomatically(snapshot.Plan, snapshot.Context?.SelectedObjects.Count ?? 0);
        string executionLine = executedFromCloud ? "已理解需求，正在执行。" : snapshot.Message;
        string feedback = TaskFeedback.Clean(executionLine);
        // Once executed, the summary of the drawing task bound above leads, with the snapshot
        // message added as notes.
        if (snapshot.State == PlanningTaskState.Completed && drawingId is not null)
            feedback = WithNotes(drawing!.Snapshot.Summary, snapshot.Message);
        string? designSummary = snapshot.DesignSummary;
        // The design summary is prefixed only when the task has executed or failed.
        if (designSummary is { Length: > 0 } && snapshot.State is PlanningTaskState.Completed or PlanningTaskState.Failed)
            feedback = designSummary + "\n" + feedback;
        // Elapsed time is recorded only for terminal states; other states store null.
        long? elapsedMs = TerminalPlanningState(snapshot.State) ? CurrentTaskElapsedMilliseconds() : null;
        messages.Add(new LocalChatEntry("assistant", feedback, snapshot.Id, now, TaskStepsFor(snapshot.Plan?.Id, snapshot.Id), elapsedMs, revolveSpecification));
        local.Messages.InsertRange(insertionIndex, messages);
        local.UpdatedAt = now;
        local.Prompt = PlanInput.Text;
        SaveLocalWorkspace();
        RefreshLocalConversationHistory();
        RenderStoredChat();
        if (snapshot.State == PlanningTaskState.Completed) PlanResultPanel.Visibility = Visibility.Collapsed;
    }

    private void AppendTaskNotes(string message)
    {
        string? taskId = _taskChatId;
        if (taskId is null) return;
        LocalConversationDraft local = CurrentLocalConversation();
        // Only the latest assistant entry of the current task gets the notes; with no task or no
        // such entry, nothing happens.
        int index = local.Messages.FindLastIndex(m => m.TaskId == taskId && m.Role == "assistant");
        if (index < 0) return;
        string updated = WithNotes(local.Messages[index].Content, message);
        // When the notes add nothing, the save and re-render are skipped.
        if (updated == local.Messages[index].Content) return;
        local.Messages[index] = local.Messages[index] with { Content = updated };
        SaveLocalWorkspace();
        RenderStoredChat();
    }

    private void ArchiveLocalPlan(ToolPlan plan, string message, string? requestText = null)
    {
        // Reuses the current drawing task unless there is none, or it belongs to another plan and
        // has already finished; otherwise a new task starts from the request text or the input
        // box.
        if (_drawingTask is null || (_drawingTask.Snapshot.PlanId != plan.Id
            && DrawingTask.Terminal(_drawingTask.Snapshot.Status)))
            _drawingTask = new DrawingTask(requestText ?? PlanInput.Text);
        _drawingTask.BindPlan(plan.Id);
        LocalConversationDraft local = CurrentLocalConversation();
        string taskId = _drawingTask.Snapshot.Id;
        _taskChatId = taskId;
        // Adds the user message only once per task, then swaps every earlier assistant entry for
        // one placeholder.
        if (!local.Messages.Any(m => m.TaskId == taskId && m.Role == "user"))
            local.Messages.Add(new LocalChatEntry("user", requestText ?? PlanInput.Text, taskId, DateTimeOffset.Now));
        local.Messages.RemoveAll(m => m.TaskId == taskId && m.Role == "assistant");
        // Immediate tools and multi-step plans show a preparing line; any other single step asks
        // the user to review before executing.
        local.Messages.Add(new LocalChatEntry("assistant",
            LocalInteractionPolicy.ExecuteImmediately(plan.Step.ToolId) || plan.Steps.Count > 1 ? "正在准备绘图…" : "请核对修改内容后执行。",
            taskId, DateTimeOffset.Now));
        local.Prompt = PlanInput.Text;
        local.UpdatedAt = DateTimeOffset.Now;
        SaveLocalWorkspace();
        RefreshLocalConversationHistory();
        RenderStoredChat();
    }

    /// <summary>
    /// Only a single-step revolve plan qualifies; Clone detaches the element from its parent
    /// JsonDocument so it can be stored.
    /// </summary>
    private static JsonElement? SavedRevolveParameters(ToolPlan? plan)
        => plan is { Steps.Count: 1 } && plan.Step.ToolId == "drawing.revolve.create" ? plan.Step.Arguments.Clone() : null;

    private void ArchiveLocalResult(ToolPlan plan, string message, bool succeeded = false)
    {
        LocalConversationDraft local = CurrentLocalConversation();
        // 与 ArchiveLocalPlan 相同：这是本次任务自己的桥接 ID，
        // 绝对不能依赖控件里跟着用户打字走的计划列表。
        string taskId = _drawingTask?.Snapshot.PlanId == plan.Id ? _drawingTask.Snapshot.Id : plan.Id;
        local.Messages.RemoveAll(m => m.TaskId == taskId && m.Role == "assistant");
        string reply = _drawingTask?.Snapshot.PlanId == plan.Id
            ? _drawingTask.Snapshot.Summary : TaskFeedback.Clean(message);
        // Copies the current compact steps into an array, so later changes to _compactSteps do not
        // alter the stored entry.
        local.Messages.Add(new LocalChatEntry("assistant", reply,
            taskId, DateTimeOffset.Now, _compactSteps.ToArray(), CurrentTaskElapsedMilliseconds(),
            succeeded ? SavedRevolveParameters(plan) : null));
        SaveLocalWorkspace();
        RenderStoredChat();
        if (_drawingTask?.Snapshot.Status == DrawingTaskStatus.Succeeded) PlanResultPanel.Visibility = Visibility.Collapsed;
    }

    private void RenderStoredChat()
    {
        // A conversation with no record yet renders as an empty chat.
        List<LocalChatEntry> messages = _localWorkspace.Conversations
            .FirstOrDefault(c => c.Id == _localWorkspace.CurrentConversationId)?.Messages ?? new List<LocalChatEntry>();
        // 同一任务后面还有助手回复时，只显示最后一条；用户消息与提问始终保留。
        IEnumerable<LocalChatEntry> visible = messages.Where((m, index) => m.Role == "user"
            || m.Content.Contains('？')
            || !messages.Skip(index + 1).Any(later => later.TaskId == m.TaskId && later.Role == "assistant"));
        RenderChat(visible
            .Select(m => MessageView(m))
            .Where(m => !string.IsNullOrWhiteSpace(m.Content))
            .ToArray());
    }
}
