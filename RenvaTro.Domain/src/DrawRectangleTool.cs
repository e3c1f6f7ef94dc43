/*
 * Defines the JSON argument records for the rectangle, polyline and arc drawing tools. It also
 * holds the shared helpers that turn a tool payload into validated arguments. A payload is
 * deserialized with strict shared options, and any JSON error becomes an `invalid_arguments`
 * result. Otherwise the typed value goes to a per-tool validator, which ends with the layer policy
 * check. The rectangle tool uses the same options for encoding, so its output decodes the same
 * way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record DrawRectangleArguments(
    [property: JsonRequired] CadPoint First,
    [property: JsonRequired] CadPoint Opposite,
    string? Layer = null,
    string? Purpose = null);

public sealed record DrawPolylineArguments(
    [property: JsonRequired] CadPoint[] Points,
    bool Closed = false,
    string? Layer = null,
    string? Purpose = null);

public sealed record DrawArcArguments(
    [property: JsonRequired] CadPoint Center,
    [property: JsonRequired] double Radius,
    [property: JsonRequired] double StartDegrees,
    [property: JsonRequired] double EndDegrees,
    string? Layer = null,
    string? Purpose = null);

internal static class GeometryArguments
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. Unknown properties are rejected, and
    /// numbers written as JSON strings are refused.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 8
    };

    /// <summary>
    /// A null payload skips deserialization and goes straight to the validator. A missing required
    /// property throws `JsonException`, which is reported as invalid arguments.
    /// </summary>
    internal static ToolArgumentValidation Decode<T>(
        JsonElement? payload,
        Func<T?, ToolArgumentValidation> validate,
        out T? arguments) where T : class
    {
        arguments = null;
        if (payload is null)
        {
            return validate(null);
        }

        try
        {
            arguments = JsonSerializer.Deserialize<T>(payload.Value, Options);
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_arguments", "几何参数格式无效或包含未知字段。");
        }

        // A JSON `null` literal deserializes to null and reaches the validator as missing
        // arguments.
        return validate(arguments);
    }

    internal static ToolArgumentValidation Layer(string? layer, string? purpose)
    {
        LayerSelection selection = DrawingLayerPolicy.Resolve(layer, purpose);
        // When the selection is invalid, its error code and message are expected to be set.
        return selection.Valid
            ? ToolArgumentValidation.Validated()
            : ToolArgumentValidation.Invalid(selection.ErrorCode!, selection.Message!);
    }

    /// <summary>
    /// Each point may be finite while the difference still overflows. For example, X values of
    /// 1e308 and -1e308 differ by -2e308, which becomes infinity.
    /// </summary>
    internal static bool FiniteSegment(CadPoint a, CadPoint b) => double.IsFinite(b.X - a.X) && double.IsFinite(b.Y - a.Y);
}

public static class DrawRectangleTool
{
    public const string Id = "draw.rectangle";

    public static JsonElement Encode(DrawRectangleArguments arguments) =>
        JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(JsonElement? payload, out DrawRectangleArguments? arguments) =>
        GeometryArguments.Decode<DrawRectangleArguments>(payload, Validate, out arguments);

    public static ToolArgumentValidation Validate(DrawRectangleArguments? arguments)
    {
        if (arguments is null)
        {
            return ToolArgumentValidation.Invalid("missing_arguments", "矩形需要两个对角点。");
        }
        // Checked before the size test, so NaN or infinite coordinates are reported as coordinates
        // and not as a degenerate shape.
        if (!arguments.First.IsFinite || !arguments.Opposite.IsFinite)
        {
            return ToolArgumentValidation.Invalid("invalid_coordinate", "对角点必须是有限数值。");
        }
        // An equal X or equal Y gives zero width or height.
        if (arguments.First.X == arguments.Opposite.X || arguments.First.Y == arguments.Opposite.Y)
        {
            return ToolArgumentValidation.Invalid("degenerate_rectangle", "矩形的长、宽必须大于零。");
        }
        if (!GeometryArguments.FiniteSegment(arguments.First, arguments.Opposite))
        {
            return ToolArgumentValidation.Invalid("invalid_extent", "矩形范围超出数值限制。");
        }
        // The layer is checked last, only after the geometry has passed every check.
        return GeometryArguments.Layer(arguments.Layer, arguments.Purpose);
    }
}
