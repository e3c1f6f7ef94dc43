/*
 * Sends one tool request at a time over the plug-in's per-process tool pipe and returns its
 * result. A tool that changes the drawing is refused before anything is sent unless both write
 * gates say yes; the refusal is raised on Rejected. A connection that fails before the request is
 * written gives cad_connection_failed, while any failure once writing has begun gives
 * execution_unknown, because the plug-in may already have run it and accepts each request id only
 * once, so the call is never repeated. The typed helpers build a ToolInvocation for the target's
 * session and document under a fresh request id; the decoders read a result's data.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public sealed class ToolClient
{
    /// <summary>Account gate: a null gate refuses, so no account means no drawing changes.</summary>
    public static Func<bool>? WriteAuthorized { get; set; }
    /// <summary>Connection gate for the target process id and CAD session; null refuses.</summary>
    public static Func<int, string, bool>? WriteContextAuthorized { get; set; }
    /// <summary>Raised with the tool id, error code and message of every refused write.</summary>
    public static event Action<string, string, string>? Rejected;

    public async Task<ToolExecutionResult> ExecuteAsync(int processId, ToolInvocation invocation, CancellationToken cancellationToken = default)
    {
        if (ToolCatalog.Definitions.Any(tool => tool.Id == invocation.ToolId && tool.MutatesDrawing) ||
            invocation.ToolId == StandardPartInsertTools.Id)
        {
            var refusal = WriteAuthorized?.Invoke() != true
                ? ToolExecutionResult.Failed("account_required", "请先登录并验证账号后再修改图纸；尚未绘图。")
                : WriteContextAuthorized?.Invoke(processId, invocation.ExpectedSessionId) != true
                    ? ToolExecutionResult.Failed("plan_context_changed", "CAD 连接尚未核验或已变化；尚未绘图。")
                    : null;
            if (refusal is not null)
            {
                Rejected?.Invoke(invocation.ToolId, refusal.ErrorCode!, refusal.Message);
                return refusal;
            }
        }
        // A caller without its own deadline waits the protocol's execution timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (!cancellationToken.CanBeCanceled) deadline.CancelAfter(ToolProtocol.ExecutionTimeout);
        var sending = false;
        try
        {
            await using var pipe = await PipeFrame.ConnectAsync(ToolProtocol.PipeName(processId), deadline.Token).ConfigureAwait(false);
            sending = true;
            await PipeFrame.WriteAsync(pipe, invocation, PipeFrame.ToolFrameBytes, deadline.Token).ConfigureAwait(false);
            var response = await PipeFrame.ReadAsync<ToolResponse>(pipe, PipeFrame.ToolFrameBytes, deadline.Token).ConfigureAwait(false);
            if (response.ProtocolVersion != 1 || response.RequestId != invocation.RequestId || response.Result is null)
                throw new InvalidDataException("工具响应与请求不一致。");
            return response.Result;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            if (!sending && exception is OperationCanceledException) throw;
            return sending
                ? ToolExecutionResult.Failed("execution_unknown", "绘图请求已发送，但结果未确认。请先检查图纸；不会自动重试。")
                : ToolExecutionResult.Failed("cad_connection_failed", "无法连接 CAD 插件，尚未发送绘图操作。");
        }
    }

    /// <summary>
    /// The request id is the prefix, with characters outside the id alphabet replaced by '_',
    /// followed by a fresh GUID.
    /// </summary>
    public Task<ToolExecutionResult> ExecuteAsync(int processId, string requestIdPrefix, string toolId, string sessionId,
        string documentId, DrawingArguments arguments, CancellationToken cancellationToken = default) =>
        ExecuteAsync(processId, new ToolInvocation(1,
            string.Concat(requestIdPrefix.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + "-" + Guid.NewGuid().ToString("N"),
            toolId, sessionId, documentId, ExtendedDrawingTools.Encode(arguments)), cancellationToken);

    public Task<ToolExecutionResult> DrawLineAsync(CadStatus target, DrawLineArguments arguments, CancellationToken cancellationToken = default) =>
        SendAsync(target, DrawLineTool.Id, DrawLineTool.Encode(arguments), cancellationToken);

    public Task<ToolExecutionResult> DrawCircleAsync(CadStatus target, DrawCircleArguments arguments, CancellationToken cancellationToken = default) =>
        SendAsync(target, DrawCircleTool.Id, DrawCircleTool.Encode(arguments), cancellationToken);

    public Task<ToolExecutionResult> DrawRectangleAsync(CadStatus target, DrawRectangleArguments arguments, CancellationToken cancellationToken = default) =>
        SendAsync(target, DrawRectangleTool.Id, DrawRectangleTool.Encode(arguments), cancellationToken);

    public Task<ToolExecutionResult> DrawPolylineAsync(CadStatus target, DrawPolylineArguments arguments, CancellationToken cancellationToken = default) =>
        SendAsync(target, DrawPolylineTool.Id, DrawPolylineTool.Encode(arguments), cancellationToken);

    public Task<ToolExecutionResult> DrawArcAsync(CadStatus target, DrawArcArguments arguments, CancellationToken cancellationToken = default) =>
        SendAsync(target, DrawArcTool.Id, DrawArcTool.Encode(arguments), cancellationToken);

    public Task<ToolExecutionResult> SetupGbLayersAsync(CadStatus target, CancellationToken cancellationToken = default) =>
        SendAsync(target, GbLayerSetupTool.Id, GbLayerSetupTool.Encode(), cancellationToken);

    public Task<ToolExecutionResult> EditSelectionAsync(CadStatus target, string toolId, EditingArguments arguments, CancellationToken cancellationToken = default) =>
        SendAsync(target, toolId, EditingTools.Encode(arguments), cancellationToken);

    public Task<ToolExecutionResult> ReadSelectionAsync(CadStatus target, CancellationToken cancellationToken = default) =>
        SendAsync(target, EditingTools.ReadSelectionId, EditingTools.ReadArguments(), cancellationToken);

    public Task<ToolExecutionResult> InspectPartTemplateAsync(CadStatus target, string path, CancellationToken cancellationToken = default) =>
        SendAsync(target, StandardPartTemplateTools.InspectId, StandardPartTemplateTools.Encode(path), cancellationToken);

    public Task<ToolExecutionResult> InsertStandardPartAsync(CadStatus target, StandardPartInsertArguments arguments, CancellationToken cancellationToken = default) =>
        SendAsync(target, StandardPartInsertTools.Id, StandardPartInsertTools.Encode(arguments), cancellationToken);

    /// <summary>Reads the selection snapshot that cad.selection.read returns as data.</summary>
    public static CadSelectionSnapshot DecodeSelection(ToolExecutionResult result) => Decode<CadSelectionSnapshot>(result);

    public static TemplateInspection DecodePartTemplate(ToolExecutionResult result) => Decode<TemplateInspection>(result);

    private static T Decode<T>(ToolExecutionResult result) where T : class =>
        result.Data is { } data && data.Deserialize<T>() is { } value ? value : throw new InvalidDataException("CAD 插件回执缺少数据。");

    /// <summary>A target without a document sends an empty id, which the plug-in refuses.</summary>
    private Task<ToolExecutionResult> SendAsync(CadStatus target, string toolId, JsonElement arguments, CancellationToken cancellationToken) =>
        ExecuteAsync(target.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"), toolId, target.SessionId,
            target.Document?.Id ?? "", arguments), cancellationToken);
}
