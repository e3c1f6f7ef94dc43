/*
 * Undoes the last view plan by sending an undo request for it to the CAD process with a 20-second
 * limit. It then reports the outcome to the preview, task log and mini bar. A busy flag and a
 * disabled button block overlapping requests until the finally block restores them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop
{
    public partial class MainWindow : Window
    {
        internal async void OnPlanUndoClick(object sender, RoutedEventArgs e)
        {
            // This check also captures the stored plan, and it skips while a follow plan runs or
            // another request is pending.
            if (_viewFollowPlan is not null || _lastViewPlan is not { } plan || _viewControlBusy) return;
            _viewControlBusy = true; PlanUndoButton.IsEnabled = false;
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                // A timeout and a window shutdown both end as OperationCanceledException, which is
                // handled below.
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                ToolExecutionResult result = await _tools.ExecuteAsync(plan.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"), "view.task_follow", plan.SessionId, plan.DocumentId, ViewFollowControl.Encode(new ViewFollowRequest(plan.Id, "undo", true, null))), timeout.Token).ConfigureAwait(true);
                string outcome = result.Success ? result.Message : "未撤销：" + result.Message;
                PlanPreview.Text = outcome;
                // The plan is cleared only on success, so a failed undo can be tried again.
                if (result.Success) { _lastViewPlan = null; _hasTaskGeometry = false; }
                PostTaskMessage(outcome);
                if (result.Success) ApplyViewState(null);
                // CanUndoLastTask is read after the state updates, so the bar shows whether an
                // undo is still possible.
                _miniBar?.ShowResult(outcome, result.Success ? "已撤销" : "未撤销", CanUndoLastTask);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or OperationCanceledException or UnauthorizedAccessException)
            {
                // Exception types not listed above escape this async void handler.
                PlanPreview.Text = "未撤销：连接 CAD 未完成，图纸保持原样。";
                PostTaskMessage(PlanPreview.Text);
                _miniBar?.ShowResult(PlanPreview.Text, "未撤销", CanUndoLastTask);
            }
            finally { _viewControlBusy = false; PlanUndoButton.IsEnabled = true; }
        }
    }
}
