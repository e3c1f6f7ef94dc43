/*
 * Checks the datum and geometric tolerance requests against the segment list, then turns a
 * finished layout into drawing geometry: segment boxes, leader targets, roughness mark positions,
 * diameter rows and symbol boxes. Segments sit end to end along the axis from layout.AxisStart.
 * When layout.Stacked is set, the axis runs along +Y and radial offsets go toward -X; otherwise
 * the axis runs along +X and radial offsets go along +Y. Target and RoughnessMarks both call
 * DiameterNote to find an existing diameter dimension inside a segment's axial span, so
 * layout.LinearNotes must already be filled. GeometricProblem reports the first failure as text,
 * while Target throws when it cannot find a diameter note.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static partial class RevolveDrawingTools
{
    /// <summary>端面的可见径向范围：从内孔或相邻段外圆到本段外圆。</summary>
    static (double Low, double High) Face(RevolveDrawingArguments p, int i, bool left)
    {
        // The neighbour on the face's side is the previous segment for a left face and the next
        // one for a right face; the first and last segments have none on their outer face.
        RevolveSegment s = p.Segments[i];
        RevolveSegment next = left ? (i > 0 ? p.Segments[i - 1] : null) : (i < p.Segments.Length - 1 ? p.Segments[i + 1] : null);
        // The low edge is the larger of the own bore radius and the neighbour's radius. For D=40,
        // Bore=10 and neighbour D=30 the result is (15, 20). A neighbour as large or larger gives
        // low >= high, which means the face is hidden.
        return (next is null ? s.Bore / 2 : Math.Max(s.Bore / 2, next.D / 2), s.D / 2);
    }

    /// <summary>要素在图上是否成立：能找到内孔、能标出足够长的线；不可见面无法被引用。</summary>
    static string FeatureProblem(RevolveDrawingArguments p, int i, string feature)
    {
        RevolveSegment s = p.Segments[i];
        string where = $"第{i + 1}段{FeatureName(feature)}";
        // An inner-bore axis needs a real bore; Bore <= 0 means a solid segment.
        if (feature == "boreAxis" && s.Bore <= 0) return $"第{i + 1}段没有内孔，不能标内孔轴线";
        // Axis features are hung on a diameter dimension, and Target throws if none exists, so
        // dimensions must stay on.
        if ((feature is "axis" or "boreAxis") && !p.Dimensions) return $"{where}须挂在直径尺寸上，不能关闭尺寸标注";
        if (feature is "left" or "right")
        {
            var (low, high) = Face(p, i, feature == "left");
            // The 1e-6 margin treats equal neighbouring diameters as a hidden face.
            if (high - low <= 1e-6) return $"{where}在图上不可见（相邻段不更小），请改标相邻段的端面";
        }
        return null;
    }

    /// <summary>检查基准和几何公差，返回第一条不合规的原因；全部合规时返回 null。</summary>
    public static string GeometricProblem(RevolveDrawingArguments p)
    {
        // Null arrays count as empty, so a request without datums or tolerances is valid even
        // without a frame.
        RevolveDatum[] datums = p.Datums ?? [];
        RevolveGeometric[] items = p.Geometric ?? [];
        if (datums.Length == 0 && items.Length == 0) return null;
        if (!p.Frame) return "基准和几何公差需要图框";
        if (datums.Length > 6 || items.Length > 8) return "基准最多6个、几何公差最多8项";
        foreach (RevolveDatum d in datums)
        {
            // A null entry is rejected here, before the later LINQ checks read d.Letter.
            if (d is null || !GeometricTolerance.ValidLetter(d.Letter))
                return "基准字母须为单个大写字母，且不用 " + string.Join("、", "EFIJLMOPR".ToCharArray());
            if (d.Segment < 0 || d.Segment >= p.Segments.Length)
                return $"基准 {d.Letter} 的段号 {d.Segment} 无效（{p.Segments.Length}段，从0起）";
            if (!DatumFeatures.Contains(d.Feature))
                return $"基准 {d.Letter} 的feature须为 axis（外圆轴线）、boreAxis（内孔轴线）、left 或 right（端面）";
            if (FeatureProblem(p, d.Segment, d.Feature) is { } dBad) return $"基准 {d.Letter}：{dBad}";
        }
        // Letters must be unique across all datums.
        if (datums.Select(d => d.Letter).Distinct().Count() != datums.Length) return "基准字母不能重复";
        // Two datums on the same segment and feature are rejected, even when their letters differ.
        if (datums.GroupBy(d => (d.Segment, d.Feature)).Any(g => g.Count() > 1)) return "同一要素只标一个基准";
        for (int i = 0; i < items.Length; i++)
        {
            RevolveGeometric t = items[i];
            string prefix = $"第{i + 1}项几何公差";
            if (t is null) return prefix + "为空";
            // Parse returns null on failure and passes the reason out through problem.
            GeometricToleranceSpec spec = GeometricTolerance.Parse(t.Spec, out string problem);
            if (spec is null) return $"{prefix}“{t.Spec}”：{problem}";
            if (t.Segment < 0 || t.Segment >= p.Segments.Length)
                return $"{prefix}的段号 {t.Segment} 无效（{p.Segments.Length}段，从0起）";
            // The feature must be a key of AllowedKinds, which also gives the tolerance kinds
            // allowed on it.
            if (!AllowedKinds.TryGetValue(t.Feature, out string[] kinds))
                return $"{prefix}的feature须为 outer（外圆表面）、axis、boreAxis（轴线）、left 或 right（端面）";
            // For "outer" and "axis" FeatureProblem adds only the bore and dimension checks;
            // "outer" always passes.
            if (FeatureProblem(p, t.Segment, t.Feature) is { } bad) return $"{prefix}：{bad}";
            if (!kinds.Contains(spec.Kind))
                return $"{prefix}：{GeometricTolerance.Name(spec.Kind)}不能标在{FeatureName(t.Feature)}上" +
                       (spec.Kind == "coaxiality" ? "，同轴度用 axis 或 boreAxis" : "");
            // Every datum letter in the spec must be declared in datums; the first missing letter
            // is reported.
            if (spec.Datums.FirstOrDefault(letter => datums.All(d => d.Letter != letter)) is { } unknown)
                return $"{prefix}引用了基准 {unknown}，但没有在 datums 中标出该基准";
            // An outer-surface tolerance that refers to the outer-axis datum of the same segment
            // also counts as self-reference.
            if (datums.Any(d => spec.Datums.Contains(d.Letter) && d.Segment == t.Segment
                && (d.Feature == t.Feature || (d.Feature == "axis" && t.Feature == "outer"))))
                return prefix + "：被测要素不能以自身为基准";
        }
        return null;
    }

    /// <summary>根据排布算出每段在图纸上的包围盒。</summary>
    public static LayoutBox[] SegmentBoxes(RevolveDrawingArguments p, RevolveLayout layout)
    {
        // offset accumulates segment lengths along the axis. With a horizontal layout at (0,0) and
        // segments D=20/L=30 and D=40/L=10, the boxes are (0,-10,30,10) and (30,-20,40,20).
        var at = layout.AxisStart;
        double offset = 0; var boxes = new List<LayoutBox>();
        foreach (RevolveSegment sg in p.Segments)
        {
            double r = sg.D / 2;
            var a = layout.Stacked ? new CadPoint(at.X - r, at.Y + offset) : new CadPoint(at.X + offset, at.Y - r);
            var b = layout.Stacked ? new CadPoint(at.X + r, at.Y + offset + sg.L) : new CadPoint(at.X + offset + sg.L, at.Y + r);
            boxes.Add(new LayoutBox(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
            offset += sg.L;
        }
        return boxes.ToArray();
    }

    /// <summary>把“哪一段的哪个要素”解析成公差框引线的目标：目标点、引出方向和可用长度。</summary>
    public static RevolveTarget Target(RevolveDrawingArguments p, RevolveLayout layout, int i, string feature)
    {
        // A zero-length vector falls back to pointing straight down instead of dividing by zero.
        static CadPoint Unit(CadPoint v) { double L = Math.Sqrt(v.X * v.X + v.Y * v.Y); return L > 0 ? new CadPoint(v.X / L, v.Y / L) : new CadPoint(0, -1); }

        CadPoint at = layout.AxisStart;
        bool stacked = layout.Stacked;
        // The match tolerance grows with the drawing scale but is never below 1e-6.
        double tolerance = 1e-6 * Math.Max(1, layout.Scale);
        RevolveSegment[] segments = p.Segments;
        RevolveSegment target = segments[i];
        // from is the axial start of segment i, the sum of the lengths before it.
        double from = segments.Take(i).Sum(v => v.L);
        // P maps an axial/radial pair to drawing coordinates, and V maps a direction the same way
        // without the origin; stacked layouts send radial offsets to -X.
        CadPoint P(double along, double across) => stacked ? new CadPoint(at.X - across, at.Y + along) : new CadPoint(at.X + along, at.Y + across);
        CadPoint V(double along, double across) => stacked ? new CadPoint(-across, along) : new CadPoint(along, across);
        RevolveLinearNote LinearNote(int n, double radius) => DiameterNote(p, layout, n, radius);
        // OnLine anchors on the dimension line at the Start end and points from End toward Start,
        // so the leader extends beyond the dimension.
        RevolveTarget OnLine(RevolveLinearNote note) => new(note.Mode == "vertical"
                ? new CadPoint(note.Position.X, note.Start.Y) : new CadPoint(note.Start.X, note.Position.Y),
            Unit(new CadPoint(note.Start.X - note.End.X, note.Start.Y - note.End.Y)), 0, note);
        double to = from + target.L;
        double mid = (from + to) / 2, r = target.D / 2;
        switch (feature)
        {
            case "outer":
                // 外圆挂在直径尺寸线一侧较长的空段中点，两侧都留出间隙。
                double dim = LinearNote(i, r) is { } ol
                    ? (stacked ? ol.Position.Y - at.Y : ol.Position.X - at.X) : mid;
                // The usable span is trimmed at both ends by RevolveEdges.Cut.
                double from0 = from + RevolveEdges.Cut(p, i, false), to0 = to - RevolveEdges.Cut(p, i, true);
                // Both candidate spans keep 4*scale clear of the dimension line. For span 0..40,
                // dim=10 and scale 1, before is (0,6) and after is (14,40), so after wins with
                // midpoint 27 and length 26.
                double gap = 4 * layout.Scale;
                (double, double) before = (from0, Math.Min(to0, dim - gap));
                (double, double) after = (Math.Max(from0, dim + gap), to0);
                (double, double) best = before.Item2 - before.Item1 >= after.Item2 - after.Item1 ? before : after;
                // If the dimension leaves no room on either side, the whole trimmed span is used.
                if (best.Item2 - best.Item1 <= 0) best = (from0, to0);
                // The point lies on the -across surface line, and the direction points away from
                // the axis on that side.
                return new RevolveTarget(P((best.Item1 + best.Item2) / 2, -r), V(0, -1), best.Item2 - best.Item1);
            case "axis":
                // The outer axis hangs on the segment's outer diameter dimension.
                if (LinearNote(i, r) is { } onAxis) return OnLine(onAxis);
                throw new ArgumentException($"第{i + 1}段缺少直径尺寸，无法标外圆轴线");
            case "boreAxis":
                // 同径内孔的任一段有内孔直径尺寸就挂在它上面，否则挂在内孔圆的尺寸上。
                double boreRadius = target.Bore / 2;
                // Any segment with the same bore (within 1e-9) that carries a bore diameter note
                // will do, searched from segment 0 upward, so the note may belong to another
                // segment.
                for (int s = 0; s < segments.Length; s++)
                    if (Math.Abs(segments[s].Bore - target.Bore) < 1e-9 && LinearNote(s, boreRadius) is { } boreNote) return OnLine(boreNote);
                // The fallback is a round note centred on the axis line (only Center.Y is checked)
                // whose outer diameter equals the bore.
                var hole = layout.RoundNotes.FirstOrDefault(n => Math.Abs(n.Center.Y) < tolerance && Math.Abs(n.OuterDiameter - target.Bore) < 1e-6)
                           ?? throw new ArgumentException($"第{i + 1}段缺少内孔直径尺寸，无法标内孔轴线");
                // The target is the point on the bore circle opposite the note's text position,
                // with the direction pointing further away from that text.
                var dir = Unit(new CadPoint(hole.Position.X - hole.Center.X, hole.Position.Y - hole.Center.Y));
                return new RevolveTarget(new CadPoint(hole.Center.X - dir.X * boreRadius, hole.Center.Y - dir.Y * boreRadius), new CadPoint(-dir.X, -dir.Y), 0, null, hole);
            default:
                // Faces sit at the segment start or end, halfway across the visible band from
                // Face, and lead out diagonally away from the part.
                double x = feature == "left" ? from : to;
                var (low2, high) = Face(p, i, feature == "left");
                return new RevolveTarget(P(x, (low2 + high) / 2), Unit(V(feature == "left" ? -1 : 1, 1)), 0);
        }
    }

    /// <summary>是否画端视图：none 不画；auto 时实心键轴已有断面图、或剖视本身已足够时不画；其余都画。</summary>
    public static bool ShowsEndView(RevolveDrawingArguments p) => p.EndView switch
    {
        "none" => false,
        "auto" => !(p.Keyways is { Length: > 0 } && !RevolveViews.IsSection(p)
            && p.Segments.All(s => s.Bore == 0) && p.BoltCircle is null && p.Gear is null && (p.Recesses?.Length ?? 0) == 0 && p.BoreKeyway is null
            && RevolveViews.Sections(p).Any()) && !SectionSuffices(p),
        _ => true
    };

    /// <summary>剖视图且没有螺栓孔圆、齿轮、凹坑、内孔键槽和键槽时，主视图本身就表达完整。</summary>
    public static bool SectionSuffices(RevolveDrawingArguments p) => RevolveViews.IsSection(p)
                                                                     && p.BoltCircle is null && p.Gear is null
                                                                     && (p.Recesses?.Length ?? 0) == 0 && p.BoreKeyway is null
                                                                     && (p.Keyways?.Length ?? 0) == 0;

    /// <summary>尺寸文字（估计宽度加两侧留白）能否放进直径以内；只用于判断“塞得下吗”，不是精确排版。</summary>
    public static bool InsideText(string text, double diameter, double s) =>
        DimensionTextLength(text, diameter) * s + 2 * s <= diameter;

    /// <summary>尺寸链的开口环：没有公差、粗糙度、基准、几何公差、键槽和凹坑的段中直径最大的一段；少于两段或没有时为 -1。</summary>
    public static int OpenChainLink(RevolveDrawingArguments p) =>
        p.Segments.Length < 2 ? -1 : Enumerable.Range(0, p.Segments.Length).Where(i =>
        { var q = p.Segments[i]; return q.Fit is null && q.Upper is null && q.Lower is null && q.Ra is null && q.BoreFit is null && q.BoreUpper is null && q.BoreLower is null && q.BoreRa is null
                                        && !(p.Datums ?? []).Any(d => d.Segment == i) && !(p.Geometric ?? []).Any(t => t.Segment == i)
                                        && !(p.Keyways ?? []).Any(k => k.Segment == i) && !(p.Recesses ?? []).Any(r => r.Segment == i); })
              .ToArray() is { Length: > 0 } chain ? chain.MaxBy(i => p.Segments[i].D) : -1;

    /// <summary>剖切箭头、符号标注层线条、剖切标签和键槽标记所占的包围盒。</summary>
    public static LayoutBox[] SectionSymbolBoxes(RevolveLayout layout)
    {
        // Around pads the box of a segment by s on every side.
        static LayoutBox Around(CadPoint a, CadPoint b, double s) => new(Math.Min(a.X, b.X) - s, Math.Min(a.Y, b.Y) - s,
            Math.Max(a.X, b.X) + s, Math.Max(a.Y, b.Y) + s);
        var s = layout.Scale; var boxes = new List<LayoutBox>();
        // Arrows get 1.5*scale padding, and symbol-layer lines get one scale unit.
        foreach (var arrow in layout.SectionArrows) boxes.Add(Around(arrow.Tail, arrow.Tip, 1.5 * s));
        foreach (var line in layout.Lines.Where(l => l.Layer == "8符号标注层")) boxes.Add(Around(line.Start, line.End, s));
        foreach (var label in layout.Labels)
        {
            // Label width is estimated from the character count as half-width (2n+1)*s, with 3*s
            // above and below; "A" at s=1 gives a 6 by 6 box.
            double hw = (label.Text.Length * 2 + 1) * s;
            boxes.Add(new LayoutBox(label.Position.X - hw, label.Position.Y - 3 * s, label.Position.X + hw, label.Position.Y + 3 * s));
        }
        // KeyMarks may be null.
        foreach (var mark in layout.KeyMarks ?? []) boxes.AddRange(mark.Boxes);
        return boxes.ToArray();
    }

    /// <summary>直径的行：从左或从右看不被遮挡的台阶直径各成一行，按所在侧分组、由小到大编号。</summary>
    public static DiscRow[] DiscRows(RevolveDrawingArguments p)
    {
        // Each tuple is (segment index, diameter, side), with side -1 for left, 1 for right and 0
        // for hidden.
        var rows = new List<(int, double, int)>();
        var segments = p.Segments;
        for (int j = 0; j < segments.Length; j++)
        {
            double D = segments[j].D;
            // A diameter counts as seen from the left when no earlier segment is larger, and from
            // the right when no later one is. The first segment is always left. For D = 20, 40,
            // 30, segments 0 and 1 are left and segment 2 is right.
            int side = segments.Take(j).All(o => o.D <= D + 1e-9) ? -1
                : segments.Skip(j + 1).All(o => o.D <= D + 1e-9) ? 1 : 0;
            if (side != 0) rows.Add((j, D, side));
        }
        // 凹坑的上下两个直径也各算一行，与段外径或内孔直径相同的不重复。
        var pocketDiameters = new HashSet<double>();
        // Pocket rows use index -1. The HashSet stops repeats among pockets, and any diameter
        // equal to a segment's outer or bore diameter is skipped.
        foreach (var pk in RevolveRecesses.Pockets(p))
            foreach (double radius in new[] { pk.High, pk.Low })
                if (pocketDiameters.Add(radius * 2) && !segments.Any(o => Math.Abs(o.D - radius * 2) < 1e-9 || Math.Abs(o.Bore - radius * 2) < 1e-9))
                    rows.Add((-1, radius * 2, pk.Left ? -1 : 1));
        // Row numbers restart in each side group and rise with diameter; ties are broken by
        // segment index. For the 20/40/30 example, left rows are 20→0 and 40→1, and right is 30→0.
        return rows.GroupBy(item => item.Item3).SelectMany(g => g.OrderBy(item => item.Item2).ThenBy(item => item.Item1)
            .Select((item, row) => new DiscRow(item.Item1, item.Item2, item.Item3, row))).ToArray();
    }

    /// <summary>
    /// p.Roughness only decides whether the general symbol appears; its text is always "Ra 12.5".
    /// The symbol is placed 2*scale in from the top-right corner of the frame's composite region,
    /// and null is returned when either input is missing.
    /// </summary>
    public static SymbolGeometry GeneralRoughness(RevolveDrawingArguments p, FrameOptions frame)
    {
        if (p.Roughness is null || frame is null) return null;
        var region = CompositeLayout.For(frame).Region;
        double s = frame.Scale;
        var center = new CadPoint(region.Right - 2 * s, region.Top - 2 * s);
        return RoughnessSymbol.General(center, "Ra 12.5", s);
    }

    /// <summary>
    /// Each segment yields at most one outer mark and one bore mark, in segment order.
    /// </summary>
    public static RevolveRoughnessMark[] RoughnessMarks(RevolveDrawingArguments p, RevolveLayout layout)
    {
        var marks = new List<RevolveRoughnessMark>();
        var at = layout.AxisStart;
        bool stacked = layout.Stacked;
        // 轴向位置和径向位置换算成图纸坐标。
        CadPoint D(double along, double across) => stacked ? new CadPoint(at.X - across, at.Y + along) : new CadPoint(at.X + along, at.Y + across);
        // side is the outward normal on the +across surface: (0,1) horizontally and (-1,0) when
        // stacked, because across maps to -X.
        var side = stacked ? new CadPoint(-1, 0) : new CadPoint(0, 1);
        // x is the axial start of the current segment.
        var segments = p.Segments; var x = 0.0;
        for (var i = 0; i < segments.Length; i++)
        {
            var seg = segments[i]; var e = x + seg.L;
            // 外圆 Ra：避开本段键槽和直径尺寸线，标在最长空段的中点；对侧留一个备选位置。
            if (seg.Ra is not null)
            {
                var note = DiameterNote(p, layout, i, seg.D / 2);
                // from0 is the axial position of the diameter dimension, or NaN when there is
                // none.
                double from0 = note is not null
                    ? (stacked ? note.Start.Y - at.Y : note.Start.X - at.X)
                    : double.NaN;
                // Blocked intervals are the keyways of this segment, where a round keyway starts
                // at From minus half its width, plus 6*scale either side of the dimension.
                // They are sorted so the sweep below works.
                var blocked = (p.Keyways ?? []).Where(k => k.Segment == i)
                    .Select(k => { double begin = x + (k.Type == "round" ? k.From - k.W / 2 : k.From); return (begin, begin + k.L); })
                    .Concat(double.IsNaN(from0) ? [] : new[] { (from0 - 6 * layout.Scale, from0 + 6 * layout.Scale) })
                    .OrderBy(v => v.Item1).ToArray();
                var free = new List<(double, double)>(); var start = x + RevolveEdges.Cut(p, i, false);
                var limit = e - RevolveEdges.Cut(p, i, true);
                // The sweep collects the gaps between blocked intervals. For a 0..50 segment with
                // a keyway at 10..30, a dimension at 40 and scale 1, the free spans are (0,10),
                // (30,34) and (46,50), so the mark goes at 5.
                foreach (var (from, to) in blocked) { if (from > start) free.Add((start, from)); start = Math.Max(start, to); }
                if (limit > start) free.Add((start, limit));
                // If everything is blocked, the whole segment is used.
                var span = free.Count > 0 ? free.MaxBy(v => v.Item2 - v.Item1) : (x, e);
                // The mark sits on the +across surface with a width equal to the free span; the
                // matching point on the -across surface, with the opposite normal, is the
                // alternative.
                marks.Add(new RevolveRoughnessMark(i, false, RoughnessSymbol.Normalize(seg.Ra),
                    D((span.Item1 + span.Item2) / 2, seg.D / 2), side, span.Item2 - span.Item1,
                    null, D((span.Item1 + span.Item2) / 2, -seg.D / 2),
                    new CadPoint(-side.X, -side.Y)));
            }
            // 内孔 Ra：两端都看不进去时标在段中点，否则标在选定的一端附近。
            if (seg.BoreRa is not null && seg.Bore > 0)
            {
                // A bore is visible from the left end when no earlier segment has a smaller bore,
                // and from the right end when no later one does.
                bool tailFits = Enumerable.Range(0, i).All(k => segments[k].Bore >= segments[i].Bore);
                bool headFits = Enumerable.Range(i + 1, segments.Length - i - 1).All(k => segments[k].Bore >= segments[i].Bore);
                // When both ends are open, the end nearer the segment's midpoint wins, and ties go
                // to the left.
                bool towardTail = tailFits && (!headFits || x + seg.L / 2 <= Enumerable.Sum(segments, v => v.L) - (x + seg.L / 2));
                // The anchor is inset from the chosen end by a quarter of the length, capped at
                // 6*scale; L=40 at scale 1 gives 6.
                var anchor = D(towardTail ? x + Math.Min(seg.L * 0.25, 6 * layout.Scale) : e - Math.Min(seg.L * 0.25, 6 * layout.Scale), seg.Bore / 2);
                var opposite = new CadPoint(-side.X, -side.Y);
                // A bore hidden from both ends gets a mark at its middle with width 0.
                if (!(tailFits || headFits))
                    marks.Add(new RevolveRoughnessMark(i, true, RoughnessSymbol.Normalize(seg.BoreRa), D((x + e) / 2, seg.Bore / 2), side, 0,
                        null, D((x + e) / 2, seg.Bore / 2), opposite));
                else
                    marks.Add(new RevolveRoughnessMark(i, true, RoughnessSymbol.Normalize(seg.BoreRa), anchor,
                        stacked ? new CadPoint(0, towardTail ? -1 : 1) : new CadPoint(towardTail ? -1 : 1, 0), 0,
                        side, anchor, opposite));
            }
            x += segments[i].L;
        }
        return marks.ToArray();
    }

    /// <summary>第 i 段范围内、半径为 radius 的直径尺寸。</summary>
    public static RevolveLinearNote DiameterNote(RevolveDrawingArguments p, RevolveLayout layout, int i, double radius)
    {
        // at is the axial coordinate of the axis start, so segment spans can be compared in
        // drawing units.
        double at = layout.Stacked ? layout.AxisStart.Y : layout.AxisStart.X;
        double tolerance = 1e-6 * Math.Max(1, layout.Scale);
        double from = p.Segments.Take(i).Sum(v => v.L), to = from + p.Segments[i].L;
        // The first note with a matching radius whose ends both fall inside the segment's axial
        // span, within tolerance, is returned; notes crossing a segment boundary never match.
        return layout.LinearNotes.FirstOrDefault(n => Math.Abs(n.Radius - radius) < tolerance
            && Math.Min(layout.Stacked ? n.Start.Y : n.Start.X, layout.Stacked ? n.End.Y : n.End.X) > at + from - tolerance
            && Math.Max(layout.Stacked ? n.Start.Y : n.Start.X, layout.Stacked ? n.End.Y : n.End.X) < at + to + tolerance);
    }

    public static double DimensionTextLength(string text, double measurement)
    {
        // %%c becomes Ø, and the <> placeholder becomes N(measurement).
        string value = text.Replace("%%c", "Ø", StringComparison.OrdinalIgnoreCase)
            .Replace("<>", N(measurement), StringComparison.Ordinal);
        // 堆叠：左右哪段长用哪段（{\H0.8x;\S左^右;} → 左右）。
        value = Regex.Replace(value, @"\{\\H[\d.]+x;\\S([^\^;]*)\^([^;]*);\}", m => m.Groups[1].Length >= m.Groups[2].Length ? m.Groups[1].Value : m.Groups[2].Value);
        // Text that ends up empty falls back to the measurement itself.
        if (value.Length == 0) value = N(measurement);
        // Characters at or above U+2E80 count 3.5 units and all others 2.6, plus 1. "Ø20" gives
        // 3*2.6+1 = 8.8, so InsideText needs diameter >= 10.8*s.
        return value.Sum(c => c >= 0x2e80 ? 3.5 : 2.6) + 1;
    }
}
