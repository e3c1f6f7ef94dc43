/*
 * Defines the polyline and arc drawing tools, each with an Id, JSON encoding through the shared
 * serializer options, and a Decode that passes the payload and its own Validate to
 * GeometryArguments.Decode. Each validator runs cheap shape checks first, then per-segment or
 * angle checks, and only then layer checks, so the first failure found is the one reported. The
 * arc reuses the circle tool's validator by building circle arguments from its own fields.
 */
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// “画一条多段线”的工具定义。它只接受一个完整的点序列、任意层名以及受限的模块用途；
/// 真正的 DWG 写入仍由统一的夹具后端执行。
/// </summary>
public static class DrawPolylineTool
{
    public const string Id = "draw.polyline";

    /// <summary>参数数组的有限上限；防止一次工具请求触发过大的后端计算。</summary>
    public const int MaximumPoints = 1024;

    public static JsonElement Encode(DrawPolylineArguments arguments) =>
        JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(JsonElement? payload, out DrawPolylineArguments? arguments)
        => GeometryArguments.Decode(payload, Validate, out arguments);

    /// <summary>用显式校验拒绝过少顶点、重复相邻点和非有限坐标。</summary>
    public static ToolArgumentValidation Validate(DrawPolylineArguments? arguments)
    {
        if (arguments?.Points is null)
            return ToolArgumentValidation.Invalid("missing_arguments", "多段线需要点序列。");

        var points = arguments.Points;
        // An open line needs 2 points and a closed one needs 3, so 2 points with Closed set fail
        // here with invalid_point_count.
        if (points.Length < (arguments.Closed ? 3 : 2) || points.Length > MaximumPoints)
            return ToolArgumentValidation.Invalid("invalid_point_count",
                $"开口多段线至少 2 点，闭合至少 3 点，最多 {MaximumPoints} 点。");
        if (points.Any(point => !point.IsFinite))
            return ToolArgumentValidation.Invalid("invalid_coordinate", "点坐标必须是有限数值。");

        // 开口段数为点数减一；闭合则包含最后一点回到首点的一段。
        var segmentCount = arguments.Closed ? points.Length : points.Length - 1;
        for (var i = 0; i < segmentCount; i++)
        {
            var from = points[i];
            // The modulo only wraps when the line is closed. With 4 closed points, the last pass
            // compares points[3] with points[0], so repeating the first point at the end is
            // rejected as zero_length.
            var to = points[(i + 1) % points.Length];
            if (from == to)
                return ToolArgumentValidation.Invalid("zero_length", "相邻点不能重合；闭合无需重复首点。");
            if (!GeometryArguments.FiniteSegment(from, to))
                return ToolArgumentValidation.Invalid("invalid_extent", "线段范围超出数值限制。");
        }

        // This is reached only after every segment passes, so a geometry error is always reported
        // ahead of a layer or purpose error.
        return GeometryArguments.Layer(arguments.Layer, arguments.Purpose);
    }
}

/// <summary>
/// 弧线工具定义，与圆类似，但增加了起始角和终止角。
/// 角度以度为单位，范围为 0（含）到 360（不含）。
/// </summary>
public static class DrawArcTool
{
    public const string Id = "draw.arc";

    public static JsonElement Encode(DrawArcArguments arguments) =>
        JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(JsonElement? payload, out DrawArcArguments? arguments)
        => GeometryArguments.Decode(payload, Validate, out arguments);

    /// <summary>在复用圆校验基础上增加角度范围检查。</summary>
    public static ToolArgumentValidation Validate(DrawArcArguments? arguments)
    {
        if (arguments is null)
            return ToolArgumentValidation.Invalid("missing_arguments", "圆弧需要圆心、半径、起始角和终止角。");
        // The circle validator checks center, radius, layer and purpose, and its failure is
        // returned unchanged before any angle is examined.
        var circle = DrawCircleTool.Validate(new DrawCircleArguments(
            arguments.Center, arguments.Radius, arguments.Layer, arguments.Purpose));
        if (!circle.Valid)
            return circle;
        if (!double.IsFinite(arguments.StartDegrees) || !double.IsFinite(arguments.EndDegrees)
            || arguments.StartDegrees < 0 || arguments.StartDegrees >= 360 || arguments.EndDegrees < 0 || arguments.EndDegrees >= 360)
            return ToolArgumentValidation.Invalid("invalid_angle", "角度须在 0（含）至 360（不含）之间，单位为度。");
        // Only equal angles are rejected here; a start above the end, such as 350 to 10, passes.
        if (arguments.StartDegrees == arguments.EndDegrees)
            return ToolArgumentValidation.Invalid("zero_sweep", "起止角不能相同；完整圆请使用圆工具。");
        return ToolArgumentValidation.Validated();
    }
}
