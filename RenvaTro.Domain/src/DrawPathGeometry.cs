/*
 * Turns a start point and relative straight or arc moves into polyline vertices with bulges, and
 * later audits a drawn polyline against the same request. Validate checks ranges, radii and
 * closure in one pass, then derives edges through BuildUnchecked and ObservedEdge and passes them
 * to ProfileEdge.Check. Build and Edges rerun Validate before using the unchecked paths, so the
 * bulge math only sees validated radii. PathSegmentAudit recomputes each expected endpoint from
 * the input and compares it with the read-back vertices and bulges. It then rebuilds the edges
 * from that observed data, not from the request.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>连续轮廓中的一段输入位移与单位同半径/转向覆盖。</summary>
public sealed record PathSegment([property: JsonRequired] double Dx, [property: JsonRequired] double Dy, double? Radius = null, bool Clockwise = false, bool LargeArc = false);

/// <summary>
/// Closed alone means the moves themselves return to Start. CloseWithLine also needs Closed and
/// makes the program add the final straight edge back to Start.
/// </summary>
public sealed record DrawPathArguments(
    [property: JsonRequired] CadPoint Start, [property: JsonRequired] PathSegment[] Segments, bool Closed = false, bool Smooth = false,
    string? Layer = null, string? Purpose = null, bool CloseWithLine = false);

/// <summary>由已验证的圆弧输入确定的轮廓几何。</summary>
public sealed record PathGeometry(CadPoint[] Vertices, double[] Bulges);

/// <summary>连续线弧轮廓工具：用相对输入构造原生LWPOLYLINE圆弧顶点，不补隐式边。</summary>
public static class DrawPathTool
{
    public const string Id = "draw.path";
    public const string Guide = "draw.path创建一个连续的原生线弧轮廓：start是起点，segments每段dx/dy是相对上一端点的位移毫米；不填radius为直线，填正radius为真实圆弧，clockwise=true顺时针，默认逆时针，largeArc=true选大于180度的弧。圆心、角度和bulge由程序计算，不要让模型输出。closed=true默认要求各段位移累计回起点，不会偷偷补线。纯直线多边形优先closed=true/closeWithLine=true：segments省略最终回起点的直线，程序根据前面各段确定计算这条边，不再让模型算最后位移；已显式回到起点时closeWithLine=false。最终边为圆弧时仍须写完整圆弧，不可用闭合直线代替；整圆可用两个半圆或draw.circle。smooth=true才要求所有接点相切，直角轮廓不能设true。purpose按实际用途填写。只核对输入轮廓各段，不代替零件设计、自动投影或制造审查。";
    public static JsonElement Encode(DrawPathArguments p) => JsonSerializer.SerializeToElement(p, GeometryArguments.Options);
    public static ToolArgumentValidation Decode(JsonElement? data, out DrawPathArguments? p)
    {
        p = null;
        // Repeated keys are rejected before deserialization, so one of two conflicting values
        // can't be picked silently.
        if (data is { } raw && ToolCatalog.HasDuplicateFields(raw))
            return ToolArgumentValidation.Invalid("duplicate_arguments", "连续轮廓参数包含重复字段。");
        return GeometryArguments.Decode<DrawPathArguments>(data, Validate, out p);
    }

    public static ToolArgumentValidation Validate(DrawPathArguments? p)
    {
        ToolArgumentValidation Fail(string text) => ToolArgumentValidation.Invalid("invalid_path", text + "；尚未绘图。");
        static bool Finite(CadPoint v) => v.IsFinite && Math.Abs(v.X) <= 1e8 && Math.Abs(v.Y) <= 1e8;
        if (p?.Segments is null || p.Segments.Length is < 1 or > 256) return Fail("连续轮廓需要1至256段线弧");
        if (!Finite(p.Start)) return Fail("轮廓起点无效或超出坐标范围");
        var current = p.Start;
        for (var i = 0; i < p.Segments.Length; i++)
        {
            var segment = p.Segments[i];
            if (segment is null || !double.IsFinite(segment.Dx) || !double.IsFinite(segment.Dy))
                return Fail($"第{i + 1}段位移须为有限数值");
            var next = new CadPoint(current.X + segment.Dx, current.Y + segment.Dy);
            // Endpoints accumulate from Start, so the ±1e8 box is checked against each running
            // sum, not against the raw deltas.
            if (!Finite(next) || next == current) return Fail($"第{i + 1}段为零长或超出坐标范围");
            var chord = Math.Sqrt(segment.Dx * segment.Dx + segment.Dy * segment.Dy);
            if (!double.IsFinite(chord) || chord < 1e-6)
                return Fail($"第{i + 1}段过短");
            if (segment.Radius is { } radius)
            {
                // A chord longer than the diameter has no circle of that radius; for example,
                // dx=10, dy=0 needs a radius of at least 5.
                if (!double.IsFinite(radius) || radius <= 0 || radius > 1e8 || chord > 2 * radius)
                    return Fail($"第{i + 1}段圆弧半径不足或无效，弦长{chord:0.###}至少需要半径{chord / 2:0.###}mm");
                // Rejects arcs whose sweep angle is practically zero for the given radius.
                if (chord / (2 * radius) < 1e-8) return Fail($"第{i + 1}段弧角过小，请改用直线或拆分圆弧");
            }
            else if (segment.Clockwise || segment.LargeArc)
                return Fail($"第{i + 1}段未给圆弧半径，不能指定圆弧转向");
            current = next;
        }
        if (p.CloseWithLine)
        {
            if (!p.Closed) return Fail("closeWithLine须同时设置closed=true");
            // The added closing edge must have length; if the moves already end at Start, closure
            // must come from Closed alone.
            if (ProfileEdge.Distance(current, p.Start) < 1e-6) return Fail("已回到起点或闭合边过短，请关闭closeWithLine；不得重复闭合");
        }
        else if (p.Closed)
        {
            // Without CloseWithLine nothing is added, so the accumulated end must lie within 1e-7
            // of Start, and a closed shape needs at least two moves.
            if (p.Segments.Length < 2 || ProfileEdge.Distance(current, p.Start) > 1e-7)
                return Fail(FormattableString.Invariant($"闭合轮廓累计终点({current.X:0.######},{current.Y:0.######})未回到起点({p.Start.X:0.######},{p.Start.Y:0.######})；仍缺位移({p.Start.X - current.X:0.######},{p.Start.Y - current.Y:0.######})。若最后一边为直线，可显式closeWithLine=true并省略该边；不会修改已给段或自动补线"));
        }
        var layer = GeometryArguments.Layer(p.Layer, p.Purpose);
        if (!layer.Valid) return layer;
        // Edge and smoothness rules run on the same edges the build would produce, so the request
        // is judged before anything is drawn.
        var check = ProfileEdge.Check(EdgesUnchecked(p), p.Closed, p.Smooth);
        return check is null ? ToolArgumentValidation.Validated() : Fail(check);
    }

    private static double Bulge(PathSegment segment)
    {
        if (segment.Radius is not { } radius) return 0;
        // The central angle comes from the chord as 2·asin(chord/2r); dx=10, dy=0 with radius 5
        // gives asin(1)=π/2, so the angle is π.
        var angle = 2 * Math.Asin(Math.Sqrt(segment.Dx * segment.Dx + segment.Dy * segment.Dy) / (2 * radius));
        // A large arc takes the complement, so chord 10 with radius 10 goes from π/3 to 5π/3.
        if (segment.LargeArc) angle = Math.Tau - angle;
        // Bulge is tan(angle/4), negated for clockwise, so the semicircle above gives 1 or -1. A
        // semicircle's complement is itself, so LargeArc leaves its bulge unchanged.
        return (segment.Clockwise ? -1 : 1) * Math.Tan(angle / 4);
    }

    public static PathGeometry Build(DrawPathArguments p)
    {
        var validation = Validate(p);
        if (!validation.Valid) throw new ArgumentException(validation.Message);
        return BuildUnchecked(p);
    }

    private static PathGeometry BuildUnchecked(DrawPathArguments p)
    {
        var vertices = new List<CadPoint>();
        var bulges = new List<double>();
        var current = p.Start;
        foreach (var segment in p.Segments)
        {
            vertices.Add(current);
            bulges.Add(Bulge(segment));
            current = new CadPoint(current.X + segment.Dx, current.Y + segment.Dy);
        }
        // An open path needs its last endpoint as a vertex. With CloseWithLine that endpoint
        // starts the straight closing edge, hence bulge 0. A plain closed path ends at Start, so
        // its end is not stored twice.
        if (!p.Closed || p.CloseWithLine) { vertices.Add(current); bulges.Add(0); }
        return new PathGeometry(vertices.ToArray(), bulges.ToArray());
    }

    internal static ProfileEdge[] Edges(DrawPathArguments p)
    {
        var validation = Validate(p);
        if (!validation.Valid) throw new ArgumentException(validation.Message);
        return EdgesUnchecked(p);
    }

    private static ProfileEdge[] EdgesUnchecked(DrawPathArguments p)
    {
        var geometry = BuildUnchecked(p);
        var edges = new List<ProfileEdge>();
        // CloseWithLine adds one edge; three moves give four vertices and four edges, the last
        // running from vertex 3 to vertex 0 with bulge 0.
        for (var i = 0; i < p.Segments.Length + (p.CloseWithLine ? 1 : 0); i++)
        {
            var start = geometry.Vertices[i];
            var end = p.Closed
                ? geometry.Vertices[(i + 1) % geometry.Vertices.Length]
                : geometry.Vertices[i + 1];
            edges.Add(ObservedEdge(start, end, geometry.Bulges[i]));
        }

        return edges.ToArray();
    }

    internal static ProfileEdge ObservedEdge(CadPoint start, CadPoint end, double bulge)
    {
        if (bulge == 0) return new ProfileEdge(start, end, null, 0, 0, 0);
        var dx = end.X - start.X; var dy = end.Y - start.Y;
        // k scales the centre's perpendicular offset from the chord midpoint; bulge 1 gives k=0,
        // so the centre sits on the midpoint.
        var k = (1 - bulge * bulge) / (4 * bulge);
        var center = new CadPoint(start.X + dx / 2 - dy * k, start.Y + dy / 2 + dx * k);
        // Radius is chord·(1+b²)/(4|b|); chord 10 with bulge 1 gives 5.
        var radius = ProfileEdge.Distance(start, end) * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
        var a1 = Math.Atan2(start.Y - center.Y, start.X - center.X);
        // The sweep is 4·atan(bulge) and carries the bulge's sign, so bulge 1 gives +π and -1
        // gives -π.
        return new ProfileEdge(start, end, center, radius, a1, 4 * Math.Atan(bulge));
    }
}

/// <summary>独立读取实际线弧实体后判定输入。</summary>
public static class PathSegmentAudit
{
    public static FeatureAuditResult Check(
        DrawPathArguments input, IReadOnlyList<CadPoint> vertices, IReadOnlyList<double> bulges, bool closed, string actualLayer)
    {
        var layer = DrawingLayerPolicy.Resolve(input.Layer, input.Purpose);
        // The layer is resolved again from Layer and Purpose and must match the entity's layer
        // exactly.
        if (!layer.Valid || actualLayer != layer.Layer) return Fail("图层与原始用途不符");
        var segmentCount = input.Segments.Length + (input.CloseWithLine ? 1 : 0);
        // An open entity has one vertex more than its edges, a closed one has exactly as many, and
        // every vertex needs a bulge.
        if (closed != input.Closed || vertices.Count != segmentCount + (closed ? 0 : 1) || bulges.Count != vertices.Count)
            return Fail($"线弧段缺失或闭合属性错误，应有{segmentCount}段");
        if (vertices.Any(p => !p.IsFinite) || bulges.Any(b => !double.IsFinite(b))) return Fail("实际实体含无效坐标或圆弧");

        var current = input.Start;
        for (var i = 0; i < segmentCount; i++)
        {
            // Past the given moves, the expected closing move is derived from the running position
            // back to Start. It has no radius, so it must be straight.
            var s = i < input.Segments.Length
                ? input.Segments[i]
                : new PathSegment(input.Start.X - current.X, input.Start.Y - current.Y);
            var next = new CadPoint(current.X + s.Dx, current.Y + s.Dy);
            var a = vertices[i];
            var b = vertices[(i + 1) % vertices.Count];
            var bulge = bulges[i];
            // Both ends are compared with positions accumulated from the request, not from earlier
            // vertices, so an offset in one vertex can't carry into the next check.
            if (ProfileEdge.Distance(a, current) > 1e-6
                || ProfileEdge.Distance(b, next) > 1e-6)
                return Fail($"第{i + 1}段起终点与给定位移({s.Dx},{s.Dy})不符");
            if (s.Radius is { } radius)
            {
                if (Math.Abs(bulge) < 1e-12) return Fail($"第{i + 1}段R{radius}圆弧缺失或被折线代替");
                // The radius is recomputed from the observed chord and bulge, with a tolerance
                // that is the larger of 1e-6 mm and a relative 1e-9.
                if (Math.Abs(ProfileEdge.Distance(a, b) * (1 + bulge * bulge) / (4 * Math.Abs(bulge)) - radius) > Math.Max(1e-6, radius * 1e-9))
                    return Fail($"第{i + 1}段圆弧半径与R{radius}不符");
                if (bulge < 0 != s.Clockwise) return Fail($"第{i + 1}段圆弧转向错误");
                // For a semicircle both choices give |bulge| 1, so the check is skipped when the
                // chord equals the diameter; otherwise |bulge| above 1 means more than 180
                // degrees.
                if (!(Math.Abs(ProfileEdge.Distance(a, b) - 2 * radius) < 1e-6) && Math.Abs(bulge) > 1 != s.LargeArc)
                    return Fail($"第{i + 1}段圆弧大小弧选择错误");
            }
            else if (Math.Abs(bulge) > 1e-12) return Fail($"第{i + 1}段直线被改成圆弧");
            current = next;
        }
        // The trailing vertex of an open entity starts no edge, so any bulge on it is undeclared.
        if (!closed && bulges[^1] != 0) return Fail("开口轮廓末点存在未声明圆弧");
        // Edges rebuilt from the observed vertices and bulges go through the same
        // ProfileEdge.Check as validation.
        var check = ProfileEdge.Check(Enumerable.Range(0, segmentCount).Select(i => DrawPathTool.ObservedEdge(
            vertices[i], vertices[(i + 1) % vertices.Count], bulges[i])).ToArray(), closed, input.Smooth);
        return check is null ? new FeatureAuditResult(true, "输入轮廓各线弧段核验通过。", segmentCount) : Fail(check);
    }

    /// <summary>
    /// A failed audit always reports zero verified segments.
    /// </summary>
    internal static FeatureAuditResult Fail(string text) => new(false, "连续轮廓核验未通过：" + text + "；本次事务未提交。", 0);
}
