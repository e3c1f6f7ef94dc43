/*
 * Lays out a plate drawing: the plate-face (top) view with its outline, holes, slots and centre
 * lines, the aligned thickness (front) view above it when t > 0, the dimensions the feature audit
 * looks for, and the technical note. Layout validates, then tries scales, papers and orientations
 * in the same order as the revolve tool until the views fit above the note, clear of the general
 * roughness symbol, the parts list and the accessory row. Build is a pure function of the
 * arguments, frame, scale and top-view origin, so a trial build at the zero point measures what
 * the final build places after shifting.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static partial class PlateDrawingTools
{
    private const string OutlineLayer = "1轮廓实线层", ThinLayer = "2细线层", CenterLayer = "3中心线层", HiddenLayer = "4虚线层";
    private const string CountersinkSymbol = "{\\Fgdt;w}";

    /// <summary>
    /// Invalid arguments stop with the validation message in an ArgumentException. Views that fit
    /// nowhere, a pinned sheet included, are still laid out on the last candidate and carry a note
    /// saying they overflow (“超出图框”), which ParametricPartTools reads to grow the sheet.
    /// </summary>
    public static PlateLayout Layout(PlateDrawingArguments p)
    {
        var check = Validate(p, false);
        if (!check.Valid) throw new ArgumentException(check.Message);
        return Fit(p);
    }

    private static bool Overflows(PlateLayout layout) => layout.Notes?.Any(n => n.Contains("超出图框", StringComparison.Ordinal)) == true;

    private static FrameOptions Sheet(PlateDrawingArguments p, string paper, string orientation, double scale) =>
        new(paper, orientation, scale, p.Origin ?? default, true, true, true, true, false);

    private static PlateLayout Fit(PlateDrawingArguments p)
    {
        // Without a frame no fitting is done: scale defaults to 1 and the origin to the zero point.
        if (!p.Frame) return Build(p, null, p.Scale ?? 1.0, p.Origin ?? default);
        var technical = TechnicalLines(p);
        double noteHeight = TechnicalHeight(technical), noteWidth = TechnicalNoteLayout.EstimateWidth(technical);
        // Without a scale the candidates come from the size of the unframed views on paper.
        double[] candidates = p.Scale is { } fixedScale ? [fixedScale] : DrawingScale.Auto(ps =>
        {
            var b = Build(p, null, ps, default).Bounds;
            return ((b.Right - b.Left) / ps, (b.Top - b.Bottom) / ps);
        });
        (FrameOptions Options, double Scale, CadPoint Center)? fallback = null;
        foreach (var scale in candidates)
        {
            PlateBounds ib = Build(p, null, scale, default).Bounds;
            // 没给比例时只试到 A2，比例已定时试到 A0。
            foreach (var paper in p.Paper is { } pin ? new[] { pin } : p.Scale is null ? new[] { "A4", "A3", "A2" } : Papers)
            foreach (var orientation in p.Orientation is { } forced ? new[] { forced } : FrameTools.AutoOrientations(paper))
            {
                var options = Sheet(p, paper, orientation, scale);
                FrameLayout fl = FrameTools.Layout(options);
                // The usable area is the inner border inset 6 paper mm, above the technical note.
                double left = options.Origin.X + (fl.InnerFirst.X + 6) * scale;
                double right = options.Origin.X + (fl.InnerOpposite.X - 6) * scale;
                double floor = TechnicalNoteLayout.ViewsFloor(options, scale, noteHeight, 0, noteWidth) + 4 * scale;
                double top = options.Origin.Y + (fl.InnerOpposite.Y - 6) * scale;
                // 通用粗糙度符号与视图留 4 mm：视图放不到它下方而能放在它左侧时收窄右边界，否则压低上边界。
                var roughness = GeneralRoughness(p, options);
                if (roughness is not null)
                {
                    double notesBottom = roughness.Box.Bottom - 4 * scale, notesLeft = roughness.Box.Left - 4 * scale;
                    if (ib.Top - ib.Bottom > Math.Min(top, notesBottom) - floor && ib.Top - ib.Bottom <= top - floor
                        && ib.Right - ib.Left <= notesLeft - left)
                        right = notesLeft;
                    else
                        top = Math.Min(top, notesBottom);
                }
                // 明细表的上缘参与避让：视图下缘抬到表格上方 4 mm。
                var table = p.Bom || p.Balloons ? TableBox(BomDrafts(p), options) : null;
                if (table is not null) floor = Math.Max(floor, table.Top + 4 * scale);
                if (right - left < ib.Right - ib.Left || top - floor < ib.Top - ib.Bottom) continue;
                // Offset that centres the views in the free box.
                var contentCenter = new CadPoint((left + right - ib.Left - ib.Right) / 2, (floor + top - ib.Bottom - ib.Top) / 2);
                LayoutBox noteBox = TechnicalNoteLayout.Box(options, scale, noteHeight, 0, noteWidth);
                fallback ??= (options, scale, contentCenter);
                if (p.Parts is not { Length: > 0 })
                {
                    var framed = CompositeLayout.ClearOfKeepOuts(options,
                        new LayoutBox(ib.Left + contentCenter.X, ib.Bottom + contentCenter.Y, ib.Right + contentCenter.X, ib.Top + contentCenter.Y),
                        contentCenter, floor, right);
                    if (framed is { } settled)
                        return Build(p, options, scale, settled) with { TechnicalBox = noteBox, TableBox = table };
                    continue;
                }
                // 配件示意和视图一起做可行性装箱：不离开图幅内容区，也不压着说明、表格和粗糙度符号。
                var area = CompositeLayout.For(options);
                var partDims = PartEstimate(p.Parts);
                LayoutBox[] partKeeps = [.. area.Avoid, noteBox, .. roughness is null ? Array.Empty<LayoutBox>() : [roughness.Box],
                    .. table is null ? Array.Empty<LayoutBox>() : [table]];
                var partRequest = p.Parts.Select(i => new PartRowItem(i.Id, i.Count)).ToArray();
                // View positions: top-left, below the code box, centred, then left at centre height.
                var centers = new List<CadPoint> { new(left - ib.Left, top - ib.Top) };
                if (area.Avoid.Length > 1) centers.Add(new(left - ib.Left, Math.Min(top, area.Avoid[1].Bottom - 6 * scale) - ib.Top));
                centers.Add(contentCenter);
                centers.Add(new(left - ib.Left, contentCenter.Y));
                foreach (var center in centers)
                {
                    LayoutBox probe = new(ib.Left + center.X, ib.Bottom + center.Y, ib.Right + center.X, ib.Top + center.Y);
                    if (!area.Region.Contains(probe) || partKeeps.Any(probe.Overlaps)) continue;
                    foreach (var placement in new[] { "right", "below" })
                    {
                        var partPlan = new PartRowArguments(partRequest, area.Region, probe, placement, 10 * scale, 8 * scale, [.. partKeeps, probe]);
                        if (CompositeLayout.PlaceRow(partDims, partPlan) is null) continue;
                        return Build(p, options, scale, center) with { PartsRelation = placement, TechnicalBox = noteBox, TableBox = table };
                    }
                }
            }
        }
        // Something fitted but clearance or part placement never succeeded: that first fit is
        // used with a note to adjust it by hand.
        if (fallback is { } chosen)
            return Build(p, chosen.Options, chosen.Scale, chosen.Center) with
            {
                TechnicalBox = TechnicalNoteLayout.Box(chosen.Options, chosen.Scale, noteHeight, 0, noteWidth),
                TableBox = p.Bom || p.Balloons ? TableBox(BomDrafts(p), chosen.Options) : null,
                Notes = [p.Parts is { Length: > 0 } ? "图幅偏紧，配件示意可能和其它内容挨得较近，可按需挪动或加大图幅。" : "视图离左上角代号栏较近，可按需挪动。"]
            };
        // Nothing fitted: the last candidate scale on the pinned paper or A0, centred in the same
        // inner box, with a note that the views overflow.
        double finalScale = candidates[^1];
        var finalOptions = Sheet(p, p.Paper ?? "A0", p.Orientation ?? "landscape", finalScale);
        FrameLayout finalFrame = FrameTools.Layout(finalOptions);
        PlateBounds finalBounds = Build(p, null, finalScale, default).Bounds;
        double finalLeft = finalOptions.Origin.X + (finalFrame.InnerFirst.X + 6) * finalScale;
        double finalRight = finalOptions.Origin.X + (finalFrame.InnerOpposite.X - 6) * finalScale;
        double finalFloor = TechnicalNoteLayout.ViewsFloor(finalOptions, finalScale, noteHeight, 0, noteWidth) + 4 * finalScale;
        double finalTop = finalOptions.Origin.Y + (finalFrame.InnerOpposite.Y - 6) * finalScale;
        var finalCenter = new CadPoint((finalLeft + finalRight - finalBounds.Left - finalBounds.Right) / 2,
            (finalFloor + finalTop - finalBounds.Bottom - finalBounds.Top) / 2);
        return Build(p, finalOptions, finalScale, finalCenter) with
        {
            TechnicalBox = TechnicalNoteLayout.Box(finalOptions, finalScale, noteHeight, 0, noteWidth),
            TableBox = p.Bom || p.Balloons ? TableBox(BomDrafts(p), finalOptions) : null,
            Notes = [$"按{finalOptions.Paper}、{DrawingScale.Text(finalScale)}出图时视图超出图框，已照常画出，可调整比例或图幅。"]
        };
    }

    /// <summary>
    /// The user's lines, or one default line when Tech is null; numbering the user typed is
    /// stripped, duplicates dropped, then everything is renumbered and cut into 35-character
    /// pieces, only the first carrying the number.
    /// </summary>
    private static string[] TechnicalLines(PlateDrawingArguments p) =>
        (p.Tech ?? ["去毛刺，锐边倒钝"])
            .Select(line => Regex.Replace(line ?? "", "^\\s*\\d+\\s*[.、．)）]\\s*", "", RegexOptions.CultureInvariant, Limit))
            .Where(line => line.Length > 0).Distinct()
            .SelectMany((line, i) => Wrap($"{i + 1}. {line}", 35)).ToArray();

    // Height of the note block: (lines + 1 title) × 6 plus a 6 title gap.
    private static double TechnicalHeight(string[] lines) => (lines.Length + 1) * 6 + 6;

    private static IEnumerable<string> Wrap(string text, int width)
    {
        for (int i = 0; i < text.Length; i += width) yield return text.Substring(i, Math.Min(width, text.Length - i));
    }

    /// <summary>
    /// at is the top view's plate-local origin in drawing units. Model geometry is true size,
    /// while every annotation offset is multiplied by s so it keeps its size on paper. The
    /// thickness view sits 20·s above the top view, aligned with it.
    /// </summary>
    private static PlateLayout Build(PlateDrawingArguments p, FrameOptions? frame, double s, CadPoint at)
    {
        double w = p.W, h = p.H, t = p.T;
        CadPoint A(double x, double y) => new(at.X + x, at.Y + y);
        double fb = at.Y + h + 20 * s;
        var lines = new List<FrameLine>();
        var curves = new List<PlateFeatureCurve>();
        var linear = new List<PlateLinearNote>();
        var round = new List<PlateRoundNote>();
        var extent = new List<CadPoint> { A(0, 0), A(w, h) };
        void Line(CadPoint a, CadPoint b, string layer) { lines.Add(new FrameLine(a, b, layer)); extent.Add(a); extent.Add(b); }
        void Disk(CadPoint c, double r) { extent.Add(new(c.X - r, c.Y - r)); extent.Add(new(c.X + r, c.Y + r)); }
        void Cross(CadPoint c, double arm)
        {
            Line(new(c.X - arm, c.Y), new(c.X + arm, c.Y), CenterLayer);
            Line(new(c.X, c.Y - arm), new(c.X, c.Y + arm), CenterLayer);
        }

        // 板面视图外形：自定义轮廓、四角倒角八条边、四角圆角或四条直边，首尾相接、逆时针。
        PlateEdge[] outline;
        if (p.Profile is not null) outline = PlateProfileGeometry.Outline(p, at);
        else if (p.C > 0)
        {
            double k = p.C;
            CadPoint[] v = [A(k, 0), A(w - k, 0), A(w, k), A(w, h - k), A(w - k, h), A(k, h), A(0, h - k), A(0, k)];
            outline = v.Select((q, i) => new PlateEdge(q, v[(i + 1) % v.Length])).ToArray();
        }
        else if (p.R > 0)
        {
            double r = p.R;
            outline =
            [
                new(A(r, 0), A(w - r, 0)), new(A(w - r, 0), A(w, r), A(w - r, r), r, 270, 360),
                new(A(w, r), A(w, h - r)), new(A(w, h - r), A(w - r, h), A(w - r, h - r), r, 0, 90),
                new(A(w - r, h), A(r, h)), new(A(r, h), A(0, h - r), A(r, h - r), r, 90, 180),
                new(A(0, h - r), A(0, r)), new(A(0, r), A(r, 0), A(r, r), r, 180, 270),
            ];
        }
        else
        {
            CadPoint[] v = [A(0, 0), A(w, 0), A(w, h), A(0, h)];
            outline = v.Select((q, i) => new PlateEdge(q, v[(i + 1) % v.Length])).ToArray();
        }

        // 孔：孔体圆（螺纹为小径粗实线圆）、沉孔/沉头孔口部整圆、螺纹大径约 3/4 圈细实线弧、十字中心线。
        var instances = Instances(p).Select(x => (x.Group, Center: new CadPoint(at.X + x.Center.X, at.Y + x.Center.Y))).ToArray();
        var holes = instances.Select(x => new ExampleCircle(x.Center, BodyRadius(x.Group))).ToArray();
        foreach (var (g, c) in instances)
        {
            double outer = OuterRadius(g);
            if (g.Kind is "counterbore" or "countersink") curves.Add(new PlateFeatureCurve(c, g.Cd!.Value / 2, 0, 360, true, OutlineLayer));
            if (g.Kind == "thread") curves.Add(new PlateFeatureCurve(c, g.D / 2, 180, 90, false, ThinLayer));
            Disk(c, outer);
            Cross(c, outer + 3 * s);
        }

        // 腰形孔：两端半圆、两条直边、轴向中心线和两端圆心的短中心线。
        var slots = SlotInstances(p).Select(x => (A: A(x.A.X, x.A.Y), B: A(x.B.X, x.B.Y), x.Q, Slot: p.Slots![x.Index])).ToArray();
        foreach (var (a, b, q, slot) in slots)
        {
            bool vertical = slot.Angle == 90;
            curves.Add(vertical ? new PlateFeatureCurve(a, q, 180, 360, false, OutlineLayer) : new PlateFeatureCurve(a, q, 90, 270, false, OutlineLayer));
            curves.Add(vertical ? new PlateFeatureCurve(b, q, 0, 180, false, OutlineLayer) : new PlateFeatureCurve(b, q, 270, 90, false, OutlineLayer));
            double nx = vertical ? q : 0, ny = vertical ? 0 : q, ux = vertical ? 0 : 1, uy = vertical ? 1 : 0, reach = q + 2 * s;
            Line(new(a.X - nx, a.Y - ny), new(b.X - nx, b.Y - ny), OutlineLayer);
            Line(new(a.X + nx, a.Y + ny), new(b.X + nx, b.Y + ny), OutlineLayer);
            Line(new(a.X - ux * reach, a.Y - uy * reach), new(b.X + ux * reach, b.Y + uy * reach), CenterLayer);
            foreach (var end in new[] { a, b }) Line(new(end.X - uy * reach, end.Y - ux * reach), new(end.X + uy * reach, end.Y + ux * reach), CenterLayer);
            Disk(a, q);
            Disk(b, q);
        }

        // 厚度视图（从 -Y 看向 +Y，与板面视图长对正）：外框、倒角或轮廓转折线、通孔虚线与中心线。
        if (t > 0)
        {
            Line(new(at.X, fb), new(at.X + w, fb), OutlineLayer);
            Line(new(at.X, fb + t), new(at.X + w, fb + t), OutlineLayer);
            Line(new(at.X, fb), new(at.X, fb + t), OutlineLayer);
            Line(new(at.X + w, fb), new(at.X + w, fb + t), OutlineLayer);
            if (p.Profile is null && p.C > 0)
                foreach (double x in new[] { at.X + p.C, at.X + w - p.C }) Line(new(x, fb), new(x, fb + t), OutlineLayer);
            if (p.Profile is not null)
                foreach (var (x, layer) in PlateProfileGeometry.Projection(p)) Line(new(at.X + x, fb), new(at.X + x, fb + t), layer);
            var hidden = new HashSet<double>();
            var axes = new HashSet<double>();
            foreach (var (g, c) in instances)
            {
                foreach (double x in new[] { c.X - g.D / 2, c.X + g.D / 2 })
                    if (hidden.Add(Math.Round(x, 7))) Line(new(x, fb), new(x, fb + t), HiddenLayer);
                if (axes.Add(Math.Round(c.X, 7))) Line(new(c.X, fb - 3 * s), new(c.X, fb + t + 3 * s), CenterLayer);
            }
        }

        if (p.Dimensions)
        {
            int below = 0, left = 0, right = 0;
            double Below() => at.Y - (10 + 8 * below++) * s;
            double Left() => at.X - (10 + 8 * left++) * s;
            double Right() => at.X + w + (10 + 8 * right++) * s;
            var diagonal = new CadPoint(Math.Sqrt(0.5), Math.Sqrt(0.5));
            CadPoint Out(CadPoint c, double r) => new(c.X + diagonal.X * r, c.Y + diagonal.Y * r);

            // 长：有厚度视图时标在其上缘，否则标在板面视图最高处的左右两端之间。
            if (t > 0)
            {
                linear.Add(new(new(at.X, fb + t), new(at.X + w, fb + t), new(at.X + w / 2, fb + t + 10 * s), "horizontal"));
                linear.Add(new(new(at.X + w, fb), new(at.X + w, fb + t), new(at.X + w + 10 * s, fb + t / 2), "vertical"));
            }
            else
            {
                CadPoint l = TopAt(0), r = TopAt(w);
                linear.Add(new(l, r, new(at.X + w / 2, at.Y + h + 10 * s), "horizontal"));
            }
            if (p.Profile is null && p.C > 0)
            {
                linear.Add(new(at, A(p.C, 0), new(at.X + p.C / 2, Below()), "horizontal"));
                linear.Add(new(at, A(0, p.C), new(Left(), at.Y + p.C / 2), "vertical"));
            }
            linear.Add(new(at, A(0, h), new(Left(), at.Y + h / 2), "vertical"));
            if (p.Profile is null && p.C == 0 && p.R > 0)
            {
                var c = A(w - p.R, h - p.R);
                round.Add(new(c, p.R, Out(c, p.R + 8 * s), false, "R<>"));
            }

            // 孔与腰形孔中心的坐标链：X 从左下角起依次量到各列最低的中心，Y 从右下角起依次量到各行最右的中心。
            var centers = instances.Select(x => x.Center).Concat(slots.Select(x => new CadPoint((x.A.X + x.B.X) / 2, (x.A.Y + x.B.Y) / 2))).ToArray();
            if (centers.Length > 0)
            {
                double row = Below();
                CadPoint cursor = at;
                foreach (double x in centers.Select(c => c.X).Distinct().Order())
                {
                    var best = centers.Where(c => c.X == x).MinBy(c => c.Y);
                    linear.Add(new(cursor, best, new((cursor.X + best.X) / 2, row), "horizontal"));
                    cursor = best;
                }
                double column = Right();
                cursor = A(w, 0);
                foreach (double y in centers.Select(c => c.Y).Distinct().Order())
                {
                    var best = centers.Where(c => c.Y == y).MaxBy(c => c.X);
                    linear.Add(new(cursor, best, new(column, (cursor.Y + best.Y) / 2), "vertical"));
                    cursor = best;
                }
            }

            // 自定义轮廓：各半径标一次；凸轮廓的全部顶点、凹轮廓的拐角（含圆弧两侧直线的虚交点）标 X/Y 坐标。
            if (p.Profile is not null)
            {
                var edges = PlateProfileGeometry.Edges(p);
                foreach (var arc in edges.Where(e => e.Center is not null).GroupBy(e => Math.Round(e.Radius, 7)).Select(g => g.First()))
                {
                    double angle = arc.Start + arc.Sweep / 2;
                    var c = A(arc.Center!.Value.X, arc.Center.Value.Y);
                    round.Add(new(c, arc.Radius, new(c.X + Math.Cos(angle) * (arc.Radius + 8 * s), c.Y + Math.Sin(angle) * (arc.Radius + 8 * s)), false, "R<>"));
                }
                var points = PlateProfileGeometry.IsConcave(p) ? PlateProfileGeometry.Corners(p) : edges.Select(e => e.A).ToArray();
                foreach (double x in points.Select(v => v.X).Where(x => x > 1e-6 && x < w - 1e-6).DistinctBy(x => Math.Round(x, 7)).Order())
                    linear.Add(new(at, A(x, 0), new(at.X + x / 2, Below()), "horizontal"));
                foreach (double y in points.Select(v => v.Y).Where(y => y > 1e-6 && y < h - 1e-6).DistinctBy(y => Math.Round(y, 7)).Order())
                    linear.Add(new(A(w, 0), A(w, y), new(Right(), at.Y + y / 2), "vertical"));
            }

            // 孔径：同型同尺寸同公差的孔合标一次（n×），引在其中最低、再最左的那个孔上。
            foreach (var same in instances.GroupBy(x => (x.Group.Kind, x.Group.D, x.Group.Cd, x.Group.Cdepth, x.Group.Angle, x.Group.Pitch, Tolerance: ToleranceText(x.Group))))
            {
                var (g, c) = same.OrderBy(x => x.Center.Y).ThenBy(x => x.Center.X).First();
                round.Add(new(c, g.D / 2, Out(c, OuterRadius(g) + 8 * s), true, NoteText(g, same.Count())));
            }
            // 腰形孔：同规格标一次端部半径和两端圆心距。
            foreach (var same in slots.GroupBy(x => (x.Slot.Length, x.Slot.Width, x.Slot.Angle)))
            {
                var (a, b, q, slot) = same.First();
                int count = same.Count();
                round.Add(new(b, q, Out(b, q + 8 * s), false, (count > 1 ? count + "×" : "") + "R<>"));
                linear.Add(slot.Angle == 90
                    ? new(a, b, new(a.X + q + 6 * s, (a.Y + b.Y) / 2), "vertical")
                    : new(a, b, new((a.X + b.X) / 2, a.Y + q + 6 * s), "horizontal"));
            }
        }

        // Bounds hold every drawn point and an estimated box around each dimension text, plus a
        // 10·s margin (15·s on the right).
        foreach (var curve in curves) Disk(curve.Center, curve.Radius);
        if (t > 0) extent.Add(new(at.X, fb + t));
        foreach (var note in linear) TextBox(note.Position, "000.00");
        foreach (var note in round) TextBox(note.Position, note.Text);
        PlateBounds bounds = new(extent.Min(v => v.X) - 10 * s, extent.Min(v => v.Y) - 10 * s,
            extent.Max(v => v.X) + 15 * s, extent.Max(v => v.Y) + 10 * s);
        // Without a frame there is no technical note; with one it is placed by TechnicalNoteLayout.
        string[] technical = frame is null ? [] : TechnicalLines(p);
        CadPoint notesAt = frame is null
            ? new(bounds.Right, bounds.Top)
            : TechnicalNoteLayout.Top(frame, s, TechnicalHeight(technical), 0, TechnicalNoteLayout.EstimateWidth(technical));
        return new PlateLayout(frame!, s, at, fb, outline, holes, [.. lines], [.. linear], [.. round], bounds, notesAt, technical,
            "below", null, null, curves.Count > 0 ? [.. curves] : null, null);

        // The highest outline point at plate-local x, shifted into drawing units.
        CadPoint TopAt(double x)
        {
            if (p.Profile is null) return A(x, h - (p.C > 0 ? p.C : p.R));
            var top = PlateProfileGeometry.Edges(p).SelectMany(e => e.Extrema()).Where(v => Math.Abs(v.X - x) < 1e-6)
                .DefaultIfEmpty(new CadPoint(x, h)).MaxBy(v => v.Y);
            return A(top.X, top.Y);
        }

        // 3.5 mm text: about 0.7·3.5 paper mm per character, centred on the position.
        void TextBox(CadPoint at0, string text)
        {
            int length = Regex.Replace(text, "\\{\\\\Fgdt;.\\}|%%[cpd]|\\\\P", "#", RegexOptions.CultureInvariant, Limit).Replace("<>", "000").Length;
            double half = length * 2.45 * s / 2;
            extent.Add(new(at0.X - half, at0.Y - 3 * s));
            extent.Add(new(at0.X + half, at0.Y + 3 * s));
        }
    }

    /// <summary>
    /// Size text of one hole kind: n× prefix, then %%c&lt;&gt; with its tolerance; a thread is
    /// named M·d (fine pitch ×P) with its tolerance class, a counterbore and a countersink add their
    /// mouth on a second line.
    /// </summary>
    private static string NoteText(PlateHoleGroup g, int count)
    {
        string n = count > 1 ? count + "×" : "";
        string tolerance = ToleranceText(g);
        return g.Kind switch
        {
            "thread" => $"{n}M{N(g.D)}{(g.Pitch is { } pitch && RevolveHoles.Thread("M" + N(g.D)) is { } coarse && Math.Abs(coarse.Pitch - pitch) > 1e-9 ? "×" + N(pitch) : "")}{(tolerance == "" ? "" : "-" + tolerance)}",
            "counterbore" => $"{n}%%c<>{tolerance}\\P{RevolveHoles.CounterboreSymbol}%%c{N(g.Cd!.Value)}{(g.Cdepth is { } depth ? RevolveHoles.DepthSymbol + N(depth) : "")}",
            "countersink" => $"{n}%%c<>{tolerance}\\P{CountersinkSymbol}%%c{N(g.Cd!.Value)}×{N(g.Angle ?? 90)}%%d",
            _ => $"{n}%%c<>{tolerance}"
        };
    }
}
