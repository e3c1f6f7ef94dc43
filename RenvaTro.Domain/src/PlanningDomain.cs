/*
 * Holds the request, access, error and reply types used around a planning call, and strictly
 * parses a model's JSON reply. Callers ask an IPlanningAccessGate to Authorize before contacting a
 * provider. Parse checks size, shape and fields in a fixed order, and sets PlanJson only for
 * plans.
 */
using System.Text;
using System.Text.Json;

namespace RenvaTro.Domain;

public sealed record PlanningRequest(IReadOnlyList<PlanningMessage> Messages, PlanningContext Context, IReadOnlyList<PlanningToolSchema> Tools, string Rules,
    string? TaskId = null, string? RequestId = null, int MaximumSteps = 1, string? Model = null);

public sealed record PlanningAccess(bool Allowed, string Message)
{
    public static PlanningAccess Permit() => new(true, "");
    public static PlanningAccess Deny(string message) => new(false, message);
}

public interface IPlanningAccessGate
{
    PlanningAccess Authorize();
    /// <summary>
    /// Default member: gates that don't override it report no session identity.
    /// </summary>
    string? SessionIdentity => null;
}

public sealed class PlanningServiceException : Exception
{
    public PlanningServiceException(int statusCode, string code, string message,string? minimumVersion=null) : base(message) {
        StatusCode=statusCode; Code=code; MinimumVersion=minimumVersion;
    }
    public int StatusCode { get; }
    public string Code { get; }
    public string? MinimumVersion { get; }
}

public sealed class DenyRemotePlanningAccessGate : IPlanningAccessGate
{
    /// <summary>
    /// Always denies with a fixed message, so a caller that honours this gate never reaches a
    /// provider.
    /// </summary>
    public PlanningAccess Authorize() => PlanningAccess.Deny("真实模型服务尚未通过登录、额度和云端代理门禁，不调用提供方。");
}

public sealed class PlanningQuotaExceededException : Exception
{
    public PlanningQuotaExceededException() : base("可用额度已耗尽，请充值后继续使用。") { }
}

public sealed record PlanningReply(PlanningReplyKind Kind, string Message, string? PlanJson = null);

public static class PlanningReplyParser
{
    public static PlanningReply Parse(string json)
    {
        // Length is counted in UTF-16 characters, so a 16385-character reply is rejected before
        // any parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 16384) throw new FormatException("规划回复为空或过长。");
        // Only JsonException is rewrapped; FormatExceptions thrown inside this block pass out
        // unchanged.
        try {
        // Nesting deeper than 32 throws JsonException, which the catch turns into a
        // FormatException.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || ToolCatalog.HasDuplicateFields(root) || !root.TryGetProperty("kind", out var kindElement) || kindElement.ValueKind != JsonValueKind.String) throw new FormatException("规划回复身份或字段无效。");
        var kind = kindElement.GetString() switch
        {
            "clarification" => PlanningReplyKind.Clarification,
            "plan" => PlanningReplyKind.Plan,
            "refusal" => PlanningReplyKind.Refusal,
            _ => throw new FormatException("未知规划回复类型。")
        };
        // Only kind and message are allowed, plus plan for plan replies; a refusal carrying a plan
        // field is rejected.
        if (root.EnumerateObject().Any(property => property.Name is not ("kind" or "message") && !(kind == PlanningReplyKind.Plan && property.Name == "plan"))) throw new FormatException("规划回复含未知字段。");
        var message = "";
        if (root.TryGetProperty("message", out var messageElement))
        {
            if (messageElement.ValueKind != JsonValueKind.String) throw new FormatException("规划消息必须为文字。");
            message = messageElement.GetString()!;
        }
        // Message may be absent only for plans; clarifications and refusals need non-blank text of
        // at most 2048 characters without NUL.
        if (message.Length > 2048 || message.Contains('\0') || kind != PlanningReplyKind.Plan && string.IsNullOrWhiteSpace(message)) throw new FormatException("澄清/拒绝消息为空或无效。");
        string? plan = null;
        if (kind == PlanningReplyKind.Plan)
        {
            if (!root.TryGetProperty("plan", out var planElement) || planElement.ValueKind != JsonValueKind.Object) throw new FormatException("回复缺少结构化计划。");
            // The raw text is copied out as a string, so it stays valid after the document is
            // disposed.
            plan = planElement.GetRawText();
        }
        return new(kind, message, plan);
        } catch(JsonException) { throw new FormatException("AI 返回的绘图方案格式不完整或不正确，尚未绘图。请重新发送原需求；若仍失败，可先分组提交。"); }
    }
}
