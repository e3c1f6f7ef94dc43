/*
 * Converts a vertex-style draw.path argument object, which lists corners in order and gives some a
 * fillet radius, into the start/segments form. Expand checks the JSON shape and numbers, passes
 * points and fillets to Build, then rewrites the object with start and segments in place of
 * vertices. Build computes each fillet's tangent points and turn direction, emits relative line
 * and arc steps, and calls Verify. Verify re-derives each arc and throws if any step leaves the
 * given edges. Argument records for moving a selection sit at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>draw.path 轮廓的顶点式书写层。
/// 有倒圆拐角的外轮廓用顶点式：按轮廓顺序给拐角坐标，在需要倒圆的顶点上写 fillet，
/// 切点、圆弧方向与闭合由程序计算，展开后仍是 start/segments 样式。</summary>
public static class DrawPathVertices
{
    /// <summary>单条轮廓的顶点上限。</summary>
    public const int MaximumVertices = 128;

    /// <summary>说明里如何给 draw.path 的外轮廓书写拐角倒圆。</summary>
    public const string Guide = "有倒圆拐角的外轮廓必须用draw.path顶点式，segments里不能写fillet：{vertices:[{x:0,y:0},{x:120,y:0},{x:120,y:30},{x:30,y:30,fillet:5},{x:30,y:80},{x:0,y:80}],closed:true,purpose:outline}。按轮廓顺序列出拐角的绝对坐标，最后不再重复起点；需要倒圆的拐角写fillet=半径，切点、圆弧方向与闭合由程序计算；不要同时写start/segments。开放轮廓的首尾点不能有fillet。先按孔位和臂宽确定各臂在哪一侧，再写顶点。";

    /// <summary>
    /// Only these top-level fields may accompany vertices, so start or segments can never be mixed
    /// in.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "vertices", "closed", "purpose", "layer", "smooth",
    };

    /// <summary>当前是否使用顶点式。</summary>
    public static bool Uses(JsonElement arguments) =>
        arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("vertices", out _);

    /// <summary>整理模型实参；未使用顶点式时原样返回，记录方式不受影响。</summary>
    public static JsonElement Expand(JsonElement arguments)
    {
        // Input without vertices passes through unchanged, except that a fillet inside a segments
        // entry is refused because a relative segment cannot name the corner it belongs to.
        if (!Uses(arguments))
        {
            // segments 样式只能给出切去的角、不能指定角由哪两个点构成
            if (arguments.ValueKind == JsonValueKind.Object
                && arguments.TryGetProperty("segments", out var direct) && direct.ValueKind == JsonValueKind.Array
                && direct.EnumerateArray().Any(s => s.ValueKind == JsonValueKind.Object && s.TryGetProperty("fillet", out _)))
                throw new ArgumentException("draw.path的segments不支持fillet（无法确定是哪个拐角）；有倒圆拐角时改用顶点式：vertices按轮廓顺序列出拐角绝对坐标，在需要倒圆的拐角顶点上写fillet，不写start/segments");
            return arguments;
        }
        if (ToolCatalog.HasDuplicateFields(arguments))
            throw new ArgumentException("顶点式轮廓包含重复字段");
        // Only the first unexpected field is reported, with its own message when it is start or
        // segments.
        var extra = arguments.EnumerateObject().Select(p => p.Name).FirstOrDefault(n => !Allowed.Contains(n));
        if (extra is not null)
            throw new ArgumentException(extra is "start" or "segments" ? "顶点式轮廓不能同时写start/segments" : $"顶点式轮廓不支持字段{extra}");
        // closed is true only for a JSON true literal. An absent closed means an open outline, and
        // any non-boolean value is rejected below.
        var closed = arguments.TryGetProperty("closed", out var closedElement) && closedElement.ValueKind == JsonValueKind.True;
        if (arguments.TryGetProperty("closed", out closedElement) && closedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new ArgumentException("顶点式轮廓closed须为布尔值");
        var vertices = arguments.GetProperty("vertices");
        if (vertices.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("vertices须为顶点数组");
        var points = new List<CadPoint>();
        var fillet = new List<double>();
        foreach (var v in vertices.EnumerateArray())
        {
            // Each vertex must be a plain object whose only keys are x, y and fillet.
            if (v.ValueKind != JsonValueKind.Object || ToolCatalog.HasDuplicateFields(v)
                || v.EnumerateObject().Any(p => p.Name switch { "x" or "y" or "fillet" => false, _ => true }))
                throw new ArgumentException("顶点只能包含x、y和可选fillet");
            // A missing fillet reads as 0, which means a sharp corner.
            var f = Number("fillet", required: false);
            if (f < 0) throw new ArgumentException($"第{points.Count + 1}个顶点的fillet不能为负");
            points.Add(new CadPoint(Number("x"), Number("y")));
            fillet.Add(f);

            // points.Count + 1 is the 1-based number of the vertex being read, because it has not
            // been added yet. Values must be finite JSON numbers of magnitude at most 1e8.
            double Number(string name, bool required = true)
            {
                if (!v.TryGetProperty(name, out var value)) return required ? throw new ArgumentException($"第{points.Count + 1}个顶点缺少{name}") : 0;
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var n) || !double.IsFinite(n) || Math.Abs(n) > 1e8)
                    throw new ArgumentException($"第{points.Count + 1}个顶点的{name}须为有限数值");
                return n;
            }
        }

        var (start, segments) = Build(points, fillet, closed);
        // Starts from a copy of the original object so that purpose, layer and smooth survive.
        var expanded = JsonNode.Parse(arguments.GetRawText())!.AsObject();
        expanded.Remove("vertices");
        expanded["start"] = new JsonObject { ["x"] = start.X, ["y"] = start.Y };
        expanded["segments"] = new JsonArray(segments.Select(Segment).ToArray());
        if (closed) expanded["closed"] = true;
        return JsonSerializer.SerializeToElement(expanded);
    }

    /// <summary>顶点式几何：返回起点与线段。</summary>
    internal static (CadPoint Start, PathSegment[] Segments) Build(IReadOnlyList<CadPoint> p, IReadOnlyList<double> fillet, bool closed)
    {
        var n = p.Count;
        if (n < (closed ? 3 : 2) || n > MaximumVertices)
            throw new ArgumentException(closed ? $"闭合顶点式轮廓需要3至{MaximumVertices}个顶点" : $"开放顶点式轮廓需要2至{MaximumVertices}个顶点");
        // A closed outline joins itself, so repeating the first point at the end would create a
        // zero-length edge.
        if (closed && Distance(p[0], p[n - 1]) < 1e-6)
            throw new ArgumentException("闭合轮廓最后不要重复起点");
        // For an open outline the wrap-around pair is not an edge and is skipped. This loop also
        // skips the first edge, which is checked separately below.
        for (var i = 0; i < n; i++)
            if ((closed || (i != 0 && i != n - 1)) && Distance(p[i], p[(i + 1) % n]) < 1e-6)
                throw new ArgumentException($"第{i + 1}与第{(i + 1) % n + 1}个顶点重合");
        // 开放轮廓没有两侧边可以相切，写在首尾点上的倒圆会被静默舍弃、只留一个尖角毛刺
        if (!closed && (fillet[0] > 0 || fillet[n - 1] > 0))
            throw new ArgumentException("开放轮廓的首尾点不能倒圆");
        if (!closed && Distance(p[0], p[1]) < 1e-6)
            throw new ArgumentException("第1与第2个顶点重合");

        // tangent is where the incoming edge meets the fillet, and outPoint is where the outgoing
        // edge leaves it; a sharp corner keeps both at the vertex. setback stores this tangent
        // distance, not the fillet radius.
        var tangent = new CadPoint[n];          // 拐角入边上的切点
        var outPoint = new CadPoint[n];
        var setback = new double[n];
        var clockwise = new bool[n];
        for (var i = 0; i < n; i++)
        {
            tangent[i] = outPoint[i] = p[i];
            if (fillet[i] <= 0) continue;
            var inPoint = p[(i - 1 + n) % n];
            var nextPoint = p[(i + 1) % n];
            var inU = Unit(inPoint, p[i]);
            var outU = Unit(p[i], nextPoint);
            // cross and turn are the sine and cosine of the direction change. A negative cross is
            // a right turn, which gives a clockwise arc.
            var cross = inU.X * outU.Y - inU.Y * outU.X;
            var turn = inU.X * outU.X + inU.Y * outU.Y;
            if (Math.Abs(cross) < 1e-9)
                throw new ArgumentException($"第{i + 1}个顶点两侧共线或折返，不能倒圆");
            // angle is the deflection θ in [0, π], and a fillet of radius r touches both edges at
            // r·tan(θ/2) from the vertex. For example, a 90° corner with fillet 5 has tan(45°)=1,
            // so both tangent points lie 5 from the vertex.
            var angle = Math.Atan2(Math.Abs(cross), turn);
            var tangentDistance = fillet[i] * Math.Tan(angle / 2);
            setback[i] = tangentDistance;
            clockwise[i] = cross < 0;
            tangent[i] = new CadPoint(p[i].X - inU.X * tangentDistance, p[i].Y - inU.Y * tangentDistance);
            outPoint[i] = new CadPoint(p[i].X + outU.X * tangentDistance, p[i].Y + outU.Y * tangentDistance);
        }

        // 两端圆角不能重叠，否则边上切点错位、弧被隐式收缩
        for (var i = 0; i < (closed ? n : n - 1); i++)
        {
            var next = (i + 1) % n;
            var side = Distance(p[i], p[next]);
            // Each edge must hold the tangent distances from both of its ends; if they overlapped,
            // the arcs would not meet the edge where they were computed.
            if (setback[i] + setback[next] > side + 1e-9)
                throw new ArgumentException(FormattableString.Invariant($"第{i + 1}至第{next + 1}个顶点的边长{side:0.###}放不下两端圆角（需要{setback[i] + setback[next]:0.###}）"));
        }

        var segments = new List<PathSegment>();
        // A closed outline starts at vertex 0's exit point, so the arc for vertex 0 is emitted
        // last and closes the loop.
        var start = outPoint[0];
        var current = start;
        // Line drops steps shorter than 1e-9, which happens when two tangent distances exactly
        // fill an edge, but it still moves current forward.
        void Line(CadPoint to)
        {
            if (Distance(current, to) > 1e-9)
                segments.Add(new PathSegment(to.X - current.X, to.Y - current.Y));
            current = to;
        }
        // An arc runs from the entry tangent point, which is current, to the exit point, with the
        // given fillet radius and turn direction.
        void Arc(int v)
        {
            var to = outPoint[v];
            segments.Add(new PathSegment(to.X - current.X, to.Y - current.Y, fillet[v], clockwise[v]));
            current = to;
        }
        for (var i = 1; i < n; i++) { Line(tangent[i]); if (fillet[i] > 0) Arc(i); }
        if (closed) { Line(tangent[0]); if (fillet[0] > 0) Arc(0); }
        if (closed && segments.Count > 0)
        {
            // 末段按总位移补齐，舍入漂移不带进闭合接缝
            var last = segments[^1];
            // These sums include the last segment, so subtracting them sets the last step to minus
            // the sum of all the others. The total displacement is then exactly zero.
            var dx = segments.Sum(s => s.Dx);
            var dy = segments.Sum(s => s.Dy);
            segments[^1] = last with { Dx = last.Dx - dx, Dy = last.Dy - dy };
        }
        Verify(p, fillet, closed, start, segments);
        return (start, segments.ToArray());
    }

    /// <summary>独立复核顶点式几何：圆角数量与给定相符、圆角半径恰为给定且与两侧边相切、
    /// 每段直线落在对应边上、闭合后首尾相接。</summary>
    private static void Verify(IReadOnlyList<CadPoint> p, IReadOnlyList<double> fillet, bool closed, CadPoint start, List<PathSegment> segments)
    {
        var n = p.Count;
        // Each positive fillet must have produced exactly one arc.
        if (segments.Count(s => s.Radius is not null) != fillet.Count(f => f > 0))
            throw new ArgumentException("顶点式轮廓圆角数量与给定不符");
        const double tolerance = 1e-6;
        var point = start;
        var c = 0;
        // Lists fillet vertices in the order Build emits their arcs: 1 to n-1, then 0 when closed.
        // c walks this list.
        var filletVertices = Enumerable.Range(1, n - 1).Concat(closed ? [0] : []).Where(i => fillet[i] > 0).ToArray();
        foreach (var segment in segments)
        {
            var to = new CadPoint(point.X + segment.Dx, point.Y + segment.Dy);
            if (segment.Radius is double rv)
            {
                var vertex = filletVertices[c++];
                var a = p[(vertex - 1 + n) % n];
                var b = p[(vertex + 1) % n];
                // The included angle α is recovered as 2·asin(chord/2r), clamped so rounding
                // cannot push asin past 1, and passed as tan(α/4), negated for clockwise. For
                // example, fillet 5 on a 90° corner has chord ≈7.071 and α=90°, giving ≈0.414.
                var observed = DrawPathTool.ObservedEdge(point, to, (segment.Clockwise ? -1 : 1) * Math.Tan(2 * Math.Asin(Math.Min(1, Distance(point, to) / (2 * rv))) / 4));
                // The centre must lie exactly one fillet radius from both adjacent edge lines, and
                // the arc's ends must sit on the incoming and outgoing edges.
                if (observed.Center is not { } center || Math.Abs(observed.Radius - fillet[vertex]) > tolerance
                    || Math.Abs(LineDistance(center, a, p[vertex]) - fillet[vertex]) > tolerance
                    || Math.Abs(LineDistance(center, p[vertex], b) - fillet[vertex]) > tolerance
                    || !OnSegment(point, a, p[vertex]) || !OnSegment(to, p[vertex], b))
                    throw new ArgumentException($"第{vertex + 1}个顶点的圆角未与两侧边相切");
            }
            else if (!Enumerable.Range(0, closed ? n : n - 1).Any(i =>
                OnSegment(point, p[i], p[(i + 1) % n]) && OnSegment(to, p[i], p[(i + 1) % n])))
                throw new ArgumentException("顶点式轮廓直线段偏离给定边");
            point = to;
        }
        if (closed && Distance(point, start) > 1e-7)
            throw new ArgumentException("顶点式轮廓未闭合");
    }

    private static double Distance(CadPoint a, CadPoint b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static CadPoint Unit(CadPoint a, CadPoint b)
    {
        var length = Distance(a, b);
        return new CadPoint((b.X - a.X) / length, (b.Y - a.Y) / length);
    }

    /// <summary>
    /// Gives the perpendicular distance from q to the infinite line through a and b, using the
    /// cross product with the line's unit direction.
    /// </summary>
    private static double LineDistance(CadPoint q, CadPoint a, CadPoint b)
    {
        var u = Unit(a, b);
        return Math.Abs((q.X - a.X) * u.Y - (q.Y - a.Y) * u.X);
    }

    /// <summary>
    /// q must lie within 1e-6 of the line, and its projection must fall between a and b with 1e-6
    /// allowed past either end.
    /// </summary>
    private static bool OnSegment(CadPoint q, CadPoint a, CadPoint b)
    {
        if (LineDistance(q, a, b) > 1e-6) return false;
        var u = Unit(a, b);
        var projection = (q.X - a.X) * u.X + (q.Y - a.Y) * u.Y;
        return projection >= -1e-6 && projection <= Distance(a, b) + 1e-6;
    }

    private static JsonNode Segment(PathSegment s)
    {
        var node = new JsonObject { ["dx"] = s.Dx, ["dy"] = s.Dy };
        // Only arc steps get radius and clockwise; line steps carry just dx and dy.
        if (s.Radius is { } r) { node["radius"] = r; node["clockwise"] = s.Clockwise; }
        return node;
    }
}

/// <summary>CAD 编辑工具的实参记录。</summary>
public abstract record EditingArguments([property: JsonRequired] string SelectionId);
/// <summary>draw.move 的模型实参（Base、Destination 全部必给）。</summary>
public sealed record MoveArguments([property: JsonRequired] string SelectionId, [property: JsonRequired] CadPoint Base, [property: JsonRequired] CadPoint Destination) : EditingArguments(SelectionId);
