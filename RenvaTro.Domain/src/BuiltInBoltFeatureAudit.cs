/*
 * Recomputes the geometry a standard hex bolt must show from its nominal sizes and matches every
 * expected line, arc and circle against the drawn entities, each of which may be consumed only
 * once. The part's id suffix chooses between the detailed "-v2" profile and an older simplified
 * one, and the flags choose the head end view or the side view, optionally with a left view and an
 * older lower projection. Local helpers share the used-index sets and a running feature count, and
 * the first missing feature returns a failure. Any drawn entity left unmatched at the end also
 * fails the audit.
 */
namespace RenvaTro.Domain;

/// <summary>按标准件原始公称尺寸重算期望的几何图元，阻断错误参照或缩小到最小线框等凭空制图。</summary>
public static class BuiltInBoltFeatureAudit {
    /// <summary>
    /// Expected points assume the head's bearing face at x=0 with the shank running along +x, and
    /// all matches use the absolute 1e-6 tolerance of Near.
    /// </summary>
    public static FeatureAuditResult Check(BuiltInHexBoltPart p, bool endView, IReadOnlyList<PlateObservedEdge> edges, IReadOnlyList<FeatureCircle> circles, bool requireThreeViews = true, bool legacyLowerProjection = false) {
        var checkedFeatures = 0;
        var used = new HashSet<int>();
        var usedCircles = new HashSet<int>();
        // The count reported in a failure is the number of features matched before it.
        FeatureAuditResult Fail(string name) => new(false, $"标准件{p.Specification}{(endView ? "头部端视" : "侧视")}缺少或错误：{name}；本次事务未提交。", checkedFeatures);
        // Matches a straight edge in either direction on the exact layer, skipping arcs (edges
        // with a Center) and edges already used; the first match is claimed, so two identical
        // expected lines need two drawn edges.
        bool Has(CadPoint a, CadPoint b, string layer) {
            for (var i = 0; i < edges.Count; i++) {
                if (used.Contains(i) || edges[i].Center is not null || edges[i].Layer != layer) continue;
                if ((Near(a, edges[i].Start) && Near(b, edges[i].End)) || (Near(a, edges[i].End) && Near(b, edges[i].Start))) { used.Add(i); checkedFeatures++; return true; }
            }
            return false;
        }

        // Only an exact, case-sensitive "-v2" suffix selects the detailed profile.
        var versioned = p.Id.EndsWith("-v2", StringComparison.Ordinal);
        var nominalRadius = p.Diameter / 2d;
        var s = p.HeadAcrossFlats; var hh = p.HeadHeight; var length = p.Length; var thread = length - p.ThreadLength;
        // Rejects non-finite sizes, a head not wider than the shank, a head at least as long as
        // the bolt, and thread longer than the bolt; for example Length 40 with ThreadLength 45
        // gives thread = -5 and fails.
        if (!double.IsFinite(nominalRadius + s + hh + length + thread) || nominalRadius <= 0 || s <= p.Diameter || hh <= 0 || hh >= length || thread < 0 || p.ThreadLength <= 0) return Fail("原始尺寸关系无效");
        if (endView) {
            // s/√3 is the hexagon's corner radius; for s = 13 it is about 7.506, and the first
            // corner sits straight up at angle π/2.
            double r = s / Math.Sqrt(3);
            for (var i = 0; i < 6; i++) {
                var a = Math.PI / 2 + i * Math.PI / 3; var b = a + Math.PI / 3;
                if (!Has(new(r * Math.Cos(a), r * Math.Sin(a)), new(r * Math.Cos(b), r * Math.Sin(b)), "1轮廓实线层")) return Fail($"对边{s:0.###}六角头第{i + 1}条轮廓");
            }
            // The chamfer circle has radius s/2 (6.5 for s = 13) centred on the origin; -1 is the
            // FirstOrDefault default when none matches.
            var headCircle = Enumerable.Range(0, circles.Count).FirstOrDefault(i => circles[i].FullCircle && circles[i].Layer == "1轮廓实线层" && Near(circles[i].Center, new(0, 0)) && Math.Abs(circles[i].Radius - s / 2) <= 1e-6, -1);
            if (headCircle < 0) return Fail("头部倒角投影圆"); usedCircles.Add(headCircle); checkedFeatures++;
            if (versioned) {
                // Centre lines overrun the corners by max(2, d/4): 2 for d = 8, 4 for d = 16.
                var c = r + Math.Max(2, p.Diameter / 4);
                if (!Has(new(-c, 0), new(c, 0), "3中心线层") || !Has(new(0, -c), new(0, c), "3中心线层")) return Fail("横纵中心线或中心线图层");
            }
        }
        else {
            var required = new List<(CadPoint Start, CadPoint End, string Layer, string Name)>();
            void Req(double x, double y, double x2, double y2, string name, string layer = "1轮廓实线层") => required.Add((new(x, y), new(x2, y2), layer, name));
            if (versioned) {
                // For s = 13: od ≈ 7.506, small = 6.5, and bevel = (od − small)/√3 ≈ 0.581.
                var od = s / Math.Sqrt(3); var small = s / 2; var bevel = (od - small) / Math.Sqrt(3);
                // The head spans x from -hh to 0, and the chamfer ends bevel units right of the
                // head's left face.
                var boltLeft = -hh; var chamferLeft = boltLeft + bevel;
                Req(boltLeft, -small, chamferLeft, -od, "头部下倒角边");
                Req(chamferLeft, -od, 0, -od, "头部下轮廓");
                Req(boltLeft, small, chamferLeft, od, "头部上倒角边");
                Req(chamferLeft, od, 0, od, "头部上轮廓");
                Req(boltLeft, -small, boltLeft, small, "头部端面交线");
                Req(0, -od, 0, -nominalRadius, "头部下承压面");
                Req(0, nominalRadius, 0, od, "头部上承压面");
                Req(0, -nominalRadius, 0, nominalRadius, $"头杆交界贯通轮廓（杆径Ø{p.Diameter:0.###}）");
                Req(chamferLeft, -od / 2, 0, -od / 2, "六角头下面分界");
                Req(chamferLeft, od / 2, 0, od / 2, "六角头上面分界");
                // Three chamfer arcs, centred at y = 0 with half-chord od/2 and at y = ±3od/4 with
                // half-chord od/4.
                foreach (var (y, delta) in new[] { (0d, od / 2), (3 * od / 4, od / 4), (-3 * od / 4, od / 4) }) {
                    // cx puts the circle through (boltLeft, y) and through both chord ends at x =
                    // chamferLeft, from solving (r − bevel)² + delta² = r² for r = (bevel² +
                    // delta²)/(2·bevel).
                    var cx = boltLeft + (bevel * bevel + delta * delta) / (2 * bevel);
                    var radius = cx - boltLeft; var start = new CadPoint(chamferLeft, y + delta); var end = new CadPoint(chamferLeft, y - delta);
                    // The sweep is the angle the chord subtends at the centre; arcs must also run
                    // from the upper end to the lower end, so unlike lines they are matched in one
                    // direction only.
                    var angle = 2 * Math.Atan2(delta, radius - bevel); var matched = -1;
                    for (var i = 0; i < edges.Count; i++) {
                        if (used.Contains(i) || edges[i].Layer != "1轮廓实线层" || edges[i].Center is not { } c) continue;
                        if (Near(c, new(cx, y)) && Math.Abs(edges[i].Radius - radius) <= 1e-6 && Near(edges[i].Start, start) && Near(edges[i].End, end) && Math.Abs(edges[i].Sweep - angle) <= 1e-6) { matched = i; break; }
                    }
                    if (matched < 0) return Fail($"头部倒角投影圆弧（中心高度{y:0.###}）"); used.Add(matched); checkedFeatures++;
                }
                // For d = 8: finish = 1, nominalRadius = 4, relief = 3.4, and reliefEnd = min(L, L
                // − 0.6) = L − 0.6, which stops the thin root lines inside the end chamfer.
                var finish = Math.Min(1, p.Diameter / 8); var relief = 0.85 * nominalRadius; var reliefEnd = Math.Min(length, length - finish + nominalRadius - relief);
                Req(0, -nominalRadius, length - finish, -nominalRadius, "杆部下轮廓");
                Req(0, nominalRadius, length - finish, nominalRadius, "杆部上轮廓");
                Req(length - finish, -nominalRadius, length, -nominalRadius + finish, "轴端下倒角");
                Req(length - finish, nominalRadius, length, nominalRadius - finish, "轴端上倒角");
                Req(length, -nominalRadius + finish, length, nominalRadius - finish, "轴端端面");
                Req(thread, -nominalRadius, thread, nominalRadius, "螺纹终止粗实线");
                Req(thread, -relief, reliefEnd, -relief, "下牙底细线", "2细线层");
                Req(thread, relief, reliefEnd, relief, "上牙底细线", "2细线层");
                var center = Math.Max(2, p.Diameter / 4); Req(-hh - center, 0, length + center, 0, "轴向中心线", "3中心线层");
            }
            else {
                // The older profile draws the head as a plain rectangle of half-height s/2 and
                // uses a fixed end chamfer of 1 and a thread-root inset of 0.7.
                var sHalf = s / 2;
                Req(-hh, -sHalf, 0, -sHalf, "历史头部下边");
                Req(-hh, sHalf, 0, sHalf, "历史头部上边");
                Req(-hh, -sHalf, -hh, sHalf, "历史头端");
                Req(0, -sHalf, 0, -nominalRadius, "历史下承压面");
                Req(0, nominalRadius, 0, sHalf, "历史上承压面");
                Req(0, -nominalRadius, length - 1, -nominalRadius, "杆下边");
                Req(0, nominalRadius, length - 1, nominalRadius, "杆上边");
                Req(length - 1, -nominalRadius, length, -nominalRadius + 1, "历史下倒角");
                Req(length - 1, nominalRadius, length, nominalRadius - 1, "历史上倒角");
                Req(length, -nominalRadius + 1, length, nominalRadius - 1, "历史端面");
                Req(thread, -nominalRadius, thread, nominalRadius, "历史螺纹边界", "2细线层");
                Req(thread, -nominalRadius + .7, length - 1, -nominalRadius + .7, "历史下牙底", "2细线层");
                Req(thread, nominalRadius - .7, length - 1, nominalRadius - .7, "历史上牙底", "2细线层");
            }
            // Checked in list order, so the first missing feature's name is reported.
            foreach (var r in required) if (!Has(r.Start, r.End, r.Layer)) return Fail(r.Name);

            // The left view, and the older lower projection, are demanded only for a "-v2" side
            // view when requireThreeViews is set.
            if (versioned && requireThreeViews) {
                if (legacyLowerProjection) {
                    // The lower view's axis sits s + 18 below the side view's axis, at y = -31 for
                    // s = 13.
                    var lowerY = -s - 18;
                    var finish = Math.Min(1, p.Diameter / 8);
                    var relief = .85 * nominalRadius;
                    var reliefEnd = Math.Min(length, length - finish + nominalRadius - relief);
                    var sHalf = s / 2;
                    var lowerRequired = new List<(CadPoint Start, CadPoint End, string Name, string Layer)>
                    {
                        (new(-hh, lowerY - sHalf), new(0, lowerY - sHalf), "历史下视图头部下轮廓", "1轮廓实线层"),
                        (new(-hh, lowerY + sHalf), new(0, lowerY + sHalf), "历史下视图头部上轮廓", "1轮廓实线层"),
                        (new(0, lowerY - sHalf), new(0, lowerY - nominalRadius), "历史下视图头杆下台阶", "1轮廓实线层"),
                        (new(0, lowerY + nominalRadius), new(0, lowerY + sHalf), "历史下视图头杆上台阶", "1轮廓实线层"),
                        (new(-hh, lowerY + sHalf), new(-hh, lowerY - sHalf), "历史下视图头端轮廓", "1轮廓实线层"),
                        (new(0, lowerY - nominalRadius), new(length - finish, lowerY - nominalRadius), "历史下视图杆部下轮廓", "1轮廓实线层"),
                        (new(0, lowerY + nominalRadius), new(length - finish, lowerY + nominalRadius), "历史下视图杆部上轮廓", "1轮廓实线层"),
                        (new(length - finish, lowerY - nominalRadius), new(length, lowerY - nominalRadius + finish), "历史下视图下端倒角", "1轮廓实线层"),
                        (new(length - finish, lowerY + nominalRadius), new(length, lowerY + nominalRadius - finish), "历史下视图上端倒角", "1轮廓实线层"),
                        (new(length, lowerY - nominalRadius + finish), new(length, lowerY + nominalRadius - finish), "历史下视图端面", "1轮廓实线层"),
                        (new(thread, lowerY - nominalRadius), new(thread, lowerY + nominalRadius), "历史下视图螺纹终止线", "1轮廓实线层"),
                        (new(thread, lowerY - relief), new(reliefEnd, lowerY - relief), "历史下视图下牙底", "2细线层"),
                        (new(thread, lowerY + relief), new(reliefEnd, lowerY + relief), "历史下视图上牙底", "2细线层")
                    };
                    foreach (var item in lowerRequired) if (!Has(item.Start, item.End, item.Layer)) return Fail(item.Name);
                    var w = Math.Max(2, p.Diameter / 4);
                    if (!Has(new(-hh - w, lowerY), new(length + w, lowerY), "3中心线层")) return Fail("历史下视图轴向中心线");
                }
                // The left view is centred on the axis, 30 plus one corner radius past the shank
                // end.
                var x = length + 30 + s / Math.Sqrt(3);
                double od = s / Math.Sqrt(3);
                for (var i = 0; i < 6; i++) {
                    var a = Math.PI / 2 + i * Math.PI / 3; var b = a + Math.PI / 3;
                    if (!Has(new(x + od * Math.Cos(a), od * Math.Sin(a)), new(x + od * Math.Cos(b), od * Math.Sin(b)), "1轮廓实线层")) return Fail($"左视图对边{s:0.###}六角头第{i + 1}条轮廓");
                }
                // Circles already claimed are skipped, so one drawn circle cannot satisfy two
                // views.
                var iso = Enumerable.Range(0, circles.Count).FirstOrDefault(i => !usedCircles.Contains(i) && circles[i].FullCircle && circles[i].Layer == "1轮廓实线层" && Near(circles[i].Center, new(x, 0)) && Math.Abs(circles[i].Radius - s / 2) <= 1e-6, -1);
                if (iso < 0) return Fail("左视图头部倒角投影圆"); usedCircles.Add(iso); checkedFeatures++;
                var c = od + Math.Max(2, p.Diameter / 4);
                if (!Has(new(x - c, 0), new(x + c, 0), "3中心线层") || !Has(new(x, -c), new(x, c), "3中心线层")) return Fail("左视图横纵中心线");
            }
        }
        // Any drawn edge or circle that no expected feature claimed fails the audit, which rejects
        // extra or duplicated entities.
        if (used.Count != edges.Count || usedCircles.Count != circles.Count) return Fail("未声明或重复图元");
        return new(true, "已按原始尺寸、绘图版本和明确视图核验标准件实际图元。", checkedFeatures);
    }

    /// <summary>
    /// Euclidean distance within an absolute 1e-6 drawing units, independent of the bolt's size.
    /// </summary>
    internal static bool Near(CadPoint a, CadPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) <= 1e-6;
}
