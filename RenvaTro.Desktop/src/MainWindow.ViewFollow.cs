/*
 * Keeps the window's view-follow controls in step with the view state CAD reports, and sends
 * one-off view.task_follow requests to CAD. While a plan runs, RefreshViewFollowAsync records each
 * created entity and polls status. EndViewFollowAsync sends finish or stop once. Both pass the
 * returned state through ApplyViewState, which updates the shared fields, the drawing task display
 * and the plan buttons. The export, new-drawing and run-command methods each read _status once and
 * encode a request with ViewFollowControl.Encode. The first two share the _viewControlBusy guard
 * and also post their result to the chat.
 */
using System.IO;
using System.Threading;
using System.Windows;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    private void ApplyViewState(ViewFollowState? state)
    {
        // A null state falls back first to the last recorded control failure and then to a fixed
        // notice, so the button always has text.
        _viewFollowMessage = state?.Message ?? _viewControlFailure ?? "视窗跟随不可用；保持原视野。";
        // Following counts only when a state exists, is enabled and is not paused; a null state
        // means not following.
        _viewFollowing = state is { Enabled: true, Paused: false };
        _hasTaskGeometry = state?.HasGeometry == true;
        _drawingTask?.SetDisplay(_hasTaskGeometry, state?.RefreshCompleted == true);
        // With no plan being followed, the button offers to show the last result; during a plan it
        // shows the live follow message.
        PlanFollowButton.Content = _viewFollowPlan is null ? "查看本次成果" : _viewFollowMessage;
        // Hidden only when no plan is followed and the last state reported no geometry, so a
        // finished task with geometry keeps the button visible.
        PlanFollowButton.Visibility = _viewFollowPlan is null && !_hasTaskGeometry ? Visibility.Collapsed : Visibility.Visible;
        PlanUndoButton.Visibility = CanUndoLastTask ? Visibility.Visible : Visibility.Collapsed;
        if (_compactState is not null)
        {
            // Redraws the compact panel so it picks up the follow fields just changed.
            ShowCompactTask(_compactState, false);
        }
    }

    private async Task RefreshViewFollowAsync(int completed, ToolExecutionResult result)
    {
        // The entity handle is recorded even when no plan is being followed; the completed count
        // is not used here.
        _drawingTask?.RecordEntity(result.EntityHandle);
        if (_viewFollowPlan is not null)
        {
            // Polling is skipped when no plan is followed, so the view state stays as last
            // applied.
            ApplyViewState(await ViewControlAsync(_viewFollowPlan, "status", _lifetime.Token));
        }
    }

    private async Task EndViewFollowAsync(ToolPlan plan, bool success)
    {
        // Ignores any plan other than the followed one, so a second end call after _viewFollowPlan
        // is cleared does nothing.
        if (_viewFollowPlan?.Id != plan.Id) return;
        // A plan is complete if it has several steps or its single step is one of the listed
        // creating tools; for example, a successful one-step plan of any other tool still sends
        // stop.
        var complete = plan.Steps.Count > 1 || plan.Step.ToolId is
            "drawing.plate.create" or "drawing.sheet.create" or "drawing.profile.create" or
            "drawing.revolve.create" or "drawing.bend.create" or "drawing.assembly.bolted" or
            "standard.builtin.insert" or "example.flange.create" or "frame.geometry.create";
        var state = await ViewControlAsync(plan, success && complete ? "finish" : "stop", _lifetime.Token);
        // Kept as the last view plan only when geometry exists; otherwise it is cleared.
        _lastViewPlan = state?.HasGeometry == true ? plan : null;
        if (state?.HasGeometry == true && !state.RefreshCompleted)
        {
            // Stored in _viewControlFailure, which ApplyViewState shows whenever a later state
            // comes back null.
            _viewControlFailure = "图形已创建，显示刷新未完成。请查看本次成果，不要重复提交。";
        }
        // Cleared before ApplyViewState so the buttons switch to their no-plan form.
        _viewFollowPlan = null;
        ApplyViewState(state);
    }

    private void UndoLastTaskClicked(object sender, RoutedEventArgs e) => OnPlanUndoClick(sender, e);

    private async Task ExportPdfCommandAsync()
    {
        // Reading _status once keeps the checks and the request on the same session and document
        // even if the status changes during the await.
        var snapshot = _status;
        if (snapshot?.Document is null)
        {
            PlanPreview.Text = "请先连接 CAD 并打开图纸。";
            return;
        }
        // Refuses a second export or new-drawing request while one is in flight; the finally block
        // clears the flag on every path.
        if (_viewControlBusy)
        {
            PlanPreview.Text = "上一项操作还在进行，请稍后再试。";
            return;
        }
        _viewControlBusy = true;
        try
        {
            PlanPreview.Text = "正在导出 PDF……";
            // The request ends on window shutdown or after 90 seconds, whichever comes first; the
            // timeout surfaces as OperationCanceledException and is handled below.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(90));
            var result = await _tools.ExecuteAsync(snapshot.ProcessId, new ToolInvocation(
                1,
                Guid.NewGuid().ToString("N"),
                "view.task_follow",
                snapshot.SessionId,
                snapshot.Document.Id,
                ViewFollowControl.Encode(new ViewFollowRequest(Guid.NewGuid().ToString("N"), "export_pdf"))), deadline.Token);
            // A failed result keeps the tool's message behind a not-exported prefix.
            var message = result.Success ? result.Message : "未导出：" + result.Message;
            PlanPreview.Text = message;
            _miniBar?.ShowResult(message, "请稍后");
            PostTaskMessage(message);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException
                                           or OperationCanceledException or UnauthorizedAccessException)
        {
            // Only transport, data, cancellation and access errors become a message; any other
            // exception propagates after finally clears the busy flag.
            PlanPreview.Text = "未导出：连接 CAD 未完成，请稍后再试；图纸没有被改动。";
            PostTaskMessage(PlanPreview.Text);
        }
        finally
        {
            _viewControlBusy = false;
        }
    }

    private async Task NewGbDrawingCommandAsync()
    {
        var snapshot = _status;
        if (snapshot?.Document is null)
        {
            PlanPreview.Text = "请先连接 CAD 并打开任意一张图纸。";
            return;
        }
        if (_viewControlBusy)
        {
            PlanPreview.Text = "上一项操作还在进行，请稍后再试。";
            return;
        }
        _viewControlBusy = true;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // The request has the same shape as the export, with action new_gb and a 30 second
            // limit.
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            var result = await _tools.ExecuteAsync(snapshot.ProcessId, new ToolInvocation(
                1,
                Guid.NewGuid().ToString("N"),
                "view.task_follow",
                snapshot.SessionId,
                snapshot.Document.Id,
                ViewFollowControl.Encode(new ViewFollowRequest(Guid.NewGuid().ToString("N"), "new_gb"))), deadline.Token);
            var message = result.Success ? result.Message : "未新建：" + result.Message;
            PlanPreview.Text = message;
            _miniBar?.ShowResult(message, "请稍后");
            PostTaskMessage(message);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException
                                           or OperationCanceledException or UnauthorizedAccessException)
        {
            PlanPreview.Text = "未新建：连接 CAD 未完成，请稍后再试。";
            PostTaskMessage(PlanPreview.Text);
        }
        finally
        {
            _viewControlBusy = false;
        }
    }

    private async Task RunCadCommandAsync(string command)
    {
        var snapshot = _status;
        if (snapshot?.Document is null)
        {
            PlanPreview.Text = "请先连接 CAD 并打开图纸。";
            return;
        }
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // 15 second limit; the command text travels in the request's Value.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            var result = await _tools.ExecuteAsync(snapshot.ProcessId, new ToolInvocation(
                1,
                Guid.NewGuid().ToString("N"),
                "view.task_follow",
                snapshot.SessionId,
                snapshot.Document.Id,
                ViewFollowControl.Encode(new ViewFollowRequest(Guid.NewGuid().ToString("N"), "run_command") { Value = command })),
                deadline.Token);
            PlanPreview.Text = result.Success ? result.Message : "未启动：" + result.Message;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException
                                           or OperationCanceledException or UnauthorizedAccessException)
        {
            PlanPreview.Text = "未启动：连接 CAD 未完成，请稍后再试。";
        }
    }

    /// <summary>
    /// Uses a fresh random id in the task-id slot, so the message is tied to no workflow. It then
    /// redraws the chat and queues a workspace save.
    /// </summary>
    private void PostTaskMessage(string text)
    {
        CurrentLocalConversation().Messages.Add(new LocalChatEntry(
            "assistant", text, Guid.NewGuid().ToString("N"), DateTimeOffset.Now));
        RenderStoredChat();
        ScheduleLocalWorkspaceSave();
    }

    private void ViewFollowClicked(object sender, RoutedEventArgs e) => ToggleViewFollowClicked(sender, e);
}
