/*
 * Runs a frozen ToolPlan's steps in order against the plan's CAD process, session and document,
 * each under a fresh request id. Before every step it checks the caller's identity and stop
 * requests; it reports progress as (completed, total, step name), awaits afterStep after each
 * success, and stops at the first failure without retrying anything. Failure codes are turned into
 * the ones TaskFeedback understands: a changed session or document gives plan_context_changed and
 * a tool the plug-in lacks gives plugin_update_required; an unknown outcome keeps its code. The
 * awaits keep the caller's context, because the desktop's progress and afterStep update its window.
 */
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public sealed class ToolPlanRunner
{
    private readonly ToolClient _client = new();

    /// <summary>
    /// On success the result joins the step messages and carries the last step's handle and data.
    /// </summary>
    public async Task<ToolExecutionResult> ExecuteAsync(
        ToolPlan plan,
        CancellationToken cancellationToken = default,
        Func<bool>? identityStillValid = null,
        Func<bool>? stopRequested = null,
        Action<int, int, string>? progress = null,
        Func<int, ToolExecutionResult, Task>? afterStep = null)
    {
        var total = plan.Steps.Count;
        var messages = new List<string>();
        ToolExecutionResult? last = null;
        var name = "";
        for (var index = 0; index < total; index++)
        {
            var step = plan.Steps[index];
            name = ToolCatalog.Definitions.FirstOrDefault(tool => tool.Id == step.ToolId)?.Name ?? step.ToolId;
            if (identityStillValid?.Invoke() == false)
                return Stopped(index, "account_changed", "账号已变化，后续步骤未发送。");
            if (stopRequested?.Invoke() == true || cancellationToken.IsCancellationRequested)
                return Stopped(index, "plan_cancelled", "已停止，后续步骤未发送。");
            progress?.Invoke(index, total, name);
            var result = await _client.ExecuteAsync(plan.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"),
                step.ToolId, plan.SessionId, plan.DocumentId, step.Arguments), cancellationToken);
            if (!result.Success)
            {
                var code = result.ErrorCode switch
                {
                    "session_changed" or "document_changed" => "plan_context_changed",
                    "tool_not_registered" when index == 0 => "plugin_update_required",
                    _ => result.ErrorCode ?? "execution_failed"
                };
                return Stopped(index, code, $"第{index + 1}步「{name}」未完成：{result.Message}");
            }
            if (result.Message.Length > 0) messages.Add(result.Message);
            last = result;
            if (afterStep is not null) await afterStep(index + 1, result);
        }
        progress?.Invoke(total, total, name);
        return ToolExecutionResult.Completed(string.Join("\n", messages), last?.EntityHandle, last?.Data);

        // Completed steps are named in the message, since they stay in the drawing.
        ToolExecutionResult Stopped(int completed, string code, string message) =>
            ToolExecutionResult.Failed(code, completed == 0 ? message : $"已完成 {completed}/{total} 步；{message}");
    }
}
