/*
 * Defines the records exchanged with the plug-in and the rules for answering a status read.
 * Respond checks a request in a fixed order: version, then identifier, then operation, then
 * session. The first failure returns a response with no status attached. Only a request that
 * passes all four checks gets the status, after WithFreshness has judged its age against the
 * supplied time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Contracts;

public sealed record StatusRequest(
    int ProtocolVersion,
    string RequestId,
    string Operation,
    string? ExpectedSessionId = null);

public sealed record DocumentState(string Id, string Name);

public sealed record CadStatus(
    int ProcessId,
    string SessionId,
    string HostVersion,
    DateTimeOffset ObservedAtUtc,
    CadReadiness Readiness,
    DocumentState? Document,
    string Message,
    string ProductVersion = "");

public sealed record StatusResponse(
    int ProtocolVersion,
    string RequestId,
    bool Success,
    string? ErrorCode,
    string Message,
    CadStatus? Status);

public static class StatusPolicy
{
    public static CadStatus WithFreshness(CadStatus status, DateTimeOffset now)
    {
        var age = now - status.ObservedAtUtc;
        // A negative age means the snapshot claims a time after now. That case and an age past the
        // limit both fall through to the downgrade, while an age exactly at the limit still counts
        // as fresh.
        if (age >= TimeSpan.Zero && age <= StatusProtocol.FreshnessLimit)
        {
            return status;
        }

        // The copy keeps the process, session and version fields but drops the document, so
        // nothing from the old snapshot's drawing is returned.
        return status with
        {
            Readiness = CadReadiness.Unknown,
            Document = null,
            Message = "CAD 状态暂不可读，按忙态处理。"
        };
    }

    public static StatusResponse Respond(StatusRequest request, CadStatus status, DateTimeOffset now)
    {
        StatusResponse Fail(string code, string message) =>
            new(StatusProtocol.Version, request.RequestId ?? "", false, code, message, null);

        if (request.ProtocolVersion != StatusProtocol.Version)
        {
            return Fail("protocol_mismatch", "助手与插件版本不匹配，请使用同一构建版本。");
        }

        if (string.IsNullOrWhiteSpace(request.RequestId) || request.RequestId.Length > 80)
        {
            return Fail("invalid_request", "请求标识无效。");
        }

        if (request.Operation != StatusProtocol.Operation)
        {
            return Fail("unsupported_operation", "当前插件只支持读取状态。");
        }

        // A null expected session skips this check, so such a request accepts any session.
        if (request.ExpectedSessionId is not null && request.ExpectedSessionId != status.SessionId)
        {
            return Fail("session_changed", "CAD 会话已变化，请手动重新连接。");
        }

        return new StatusResponse(
            StatusProtocol.Version,
            request.RequestId,
            true,
            null,
            "",
            WithFreshness(status, now));
    }
}

public sealed record ToolDescriptor(string Id, bool MutatesDrawing, string DisplayName)
{
    public void Validate()
    {
        // Example: "draw.line_2" passes, while "Draw" and "a b" fail because uppercase letters and
        // spaces are outside the allowed set.
        if (string.IsNullOrWhiteSpace(Id) || Id.Length > 80 ||
            Id.Any(character => !(char.IsLower(character) || char.IsDigit(character) || character is '-' or '.' or '_')))
        {
            throw new ArgumentException("工具标识必须是长度不超过 80 的小写受限标识。", nameof(Id));
        }

        if (string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 120)
        {
            throw new ArgumentException("工具显示名无效。", nameof(DisplayName));
        }
    }
}
