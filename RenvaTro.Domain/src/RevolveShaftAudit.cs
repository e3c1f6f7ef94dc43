/*
 * Audits a generated turned-shaft drawing against its parameters and returns a failed
 * FeatureAuditResult with a reason at the first missing element. Every expected element is
 * described in shaft-local coordinates, where x is the axial station from the left end and y is
 * the signed radial offset, and then mapped into drawing space by Project. The checks run in a
 * fixed order: radial lines at diameter steps, end chamfers, bore steps and per-segment diameter
 * dimensions; then the chamfer note and corner chamfers and fillets; then keyway edges, ends and
 * dimensions. The check counter is shared by every branch, so failed results also report how many
 * checks were started.
 */
namespace RenvaTro.Domain;

using System.Linq;

/// <summary>生成事务关闭前的轴类专项制图审计。</summary>
public static class RevolveShaftAudit
{
    /// <summary>判断交付结果能否真实表达每段直径、轴肩和端部倒角。</summary>
    public static FeatureAuditResult Check(
        RevolveDrawingArguments p, CadPoint origin, bool stacked, double scale,
        IReadOnlyList<FrameLine> actual, IReadOnlyList<FeatureDimension> dimensions,
        IReadOnlyList<RevolveArc>? arcs, IReadOnlyList<string>? technical)
    {
        // Incremented before each check; Fail captures the variable, so a failure reports the
        // count reached at that moment.
        int count = 0;
        bool section = RevolveViews.IsSection(p);
        FeatureAuditResult Fail(string text)
            => new(false, $"制图表达核验未通过：{text}；本次事务未提交。", count);
        // When stacked, the shaft axis is drawn vertically: local (10, 5) maps to (origin.X - 5,
        // origin.Y + 10) instead of (origin.X + 10, origin.Y + 5).
        CadPoint Project(double x, double y) => stacked
            ? new CadPoint(origin.X - y, origin.Y + x)
            : new CadPoint(origin.X + x, origin.Y + y);
        // Inverse of Project for the axial coordinate only; it recovers a point's station along
        // the shaft.
        double Station(CadPoint u) => stacked ? u.Y - origin.Y : u.X - origin.X;
        bool Line(double x, double low, double high, string layer = "1轮廓实线层")
            => FeatureCoverage.Covers(Project(x, low), Project(x, high), actual, layer);
        // Builds the radial intervals that must be solid at a station, subtracts every void, then
        // requires each remaining piece to be covered by a drawn line. In a section view the band
        // between -step and step is skipped; in a full view the interval runs from -radius to
        // radius.
        bool RadialLines(double station, double radius, double bore, double step = 0.0)
        {
            var outer = section
                ? new List<(double Low, double High)> {(step, radius), (-radius, -step)}
                : new List<(double Low, double High)> {(-radius, radius)};
            var voids = new List<(double Low, double High)>();
            // The bore and any bore-key floor are voids only in section views, because they are
            // not cut open in a full view.
            if (section && bore > 0.0) voids.Add((-bore, bore));
            if (section && bore > 0.0 && RevolveBoreKeys.Resolve(p) is { } bottleneck)
                voids.Add((bore, bottleneck.Floor));
            if (section)
                foreach (var sleeve in RevolveRecesses.OpenAt(p, station))
                {
                    voids.Add(sleeve);
                    // Each sleeve void is mirrored onto the negative side of the axis.
                    voids.Add((-sleeve.High, -sleeve.Low));
                }
            if (section && RevolveHoles.Advanced(p.BoltCircle)
                && RevolveHoles.VoidAround(p, station) is var margin and > 0.0)
            {
                double center = p.BoltCircle.Pcd / 2.0;
                voids.Add((center - margin, center + margin));
                // A mirrored hole void is added only for an even hole count, where a second hole
                // lies opposite the first.
                if (p.BoltCircle.N % 2 == 0) voids.Add((-center - margin, -center + margin));
            }
            else if (section && p.BoltCircle?.D is { } holeWidth
                && p.Segments.TakeWhile(s => s.D > p.BoltCircle.Pcd + holeWidth)
                    .Sum(s => s.L) >= station - 1e-6)
            {
                voids.Add(((p.BoltCircle.Pcd - holeWidth) / 2.0, (p.BoltCircle.Pcd + holeWidth) / 2.0));
                if (p.BoltCircle.N % 2 == 0)
                    voids.Add((-(p.BoltCircle.Pcd + holeWidth) / 2.0, -(p.BoltCircle.Pcd - holeWidth) / 2.0));
            }
            if (!section)
                foreach (var key in p.Keyways ?? Array.Empty<RevolveKeyway>())
                {
                    // The keyway start station is the length of all earlier segments plus its
                    // offset inside its own segment.
                    double first = p.Segments.Take(key.Segment).Sum(s => s.L) + key.From;
                    if (station >= first - 1e-6 && station <= first + key.L + 1e-6)
                        voids.Add((-key.W / 2.0, key.W / 2.0));
                }
            foreach (var hole in voids)
                outer = outer.SelectMany(b => new (double Low, double High)[] {(b.Low, Math.Min(b.High, hole.Low)), (Math.Max(b.Low, hole.High), b.High)})
                    .Where(b => b.High - b.Low > 1e-6).ToList();
            return outer.All(b => Line(station, b.Low, b.High));
        }

        double total = p.Segments.Sum(s => s.L);
        double x = 0.0;
        for (int i = 0; i < p.Segments.Length; i++)
        {
            // 每个直径段必须由本段自己的真实线和独立尺寸共同证明，不能由相邻段混淆。
            var segment = p.Segments[i];
            double radius = segment.D / 2.0;
            // A shoulder exists only where the diameter changes. Example: Ø40 then Ø30 with no
            // taper or drop gives radius 20 and step 15, so a section view needs lines over (15,
            // 20) and (-20, -15).
            if (i > 0 && segment.D != p.Segments[i - 1].D)
            {
                ++count;
                var (taper, drop) = RevolveEdges.Shoulder(p, i);
                double previous = p.Segments[i - 1].D;
                if (!RadialLines(x, Math.Max(segment.D, previous) / 2.0 - taper,
                        Math.Min(segment.Bore, p.Segments[i - 1].Bore) / 2.0,
                        Math.Min(segment.D, previous) / 2.0 + drop))
                    return Fail($"轴向视图缺少第{i}/{i + 1}段轴肩贯穿投影线（Ø{p.Segments[i - 1].D}/Ø{segment.D}）");
            }
            if (!section)
            {
                // End chamfer sizes are checked only on the first and last segments, at stations
                // left and total - right.
                double left = RevolveEdges.EndChamfer(p, false);
                double right = RevolveEdges.EndChamfer(p, true);
                if (i == 0 && left > 0.0)
                {
                    ++count;
                    if (!RadialLines(left, radius, segment.Bore / 2.0))
                        return Fail("轴向视图缺少左端倒角结束处投影线");
                }
                if (i == p.Segments.Length - 1 && right > 0.0)
                {
                    ++count;
                    if (!RadialLines(total - right, radius, segment.Bore / 2.0))
                        return Fail("轴向视图缺少右端倒角起始处投影线");
                }
            }
            if (!section && i > 0 && segment.Bore != p.Segments[i - 1].Bore)
            {
                double half = Math.Max(segment.Bore, p.Segments[i - 1].Bore) / 2.0;
                ++count;
                // The dashed line spans the larger of the two bores at the step.
                if (!Line(x, -half, half, "4虚线层"))
                    return Fail($"第{i}/{i + 1}段内孔台阶缺少虚线投影");
            }
            if (p.Dimensions)
            {
                // 不能因为短轴范围内出现过同 D 尺寸而跳过后续段；每段都要真正出现
                // 本段直径和覆盖本段长度的尺寸，且这两者必须来自同一实体。
                if (dimensions.Any(d => d.Diameter && d.Layer == "7标注层"))
                {
                    ++count;
                    double segmentFrom = x;
                    double segmentTo = x + segment.L;
                    bool OwnsSegment(FeatureDimension d)
                    {
                        if (d.Start is not { } start) return false;
                        double station = stacked ? start.Y - origin.Y : start.X - origin.X;
                        // The dimension's start must lie on a station inside this segment. For
                        // lengths 30 and 40, the second segment accepts stations from 30 to 70.
                        if (station < segmentFrom - 1e-6 || station > segmentTo + 1e-6) return false;
                        CadPoint low = Project(station, -radius);
                        CadPoint high = Project(station, radius);
                        // Both endpoints must sit exactly on the projected outline at ±radius, in
                        // either order.
                        return Same(d.Start, low) && Same(d.End, high)
                            || Same(d.Start, high) && Same(d.End, low);
                    }
                    if (!dimensions.Any(d => d.Diameter
                        && Math.Abs(d.Measurement - segment.D) < 1e-6
                        && OwnsSegment(d)))
                        return Fail($"轴向视图第{i + 1}段缺少本段 Ø{segment.D} 尺寸，不能由其他同径段代替");
                }
            }
            x += segment.L;
        }

        // The note is searched as a substring, and only when a technical list is supplied and
        // exact requirements are off.
        if (p.Dimensions && RevolveEdges.DefaultChamferNote(p) is { } chamferNote
            && !p.ExactTechnicalRequirements
            && technical is not null)
        {
            bool Contains(string t) => t.Contains(chamferNote);
            if (!technical.Any(Contains)) return Fail("缺少两端倒角尺寸说明");
        }

        foreach (var corner in RevolveEdges.Corners(p))
        {
            string location = $"第{corner.Edge.Segment + 1}段{(corner.Edge.Side == "right" ? "右" : "左")}侧{RevolveEdges.Label(corner.Edge)}";
            // Each corner is checked on both sides of the axis, -1 and +1.
            foreach (double side in new[] {-1.0, 1.0})
            {
                ++count;
                // 真倒角只有一条斜边，不能被矩形四线或竖向投影线伪装。
                var (from, to) = RevolveEdges.Ends(corner, side);
                if (corner.Edge.Kind == "chamfer")
                {
                    // A chamfer counts only as one covered line between its two end points.
                    if (!FeatureCoverage.Covers(Project(from.X, from.Y),
                        Project(to.X, to.Y), actual))
                        return Fail($"轴向视图缺少{location}倒角轮廓");
                }
                else if (arcs is not null)
                {
                    CadPoint center = RevolveEdges.FilletCenter(corner, side);
                    var actualCenter = Project(center.X, center.Y);
                    // A fillet needs an arc at the projected center whose radius equals the edge
                    // size. It is skipped when no arcs are supplied.
                    if (!arcs.Any(a => Same(a.Center, actualCenter)
                        && Math.Abs(a.Radius - corner.Edge.Size) < 1e-6))
                        return Fail($"轴向视图缺少{location}圆角圆弧");
                }
            }
            if (!section && corner.Convex && !corner.End && corner.Edge.Kind == "chamfer")
            {
                var segment = p.Segments[corner.Edge.Segment];
                ++count;
                // For an inner convex chamfer, the radial projection line sits one chamfer size
                // inward from the corner station.
                if (!RadialLines(corner.X + corner.Inward * corner.Edge.Size,
                        segment.D / 2.0, segment.Bore / 2.0))
                    return Fail($"轴向视图缺少{location}倒角投影线");
            }
        }

        if (!section && arcs is not null)
            foreach (var key in p.Keyways ?? Array.Empty<RevolveKeyway>())
            {
                // 闭口槽端是真实 180° 外轮廓圆弧。
                double first = p.Segments.Take(key.Segment).Sum(s => s.L) + key.From;
                double last = first + key.L;
                double half = key.W / 2.0;
                // An end is open only for a non-closed keyway that touches the shaft's left or
                // right end face.
                bool leftEnd = key.Type != "closed" && key.Segment == 0 && key.From == 0;
                bool rightEnd = key.Type != "closed" && key.Segment == p.Segments.Length - 1
                    && Math.Abs(last - total) < 1e-6;
                // Closed ends are trimmed by half the width because the semicircle takes that
                // length. Example: first 10, L 30, W 8 gives straight edges from 14 to 36.
                double start = first + (leftEnd ? 0.0 : half);
                double finish = last - (rightEnd ? 0.0 : half);
                foreach (double side in new[] {-1.0, 1.0})
                    if (finish - start > 1e-6
                        && !FeatureCoverage.Covers(Project(start, side * half), Project(finish, side * half), actual))
                        return Fail($"第{key.Segment + 1}段键槽直边缺失");
                ++count;
                bool Semi(double x, double start)
                {
                    CadPoint center = Project(x, 0.0);
                    // When stacked, every expected angle rotates by π/2, matching Project.
                    double rotation = stacked ? Math.PI / 2 : 0.0;
                    return arcs.Any(a => Same(a.Center, center) && Math.Abs(a.Radius - half) < 1e-6
                        && a.Layer == "1轮廓实线层"
                        && Math.Abs(Normalize(a.StartAngle) - Normalize(start + rotation)) < 1e-6
                        && Math.Abs(Normalize(a.EndAngle - a.StartAngle) - Math.PI) < 1e-6);
                }
                if (!leftEnd && !Semi(start, Math.PI / 2) || !rightEnd && !Semi(finish, -Math.PI / 2))
                    return Fail($"第{key.Segment + 1}段键槽缺少正确方向的真实半圆槽端");
                // 每个槽端单独核验：开口端必须有端面交线，闭口端不得画成直线。
                foreach (var (end, open, location) in new (double X, bool Open, string Label)[] {(first, leftEnd, "左"), (last, rightEnd, "右")})
                {
                    // An open end needs a line across the slot at the end station; a closed end
                    // must not have one.
                    bool drawn = FeatureCoverage.Covers(Project(end, -half), Project(end, half), actual);
                    ++count;
                    if (open && !drawn)
                        return Fail($"轴向主视图缺少{location}端开口键槽槽底与端面交线（槽宽{key.W}、深{key.Depth}，未切穿轴体）");
                    if (!open && drawn)
                        return Fail("键槽圆弧端部被错误画成矩形直线");
                }
                if (p.Dimensions && dimensions.Any(d => d.Layer == "7标注层"))
                {
                    // Example: D 40 and scale 1 give a height of 32, so outside length dimensions
                    // must sit at least 32 from the axis.
                    double height = p.Segments[key.Segment].D / 2.0 + 12.0 * scale;
                    bool Has(double from, double to, bool inside = false)
                        => dimensions.Any(d => !d.Diameter
                            && Math.Abs(d.Measurement - (to - from)) < 1e-6
                            && d.Position is { } position
                            && (!inside
                                ? (stacked ? origin.X - position.X : position.Y - origin.Y) > height - 1e-6
                                : (stacked ? origin.X - position.X : position.Y - origin.Y) is var keywayHeight
                                    && keywayHeight > half - 1e-6
                                    && keywayHeight < p.Segments[key.Segment].D / 2.0 + 1e-6)
                            && d.Start is { } a
                            && d.End is { } b
                            && (Math.Abs(Station(a) - from) < 1e-6 && Math.Abs(Station(b) - to) < 1e-6
                                || Math.Abs(Station(a) - to) < 1e-6 && Math.Abs(Station(b) - from) < 1e-6));
                    if (!Has(first, last) && !Has(first, last, inside: true))
                        return Fail("键槽缺少总长度尺寸");
                    if (!leftEnd && !rightEnd && key.LocateFromPartLeft && first > 1e-6)
                    {
                        // 定位尺寸的测量基准是整轴的真实左端 X=0。
                        var datum = Project(0.0, half);
                        // Both endpoints lie on the slot edge line at +half, from the left end
                        // face to the slot start.
                        var slot = Project(first, half);
                        ++count;
                        if (!dimensions.Any(d => !d.Diameter && d.Layer == "7标注层"
                            && Math.Abs(d.Measurement - first) < 1e-6
                            && (Same(d.Start, datum) && Same(d.End, slot)
                                || Same(d.Start, slot) && Same(d.End, datum))))
                            return Fail($"轴向外形第{key.Segment + 1}段封闭键槽缺少从整轴左端量起的 {first:0.###} mm 定位尺寸");
                    }
                    else if (!leftEnd && !rightEnd && key.From > 0 && !Has(first - key.From, first))
                        return Fail("封闭键槽缺少轴向位置尺寸");
                }
            }

        return new FeatureAuditResult(true, "轴类制图表达核验通过。", count);
    }

    /// <summary>
    /// A missing first point never matches; both coordinates must agree within 1e-6.
    /// </summary>
    static bool Same(CadPoint? first, CadPoint second)
        => first is { } a && Math.Abs(a.X - second.X) < 1e-6 && Math.Abs(a.Y - second.Y) < 1e-6;

    /// <summary>
    /// Brings any angle into [0, 2π); for example, -π/2 becomes 3π/2.
    /// </summary>
    static double Normalize(double a) => ((a % (Math.PI * 2)) + Math.PI * 2) % (Math.PI * 2);
}
