/*
 * Turns an optional drawing frame into a usable placement region and keep-out boxes, then uses
 * them to place content on the sheet. For() insets the frame's inner border by five scaled units
 * and, when DraftTitle is set, adds two keep-out boxes. ClearOfKeepOuts and PlaceNotes call For()
 * or take its Area, so every scaled size follows the frame's Scale. PlaceRow first lays out sizes
 * with each item's group kept in one row, and retries with no grouping when that pass fails.
 */
namespace RenvaTro.Domain;

/// <summary>复合图在图框内的可摆放区域、需避让的区域及比例。</summary>
public static class CompositeLayout
{
    public sealed record Area(LayoutBox Region, LayoutBox[] Avoid, double Scale);

    public static Area For(FrameOptions? frame)
    {
        // With no frame, the region is effectively unbounded, there are no keep-outs and the scale
        // is 1, so callers still get usable results.
        if (frame == null) return new Area(new LayoutBox(-1e8, -1e8, 1e8, 1e8), [], 1);
        double k = frame.Scale;
        FrameLayout s = FrameTools.Layout(frame);
        CadPoint o = frame.Origin;
        // Inner-border corners come from the frame layout in unscaled units and are scaled by k,
        // then offset by the origin; with origin (100,0), InnerFirst (25,5) and k=2, the left edge
        // is 150 and the bottom is 10.
        var inner = new LayoutBox(o.X + s.InnerFirst.X * k, o.Y + s.InnerFirst.Y * k, o.X + s.InnerOpposite.X * k, o.Y + s.InnerOpposite.Y * k);
        double margin = 5 * k;
        var region = new LayoutBox(inner.Left + margin, inner.Bottom + margin, inner.Right - margin, inner.Top - margin);
        // The keep-outs are measured from the inner border rather than the inset region: a 180×56
        // box in the bottom-right corner and a 50×12 box in the top-left corner, both in scaled
        // units.
        LayoutBox[] avoid = frame.DraftTitle
            ? [new LayoutBox(inner.Right - TechnicalNoteLayout.TitleWidth * k, inner.Bottom, inner.Right, inner.Bottom + TechnicalNoteLayout.TitleHeight * k),
               new LayoutBox(inner.Left, inner.Top - 12 * k, inner.Left + 50 * k, inner.Top)]
            : [];
        return new Area(region, avoid, k);
    }

    /// <summary>将已规划的视图区域向右或向下平移到当前页面坐标的安全位置。</summary>
    public static CadPoint? ClearOfKeepOuts(FrameOptions frame, LayoutBox views, CadPoint at, double floor, double? maxRight = null)
    {
        LayoutBox[] avoid = For(frame).Avoid;
        LayoutBox[] overlapped = avoid.Where(views.Overlaps).ToArray();
        if (overlapped.Length == 0) return at;
        if (maxRight is double boundary)
        {
            // Shifting right puts the views' left edge past the right edge of the furthest
            // overlapped box, plus 2×scale clearance; if the moved views pass maxRight or hit any
            // keep-out, the code falls through to moving them down.
            double shift = overlapped.Max(box => box.Right - views.Left) + 2 * frame.Scale;
            var moved = new LayoutBox(views.Left + shift, views.Bottom, views.Right + shift, views.Top);
            if (moved.Right <= boundary + 1e-9 && !avoid.Any(moved.Overlaps)) return at with { X = at.X + shift };
        }
        // The drop puts the views' top below the lowest bottom edge among overlapped boxes, plus
        // clearance; with a views top of 300, a box bottom of 250 and scale 1, the drop is 52.
        double drop = overlapped.Max(box => views.Top - box.Bottom) + 2 * frame.Scale;
        // Null means the views cannot be cleared without going under the floor (within a 1e-9
        // tolerance), or, on the next line, that the lowered position hits another keep-out.
        if (views.Bottom - drop < floor - 1e-9) return null;
        var lowered = new LayoutBox(views.Left, views.Bottom - drop, views.Right, views.Top - drop);
        return avoid.Any(lowered.Overlaps) ? null : at with { Y = at.Y - drop };
    }

    /// <summary>按 anchor 所示的水平/竖直方向分行摆放，不进入排除区域，也不相互重叠。items 把
    /// 尺寸成组：能整组放下时不把它断在两行之间，否则按单个尺寸摆放。</summary>
    public static IReadOnlyList<LayoutBox>? PlaceRow(IReadOnlyList<(double Width, double Height)> sizes, PartRowArguments a)
        => PlaceRow(sizes, a, true) ?? PlaceRow(sizes, a, false);

