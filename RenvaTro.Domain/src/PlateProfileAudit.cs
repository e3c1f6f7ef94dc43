/*
 * Verifies a plate drawing against its custom closed outline, and returns the first failure it
 * finds or a pass with a count of matched items. Each outline segment is walked in order and
 * paired with an unused observed edge on the outline layer, and its start and end tangents and
 * turns are recorded. From these the code finds the corners and silhouette points whose x
 * positions must appear as vertical lines in the thickness view. When dimensions are requested, it
 * then checks radius and position dimensions.
 */
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Domain;

public static class PlateProfileAudit
{
    public static FeatureAuditResult Check(PlateDrawingArguments p, CadPoint origin, double frontBottom, IReadOnlyList<PlateObservedEdge> actual, IReadOnlyList<FrameLine> lines, IReadOnlyList<FeatureDimension> dimensions)
    {
        var profile = p.Profile;
        // A plate without a profile passes with a count of zero.
        if (profile is null) return new(true, "无自定义轮廓。", 0);
        int count = 0;
        var first = new CadPoint(origin.X + profile.Start.X, origin.Y + profile.Start.Y);
        // Captures count, so a failure reports how many items matched before it.
        FeatureAuditResult Fail(string message) => new(false, "特征完整性核验未通过：" + message + "；本次事务未提交。", count);
        static bool Near(CadPoint a, CadPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) < 1e-6;
        var vertices = new List<CadPoint>();
        var tangents = new List<(CadPoint In, CadPoint Out)>();
        var turns = new List<double>();
        var pieces = new List<(CadPoint S, CadPoint E, CadPoint? Center, double R, double Turn)>();
        var matchedActual = new HashSet<int>();
        var segments = profile.Segments.ToList();
        if (profile.CloseWithLine)
        {
            var end = profile.Start;
            foreach (var segment in profile.Segments) end = new CadPoint(end.X + segment.Dx, end.Y + segment.Dy);
            // The closing segment runs from the summed end point back to Start, so the loop below
            // always returns to its first vertex.
            segments.Add(new PathSegment(profile.Start.X - end.X, profile.Start.Y - end.Y, null, false, false));
        }
        foreach (var (segment, index) in segments.Select((s, i) => (s, i)))
        {
            vertices.Add(first);
            var target = new CadPoint(first.X + segment.Dx, first.Y + segment.Dy);
            // Sweep comes from the chord; for example, chord 10 and radius 10 give 2·asin(0.5) =
            // π/3.
            double chord = Math.Sqrt(segment.Dx * segment.Dx + segment.Dy * segment.Dy), sweep = segment.Radius is { } radius ? 2 * Math.Asin(chord / (2 * radius)) : 0;
            if (segment.LargeArc) sweep = 2 * Math.PI - sweep;
            if (segment.Clockwise) sweep = -sweep;
            double heading = Math.Atan2(segment.Dy, segment.Dx);
            // Unit tangents at the segment's start and end are the chord heading rotated back and
            // forward by half the sweep.
            tangents.Add((new CadPoint(Math.Cos(heading - sweep / 2), Math.Sin(heading - sweep / 2)), new CadPoint(Math.Cos(heading + sweep / 2), Math.Sin(heading + sweep / 2))));
            if (sweep != 0) turns.Add(sweep);
            if (segment.Radius is { } r)
            {
                // For the π/3 example with Dx=10, Dy=0, bulge is tan(π/12)≈0.268 and offset≈0.866,
                // so the center sits 8.66 left of the chord midpoint, which is sqrt(10²−5²).
                double bulge = Math.Tan(sweep / 4), offset = (1 - bulge * bulge) / (4 * bulge);
                pieces.Add((first, target, new CadPoint((first.X + target.X) / 2 - segment.Dy * offset, (first.Y + target.Y) / 2 + segment.Dx * offset), r, sweep));
            }
            else
            {
                pieces.Add((first, target, null, 0, 0));
            }
            int matched = -1;
            for (int i = 0; i < actual.Count; i++)
            {
                // Each observed edge can satisfy at most one segment, so duplicated outline
                // segments need duplicated edges.
                if (matchedActual.Contains(i)) continue;
                var edge = actual[i];
                if (edge.Layer != "1轮廓实线层") continue;
                if (segment.Radius is { } arcRadius)
                {
                    // Observed arcs are compared with start and end swapped for clockwise
                    // segments, and sweep by magnitude only.
                    bool correctPair = edge.Center is not null && Math.Abs(edge.Radius - arcRadius) <= 1e-6
                        && Math.Abs(edge.Sweep - Math.Abs(sweep)) <= 1e-7
                        && Near(edge.Start, segment.Clockwise ? target : first) && Near(edge.End, segment.Clockwise ? first : target);
                    if (!correctPair)
                        continue;
                    double bulge = Math.Tan(sweep / 4), offset = (1 - bulge * bulge) / (4 * bulge);
                    var expectedCenter = new CadPoint((first.X + target.X) / 2 - segment.Dy * offset, (first.Y + target.Y) / 2 + segment.Dx * offset);
                    if (edge.Center is null || !Near(edge.Center.Value, expectedCenter)) continue;
                }
                else if (edge.Center is not null || !(Near(edge.Start, first) && Near(edge.End, target) || Near(edge.Start, target) && Near(edge.End, first))) continue;
                matched = i;
                break;
            }
            if (matched < 0) return Fail($"板面视图缺少第{index + 1}段{(segment.Radius is { } bad ? $"R{bad:0.###}圆弧" : "轮廓直线")}或端点/图层错误");
            matchedActual.Add(matched);
            count++;
            first = target;
        }
        // The summed segments must land back on the first vertex.
        if (!Near(first, vertices[0])) return Fail("原始闭合轮廓的末端不一致");
        for (int index = 0; index < tangents.Count; index++)
        {
            var incoming = tangents[index].Out; var outgoing = tangents[(index + 1) % tangents.Count].In;
            // The cross product of one segment's end tangent and the next segment's start tangent
            // adds the sign of each real corner to the arc turns.
            double z = incoming.X * outgoing.Y - incoming.Y * outgoing.X; if (Math.Abs(z) > 1e-8) turns.Add(z);
        }
        // Mixed signs mean the outline turns both ways, which switches the visibility tests below
        // to HasConvex.
        double sign = Math.Sign(turns.First()); bool mixedTurns = turns.Select(Math.Sign).Distinct().Count() > 1;
        // True when some outline piece crosses the vertical through v strictly below it. Straight
        // pieces are intersected directly. For arcs, the vertical is intersected with the circle,
        // and a hit counts only if its angle lies within the arc's sweep, measured from the start
        // in the turn direction.
        bool HasConvex(CadPoint v)
            => pieces.Any(piece =>
            {
                CadPoint center;
                if (piece.Center is { } explicitCenter)
                    center = explicitCenter;
                else
                {
                    double deltaX = piece.E.X - piece.S.X;
                    if (Math.Abs(deltaX) < 1e-12)
                        return Math.Abs(piece.S.X - v.X) < 1e-6 && Math.Min(piece.S.Y, piece.E.Y) < v.Y - 1e-6;
                    double ratio = (v.X - piece.S.X) / deltaX;
                    return ratio >= -1e-9 && ratio <= 1 + 1e-9 && piece.S.Y + ratio * (piece.E.Y - piece.S.Y) < v.Y - 1e-6;
                }
                double rhs = piece.R * piece.R - (v.X - center.X) * (v.X - center.X);
                if (rhs < 0) return false;
                foreach (double y in new[] { center.Y + Math.Sqrt(rhs), center.Y - Math.Sqrt(rhs) })
                {
                    if (y >= v.Y - 1e-6) continue;
                    double a = Math.Atan2(piece.S.Y - center.Y, piece.S.X - center.X);
                    double b = Math.Atan2(y - center.Y, v.X - center.X);
                    double delta = piece.Turn > 0 ? b - a : a - b;
                    delta %= 2 * Math.PI;
                    if (delta < 0) delta += 2 * Math.PI;
                    if (delta <= Math.Abs(piece.Turn) + 1e-9) return true;
                }
                return false;
            });
        // True at a real corner, where the incoming and outgoing directions differ; at a 90°
        // corner the dot product is 0, and a tangent joint gives 1.
        bool Reflex(int i) { var t = tangents[(i + vertices.Count - 1) % vertices.Count].Out; var u = tangents[i].In; return t.X * u.X + t.Y * u.Y <= 0.99999999; }
        var candidates = new List<(double X, bool Hidden)>();
        for (int i = 0; i < vertices.Count && p.T > 0; i++)
        {
            var v = vertices[i];
            double x = v.X - origin.X;
            // Only points strictly inside the plate width produce thickness-view lines.
            if (x < 1e-6 || x > p.W - 1e-6) continue;
            var backTurn = tangents[(i + vertices.Count - 1) % vertices.Count].Out;
            var frontTurn = tangents[i].In;
            if (!Reflex(i)) continue;
            candidates.Add((v.X, mixedTurns ? !HasConvex(v) : sign * backTurn.X > 1e-8 || sign * frontTurn.X > 1e-8));
        }
        if (mixedTurns && p.T > 0)
            foreach (var piece in pieces)
            {
                var points = new List<CadPoint>();
                // In mixed outlines, a vertical line adds its lower end and an arc adds its
                // leftmost or rightmost point when that point lies within its sweep.
                if (piece.Center is null && Math.Abs(piece.S.X - piece.E.X) < 1e-9)
                    points.Add(piece.S.Y < piece.E.Y ? piece.S : piece.E);
                if (piece.Center is { } center)
                    foreach (var extreme in new[] { new CadPoint(center.X + piece.R, center.Y), new CadPoint(center.X - piece.R, center.Y) })
                    {
                        double start = Math.Atan2(piece.S.Y - center.Y, piece.S.X - center.X);
                        double angle = Math.Atan2(extreme.Y - center.Y, extreme.X - center.X);
                        double delta = piece.Turn > 0 ? angle - start : start - angle;
                        delta %= 2 * Math.PI; if (delta < 0) delta += 2 * Math.PI;
                        if (delta <= Math.Abs(piece.Turn) + 1e-9) points.Add(extreme);
                    }
                foreach (var point in points)
                {
                    double x = point.X - origin.X;
                    if (x < 1e-6 || x > p.W - 1e-6) continue;
                    candidates.Add((point.X, !HasConvex(point)));
                }
            }
        // Candidates at the same x, rounded to 7 decimals, are merged, and each distinct x adds
        // one to count.
        foreach (var group in candidates.GroupBy(v => Math.Round(v.X, 7)))
        {
            double x = group.First().X;
            bool any = group.Any(v => v.Hidden);
            // A group with any flagged candidate must be found on the outline layer; otherwise it
            // must be on the dashed layer.
            var layer = any ? "1轮廓实线层" : "4虚线层";
            count++;
            // Asks FeatureCoverage.Covers about the vertical span from frontBottom to
            // frontBottom+T at this x.
            if (!FeatureCoverage.Covers(new CadPoint(x, frontBottom), new CadPoint(x, frontBottom + p.T), lines, layer)) return Fail($"厚度视图缺少X={x - origin.X:0.###}mm处{(any ? "可见" : "遮挡")}轮廓");
        }
        if (p.Dimensions)
        {
            // Every distinct arc radius needs a radius dimension on the dimension layer measuring
            // within 1e-6.
            foreach (var value in segments.Where(s => s.Radius is not null).Select(s => s.Radius!.Value).Distinct())
                if (!dimensions.Any(d => d.Kind == "radius" && d.Layer == "7标注层" && Math.Abs(d.Measurement - value) < 1e-6)) return Fail($"板面视图缺少R{value:0.###}轮廓半径标注");
            // Mixed outlines dimension only corner vertices; otherwise every vertex is used.
            var all = mixedTurns ? vertices.Where((v, i) => Reflex(i)).ToList() : vertices;
            if (mixedTurns)
                for (int i = 0; i < segments.Count; i++)
                {
                    var previous = segments[(i + segments.Count - 1) % segments.Count];
                    var current = segments[i];
                    var next = segments[(i + 1) % segments.Count];
                    // An arc between two straight segments, joined smoothly at both ends, adds the
                    // virtual corner where the extended lines meet.
                    if (previous.Radius is not null || current.Radius is null || next.Radius is not null || Reflex(i) || Reflex((i + 1) % segments.Count)) continue;
                    var backStart = vertices[i]; var frontStart = vertices[(i + 1) % vertices.Count];
                    double back = previous.Dx * next.Dy - previous.Dy * next.Dx;
                    if (Math.Abs(back) < 1e-12) continue;
                    // Solves backStart + ratio·previous on the line through frontStart along next;
                    // for example, backStart (8,0), previous (8,0), frontStart (10,2) and next
                    // (0,8) give ratio 16/64 = 0.25 and the corner (10,0).
                    double ratio = ((frontStart.X - backStart.X) * next.Dy - (frontStart.Y - backStart.Y) * next.Dx) / back;
                    all.Add(new CadPoint(backStart.X + ratio * previous.Dx, backStart.Y + ratio * previous.Dy));
                }
            // X positions must be linear dimensions measured from origin along the bottom edge.
            foreach (var x in all.Select(v => v.X - origin.X).Where(x => x > 1e-6 && x < p.W - 1e-6).Distinct())
                if (!dimensions.Any(d => d.Kind == "linear" && d.Layer == "7标注层" && d.Start is { } a && d.End is { } b && Near(a, origin) && Near(b, new(origin.X + x, origin.Y)) && Math.Abs(d.Measurement - x) < 1e-6)) return Fail($"板面视图缺少X={x:0.###}mm轮廓转折定位尺寸");
            // Y positions are measured upward from the bottom-right corner at origin.X + W.
            foreach (var y in all.Select(v => v.Y - origin.Y).Where(y => y > 1e-6 && y < p.H - 1e-6).Distinct())
                if (!dimensions.Any(d => d.Kind == "linear" && d.Layer == "7标注层" && d.Start is { } a && d.End is { } b && Near(a, new(origin.X + p.W, origin.Y)) && Near(b, new(origin.X + p.W, origin.Y + y)) && Math.Abs(d.Measurement - y) < 1e-6)) return Fail($"板面视图缺少Y={y:0.###}mm轮廓转折定位尺寸");
        }
        return new(true, "闭合轮廓及厚度投影核验通过。", count);
    }
}
