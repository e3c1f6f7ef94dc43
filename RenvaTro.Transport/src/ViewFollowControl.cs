/*
 * Validates and encodes view-follow requests. Encode writes camelCase JSON. Decode accepts only an
 * object whose keys are among the four camelCase fields, deserializes it, then checks the task id,
 * the action and whether Value suits that action. Every rejection uses the same
 * invalid_view_control code.
 */
using System.Linq;
using System.Text.Json;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public sealed record ViewFollowRequest(string TaskId, string Action, bool Enabled = true, string? Value = null);
public sealed record ViewFollowState(
    bool Enabled,
    bool Paused,
    string Message,
    int EngineVersion = 0,
    bool HasGeometry = false,
    bool RefreshCompleted = false);

public static class ViewFollowControl
{
    public const string Id = "view.task_follow";

    /// <summary>
    /// Camel-case naming produces taskId, action, enabled and value, which are exactly the names
    /// Decode's key filter accepts.
    /// </summary>
    public static JsonElement Encode(ViewFollowRequest request) =>
        JsonSerializer.SerializeToElement(request, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

    public static ToolArgumentValidation Decode(JsonElement? value, out ViewFollowRequest? request)
    {
        request = null;
        // Rejects non-objects, repeated keys and unknown keys. Name matching here is
        // case-sensitive, so "TaskId" is refused even though the deserializer below would map it.
        if (value is not { ValueKind: JsonValueKind.Object } json ||
            ToolCatalog.HasDuplicateFields(json) ||
            json.EnumerateObject().Any(p => p.Name is not ("taskId" or "action" or "enabled" or "value")))
            return ToolArgumentValidation.Invalid("invalid_view_control", "视窗跟随参数无效。");
        try
        {
            request = JsonSerializer.Deserialize<ViewFollowRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_view_control", "视窗跟随参数类型无效。");
        }
        // A missing taskId leaves TaskId null and fails the parse. The id must be 32 hex digits
        // with no hyphens.
        if (request is null || !Guid.TryParseExact(request.TaskId, "N", out _) ||
            request.Action is not ("capabilities" or "begin" or "pause" or "stage" or "status"
                or "resume" or "finish" or "new_gb" or "stop" or "show" or "undo" or "export_pdf"
                or "frame_auto" or "frame_info" or "run_command" or "frame_scale" or "frame_fit"
                or "frame_set"))
            return ToolArgumentValidation.Invalid("invalid_view_control", "视窗跟随任务或动作无效。");
        // Only five actions take a Value. Every other action needs it absent or null, so "pause"
        // with value "x" fails.
        var frameValid = request.Action switch
        {
            "frame_auto" => true,
            "run_command" => request.Value is not null && TextNote.Commands.Contains(request.Value),
            "frame_scale" => request.Value is "自动" or "auto" ||
                DrawingScale.TryParse(request.Value, out _),
            "frame_fit" => request.Value is "on" or "off" or "status",
            "frame_set" => FrameCommand.Decode(request.Value) is not null,
            _ => request.Value is null,
        };
        return frameValid
            ? ToolArgumentValidation.Validated()
            : ToolArgumentValidation.Invalid("invalid_view_control", "图框动作参数无效。");
    }
}