    private static IReadOnlyList<LayoutBox>? PlaceRow(IReadOnlyList<(double Width, double Height)> sizes, PartRowArguments a, bool keepTogether)
    {
        // Empty input or any non-finite or negative size fails the pass outright.
        if (sizes.Count == 0 || sizes.Any(s => !double.IsFinite(s.Width) || !double.IsFinite(s.Height) || s.Width < 0 || s.Height < 0)) return null;
        var placed = new List<LayoutBox>();
        var avoid = a.Avoid ?? [];
        // For "below" and "above", rows run along X. For "right" and any other relation, items
        // stack down from the anchor's top, and each new row is a column further from the anchor.
        bool horizontal = a.Relation is "below" or "above";
        // along is the offset inside the current row, across is how far the current row sits
        // beyond the gap, and depth is the thickest item in the row so far.
        double along = 0, across = 0, depth = 0;
        // groups maps each size index to its item index, but only when the item counts add up
        // exactly to sizes.Count; counts [2,1] give [0,0,1].
        int[]? groups = keepTogether && a.Items.Sum(i => i?.Count ?? 0) == sizes.Count
            ? a.Items.SelectMany((item, index) => Enumerable.Repeat(index, item.Count)).ToArray()
            : null;
        bool Fits(LayoutBox box) => a.Region.Contains(box) && !avoid.Any(box.Overlaps) && !placed.Any(box.Overlaps);
        LayoutBox Box(double w, double n, double at) => a.Relation switch
        {
            "below" => new(a.Anchor.Left + at, a.Anchor.Bottom - a.Gap - across - n, a.Anchor.Left + at + w, a.Anchor.Bottom - a.Gap - across),
            "above" => new(a.Anchor.Left + at, a.Anchor.Top + a.Gap + across, a.Anchor.Left + at + w, a.Anchor.Top + a.Gap + across + n),
            "right" => new(a.Anchor.Right + a.Gap + across, a.Anchor.Top - at - n, a.Anchor.Right + a.Gap + across + w, a.Anchor.Top - at),
            _ => new(a.Anchor.Left - a.Gap - across - w, a.Anchor.Top - at - n, a.Anchor.Left - a.Gap - across, a.Anchor.Top - at)
        };
        // Test-lays the whole group that starts at start into the current row without committing
        // anything, so the caller can break the row before the group instead of splitting it.
        bool GroupFits(int start)
        {
            double at = along;
            var span = new List<LayoutBox>();
            for (int i = start; i < sizes.Count && groups![i] == groups[start]; i++)
            {
                var box = Box(sizes[i].Width, sizes[i].Height, at);
                if (!Fits(box) || span.Any(box.Overlaps)) return false;
                span.Add(box);
                at += (horizontal ? sizes[i].Width : sizes[i].Height) + a.Spacing;
            }
            return true;
        }
        for (int i = 0; i < sizes.Count; i++)
        {
            var (width, height) = sizes[i];
            // 新的一组在本行装不下时先断行。
            if (groups != null && i > 0 && groups[i] != groups[i - 1] && along > 0 && !GroupFits(i))
            {
                across += depth + a.Spacing;
                along = depth = 0;
            }
            // The first attempt uses the current row; the second uses a freshly started row.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var box = Box(width, height, along);
                if (Fits(box))
                {
                    placed.Add(box);
                    along += (horizontal ? width : height) + a.Spacing;
                    depth = Math.Max(depth, horizontal ? height : width);
                    break;
                }
                // An item that fails at the start of a row cannot fit anywhere, so this whole pass
                // returns null and the public overload can retry without grouping.
                if (attempt == 1 || along == 0) return null;
                across += depth + a.Spacing;
                along = depth = 0;
            }
        }
        return placed;
    }

    public static TextArguments? PlaceNotes(string title, IReadOnlyList<string> lines, double textHeight, Area area, IReadOnlyList<LayoutBox> occupied)
    {
        string text = string.Join("\n", new[] { title }.Concat(lines.Select((line, i) => $"{i + 1}. {line}")));
        double h = textHeight * area.Scale;
        int rows = lines.Count + 1;
        // Size is estimated rather than measured: width is the longest line's character count
        // times h, and height is rows × h × 1.7. With 2 lines, h=3.5 and a 10-character longest
        // line, the box is 35 by 17.85.
        double width = text.Split('\n').Max(line => line.Length) * h;
        double height = rows * h * 1.7;
        double gap = 3 * area.Scale;
        LayoutBox r = area.Region;
        // Candidates are tried in the order top-right, top-left, bottom-left, and each is the
        // text's top-left insertion point.
        foreach (var corner in new[] { new CadPoint(r.Right - width, r.Top), new CadPoint(r.Left, r.Top), new CadPoint(r.Left, r.Bottom + height) })
        {
            var box = new LayoutBox(corner.X, corner.Y - height, corner.X + width, corner.Y);
            if (!r.Contains(box) || area.Avoid.Any(box.Overlaps)) continue;
            // Only occupied boxes are checked with the padded box; keep-outs and the region use
            // the exact box.
            var guarded = new LayoutBox(box.Left - gap, box.Bottom - gap, box.Right + gap, box.Top + gap);
            if (!occupied.Any(guarded.Overlaps)) return new TextArguments(corner, text, h, 0, null, "text");
        }
        return null;
    }
}
