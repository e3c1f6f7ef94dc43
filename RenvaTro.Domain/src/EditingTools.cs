/*
 * Decodes and checks an assistant's edit requests for a CAD selection, and defines the argument
 * records for a few drawing commands. Decode maps a registered tool id to its argument record,
 * deserializes the JSON payload and then runs Validate. Validate checks the selection id and the
 * per-tool geometry or handle rules, and returns the first failure as a code with a message.
 * Encode reverses the mapping for a decoded record.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public static class EditingTools
{
    public const string ReadSelectionId = "cad.selection.read";
    public const int MaximumObjects = 256;

    /// <summary>
    /// Pairs each edit tool id with its display label; this list alone decides which ids Decode and
    /// Contains accept.
    /// </summary>
    public static IReadOnlyList<(string Id, string Label)> Definitions { get; } = Array.AsReadOnly(
    [
        ("edit.move", "移动"), ("edit.copy", "复制"), ("edit.rotate", "旋转"),
        ("edit.mirror", "镜像"), ("edit.scale", "缩放"), ("edit.delete", "删除"),
        ("edit.trim", "修剪直线"), ("edit.extend", "延伸直线"),
        ("edit.chamfer", "等距倒角"), ("edit.fillet", "圆角")
    ]);

    /// <summary>
    /// Ordinal, case-sensitive comparison, so "Edit.Move" is not registered.
    /// </summary>
    public static bool Contains(string id)
    {
        return Definitions.Any(item => item.Id == id);
    }

    /// <summary>
    /// Serializes by the runtime type so the derived record's own properties are written, not just
    /// those of EditingArguments.
    /// </summary>
    public static JsonElement Encode(EditingArguments arguments) =>
        JsonSerializer.SerializeToElement(arguments, arguments.GetType(), GeometryArguments.Options);

    /// <summary>
    /// Produces an empty JSON object, the argument payload for the selection-read tool.
    /// </summary>
    public static JsonElement ReadArguments()
    {
        return JsonSerializer.SerializeToElement(new { });
    }

    public static ToolArgumentValidation Decode(
        string id, JsonElement? payload, out EditingArguments? arguments)
    {
        arguments = null;
        // The selection-read id is handed to GbLayerSetupTool.Validate before the registry check,
        // and it leaves arguments null.
        if (id == ReadSelectionId) return GbLayerSetupTool.Validate(payload);
        if (!Contains(id)) return Invalid("tool_not_registered", "未知修改工具。");
        if (payload is null) return Invalid("missing_arguments", "缺少修改参数。");
        try
        {
            // Move and copy share one record, as do chamfer and fillet, so the id alone tells
            // these pairs apart.
            Type type = id switch
            {
                "edit.move" or "edit.copy" => typeof(MoveArguments),
                "edit.rotate" => typeof(RotateArguments),
                "edit.scale" => typeof(ScaleArguments),
                "edit.mirror" => typeof(MirrorArguments),
                "edit.delete" => typeof(DeleteArguments),
                "edit.trim" => typeof(TrimArguments),
                "edit.extend" => typeof(ExtendArguments),
                "edit.chamfer" or "edit.fillet" => typeof(CornerArguments),
                _ => throw new InvalidOperationException()
            };
            // A literal JSON null deserializes to null; Validate then rejects it as
            // missing_arguments rather than throwing here.
            arguments = (EditingArguments)JsonSerializer.Deserialize(payload.Value, type, GeometryArguments.Options)!;
        }
        catch (JsonException) { return Invalid("invalid_arguments", "修改参数缺失、类型错误或包含未知字段。"); }
        return Validate(id, arguments);
    }

    private static ToolArgumentValidation Invalid(string code, string message) => ToolArgumentValidation.Invalid(code, message);

    public static ToolArgumentValidation Validate(string id, EditingArguments? arguments)
    {
        if (arguments is null) return Invalid("missing_arguments", "请先读取 CAD 当前选择。");
        // The "N" format needs exactly 32 hex digits with no hyphens or braces.
        if (!Guid.TryParseExact(arguments.SelectionId, "N", out _))
            return Invalid("invalid_selection", "选择标识无效，请重新读取选择。");
        // Matching on both id and runtime type means a mismatched pair, such as "edit.rotate" with
        // a MoveArguments, falls through to the default case.
        switch (id, arguments)
        {
            case ("edit.move" or "edit.copy", MoveArguments move):
                if (!move.Base.IsFinite || !move.Destination.IsFinite || !GeometryArguments.FiniteSegment(move.Base, move.Destination))
                    return Invalid("invalid_coordinate", "基点和目标点必须为有限坐标。");
                if (move.Base == move.Destination)
                    return Invalid("zero_displacement", "基点和目标点不能相同。");
                break;
            case ("edit.rotate", RotateArguments rotate):
                // Rejects angles above 360 in magnitude and any whole turn: 0, 360 and -360 all
                // give a remainder of zero, while 90 or -270 pass.
                if (!rotate.Center.IsFinite || !double.IsFinite(rotate.Degrees) ||
                    Math.Abs(rotate.Degrees) > 360d || rotate.Degrees % 360d == 0d)
                    return Invalid("invalid_rotation", "旋转中心须为有限坐标，角度在 -360 至 360° 内且不为整圈。");
                break;
            case ("edit.scale", ScaleArguments scale):
                // Rejects a factor of 1 as a no-op; 0.5 and 2 pass, while 0 and negatives fail.
                if (!scale.Center.IsFinite || !double.IsFinite(scale.Factor) || scale.Factor <= 0d || scale.Factor == 1d)
                    return Invalid("invalid_scale", "缩放中心须为有限坐标，比例须大于零且不等于 1。");
                break;
            case ("edit.mirror", MirrorArguments mirror):
                {
                    // Reuses the line-drawing checks on the two axis points and returns that
                    // result unchanged when it fails.
                    ToolArgumentValidation axis = DrawLineTool.Validate(
                        new DrawLineArguments(mirror.AxisStart, mirror.AxisEnd, null, null));
                    if (!axis.Valid) return axis;
                    break;
                }
            case ("edit.delete", DeleteArguments):
                break;
            case ("edit.trim", TrimArguments trim):
                // Handles are compared case-insensitively, so "1a" and "1A" count as the same
                // line.
                if (!ValidHandle(trim.TargetHandle) || !ValidHandle(trim.BoundaryHandle) ||
                    string.Equals(trim.TargetHandle, trim.BoundaryHandle, StringComparison.OrdinalIgnoreCase))
                    return Invalid("invalid_trim_selection", "请指定两条不同的已选直线句柄。");
                break;
            case ("edit.extend", ExtendArguments extend):
                if (!ValidHandle(extend.TargetHandle) || !ValidHandle(extend.BoundaryHandle) ||
                    string.Equals(extend.TargetHandle, extend.BoundaryHandle, StringComparison.OrdinalIgnoreCase))
                    return Invalid("invalid_extend_selection", "请指定两条不同的已选直线句柄。");
                break;
            case ("edit.chamfer" or "edit.fillet", CornerArguments corner):
                // Size serves as the chamfer distance or the fillet radius and must be finite and
                // above zero.
                if (!ValidHandle(corner.FirstHandle) || !ValidHandle(corner.SecondHandle) ||
                    string.Equals(corner.FirstHandle, corner.SecondHandle, StringComparison.OrdinalIgnoreCase) ||
                    !double.IsFinite(corner.Size) || corner.Size <= 0d)
                    return Invalid("invalid_corner_arguments", "请选择两条不同直线，并输入正数倒角距离或圆角半径。");
                break;
            default:
                return Invalid("invalid_arguments", "工具与修改参数类型不一致。");
        }
        return ToolArgumentValidation.Validated();
    }

    private static bool ValidHandle(string? handle)
    {
        // Parses as 64-bit hex without a "0x" prefix; "1A" gives 26 and passes, while "0" fails,
        // and "FFFFFFFFFFFFFFFF" parses to -1, which also fails.
        return !string.IsNullOrWhiteSpace(handle) &&
            long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value) && value > 0;
    }
}

/// <summary>
/// Base for drawing commands, carrying the optional target layer and purpose.
/// </summary>
public abstract record DrawingArguments(string? Layer, string? Purpose);

/// <summary>
/// JsonRequired makes deserialization throw when Position is absent from the JSON.
/// </summary>
public sealed record PointArguments
    ([property: JsonRequired] CadPoint Position, string? Layer = null, string? Purpose = null)
    : DrawingArguments(Layer, Purpose);

/// <summary>
/// Unlike the other records, Purpose defaults to "aux" when omitted.
/// </summary>
public sealed record XlineArguments
    ([property: JsonRequired] CadPoint First, [property: JsonRequired] CadPoint Through,
     string? Layer = null, string? Purpose = "aux")
    : DrawingArguments(Layer, Purpose);

/// <summary>
/// Only Center and both diameters are required; rotation defaults to 0 degrees.
/// </summary>
public sealed record EllipseArguments
    ([property: JsonRequired] CadPoint Center, [property: JsonRequired] double MajorDiameter,
     [property: JsonRequired] double MinorDiameter, double RotationDegrees = 0,
     string? Layer = null, string? Purpose = null)
    : DrawingArguments(Layer, Purpose);

/// <summary>
/// Closed defaults to false, so a spline is open unless requested.
/// </summary>
public sealed record SplineArguments
    ([property: JsonRequired] CadPoint[] Points, bool Closed = false,
     string? Layer = null, string? Purpose = null)
    : DrawingArguments(Layer, Purpose);
