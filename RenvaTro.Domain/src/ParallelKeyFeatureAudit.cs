/*
 * Verifies that a parallel key's drawn edges are exactly the three-view outline its dimensions
 * require. Expected segments and arcs are produced in a fixed order: the plan outline on y = 0
 * shaped by type A, B or C, the front rectangle centred on frontY, the end rectangle centred on x
 * = endX, then four centre lines. Each is claimed from edges by TakeSegment or TakeArc, which
 * share the used index set and the count of matched edges. The first miss returns a failure
 * carrying that count, and any edge left unclaimed also fails.
 */
namespace RenvaTro.Domain;

/// <summary>平键领域审计：按固定功能三视图各字段文件逐项核验，未知边和相似尺寸默认失败</summary>
public static class ParallelKeyFeatureAudit
{
    /// <summary>数表文件逐项核对平键三视图</summary>
    public static FeatureAuditResult Check(BuiltInParallelKeyPart p, IReadOnlyList<PlateObservedEdge> edges)
    {
        var count = 0;
        // Length must be at least Width so both rounded ends fit, shaft range must be ordered, and
        // the type must be A, B or C.
        if (p.Width <= 0 || p.Height <= 0 || p.Length < p.Width || p.ShaftDiaMin <= 0 || p.ShaftDiaMax < p.ShaftDiaMin || p.Type is not ("A" or "B" or "C"))
            return Incomplete("源尺寸关系无效");
        var used = new HashSet<int>();
        // Example with Width 8, Height 7, Length 40: r = 4, gap = 2, topY = endX = 56, frontY =
        // -20, so the end view sits at x = 56 and the front view's axis at y = -20.
        var r = p.Width / 2;
        var gap = Math.Max(1, p.Width / 4);
        var topY = p.Length + 12 + r;
        var frontY = -p.Width - 12;
        var endX = topY;
        if (p.Type is "A" or "C")
        {
            var left = r;
            // Type A ends in a semicircle, so its straight sides stop at Length - r; type C runs
            // them to Length and closes with a straight end.
            var right = p.Type == "A" ? p.Length - r : p.Length;
            if (!TakeSegment(new(left, r), new(right, r), "1轮廓实线层")
                || !TakeSegment(new(right, -r), new(left, -r), "1轮廓实线层")) return Incomplete("俯视图圆端平键轮廓缺失");
            if (p.Type == "A")
            {
                // Arcs must be counter-clockwise: this one runs from angle -π/2 to π/2 around
                // (right, 0), sweeping π through the right side.
                if (!TakeArc(new(right, 0), r, -Math.PI / 2, Math.PI / 2)) return Incomplete("俯视图A型右端半圆缺失");
            }
            else if (!TakeSegment(new(p.Length, -r), new(p.Length, r), "1轮廓实线层")) return Incomplete("俯视图C型方端缺失");
            if (!TakeArc(new(left, 0), r, Math.PI / 2, Math.PI * 1.5)) return Incomplete("俯视图左端半圆缺失");
        }
        else foreach (var (a, b) in new[] { (new CadPoint(0, -r), new CadPoint(p.Length, -r)), (new CadPoint(p.Length, -r), new CadPoint(p.Length, r)),
                                            (new CadPoint(p.Length, r), new CadPoint(0, r)), (new CadPoint(0, r), new CadPoint(0, -r)) })
            if (!TakeSegment(a, b, "1轮廓实线层")) return Incomplete("俯视图B型方端轮廓缺失");
        var originY = frontY;
        var top = new[] { new CadPoint(0, originY - p.Height / 2), new CadPoint(p.Length, originY - p.Height / 2), new CadPoint(p.Length, originY + p.Height / 2), new CadPoint(0, originY + p.Height / 2) };
        for (var i = 0; i < 4; i++)
            if (!TakeSegment(top[i], top[(i + 1) % 4], "1轮廓实线层")) return Incomplete($"主视图缺少长度{p.Length:0.###}、高度{p.Height:0.###}轮廓");
        var originX = endX;
        var side = new[] { new CadPoint(originX - r, -p.Height / 2), new CadPoint(originX + r, -p.Height / 2), new CadPoint(originX + r, p.Height / 2), new CadPoint(originX - r, p.Height / 2) };
        for (var i = 0; i < 4; i++)
            if (!TakeSegment(side[i], side[(i + 1) % 4], "1轮廓实线层")) return Incomplete($"端视图缺少宽{p.Width:0.###}高{p.Height:0.###}轮廓");
        // The plan and front axes overhang both ends by gap; the end view's cross overhangs its
        // outline by 2.
        foreach (var (a, b) in new[] { (new CadPoint(-gap, 0), new CadPoint(p.Length + gap, 0)), (new CadPoint(-gap, originY), new CadPoint(p.Length + gap, originY)),
                                       (new CadPoint(originX - r - 2, 0), new CadPoint(originX + r + 2, 0)), (new CadPoint(originX, -p.Height / 2 - 2), new CadPoint(originX, p.Height / 2 + 2)) })
            if (!TakeSegment(a, b, "3中心线层")) return Incomplete("平键视图中心线缺失");
        // Every edge must be claimed exactly once, so a duplicate or extra edge fails here.
        if (used.Count != edges.Count) return Incomplete("存在未声明图元");
        return new(true, "平键三视图轮廓和中心线通过源尺寸核验。", count);

        FeatureAuditResult Incomplete(string s) => new(false, $"GB/T 1096 {p.Specification}缺少或错误：{s}；本次事务未提交。", count);
        // Coordinates match within an absolute 1e-6.
        static bool Same(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
        bool TakeSegment(CadPoint a, CadPoint b, string layer)
        {
            // Only unclaimed straight edges (no Center) on the given layer match, in either
            // direction, and the first match is claimed.
            for (var i = 0; i < edges.Count; i++)
                if (!used.Contains(i) && edges[i].Center is null && edges[i].Layer == layer && ((Same(a, edges[i].Start) && Same(b, edges[i].End)) || (Same(a, edges[i].End) && Same(b, edges[i].Start)))) { used.Add(i); count++; return true; }
            return false;
        }
        bool TakeArc(CadPoint c, double r, double a, double b)
        {
            // Endpoints come from the angles and must match start to end, unlike segments, and the
            // sweep must equal b - a.
            var sa = new CadPoint(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
            var sb = new CadPoint(c.X + r * Math.Cos(b), c.Y + r * Math.Sin(b));
            for (var i = 0; i < edges.Count; i++)
                if (!used.Contains(i) && edges[i].Layer == "1轮廓实线层" && edges[i].Center is { } cc && Same(c, cc) && Math.Abs(edges[i].Radius - r) < 1e-6 && Same(edges[i].Start, sa) && Same(edges[i].End, sb) && Math.Abs(edges[i].Sweep - (b - a)) < 1e-6) { used.Add(i); count++; return true; }
            return false;
        }
    }
}
