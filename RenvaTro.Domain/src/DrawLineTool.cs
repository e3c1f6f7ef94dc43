/*
 * Converts the line tool's JSON arguments to and from DrawLineArguments, using the same strict
 * options in both directions. Decode deserializes the payload and then passes the result to
 * Validate. Validate checks that the coordinates are finite, that the length is non-zero and that
 * the colour index is in range, and leaves the layer decision to DrawingLayerPolicy.
 */
using RenvaTro.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Because X and Y are JsonRequired, a point missing either one makes deserialization throw, and
/// Decode reports that as invalid_arguments.
/// </summary>
public readonly record struct CadPoint([property: JsonRequired] double X, [property: JsonRequired] double Y)
{
    /// <summary>
    /// JsonIgnore keeps this computed check out of the encoded JSON.
    /// </summary>
    [JsonIgnore] public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);
}
public sealed record DrawLineArguments([property: JsonRequired] CadPoint Start, [property: JsonRequired] CadPoint End, string? Layer = null, string? Purpose = null, short? ColorIndex = null);
public sealed record ToolArgumentValidation(bool Valid, string? ErrorCode, string Message)
{
    public static ToolArgumentValidation Validated() => new(true, null, "");
    public static ToolArgumentValidation Invalid(string code, string message) => new(false, code, message);
}

public static class DrawLineTool
{
    public const string Id = "draw.line";
    /// <summary>
    /// Web defaults use camelCase, case-insensitive names. Unknown fields, quoted numbers and
    /// nesting deeper than 8 levels all cause a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions ArgumentOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 8
    };

    public static JsonElement Encode(DrawLineArguments arguments)
        => JsonSerializer.SerializeToElement(arguments, ArgumentOptions);

    /// <summary>
    /// A missing payload and a JSON null both end up at Validate(null) and give missing_arguments.
    /// </summary>
    public static ToolArgumentValidation Decode(JsonElement? payload, out DrawLineArguments? arguments)
    {
        arguments = null;
        if (payload is null) return Validate(null);
        try { arguments = payload.Value.Deserialize<DrawLineArguments>(ArgumentOptions); }
        catch (JsonException) { return ToolArgumentValidation.Invalid("invalid_arguments", "直线参数格式无效或包含未知字段。"); }
        return Validate(arguments);
    }

    public static ToolArgumentValidation Validate(DrawLineArguments? arguments)
    {
        if (arguments is null) return ToolArgumentValidation.Invalid("missing_arguments", "直线需要起点和终点。");
        if (!arguments.Start.IsFinite || !arguments.End.IsFinite) return ToolArgumentValidation.Invalid("invalid_coordinate", "直线坐标必须是有限数值。");
        // Record struct equality compares coordinates exactly. A line from (0,0) to (0,0) is
        // rejected, but one from (0,0) to (0,1e-12) passes.
        if (arguments.Start == arguments.End) return ToolArgumentValidation.Invalid("zero_length", "直线起点和终点不能相同。");
        // A missing index is allowed. 0 and 257 are rejected, while 256 is accepted.
        if (arguments.ColorIndex is { } requestedColor && (requestedColor is < 1 or > 256))
            return ToolArgumentValidation.Invalid("invalid_color", "ACI 色号须为 1–255，或 256（随层色）。");
        var layer = DrawingLayerPolicy.Resolve(arguments.Layer, arguments.Purpose);
        // The layer policy's own error code and message are passed through unchanged.
        if (!layer.Valid) return ToolArgumentValidation.Invalid(layer.ErrorCode!, layer.Message);
        return ToolArgumentValidation.Validated();
    }
}
