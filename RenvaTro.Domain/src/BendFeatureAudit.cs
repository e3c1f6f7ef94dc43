/*
 * Audits a saved side view, its dimensions and optional hole circles against the bend arguments,
 * stopping at the first failed check. Check first validates the input into d, then checks in
 * order: outline line and arc counts, line orientation, arc geometry, inner/outer arc pairing,
 * closure, thickness pairing, linear dimensions, the inner-radius dimension and, last, holes.
 * TakeDim removes each matched dimension from the shared linear list, so one dimension never
 * satisfies two requirements. Fail and TakeDim share count, so a failure reports how many items
 * were verified before it.
 */
namespace RenvaTro.Domain;

/// <summary>
/// 特征完整性核验：索引已保存的矢量对象，核验每折侧面/展开/俯视图的轮廓线与尺寸标注。
/// </summary>
public static class BendFeatureAudit
{
    const string Outline = "1轮廓实线层";
    const string Dimension = "7标注层";

    /// <summary>侧面：2n+2 条水平/竖直轮廓直线 + 每道折弯内外四分之一圆弧；尺寸：各段外形、板厚、宽度、展开长度、折弯线位置、内半径。
    /// 有孔时核验孔圆与孔径标注；任一项缺失就不提交。</summary>
    public static FeatureAuditResult Check(
        BendDrawingArguments input,
        IReadOnlyList<PlateObservedEdge> sideView,
        IReadOnlyList<FeatureDimension> dimensions,
        IReadOnlyList<(CadPoint center, double diameter, string layer)>? circles = null)
    {
        int count = 0;
        var v = BendDrawingTools.Validate(input, out var d);
        if (!v.Valid) return Fail(v.Message);
        int n = d.Legs.Length;
        double t = d.Thickness!.Value, r = d.InnerRadius!.Value, width = d.Width!.Value;
        var outline = sideView.Where(e => e.Layer == Outline).ToArray();
        var lines = outline.Where(e => e.Center is null).ToArray();
        var arcs = outline.Where(e => e.Center is not null).ToArray();
        // Each leg contributes two long sides, plus two end caps, and each bend contributes an
        // inner and an outer arc; e.g. n=3 needs 8 lines and 4 arcs.
        if (lines.Length != 2 * n + 2) return Fail($"折弯侧面应有{2 * n + 2}条轮廓直线，实际{lines.Length}条");
        if (arcs.Length != 2 * (n - 1)) return Fail($"折弯侧面应有{2 * (n - 1)}段折弯圆弧，实际{arcs.Length}段");
        count += outline.Length;
        foreach (var l in lines)
            if (Dist(l.Start, l.End) < 1e-6) return Fail("存在零长度轮廓直线");
            else if (Math.Abs(l.Start.X - l.End.X) > 1e-6 && Math.Abs(l.Start.Y - l.End.Y) > 1e-6)
                return Fail("90°折弯件的轮廓直线应水平或竖直");
        foreach (var a in arcs)
        {
            var c = a.Center!.Value;
            if (Math.Abs(Dist(a.Start, c) - a.Radius) > 1e-6 || Math.Abs(Dist(a.End, c) - a.Radius) > 1e-6)
                return Fail($"R{a.Radius:0.###}折弯圆弧的端点不在圆上");
            // Sweep is compared in radians, so only 90° bends pass.
            if (Math.Abs(a.Sweep - Math.PI / 2) > 1e-7) return Fail($"R{a.Radius:0.###}折弯圆弧应为四分之一圆");
        }
        if (arcs.Count(a => Math.Abs(a.Radius - r) < 1e-6) != n - 1 ||
            arcs.Count(a => Math.Abs(a.Radius - r - t) < 1e-6) != n - 1)
            return Fail($"每道折弯应有内半径 R{r:0.###} 和外半径 R{r + t:0.###} 各一段");
        // Each inner arc needs an outer arc of radius r+t sharing its centre.
        foreach (var inner in arcs.Where(a => Math.Abs(a.Radius - r) < 1e-6))
            if (!arcs.Any(o => Math.Abs(o.Radius - r - t) < 1e-6 && Dist(o.Center!.Value, inner.Center!.Value) < 1e-6))
                return Fail("折弯内外圆弧不同心");
        CadPoint[] ends = outline.SelectMany(e => new[] { e.Start, e.End }).ToArray();
        // Every endpoint must coincide with exactly two endpoints, itself and one neighbour, so
        // the outline forms closed chains with no gaps or branches.
        if (ends.Any(v => ends.Count(q => Dist(v, q) < 1e-6) != 2)) return Fail("轮廓没有首尾相接闭合");
        // 板厚轮廓线必须成对出现且间距 = t
        var ls = lines.Select(Line).ToArray();
        // A line passes if another line of the same orientation lies exactly t away with an
        // overlapping span, or if the line itself is an end cap of length t.
        foreach (var x in ls)
            if (!ls.Any(y => y.h == x.h && Math.Abs(Math.Abs(y.x - x.x) - t) < 1e-6 && y.lo < x.hi - 1e-6 && x.lo < y.hi - 1e-6)
                && !(Math.Abs(x.hi - x.lo - t) < 1e-6))
                return Fail($"板厚不一致：有一侧轮廓找不到相距 t={t:0.###} 的另一侧");
        count += 1;
        // 尺寸
        var linear = dimensions.Where(d => d.Kind == "linear" && d.Layer == Dimension).ToList();
        // Order matters: leg dimensions are consumed first, then thickness, then width twice (top
        // view and flat pattern), so equal values each need their own dimension.
        for (int i = 0; i < n; i++)
            if (!TakeDim(d.Legs[i])) return Fail($"侧面缺少第{i + 1}段外形尺寸 {d.Legs[i]:0.###}");
        if (!TakeDim(t)) return Fail($"侧面缺少板厚尺寸 {t:0.###}");
        if (!TakeDim(width)) return Fail($"俯视图缺少宽度尺寸 {width:0.###}");
        if (!TakeDim(width)) return Fail($"展开图缺少宽度尺寸 {width:0.###}");
        // Flat length is the legs minus two setbacks of r+t per bend, plus a quarter arc at
        // r+0.44t per bend; legs 50 and 30 with t=2, r=2 give 80−8+π/2·2.88 ≈ 76.52.
        double L = d.Legs.Sum() - 2 * (n - 1) * (r + t) + (n - 1) * (Math.PI / 2 * (r + BendDrawingTools.K * t));
        if (!TakeDim(L)) return Fail($"展开图缺少展开长度 {L:0.##}");
        double x0 = 0;
        for (int i = 0; i < n - 1; i++)
        {
            // x0 is the flat position where bend i starts: the first leg loses one setback, later
            // legs lose two and add the previous bend's arc; the bend line sits at the arc's
            // midpoint, e.g. 46+π/4·2.88 ≈ 48.26 for the example above.
            x0 += d.Legs[i] - (i > 0 ? 2 : 1) * (r + t) + (i > 0 ? Math.PI / 2 * (r + BendDrawingTools.K * t) : 0);
            if (!TakeDim(x0 + Math.PI / 4 * (r + BendDrawingTools.K * t))) return Fail($"展开图缺少第{i + 1}道折弯线位置尺寸");
        }
        if (dimensions.FirstOrDefault(d => d.Kind == "radius" && d.Layer == Dimension && Math.Abs(d.Measurement - r) < 1e-6
            && d.Start is { } c && arcs.Any(a => Dist(a.Center!.Value, c) < 1e-6 && Math.Abs(a.Radius - r) < 1e-6)) is null)
            return Fail($"缺少折弯内半径 R{r:0.###} 标注");
        count += 1;
        // 多孔：每组孔在展开图与俯视图画圆（与基准面平行的面两处，否则一处）+ 每组孔一个孔径标注
        if (d.Holes is { Length: > 0 } holes)
        {
            int[] quarters = new int[n];
            for (int i = 1; i < n; i++)
                quarters[i] = quarters[i - 1] + (BendDrawingTools.Direction(d.Directions[i - 1]) == "down" ? -1 : 1);
            int shift = quarters[d.Base!.Value];
            foreach (double dia in holes.Select(h => h.D).Distinct())
            {
                // Even quarter turns relative to the base face mean the face is parallel to it, so
                // each hole is drawn twice; the +2 keeps negative remainders in range.
                int need = holes.Where(h => h.D == dia).Sum(h => h.N * Math.Max(1, h.Rows)
                    * (((quarters[h.Face - 1] - shift) % 2 + 2) % 2 == 0 ? 2 : 1));
                int have = (circles ?? Array.Empty<(CadPoint, double, string)>()).Count(c =>
                    Math.Abs(c.diameter - dia / 2) < 1e-6 && c.layer is Outline or "4虚线层");
                if (have != need) return Fail($"Ø{dia:0.###} 孔应画 {need} 个圆（展开图与俯视图），实际 {have} 个");
                count += have;
            }
            var dias = dimensions.Where(d => d.Kind == "diameter" && d.Layer == Dimension).ToList();
            foreach (var h in holes)
            {
                var dim = dias.FirstOrDefault(d => Math.Abs(d.Measurement - h.D) < 1e-6);
                if (dim is null) return Fail($"展开图缺少第{h.Face}段 Ø{h.D:0.###} 孔径标注");
                // Removing the match makes every hole group need its own diameter dimension, even
                // when groups share a diameter.
                dias.Remove(dim);
                count += 1;
            }
        }
        return new FeatureAuditResult(true, "折弯件侧面、展开尺寸核验通过。", count);

        FeatureAuditResult Fail(string message) =>
            new(false, "特征完整性核验未通过：" + message + "；本次事务未提交。", count);
        bool TakeDim(double value)
        {
            // Uses a looser 1e-4 tolerance than the 1e-6 geometry checks.
            var hit = linear.FirstOrDefault(d => Math.Abs(d.Measurement - value) < 1e-4);
            if (hit is null) return false;
            linear.Remove(hit);
            count++;
            return true;
        }
    }

    internal static double Dist(CadPoint a, CadPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    internal static bool Same(CadPoint a, CadPoint b) => Dist(a, b) < 1e-6;
    /// <summary>
    /// The first field holds the fixed coordinate, Y for horizontal lines and X for vertical ones.
    /// </summary>
    internal static (double x, double lo, double hi, bool h) Line(PlateObservedEdge l) =>
        Math.Abs(l.Start.Y - l.End.Y) < 1e-6
            ? (l.Start.Y, Math.Min(l.Start.X, l.End.X), Math.Max(l.Start.X, l.End.X), true)
            : (l.Start.X, Math.Min(l.Start.Y, l.End.Y), Math.Max(l.Start.Y, l.End.Y), false);
}
