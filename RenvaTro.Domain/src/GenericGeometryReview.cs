/*
 * Turns each planned drawing step's JSON arguments into a shape with a bounding box, analytic
 * edges, closure, a flag for open outlines that must join a declared contour, and a center and
 * diameter for circles and donuts. The request check scans user messages for two views or
 * combined-outline wording and rejects plans that lack a checked design, or that declare fewer
 * than two views when two were asked for. The layout extent is the union of every drawable step's
 * box, so one unsupported draw step stops the whole extent. The guide texts tell planners how to
 * declare views, contours and checks.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 将自由操作中的通用几何、视图和连接意图转换为统一校验。
/// 工具只拥有边界与可写实体；复杂组合不猜测某个领域参数。
/// </summary>
public static class GenericGeometryReview
{
    /// <summary>
    /// The raw string opens with an empty line, so this text begins with a newline.
    /// </summary>
    public const string AuxiliaryGuide = """

无限构造线draw.xline仅可作为Defpoints非打印辅助线，不是有限视图轮廓，不计算实体范围、闭合、尺寸或接触。视图可关联它用于组织，但不能只有构造线；轮廓与checks不得引用它。实际杯身边线、孔中心线或视图轴线应使用有明确端点的draw.line，中心线purpose=center。无必要不添加无限构造线。样条仍无精确几何预检，不要伪报已检查。
""";

    public const string ReferenceGuide = """

多视图设计优先使用稳定的操作名称，避免插入图框后编号错位。每个steps项可增加唯一id，例如{ id:杯身外轮廓,toolId:draw.rectangle,arguments:{...}}。design.views[].steps使用[杯身外轮廓,杯内轮廓]等id字符串；contours.edges[].step、checks[].first和second同样使用id字符串。名称只引用本批次操作，由程序转换为完整执行顺序；不能引用CAD句柄、历史操作或不存在的名称，不把图框、环境初始化归入视图。旧的从1起数字引用仍可兼容，但不要把同一个图形同时放进两个视图。
""";

    /// <summary>
    /// A check compares actual geometry with parameter minus factor times subtractParameter: with
    /// 宽度 80, 壁厚 3 and factor 2, the expected diameter is 80 − 2×3 = 74.
    /// </summary>
    public const string Guide = """
通用组合轮廓或多视图须在plan中附加design，与steps同级；它是几何数据，不是CAD工具。格式：design={parameters:{宽度:80,壁厚:3},views:[{name:正视,steps:[1,2]},{name:俯视,steps:[3,4]}],contours:[{name:轮廓,edges:[{step:1,reverse:false},{step:2,reverse:true}],closed:true,smooth:false}],checks:[{measure:width,first:1,parameter:宽度},{measure:diameter,first:3,parameter:宽度},{measure:diameter,first:4,parameter:宽度,subtractParameter:壁厚,factor:2},{measure:alignedX,first:1,second:3},{measure:concentric,first:3,second:4}],minimumViewGap:5}。steps下标为完整批次从1起编号，包含图框/初始化步骤，引用不得猜成CAD句柄。每个有界几何步骤属于且只属于一个视图；图框/环境/文字不放进视图。各视图实际轮廓包围范围必须分离；位置由用户明确时不改用户位置，矛盾须说明。图框内视图不能越框或侵入标题栏。contours按实际连接次序列出line/arc/开放polyline等轮廓，必要时reverse，closed要求首尾相连，smooth才要求全部接点相切；不是所有轮廓都必须光滑，正交转角不设置smooth。所有用途为outline/thin的开放线弧都须归入声明的轮廓；中心线/隐藏线不作为实体闭合轮廓。单个rectangle/circle/闭合polyline自动检查，不需重复声明。checks的width/height/diameter/length检查实际几何值=parameters[parameter]-factor*parameters[subtractParameter]（后项可省）；alignedX/alignedY检查两个图元包围框中心同轴，concentric检查两圆同心；touch检查两个图元的解析线弧实际接触，不以包围框代替接触。需要相连的实体部件先规划连接关系并声明touch；内外孔轮廓本来分离，不应要求它们接触。共享同一设计尺寸要引用同一参数，不重新独立猜测各视图尺寸。至少声明一项尺寸检查。此预检支持直线、多段线、矩形、圆、圆弧、完整椭圆、圆环与显式边界填充的范围；样条/无限构造线尚无此预检，不能伪造通过。已知法兰复合工作流不附加design，继续用自身校验。
""";

    /// <summary>
    /// Only user messages count; assistant text that mentions a contour never forces a design.
    /// </summary>
    public static bool IsDesignRequest(IReadOnlyList<PlanningMessage> messages) =>
        MultipleViews(messages) ||
        messages.Where(m => m.Role == "user").Any(m => m.Content.Contains("闭合轮廓") || m.Content.Contains("组合轮廓"));

    /// <summary>用户明确要求两个视图时，不允许规划器把它们合并成一个视图。</summary>
    private static bool MultipleViews(IReadOnlyList<PlanningMessage> messages)
    {
        // Each clause overwrites the flag, so the last clause that names a view wins: "不要俯视图；画俯视图"
        // leaves top true, while "画正视图，不要俯视图" leaves it false.
        bool front = false, top = false;
        foreach (PlanningMessage message in messages.Where(m => m.Role == "user"))
            foreach (string part in Regex.Split(message.Content, @"[，,。；;\r\n]"))
            {
                // 避免把“不要俯视图”误当作俯视要求；否定值也不能把后续肯定视图一并消除。
                bool negative = Regex.IsMatch(part, @"不要|不画|不用|无需|不需要|取消|省略", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                // A clause that both negates and names a view clears the flag; the 100 ms limit
                // makes a slow match throw instead of hanging.
                if (Regex.IsMatch(part, @"正视|主视|前视", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) front = !negative;
                if (part.Contains("俯视")) top = !negative;
            }
        return front && top;
    }

    public static string? RequestProblem(IReadOnlyList<PlanningMessage> messages, ToolPlan plan)
    {
        // Plans that use the composite sheet, plate or revolve tools keep their own validation and
        // skip this check.
        if (plan.Steps.Any(s => s.ToolId is "drawing.sheet.create" or "drawing.plate.create" or "drawing.revolve.create")) return null;
        bool twoViews = MultipleViews(messages);
        if (IsDesignRequest(messages) && !plan.GeometryChecked)
            return "组合轮廓或多视图缺少design几何约束与视图分组；不能仅执行一组独立图元。";
        // A declared design with only one view fails when both a front and a top view were
        // requested.
        if (twoViews && plan.GeometryDesign is { } json && JsonSerializer.Deserialize<DrawingDesign>(json, GeometryArguments.Options)!.Views.Length < 2)
            return "原需求包含两个视图，但方案只声明了一个视图分组。";
        return null;
    }

    /// <summary>
    /// Reviews a plan's design block against its validated steps, as Guide describes: every bounded
    /// geometry step in exactly one view, views apart by the minimum gap and inside the frame's free
    /// area, closed shapes and declared contours connected without crossing, every open outline in a
    /// contour, and each check met by the real geometry. The first failure is returned.
    /// </summary>
    public static ToolArgumentValidation Validate(JsonElement design, List<PlannedTool> steps)
    {
        DrawingDesign? d;
        try { d = JsonSerializer.Deserialize<DrawingDesign>(design.GetRawText(), GeometryArguments.Options); }
        catch (JsonException) { return Invalid("design须含parameters与views，字段类型正确且不含未知字段"); }
        if (d?.Parameters is null || d.Views is null || d.Views.Length == 0 || d.Parameters.Values.Any(v => !double.IsFinite(v))
            || !double.IsFinite(d.MinimumViewGap) || d.MinimumViewGap < 0)
            return Invalid("design的尺寸参数、视图或视图间距无效");
        try
        {
            bool Drawable(PlannedTool s) => s.ToolId.StartsWith("draw.", StringComparison.Ordinal) && s.ToolId is not ("draw.text" or "draw.mtext" or "draw.point" or "draw.xline");
            var shapes = new Dictionary<int, Shape>();
            for (int i = 1; i <= steps.Count; i++) if (Drawable(steps[i - 1])) shapes[i] = Read(steps[i - 1]);
            var owner = new Dictionary<int, string>();
            var boxes = new List<(string Name, Box Box)>();
            foreach (var view in d.Views)
            {
                if (view?.Steps is null || string.IsNullOrWhiteSpace(view.Name)) return Invalid("每个视图须有名称和步骤");
                foreach (int index in view.Steps)
                {
                    if (index < 1 || index > steps.Count) return Invalid($"视图“{view.Name}”引用了不存在的第{index}步");
                    if (!steps[index - 1].ToolId.StartsWith("draw.", StringComparison.Ordinal) || steps[index - 1].ToolId is "draw.text" or "draw.mtext")
                        return Invalid($"第{index}步{steps[index - 1].ToolId}不是视图几何，图框、环境和文字不放进视图");
                    if (!owner.TryAdd(index, view.Name)) return Invalid($"第{index}步被重复归入视图“{owner[index]}”和“{view.Name}”");
                }
                var bounded = view.Steps.Where(shapes.ContainsKey).Select(i => shapes[i].Bounds).ToArray();
                if (bounded.Length == 0) return Invalid($"视图“{view.Name}”只有构造线或点，没有有界几何");
                var box = Box.Union(bounded);
                if (!box.Finite) return Invalid($"视图“{view.Name}”的范围无效");
                boxes.Add((view.Name, box));
            }
            if (shapes.Keys.FirstOrDefault(i => !owner.ContainsKey(i)) is > 0 and var loose) return Invalid($"第{loose}步几何未归入任何视图");
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                    if (!boxes[i].Box.Separated(boxes[j].Box, d.MinimumViewGap))
                        return Invalid($"视图“{boxes[i].Name}”与“{boxes[j].Name}”的实际范围重叠或间距小于{d.MinimumViewGap:0.###}");
            if (steps.FirstOrDefault(s => s.ToolId == "frame.geometry.create") is { } frame
                && FrameTools.Decode(frame.ToolId, frame.Arguments, out var options, out _).Valid && options is not null)
            {
                var area = CompositeLayout.For(options);
                foreach (var (name, b) in boxes)
                {
                    var box = new LayoutBox(b.Left, b.Bottom, b.Right, b.Top);
                    if (!area.Region.Contains(box) || area.Avoid.Any(a => a.Overlaps(box))) return Invalid($"视图“{name}”越出图框或侵入标题栏");
                }
            }
            foreach (var (index, shape) in shapes)
                if (shape.Closed && shape.Edges.Length > 1 && ProfileEdge.Check(shape.Edges, true, false) is { } problem)
                    return Invalid($"第{index}步闭合轮廓{problem}");
            var joined = new HashSet<int>();
            foreach (var contour in d.Contours ?? [])
            {
                if (contour?.Edges is null || contour.Edges.Length == 0 || string.IsNullOrWhiteSpace(contour.Name)) return Invalid("轮廓须有名称和边");
                var chain = new List<ProfileEdge>();
                foreach (var edge in contour.Edges)
                {
                    if (edge is null || !shapes.TryGetValue(edge.Step, out var shape) || shape.Edges.Length == 0)
                        return Invalid($"轮廓“{contour.Name}”引用的第{edge?.Step}步不是可连接的线弧");
                    chain.AddRange(edge.Reverse ? shape.Edges.Reverse().Select(e => e.Reversed()) : shape.Edges);
                    joined.Add(edge.Step);
                }
                if (ProfileEdge.Check(chain, contour.Closed, contour.Smooth) is { } problem) return Invalid($"轮廓“{contour.Name}”{problem}");
            }
            if (shapes.FirstOrDefault(s => s.Value.NeedsContour && !joined.Contains(s.Key)).Key is > 0 and var open)
                return Invalid($"第{open}步开放轮廓线未归入contours");
            var checks = d.Checks ?? [];
            if (!checks.Any(c => c?.Measure is "width" or "height" or "diameter" or "length")) return Invalid("至少声明一项尺寸检查");
            foreach (var check in checks)
            {
                if (check is null || !shapes.TryGetValue(check.First, out var first)) return Invalid($"检查引用的第{check?.First}步不是有界几何");
                string what = $"第{check.First}步{MeasureName(check.Measure)}";
                if (check.Measure is "width" or "height" or "diameter" or "length")
                {
                    if (check.Parameter is null || !d.Parameters.TryGetValue(check.Parameter, out double value)
                        || check.SubtractParameter is { } sub && !d.Parameters.ContainsKey(sub) || !double.IsFinite(check.Factor))
                        return Invalid($"{what}检查引用了未声明的尺寸参数");
                    double expected = value - check.Factor * (check.SubtractParameter is { } minus ? d.Parameters[minus] : 0);
                    double? actual = check.Measure switch
                    {
                        "width" => first.Bounds.Right - first.Bounds.Left,
                        "height" => first.Bounds.Top - first.Bounds.Bottom,
                        "diameter" => first.Diameter,
                        _ => first.Edges.Length == 0 ? null : first.Edges.Sum(e => e.Center is null ? ProfileEdge.Distance(e.A, e.B) : Math.Abs(e.Sweep) * e.Radius),
                    };
                    if (actual is not { } measured) return Invalid($"{what}无法从该图元读出");
                    if (!Close(measured, expected)) return Invalid($"{what}实际为{measured:0.###}，与参数{check.Parameter}要求的{expected:0.###}不一致");
                    continue;
                }
                if (check.Second is not { } index || !shapes.TryGetValue(index, out var second)) return Invalid($"{what}检查缺少有效的second");
                bool met = check.Measure switch
                {
                    "alignedX" => Close(first.Bounds.Center.X, second.Bounds.Center.X),
                    "alignedY" => Close(first.Bounds.Center.Y, second.Bounds.Center.Y),
                    "concentric" => first.CircleCenter is { } a && second.CircleCenter is { } b && ProfileEdge.Distance(a, b) <= ProfileEdge.Epsilon,
                    "touch" => first.Edges.Any(e => second.Edges.Any(f => ProfileEdge.Intersections(e, f) is var x && (x.Overlap || x.Points.Length > 0))),
                    _ => throw new ArgumentException($"未知检查类型{check.Measure}"),
                };
                if (!met) return Invalid($"第{check.First}步与第{index}步的{MeasureName(check.Measure)}检查未满足");
            }
            return ToolArgumentValidation.Validated();
        }
        catch (ArgumentException error) { return Invalid(error.Message); }
        catch (JsonException) { return Invalid("几何步骤参数无法读取"); }

        // Equal within a millionth of the expected size, and never tighter than 1e-6.
        static bool Close(double actual, double expected) => Math.Abs(actual - expected) <= 1e-6 * Math.Max(1, Math.Abs(expected));
    }

    /// <summary>
    /// Trailing full stops, semicolons and spaces are trimmed so that exactly one full stop comes
    /// before the fixed note that nothing has been drawn yet.
    /// </summary>
    internal static ToolArgumentValidation Invalid(string message) => ToolArgumentValidation.Invalid(
        "geometry_preflight_failed", "几何预检未通过：" + message.TrimEnd('。', '；', ';', ' ') + "。尚未绘图。");

    /// <summary>
    /// Modulo wraps the last edge back to the first point when closed: 4 points give 4 edges closed
    /// and 3 open; an empty open array makes Range throw.
    /// </summary>
    private static ProfileEdge[] Lines(CadPoint[] points, bool closed) => Enumerable.Range(
        0, points.Length - (closed ? 0 : 1)).Select(i => new ProfileEdge(points[i], points[(i + 1) % points.Length])).ToArray();
    /// <summary>可检查范围由显式几何决定，不读取或连接连续图元。</summary>
    private static Shape FromEdges(ProfileEdge[] edges, bool closed, bool required = false, CadPoint? center = null, double? diameter = null) =>
        new(Box.From(edges.SelectMany(e => e.Extrema())), edges, closed, required, center, diameter);

    /// <summary>
    /// Open lines, arcs, paths and polylines require a contour only when their purpose counts as an
    /// outline; closed shapes never do.
    /// </summary>
    private static Shape Read(PlannedTool step)
    {
        JsonElement a = step.Arguments;
        T R<T>() => JsonSerializer.Deserialize<T>(a.GetRawText(), GeometryArguments.Options)!;
        switch (step.ToolId)
        {
            case "draw.line":
            {
                DrawLineArguments g = R<DrawLineArguments>();
                return FromEdges([new(g.Start, g.End)], false, Outline(a));
            }
            case "draw.arc":
            {
                DrawArcArguments g = R<DrawArcArguments>();
                // Degrees become radians; the sweep, end minus start, passes through
                // ProfileEdge.Angle, so a start of 30 and an end of 120 give b = π/6 and a raw
                // sweep of π/2.
                double b = g.StartDegrees * Math.PI / 180, d = ProfileEdge.Angle((g.EndDegrees - g.StartDegrees) * Math.PI / 180);
                return FromEdges([ProfileEdge.Arc(g.Center, g.Radius, b, d)], false, Outline(a));
            }
            case "draw.circle":
            {
                DrawCircleArguments g = R<DrawCircleArguments>();
                // Only circles and donuts record a center and diameter, which diameter and
                // concentric checks need.
                return FromEdges([ProfileEdge.Arc(g.Center, g.Radius, 0, Math.PI * 2)], true, false, g.Center, 2 * g.Radius);
            }
            case "draw.rectangle":
            {
                DrawRectangleArguments g = R<DrawRectangleArguments>();
                // The corners run in order around the rectangle from any diagonal pair: First
                // (0,0) and Opposite (80,40) give (0,0), (80,0), (80,40), (0,40).
                return FromEdges(Lines([g.First, new(g.Opposite.X, g.First.Y), g.Opposite, new(g.First.X, g.Opposite.Y)], true), true);
            }
            case "draw.path":
            {
                DrawPathArguments g = R<DrawPathArguments>();
                return FromEdges(DrawPathTool.Edges(g), g.Closed, !g.Closed && Outline(a));
            }
            case "draw.polyline":
            {
                DrawPolylineArguments g = R<DrawPolylineArguments>();
                return FromEdges(Lines(g.Points, g.Closed), g.Closed, !g.Closed && Outline(a));
            }
            case "draw.hatch":
            {
                // The hatch boundary is always closed by Lines, whether or not its last point
                // repeats the first.
                CadPoint[] boundary = R<HatchArguments>().Boundary; return FromEdges(Lines(boundary, true), true);
            }
            case "draw.ellipse":
            {
                EllipseArguments g = R<EllipseArguments>(); double b = g.RotationDegrees * Math.PI / 180;
                // These are the exact half-extents of a rotated ellipse: with major 20 and minor
                // 10, rotation 0 gives hw 10 and hh 5, and rotation 90 gives about 5 and 10.
                double hw = Math.Sqrt(Math.Pow(g.MajorDiameter * Math.Cos(b) / 2, 2) + Math.Pow(g.MinorDiameter * Math.Sin(b) / 2, 2));
                double hh = Math.Sqrt(Math.Pow(g.MajorDiameter * Math.Sin(b) / 2, 2) + Math.Pow(g.MinorDiameter * Math.Cos(b) / 2, 2));
                // Ellipses carry no edges, so edge-based checks see no geometry for them; only the
                // box counts.
                return new(new(g.Center.X - hw, g.Center.Y - hh, g.Center.X + hw, g.Center.Y + hh), [], true, false);
            }
            case "draw.donut":
            {
                DonutArguments g = R<DonutArguments>(); double r = g.OuterDiameter / 2;
                return new(new(g.Center.X - r, g.Center.Y - r, g.Center.X + r, g.Center.Y + r), [], true, false, g.Center, g.OuterDiameter);
            }
            default:
                // Any other tool stops the preflight, so its extent or contour is never assumed.
                throw new ArgumentException($"几何预检尚未覆盖{step.ToolId}，不能确认该视图的真实范围或轮廓；可改用已有解析几何组合，或说明此项限制。");
        }
    }

    /// <summary>实际写入的几何范围；不含构造线、点与文字。</summary>
    internal static LayoutBox Bounds(IEnumerable<PlannedTool> steps)
    {
        // With no qualifying steps, Union's Min throws, and any draw tool that Read does not cover
        // throws too.
        Box b = Box.Union(steps.Where(s => s.ToolId.StartsWith("draw.", StringComparison.Ordinal) && s.ToolId is not "draw.text" and not "draw.mtext" and not "draw.point" and not "draw.xline").Select(s => Read(s).Bounds));
        return new LayoutBox(b.Left, b.Bottom, b.Right, b.Top);
    }

    /// <summary>缺少purpose时按轮廓处理；outline/thin/solid均计为轮廓。</summary>
    private static bool Outline(JsonElement a) => !a.TryGetProperty("purpose", out var p) ||
        p.ValueKind is JsonValueKind.Null || p.GetString() is "outline" or "thin" or "solid";

    /// <summary>
    /// Unknown measure keys are returned unchanged for messages.
    /// </summary>
    private static string MeasureName(string value) => value switch
    {
        "width" => "宽度",
        "height" => "高度",
        "diameter" => "直径",
        "length" => "长度",
        "alignedX" => "横向对齐",
        "alignedY" => "纵向对齐",
        "concentric" => "同心",
        "touch" => "接触连接",
        _ => value
    };

    private sealed record Box(double Left, double Bottom, double Right, double Top)
    {
        internal static Box From(IEnumerable<CadPoint> points)
        {
            CadPoint[] values = points.ToArray();
            return new(values.Min(v => v.X), values.Min(v => v.Y), values.Max(v => v.X), values.Max(v => v.Y));
        }
        internal static Box Union(IEnumerable<Box> boxes)
        {
            Box[] values = boxes.ToArray();
            return new(
                values.Min(x => x.Left),
                values.Min(x => x.Bottom),
                values.Max(x => x.Right),
                values.Max(x => x.Top));
        }
        /// <summary>
        /// False when any side is NaN or infinite, for example from a bad radius.
        /// </summary>
        internal bool Finite => double.IsFinite(Left) && double.IsFinite(Bottom) && double.IsFinite(Right) && double.IsFinite(Top);
        /// <summary>包围框中心。</summary>
        internal CadPoint Center => new(Left / 2 + Right / 2, Bottom / 2 + Top / 2);
        /// <summary>
        /// Boxes are apart when the gap fits on any side, with a 1e-6 tolerance: a right edge at
        /// 50, a left edge at 55 and a gap of 5 pass, while a gap of 6 fails on that side.
        /// </summary>
        internal bool Separated(Box other, double gap) => Right + gap <= other.Left + 1e-6 || other.Right + gap <= Left + 1e-6 ||
            Top + gap <= other.Bottom + 1e-6 || other.Top + gap <= Bottom + 1e-6;
    }

    /// <summary>
    /// Bounds always exist, while Edges stays empty for ellipses and donuts.
    /// </summary>
    private sealed record Shape(Box Bounds, ProfileEdge[] Edges, bool Closed, bool NeedsContour, CadPoint? CircleCenter = null, double? Diameter = null);
}
