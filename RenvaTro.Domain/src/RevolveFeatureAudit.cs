/*
 * Audits a generated drawing of a revolved part against its parameters as one fixed sequence of
 * checks, returning a failure result at the first missing or surplus feature. Check first hands
 * the observed entities (given lines plus the straight edges of the outer contour) to
 * RevolveViewAudit and RevolveShaftAudit. It then builds the expected end-view circles and matches
 * them both ways against the drawn circles. Next it walks the axial contour segment by segment and
 * verifies outlines, shoulders, bores, holes, pockets, gear lines, keyways, faces, section labels
 * and dimensions. A running checkedCount goes into every result, so a failure reports how many
 * features passed before it.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>Semantically verifies the complete revolve-part contract, including hidden lines and cut faces.</summary>
public static class RevolveFeatureAudit
{
    /// <summary>
    /// Shared tolerance for every coordinate, radius and measurement comparison; values closer than
    /// 1e-6 count as equal.
    /// </summary>
    private const double Epsilon = 1e-6;
    /// <summary>
    /// Formats numbers for messages with up to three decimals, invariant culture, trailing zeros
    /// dropped: 12.5 gives "12.5", 20.0 gives "20".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// When outerBulges is given it is read per vertex of outer, so it must have at least
    /// outer.Count entries; the other optional lists may be null.
    /// </summary>
    public static FeatureAuditResult Check(
        RevolveDrawingArguments p,
        CadPoint axis,
        CadPoint end,
        bool stacked,
        bool fromRight,
        IReadOnlyList<CadPoint> outer,
        bool closed,
        IReadOnlyList<FrameLine> lines,
        IReadOnlyList<FeatureCircle> circles,
        IReadOnlyList<FeatureDimension> dimensions,
        IReadOnlyList<string> labels,
        IReadOnlyList<FeatureHatch>? hatches = null,
        IReadOnlyList<CadPoint>? arrowTips = null,
        double scale = 1,
        IReadOnlyList<RevolveArc>? arcs = null,
        IReadOnlyList<string>? technical = null,
        IReadOnlyList<double>? outerBulges = null)
    {
        // p is replaced before anything else is derived, so the bore key, the segments and every
        // later check use the resolved arguments.
        p = RevolveViews.Resolve(p);
        var boreKey = RevolveBoreKeys.Resolve(p);
        int checkedCount = 0;
        // Fail is a local function that reads checkedCount when it is called, so the reported
        // count is the one reached at the moment of failure.
        FeatureAuditResult Fail(string detail) => new(
            false, $"特征完整性核验未通过：{detail}；本次事务未提交。", checkedCount);

        var segments = p.Segments;
        double totalLength = segments.Sum(segment => segment.L);
        bool section = RevolveViews.IsSection(p);
        bool expectedStacked = false;
        bool expectedRight = p.EndView == "right";
        // Runs before anything is counted; a mismatch with the direction implied by EndView fails
        // with a count of zero.
        if (stacked != expectedStacked || fromRight != expectedRight)
            return Fail("观察方向与零件参数约定不一致");
        string observedView = stacked ? "主视图" : fromRight ? "右端视图" : "左端视图";
        // Each outer vertex i becomes an edge to vertex i+1 on the outline layer, wrapping to
        // vertex 0 through the modulo. Edges with a bulge of magnitude 1e-8 or more are arcs and
        // are left out.
        var observed = lines.Concat(outer.Select((point, i) => new { point, i })
            .Where(v => outerBulges is null || Math.Abs(outerBulges[v.i]) < 1e-8)
            .Select(v => new FrameLine(v.point, outer[(v.i + 1) % outer.Count], "1轮廓实线层"))).ToArray();
        var observedCheck = RevolveViewAudit.Check(
            p, axis, end, stacked, fromRight, scale, observed,
            circles, labels, hatches, arrowTips, dimensions);
        // A sub-audit failure is returned unchanged, with its own message and count.
        if (!observedCheck.Success) return observedCheck;
        checkedCount += observedCheck.CheckedFeatures;

        // Technical notes are only compared when the frame is drawn, exact requirements are asked
        // for and a technical list was supplied.
        if (p.Frame && p.ExactTechnicalRequirements && technical is not null)
        {
            // A null Tech falls back to one default note. Duplicates are dropped before numbering,
            // so ["A","B","A"] becomes "1. A", "2. B".
            var requiredTechnical = (p.Tech ?? ["锐边去毛刺"]).Distinct()
                .Select((note, i) => $"{i + 1}. {note}").ToArray();
            // Removing all whitespace makes spacing and line breaks irrelevant to the comparison.
            string Collapse(string text) => new(text.Where(on => !char.IsWhiteSpace(on)).ToArray());
            var actualTechnical = technical.Where(t => t.StartsWith("技术要求", StringComparison.Ordinal)).Select(Collapse).ToArray();
            string expectedTechnical = Collapse("技术要求" + string.Concat(requiredTechnical));
            // Exactly one text may start with the header. Its "\P" paragraph breaks are stripped
            // before it is compared with the header followed by the numbered notes.
            if (actualTechnical.Length != 1
                || actualTechnical[0].Replace(@"\P", "", StringComparison.Ordinal) != expectedTechnical)
                return Fail("图纸技术要求与原始指定条目不一致");
            checkedCount += requiredTechnical.Length;
            var chamferNote = RevolveEdges.DefaultChamferNote(p);
            // The chamfer note must appear as an exact, separate label.
            if (chamferNote is not null && !labels.Contains(chamferNote))
                return Fail("图纸缺少独立的“" + chamferNote + "”倒角说明");
        }

        var shaftCheck = RevolveShaftAudit.Check(p, axis, stacked, scale, observed, dimensions, arcs, technical);
        if (!shaftCheck.Success) return shaftCheck;
        checkedCount += shaftCheck.CheckedFeatures;

        bool advancedHoles = RevolveHoles.Advanced(p.BoltCircle);
        // The full list is kept because counterbore and thread circles sit at hole centres and are
        // matched against it. The narrowed list below is what the two-way end-view match uses.
        IReadOnlyList<FeatureCircle> allCircles = circles;
        // && binds tighter than ||. A circle is kept either when it is centred on end, or when it
        // is a full circle whose radius equals half the bolt-circle drill.
        circles = circles.Where(c => Math.Abs(c.Center.X - end.X) < Epsilon
            && Math.Abs(c.Center.Y - end.Y) < Epsilon
            || (c.FullCircle && p.BoltCircle is not null
            && Math.Abs(c.Radius - RevolveHoles.Drill(p.BoltCircle) / 2) < Epsilon)).ToArray();
        var wanted = new List<CircleRequirement>();
        for (int i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            // Collects the indices on the viewing side of segment i: after i when viewed from the
            // right, before i otherwise.
            var larger = Enumerable.Range(0, segments.Length)
                .Where(j => fromRight ? j > i : j < i).ToArray();
            // The outer edge is expected only when no viewing-side segment is at least as large.
            // For diameters 40, 60, 30 viewed from the left, Ø40 and Ø60 are required and Ø30 is
            // not, because 40 ≥ 30.
            if (!larger.Any(j => segments[j].D >= segment.D - Epsilon))
            {
                int boundary = fromRight ? segments.Length - 1 : 0;
                // At the viewed end segment, a non-closed keyway that reaches that face (From 0 on
                // the left, From+L equal to the segment length on the right) breaks the circle, so
                // only a partial circle is expected.
                bool fillet = i == boundary && p.Keyways?.Any(key => key.Type != "closed"
                    && key.Segment == i
                    && (fromRight ? Math.Abs(key.From + key.L - segment.L) < Epsilon : key.From == 0)) == true;
                wanted.Add(new($"{observedView}缺少第{i + 1}轴段 Ø{N(segment.D)} 外缘/台阶轮廓",
                    new(end.X, end.Y), segment.D / 2, "1轮廓实线层", !fillet));
            }
            // A viewing-side segment with an equal or smaller bore hides this bore, including a
            // solid one whose Bore is 0. With a bore key the bore circle is expected as a partial
            // arc.
            if (segment.Bore > 0 && !larger.Any(j => segments[j].Bore <= segment.Bore + Epsilon))
                wanted.Add(new($"{observedView}缺少第{i + 1}轴段 Ø{N(segment.Bore)} 内孔轮廓{(boreKey is null ? "" : "（带键槽缺口的圆弧）")}",
                    new(end.X, end.Y), segment.Bore / 2, "1轮廓实线层", boreKey is null));
        }
        double endCut = RevolveEdges.EndCut(p, fromRight);
        if (endCut > 0)
        {
            int faceIndex = fromRight ? segments.Length - 1 : 0;
            var face = segments[faceIndex];
            // The end chamfer circle is the face radius less the cut: D 50 with a cut of 1 gives
            // radius 24. It is only added when no requirement already has that radius.
            double radius = face.D / 2 - endCut;
            // The circle is only left partial when an open keyway reaches the face, and the circle
            // lies above the keyway floor and outside half its width.
            bool endFillet = (p.Keyways ?? []).Any(k => k.Type != "closed" && k.Segment == faceIndex
                && (fromRight ? Math.Abs(k.From + k.L - face.L) < Epsilon : k.From == 0)
                && radius > face.D / 2 - k.Depth && radius > k.W / 2);
            if (!wanted.Any(r => Math.Abs(r.Radius - radius) < Epsilon))
                wanted.Add(new($"{observedView}缺少端部倒角/圆角 Ø{N(radius * 2)} 圆轮廓",
                    new(end.X, end.Y), radius, "1轮廓实线层", !endFillet));
        }
        // In non-section views, every nonzero diameter or bore not already required as a solid
        // circle is expected once as a dashed full circle.
        if (!RevolveViews.IsSection(p))
            foreach (var diameter in segments.SelectMany(segment => (double[])[segment.D, segment.Bore]).Where(value => value > 0).Distinct())
                if (!wanted.Any(feature => Math.Abs(feature.Radius - diameter / 2) < Epsilon))
                    wanted.Add(new($"{observedView}缺少 Ø{N(diameter)} 遮挡台阶/内孔轮廓（应为虚线）",
                        new(end.X, end.Y), diameter / 2, "4虚线层"));
        if (p.Gear is { } endGear)
        {
            // The pitch and root circles are added only when their radius is not already required,
            // so they never duplicate an outline circle.
            if (!wanted.Any(feature => Math.Abs(feature.Radius - RevolveGears.Pitch(endGear) / 2) < Epsilon))
                wanted.Add(new($"{observedView}缺少分度圆 Ø{N(RevolveGears.Pitch(endGear))}（点划线）",
                    new(end.X, end.Y), RevolveGears.Pitch(endGear) / 2, "3中心线层"));
            if (!wanted.Any(feature => Math.Abs(feature.Radius - RevolveGears.Root(endGear) / 2) < Epsilon))
                wanted.Add(new($"{observedView}缺少齿根圆 Ø{N(RevolveGears.Root(endGear))}（细实线）",
                    new(end.X, end.Y), RevolveGears.Root(endGear) / 2, "2细线层"));
        }
        // In section views only full recess circles are expected; in other views partial ones are
        // expected dashed.
        foreach (var (radius, full) in RevolveRecesses.Circles(p, fromRight)
                     .Where(c => c.Enters || !RevolveViews.IsSection(p)))
            if (!wanted.Any(feature => Math.Abs(feature.Radius - radius) < Epsilon))
                wanted.Add(new($"{observedView}缺少端面环槽 Ø{N(radius * 2)} 圆{(full ? "" : "（应为虚线）")}",
                    new(end.X, end.Y), radius, full ? "1轮廓实线层" : "4虚线层"));
        if (p.BoltCircle is { } holes)
        {
            wanted.Add(new($"{observedView}缺少 Ø{N(holes.Pcd)} 分布圆", new(end.X, end.Y),
                holes.Pcd / 2, "3中心线层"));
            double drill = RevolveHoles.Drill(holes);
            bool blind = advancedHoles && fromRight && RevolveHoles.Blind(p);
            for (int i = 0; i < holes.N; i++)
            {
                // Hole i sits at FirstHoleDegrees (0 when null) plus i·360/N, wrapped to 0–360.
                // With N = 6 and a start of 15 this gives 15, 75, …, 315, on a circle of radius
                // Pcd/2 around end.
                double degrees = ((holes.FirstHoleDegrees ?? 0) + i * 360.0 / holes.N) % 360;
                double radians = degrees * Math.PI / 180;
                wanted.Add(new($"{observedView}缺少第{i + 1}个 Ø{N(drill)} {(advancedHoles ? "孔" : "通孔")}或孔位错误（分布圆 Ø{N(holes.Pcd)}，角度 {N(degrees)}°）",
                    new CadPoint(end.X + holes.Pcd / 2 * Math.Cos(radians),
                        end.Y + holes.Pcd / 2 * Math.Sin(radians)), drill / 2,
                    blind ? "4虚线层" : "1轮廓实线层"));
            }
            // Counterbore and thread circles are checked right away against the unfiltered
            // circles, hole by hole. The angle here omits the modulo but gives the same centre.
            if (advancedHoles)
                for (int i = 0; i < holes.N; i++)
                {
                    double radians = (holes.FirstHoleDegrees ?? 0) * Math.PI / 180
                        + i * 2 * Math.PI / holes.N;
                    var at = new CadPoint(end.X + holes.Pcd / 2 * Math.Cos(radians),
                        end.Y + holes.Pcd / 2 * Math.Sin(radians));
                    checkedCount++;
                    if (holes.Counterbore is { } counterbore
                        && !Has(counterbore / 2, fromRight ? "4虚线层" : "1轮廓实线层", true))
                        return Fail($"{observedView}缺少第{i + 1}个孔的沉孔 Ø{N(counterbore)} 圆{(fromRight ? "（应为虚线）" : "")}");
                    // The thread major circle is a full dashed circle for a blind hole seen from
                    // the right, and a partial circle on the thin layer otherwise.
                    if (RevolveHoles.Thread(holes.Thread) is { } thread
                        && !(blind ? Has(thread.Major / 2, "4虚线层", true) : Has(thread.Major / 2, "2细线层", false)))
                        return Fail($"{observedView}缺少第{i + 1}个螺纹孔的大径 {thread.Text} {(blind ? "虚线圆" : "3/4 细实线圆")}");
                    // Declared after its first use, as a local function is allowed to be; it
                    // captures the centre of the current hole.
                    bool Has(double radius, string layer, bool full) =>
                        allCircles.Any(c => Math.Abs(c.Center.X - at.X) < Epsilon
                            && Math.Abs(c.Center.Y - at.Y) < Epsilon
                            && Math.Abs(c.Radius - radius) < Epsilon && c.Layer == layer && c.FullCircle == full);
                }
        }
        // When no end view is shown the requirement list is emptied, so any circle left in the
        // filtered list is then reported as surplus.
        if (!RevolveDrawingTools.ShowsEndView(p)) wanted.Clear();
        foreach (var requirement in wanted)
        {
            // Each requirement needs a circle that matches its centre, radius, layer and full
            // flag.
            checkedCount++;
            if (!circles.Any(actual => Same(requirement, actual)))
                return Fail(requirement.Name);
        }
        // Reverse direction: every filtered circle must match some requirement, so extra or
        // wrongly layered circles fail.
        foreach (var actual in circles)
        {
            if (!wanted.Any(requirement => Same(requirement, actual)))
                return Fail($"{observedView}多出未对应可见特征的 Ø{N(actual.Radius * 2)} 圆轮廓，请核对遮挡和观察方向");
        }
        // A closed contour needs at least four vertices.
        if (!closed || outer.Count < 4)
            return Fail("轴向外轮廓没有闭合");

        // Trace the closed axial contour in order.
        double x = 0;
        // Bore lines are solid in section views and dashed otherwise.
        string boreLayer = section ? "1轮廓实线层" : "4虚线层";
        // Checks in axial coordinates (station along the axis, signed distance across it). Plot
        // converts them to drawing points and FeatureCoverage.Covers tests them against the
        // observed entities on the layer.
        bool Covers(double x1, double y1, double x2, double y2, string layer = "1轮廓实线层") =>
            FeatureCoverage.Covers(Plot(x1, y1), Plot(x2, y2), observed, layer);
        // Unstacked, the axis runs along +X from axis and the offset along +Y; stacked, the axis
        // runs along +Y and the offset along −X.
        CadPoint Plot(double along, double across) => stacked
            ? new(axis.X - across, axis.Y + along) : new(axis.X + along, axis.Y + across);
        // In section views, the radial intervals that are open at this station are cut out of the
        // shoulder line, and the remaining pieces longer than Epsilon must be covered. A shoulder
        // from 20 to 30 with an opening from 24 to 26 leaves 20–24 and 26–30.
        bool CoversShoulder(double station, double from, double to, double sign)
        {
            var parts = new List<(double Low, double High)> { (Math.Min(from, to), Math.Max(from, to)) };
            if (section)
                foreach (var (openLow, openHigh) in RevolveRecesses.OpenAt(p, station))
                    parts = parts.SelectMany(part => new (double Low, double High)[]
                        {
                            (part.Low, Math.Min(part.High, openLow)),
                            (Math.Max(part.Low, openHigh), part.High)
                        })
                        .Where(part => part.High - part.Low > Epsilon).ToList();
            return parts.All(part => Covers(station, sign * part.Low, station, sign * part.High));
        }
        for (int i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            // x is the station of the segment's left face and next that of its right face; x
            // advances at the loop's end.
            double r = segment.D / 2, next = x + segment.L;
            double cutLeft = RevolveEdges.Cut(p, i, false), cutRight = RevolveEdges.Cut(p, i, true);
            double leftChamfer = i == 0 ? RevolveEdges.EndChamfer(p, false) : 0;
            double rightChamfer = i == segments.Length - 1 ? RevolveEdges.EndChamfer(p, true) : 0;
            // Each check runs for the lower (−1) and upper (+1) half of the profile.
            foreach (double sign in new[] { -1.0, 1.0 })
            {
                checkedCount++;
                // In section views, keyways on this segment exempt the upper half from the outline
                // and chamfer checks.
                var keys = section && sign > 0
                    ? (p.Keyways ?? []).Where(key => key.Segment == i).ToArray() : [];
                if (keys.Length == 0 && !Covers(x + cutLeft, sign * r, next - cutRight, sign * r))
                    return Fail($"轴向视图缺少第{i + 1}轴段 Ø{N(segment.D)} 外轮廓");
                if (keys.Length == 0)
                {
                    // Chamfers apply only to the first and last segment; each is a diagonal from
                    // (x, r−c) to (x+c, r), mirrored at the right end.
                    if (leftChamfer > 0 && !Covers(x, sign * (r - leftChamfer), x + leftChamfer, sign * r)
                        || rightChamfer > 0 && !Covers(next - rightChamfer, sign * r, next, sign * (r - rightChamfer)))
                        return Fail($"轴向视图缺少第{i + 1}轴段端部倒角");
                }
                // A diameter change needs a shoulder unless a keyway starts at From 0. It runs
                // from the smaller radius plus the cut to the larger radius minus the chamfer: 30
                // to 40 with cut 0.5 and chamfer 1 gives 15.5 to 19.
                if (i > 0 && Math.Abs(segments[i - 1].D - segment.D) > Epsilon
                    && keys.All(key => key.From > 0)
                    && !CoversShoulder(x, Math.Min(segments[i - 1].D, segment.D) / 2
                        + RevolveEdges.Shoulder(p, i).Down, Math.Max(segments[i - 1].D, segment.D) / 2
                        - RevolveEdges.Shoulder(p, i).Up, sign))
                    return Fail($"轴向视图缺少第{i}至{i + 1}轴段台阶");
                // In section views with a bore key, the upper bore wall is expected at the key
                // edge rather than at Bore/2.
                double arc = sign > 0 && boreKey is not null && section ? boreKey.Edge : segment.Bore / 2;
                if (boreKey is not null && sign > 0 && !Covers(x, boreKey.Floor, next, boreKey.Floor, boreLayer))
                    return Fail($"轴向视图第{i + 1}段缺少内孔键槽槽底");
                if (segment.Bore > 0 && !Covers(x, sign * arc, next, sign * arc, boreLayer))
                    return Fail($"轴向剖视缺少第{i + 1}轴段 Ø{N(segment.Bore)} 孔壁");
                if (i > 0 && Math.Abs(segments[i - 1].Bore - segment.Bore) > Epsilon
                    && !Covers(x, sign * segments[i - 1].Bore / 2, x, sign * segment.Bore / 2, boreLayer))
                    return Fail($"轴向剖视缺少第{i}至{i + 1}轴段内孔台阶");
                // Unphased simple holes project as lines at (Pcd−D)/2 and (Pcd+D)/2: Pcd 80 with D
                // 10 gives 35 and 45. The lower half is only checked for even N, and only while
                // every segment so far is larger than Pcd + D.
                if (!advancedHoles && p.BoltCircle is { } throughHoles
                    && throughHoles.FirstHoleDegrees is null
                    && (sign > 0 || throughHoles.N % 2 == 0)
                    && segments.Take(i + 1).All(prior => prior.D > throughHoles.Pcd + throughHoles.D))
                    foreach (double plotY in new[] { (throughHoles.Pcd - throughHoles.D) / 2, (throughHoles.Pcd + throughHoles.D) / 2 })
                        if (!Covers(x, sign * plotY, next, sign * plotY, boreLayer))
                            return Fail($"轴向视图缺少第{i + 1}轴段通孔边界");
            }
            // Phased holes project at their sine offset, always on the dashed layer. Pcd 80 with a
            // start of 30° gives a centre at 20 for hole 0, and D 10 puts its edges at 15 and 25.
            if (p.BoltCircle is { } phased && phased.FirstHoleDegrees is double base0
                && segments.Take(i + 1).All(prior => prior.D > phased.Pcd + phased.D))
                for (int hole = 0; hole < phased.N; hole++)
                {
                    double phase = base0 * Math.PI / 180 + hole * 2 * Math.PI / phased.N;
                    double centerY = phased.Pcd * Math.Sin(phase) / 2;
                    foreach (double edgeY in new[] { centerY - phased.D / 2, centerY + phased.D / 2 })
                    {
                        checkedCount++;
                        if (!FeatureCoverage.Covers(Plot(x, edgeY), Plot(next, edgeY),
                                observed, "4虚线层"))
                            return Fail($"轴向外形第{i + 1}段缺少 Ø{N(phased.D)} 孔组的隐藏投影（距轴线 {N(edgeY)} mm）");
                    }
                }
            x = next;
        }
        // Each piece spans From to To axially, with offsets Start to End from Pcd/2 on both sides
        // of the hole centre. Both sides of the axis are checked only for even N.
        if (advancedHoles && p.BoltCircle is { } boltCircle)
        {
            string walls = section ? "1轮廓实线层" : "4虚线层";
            double axial = boltCircle.Pcd / 2;
            var pieces = RevolveHoles.Pieces(p);
            double[] sides = boltCircle.N % 2 == 0 ? [-1, 1] : [1];
            foreach (double sign in sides)
            {
                double R(double offset) => sign * (axial + offset);
                foreach (var part in pieces)
                {
                    checkedCount++;
                    if (!Covers(part.From, R(part.Start), part.To, R(part.End), walls)
                        || !Covers(part.From, R(-part.Start), part.To, R(-part.End), walls))
                        return Fail(part.End < part.Start ? "轴向视图缺少盲孔钻尖"
                            : part.From == 0 && boltCircle.Counterbore is not null ? "轴向视图缺少沉孔孔壁"
                            : "轴向视图缺少孔壁");
                }
                // Adjacent pieces whose offsets differ need a radial step at the lower piece's end
                // station.
                foreach (var (lower, upper) in pieces.Zip(pieces.Skip(1)))
                    if (Math.Abs(lower.End - upper.Start) > Epsilon
                        && (!Covers(lower.To, R(upper.Start), lower.To, R(lower.End), walls)
                        || !Covers(lower.To, R(-lower.End), lower.To, R(-upper.Start), walls)))
                        return Fail("轴向视图缺少沉孔底面");
                if (RevolveHoles.Thread(boltCircle.Thread) is { } hole)
                {
                    // Thread major lines run from station 0 to ThreadLength on the thin layer in
                    // section and dashed otherwise. A blind hole also needs a closing line across
                    // at that length.
                    double length = RevolveHoles.ThreadLength(p), half = hole.Major / 2;
                    checkedCount++;
                    if (!Covers(0, R(half), length, R(half), section ? "2细线层" : "4虚线层")
                        || !Covers(0, R(-half), length, R(-half), section ? "2细线层" : "4虚线层"))
                        return Fail($"轴向视图缺少螺纹孔 {hole.Text} 大径{(section ? "细实线" : "虚线")}");
                    if (RevolveHoles.Blind(p) && !Covers(length, R(-half), length, R(half), walls))
                        return Fail($"轴向视图缺少螺纹孔 {hole.Text} 螺纹终止线");
                }
            }
        }
        // Each pocket needs walls at Low and High from From to To, and a floor at station Floor
        // between them, on both halves.
        foreach (var pocket in RevolveRecesses.Pockets(p))
        {
            string wall = section ? "1轮廓实线层" : "4虚线层";
            foreach (double sign in new[] { -1.0, 1.0 })
            {
                checkedCount++;
                if (!FeatureCoverage.Covers(Plot(pocket.From, sign * pocket.Low), Plot(pocket.To, sign * pocket.Low), observed, wall)
                    || !FeatureCoverage.Covers(Plot(pocket.From, sign * pocket.High), Plot(pocket.To, sign * pocket.High), observed, wall))
                    return Fail($"轴向视图缺少第{pocket.Segment + 1}段端面环槽的槽壁");
                if (!FeatureCoverage.Covers(Plot(pocket.Floor, sign * pocket.Low), Plot(pocket.Floor, sign * pocket.High), observed, wall))
                    return Fail($"轴向视图缺少第{pocket.Segment + 1}段端面环槽的槽底");
            }
        }

        if (p.Gear is { } gear)
        {
            int rimIndex = RevolveGears.Rim(p);
            // The rim starts at the summed length of all segments before it.
            double rimStart = segments.Take(rimIndex).Sum(segment => segment.L);
            double rimEnd = rimStart + segments[rimIndex].L;
            foreach (double sign in new[] { -1.0, 1.0 })
            {
                checkedCount++;
                if (!FeatureCoverage.Covers(Plot(rimStart, sign * RevolveGears.Root(gear) / 2),
                        Plot(rimEnd, sign * RevolveGears.Root(gear) / 2), observed,
                        section ? "1轮廓实线层" : "2细线层"))
                    return Fail($"轴向视图缺少齿根线 Ø{N(RevolveGears.Root(gear))}");
                if (!FeatureCoverage.Covers(Plot(rimStart, sign * RevolveGears.Pitch(gear) / 2),
                        Plot(rimEnd, sign * RevolveGears.Pitch(gear) / 2), observed, "3中心线层"))
                    return Fail($"轴向视图缺少分度线 Ø{N(RevolveGears.Pitch(gear))}（点划线）");
            }
        }

        if (boreKey is not null)
        {
            // Unstacked, dir is (0, 1) and keyAcross is (−1, 0), a quarter turn of dir; At offsets
            // from end along these. The notch needs both sides from Edge to Floor at ±Half and the
            // floor line across.
            var dir = stacked ? new CadPoint(-1, 0) : new CadPoint(0, 1);
            var keyAcross = new CadPoint(-dir.Y, dir.X);
            CadPoint At(double along, double across) => new(end.X + dir.X * along + keyAcross.X * across, end.Y + dir.Y * along + keyAcross.Y * across);
            checkedCount++;
            if (!FeatureCoverage.Covers(At(boreKey.Edge, -boreKey.Half), At(boreKey.Floor, -boreKey.Half), observed, "1轮廓实线层")
                || !FeatureCoverage.Covers(At(boreKey.Edge, boreKey.Half), At(boreKey.Floor, boreKey.Half), observed, "1轮廓实线层")
                || !FeatureCoverage.Covers(At(boreKey.Floor, -boreKey.Half), At(boreKey.Floor, boreKey.Half), observed, "1轮廓实线层"))
                return Fail($"{observedView}缺少内孔键槽缺口（槽宽{N(boreKey.W)}、d+t2={N(boreKey.Bore + boreKey.T2)}）");

            // The width and the d+t2 depth must each appear as a non-diameter dimension.
            if (p.Dimensions)
            {
                checkedCount++;
                if (!dimensions.Any(note => !note.Diameter && Math.Abs(note.Measurement - boreKey.W) < Epsilon))
                    return Fail($"缺少内孔键槽槽宽 {N(boreKey.W)} 尺寸");
                if (!dimensions.Any(note => !note.Diameter
                    && Math.Abs(note.Measurement - (boreKey.Bore + boreKey.T2)) < Epsilon))
                    return Fail($"缺少内孔键槽 d+t2={N(boreKey.Bore + boreKey.T2)} 尺寸");
            }
        }

        double FaceTop(int index, bool right)
        {
            // A face runs up to the radius less the end cut. In section views, a keyway reaching
            // that face lowers the top to D/2 − Depth when that is smaller.
            double top = segments[index].D / 2 - RevolveEdges.EndCut(p, right);
            var key = section ? (p.Keyways ?? []).FirstOrDefault(key => key.Segment == index
                && (right ? Math.Abs(key.From + key.L - segments[index].L) < Epsilon : key.From == 0)) : null;
            return key is not null ? Math.Min(top, segments[index].D / 2 - key.Depth) : top;
        }
        bool Face(int index, double station, bool right)
        {
            double bottom = -segments[index].D / 2 + RevolveEdges.EndCut(p, right);
            double top = FaceTop(index, right);
            // In non-section views an open keyway at that end leaves a gap from −W/2 to W/2 in the
            // face line.
            var open = !section ? (p.Keyways ?? []).FirstOrDefault(k =>
                right ? RevolveViews.OpenRight(p, k) : RevolveViews.OpenLeft(p, k)) : null;
            if (open is not null)
                return Covers(station, bottom, station, -open.W / 2) && Covers(station, open.W / 2, station, top);
            return Covers(station, bottom, station, top);
        }
        // The left face is at station 0 and the right face at the total length.
        if (!Face(0, 0, false) || !Face(segments.Length - 1, totalLength, true))
            return Fail("轴向外轮廓端面不完整");
        string mark = p.Views?.SectionName ?? "A";
        // With a labelled section the mark must appear exactly twice and its "mark-mark" title
        // exactly once; the mark defaults to "A".
        if (RevolveViews.SectionLabelled(p)
            && (labels.Count(text => text == mark) != 2 || labels.Count(text => text == mark + "-" + mark) != 1))
            return Fail($"剖切代号 {mark} 或对应 {mark}-{mark} 名称不完整");
        foreach (var key in p.Keyways ?? [])
        {
            double start = segments.Take(key.Segment).Sum(segment => segment.L) + key.From;
            double finish = start + key.L;
            // In section views each keyway floor runs from its start to its finish at D/2 − Depth
            // of its segment.
            if (section && !Covers(start, segments[key.Segment].D / 2 - key.Depth,
                    finish, segments[key.Segment].D / 2 - key.Depth))
                return Fail("轴向剖视缺少键槽槽底轮廓");
        }

        if (p.Dimensions)
        {
            // Every distinct nonzero diameter, bore, Pcd, drill and pocket diameter needs a
            // diameter dimension with that measurement.
            foreach (double value in segments.SelectMany(segment => (double[])[segment.D, segment.Bore])
                         .Concat(p.BoltCircle is { } circle ? (double[])[circle.Pcd, RevolveHoles.Drill(circle)] : [])
                         .Concat(RevolveRecesses.Pockets(p).SelectMany(pocket =>
                             (double[])[pocket.Low * 2, pocket.High * 2])).Where(value => value > 0).Distinct())
            {
                    checkedCount++;
                    if (!dimensions.Any(note => note.Diameter && Math.Abs(note.Measurement - value) < Epsilon))
                        return Fail("缺少 Ø" + N(value) + " 直径尺寸");
            }
            // Only entries with a non-empty tolerance are checked, and the dimension text must
            // contain that tolerance. Distinct drops repeated value, tolerance and kind triples.
            foreach (var (value, tail, kind) in segments.Select(segment => (segment.D,
                             RevolveDrawingTools.OuterTolerance(segment), "外圆"))
                         .Concat(segments.Where(segment => segment.Bore > 0)
                         .Select(segment => (segment.Bore,
                             RevolveDrawingTools.BoreTolerance(segment), "内孔")))
                         .Where(item => item.Item2 != "").Distinct())
            {
                checkedCount++;
                if (!dimensions.Any(note => note.Diameter && Math.Abs(note.Measurement - value) < Epsilon
                        && note.Text?.Contains(tail, StringComparison.Ordinal) == true))
                    return Fail($"{kind} Ø{N(value)} 的直径尺寸缺少公差 {tail}");
            }
            if (advancedHoles)
            {
                // The callout must match the dimension text exactly. The failure message swaps its
                // control codes and the <> placeholder for readable words and the drill size.
                string callout = RevolveHoles.Callout(p);
                checkedCount++;
                if (!dimensions.Any(note => note.Diameter
                    && Math.Abs(note.Measurement - RevolveHoles.Drill(p.BoltCircle!)) < Epsilon
                    && note.Text == callout))
                    return Fail("孔组标注缺少 " + callout.Replace("{\\Fgdt;v}", "沉孔", StringComparison.Ordinal)
                        .Replace("{\\Fgdt;x}", "深", StringComparison.Ordinal).Replace("<>", "Ø" + N(RevolveHoles.Drill(p.BoltCircle!)), StringComparison.Ordinal));
            }
            // The open chain link's length is skipped, and −1 skips none when stacked. Besides
            // segment lengths, the total length and each pocket depth must appear as non-diameter
            // dimensions.
            int openLink = stacked ? -1 : RevolveDrawingTools.OpenChainLink(p);
            foreach (double length in segments.Where((segment, i) => i != openLink)
                         .Select(segment => segment.L)
                         .Append(totalLength)
                         .Concat(RevolveRecesses.Pockets(p).Select(pocket => pocket.To - pocket.From))
                         .Distinct())
            {
                checkedCount++;
                if (!dimensions.Any(note => !note.Diameter && Math.Abs(note.Measurement - length) < Epsilon))
                    return Fail("缺少轴向长度 " + N(length) + " 尺寸");
            }
        }
        // Reached only when every check has passed, with the total count of checked features.
        return new FeatureAuditResult(true, "特征完整性核验通过。", checkedCount);
    }

    /// <summary>
    /// Name doubles as the failure message; FullCircle defaults to true for full circles.
    /// </summary>
    private sealed record CircleRequirement(string Name, CadPoint Center, double Radius, string Layer, bool FullCircle = true);
    /// <summary>
    /// Centre and radius must agree within Epsilon, while layer and full flag must match exactly.
    /// </summary>
    private static bool Same(CircleRequirement wanted, FeatureCircle actual) =>
        Math.Abs(wanted.Center.X - actual.Center.X) < Epsilon
        && Math.Abs(wanted.Center.Y - actual.Center.Y) < Epsilon
        && Math.Abs(wanted.Radius - actual.Radius) < Epsilon
        && wanted.Layer == actual.Layer
        && wanted.FullCircle == actual.FullCircle;
}
