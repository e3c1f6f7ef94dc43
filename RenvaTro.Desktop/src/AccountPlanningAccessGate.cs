/*
 * Lets the planning session use the cloud planner only while the signed-in account may use AI.
 * Its identity is the account's generation and user, so a plan made under one sign-in is refused
 * at execution after a logout, a new sign-in or a revocation.
 */
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

internal sealed class AccountPlanningAccessGate(AccountSession account) : IPlanningAccessGate
{
    public PlanningAccess Authorize() => account.Snapshot.CanUseAi
        ? PlanningAccess.Permit()
        : PlanningAccess.Deny("账号未登录或尚未核验通过，尚未发送 AI 请求；请在右上角登录后重试。");

    public string? SessionIdentity => $"{account.Snapshot.Generation}:{account.Snapshot.Identity?.UserId}";
}
