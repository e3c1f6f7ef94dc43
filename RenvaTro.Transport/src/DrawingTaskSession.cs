/*
 * Keeps an immutable snapshot of one drawing task and replaces the whole snapshot with a record
 * copy on every change, so readers always see a consistent state. Callers bind a plan, set a
 * target, report progress and status, and record drawn entity handles and display state. Each call
 * that changes status or display recomputes the offered actions. TaskFeedback cleans the text
 * shown to the user and maps failure codes to a final status and message.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Transport;

public sealed class DrawingTask
{
    public DrawingTaskSnapshot Snapshot { get; private set; }

    /// <summary>
    /// Starts in Understanding with a fresh GUID in hyphen-less form; Actions stays null until the
    /// first call that runs UpdateActions.
    /// </summary>
    public DrawingTask(string request) => Snapshot = new DrawingTaskSnapshot(Guid.NewGuid().ToString("N"), request, DrawingTaskStatus.Understanding, "正在理解需求…", null, null, Array.Empty<DrawingTaskStep>(), null, null, false, false, null);

    public void BindPlan(string planId) => Snapshot = Snapshot with { PlanId = planId };

    public void SetTarget(DrawingTaskTarget target) => Snapshot = Snapshot with { Target = target };

    public void RecordEntity(string? handle)
    {
        // Null handles are ignored, and Distinct keeps each handle once, in the order it was first
        // recorded.
        if (handle is not null) Snapshot = Snapshot with
        {
            EntityHandles = (Snapshot.EntityHandles ?? Array.Empty<string>()).Append(handle).Distinct().ToArray()
        };
    }

    public void SetDisplay(bool hasGeometry, bool refreshed)
    {
        Snapshot = Snapshot with { HasGeometry = hasGeometry, RefreshCompleted = refreshed };
        UpdateActions();
    }

    public void Update(DrawingTaskStatus status, string summary, string? errorCode = null)
    {
        // Once the task is terminal, late Understanding or Drawing updates are dropped so a
        // finished task is not revived; other statuses still overwrite it.
        if (Terminal(Snapshot.Status) && status is DrawingTaskStatus.Understanding or DrawingTaskStatus.Drawing) return;
        Snapshot = Snapshot with { Status = status, Summary = TaskFeedback.Clean(summary), ErrorCode = errorCode };
        UpdateActions();
    }

    public void Progress(int completed, int total, string name)
    {
        // Progress after a terminal status is ignored entirely, including its step changes.
        if (Terminal(Snapshot.Status)) return;
        var steps = (Snapshot.Steps ?? Array.Empty<DrawingTaskStep>()).ToList();
        // Marks the first completed steps done, then writes the current step at index completed,
        // or appends it when fewer steps are recorded.
        // For example, completed 2 and total 5 with two steps marks both done and appends step 3
        // as pending. When completed equals total, no pending step is added.
        for (var i = 0; i < steps.Count; i++) if (i < completed) steps[i] = steps[i] with { Completed = true };
        if (completed < total)
        {
            if (steps.Count <= completed) steps.Add(new DrawingTaskStep(completed + 1, name, false));
            else steps[completed] = new DrawingTaskStep(completed + 1, name, false);
        }
        Snapshot = Snapshot with { Status = DrawingTaskStatus.Drawing, Summary = $"正在{name} · {completed}/{total}", Steps = steps.ToArray() };
        UpdateActions();
    }

    private void UpdateActions()
    {
        var actions = Snapshot.Status switch
        {
            DrawingTaskStatus.Understanding or DrawingTaskStatus.Drawing => new[] { DrawingTaskAction.Stop },
            DrawingTaskStatus.NeedsInput => new[] { DrawingTaskAction.Answer },
            DrawingTaskStatus.NeedsConfirmation => new[] { DrawingTaskAction.Confirm, DrawingTaskAction.Edit },
            DrawingTaskStatus.Unknown => new[] { DrawingTaskAction.CheckDrawing, DrawingTaskAction.CopyResult },
            DrawingTaskStatus.Completed => new[] { DrawingTaskAction.CopyResult },
            _ => new[] { DrawingTaskAction.Edit, DrawingTaskAction.CopyResult },
        };
        // ShowResult is appended after the status actions only when geometry is displayed.
        Snapshot = Snapshot with { Actions = Snapshot.HasGeometry ? actions.Append(DrawingTaskAction.ShowResult).ToArray() : actions };
    }

    public static bool Terminal(DrawingTaskStatus status) => status is DrawingTaskStatus.Completed or DrawingTaskStatus.PartiallyCompleted or DrawingTaskStatus.Failed or DrawingTaskStatus.Stopped or DrawingTaskStatus.Unknown;
}

public static class TaskFeedback
{
    /// <summary>
    /// Strips a semicolon-led quota clause, then drops whole lines that contain the listed billing
    /// phrases or equal the listed source labels, before the final replacement and trim.
    /// </summary>
    public static string Clean(string text) => string.Join('\n', Regex.Replace(text.Replace("\r", ""), @"[；;]\s*(?:若请求已发送，)?额度以服务端[^。\n]*。?", "").Split('\n')
        .Where(line => !line.Contains("不扣") && !line.Contains("账户余额") && !line.Contains("本任务已发起") && !line.Contains("余额未变化") && !line.Contains("共享账户") && !line.Contains("服务端扣") && !line.Contains("合并计费") && !line.TrimStart().StartsWith("额度以服务端", StringComparison.Ordinal) && line.Trim() is not ("本地工具" or "云端 AI" or "云端AI" or "开发模拟"))).Replace("规划提供方出现错误；未发送 CAD 修改。", "暂时无法完成需求解析。尚未修改图纸，请稍后重试；原始需求已保留。").Trim();

    /// <summary>
    /// Unrecognized codes are split by progress: completed 3 gives PartiallyCompleted, and 0 gives
    /// Failed.
    /// </summary>
    public static DrawingTaskStatus FailureStatus(string code, int completed) => code switch
    {
        "execution_unknown" or "outcome_unknown" => DrawingTaskStatus.Unknown,
        "plan_cancelled" or "execution_cancelled" => DrawingTaskStatus.Stopped,
        _ => completed > 0 ? DrawingTaskStatus.PartiallyCompleted : DrawingTaskStatus.Failed,
    };

    public static string Failure(string code, string message, int completed) => code switch
    {
        "plugin_update_required" => "请更新配套 CAD 插件后重启 AutoCAD，本次尚未绘图。",
        "plan_context_changed" or "cad_not_ready" => Clean(message),
        "execution_unknown" or "outcome_unknown" => "本次绘图结果尚未确认，请先检查图纸，避免重复绘制。",
        _ => Clean(message),
    };
}
