/*
 * Computes the drawing space taken by dimension text, by dimension and extension lines, and by the
 * solid sections of a turned part. It then uses those boxes as obstacles when it places
 * surface-roughness symbols and chamfer/fillet notes. PlanRoughness and PlanEdgeNotes combine
 * these boxes with the frame's avoid zones, the technical-note and table boxes, the secondary view
 * boxes and the section-symbol boxes into one growing obstacle list. Each symbol or note they
 * place is added to that list, and its leader is added to a leader list, so marks are placed in
 * order and later ones avoid earlier ones. LayoutProblems rebuilds the text boxes and checks them,
 * along with an optional roughness plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaTro.Domain;

/// <summary>回转体零件工程图的版面落位与检查工具。</summary>
public static partial class RevolveDrawingTools
{
    /// <summary>全部尺寸文字框（线性尺寸文字、直径/半径文字）。</summary>
    public static LayoutBox[] DimensionTextBoxes(RevolveLayout layout)
    {
        // 半高 2.5s、半宽 DimensionTextLength·s/2。
        var s = layout.Scale;
        // H is the half-height of every text box, so at scale 2 each box is 10 units tall.
        double H = 2.5 * s;
        var boxes = new System.Collections.Generic.List<LayoutBox>();
        foreach (var note in layout.LinearNotes)
        {
            var vertical = note.Mode == "vertical";
            // The span between Start and End, measured along the dimension's own direction, is
            // passed to DimensionTextLength together with the text.
            var len = vertical ? Math.Abs(note.End.Y - note.Start.Y) : Math.Abs(note.End.X - note.Start.X);
            // hw is the half-width in drawing units; a text length of 10 at scale 2 gives a
            // half-width of 10.
            var hw = DimensionTextLength(note.Text, len) * s / 2.0;
            // Without an explicit TextAt, vertical text sits AlignedTextOffset·s to the left of
            // the dimension line at the middle of the span. Horizontal text is centred between the
            // ends, at the dimension line's Y.
            var at = note.TextAt ?? (vertical
                ? new CadPoint(note.Position.X - RevolveDrawingTools.AlignedTextOffset * s, (note.Start.Y + note.End.Y) / 2.0)
                : new CadPoint((note.Start.X + note.End.X) / 2.0, note.Position.Y));
            // Vertical notes swap half-width and half-height so the box stands upright. For
            // example, text at (100,50) with H=5 and hw=10 gives x 95..105 and y 40..60.
            boxes.Add(vertical ? new LayoutBox(at.X - H, at.Y - hw, at.X + H, at.Y + hw) : new LayoutBox(at.X - hw, at.Y - H, at.X + hw, at.Y + H));
        }
        foreach (var note in layout.RoundNotes)
        {
            // The label only sizes the box. Empty text becomes "%%c<>", and any "<>" placeholder
            // gets the AutoCAD diameter code "%%c" in front of it.
            var label = note.Text.Length == 0 ? "%%c<>" : note.Text.Contains("<>", StringComparison.Ordinal) ? note.Text.Replace("<>", "%%c<>", StringComparison.Ordinal) : note.Text;
            // The measured value is the full diameter for diameter notes and the radius otherwise.
            // Round-note boxes are always horizontal and centred on Position.
            var hw = DimensionTextLength(label, note.Diameter ? 2 * note.Radius : note.Radius) * s / 2.0;
            boxes.Add(new LayoutBox(note.Position.X - hw, note.Position.Y - H, note.Position.X + hw, note.Position.Y + H));
        }
        // Linear notes come first and round notes second. LayoutProblems builds its names array in
        // the same order, so the indexes match.
        return boxes.ToArray();
    }

    /// <summary>
    /// 尺寸线与尺寸界线的本体包围盒（两侧各加宽 0.3s），
    /// 与尺寸文字框一起作为占用区，避免粗糙度符号/引线压上。
    /// </summary>
    public static LayoutBox[] DimensionLineBoxes(RevolveLayout layout)
    {
        // Each line strip is 0.6s wide, so at scale 2 it is 1.2 units across.
        var half = 0.3 * layout.Scale;
        var boxes = new System.Collections.Generic.List<LayoutBox>();
        // V is a thin vertical strip around x=cx and H a thin horizontal strip around y=cy.
        // Min/max lets the endpoints come in either order.
        LayoutBox V(double cx, double y1, double y2) => new(cx - half, Math.Min(y1, y2), cx + half, Math.Max(y1, y2));
        LayoutBox H(double cy, double x1, double x2) => new(Math.Min(x1, x2), cy - half, Math.Max(x1, x2), cy + half);
        foreach (var note in layout.LinearNotes)
        {
            // Any Mode other than "horizontal" takes the vertical branch.
            if (note.Mode == "horizontal")
            {
                // The dimension line runs at Position.Y between the two ends, and the next two
                // strips are the extension lines from each measured point to that line.
                boxes.Add(H(note.Position.Y, note.Start.X, note.End.X));
                boxes.Add(V(note.Start.X, note.Start.Y, note.Position.Y));
                boxes.Add(V(note.End.X, note.End.Y, note.Position.Y));
                if (note.TextAt is { } at)
                {
                    // When the text has an explicit point, an extra strip runs along the dimension
                    // line from Start.X to the text point.
                    boxes.Add(H(note.Position.Y, note.Start.X, at.X));
                }
            }
            else
            {
                // This mirrors the horizontal case: the dimension line is at Position.X and the
                // extension lines run horizontally out to it.
                boxes.Add(V(note.Position.X, note.Start.Y, note.End.Y));
                boxes.Add(H(note.Start.Y, note.Start.X, note.Position.X));
                boxes.Add(H(note.End.Y, note.End.X, note.Position.X));
                if (note.TextAt is { } at)
                {
                    boxes.Add(V(note.Position.X, note.End.Y, at.Y));
                }
            }
        }
        // 过滤退化为线或点的零面积框。
        return boxes.Where(b => b.Right > b.Left && b.Top > b.Bottom).ToArray();
    }

    /// <summary>
    /// 各轴段的实体占地框（有内孔时分为上下两块），按主视图横置或竖置换算坐标。
    /// </summary>
    public static LayoutBox[] MaterialBoxes(RevolveDrawingArguments p, RevolveLayout layout)
    {
        // Box normalises two corner points into a box whose Left/Bottom are never greater than its
        // Right/Top.
        LayoutBox Box(CadPoint c1, CadPoint c2) => new(Math.Min(c1.X, c2.X), Math.Min(c1.Y, c2.Y), Math.Max(c1.X, c2.X), Math.Max(c1.Y, c2.Y));
        var origin = layout.AxisStart;
        var stacked = layout.Stacked;
        // P maps (axial, radial) from AxisStart. When lying flat, axial goes along +X and radial
        // along +Y. When stacked, axial goes up +Y and positive radial goes toward -X.
        CadPoint P(double axial, double radial) =>
            stacked ? new CadPoint(origin.X - radial, origin.Y + axial) : new CadPoint(origin.X + axial, origin.Y + radial);
        // axialOffset adds up segment lengths so each segment starts where the previous one ended;
        // lengths 20 and 30 give spans 0..20 and 20..50.
        var axialOffset = 0.0;
        var boxes = new System.Collections.Generic.List<LayoutBox>();
        foreach (var segment in p.Segments)
        {
            // D and Bore are diameters, halved here to radii.
            var r = segment.D / 2.0;
            var bore = segment.Bore / 2.0;
            // A bored segment gives two solid bands, from bore to r and from -r to -bore, and the
            // hole stays unoccupied. For example, D=40 and Bore=20 give radial 10..20 and
            // -20..-10.
            if (bore > 0)
            {
                boxes.Add(Box(P(axialOffset, bore), P(axialOffset + segment.L, r)));
                boxes.Add(Box(P(axialOffset, -r), P(axialOffset + segment.L, -bore)));
            }
            else
            {
                boxes.Add(Box(P(axialOffset, -r), P(axialOffset + segment.L, r)));
            }
            axialOffset += segment.L;
        }
        return boxes.ToArray();
    }

    /// <summary>粗糙度逐符号落位：依次试主候选、备选位置与兜底法向，均不可行时放在表面旁并给出提示。</summary>
    public static RoughnessPlan PlanRoughness(
        RevolveDrawingArguments p,
        RevolveLayout layout,
        IEnumerable<LayoutBox> occupied,
        IReadOnlyCollection<int>? onFrames = null,
        IReadOnlyCollection<LayoutBox>? noCross = null,
        IEnumerable<(CadPoint Start, CadPoint End)>? existingLeaders = null)
    {
        // onFrames lists the segments whose outer roughness is drawn on their tolerance frames;
        // those outer marks are left out here, and null keeps every mark.
        var marks = RoughnessMarks(p, layout).Where(m => onFrames is null || m.Bore || !onFrames.Contains(m.Segment)).ToArray();
        if (layout.Frame is not { } frame)
        {
            // 无图框：不落位粗糙度符号。
            return new RoughnessPlan([], null, null, null!);
        }
        var s = layout.Scale;
        // Region bounds where symbols may go, and Avoid supplies boxes that must stay clear.
        var composite = CompositeLayout.For(frame);
        var text = DimensionTextBoxes(layout);
        // placed holds every obstacle. It keeps growing inside the mark loop so each new symbol
        // avoids the ones already placed.
        var placed = new List<LayoutBox>(composite.Avoid);
        placed.AddRange(occupied);
        if (layout.TechnicalBox is { } technical) placed.Add(technical);
        if (layout.TableBox is { } table) placed.Add(table);
        var material = MaterialBoxes(p, layout);
        placed.AddRange(material); // 实体占地框并入 occupied
        placed.AddRange(ViewBoxes(layout).Skip(1)); // 副视图框（跳过主视图）
        placed.AddRange(text);
        placed.AddRange(DimensionLineBoxes(layout)); // 尺寸线本体框仍要避让
        placed.AddRange(SectionSymbolBoxes(layout)); // 剖面指示符一并避让
        LayoutBox? generalBox = null;
        var warnings = new List<string>();
        var general = GeneralRoughness(p, frame);
        if (general is not null)
        {
            // The general roughness symbol is never moved. It only raises a warning if it overlaps
            // something or leaves Region, and its box still becomes an obstacle.
            if (placed.Any(general.Box.Overlaps) || !composite.Region.Contains(general.Box))
            {
                warnings.Add("右上角“其余”粗糙度与其它内容挨得较近，可按需挪动。");
            }
            generalBox = general.Box;
            placed.Add(general.Box);
        }

        var hatch = layout.Hatches.Length != 0;
        var plan = new List<RoughnessPlacement>();
        var symbols = new List<(CadPoint Anchor, CadPoint End)>();
        // cross holds the boxes that leaders must not cross: always the dimension text, plus
        // noCross when it is given and not empty.
        var cross = noCross is { Count: > 0 }
            ? text.Concat(noCross).ToArray()
            : text;
        // Leaders that already exist are seeded here so new leaders are tested against them as
        // well.
        symbols.AddRange(existingLeaders ?? []);
        foreach (var mark in marks)
        {
            // Candidates are tried in this order: the primary anchor and normal, then the
            // alternate pair when both parts exist, then the fallback normal at the primary
            // anchor.
            var options = new List<(CadPoint A, CadPoint N)> { (mark.Anchor, mark.Normal) };
            if (mark.Alternate is { } aA && mark.AlternateNormal is { } aN) options.Add((aA, aN));
            if (mark.Fallback is { } f) options.Add((mark.Anchor, f));

            (CadPoint Knee, CadPoint End, LayoutBox Box)? found = null;
            var orientation = mark.Normal;
            // Bore marks try baseline 30 on every option first and then 80. Outer marks try only
            // 80. A bore mark with three options gets six attempts, and the first success sets
            // orientation.
            foreach (var (anchor, normal, baseline) in
                     mark.Bore
                         ? new[] { 30.0, 80.0 }.SelectMany(b => options.Select(o => (o.A, o.N, b)))
                         : options.SelectMany(o => new[] { 80.0 }.Select(b => (o.A, o.N, b))))
            {
                found = SymbolPlacement.Place(anchor, normal, mark.Length, s, composite.Region, placed, cross, symbols, baseline, material, hatch);
                if (found is not null)
                {
                    orientation = normal;
                    break;
                }
            }
            if (found is null)
            {
                // The last resort places the symbol with the Anywhere region and no obstacles or
                // leaders. The code below reads found.Value from this result without a further
                // check.
                found = SymbolPlacement.Place(mark.Anchor, mark.Normal, mark.Length, s, Anywhere, [], [], null, 80.0, null, false);
                orientation = mark.Normal;
                // Segment indexes are zero-based and are shown one-based in the message.
                warnings.Add($"第{mark.Segment + 1}段{(mark.Bore ? "内孔" : "外圆")}的粗糙度附近空间较紧，已放在表面旁边，可按需挪动。");
            }
            plan.Add(new RoughnessPlacement(mark, found.Value.Knee, found.Value.End, SymbolPlacement.Direction(found.Value.Knee, found.Value.End, orientation), found.Value.Box));
            // Adding the box and the leader here makes every later mark avoid this one.
            placed.Add(found.Value.Box);
            symbols.Add((found.Value.Knee, found.Value.End));
        }
        return new RoughnessPlan([.. plan], generalBox, null, [.. warnings]);
    }

    /// <summary>
    /// 倒角／圆角注写：引线从被加工角落出发，按粗糙度同一套避让落位，不压视图、文字和尺寸线；
    /// 无处可放时沿法向外引 8s 并标记为已挪动。
    /// </summary>
    public static EdgeNotePlacement[] PlanEdgeNotes(RevolveDrawingArguments p, RevolveLayout layout, IEnumerable<LayoutBox> occupied, IEnumerable<(CadPoint Start, CadPoint End)>? existingLeaders = null)
    {
        // An argument set with no edge finishes returns an empty plan before any boxes are built.
        var all = RevolveEdges.All(p);
        if (all.Length == 0) return [];
        var s = layout.Scale;
        var origin = layout.AxisStart;
        var stacked = layout.Stacked;
        CadPoint P(double axial, double radial) => stacked
            ? new CadPoint(origin.X - radial, origin.Y + axial)
            : new CadPoint(origin.X + axial, origin.Y + radial);
        // V maps a direction with the same rotation as P but without the origin offset.
        CadPoint V(double axial, double radial) => stacked ? new CadPoint(-radial, axial) : new CadPoint(axial, radial);
        // Without a frame, the region is effectively unbounded at ±1e12.
        var region = layout.Frame is { } f ? CompositeLayout.For(f).Region : new LayoutBox(-1e12, -1e12, 1e12, 1e12);
        var text = DimensionTextBoxes(layout);
        var material = MaterialBoxes(p, layout);
        // Roughness symbol boxes enter only through occupied; the general roughness box is added
        // here directly.
        var placed = new List<LayoutBox>(occupied);
        if (layout.Frame is { } avoidFrame) placed.AddRange(CompositeLayout.For(avoidFrame).Avoid);
        if (layout.TechnicalBox is { } technical) placed.Add(technical);
        if (layout.TableBox is { } table) placed.Add(table);
        if (GeneralRoughness(p, layout.Frame) is { } general) placed.Add(general.Box);
        placed.AddRange(material);
        placed.AddRange(ViewBoxes(layout).Skip(1));
        placed.AddRange(text);
        placed.AddRange(DimensionLineBoxes(layout));
        placed.AddRange(SectionSymbolBoxes(layout));
        var symbols = new List<(CadPoint Anchor, CadPoint End)>(existingLeaders ?? []);
        var plan = new List<EdgeNotePlacement>();
        foreach (var corner in all)
        {
            var label = RevolveEdges.Label(corner.Edge);
            // The note length is the label's text length plus one, times scale; a length of 6 at
            // s=2 gives 14.
            var length = (DimensionTextLength(label, 0) + 1.0) * s;
            EdgeNotePlacement? chosen = null;
            EdgeNotePlacement? outside = null;
            // Both mirror images of the corner are tried, with radial sign -1 first and then +1,
            // and the first success wins.
            foreach (var sign in new[] { -1.0, 1.0 })
            {
                var (a0, a1) = RevolveEdges.Ends(corner, sign);
                CadPoint anchor;
                // A chamfer's anchor is the midpoint of its two ends.
                if (corner.Edge.Kind == "chamfer") anchor = new((a0.X + a1.X) / 2.0, (a0.Y + a1.Y) / 2.0);
                else
                {
                    // A fillet's anchor lies on the line from the fillet centre toward the sharp
                    // corner (X, sign·Radius), at distance Size. For example, centre (10,8),
                    // corner (12,10) and Size 2 give about (11.41, 9.41).
                    var center = RevolveEdges.FilletCenter(corner, sign);
                    var dx = corner.X - center.X;
                    var dy = sign * corner.Radius - center.Y;
                    var distance = Math.Sqrt(dx * dx + dy * dy);
                    anchor = new(center.X + dx / distance * corner.Edge.Size, center.Y + dy / distance * corner.Edge.Size);
                }
                // 凸角默认取反向；端部凸角所在段带轴线基准时保持原向。
                var inward = corner.Convex ? -corner.Inward : corner.Inward;
                if (corner.End && corner.Convex && (p.Datums ?? []).Any(d => d.Segment == corner.Edge.Segment && d.Feature == "axis"))
                    inward = corner.Inward;
                var normal = V(inward, sign);
                var anchorPoint = P(anchor.X, anchor.Y);
                // The knee argument is 0 when stacked and the axial inward value otherwise.
                var knee = stacked ? 0 : inward;
                // Material boxes that come within reach of the anchor are dropped from the
                // obstacles. With Size 1 and s=2, any box within 3 units is ignored.
                var reach = corner.Edge.Size + s;
                // 紧邻锚点的实体框不参与避让，其余实体框仍需避开。
                var far = material.Where(m => !(anchorPoint.X >= m.Left - reach && anchorPoint.X <= m.Right + reach && anchorPoint.Y >= m.Bottom - reach && anchorPoint.Y <= m.Top + reach)).ToArray();
                // PlaceNote returns Item1 as the knee, Item2 as the box and Item3 as the side.
                if (SymbolPlacement.PlaceNote(anchorPoint, normal, length, s, region, placed, text, symbols, far, knee) is { } result)
                {
                    chosen = new(corner.Edge, label, anchorPoint, result.Item1, result.Item3, length, result.Item2, false);
                    break;
                }
                // The fallback is built only from the first side that fails, and it is used only
                // if neither side succeeds.
                if (outside is null)
                {
                    var norm = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
                    // The fallback end is 8s along the unit normal, so at s=2 a normal of (0,3)
                    // puts the end 16 units above the anchor.
                    var end = new CadPoint(anchorPoint.X + normal.X / norm * 8.0 * s, anchorPoint.Y + normal.Y / norm * 8.0 * s);
                    var (box, side) = SymbolPlacement.NoteBox(anchorPoint, end, normal, length, s);
                    outside = new(corner.Edge, label, anchorPoint, end, side, length, box, true);
                }
            }
            // outside is always set when chosen is null, because every failed pass fills it if it
            // is still empty.
            var selected = chosen ?? outside!;
            plan.Add(selected);
            // The chosen box and leader are recorded so later corners avoid them.
            placed.Add(selected.Box);
            symbols.Add((selected.Anchor, selected.Knee));
        }
        return [.. plan];
    }

    /// <summary>版面几何检查：尺寸文字重叠或压线、粗糙度引线过长、符号压字与引线交叉。</summary>
    public static string[] LayoutProblems(RevolveDrawingArguments p, RevolveLayout layout, RoughnessPlan? roughness = null)
    {
        var s = layout.Scale;
        var text = DimensionTextBoxes(layout);
        // names follows the order of the text boxes, using generic labels for empty texts.
        var names = layout.LinearNotes.Select(n => n.Text.Length > 0 ? n.Text : "尺寸")
            .Concat(layout.RoundNotes.Select(n => n.Text.Length > 0 ? n.Text : "直径")).ToArray();
        var problems = new List<string>();
        // With i<j, each overlapping pair is reported once.
        for (var i = 0; i < text.Length; i++)
        {
            for (var j = i + 1; j < text.Length; j++)
            {
                if (text[i].Overlaps(text[j])) problems.Add($"尺寸文字重叠：{names[i]} / {names[j]}");
            }
        }
        // 文字压线只看实线：外轮廓各边与轮廓实线层上的线段。
        var contour = layout.OuterContour;
        // The modulo closes the outline by joining the last point back to the first.
        var solid = Enumerable.Range(0, contour.Length)
            .Select(i => (Start: contour[i], End: contour[(i + 1) % contour.Length]))
            .Concat(layout.Lines.Where(l => l.Layer == "1轮廓实线层").Select(l => (l.Start, l.End)))
            .ToArray();
        for (var i = 0; i < text.Length; i++)
        {
            if (solid.Any(tuple => SymbolPlacement.SegmentTouchesBox(tuple.Start, tuple.End, text[i]))) problems.Add($"尺寸文字压在轮廓线上：{names[i]}");
        }
        if (roughness is not null)
        {
            foreach (var m in roughness.Marks)
            {
                // Dividing the drawing length by scale gives part millimetres, and leaders over 30
                // mm, with a 1e-6 tolerance, are flagged.
                var length = Math.Sqrt(Math.Pow(m.Knee.X - m.Anchor.X, 2) + Math.Pow(m.Knee.Y - m.Anchor.Y, 2)) / s;
                if (length > 30 + 1e-6)
                {
                    // The diagnostic coordinates are relative to AxisStart.
                    problems.Add($"第{m.Mark.Segment + 1}段粗糙度引线过长：{length:0}mm [seg{m.Mark.Segment + 1} {(m.Mark.Bore ? "bore" : "outer")} len={length:0.0} anchor=({m.Anchor.X - layout.AxisStart.X:0.0},{m.Anchor.Y - layout.AxisStart.Y:0.0}) knee=({m.Knee.X - layout.AxisStart.X:0.0},{m.Knee.Y - layout.AxisStart.Y:0.0}) s={s} stacked={layout.Stacked}]");
                }
                if (text.Any(t => t.Overlaps(m.Box))) problems.Add($"第{m.Mark.Segment + 1}段粗糙度符号压在尺寸文字上");
            }
            // Only each pair's anchor-to-knee legs are tested for crossing.
            for (var i = 0; i < roughness.Marks.Length; i++)
            {
                for (var j = i + 1; j < roughness.Marks.Length; j++)
                {
                    if (SymbolPlacement.Intersects(roughness.Marks[i].Anchor, roughness.Marks[i].Knee, roughness.Marks[j].Anchor, roughness.Marks[j].Knee))
                    {
                        problems.Add($"第{roughness.Marks[i].Mark.Segment + 1}段与第{roughness.Marks[j].Mark.Segment + 1}段粗糙度引线交叉");
                    }
                }
            }
        }
        return [.. problems];
    }

    /// <summary>明细表行。</summary>
    public static BomRowDraft[] BomDrafts(RevolveDrawingArguments p) => PlateDrawingTools.BomDrafts(p.Title, p.Name, p.Material, p.Parts);

    /// <summary>
    /// A table box exists only when a bill of materials or balloons are requested and a frame is
    /// present; otherwise the result is null.
    /// </summary>
    public static LayoutBox? TableBox(RevolveDrawingArguments p, FrameOptions? frame) =>
        p.Bom || p.Balloons ? frame is null ? null : PlateDrawingTools.TableBox(BomDrafts(p), frame) : null;

    /// <summary>
    /// The box is sized from the frame, the scale, and the height and width from TechnicalHeight
    /// and TechnicalWidth.
    /// </summary>
    private static LayoutBox TechnicalBox(RevolveDrawingArguments p, FrameOptions frame, double s) =>
        TechnicalNoteLayout.Box(frame, s, TechnicalHeight(p), 0.0, TechnicalWidth(p));
}
