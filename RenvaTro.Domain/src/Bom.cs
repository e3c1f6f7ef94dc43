/*
 * Defines the argument records of the parts-list tools, and computes where a parts list's grid
 * lines and texts go on a drawing sheet. Layout checks the frame options, works out how many rows
 * fit in one column above the title block band and how many 180-wide columns fit across the inner
 * frame, then fills columns from the right edge leftward. Every coordinate is built in unscaled sheet
 * units relative to the frame and converted once through ToAbsolute, which multiplies by the scale
 * and adds the origin. Lines are deduplicated by their endpoints, so edges shared by neighbouring
 * cells or columns are emitted once.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// JsonRequired makes System.Text.Json deserialization fail when either property is absent from the
/// JSON; the argument records below use it the same way.
/// </summary>
public sealed record BomUpdateArguments(
    [property: JsonRequired] string InternalId,
    [property: JsonRequired] BomRowPatch Patch);

public sealed record BomDeleteArguments([property: JsonRequired] string InternalId);

public sealed record BomTableSaveArguments(
    [property: JsonRequired] BomReplacementRow[] Rows);

/// <summary>
/// Every member is optional with a default, so one record can carry the arguments of any tool call
/// and members a call does not use stay null or false.
/// </summary>
public sealed record BomToolArguments(
    string? InternalId = null,
    BomRowDraft? Row = null,
    BomRowPatch? Patch = null,
    BomReplacementRow[]? Rows = null,
    bool Counterclockwise = false);

public sealed record BomOrderArguments(string Direction = "clockwise");

public static class BomTableGeometry
{
    /// <summary>
    /// Equals the sum of ColumnWidths (8+40+44+8+38+10+12+20 = 180); the column count check and the
    /// placement of each column rely on this.
    /// </summary>
    public const double Width = 180;
    public const double DataRowHeight = 7;
    public const double HeaderHeight = 14;
    public const double HeaderTextHeight = 5;
    public const double WeightHeaderTextHeight = 4;
    public const double DataTextHeight = 4.5;
    public const double HeaderWidthFactor = 0.667;
    public const double DataWidthFactor = 0.670;
    public const double TitleBlockHeight = 56;
    public static IReadOnlyList<double> ColumnWidths { get; } = Array.AsReadOnly(
        new[] { 8.0, 40.0, 44.0, 8.0, 38.0, 10.0, 12.0, 20.0 }
    );
    /// <summary>
    /// Fields, Headers and ColumnWidths are matched by index, and the row values built in the data
    /// loop follow the same order.
    /// </summary>
    private static readonly string[] Fields = ["sequence", "code", "name", "quantity", "material", "unitWeight", "totalWeight", "remark"];
    /// <summary>
    /// Entries 5 and 6 are empty because the weight columns get a two-level header drawn separately
    /// below.
    /// </summary>
    private static readonly string[] Headers = ["序号", "代号", "名称", "数量", "材料", "", "", "备注"];

    public static BomTableLayout Layout(BomDataDocument data, FrameOptions frameOptions)
    {
        BomData.Encode(data);
        var validation = FrameTools.Validate(frameOptions);
        if (!validation.Valid) throw new ArgumentException(validation.Message);
        // The table's lowest edge is placed TitleBlockHeight above the inner frame, so it is only
        // laid out when the title block is enabled.
        if (!frameOptions.DraftTitle)
            throw new ArgumentException("明细表须与已启用的标题栏对齐。");
        var frame = FrameTools.Layout(frameOptions);
        // Example: an inner height of 180 gives (180 - 56 - 14) / 7 = 15.71, so 15 rows; the 1e-9
        // keeps an exact fit such as 15.0 from flooring to 14 after rounding.
        int rowsPerColumn = (int)Math.Floor(
            (frame.InnerOpposite.Y - frame.InnerFirst.Y - TitleBlockHeight - HeaderHeight) / DataRowHeight + 1e-9
        );
        int maxColumns = (int)Math.Floor(
            (frame.InnerOpposite.X - frame.InnerFirst.X) / Width + 1e-9
        );
        if (rowsPerColumn < 1 || maxColumns < 1) throw new ArgumentException("当前图幅没有足够空间容纳明细表。");
        var rows = BomData.DisplayOrder(data);
        // Ceiling division: 20 rows at 15 per column need 2 columns, the second holding 5; an
        // empty list still gets one column with a header and no data rows.
        int columnCount = Math.Max(1, (rows.Count + rowsPerColumn - 1) / rowsPerColumn);
        if (columnCount > maxColumns)
            throw new ArgumentException($"明细表需要 {columnCount} 列，但当前图幅最多容纳 {maxColumns} 列。请减少行数或选择更大图幅。", nameof(data));
        double scale = frameOptions.Scale;
        var lines = new List<BomTableLine>();
        var lineKeys = new HashSet<(double, double, double, double)>();
        var texts = new List<BomTableText>();
        // rowsTop is the header edge next to the title block band; dataTop is where data rows
        // begin, and rows stack away from the header in steps of DataRowHeight.
        double rowsTop = frame.InnerFirst.Y + TitleBlockHeight;
        double dataTop = rowsTop + HeaderHeight;
        // Cumulative offsets are 0, 8, 48, 92, 100, 138, 148, 160, 180, one per vertical divider.
        var columnOffsets = new double[ColumnWidths.Count + 1];
        for (int index = 0; index < ColumnWidths.Count; index++)
            columnOffsets[index + 1] = columnOffsets[index] + ColumnWidths[index];
        for (int column = 0; column < columnCount; column++)
        {
            // Column 0 sits against the inner frame's opposite X edge, and each further column
            // sits one Width further toward the first X edge.
            double right = frame.InnerOpposite.X - column * Width;
            double left = right - Width;
            int first = column * rowsPerColumn;
            int count = Math.Min(rowsPerColumn, rows.Count - first);
            double bottom = dataTop + count * DataRowHeight;
            // Only columns beyond the first draw a line along rowsTop; the first column draws none
            // of its own there.
            if (column > 0) AddLine(left, rowsTop, right, rowsTop);
            AddLine(left, dataTop, right, dataTop);
            AddLine(left, bottom, right, bottom);
            for (int divider = 0; divider < columnOffsets.Length; divider++)
            {
                double x = left + columnOffsets[divider];
                // A later column's right edge coincides with the left edge of the column before
                // it, which is at least as tall, so that line is already drawn.
                if (divider == columnOffsets.Length - 1 && column > 0) continue;
                // Divider 6, between unit and total weight, spans only the header half next to the
                // data rows, leaving the other half open for the shared weight caption.
                AddLine(x,
                    divider == 6 ? dataTop - DataRowHeight : rowsTop,
                    x, bottom);
            }
            // Splits the header across the two weight columns (offsets 138 to 160) into two halves
            // of DataRowHeight each.
            AddLine(left + columnOffsets[5], dataTop - DataRowHeight, left + columnOffsets[7], dataTop - DataRowHeight);
            // Starts at 1 and stops before count because the first and last row edges are the
            // dataTop and bottom lines; with count 0 the bottom line equals dataTop and is dropped
            // as a duplicate.
            for (int row = 1; row < count; row++)
            {
                double y = dataTop + row * DataRowHeight;
                AddLine(left, y, right, y);
            }
            for (int index = 0; index < Headers.Length; index++)
            {
                if (index is 5 or 6) continue;
                AddText(Fields[index], Headers[index],
                    left + (columnOffsets[index] + columnOffsets[index + 1]) / 2,
                    dataTop - HeaderHeight / 2, HeaderTextHeight, HeaderWidthFactor,
                    ColumnWidths[index], HeaderHeight);
            }
            // The spanning caption is centred in the header half at rowsTop, a quarter of
            // HeaderHeight (3.5) from that edge; the two captions below sit in the other half.
            AddText("weightHeader", "重量",
                left + (columnOffsets[5] + columnOffsets[7]) / 2,
                dataTop - HeaderHeight + HeaderHeight / 4, WeightHeaderTextHeight,
                HeaderWidthFactor, ColumnWidths[5] + ColumnWidths[6],
                DataRowHeight);
            AddText("unitWeightHeader", "单件",
                left + (columnOffsets[5] + columnOffsets[6]) / 2,
                dataTop - HeaderHeight / 4, WeightHeaderTextHeight,
                HeaderWidthFactor, ColumnWidths[5], DataRowHeight);
            AddText("totalWeightHeader", "总计",
                left + (columnOffsets[6] + columnOffsets[7]) / 2,
                dataTop - HeaderHeight / 4, WeightHeaderTextHeight,
                HeaderWidthFactor, ColumnWidths[6], DataRowHeight);
            for (int index = 0; index < count; index++)
            {
                var row = rows[first + index];
                var values = new[] { row.Sequence, row.Code, row.Name, row.Quantity, row.Material, row.UnitWeight, row.TotalWeight, row.Remark };
                // Centres the text vertically in its row: row 0 at dataTop + 3.5, row 1 at dataTop
                // + 10.5.
                double y = dataTop + (index + .5) * DataRowHeight;
                for (int cell = 0; cell < values.Length; cell++)
                    AddText(Fields[cell], values[cell],
                        left + (columnOffsets[cell] + columnOffsets[cell + 1]) / 2,
                        y, DataTextHeight, DataWidthFactor, ColumnWidths[cell],
                        DataRowHeight, row.InternalId);
            }
        }
        return new(lines.ToArray(), texts.ToArray(), rowsPerColumn, columnCount, rows.Count, scale);

        void AddLine(double x1, double y1, double x2, double y2)
        {
            var start = ToAbsolute(x1, y1);
            var end = ToAbsolute(x2, y2);
            // Orders the endpoints so a line given in either direction yields the same key;
            // matching uses exact double equality after scaling.
            var key = start.X < end.X || (start.X == end.X && start.Y <= end.Y)
                ? (start.X, start.Y, end.X, end.Y)
                : (end.X, end.Y, start.X, start.Y);
            if (lineKeys.Add(key))
                lines.Add(new(start, end));
        }
        // Text height and cell size are scaled with the drawing, while the width factor is a ratio
        // and stays as given.
        void AddText(string field, string text, double x, double y, double height, double factor, double cellWidth, double cellHeight, Guid? internalId = null)
            => texts.Add(new(field, text, ToAbsolute(x, y), height * scale, factor, cellWidth * scale, cellHeight * scale, internalId));
        CadPoint ToAbsolute(double x, double y) => new(
            frameOptions.Origin.X + x * scale,
            frameOptions.Origin.Y + y * scale);
    }
}
