/*
 * Models the chamfers and fillets on the diameter steps of a turned part made of segments with
 * length L, diameter D and Bore. At maps an edge item (segment, side) to a Corner with its axial
 * position, radius and convexity. Problem checks the whole edge list against segment length, step
 * height, wall thickness and keyways. Repair rebuilds an invalid list one item at a time, using
 * Problem as the test. Round, Arc, FilletCenter and Ends turn corners into outline points, bulges
 * or arc points.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>回转体台阶棱边的倒角/圆角：查找、校验、修正，以及轮廓上的倒角/圆角几何</summary>
public static class RevolveEdges
{
    /// <summary>
    /// Formats with at most three decimals in invariant culture, so 2.5 prints "2.5" and 2.0 prints
    /// "2".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses a per-axis tolerance of 1e-7, both to match corner vertices and to drop duplicate
    /// polygon points.
    /// </summary>
    private static bool Near(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) < 1e-7 && Math.Abs(a.Y - b.Y) < 1e-7;

    /// <summary>按（段号, 左/右侧）找倒角/圆角项；没有返回null</summary>
    public static RevolveEdge? Find(RevolveDrawingArguments p, int segment, bool right) =>
        p.Edges?.FirstOrDefault(e => e is not null && e.Segment == segment && e.Side == (right ? "right" : "left"));

    /// <summary>一条倒角/圆角项对应的角点。End=角落在零件端面上（段号为0或段数-1的外侧棱）</summary>
    public static Corner? At(RevolveDrawingArguments p, RevolveEdge e)
    {
        // An out-of-range segment gives null; Problem reports that case before it calls here.
        if (e.Segment < 0 || e.Segment >= p.Segments.Length) return null;
        var right = e.Side == "right";
        var s = p.Segments[e.Segment]; var neighbour = right ? e.Segment + 1 : e.Segment - 1;
        var end = neighbour < 0 || neighbour >= p.Segments.Length;
        // Equal diameters leave no edge, and Problem turns this null into a "nothing to chamfer"
        // message.
        if (!end && Math.Abs(p.Segments[neighbour].D - s.D) < 1e-9) return null; // 直径不变
        // X is the sum of the lengths before the segment, plus the segment's own length for the
        // right side; lengths 10 and 20 with segment 1 right give X=30. Inward is -1 on the right,
        // so offsets move back into the segment. Part ends and steps down to a smaller neighbour
        // count as outer (convex) corners.
        return new Corner(e, p.Segments.Take(e.Segment).Sum(v => v.L) + (right ? s.L : 0), s.D / 2, right ? -1 : 1,
            end || p.Segments[neighbour].D < s.D, end);
    }

    /// <summary>端部倒角的尺寸：该端写了圆角为0，没写退回 Chamfer</summary>
    public static double EndChamfer(RevolveDrawingArguments p, bool right) =>
        Find(p, right ? p.Segments.Length - 1 : 0, right) is { } e ? (e.Kind == "chamfer" ? e.Size : 0) : p.Chamfer;

    /// <summary>端部倒角/圆角占去的长度；没写退回 Chamfer</summary>
    public static double EndCut(RevolveDrawingArguments p, bool right) =>
        Find(p, right ? p.Segments.Length - 1 : 0, right)?.Size ?? p.Chamfer;

    /// <summary>某段某侧倒角/圆角占去的长度（端部按 EndCut，其余没写为0）</summary>
    public static double Cut(RevolveDrawingArguments p, int segment, bool right) =>
        (right ? segment == p.Segments.Length - 1 : segment == 0) ? EndCut(p, right) : Find(p, segment, right)?.Size ?? 0;

    /// <summary>台阶两侧（大段外角、小段根部内角）的倒角/圆角尺寸</summary>
    public static (double Up, double Down) Shoulder(RevolveDrawingArguments p, int i)
    {
        // up is true when segment i is the larger of the pair. The first returned value is always
        // the larger segment's outer-corner item, and the second is the smaller segment's root
        // item.
        var up = p.Segments[i].D > p.Segments[i - 1].D;
        var lower = up ? Find(p, i, false) : Find(p, i - 1, true);
        var upper = up ? Find(p, i - 1, true) : Find(p, i, false);
        // A missing item counts as 0.
        return (lower?.Size ?? 0, upper?.Size ?? 0);
    }

    /// <summary>要单独画的角点：端面上的倒角除外</summary>
    public static Corner[] Corners(RevolveDrawingArguments p) => (p.Edges ?? [])
        .Where(e => e is not null).Select(e => At(p, e)).OfType<Corner>().Where(c => !c.End || c.Edge.Kind != "chamfer").ToArray();

    /// <summary>全部倒角/圆角的角点</summary>
    public static Corner[] All(RevolveDrawingArguments p) => (p.Edges ?? [])
        .Where(e => e is not null).Select(e => At(p, e)).OfType<Corner>().ToArray();

    /// <summary>标注上的写法：C2、R1</summary>
    public static string Label(RevolveEdge e) => (e.Kind == "chamfer" ? "C" : "R") + N(e.Size);

    /// <summary>端部倒角的备注：两端都有写"两端"，只一端写哪一端，没有返回null</summary>
    public static string? DefaultChamferNote(RevolveDrawingArguments p)
    {
        // An end that has its own item is left out of the note, because EndChamfer and EndCut use
        // that item instead of Chamfer.
        if (p.Chamfer <= 0 || p.Segments.Length is 0) return null;
        var left = Find(p, 0, false) is null; var right = Find(p, p.Segments.Length - 1, true) is null;
        return left && right ? $"两端倒角 C{N(p.Chamfer)}" : left ? $"左端倒角 C{N(p.Chamfer)}" : right ? $"右端倒角 C{N(p.Chamfer)}" : null;
    }

    /// <summary>修倒角/圆角项：放得下的保留，放不下的改成圆角或按0.5一档缩小，还放不下就去掉；每处改动写进notes</summary>
    public static RevolveDrawingArguments Repair(RevolveDrawingArguments p, List<string>? notes)
    {
        // A valid list is returned unchanged with no notes; only an invalid list is rebuilt.
        if (p.Edges is not { Length: > 0 } || Problem(p) is null) return p;
        var kept = new List<RevolveEdge>();
        // Where one edge has duplicates, only the first item is kept, and at most 48 items are
        // considered, so the result can pass Problem's count and duplicate checks.
        foreach (var e in p.Edges.Where(e => e is not null).GroupBy(e => (e.Segment, e.Side)).Select(g => g.First()).Take(48))
        {
            // Each candidate is tested only against items already kept, so earlier items take
            // precedence. An opposite-side item not yet reached counts as absent, and the ends
            // then fall back to Chamfer through Cut.
            if (Fits(e)) { kept.Add(e); continue; }
            var where = $"第{e.Segment + 1}段{(e.Side == "right" ? "右" : "左")}侧";
            var was = (e.Kind == "fillet" ? "R" : "C") + N(e.Size);
            // 倒角放不下而同尺寸圆角放得下（轴肩根部内角）：改成圆角
            if (e.Kind == "chamfer" && Fits(e with { Kind = "fillet" }))
            { kept.Add(e with { Kind = "fillet" }); notes?.Add($"{where}是轴肩根部内角，倒角 {was} 改为圆角 R{N(e.Size)}"); continue; }
            // 按0.5一档往小试，倒角先试倒角再试圆角
            RevolveEdge? to = null;
            // The search starts one half-step below the size: size 2 tries 1.5, 1.0, then 0.5. A
            // chamfer tries every chamfer size before any fillet, and the "to is null" condition
            // stops at the first fit.
            foreach (var kind in e.Kind == "chamfer" ? new[] { "chamfer", "fillet" } : new[] { "fillet" })
                for (var s = (Math.Ceiling(e.Size * 2) - 1) / 2; s >= 0.499999999 && to is null; s -= 0.5)
                    if (Fits(e with { Kind = kind, Size = s }))
                        to = e with { Kind = kind, Size = s };
            if (to is not null)
            { kept.Add(to); notes?.Add($"{where}放不下 {was}，改为 {(to.Kind == "fillet" ? "R" : "C")}{N(to.Size)}"); }
            else notes?.Add($"{where}已没有可倒的棱边或放不下，{was} 未画");
        }
        // kept is read as it stands when Fits is called.
        bool Fits(RevolveEdge x) { var t = p with { Edges = [.. kept, x] }; return Problem(t) is null; }
        // An empty result becomes null, so Find returns null and the ends fall back to Chamfer.
        return p with { Edges = kept.Count is 0 ? null : [.. kept] };
    }

    /// <summary>倒角/圆角项有什么问题：null=没问题</summary>
    public static string? Problem(RevolveDrawingArguments p)
    {
        var list = p.Edges ?? [];
        // Null and empty lists both pass.
        if (list is { Length: 0 }) return null;
        if (list.Length > 48) return "倒角/圆角最多48处";
        if (list.Any(e => e is null)) return "倒角/圆角项不能为空";
        if (list.GroupBy(e => (e.Segment, e.Side)).Any(g => g.Count() > 1)) return "同一条棱边只能写一个倒角或圆角";
        foreach (var e in list)
        {
            if (e.Segment < 0 || e.Segment >= p.Segments.Length) return $"倒角/圆角的段号{e.Segment}超出范围（segment从0编号）";
            if (e.Side is not ("left" or "right")) return "倒角/圆角side须为left或right";
            if (e.Kind is not ("chamfer" or "fillet")) return "倒角/圆角kind须为chamfer（倒角C）或fillet（圆角R）";
            var name = $"第{e.Segment + 1}段{(e.Side == "right" ? "右" : "左")}侧";
            if (!double.IsFinite(e.Size) || e.Size <= 0) return name + "倒角/圆角尺寸须为正数";
            var c = At(p, e);
            if (c is null) return name + "与相邻段直径相同，没有棱边可倒";
            if (!c.Convex && e.Kind == "chamfer") return name + "是轴肩根部内角，只能写圆角（fillet）";
            var s = p.Segments[e.Segment];
            // The other side of the same segment is counted through Cut, so with L=10 and a left
            // C2, a right item must be below 8.
            if (e.Size + Cut(p, e.Segment, e.Side is not "right") >= s.L - 1e-9) return name + "的倒角/圆角与另一侧之和须小于段长" + N(s.L);
            // The wall is (D-Bore)/2, which equals the radius when Bore is 0.
            if (c.End) { if (e.Size >= (s.D - s.Bore) / 2 - 1e-9) return name + "端部倒角/圆角须小于壁厚"; }
            else
            {
                var n = p.Segments[e.Segment + (e.Side == "right" ? 1 : -1)];
                // The step is half the diameter difference. D 40 next to D 30 gives step 5, so the
                // outer and root items must sum below 5: C2 with R2 passes, but C3 with R2 fails.
                var step = Math.Abs(s.D - n.D) / 2;
                // The index passed is the right-hand segment of the step pair, as Shoulder
                // expects.
                var (up, down) = Shoulder(p, e.Side == "right" ? e.Segment + 1 : e.Segment);
                if (up + down >= step - 1e-9) return name + "的倒角/圆角须小于台阶高" + N(step) + "（两侧之和）";
                if (c.Convex && s.Bore > 0 && e.Size >= (s.D - s.Bore) / 2 - 1e-9) return name + "倒角/圆角须小于壁厚";
            }
            // Rejects the item when any keyway on this segment satisfies RevolveViews.OpenRight
            // for a right item or RevolveViews.OpenLeft for a left item.
            if ((p.Keyways ?? []).Any(k => k is not null && k.Segment == e.Segment && (e.Side == "right" ? RevolveViews.OpenRight(p, k) : RevolveViews.OpenLeft(p, k))))
                return name + "有通到端面的键槽，不能再写倒角/圆角";
        }
        return null;
    }

    /// <summary>把多边形（首尾可重复）上要倒的角换成两个切点：倒角直接连线；圆角在arcs时用第一个切点的凸度表示圆弧，
    /// 否则按Arc折成折线。返回点列和每个点的凸度</summary>
    public static (CadPoint[] polygon, double[] bulges) Round(IReadOnlyList<CadPoint> polygon, IReadOnlyList<(CadPoint v, double size, bool fillet)> corners, bool arcs)
    {
        // 先去掉相邻重合的点和首尾重复的点
        var points = polygon.Where((q, k) => k == 0 || !Near(q, polygon[k - 1])).ToList();
        // The closing repeat is removed so that neighbour indices can wrap with modulo.
        if (points.Count > 1 && Near(points[0], points[^1])) points.RemoveAt(points.Count - 1);
        var np = new List<CadPoint>(); var nb = new List<double>();
        for (var i = 0; i < points.Count; i++)
        {
            // A vertex with no matching corner gets a default tuple whose size is 0, so it is kept
            // as is.
            var v = points[i]; var c = corners.FirstOrDefault(c => Near(c.v, v));
            if (c.size <= 0) { np.Add(v); nb.Add(0); continue; }
            // q1 and q2 lie size along the edges toward the previous and next points; a
            // zero-length edge leaves that point on v.
            var q1 = Toward(v, points[(i + points.Count - 1) % points.Count], c.size);
            var q2 = Toward(v, points[(i + 1) % points.Count], c.size);
            if (!c.fillet) { np.Add(q1); nb.Add(0); np.Add(q2); nb.Add(0); continue; }
            // This is the cross product of q1→q2 and q1→v. Its sign tells which side of the chord
            // the corner lies on, and so which way the arc bends.
            var convex = (q2.X - q1.X) * (v.Y - q1.Y) - (q2.Y - q1.Y) * (v.X - q1.X); // 叉积的符号定圆弧的弯向
            // The bulge stored on q1 describes the arc from q1 to q2. FilletBulge matches a
            // 90-degree arc, so right-angle corners are assumed.
            if (arcs) { np.Add(q1); nb.Add(convex < 0 ? +FilletBulge : -FilletBulge); np.Add(q2); nb.Add(0); }
            else { foreach (var q in Arc(v, q1, q2, c.size)) { np.Add(q); nb.Add(0); } }
        }
        return ([.. np], [.. nb]);
    }
    /// <summary>角点加上圆角弧折线组成的楔形</summary>
    public static CadPoint[] Wedge(CadPoint v, CadPoint q1, CadPoint q2, double size) => [v, .. Arc(v, q1, q2, size)];
    /// <summary>从q1到q2的圆角弧折线，共7个点</summary>
    public static CadPoint[] Arc(CadPoint v, CadPoint q1, CadPoint q2, double size)
    {
        // For a right-angle corner with equal distances, q1, v, q2 and this point form a square,
        // so the point lies size away from both tangent points.
        var center = new CadPoint(q1.X + q2.X - v.X, q1.Y + q2.Y - v.Y); // 公切圆弧的圆心=q1+q2-v
        var a1 = Math.Atan2(q1.Y - center.Y, q1.X - center.X);
        // IEEERemainder wraps the angle difference into [-π, π], which takes the short way round.
        // For v=(0,0), q1=(1,0), q2=(0,1), the center is (1,1), a1 is -π/2, and the raw difference
        // 3π/2 wraps to -π/2.
        var sweep = Math.IEEERemainder(Math.Atan2(q2.Y - center.Y, q2.X - center.X) - a1, Math.Tau);
        // Six equal steps give seven points, starting at q1 and ending at q2.
        return [.. Enumerable.Range(0, 7).Select(t => new CadPoint(center.X + size * Math.Cos(a1 + sweep * t / 6), center.Y + size * Math.Sin(a1 + sweep * t / 6)))];
    }

    /// <summary>角点上圆角的圆心；sign取轴线上方或下方</summary>
    public static CadPoint FilletCenter(Corner c, double sign) => new(c.X + c.Inward * c.Edge.Size, sign * (c.Radius + (c.Convex ? -1 : 1) * c.Edge.Size));
    /// <summary>
    /// q1 lies on the cylinder, size into the segment. q2 lies on the step face, at the radius
    /// moved size inward for outer corners and outward for root corners, matching FilletCenter.
    /// </summary>
    public static (CadPoint q1, CadPoint q2) Ends(Corner c, double sign) => (new(c.X + c.Inward * c.Edge.Size, sign * c.Radius), new(c.X, sign * (c.Radius + (c.Convex ? -1 : 1) * c.Edge.Size)));
    /// <summary>从from朝to走distance；两点重合时返回from</summary>
    private static CadPoint Toward(CadPoint from, CadPoint to, double distance)
    {
        var dx = to.X - from.X; var dy = to.Y - from.Y; var len = Math.Sqrt(dx * dx + dy * dy);
        // The 1e-12 guard avoids dividing by a zero length.
        return len < 1e-12 ? from : new CadPoint(from.X + dx / len * distance, from.Y + dy / len * distance);
    }
    /// <summary>90度圆弧的凸度 tan(π/8)</summary>
    public static readonly double FilletBulge = Math.Tan(Math.PI / 8);

    /// <summary>倒角/圆角所在的角点：X轴向位置，Radius半径，Inward朝段内的方向，Convex外角，End在端面上</summary>
    public sealed record Corner(RevolveEdge Edge, double X, double Radius, int Inward, bool Convex, bool End);
}
