/*
 * Computes the title block of a drawing frame as plain geometry: lines, circles, text labels and
 * field slots, gathered into one DraftTitleLayout. The 180 by 56 block sits at the right edge of
 * the inner rectangle from FrameTools.Layout, and the local helpers Line, Label and Slot share
 * that origin and the four lists, so the offsets passed to them are relative to the block. Parts
 * common to every revision are drawn first. The revision then picks the grid of the signature and
 * middle columns, and whether the corner cell gets a placeholder caption or a drawn projection
 * symbol. Last come a number-display box at the opposite frame corner and the cells of the extra
 * band from AdditionalBand.Layout.
 */
namespace RenvaTro.Domain;

public static class DraftTitleGeometry
{
    /// <summary>
    /// Tag of the slot placed in the corner box. Slot never looks it up, because that slot is added
    /// directly with its own caption.
    /// </summary>
    public const string DisplayTag = "RENVATRO_CODE_VIEW";

    /// <summary>
    /// Only revisions 1 to 4 exist, and anything else throws before any layout work is done. When
    /// the caller omits it, the newest layout, 4, is used.
    /// </summary>
    public static DraftTitleLayout Layout(FrameOptions options, int revision = 4)
    {
        if (revision is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(revision));

        var frame = FrameTools.Layout(options);
        // The block is anchored to the right inner edge: with InnerOpposite.X at 410, x is 230 and
        // the block spans 230 to 410.
        var x = frame.InnerOpposite.X - 180;
        var y = frame.InnerFirst.Y;
        var lines = new List<FrameLine>();
        var circles = new List<TitleCircle>();
        var labels = new List<FrameLabel>();
        var slots = new List<TitleSlot>();

        void Line(double x1, double y1, double x2, double y2)
            => lines.Add(new FrameLine(new CadPoint(x + x1, y + y1), new CadPoint(x + x2, y + y2), "7标注层"));
        void Label(string text, double dx, double dy) => labels.Add(new FrameLabel(text, new CadPoint(x + dx, y + dy)));
        // The caption comes from the TitleBlockData field with the same tag, or is the tag itself
        // if none matches. These slots always pass false and 0 for the last two arguments.
        void Slot(string tag, double dx, double dy, double height) => slots.Add(new TitleSlot(tag, TitleBlockData.Fields.FirstOrDefault(f => f.Tag == tag)?.Label ?? tag, new CadPoint(x + dx, y + dy), height, false, 0));

        // The left border is skipped when the block's left edge falls within 1e-8 of the inner
        // frame edge, so it is not drawn twice over the frame line.
        if (Math.Abs(x - frame.InnerFirst.X) > 0.00000001) Line(0, 0, 0, 56);
        Line(0, 56, 180, 56);
        Line(80, 0, 80, 56);
        Line(130, 0, 130, 56);
        // The right column splits at 9, 21 and 39. The three slots below sit at the midpoints of
        // the upper cells (47.5, 30, 15), and the 0 to 9 cell is kept for the projection symbol.
        foreach (var separatorY in new[] { 9.0, 21, 39 }) Line(130, separatorY, 180, separatorY);
        Slot("COMPANY", 155, 47.5, 5);
        Slot("DWG_NAME", 155, 30, 7);
        Slot("DWG_CODE", 155, 15, 5);
        // Revisions 1 and 2 only caption the symbol cell. Revisions 3 and 4 draw the symbol
        // further down.
        if (revision < 3) Label("投影符号（待审核）", 155, 4.5);

        if (revision == 1)
        {
            // Below 35 there are five rows of 7. Above it, lines at 40.25, 45.5 and 50.75 leave
            // four rows of 5.25 up to the top line at 56.
            foreach (var i in Enumerable.Range(1, 5)) Line(0, i * 7, 80, i * 7);
            foreach (var i in Enumerable.Range(1, 3)) Line(0, 35 + i * 5.25, 80, 35 + i * 5.25);
            var vertical = 0.0;
            // The widths are running sums, so the upper dividers fall at 10, 20, 36, 52 and 64 and
            // the lower ones at 12, 24, 40, 52 and 64.
            foreach (var width in new[] { 10, 10, 16, 16, 12 })
            {
                vertical += width;
                Line(vertical, 35, vertical, 56);
            }
            vertical = 0;
            foreach (var width in new[] { 12, 12, 16, 12, 12 })
            {
                vertical += width;
                Line(vertical, 0, vertical, 35);
            }
            var signatureRows = new[]
            {
                ("DESIGNER", "DATE", "设计"),
                ("PROOFREADER", "PROOFREADER_DATE", "校对"),
                ("CHECKER", "CHECKER_DATE", "审核"),
                ("STANDARDIZER", "STANDARDIZER_DATE", "标准化"),
                ("PROCESS", "PROCESS_DATE", "工艺"),
                ("APPROVER", "APPROVER_DATE", "批准")
            };
            // i % 2 chooses the left or right 40 mm half, and the integer i / 2 steps down one 7
            // mm row. For i = 3: cellX 40, baseline 31.5 - 7 = 24.5, which is the middle of the 21
            // to 28 row.
            for (var i = 0; i < signatureRows.Length; i++)
            {
                var cellX = i % 2 * 40.0;
                var baseline = 31.5 - i / 2 * 7;
                Label(signatureRows[i].Item3, cellX + 6, baseline);
                Slot(signatureRows[i].Item1, cellX + 18, baseline, 3.5);
                Slot(signatureRows[i].Item2, cellX + 32, baseline, 3);
            }
            Line(80, 35, 130, 35);
            Line(80, 14, 130, 14);
            Line(96, 14, 96, 35);
            Line(113, 14, 113, 35);
            Slot("MATERIAL", 105, 45.5, 5);
            Label("阶段", 88, 30);
            Label("质量", 104.5, 30);
            Label("比例", 121.5, 30);
            Slot("WEIGHT", 104.5, 21, 3.5);
            Slot("SCALE", 121.5, 21, 3.5);
            Label("共", 85, 7);
            Slot("SHEET_TOTAL", 94, 7, 3.5);
            Label("张 第", 105, 7);
            Slot("PAGE_INDEX", 116, 7, 3.5);
            Label("张", 125, 7);
        }
        else
        {
            // In revisions 2 to 4 the signature area is 0 to 25, in four rows of 6.25. The
            // change-record area above it has rows of 6.2 starting at 25.
            Line(0, 25, 80, 25);
            foreach (var i in Enumerable.Range(1, 4)) Line(0, 25 + i * 6.2, 80, 25 + i * 6.2);
            foreach (var i in Enumerable.Range(1, 3)) Line(0, i * 6.25, 80, i * 6.25);
            var vertical = 0.0;
            foreach (var width in new[] { 10, 10, 26, 20 })
            {
                vertical += width;
                Line(vertical, 25, vertical, 56);
            }
            vertical = 0;
            foreach (var width in new[] { 12, 12, 16, 12, 12 })
            {
                vertical += width;
                Line(vertical, 0, vertical, 25);
            }
            // Header x values are the centres of the columns formed by the dividers at 10, 20, 46
            // and 66. The y value 28.1 is the middle of the first 6.2 row.
            foreach (var label in new[] { ("标记", 5.0), ("处数", 15.0), ("更改文件号", 33.0), ("签字", 56.0), ("日期", 73.0) })
                Label(label.Item1, label.Item2, 28.1);
            var signatureRows = new[]
            {
                ("DESIGNER", "DATE", "设计", 0, 0),
                ("PROOFREADER", "PROOFREADER_DATE", "校对", 1, 0),
                ("CHECKER", "CHECKER_DATE", "审核", 2, 0),
                ("PROCESS", "PROCESS_DATE", "工艺", 3, 0),
                ("STANDARDIZER", "STANDARDIZER_DATE", "标准化", 0, 1),
                ("APPROVER", "APPROVER_DATE", "批准", 1, 1)
            };
            // Item4 counts rows downward from 25 and Item5 picks the 40 mm half. Row 2 gives 25 -
            // 2.5 × 6.25 = 9.375, the middle of the 6.25 to 12.5 row.
            foreach (var row in signatureRows)
            {
                var rowX = row.Item5 * 40.0;
                var baseline = 25 - (row.Item4 + 0.5) * 6.25;
                Label(row.Item3, rowX + 6, baseline);
                Slot(row.Item1, rowX + 18, baseline, 3.5);
                Slot(row.Item2, rowX + 32, baseline, 3);
            }
            // Revisions 2, 3 and 4 share the same labels and slots in the middle column. Only the
            // row lines, and therefore the baselines, differ.
            if (revision == 2)
            {
                Line(80, 25, 130, 25);
                Line(80, 19, 130, 19);
                Line(80, 7, 130, 7);
                Line(96, 7, 96, 25);
                Line(113, 7, 113, 25);
                foreach (var lineX in new[] { 84, 88, 92 })
                    Line(lineX, 7, lineX, 19);
                Slot("MATERIAL", 105, 40.5, 5);
                Label("图样标记", 88, 22);
                Label("重量", 104.5, 22);
                Label("比例", 121.5, 22);
                Slot("WEIGHT", 104.5, 13, 3.5);
                Slot("SCALE", 121.5, 13, 3.5);
                Label("共", 85, 3.5);
                Slot("SHEET_TOTAL", 94, 3.5, 3.5);
                Label("张 第", 105, 3.5);
                Slot("PAGE_INDEX", 116, 3.5, 3.5);
                Label("张", 125, 3.5);
            }
            else if (revision == 3)
            {
                Line(80, 28, 130, 28);
                Line(80, 18, 130, 18);
                Line(80, 9, 130, 9);
                Line(96, 9, 96, 28);
                Line(113, 9, 113, 28);
                foreach (var lineX in new[] { 84.0, 88, 92 })
                    Line(lineX, 9, lineX, 18);
                Slot("MATERIAL", 105, 42, 5);
                Label("图样标记", 88, 23);
                Label("重量", 104.5, 23);
                Label("比例", 121.5, 23);
                Slot("WEIGHT", 104.5, 13.5, 3.5);
                Slot("SCALE", 121.5, 13.5, 3.5);
                Label("共", 85, 4.5);
                Slot("SHEET_TOTAL", 94, 4.5, 3.5);
                Label("张 第", 105, 4.5);
                Slot("PAGE_INDEX", 116, 4.5, 3.5);
                Label("张", 125, 4.5);
            }
            else
            {
                Line(80, 25, 130, 25);
                Line(80, 16, 130, 16);
                Line(80, 8, 130, 8);
                Line(96, 8, 96, 25);
                Line(113, 8, 113, 25);
                foreach (var lineX in new[] { 84.0, 88, 92 })
                    Line(lineX, 8, lineX, 16);
                Slot("MATERIAL", 105, 40.5, 5);
                Label("图样标记", 88, 20.5);
                Label("重量", 104.5, 20.5);
                Label("比例", 121.5, 20.5);
                Slot("WEIGHT", 104.5, 12, 3.5);
                Slot("SCALE", 121.5, 12, 3.5);
                Label("共", 85, 4);
                Slot("SHEET_TOTAL", 94, 4, 3.5);
                Label("张 第", 105, 4);
                Slot("PAGE_INDEX", 116, 4, 3.5);
                Label("张", 125, 4);
            }
        }

        if (revision >= 3)
        {
            // Projection symbol: truncated cone outline plus two concentric circles.
            Line(145, 2.3, 156, 1.4);
            Line(145, 6.7, 156, 7.6);
            Line(145, 2.3, 145, 6.7);
            Line(156, 1.4, 156, 7.6);
            // A horizontal axis at 4.5 runs through both shapes, and a vertical one at 166 runs
            // through the circle centre. The circles are added with absolute points because the
            // Line helper only builds lines.
            Line(141, 4.5, 173, 4.5);
            Line(166, 0.7, 166, 8.3);
            circles.Add(new TitleCircle(new CadPoint(x + 166, y + 4.5), 3.1, "7标注层"));
            circles.Add(new TitleCircle(new CadPoint(x + 166, y + 4.5), 1.55, "7标注层"));
        }

        // A standalone 50x12 mm box at the inner frame corner holds the derived drawing number display.
        var boxLeft = frame.InnerFirst.X;
        var boxTop = frame.InnerOpposite.Y;
        // Only the top and right edges of the box are drawn, since the frame lines close it. The
        // slot sits at the box centre, 25 by 6, and unlike the other slots it gets Math.PI as its
        // last argument.
        lines.Add(new FrameLine(new CadPoint(boxLeft, boxTop - 12), new CadPoint(boxLeft + 50, boxTop - 12), "7标注层"));
        lines.Add(new FrameLine(new CadPoint(boxLeft + 50, boxTop - 12), new CadPoint(boxLeft + 50, boxTop), "7标注层"));
        slots.Add(new TitleSlot(DisplayTag, "图号派生显示", new CadPoint(boxLeft + 25, boxTop - 6), 5, false, Math.PI));

        // The band's own lines are appended unchanged. Each additional field then needs its cell:
        // SingleOrDefault throws if two cells share a tag.
        var band = AdditionalBand.Layout(options, options.Additional);
        lines.AddRange(band.Lines);
        foreach (var field in TitleBlockData.Fields.Where(field => field.Additional))
        {
            var cell = band.Cells.SingleOrDefault(c => c.Tag == field.Tag);
            if (cell is null)
            {
                // A field with no band cell still gets a slot, placed at the block origin with the
                // true flag.
                slots.Add(new TitleSlot(field.Tag, field.Label, new CadPoint(x, y), field.Height ?? 3.5, true, 0));
                continue;
            }
            // Band labels and values use absolute x 12.5, vertically centred in the label and
            // value rectangles of the cell.
            labels.Add(new FrameLabel(field.Label, new CadPoint(12.5, (cell.LabelFirst.Y + cell.LabelOpposite.Y) / 2)));
            slots.Add(new TitleSlot(field.Tag, field.Label, new CadPoint(12.5, (cell.ValueFirst.Y + cell.ValueOpposite.Y) / 2), field.Height ?? 3.5, false, 0));
        }
        return new DraftTitleLayout(lines.ToArray(), circles.ToArray(), labels.ToArray(), slots.ToArray());
    }
}
