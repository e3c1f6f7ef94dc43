/*
 * Checks that the observed CAD edges form exactly the three-view drawing implied by a slotted
 * spring pin's parameters. The expected drawing has a chamfered outline with slot lines, a second
 * outline with hidden bore lines below it, a C-shaped end view to the right, and six center lines.
 * Each expected entity is searched for among the unused edges and then marked used, so one edge
 * satisfies at most one expectation. The first missing entity ends the check, and leftover edges
 * fail it.
 */
namespace RenvaTro.Domain;

/// <summary>按源参数核验开槽弹性销三视图的轮廓、直槽、C形截面、遮挡线和中心线实体。</summary>
public static class SlottedSpringPinFeatureAudit
{
    public static FeatureAuditResult Check(BuiltInSlottedSpringPinPart p, IReadOnlyList<PlateObservedEdge> edges)
    {
        var n = 0;
        var r = p.OutsideDiameterMax / 2;
        var innerRadius = p.InsideDiameterReference / 2;
        // Half angle of the slot gap on the outer circle: an outer diameter of 10 and a slot of 2
        // give asin(0.2) ≈ 0.201 rad. A slot wider than the diameter yields NaN, but the SlotWidth
        // test rejects it before the angle is used.
        var slotHalfAngle = Math.Asin(p.SlotWidth / (2 * r));
        if (p.NominalDiameter <= 0 || p.Length <= 0 || p.OutsideDiameterMax <= p.InsideDiameterReference ||
            p.InsideDiameterReference <= 0 || p.SlotWidth <= 0 || p.SlotWidth >= p.OutsideDiameterMax ||
            p.Chamfer < 0 || slotHalfAngle is <= 0 or >= Math.PI / 2)
            return Fail("源尺寸关系无法构造弹性销");

        var used = new HashSet<int>();
        const double y = 0;
        // The second view sits one outer diameter plus 12 below the main view.
        var yMinor = -p.OutsideDiameterMax - 12;

        bool Seg(CadPoint a, CadPoint b, string layer)
        {
            for (var i = 0; i < edges.Count; i++)
            {
                // Straight segments match in either direction, and arcs, which carry a Center, are
                // skipped.
                if (used.Contains(i) || edges[i].Center is not null || edges[i].Layer != layer) continue;
                if ((Same(a, edges[i].Start) && Same(b, edges[i].End)) ||
                    (Same(a, edges[i].End) && Same(b, edges[i].Start)))
                {
                    used.Add(i);
                    n++;
                    return true;
                }
            }
            return false;
        }
        bool Arc(CadPoint c, double rr, double a, double b)
        {
            var p1 = new CadPoint(c.X + rr * Math.Cos(a), c.Y + rr * Math.Sin(a));
            var p2 = new CadPoint(c.X + rr * Math.Cos(b), c.Y + rr * Math.Sin(b));
            for (var i = 0; i < edges.Count; i++)
            {
                if (used.Contains(i) || edges[i].Layer != "1轮廓实线层") continue;
                // Arcs must match in direction: start at angle a, end at b and sweep b − a, each
                // within 1e-6.
                if (edges[i].Center is { } cc && Same(c, cc) && Math.Abs(edges[i].Radius - rr) < .000001 &&
                    Same(edges[i].Start, p1) && Same(edges[i].End, p2) &&
                    Math.Abs(edges[i].Sweep - (b - a)) < .000001)
                {
                    used.Add(i);
                    n++;
                    return true;
                }
            }
            return false;
        }
        bool Body(double bodyY, bool showSlot)
        {
            // The chamfer is capped at a quarter of the length, so the two end chamfers cannot
            // meet. Length 20 with chamfer 8 gives 5.
            var c = Math.Min(p.Chamfer, p.Length / 4);
            var poly = new[]
            {
                new CadPoint(c, bodyY - r),
                new CadPoint(p.Length - c, bodyY - r),
                new CadPoint(p.Length, bodyY - r + c),
                new CadPoint(p.Length, bodyY + r - c),
                new CadPoint(p.Length - c, bodyY + r),
                new CadPoint(c, bodyY + r),
                new CadPoint(0, bodyY + r - c),
                new CadPoint(0, bodyY - r + c),
            };
            for (var i = 0; i < poly.Length; i++)
                if (!Seg(poly[i], poly[(i + 1) % poly.Length], "1轮廓实线层"))
                    return false;
            if (showSlot)
            {
                // Slot lines use absolute Y ±SlotWidth/2, which fits only the main view at bodyY
                // 0.
                if (!Seg(new CadPoint(0, -p.SlotWidth / 2), new CadPoint(p.Length, -p.SlotWidth / 2), "1轮廓实线层") ||
                    !Seg(new CadPoint(p.Length, p.SlotWidth / 2), new CadPoint(0, p.SlotWidth / 2), "1轮廓实线层"))
                    return false;
            }
            return true;
        }
        // 主视图与俯视图轮廓，主视图含直槽边线
        if (!Body(y, true) || !Body(yMinor, false))
            return Fail($"缺少长度{p.Length:0.###}、装配前外径Ø{p.OutsideDiameterMax:0.###}轮廓或直槽边线");
        // 端视图C形截面：外径与内径参考圆弧、槽两侧壁
        var endX = p.Length + 12 + r;
        {
            var rc = new CadPoint(endX, 0);
            // Both arcs run from the half angle to 2π minus the half angle, so the gap is centered
            // on the +X direction.
            if (!Arc(rc, r, slotHalfAngle, 2 * Math.PI - slotHalfAngle) ||
                !Arc(rc, innerRadius, slotHalfAngle, 2 * Math.PI - slotHalfAngle))
                return Fail($"端视图缺少C形外径Ø{p.OutsideDiameterMax:0.###}或内径参考Ø{p.InsideDiameterReference:0.###}圆弧");
            var a1 = new CadPoint(endX + innerRadius * Math.Cos(slotHalfAngle), innerRadius * Math.Sin(slotHalfAngle));
            var b1 = new CadPoint(endX + r * Math.Cos(slotHalfAngle), r * Math.Sin(slotHalfAngle));
            var a2 = new CadPoint(endX + innerRadius * Math.Cos(-slotHalfAngle), innerRadius * Math.Sin(-slotHalfAngle));
            var b2 = new CadPoint(endX + r * Math.Cos(-slotHalfAngle), r * Math.Sin(-slotHalfAngle));
            if (!Seg(a1, b1, "1轮廓实线层") || !Seg(a2, b2, "1轮廓实线层"))
                return Fail($"端视图缺少槽宽{p.SlotWidth:0.###}两侧壁");
        }
        // 俯视图内径参考遮挡线
        foreach (var yy in new[] { -innerRadius, innerRadius })
            if (!Seg(new CadPoint(0, yMinor + yy), new CadPoint(p.Length, yMinor + yy), "4虚线层"))
                return Fail($"俯视图缺少内径参考Ø{p.InsideDiameterReference:0.###}遮挡线");
        // 三视图中心线
        var over = Math.Max(1, p.NominalDiameter / 4);
        foreach (var (a, b) in new[]
            {
                (new CadPoint(-over, 0), new CadPoint(p.Length + over, 0)),
                (new CadPoint(0, -r - over), new CadPoint(0, r + over)),
                (new CadPoint(-over, yMinor), new CadPoint(p.Length + over, yMinor)),
                (new CadPoint(0, yMinor - r - over), new CadPoint(0, yMinor + r + over)),
                (new CadPoint(endX - r - over, 0), new CadPoint(endX + r + over, 0)),
                (new CadPoint(endX, -r - over), new CadPoint(endX, r + over)),
            })
            if (!Seg(a, b, "3中心线层")) return Fail("销三视图中心线缺失");
        if (used.Count != edges.Count) return Fail("存在未声明实体");
        return new FeatureAuditResult(true,
            "弹性销三视图直槽、C形截面和遮挡投影通过源参数实体核验。", n);

        // Reports n as it stands at the moment of failure.
        FeatureAuditResult Fail(string s) =>
            new(false, $"GB/T 879.1 {p.Specification}缺少或错误：{s}；本次事务未提交。", n);
    }

    /// <summary>
    /// Two points match when both coordinates differ by less than 1e-6.
    /// </summary>
    internal static bool Same(CadPoint a, CadPoint b) =>
        Math.Abs(a.X - b.X) < .000001 && Math.Abs(a.Y - b.Y) < .000001;
}
