/*
 * Converts arguments for the dim.selected tool to and from JSON using the shared GeometryArguments
 * options. Decode refuses repeated fields, a missing payload or malformed JSON, then passes the
 * result to Validate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public static class SelectedDimensionTool
{
    public const string Id = "dim.selected";
    public const int MaximumDimensions = 512;

    public static JsonElement Encode(SelectedDimensionArguments arguments)
    {
        return JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);
    }

    public static ToolArgumentValidation Decode(
        JsonElement? payload,
        out SelectedDimensionArguments? arguments)
    {
        arguments = null;
        // Repeated fields are looked for in the raw element, so they are refused rather than left
        // to the deserializer.
        if (payload is { } raw && ToolCatalog.HasDuplicateFields(raw))
        {
            return ToolArgumentValidation.Invalid("duplicate_arguments", "标注参数重复。");
        }

        if (payload is null)
        {
            return ToolArgumentValidation.Invalid("missing_arguments", "请先读取选择。");
        }

        try
        {
            arguments = JsonSerializer.Deserialize<SelectedDimensionArguments>(
                payload.Value,
                GeometryArguments.Options);
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid(
                "invalid_arguments",
                "批量标注参数缺失、类型错误或包含未知字段。");
        }

        // A JSON null literal deserializes to null, which Validate reports as invalid_selection.
        return Validate(arguments);
    }

    public static ToolArgumentValidation Validate(SelectedDimensionArguments? arguments)
    {
        // "N" requires exactly 32 hex digits with no hyphens or braces.
        if (arguments is null || !Guid.TryParseExact(arguments.SelectionId, "N", out _))
        {
            return ToolArgumentValidation.Invalid("invalid_selection", "选择标识无效，请重新读取。");
        }

        if (arguments.Type is not ("auto" or "linear" or "radius" or "diameter" or "angle"))
        {
            return ToolArgumentValidation.Invalid(
                "invalid_dimension_type",
                "类型须为auto、linear、radius、diameter或angle。");
        }

        // The points and aligned style are fixed, so this result depends only on the request's
        // Scale and TextHeight.
        return DimensionTools.Validate(
            new LinearDimensionArguments(
                new CadPoint(0, 0),
                new CadPoint(10, 0),
                null,
                "aligned",
                arguments.Scale,
                arguments.TextHeight));
    }
}
