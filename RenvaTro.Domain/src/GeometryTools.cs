/*
 * Validates and encodes arguments for the linear dimension tool and hands the setup id to the
 * layer setup validator. Decode screens for duplicate fields, dispatches by id, deserializes, then
 * calls Validate. Validate checks coordinates, mode, scale and text height, then requires a
 * nonzero measured length and a nonzero offset of the dimension line, using Placement when no line
 * point is given.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record LinearDimensionArguments(
    [property: JsonRequired] CadPoint Start,
    [property: JsonRequired] CadPoint End,
    CadPoint? LinePoint = null,
    string Mode = "aligned",
    double Scale = 1,
    double TextHeight = 3.5);

public static class DimensionTools
{
    public const string SetupId = "gb.dimensions.setup";
    public const string LinearId = "dim.linear";
    public static bool Contains(string id) => id == SetupId || id == LinearId;
    public static JsonElement Encode(LinearDimensionArguments arguments) =>
        JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(string id, JsonElement? payload, out LinearDimensionArguments? arguments)
    {
        arguments = null;
        // The duplicate check runs before dispatch, so the setup tool's payload is screened too.
        if (payload.HasValue && ToolCatalog.HasDuplicateFields(payload.Value))
            return Invalid("duplicate_arguments", "标注参数包含重复字段。");
        if (id == SetupId) return GbLayerSetupTool.Validate(payload);
        if (id != LinearId) return Invalid("tool_not_registered", "未知标注工具。");
        if (!payload.HasValue) return Invalid("missing_arguments", "线性标注需要起点和终点。");
        // Any JsonException, including a missing Start or End marked JsonRequired, is returned as
        // invalid_arguments instead of escaping.
        try { arguments = JsonSerializer.Deserialize<LinearDimensionArguments>(payload.Value, GeometryArguments.Options); } catch (JsonException) { return Invalid("invalid_arguments", "标注参数缺失、类型错误或包含未知字段。"); }
        return Validate(arguments);
    }
    static ToolArgumentValidation Invalid(string code, string message) => ToolArgumentValidation.Invalid(code, message);

    public static ToolArgumentValidation Validate(LinearDimensionArguments? arguments)
    {
        if (arguments is null) return Invalid("missing_arguments", "缺少线性标注参数。");
        var start = arguments.Start; var end = arguments.End;
        if (!start.IsFinite || !end.IsFinite || (arguments.LinePoint is { } lp && !lp.IsFinite))
            return Invalid("invalid_coordinate", "标注坐标必须有限。");
        if (arguments.Mode is not ("aligned" or "horizontal" or "vertical")) return Invalid("invalid_dimension_mode", "标注方向须为 aligned、horizontal 或 vertical。");
        if (!DrawingScale.Valid(arguments.Scale) || !double.IsFinite(arguments.TextHeight) || arguments.TextHeight <= 0 || arguments.TextHeight > 100) return Invalid("invalid_dimension_size", "外观比例为 1:N（1≤N≤10000）或 2:1、5:1、10:1；纸面字高须大于0且不超过100mm。");
        var dx = end.X - start.X; var dy = end.Y - start.Y; var length = Math.Sqrt(dx * dx + dy * dy);
        // From (0,0) to (3,4) the measured length is 3 horizontally, 4 vertically and 5 aligned.
        var measured = arguments.Mode == "horizontal" ? Math.Abs(dx) : arguments.Mode == "vertical" ? Math.Abs(dy) : length;
        if (!double.IsFinite(length) || measured <= 1e-6) return Invalid("degenerate_dimension", "标注测量长度须大于0.000001mm且不超出数值范围。");
        var p = Placement(arguments);
        // In aligned mode this cross product over the length is the perpendicular distance from
        // the measured line. From (0,0) to (10,0) with point (5,7) it gives (5*0 - 7*10)/10 = -7,
        // which passes.
        var signedOffset = arguments.Mode == "horizontal" ? p.Y - start.Y : arguments.Mode == "vertical" ? p.X - start.X : ((p.X - start.X) * dy - (p.Y - start.Y) * dx) / length;
        return !p.IsFinite || !double.IsFinite(signedOffset) || Math.Abs(signedOffset) <= 1e-6 ? Invalid("degenerate_dimension_placement", "尺寸线须与被标线分开；请明确 linePoint。") : ToolArgumentValidation.Validated();
    }

    public static CadPoint Placement(LinearDimensionArguments arguments)
    {
        if (arguments.LinePoint is { } l) return l;
        var s = arguments.Start; var e = arguments.End;
        // Halving each coordinate before adding keeps the midpoint finite where the sum would
        // overflow. The default gap is 7 times Scale.
        var baseX = s.X / 2 + e.X / 2; var baseY = s.Y / 2 + e.Y / 2; var offset = 7 * arguments.Scale;
        if (arguments.Mode == "horizontal") return new(baseX, Math.Max(s.Y, e.Y) + offset);
        if (arguments.Mode == "vertical") return new(Math.Max(s.X, e.X) + offset, baseY);
        var dx = e.X - s.X; var dy = e.Y - s.Y; var length = Math.Sqrt(dx * dx + dy * dy);
        // Shifts the midpoint along the left normal (-dy, dx)/length, so (0,0) to (10,0) at scale
        // 1 gives (5,7). Validate calls this only after the length is checked to be positive.
        return new(baseX - dy / length * offset, baseY + dx / length * offset);
    }
}
public sealed record TitleSlot(string Tag, string Label, CadPoint Position, double Height, bool Hidden = false, double Rotation = 0);
public sealed record TitleCircle(CadPoint Center, double Radius, string Layer);
public sealed record DraftTitleLayout(FrameLine[] Lines, TitleCircle[] Circles, FrameLabel[] Labels, TitleSlot[] Slots);
