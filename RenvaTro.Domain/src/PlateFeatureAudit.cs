/*
 * Verifies that the lines, circles, arcs and dimensions collected from a plate drawing contain
 * every feature implied by the plate parameters. It returns a failed result with a message for the
 * first gap it finds, or a success result carrying the number of features checked. Check runs a
 * fixed sequence: a profile audit when a custom profile exists, then the outline with its chamfers
 * or corner radii, hole circles, thread arcs, slots and thickness-view lines, and finally the
 * annotation checks when dimensions are requested. Every stage adds to one running count, and the
 * local Fail reports that count. Plate-local coordinates are offset by origin, and positions are
 * compared with a 1e-6 tolerance.
 */
using System.Globalization;

namespace RenvaTro.Domain;

public static class PlateFeatureAudit
{
    /// <summary>
    /// frontBottom is the drawing Y of the thickness view's lower edge, and a null profileEdges is
    /// treated as an empty list wherever it is read.
    /// </summary>
    public static FeatureAuditResult Check(PlateDrawingArguments p, CadPoint origin, double frontBottom,
        IReadOnlyList<FrameLine> lines, IReadOnlyList<FeatureCircle> curves, IReadOnlyList<FeatureDimension> dimensions,
        IReadOnlyList<PlateObservedEdge>? profileEdges = null)
    {
        // r is the corner radius; the plain outline shortens each side by r, so r = 0 checks
        // full-length sides.
        int count = 0; double r = p.R;
        if (p.Profile != null)
        {
            // A profile failure is returned unchanged, and a pass carries the profile's own
            // feature count into this method's count.
            var profile = PlateProfileAudit.Check(p, origin, frontBottom, profileEdges ?? Array.Empty<PlateObservedEdge>(), lines, dimensions);
            if (!profile.Success) return profile;
            count += profile.CheckedFeatures;
        }
        // Fail is a local function that captures count, so its result reports the value reached at
        // the moment of failure rather than at declaration.
        FeatureAuditResult Fail(string text) => new(false, $"特征完整性核验未通过：{text}；本次事务未提交。", count);
        CadPoint P(double x, double y) => new(origin.X + x, origin.Y + y);
        bool Line(double x, double y, double x2, double y2) => FeatureCoverage.Covers(P(x, y), P(x2, y2), lines, "1轮廓实线层");
        // TopAt gives the highest outline point at plate-local x, and its only use is the width
        // dimension when there is no thickness view.
        CadPoint TopAt(double x)
        {
            if (p.Profile is not { } path)
            {
                // With C = 5 and H = 100, TopAt(0) returns plate point (0, 95), where the
                // chamfered left side ends.
                double inset = p.C > 0 ? p.C : p.R;
                return P(x, p.H - inset);
            }
            var points = new List<CadPoint>();
            CadPoint cursor = path.Start;
            var segments = path.Segments.ToList();
            // The closing segment runs from the summed end back to Start; if the segments add up
            // to (100, 50), it is (-100, -50).
            if (path.CloseWithLine)
            {
                CadPoint end = path.Start;
                foreach (var s in path.Segments) end = new(end.X + s.Dx, end.Y + s.Dy);
                segments.Add(new PathSegment(path.Start.X - end.X, path.Start.Y - end.Y, null, false, false));
            }
            foreach (var s in segments)
            {
                CadPoint next = new(cursor.X + s.Dx, cursor.Y + s.Dy);
                points.Add(cursor);
                points.Add(next);
                if (s.Radius is { } radius)
                {
                    double chord = Math.Sqrt(s.Dx * s.Dx + s.Dy * s.Dy);
                    // The ratio is clamped at 1, so a chord equal to the diameter gives a half
                    // turn; a chord of 10 on radius 10 gives asin(0.5) = π/6 and a sweep of π/3.
                    double sweep = 2 * Math.Asin(Math.Min(1, chord / (2 * radius)));
                    if (s.LargeArc) sweep = 2 * Math.PI - sweep;
                    if (s.Clockwise) sweep = -sweep;
                    // k scales the left normal (-Dy, Dx), whose length equals the chord, to the
                    // centre's distance from the chord midpoint, (chord/2)·cot(sweep/2). A half
                    // turn gives t = 1 and k = 0, placing the centre on the midpoint, and a
                    // negative sweep moves the centre to the right side.
                    double t = Math.Tan(sweep / 4), k = (1 - t * t) / (4 * t);
                    CadPoint center = new((cursor.X + next.X) / 2 - s.Dy * k, (cursor.Y + next.Y) / 2 + s.Dx * k);
                    double start = Math.Atan2(cursor.Y - center.Y, cursor.X - center.X);
                    // The axis-direction points at 0°, 90°, 180° and 270° are added when the arc
                    // passes them, because an arc's top can lie between its endpoints.
                    foreach (double angle in new[] { 0.0, Math.PI / 2, Math.PI, 1.5 * Math.PI })
                    {
                        // delta is the angle travelled from start in the arc's direction; C# %
                        // keeps the dividend's sign, so the next line shifts it into [0, 2π).
                        double delta = (sweep > 0 ? angle - start : start - angle) % (2 * Math.PI);
                        if (delta < 0) delta += 2 * Math.PI;
                        if (delta <= Math.Abs(sweep) + 1e-9)
                            points.Add(new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
                    }
                }
                cursor = next;
            }
            // Only points whose X matches within 1e-6 take part, and the highest of them is
            // returned after offsetting by origin.
            var top = points.Where(v => Math.Abs(v.X - x) < 1e-6).MaxBy(v => v.Y);
            return P(top.X, top.Y);
        }
        // A chamfer of size k gives eight contour segments: four sides shortened by k at both ends
        // and four diagonals across the corners.
        if (p.Profile == null && p.C > 0)
        {
            double k = p.C;
            foreach (var (a, b) in new[] { (P(k, 0), P(p.W - k, 0)), (P(p.W - k, 0), P(p.W, k)),
                (P(p.W, k), P(p.W, p.H - k)), (P(p.W, p.H - k), P(p.W - k, p.H)), (P(p.W - k, p.H), P(k, p.H)),
                (P(k, p.H), P(0, p.H - k)), (P(0, p.H - k), P(0, k)), (P(0, k), P(k, 0)) })
            { count++; if (!FeatureCoverage.Covers(a, b, lines, "1轮廓实线层")) return Fail($"板面视图缺少C{k:0.###}倒角的外形或真实斜边"); }
            // In the thickness view each chamfer shows as a vertical solid line at x = k and at W
            // - k spanning T; with T <= 0 this check is skipped.
            foreach (double sx in p.T > 0 ? new[] { origin.X + k, origin.X + p.W - k }
                : new double[0])
            {
                if (!FeatureCoverage.Covers(new(sx, frontBottom), new(sx, frontBottom + p.T), lines, "1轮廓实线层"))
                    return Fail($"厚度视图缺少C{k:0.###}倒角的转折投影");
            }
        }
        else if (p.Profile == null && (!Line(r, 0, p.W - r, 0) || !Line(p.W, r, p.W, p.H - r)
            || !Line(p.W - r, p.H, r, p.H) || !Line(0, p.H - r, 0, r)))
            return Fail("板件外形长宽轮廓不完整");
        else if (p.Profile == null)
        {
            // The four sides are counted only after all of them pass.
            count += 4;
            if (r > 0)
                foreach (var c in new[] { P(r, r), P(p.W - r, r), P(p.W - r, p.H - r), P(r, p.H - r) })
                {
                    count++;
                    // Each corner arc must be a partial curve on the contour layer with radius r
                    // and its centre inset by r from both corner edges.
                    if (!curves.Any(curve => !curve.FullCircle && curve.Layer == "1轮廓实线层"
                        && Math.Abs(curve.Radius - r) < 1e-6 && Math.Abs(curve.Center.X - c.X) < 1e-6
                        && Math.Abs(curve.Center.Y - c.Y) < 1e-6)) return Fail($"缺少 R{r:0.###} 真实圆角");
                }
        }
        // expected and groups are parallel lists with one entry per hole instance, and groups
        // repeats the source group so the later Zip calls can pair each hole with its parameters.
        var expected = new List<FeatureCircle>();
        var groups = new List<PlateHoleGroup>();
        foreach (var g in p.Holes ?? Array.Empty<PlateHoleGroup>())
            for (int iy = 0; iy < g.Ny; iy++) for (int ix = 0; ix < g.Nx; ix++)
            { groups.Add(g); CadPoint o = g.Datum switch { "bottomRight" => new(p.W, 0), "topLeft" => new(0, p.H),
                "topRight" => new(p.W, p.H), "center" => new(p.W / 2, p.H / 2), _ => new(0, 0) };
                // Unrecognised datum names fall back to the plate-local origin (0, 0).
                CadPoint datum = o;
                // A vertex datum walks the first Vertex segments from the profile start; Vertex 2
                // adds segments 0 and 1.
                if (g.Datum == "vertex" && p.Profile is { } profile && g.Vertex is { } index)
                {
                    CadPoint cursor = profile.Start;
                    for (int i = 0; i < index; i++)
                        cursor = new(cursor.X + profile.Segments[i].Dx, cursor.Y + profile.Segments[i].Dy);
                    datum = cursor;
                }
                // Each centre is datum + offset + grid step; with X = 10, Dx = 20 and ix = 2 it
                // sits 50 along X from the datum.
                expected.Add(new(P(datum.X + g.X + ix * g.Dx, datum.Y + g.Y + iy * g.Dy), g.D / 2, "1轮廓实线层", true));
            }
        // A thread hole is drawn as its minor-diameter circle, taken as 0.85 of the nominal
        // radius, so M10 expects radius 4.25.
        var bodies = expected.Zip(groups, (h, g) => (h, g)).SelectMany(x =>
        {
            var list = new List<(CadPoint, double, string)>
            {
                (x.h.Center, x.g.Kind == "thread" ? 0.85 * x.g.D / 2 : x.h.Radius,
                    x.g.Kind == "thread" ? $"M{x.g.D:0.###}螺纹孔的小径粗实线圆" : $"Ø{x.h.Radius * 2:0.###}孔")
            };
            // Counterbores and countersinks add a second concentric full circle of radius Cd/2.
            if (x.g.Kind is "counterbore" or "countersink" && x.g.Cd is { } cd)
                list.Add((x.h.Center, cd / 2, $"Ø{x.g.D:0.###}{(x.g.Kind == "counterbore" ? "沉孔" : "沉头孔")}的Ø{cd:0.###}{(x.g.Kind == "counterbore" ? "沉孔" : "锥口")}圆"));
            return list;
        }).ToArray();
        var circles = curves.Where(curve => curve.FullCircle).ToArray();
        // The number of full circles must match exactly, so an extra circle fails here even when
        // every expected circle is present.
        if (circles.Length != bodies.Length)
            return Fail($"板面视图通孔/沉孔/螺纹孔类整圆应有{bodies.Length}个，实际有{circles.Length}个");
        foreach (var body in bodies)
        {
            count++;
            if (!circles.Any(curve => curve.Layer == "1轮廓实线层" && Math.Abs(curve.Radius - body.Item2) < 1e-6
                && Math.Abs(curve.Center.X - body.Item1.X) < 1e-6 && Math.Abs(curve.Center.Y - body.Item1.Y) < 1e-6))
                return Fail($"缺少{body.Item3}或其中心位置错误");
        }
        // Each thread also needs a thin-layer arc at the nominal radius with a sweep between 1.3π
        // and 1.7π, around the three-quarter turn of 1.5π.
        foreach (var threaded in (from h in expected.Zip(groups) where h.Second.Kind == "thread" select h))
        {
            count++;
            if ((profileEdges ?? Array.Empty<PlateObservedEdge>()).Any(e => e.Layer == "2细线层"
                && e.Center is { } c && Math.Abs(c.X - threaded.First.Center.X) < 1e-6
                && Math.Abs(c.Y - threaded.First.Center.Y) < 1e-6
                && Math.Abs(e.Radius - threaded.Second.D / 2) < 1e-6
                && e.Sweep > 1.3 * Math.PI && e.Sweep < 1.7 * Math.PI))
                continue;
            return Fail($"M{threaded.Second.D:0.###}螺纹孔缺少约3/4圈的大径细实线圆弧");
        }
        // slots keeps the end centres and half width of every slot instance for the later
        // dimension checks.
        var slots = new List<(CadPoint P1, CadPoint P2, double Q, PlateSlot Slot)>();
        foreach (var slot in p.Slots ?? Array.Empty<PlateSlot>())
            for (int ix = 0; ix < slot.Nx; ix++) for (int iy = 0; iy < slot.Ny; iy++)
            {
                double x = slot.X + ix * slot.Dx, y = slot.Y + iy * slot.Dy, h = slot.Length / 2, q = slot.Width / 2;
                // Angle 90 makes the slot vertical, and every other angle is treated as
                // horizontal; a and b are the end-arc centres, Length apart.
                CadPoint a = slot.Angle == 90 ? P(x, y - h) : P(x - h, y);
                CadPoint b = slot.Angle == 90 ? P(x, y + h) : P(x + h, y);
                slots.Add((a, b, q, slot));
                count++;
                // Each end needs a contour-layer semicircle with sweep π and radius equal to half
                // the width.
                foreach (var end in new[] { a, b }) if (!(profileEdges ?? Array.Empty<PlateObservedEdge>()).Any(e => e.Layer == "1轮廓实线层"
                    && e.Center is { } c && Math.Abs(c.X - end.X) < 1e-6
                    && Math.Abs(c.Y - end.Y) < 1e-6
                    && Math.Abs(e.Radius - q) < 1e-6
                    && Math.Abs(e.Sweep - Math.PI) < 1e-6)) return Fail($"腰形孔({x:0.###},{y:0.###})缺少R{q:0.###}半圆端");
                // The two straight sides are offset by half the width perpendicular to the slot
                // axis.
                double dnx = slot.Angle == 90 ? q : 0, dny = slot.Angle == 90 ? 0 : q;
                if (!FeatureCoverage.Covers(new(a.X - dnx, a.Y - dny), new(b.X - dnx, b.Y - dny), lines, "1轮廓实线层")
                    || !FeatureCoverage.Covers(new(a.X + dnx, a.Y + dny), new(b.X + dnx, b.Y + dny), lines, "1轮廓实线层"))
                    return Fail($"腰形孔({x:0.###},{y:0.###})缺少直边");
            }
        // Each hole's left and right extremes must cross the thickness view as hidden-layer lines.
        // For profiled or chamfered plates a solid line at the same X is also accepted, and this
        // loop adds nothing to count.
        foreach (var h in expected)
        {
            var hiddenX = p.T <= 0 ? Array.Empty<double>()
                : new[] { h.Center.X - h.Radius, h.Center.X + h.Radius };
            foreach (var hx in hiddenX) if (!FeatureCoverage.Covers(new(hx, frontBottom), new(hx, frontBottom + p.T), lines, "4虚线层")
                && !((p.Profile != null || p.C > 0) && FeatureCoverage.Covers(new(hx, frontBottom), new(hx, frontBottom + p.T), lines, "1轮廓实线层")))
                return Fail("通孔在厚度视图中的隐藏轮廓缺失");
        }
        // These are the four edges of the W × T thickness-view rectangle whose lower edge lies at
        // frontBottom.
        foreach (var f in p.T <= 0 ? Array.Empty<(CadPoint A, CadPoint B)>() : new (CadPoint A, CadPoint B)[]
        { (new CadPoint(origin.X, frontBottom), new CadPoint(origin.X + p.W, frontBottom)),
            (new CadPoint(origin.X, frontBottom + p.T), new CadPoint(origin.X + p.W, frontBottom + p.T)),
            (new CadPoint(origin.X, frontBottom), new CadPoint(origin.X, frontBottom + p.T)),
            (new CadPoint(origin.X + p.W, frontBottom), new CadPoint(origin.X + p.W, frontBottom + p.T)) })
            if (!FeatureCoverage.Covers(f.A, f.B, lines, "1轮廓实线层")) return Fail("厚度视图的长或厚轮廓缺失");
        if (p.Dimensions)
        {
            static bool Same(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
            // Linear requires a linear dimension on the annotation layer whose start and end match
            // a and b in that order and whose measurement equals value.
            bool Linear(double value, CadPoint a, CadPoint b) => dimensions.Any(d => d.Kind == "linear"
                && d.Layer == "7标注层" && d.Start is { } s0 && d.End is { } s1 && Same(s0, a) && Same(s1, b)
                && Math.Abs(d.Measurement - value) < 1e-6);
            foreach (var g in (p.Holes ?? Array.Empty<PlateHoleGroup>()).Where(g => g.Kind != "through"))
            {
                count++;
                // Threads need "M" plus the nominal size, and counterbores or countersinks need a
                // symbol code plus "%%c" and Cd. Invariant formatting keeps '.' as the decimal
                // separator, so D = 8 gives "M8".
                string[] wanted = g.Kind == "thread"
                    ? new[] { "M" + g.D.ToString("0.###", CultureInfo.InvariantCulture) }
                    : new[] { g.Kind == "counterbore" ? "{\\Fgdt;v}" : "{\\Fgdt;w}", "%%c" + g.Cd.Value.ToString("0.###", CultureInfo.InvariantCulture) };
                if (!dimensions.Any(d => d.Diameter && Math.Abs(d.Measurement - g.D) < 1e-6
                    && wanted.All(w => d.Text?.Contains(w, StringComparison.Ordinal) == true)))
                    return Fail(g.Kind == "thread" ? $"M{g.D:0.###}螺纹孔缺少螺纹标注" : $"Ø{g.D:0.###}{(g.Kind == "counterbore" ? "沉孔" : "沉头孔")}缺少Ø{g.Cd:0.###}的标注");
            }
            // Slots are grouped by length, width and angle, and each group needs one end-radius
            // dimension and one centre-distance dimension referencing the end centres of any slot
            // in the group.
            foreach (var group in slots.GroupBy(s => (s.Slot.Length, s.Slot.Width, s.Slot.Angle)))
            {
                count++;
                if (!dimensions.Any(d => d.Kind == "radius" && Math.Abs(d.Measurement
                    - group.First().Q) < 1e-6)) return Fail($"腰形孔缺少R{group.First().Q:0.###}端部半径标注");
                if (!dimensions.Any(d => d.Kind == "linear" && Math.Abs(d.Measurement - group.Key.Length) < 1e-6
                    && d.Start is { } s0 && d.End is { } s1 && group.Any(x => Math.Abs(s0.X - x.P1.X) < 1e-6
                    && Math.Abs(s0.Y - x.P1.Y) < 1e-6 && Math.Abs(s1.X - x.P2.X) < 1e-6
                    && Math.Abs(s1.Y - x.P2.Y) < 1e-6)))
                    return Fail($"腰形孔缺少两端圆心距{group.Key.Length:0.###}的尺寸");
            }
            if (p.Profile != null || p.C > 0)
            {
                // With a thickness view, the width is measured along that view's top edge and the
                // thickness along its right edge; otherwise the width spans the top outline points
                // at x = 0 and x = W.
                bool ok = p.T > 0
                    ? Linear(p.W, new(origin.X, frontBottom + p.T), new(origin.X + p.W, frontBottom + p.T))
                        && Linear(p.T, new(origin.X + p.W, frontBottom), new(origin.X + p.W, frontBottom + p.T))
                    : Linear(p.W, TopAt(0), TopAt(p.W));
                if (!ok || !Linear(p.H, origin, P(0, p.H)))
                    return Fail("外形长宽厚尺寸缺失、引用位置错误或图层错误");
                if (p.C > 0 && (!Linear(p.C, origin, P(p.C, 0)) || !Linear(p.C, origin, P(0, p.C))))
                    return Fail($"缺少C{p.C:0.###}倒角的等距尺寸引用");
                // X positions form a chain over the distinct sorted centre X values, each measured
                // from the previous point to the lowest centre at that X. Centres at plate x 10
                // and 30 need dimensions of 10 from origin and then 20.
                CadPoint cursor = origin;
                CadPoint[] centers = expected.Select(e => e.Center).Concat(
                    slots.Select(s => new CadPoint((s.P1.X + s.P2.X) / 2, (s.P1.Y + s.P2.Y) / 2))).ToArray();
                foreach (double x in centers.Select(h => h.X).Distinct().Order())
                {
                    var best = centers.Where(h => h.X == x).MinBy(h => h.Y);
                    if (!Linear(x - cursor.X, cursor, best)) return Fail($"缺少孔位X={x-origin.X:0.###}mm定位尺寸");
                    cursor = best;
                }
                // The Y chain starts at the bottom-right corner and, for each distinct Y, moves to
                // the rightmost centre at that height.
                cursor = P(p.W, 0);
                foreach (double y in centers.Select(h => h.Y).Distinct().Order())
                {
                    var best = centers.Where(h => h.Y == y).MaxBy(h => h.X);
                    if (!Linear(y - cursor.Y, cursor, best)) return Fail($"缺少孔位Y={y-origin.Y:0.###}mm定位尺寸");
                    cursor = best;
                }
                // Each distinct hole radius needs one diameter dimension whose reference-point
                // midpoint is the centre of its lowest, then leftmost, hole.
                foreach (var box in expected.GroupBy(h => h.Radius))
                {
                    var hole = box.OrderBy(h => h.Center.Y).ThenBy(h => h.Center.X).First();
                    if (!dimensions.Any(d => d.Kind == "diameter" && d.Layer == "7标注层"
                        && d.Start is { } s0 && d.End is { } s1 && Same(new((s0.X + s1.X) / 2, (s0.Y + s1.Y) / 2), hole.Center)
                        && Math.Abs(d.Measurement - hole.Radius * 2) < 1e-6)) return Fail($"缺少引用真实Ø{hole.Radius*2:0.###}通孔的直径标注");
                }
            }
            // Plate sizes only need any non-diameter dimension with that measurement, whatever its
            // position or layer.
            double[] allLengthDims = p.T > 0 ? new[] { p.W, p.H, p.T } : new[] { p.W, p.H };
            foreach (var value in allLengthDims)
            {
                count++;
                if (!dimensions.Any(d => !d.Diameter && Math.Abs(d.Measurement - value) < 1e-6))
                    return Fail($"缺少板件尺寸 {value:0.###}");
            }
            foreach (double diameter in expected.Select(hole => hole.Radius * 2).Distinct())
            {
                count++;
                if (!dimensions.Any(note => note.Diameter && Math.Abs(note.Measurement - diameter) < 1e-6))
                    return Fail($"缺少 Ø{diameter:0.###} 孔径标注");
            }
            foreach (var group in (p.Holes ?? Array.Empty<PlateHoleGroup>()).Where(g => g.Kind != "through"))
            {
                count++;
                // The text produced by ToleranceText for the group must appear in a diameter
                // dimension measuring D.
                var tolerance = PlateDrawingTools.ToleranceText(group);
                if (!dimensions.Any(note => note.Diameter && Math.Abs(note.Measurement - group.D) < 1e-6
                    && note.Text?.Contains(tolerance, StringComparison.Ordinal) == true))
                    return Fail($"Ø{group.D:0.###} 孔径标注缺少公差 {group.Fit ?? "上下偏差"}");
            }
        }
        // Reaching this line means every stage passed, and count holds the total number of
        // features checked.
        return new(true, "特征完整性核验通过。", count);
    }
}
