/*
 * Builds the title and detail text shown after a cloud planning task, wording the request count
 * and the account balance change; InitialBalance carries the balance from before the task.
 */
using RenvaTro.Domain;

namespace RenvaTro.Desktop;

internal sealed record PlanningUsageNotice(string Title, string Detail, int? InitialBalance = null)
{
    public static PlanningUsageNotice Cloud(int requests, int? before, int? after)
    {
        if (requests <= 0)
            return new("云端 AI · 未发起模型请求", "本任务在发送前停止，没有发起模型请求；未在客户端扣减次数。", before);
        var title = $"云端 AI · 本任务已发起 {requests} 次模型请求";
        if (before is null || after is null)
            return new(title, "余额核验未完成，暂不能确认扣次结果。请在账户页刷新账号与余额。", before);
        var result = $"账户余额：{before} → {after} 次。";
        // A drop from 12 to 9 reports a decrease of 3, while a rise and no change each get their
        // own wording.
        if (after < before)
            return new(title, result + $"期间减少 {before - after} 次。同任务追问合并计费；这是共享账户余额变化，以服务端结算为准。", before);
        if (after > before)
            return new(title, result + "期间余额有增加；本次结算请以服务端记录为准。", before);
        return new(title, result + "余额未变化。同任务追问可能合并计费；成功的新任务首次调用仍未扣时，需核查服务端。", before);
    }
}
