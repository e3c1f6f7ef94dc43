/*
 * Checks that the observed edges and full circles form exactly the three-view drawing implied by a
 * socket head screw's parameters. The expected drawing has a stepped head-and-shank outline with a
 * thread boundary and hidden socket lines in both side views. It also has an end view with the
 * head circle and a hexagon, and five center lines. Edges and circles are consumed through
 * separate used sets, and count tallies both. The first missing entity ends the check, and any
 * leftover entity fails it.
 */
namespace RenvaTro.Domain;

/// <summary>独立核验内六角螺钉标准三视图实体。</summary>
public static class SocketHeadScrewFeatureAudit
{
    public static FeatureAuditResult Check(BuiltInSocketHeadScrewPart p,
        IReadOnlyList<PlateObservedEdge> edges, IReadOnlyList<FeatureCircle> circles)
    {
        var usedE = new HashSet<int>();
        var usedC = new HashSet<int>();
        var count = 0;
        // Summing every dimension lets one finiteness test catch any NaN or infinity. The last
        // term requires the hexagon's across-corners width 2s/√3 to reach CornerMin within 1e-6;
        // across flats of 5 give about 5.774.
        if (!double.IsFinite(p.Diameter + p.Pitch + p.Length + p.HeadDiameter + p.HeadHeight + p.ShankDiameter +
            p.ShankMin + p.SocketAcrossFlats + p.SocketDepth + p.ThreadLength + p.CornerMin) ||
            p.Diameter <= 0 || p.Pitch <= 0 || p.Length <= 0 || p.HeadHeight <= 0 ||
            p.HeadDiameter <= p.ShankDiameter || p.ShankDiameter < p.ShankMin || p.ShankMin <= 0 ||
            p.SocketAcrossFlats <= 0 || p.SocketDepth <= 0 || p.SocketDepth > p.HeadHeight ||
            p.ThreadLength <= 0 || p.ThreadLength > p.Length ||
            2 * p.SocketAcrossFlats / Math.Sqrt(3) + 1e-6 < p.CornerMin)
            return Fail("源尺寸关系或内六角对角最小值不满足");
        var hh = p.HeadHeight;
        var bodyLength = p.Length;
        // The second view sits one head diameter plus 12 below the main view.
        var minorOffset = -p.HeadDiameter - 12;
        // 主视图与俯视图：头部Ø与杆径Ø的阶梯轮廓，螺纹起点分界线
        var total = hh + bodyLength;
        var r = p.HeadDiameter / 2;
        // Rect walks an eight-segment stepped outline. The head runs from x 0 to HeadHeight at
        // radius HeadDiameter/2, then the shank continues to HeadHeight plus Length.
        if (!Rect(0, "1轮廓实线层"))
            return Fail($"主视图缺少头部Ø{p.HeadDiameter:0.###}、头高{p.HeadHeight:0.###}或杆径Ø{p.ShankDiameter:0.###}轮廓");
        if (!Rect(minorOffset, "1轮廓实线层"))
            return Fail($"俯视图缺少杆径Ø{p.ShankDiameter:0.###}轮廓");
        // The thread starts ThreadLength back from the shank end. Head height 5, length 20 and
        // thread 12 put it at x 13.
        var thread = total - p.ThreadLength;
        foreach (var y in new[] { 0, minorOffset })
        {
            if (!Seg(new CadPoint(thread, y - p.ShankDiameter / 2), new CadPoint(thread, y + p.ShankDiameter / 2),
                    "1轮廓实线层"))
                return Fail($"{(y == 0 ? "主视图" : "俯视图")}缺少螺纹段起点L={p.ThreadLength:0.###}的分界线");
        }
        var endX = total + p.HeadDiameter + 12;
        // Returns -1 when no full outline circle of head radius lies at the end-view center.
        var headCircle = Enumerable.Range(0, circles.Count).FirstOrDefault(Circle, -1);
        if (headCircle < 0) return Fail($"端视图缺少圆柱头Ø{p.HeadDiameter:0.###}外圆");
        usedC.Add(headCircle);
        count++;
        // Across flats divided by √3 is the circumradius of a regular hexagon. The vertices are
        // joined in order, and the outline closes by wrapping index 5 back to 0.
        var radius = p.SocketAcrossFlats / Math.Sqrt(3);
        var hex = BuiltInSocketHeadScrews.Hex(endX, 0, radius);
        for (var i = 0; i < 6; i++)
            if (!Seg(hex[i], hex[(i + 1) % 6], "1轮廓实线层"))
                return Fail($"端视图缺少对边{p.SocketAcrossFlats:0.###}的内六角孔边");

        var socketHalfFlats = p.SocketAcrossFlats / 2;
        var socketBottom = p.SocketDepth;
        // The socket is drawn hidden in both views as two walls at ±half the across flats and a
        // bottom line at SocketDepth, measured from x 0.
        foreach (var y in new[] { 0, minorOffset })
        {
            foreach (var (a, b) in new[]
                {
                    (new CadPoint(0, y - socketHalfFlats), new CadPoint(socketBottom, y - socketHalfFlats)),
                    (new CadPoint(0, y + socketHalfFlats), new CadPoint(socketBottom, y + socketHalfFlats)),
                    (new CadPoint(socketBottom, y - socketHalfFlats), new CadPoint(socketBottom, y + socketHalfFlats)),
                })
            {
                if (!Seg(a, b, "4虚线层"))
                    return Fail($"{(y == 0 ? "主视图" : "俯视图")}缺少内六角盲孔深{p.SocketDepth:0.###}的孔壁或孔底遮挡线");
            }
        }

        var over = Math.Max(1, p.HeadDiameter / 4);
        foreach (var (a, b) in new[]
            {
                (new CadPoint(-over, 0), new CadPoint(total + over, 0)),
                (new CadPoint(endX - r - over, 0), new CadPoint(endX + r + over, 0)),
                (new CadPoint(endX, -r - over), new CadPoint(endX, r + over)),
                (new CadPoint(-over, minorOffset), new CadPoint(total + over, minorOffset)),
                (new CadPoint(0, minorOffset - r - over), new CadPoint(0, minorOffset + r + over)),
            })
        {
            if (!Seg(a, b, "3中心线层")) return Fail("三视图中心线缺失");
        }
        // Any unmatched edge or circle is an undeclared entity and fails the audit.
        if (usedE.Count != edges.Count || usedC.Count != circles.Count)
            return Fail("出现未定义或多余CAD实体");
        return new FeatureAuditResult(true,
            "内六角螺钉三视图轮廓、孔、盲孔遮挡线、中心线和图层通过独立实体核验。", count);

        // Reports count as it stands at the moment of failure.
        FeatureAuditResult Fail(string text) =>
            new(false, $"GB/T 70.1 {p.Specification}：{text}；本次事务未提交。", count);
        bool Seg(CadPoint a, CadPoint b, string layer)
        {
            for (var i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                // Arcs, which carry a Center, never match a straight segment, and segment
                // direction is ignored.
                if (usedE.Contains(i) || e.Center is not null || e.Layer != layer) continue;
                if ((Same(a, e.Start) && Same(b, e.End)) || (Same(a, e.End) && Same(b, e.Start)))
                {
                    usedE.Add(i);
                    count++;
                    return true;
                }
            }
            return false;
        }
        bool Rect(double y, string layer)
        {
            var p1 = new CadPoint(0, y - r);
            var p2 = new CadPoint(hh, y - r);
            var p3 = new CadPoint(hh, y - p.ShankDiameter / 2);
            var p4 = new CadPoint(total, y - p.ShankDiameter / 2);
            var p5 = new CadPoint(total, y + p.ShankDiameter / 2);
            var p6 = new CadPoint(hh, y + p.ShankDiameter / 2);
            var p7 = new CadPoint(hh, y + r);
            var p8 = new CadPoint(0, y + r);
            return Seg(p1, p2, layer) && Seg(p2, p3, layer) && Seg(p3, p4, layer) &&
                Seg(p4, p5, layer) && Seg(p5, p6, layer) && Seg(p6, p7, layer) &&
                Seg(p7, p8, layer) && Seg(p8, p1, layer);
        }
        bool Circle(int i) => circles[i].FullCircle && circles[i].Layer == "1轮廓实线层" &&
            Same(circles[i].Center, new CadPoint(endX, 0)) && Math.Abs(circles[i].Radius - r) <= 1e-6;
    }

    /// <summary>
    /// Unlike the spring pin audit, this tolerance is inclusive at 1e-6.
    /// </summary>
    internal static bool Same(CadPoint a, CadPoint b) =>
        Math.Abs(a.X - b.X) <= 1e-6 && Math.Abs(a.Y - b.Y) <= 1e-6;
}
