/*
 * Validates the arguments for the two title-field tools. The read tool's payload is passed to
 * GbLayerSetupTool.Validate. The write tool needs a payload with no duplicate fields that
 * deserializes to a values object. That object is re-serialized and tried against empty title
 * data, so field-level problems surface as ArgumentException messages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record DraftTitleWriteArguments(
    [property: JsonRequired] Dictionary<string, string> Values);

public static class DraftTitleTools
{
    public const string ReadId = "title.draft.read";
    public const string WriteId = "title.draft.write";

    public static bool Contains(string id) => id is ReadId or WriteId;

    public static ToolArgumentValidation Decode(string? id, JsonElement? payload, out JsonElement? values)
    {
        values = null;
        // Pattern matching never matches null, so a null id lands here.
        if (!Contains(id!)) return ToolArgumentValidation.Invalid("tool_not_registered", "未知标题栏工具。");
        if (id == ReadId) return GbLayerSetupTool.Validate(payload);
        if (!payload.HasValue || ToolCatalog.HasDuplicateFields(payload.Value))
            return ToolArgumentValidation.Invalid("invalid_title_arguments", "标题更新参数缺失或重复。");
        try
        {
            var arguments = JsonSerializer.Deserialize<DraftTitleWriteArguments>(payload.Value, GeometryArguments.Options)
                ?? throw new JsonException();
            if (arguments.Values is null) throw new JsonException();
            // values is set only on the success path, and the catch resets it, so callers never
            // receive half-checked values.
            values = JsonSerializer.SerializeToElement(arguments.Values);
            // The result is discarded. The call only has to throw on a bad tag or value.
            TitleBlockData.Apply(TitleBlockData.Empty(), values.Value, true);
            return ToolArgumentValidation.Validated();
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            values = null;
            return ToolArgumentValidation.Invalid(
                "invalid_title_arguments",
                exception is ArgumentException argumentException ? argumentException.Message : "标题更新格式应为 values 对象。");
        }
    }
}
