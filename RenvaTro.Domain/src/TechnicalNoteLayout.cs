/*
 * Places the technical-requirements note relative to the frame's title block and sizes its text.
 * Box reads the inner frame corners from FrameTools.Layout, tries the strip left of the title
 * block and otherwise stacks above it. Top and ViewsFloor derive from Box. EstimateWidth, Items
 * and Contents prepare the lines and the MText that fill that box.
 */
namespace RenvaTro.Domain;

/// <summary>Where the 技术要求 note goes: left of the title block where it
/// fits, otherwise above the title block.</summary>
public static class TechnicalNoteLayout
{
    /// <summary>
    /// Frame units before scaling by s: the outer margin, the widest note, and the title block
    /// size.
    /// </summary>
    public const double Margin = 8, Width = 160, TitleWidth = 180, TitleHeight = 56;

    /// <summary>
    /// Characters at U+2E80 or above count 3.5, others 2.2. The widest line, the title included,
    /// plus 4 is capped at 160. The title alone gives 4 × 3.5 + 4 = 18.
    /// </summary>
    public static double EstimateWidth(IEnumerable<string> lines) =>
        Math.Min(Width, lines.Append(TechNote.Title)
            .Max(line => line.Sum(c => c >= 0x2E80 ? 3.5 : 2.2)) + 4);

    /// <summary>Each item from its number to the next, so a wrapped item is
    /// measured whole and never starts on a new line mid-item.</summary>
    public static string[] Items(IEnumerable<string> lines)
    {
        var items = new List<string>();
        foreach (var line in lines)
            if (items.Count == 0 || line.StartsWith($"{items.Count + 1}. ", StringComparison.Ordinal)) items.Add(line);
            else items[^1] += line;
        return [.. items];
    }

    public static string Contents(IEnumerable<string> lines, double height = 3.5) =>
        TechNote.Heading(height) + string.Join(@"\P", Items(lines).Select(l => l.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}")));

    public static LayoutBox Box(FrameOptions frame, double s, double height, double rise = 0, double width = Width)
    {
        var layout = FrameTools.Layout(frame);
        var origin = frame.Origin;
        width = Math.Min(Width, Math.Max(1, width));
        // Prefer left of the title block, along the bottom; where it doesn't
        // fit, sit above the title block instead.
        var blockLeft = layout.InnerOpposite.X - TitleWidth - Margin;
        // Given inner x from 25 to 415, for example, blockLeft is 227, and a 160-wide note ends at
        // 67 ≥ 33, so it fits left of the title block.
        if (blockLeft - width >= layout.InnerFirst.X + Margin)
            return new LayoutBox(origin.X + (blockLeft - width) * s, origin.Y + (layout.InnerFirst.Y + Margin) * s,
                                 origin.X + blockLeft * s, origin.Y + (layout.InnerFirst.Y + Margin + height) * s);

        // Aligned over the title block's left edge, with the width shrunk to stop a margin short
        // of the inner right edge. Rise is added after scaling.
        var left = Math.Max(layout.InnerFirst.X, layout.InnerOpposite.X - TitleWidth) + Margin;
        var floor = origin.Y + (layout.InnerFirst.Y + TitleHeight + Margin) * s + rise;
        width = Math.Min(width, Math.Max(1, layout.InnerOpposite.X - Margin - left));
        return new LayoutBox(origin.X + left * s, floor, origin.X + (left + width) * s, floor + height * s);
    }

    public static CadPoint Top(FrameOptions frame, double s, double height, double rise = 0, double width = Width)
    {
        var box = Box(frame, s, height, rise, width);
        return new(box.Left, box.Top);
    }

    /// <summary>The floor for the views: above the title block and above the
    /// note's box.</summary>
    public static double ViewsFloor(FrameOptions frame, double s, double height, double rise = 0, double width = Width)
    {
        var layout = FrameTools.Layout(frame);
        // When the note sits beside the title block, its top can be lower than the title block's
        // top, so the larger value is taken.
        return Math.Max(frame.Origin.Y + (layout.InnerFirst.Y + TitleHeight) * s + rise,
                        Box(frame, s, height, rise, width).Top);
    }
}
