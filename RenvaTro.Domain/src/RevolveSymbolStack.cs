/*
 * Plans, for each shaft segment that has outer-surface geometric tolerances and a diameter note,
 * one stack of tolerance frames with an optional roughness symbol, reached by an
 * anchor-to-knee-to-attach leader. Plan first gathers every box to avoid. It then walks the
 * segments in order with a running axial offset, tries candidate columns and leader lengths, and
 * takes the first reserved block that fits the drawing region and clears every obstacle. Each
 * accepted stack adds its box and leaders to the shared avoid and planned lists, so later segments
 * route around earlier ones. When nothing fits, a fixed short leader is used and the stack is
 * marked Forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaTro.Domain;

/// <summary>
/// Direction is the side, +1 or -1, toward which the frames extend from Attach; Box is the reserved
/// area, including any roughness symbol.
/// </summary>
public sealed record RevolveSymbolStack(
    int Segment, RevolveGeometric[] Items, CadPoint Anchor, CadPoint Knee,
    CadPoint Attach, int Direction, string? Roughness, LayoutBox Box, bool Forced)
{
    // The two leader segments, in drawing order: anchor to knee, then knee to attach.
    public (CadPoint From, CadPoint To)[] Leaders =>
        [(Anchor, Knee), (Knee, Attach)];
}

// Per-segment placement of stacked geometric tolerance and roughness symbols on the outer
// surface, each reached by a bent leader and kept clear of labels, boxes and earlier leaders.
public static class RevolveSymbolStacks
{
    public const double DimensionGap = 4.0;

    public static RevolveSymbolStack[] Plan(RevolveDrawingArguments p, RevolveLayout layout, IEnumerable<LayoutBox> occupied)
    {
        // A missing frame or an empty or null geometric list gives an empty plan.
        if (layout.Frame is not { } frame || (p.Geometric?.Length ?? 0) == 0) return [];
        var s = layout.Scale;
        var axisStart = layout.AxisStart;
        var area = CompositeLayout.For(frame);
        var dimensionLabels = RevolveDrawingTools.DimensionTextBoxes(layout);
        var material = RevolveDrawingTools.MaterialBoxes(p, layout);
        var avoid = new List<LayoutBox>(area.Avoid);
        avoid.AddRange(occupied);
        if (layout.TechnicalBox is { } technical) avoid.Add(technical);
        if (layout.TableBox is { } table) avoid.Add(table);
        if (RevolveDrawingTools.GeneralRoughness(p, frame) is { } general) avoid.Add(general.Box);
        avoid.AddRange(material);
        avoid.AddRange(RevolveDrawingTools.ViewBoxes(layout).Skip(1));
        avoid.AddRange(dimensionLabels);
        avoid.AddRange(RevolveDrawingTools.DimensionLineBoxes(layout));
        avoid.AddRange(RevolveDrawingTools.SectionSymbolBoxes(layout));
        var planned = new List<(CadPoint Anchor, CadPoint Knee)>();
        var stacks = new List<RevolveSymbolStack>();
        var offset = 0.0;
        var stacked = layout.Stacked;
        // direction2 is the unit radial direction, matching At, which maps (axial, radial) to
        // drawing coordinates: for example, stacked with axisStart (100,50), At(10,5) is (95,60).
        var direction2 = stacked ? new CadPoint(-1, 0) : new CadPoint(0, 1);
        CadPoint At(double axial, double radial) => stacked
            ? new CadPoint(axisStart.X - radial, axisStart.Y + axial)
            : new CadPoint(axisStart.X + axial, axisStart.Y + radial);
        (double Width, double Height) Size(GeometricToleranceSpec spec) => GeometricTolerance.FrameSize(spec, s);
        foreach (var i in Enumerable.Range(0, p.Segments.Length))
        {
            var seg = p.Segments[i];
            var items = p.Geometric?.Where(g => g.Segment == i && g.Feature == "outer").ToArray() ?? [];
            // Skipped segments still advance offset, so later segments keep their true axial
            // position.
            if (items.Length == 0) { offset += p.Segments[i].L; continue; }
            var note = RevolveDrawingTools.DiameterNote(p, layout, i, seg.D / 2);
            if (note is null) { offset += p.Segments[i].L; continue; }
            var parsed = items.Select(g => GeometricTolerance.Parse(g.Spec, out var e)).ToArray();
            var sizes = parsed.Select(Size).ToArray();
            var width = sizes.Max(z => z.Width);
            // Frames stack vertically, so the block is as wide as the widest frame and as tall as
            // all frames together; bottom is the first frame's height, used to centre that frame
            // on the attach point.
            var height = sizes.Sum(z => z.Height);
            var bottom = sizes[0].Height;
            var roughness = seg.Ra is null ? null : RoughnessSymbol.Normalize(seg.Ra);
            // With attach (10,20), width 30, height 12, bottom 6, s 1 and direction +1, the block
            // spans left 9, bottom 16, right 41, top 30; a roughness symbol widens it as needed
            // and raises its top to the symbol top plus s.
            LayoutBox Reserve(CadPoint attach, int direction)
            {
                var left = direction > 0 ? attach.X : attach.X - width;
                var mid = attach.Y - bottom / 2;
                var top = mid + height;
                var block = new LayoutBox(left - s, mid - s, left + width + s, top + s);
                if (roughness is null) return block;
                var symbol = RoughnessSymbol.Upright(RoughnessTip(attach, direction, width, top, s), roughness, s, true).Box;
                return new LayoutBox(Math.Min(block.Left, symbol.Left - s), block.Bottom, Math.Max(block.Right, symbol.Right + s), symbol.Top + s);
            }
            var axial = stacked ? note.Start.Y - axisStart.Y : note.Start.X - axisStart.X;
            // fromStart and fromEnd bound the usable axial range, inset from each segment end by
            // that edge's cut plus s.
            var fromStart = offset + RevolveEdges.Cut(p, i, false) + s;
            var fromEnd = offset + seg.L - RevolveEdges.Cut(p, i, true) - s;
            var step = 4 * s;
            // outward points toward the side with more room: with fromStart 0, fromEnd 40 and the
            // note at 30, 30 >= 10 gives -1, toward the start.
            var outward = axial - fromStart >= fromEnd - axial ? -1 : 1;
            // Only an end segment is forced to its outer side; interior segments may use either.
            int forced;
            if (stacked) forced = 0;
            else if (i == p.Segments.Length - 1) forced = 1;
            else if (i == 0) forced = -1;
            else forced = 0;
            if (forced != 0) outward = forced;
            // Forced end segments first get up to nine columns stepping 3s inward from their outer
            // end, each at least step from the note; every segment then gets columns at step plus
            // multiples of 3s, alternating sides of the note, without duplicates.
            var columns = new List<double>();
            if (forced != 0)
                for (var k = 0; k <= 8; k++)
                {
                    var x = forced > 0 ? fromEnd - k * 3 * s : fromStart + k * 3 * s;
                    if (x >= fromStart - 1e-9 && x <= fromEnd + 1e-9 && Math.Abs(x - axial) >= step - 1e-9) columns.Add(x);
                }
            foreach (var outer in (double[])[0, 1, 2, 3, 4])
                foreach (var side in (int[])[outward, -outward])
                {
                    var x = axial + side * (step + outer * 3 * s);
                    if (x >= fromStart - 1e-9 && x <= fromEnd + 1e-9 && !columns.Any(v => Math.Abs(v - x) < 1e-9))
                        columns.Add(x);
                }
            // For a forced end segment the shoulder is pushed at least 4s past that end of the
            // part.
            var overall = forced > 0 ? At(offset + seg.L, 0).X + 4 * s : forced < 0 ? At(offset, 0).X - 4 * s : 0;
            if (columns.Count == 0) columns.Add((fromStart + fromEnd) / 2);
            RevolveSymbolStack? stack = null;
            // Try the positive radial side first, then the negative one with a shorter reach.
            foreach (var direction in (int[])[1, -1])
            for (var extra = 8; extra <= (direction > 0 ? 90 : 60) && stack is null; extra += 2)
                foreach (var axialColumn in columns.Where(_ => stack is null))
                {
                    // For each leader length every column is tried before the length grows by 2,
                    // so a shorter leader wins over a preferred column; the anchor sits on the
                    // surface at radius D/2 on the current side.
                    var anchor = At(axialColumn, direction * seg.D / 2.0);
                    var knee = new CadPoint(anchor.X + direction * direction2.X * extra * s, anchor.Y + direction * direction2.Y * extra * s);
                    foreach (var side in stacked ? new[] { -1 } : forced != 0 ? new[] { forced }
                        : (int[])[outward > 0 ? 1 : -1, outward > 0 ? -1 : 1])
                    {
                        var shoulder = stacked ? knee
                            : new CadPoint(forced > 0 ? Math.Max(knee.X + 3 * s, overall) : forced < 0 ? Math.Min(knee.X - 3 * s, overall) : knee.X + side * 3 * s, knee.Y);
                        // Material boxes are shrunk by 1e-6·s on each side for the crossing test,
                        // so a leg that only touches a border does not count as crossing.
                        var block = Reserve(shoulder, side);
                        // Neither leg may cross a dimension label, the bend may not cross a
                        // material box, and the anchor leg may not cross an earlier leader.
                        if (area.Region.Contains(block)
                            && avoid.All(r => !block.Overlaps(r))
                            && dimensionLabels.All(t => !SymbolPlacement.Crosses(t, anchor, knee) && !SymbolPlacement.Crosses(t, knee, shoulder))
                            && material.All(t => !SymbolPlacement.Crosses(t with { Bottom = t.Bottom + 1e-6 * s, Top = t.Top - 1e-6 * s, Left = t.Left + 1e-6 * s, Right = t.Right - 1e-6 * s }, knee, shoulder))
                            && planned.All(l => !SymbolPlacement.Intersects(l.Anchor, l.Knee, anchor, knee)))
                        {
                            // break leaves the side loop; the stack is null conditions then stop
                            // the column and length loops, and the direction loop runs again but
                            // does nothing.
                            stack = new RevolveSymbolStack(i, items, anchor, knee, shoulder, side, roughness, block, Forced: false);
                            break;
                        }
                    }
                }
            // The fallback uses the first column, the positive side and a 10s leader without any
            // overlap checks.
            if (stack is null)
            {
                var anchor = At(columns[0], seg.D / 2.0);
                var knee = new CadPoint(anchor.X + direction2.X * 10 * s, anchor.Y + direction2.Y * 10 * s);
                var attachSide = stacked ? -1 : (outward > 0 ? 1 : -1);
                var attach = stacked ? knee : new CadPoint(knee.X + attachSide * 3 * s, knee.Y);
                stack = new RevolveSymbolStack(i, items, anchor, knee, attach, attachSide,
                    roughness, Reserve(attach, attachSide), Forced: true);
            }
            stacks.Add(stack);
            // Later candidates avoid this box, and their anchor legs are checked against both of
            // this stack's leaders.
            avoid.Add(stack.Box);
            planned.Add((stack.Anchor, stack.Knee));
            planned.Add((stack.Knee, stack.Attach));
            offset += p.Segments[i].L;
        }
        return stacks.ToArray();
    }
    /// <summary>
    /// The tip sits on the top of the frame stack, 3.5s in from the stack's left edge whichever way
    /// the frames extend.
    /// </summary>
    public static CadPoint RoughnessTip(CadPoint attach, int direction, double width, double top, double s) =>
        new(direction > 0 ? attach.X + 3.5 * s : attach.X - width + 3.5 * s, top);
}
