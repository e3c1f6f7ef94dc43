/*
 * Builds and checks the arguments for the draw.circle tool. Strict serializer options reject
 * unknown members and quoted numbers. Decode turns any JSON failure into invalid_arguments and
 * otherwise passes the record to Validate. Validate checks the centre, the radius, the circle's
 * numeric extent and the layer choice, in that order, and returns the first failure.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record DrawCircleArguments(
    [property: JsonRequired] CadPoint Center,
    [property: JsonRequired] double Radius,
    string? Layer = null,
    string? Purpose = null);

public static class DrawCircleTool
{
    public const string Id = "draw.circle";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 8
    };

    public static JsonElement Encode(DrawCircleArguments arguments) => JsonSerializer.SerializeToElement(arguments, Options);

    public static ToolArgumentValidation Decode(JsonElement? payload, out DrawCircleArguments? arguments)
    {
        arguments = null;
        // A missing payload is reported as missing_arguments, through the same path as a null
        // record.
        if (payload is null) return Validate(null);
        // A missing Center or Radius also throws JsonException because of JsonRequired, so it gets
        // the same error code as an unknown field.
        try { arguments = JsonSerializer.Deserialize<DrawCircleArguments>(payload.Value, Options); }
        catch (JsonException) { return ToolArgumentValidation.Invalid("invalid_arguments", "圆参数格式无效或包含未知字段。"); }
        return Validate(arguments);
    }

    public static ToolArgumentValidation Validate(DrawCircleArguments? arguments)
    {
        if (arguments is null) return ToolArgumentValidation.Invalid("missing_arguments", "圆需要圆心和半径。");
        if (!arguments.Center.IsFinite) return ToolArgumentValidation.Invalid("invalid_coordinate", "圆心必须是有限数值。");
        if (!double.IsFinite(arguments.Radius) || arguments.Radius <= 0)
            return ToolArgumentValidation.Invalid("invalid_radius", "半径必须是大于零的有限数值。");
        // Finite inputs can still overflow. For example, Center.X 1.7e308 plus Radius 1e308 gives
        // infinity, so such a circle is rejected.
        if (!double.IsFinite(arguments.Center.X + arguments.Radius)
            || !double.IsFinite(arguments.Center.X - arguments.Radius)
            || !double.IsFinite(arguments.Center.Y + arguments.Radius)
            || !double.IsFinite(arguments.Center.Y - arguments.Radius))
            return ToolArgumentValidation.Invalid("invalid_extent", "圆的范围超出数值限制。");
        // ErrorCode and Message are taken as non-null whenever the selection is invalid.
        var selection = DrawingLayerPolicy.Resolve(arguments.Layer, arguments.Purpose);
        if (!selection.Valid) return ToolArgumentValidation.Invalid(selection.ErrorCode!, selection.Message!);
        return ToolArgumentValidation.Validated();
    }
}

public sealed record LayerSelection(
    bool Valid,
    string? Layer,
    string? ErrorCode,
    string? Message);
