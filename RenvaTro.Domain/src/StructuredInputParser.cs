/*
 * Turns a slash-command route into a tool name and its JSON arguments. TryParse maps the command
 * word, Chinese or English, to a tool id, splits the payload on whitespace, checks the token count
 * and reads each token as an invariant-culture number or an X,Y point. It then builds an argument
 * record or anonymous object and serialises it through ToElement with the shared geometry options.
 * There are three outcomes: false when the route is not a slash command or the word is unknown,
 * true with input set on success, and true with input null and message set when the arguments are
 * malformed.
 */
using System.Globalization;
using System.Text.Json;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public static class StructuredInputParser
{
    public static bool TryParse(InputRoute route, out StructuredToolInput? input, out string message)
    {
        input = null; message = "";
        if (route.Kind != InputRouteKind.Slash) return false;
        // A null separator array splits on any whitespace, and empty entries are dropped, so "/直线
        // 0,0   100,50" yields the two tokens "0,0" and "100,50".
        var parts = (route.Payload ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Lower-casing only affects the English words; the Chinese words match as typed. An
        // unlisted word gives null and the route is left to other handlers.
        var tool = route.Command?.ToLowerInvariant() switch {
            "直线" or "line" => "draw.line",
            "circle" or "圆" => "draw.circle",
            "矩形" or "rectangle" => "draw.rectangle",
            "多段线" or "polyline" => "draw.polyline",
            "闭合多段线" => "draw.polyline.closed",
            "圆弧" or "arc" => "draw.arc",
            "point" or "点" => "draw.point",
            "构造线" or "xline" => "draw.xline",
            "移动" or "move" => "edit.move",
            "复制" or "copy" => "edit.copy",
            "旋转" or "rotate" => "edit.rotate",
            "缩放" or "scale" => "edit.scale",
            "镜像" or "mirror" => "edit.mirror",
            "删除" or "delete" => "edit.delete",
            "图层" or "layers" => "gb.layers.setup",
            "选择" or "selection" => "cad.selection.read",
            "标注样式" => "gb.dimensions.setup",
            "线性标注" => "dim.linear",
            "选中标注" => "dim.selected",
            "草案图框" => "frame.draft.input",
            "读取标题栏" => "title.draft.read",
            "图框几何" => "frame.geometry.create", "读取图框" => "frame.geometry.read", _ => null };
        if (tool is null) return false;
        try {
            // The local helpers throw FormatException with a user-facing message, and the catch
            // below turns that into message plus a true result.
            void count(int expected) { if (parts.Length != expected) throw new FormatException("参数数量不正确；各参数用空格分隔，坐标写成 X,Y。"); }
            double number(int index) { if (!double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) throw new FormatException("数值必须有限，小数使用点号。"); return v; }
            // A point token must be exactly two comma-separated finite numbers with no space
            // inside, so "0, 0" becomes two tokens and fails the count check instead.
            CadPoint point(int index) { var xy = parts[index].Split(','); if (xy.Length != 2 || !double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) || !double.IsFinite(x) || !double.IsFinite(y)) throw new FormatException("坐标须为 X,Y，例如 0,0；小数使用点号。"); return new(x,y); }
            object args;
            switch (tool) {
                case "draw.line": count(2); args = new DrawLineArguments(point(0), point(1), null, null, null); break;
                case "draw.circle": count(2); args = new DrawCircleArguments(point(0), number(1), null, null); break;
                case "draw.rectangle": count(2); args = new DrawRectangleArguments(point(0), point(1), null, null); break;
                case "draw.polyline": case "draw.polyline.closed":
                    if (parts.Length < 2 || parts.Length > 128 || (tool == "draw.polyline.closed" && parts.Length < 3)) throw new FormatException("请给出 2 至 128 个坐标；闭合多段线至少3点。");
                    // The closed flag comes from the pseudo-tool suffix, and the tool is then
                    // folded back to draw.polyline, so callers only ever see the one polyline
                    // tool.
                    args = new DrawPolylineArguments(Enumerable.Range(0, parts.Length).Select(point).ToArray(), tool.EndsWith(".closed"), null, null);
                    tool = "draw.polyline"; break;
                case "draw.arc": count(4); args = new DrawArcArguments(point(0), number(1), number(2), number(3), null, null); break;
                case "draw.point": count(1); args = new PointArguments(point(0), null, null); break;
                case "draw.xline": count(2); args = new XlineArguments(point(0), point(1), null, "aux"); break;
                case "dim.linear":
                    if (parts.Length is < 2 or > 3) throw new FormatException("线性标注格式：/线性标注 起点 终点 [尺寸线位置]；比例等参数可用 /tool。");
                    // The optional third point is the dimension line position; the alignment,
                    // scale 1 and text height 3.5 are fixed here.
                    args = new LinearDimensionArguments(point(0), point(1), parts.Length == 3 ? point(2) : null, "aligned", 1, 3.5); break;
                case "dim.selected":
                    if (parts.Length > 1) throw new FormatException("用法：/选中标注 [auto|linear|radius|diameter|angle]；执行前须在CAD手动选择。");
                    // The type word is passed through unchecked, and "auto" is used when it is
                    // omitted.
                    args = new { Type = parts.Length == 0 ? "auto" : parts[0] }; break;
                case "frame.draft.input":
                    if (parts.Length > 1) throw new FormatException("用法：/草案图框 [A3]，布局待审核。");
                    // The draft frame is the ordinary frame-geometry tool with the parameters area
                    // switched on; the size defaults to A3.
                    tool = "frame.geometry.create";
                    args = new FrameOptions(parts.Length == 0 ? "A3" : parts[0], "landscape", 1, default, Binding:true, Divisions:true, CenterMarks:true, DraftTitle:true, Additional:false); break;
                case "frame.geometry.create":
                    if (parts.Length > 1) throw new FormatException("用法：/图框几何 [A3]；方向/比例等参数请用/tool。");
                    args = new FrameOptions(parts.Length == 0 ? "A3" : parts[0], "landscape", 1, default, Binding:true, Divisions:true, CenterMarks:true, DraftTitle:false, Additional:false); break;
                case "edit.move": case "edit.copy": count(2); args = new { Base = point(0), Destination = point(1) }; break;
                case "edit.rotate": count(2); args = new { Center = point(0), Degrees = number(1) }; break;
                case "edit.scale": count(2); args = new { Center = point(0), Factor = number(1) }; break;
                case "edit.mirror":
                    count(3);
                    var axisStart = point(0);
                    var axisEnd = point(1);
                    // bool.TryParse accepts only true or false, ignoring letter case, so "yes" or
                    // "1" is rejected.
                    if (!bool.TryParse(parts[2], out var keep)) throw new FormatException("镜像保留原对象参数须明确写 true 或 false。");
                    args = new { AxisStart = axisStart, AxisEnd = axisEnd, KeepOriginal = keep }; break;
                // The remaining tools (layers, selection, dimension styles, title and frame reads)
                // take no arguments, and any token is an error.
                default: count(0); args = new { }; break;
            }
            input = new StructuredToolInput(tool, ToElement(args)); return true;
        } catch (FormatException ex) { message = ex.Message; return true; } }

    /// <summary>
    /// Serialising by the runtime type makes anonymous objects emit their own properties rather
    /// than an empty object typed as object.
    /// </summary>
    internal static JsonElement ToElement(object args) =>
        JsonSerializer.SerializeToElement(args, args.GetType(), GeometryArguments.Options);
}
