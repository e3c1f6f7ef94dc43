/*
 * Verifies that a drawing's observed edges and circles match the three views expected from one
 * round-nut parameter set, with nothing left over. Check first validates the parameters. It then
 * builds each expected entity in a fixed layout and asks local matchers to consume one unused
 * observed entity for each expectation. Shared sets of consumed indices stop one drawn entity from
 * satisfying two expectations, and a shared counter records how many matched. The first missing
 * entity returns a failure, and at the end any unconsumed edge or circle also fails.
 */
namespace RenvaTro.Domain;

public static class BuiltInRoundNutFeatureAudit
{
    public static FeatureAuditResult Check(BuiltInRoundNutPart p, IReadOnlyList<PlateObservedEdge> edges, IReadOnlyList<FeatureCircle> circles)
    {
        // us and uc hold the indices of edges and circles already matched; f counts matches and is
        // reported in every result, including failures.
        var us = new HashSet<int>(); var uc = new HashSet<int>(); var f = 0;
        double ro = p.OuterDiameter / 2d, h = p.Height, c = p.ChamferC;
        // Any NaN or infinity among the summed fields makes the sum non-finite. The bounds keep
        // the slot narrower than the outer diameter, the slot bottom inside the radius, and the
        // chamfer below both half-width and half-height so corner cuts cannot cross.
        if (!double.IsFinite(p.Diameter + p.Pitch + p.OuterDiameter + p.InnerDiameter + h + p.SlotWidthMax + p.SlotDepthMax + c + p.ChamferC1) ||
            p.Diameter <= 0d || p.Pitch <= 0d || p.InnerDiameter <= p.Diameter || p.OuterDiameter <= p.InnerDiameter || h <= 0d ||
            p.SlotWidthMin <= 0d || p.SlotWidthMax < p.SlotWidthMin || p.SlotWidthMax >= p.OuterDiameter ||
            p.SlotDepthMin <= 0d || p.SlotDepthMax < p.SlotDepthMin || p.SlotDepthMax >= ro ||
            c < 0d || c >= Math.Min(ro, h / 2d) || p.ChamferC1 < 0d) return Bad("源尺寸无法形成圆螺母视图");
        double mvH = h / 2d;
        try
        {
            // The front view is centred on the origin; Rect throws on its first unmatched edge,
            // and that exception is turned into a failure result below.
            Rect(0, 0, p.OuterDiameter, h, "主视图");
            foreach (double y in new[] { -p.InnerDiameter / 2d, p.InnerDiameter / 2d })
                if (!Line(new CadPoint(-ro, y), new CadPoint(ro, y), "4虚线层", $"主视图内孔Ø{p.InnerDiameter:0.###}隐藏线")) return Bad($"主视图缺少内孔Ø{p.InnerDiameter:0.###}隐藏线");
            const double Gap = 15d;
            // The top view sits below the front view with a 15-unit gap: for h 8 and outer
            // diameter 22, cy = -4 - 15 - 11 = -30.
            double cy = -mvH - Gap - ro;
            CadPoint S(CadPoint q) => new(q.X, q.Y + cy);
            // Half the angle that the widest slot cuts from the outer circle; width 4 on diameter
            // 22 gives asin(4/22) ≈ 0.183 rad.
            var half = Math.Asin(p.SlotWidthMax / p.OuterDiameter);
            var depth = ro - p.SlotDepthMax;
            var step = Math.PI * 2d / p.SlotCount;
            for (var i = 0; i < p.SlotCount; i++)
            {
                var a0 = i * step;
                // Each outer arc runs from the far wall of slot i to the near wall of slot i+1, so
                // arcs and slots alternate around the whole circle.
                var a1 = (i + 1) * step - half;
                if (!Arc(0, cy, ro, a0 + half, a1, $"俯视图槽口间圆弧第{i + 1}段")) return Bad($"俯视图缺少外径Ø{p.OuterDiameter:0.###}槽口间圆弧第{i + 1}段");
                // ma is a half-width vector perpendicular to the slot axis at angle a0;
                // subtracting and adding it at the bottom centre gives the two bottom corners, and
                // the walls join them to the outer circle at a0 ∓ half.
                var ma = new CadPoint(-Math.Sin(a0) * p.SlotWidthMax / 2d, Math.Cos(a0) * p.SlotWidthMax / 2d);
                var bot = new CadPoint(depth * Math.Cos(a0), depth * Math.Sin(a0));
                var a = new CadPoint(bot.X - ma.X, bot.Y - ma.Y);
                var b = new CadPoint(bot.X + ma.X, bot.Y + ma.Y);
                var oa = new CadPoint(ro * Math.Cos(a0 - half), ro * Math.Sin(a0 - half));
                var ob = new CadPoint(ro * Math.Cos(a0 + half), ro * Math.Sin(a0 + half));
                // Slot points are computed about the origin and shifted by S into the top view.
                if (!Line(S(oa), S(a), "1轮廓实线层", $"俯视图槽宽{p.SlotWidthMax:0.###}侧壁") || !Line(S(a), S(b), "1轮廓实线层", $"俯视图槽深{p.SlotDepthMax:0.###}槽底") || !Line(S(b), S(ob), "1轮廓实线层", $"俯视图槽宽{p.SlotWidthMax:0.###}侧壁")) return Bad($"俯视图缺少第{i + 1}个槽口（槽宽{p.SlotWidthMax:0.###}、槽深{p.SlotDepthMax:0.###}）");
            }
            if (!Circle(0, cy, p.InnerDiameter, $"俯视图内螺纹孔Ø{p.InnerDiameter:0.###}")) return Bad($"俯视图缺少内螺纹孔Ø{p.InnerDiameter:0.###}");
            // The chamfer mouth circle is required only when C1 is above 1e-6.
            if (p.ChamferC1 > 1e-6 && !Circle(0, cy, p.InnerDiameter + 2d * p.ChamferC1, $"俯视图C1倒角孔口Ø{p.InnerDiameter + 2d * p.ChamferC1:0.###}")) return Bad($"俯视图缺少C1倒角孔口Ø{p.InnerDiameter + 2d * p.ChamferC1:0.###}");
            // The left view sits right of the front view: ro 11, gap 15 and h/2 4 give lx = 30;
            // its outline swaps width and height.
            double lx = ro + Gap + mvH;
            Rect(lx, 0, h, p.OuterDiameter, "左视图");
            foreach (double x in new[] { lx - p.InnerDiameter / 2d, lx + p.InnerDiameter / 2d })
                if (!Line(new CadPoint(x, -ro), new CadPoint(x, ro), "4虚线层", $"左视图内孔Ø{p.InnerDiameter:0.###}隐藏线")) return Bad($"左视图缺少内孔Ø{p.InnerDiameter:0.###}隐藏线");
            // Centre lines overshoot each outline by a tenth of the outer diameter, but at least
            // 2; for example, 2.2 for diameter 22.
            var ext = Math.Max(2d, p.OuterDiameter / 10d);
            foreach (var (a, b) in new[] { (new CadPoint(-ro - ext, 0), new CadPoint(ro + ext, 0)), (new CadPoint(0, -mvH - ext), new CadPoint(0, mvH + ext)), (new CadPoint(-ro - ext, cy), new CadPoint(ro + ext, cy)), (new CadPoint(0, cy - ro - ext), new CadPoint(0, cy + ro + ext)), (new CadPoint(lx - h / 2d - ext, 0), new CadPoint(lx + h / 2d + ext, 0)), (new CadPoint(lx, -ro - ext), new CadPoint(lx, ro + ext)) })
                if (!Line(a, b, "3中心线层", "主视图、俯视图或左视图中心线")) return Bad("主视图、俯视图或左视图中心线缺失");
        }
        catch (InvalidOperationException ex) { return Bad(ex.Message); }
        // Success also needs every observed edge and circle consumed, so extra or duplicated
        // entities fail.
        return us.Count == edges.Count && uc.Count == circles.Count ? new(true, "圆螺母三视图的外轮廓、内孔、槽口、倒角孔口和中心线通过源参数实体核验。", f) : Bad("存在未声明图元或重复特征");

        bool Line(CadPoint a, CadPoint b, string layer, string feature)
        {
            for (var i = 0; i < edges.Count; i++)
            {
                // Edges with a centre are arcs and are skipped; a segment may be drawn in either
                // direction.
                if (us.Contains(i) || edges[i].Center is not null || edges[i].Layer != layer || !((Same(a, edges[i].Start) && Same(b, edges[i].End)) || (Same(a, edges[i].End) && Same(b, edges[i].Start)))) continue;
                us.Add(i); f++;
                return true;
            }
            return false;
        }
        bool Arc(double cx, double cy, double radius, double start, double end, string feature)
        {
            var a = new CadPoint(cx + radius * Math.Cos(start), cy + radius * Math.Sin(start));
            var b = new CadPoint(cx + radius * Math.Cos(end), cy + radius * Math.Sin(end));
            for (var i = 0; i < edges.Count; i++)
            {
                // An arc matches only on the contour layer with the same centre, radius, start,
                // end and sweep, so unlike a line its direction matters.
                if (us.Contains(i) || edges[i].Layer != "1轮廓实线层" ||
                    edges[i].Center is not { } center || !Same(center, new CadPoint(cx, cy)) ||
                    Math.Abs(edges[i].Radius - radius) > 1e-6 || !Same(edges[i].Start, a) || !Same(edges[i].End, b) ||
                    Math.Abs(edges[i].Sweep - (end - start)) > 1e-6) continue;
                us.Add(i); f++;
                return true;
            }
            return false;
        }
        bool Circle(double x, double y, double diameter, string feature)
        {
            // Index -1 is the default when no unused full circle with this centre and radius
            // exists on the contour layer.
            var i = Enumerable.Range(0, circles.Count).FirstOrDefault(n => !uc.Contains(n) && circles[n].FullCircle && circles[n].Layer == "1轮廓实线层" && Same(circles[n].Center, new CadPoint(x, y)) && Math.Abs(circles[n].Radius - diameter / 2d) <= 1e-6, -1);
            if (i < 0) return false;
            uc.Add(i); f++;
            return true;
        }
        void Rect(double cx, double cy, double width, double height, string view)
        {
            var halfW = width / 2d; var halfH = height / 2d;
            var chamfer = c;
            // The eight vertices cut a c-length corner off each side; for diameter 22, height 8
            // and c 0.5, the first bottom vertex is (-10.5, -4).
            var v = new[] { new CadPoint(cx - halfW + chamfer, cy - halfH), new CadPoint(cx + halfW - chamfer, cy - halfH), new CadPoint(cx + halfW, cy - halfH + chamfer), new CadPoint(cx + halfW, cy + halfH - chamfer), new CadPoint(cx + halfW - chamfer, cy + halfH), new CadPoint(cx - halfW + chamfer, cy + halfH), new CadPoint(cx - halfW, cy + halfH - chamfer), new CadPoint(cx - halfW, cy - halfH + chamfer) };
            for (var i = 0; i < v.Length; i++) if (!Same(v[i], v[(i + 1) % v.Length]) && !Line(v[i], v[(i + 1) % v.Length], "1轮廓实线层", $"{view}外径Ø{p.OuterDiameter:0.###}/高度{h:0.###}倒角轮廓第{i + 1}边")) throw new InvalidOperationException($"{view}外径Ø{p.OuterDiameter:0.###}轮廓第{i + 1}边未通过。");
        }
        // The failure text names the specification and reports the match count reached so far.
        FeatureAuditResult Bad(string text) => new(false, $"GB/T 812 {p.Specification}缺少或错误：{text}；本次事务未提交。", f);
    }
    /// <summary>
    /// Two points are equal when each coordinate differs by at most 1e-6.
    /// </summary>
    static bool Same(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) <= 1e-6 && Math.Abs(a.Y - b.Y) <= 1e-6;
}
