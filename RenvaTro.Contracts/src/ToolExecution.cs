/*
 * Decides whether an assistant's tool request may run against the current CAD state, and shapes
 * the result reported back. Authorize takes a ToolInvocation, a ToolRegistry, the observed
 * CadStatus and the current time, runs ordered checks, and returns a ToolAuthorization. Only an
 * allowed authorization carries an AuthorizedToolInvocation, which bundles the request, the
 * registered descriptor and the freshness-adjusted status. After execution, a ToolExecutionResult
 * records success or an error code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Contracts;

public sealed record ToolInvocation(
    int ProtocolVersion,
    string RequestId,
    string ToolId,
    string ExpectedSessionId,
    string ExpectedDocumentId,
    JsonElement? Arguments = null);

public sealed record AuthorizedToolInvocation(ToolInvocation Invocation, ToolDescriptor Tool, CadStatus Status);

public sealed record ToolAuthorization(
    bool Allowed,
    string? ErrorCode,
    string Message,
    AuthorizedToolInvocation? AuthorizedInvocation)
{
    /// <summary>
    /// A denial never carries an authorized invocation, so callers must test Allowed before reading
    /// it.
    /// </summary>
    public static ToolAuthorization Deny(string errorCode, string message) =>
        new(false, errorCode, message, null);

    public static ToolAuthorization Allow(AuthorizedToolInvocation invocation) =>
        new(true, null, "", invocation);
}

/// <summary>正式安装的工具目录。称呼、展示名或语义匹配结果不得绕过此目录。</summary>
public sealed class ToolRegistry
{
    private readonly IReadOnlyDictionary<string, ToolDescriptor> _tools;

    /// <summary>
    /// Each descriptor is validated before it is added, and a repeated Id throws instead of
    /// replacing the earlier entry, so construction either registers the whole set or fails.
    /// </summary>
    public ToolRegistry(IEnumerable<ToolDescriptor> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // Ordinal keys make lookups exact and case-sensitive, so a registered "line.draw" does not
        // match "Line.Draw".
        var dictionary = new Dictionary<string, ToolDescriptor>(StringComparer.Ordinal);
        foreach (var tool in tools)
        {
            ArgumentNullException.ThrowIfNull(tool);
            tool.Validate();
            if (!dictionary.TryAdd(tool.Id, tool))
                throw new ArgumentException("工具已注册：" + tool.Id, nameof(tools));
        }

        _tools = dictionary;
    }

    public bool TryGet(string toolId, out ToolDescriptor? descriptor) =>
        _tools.TryGetValue(toolId, out descriptor);
}

public static class ToolExecutionPolicy
{
    /// <summary>最后一道工具授权：检查协议、精确注册和 CAD 身份绑定。</summary>
    public static ToolAuthorization Authorize(
        ToolInvocation invocation,
        ToolRegistry registry,
        CadStatus observedStatus,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(observedStatus);

        // Checks run in a fixed order and the first failure wins; for example, a version-2 request
        // with an empty RequestId is reported as protocol_mismatch.
        if (invocation.ProtocolVersion != 1)
            return ToolAuthorization.Deny("protocol_mismatch", "助手与插件版本不匹配，请使用同一构建版本。");
        if (!IsIdentity(invocation.RequestId, 80))
            return ToolAuthorization.Deny("invalid_request", "请求标识无效。");
        if (!IsToolIdentifier(invocation.ToolId))
            return ToolAuthorization.Deny("invalid_tool", "工具标识无效。");
        if (!IsIdentity(invocation.ExpectedSessionId, 80))
            return ToolAuthorization.Deny("invalid_session", "缺少有效的 CAD 会话标识。");
        if (!IsIdentity(invocation.ExpectedDocumentId, 80))
            return ToolAuthorization.Deny("invalid_document", "缺少有效的目标图纸标识。");
        if (!registry.TryGet(invocation.ToolId, out var descriptor) || descriptor is null)
            return ToolAuthorization.Deny("tool_not_registered", "该操作不是已注册的 CAD 工具。");
        // The session comparison uses the observed status as given, while the readiness and
        // document checks below use the freshness-adjusted status, which is also what an allowed
        // invocation carries.
        if (!string.Equals(invocation.ExpectedSessionId, observedStatus.SessionId, StringComparison.Ordinal))
            return ToolAuthorization.Deny("session_changed", "CAD 会话已变化，请手动重新连接。");

        var fresh = StatusPolicy.WithFreshness(observedStatus, now);
        if (fresh.Readiness != CadReadiness.Ready)
            return ToolAuthorization.Deny("cad_not_ready", "CAD 当前不可操作，请完成当前命令后重试。");
        // A ready status with no active document is also denied as document_changed.
        if (fresh.Document is null ||
            !string.Equals(invocation.ExpectedDocumentId, fresh.Document.Id, StringComparison.Ordinal))
        {
            return ToolAuthorization.Deny("document_changed", "活动图纸已变化，请确认后重试。");
        }

        return ToolAuthorization.Allow(new AuthorizedToolInvocation(invocation, descriptor, fresh));
    }

    /// <summary>
    /// Accepts letters and digits under Unicode rules, plus '-' and '_', up to the given length;
    /// for example "req_01-a" passes and "req 01" fails on the space.
    /// </summary>
    private static bool IsIdentity(string value, int maximumLength) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= maximumLength &&
        value.All(character => char.IsLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Unlike identities, letters must be lowercase and '.' is allowed, so "cad.line_2" passes and
    /// "Cad.line" fails.
    /// </summary>
    private static bool IsToolIdentifier(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= 80 &&
        value.All(character => char.IsLower(character) || char.IsDigit(character) ||
                               character is '-' or '.' or '_');
}

/// <summary>
/// Only Data is left out of JSON when it is null; a null ErrorCode or EntityHandle is still
/// written.
/// </summary>
public sealed record ToolExecutionResult(
    bool Success,
    string? ErrorCode,
    string Message,
    string? EntityHandle = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Data = null)
{
    public static ToolExecutionResult Failed(string errorCode, string message) =>
        new(false, errorCode, message);

    public static ToolExecutionResult Completed(
        string message = "",
        string? entityHandle = null,
        JsonElement? data = null) =>
        new(true, null, message, entityHandle, data);
}
