/*
 * The parts list as an Excel workbook. Export writes one sheet, a header row and one row per BOM
 * row in display order, every value as text so sequences such as "01" survive. Import reads the
 * first sheet back: the header row names the columns (序号, 代号, 名称, 数量, 材料, 单重, 合计,
 * 备注, in any order), blank rows are skipped and a row without a sequence is refused. MatchRows
 * pairs each imported row with the current row of the same sequence, so balloons stay linked to
 * it; a row with a new sequence becomes a new row.
 */
using ClosedXML.Excel;

namespace RenvaTro.Domain;

public static class BomExcelWorkbook
{
    private static readonly string[] Headers = ["序号", "代号", "名称", "数量", "材料", "单重", "合计", "备注"];
    private const int MaximumRows = 10_000;

    public static byte[] Export(BomDataDocument document)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("明细表");
        for (var column = 0; column < Headers.Length; column++)
            sheet.Cell(1, column + 1).SetValue(Headers[column]);
        var index = 2;
        foreach (var row in BomData.DisplayOrder(document))
        {
            string[] values = [row.Sequence, row.Code, row.Name, row.Quantity, row.Material, row.UnitWeight, row.TotalWeight, row.Remark];
            for (var column = 0; column < values.Length; column++)
                sheet.Cell(index, column + 1).SetValue(values[column]);
            index++;
        }
        sheet.Row(1).Style.Font.Bold = true;
        sheet.Columns().AdjustToContents();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>Throws ArgumentException for a file that is not a parts-list workbook.</summary>
    public static BomRowDraft[] Import(byte[] content)
    {
        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(new MemoryStream(content));
        }
        catch (Exception error) when (error is not ArgumentException and not OutOfMemoryException)
        {
            throw new ArgumentException("不是可读取的 Excel 工作簿（.xlsx）：" + error.Message, error);
        }
        using (workbook)
        {
            var sheet = workbook.Worksheets.FirstOrDefault() ?? throw new ArgumentException("工作簿没有工作表。");
            var used = sheet.RangeUsed() ?? throw new ArgumentException("工作表是空的。");
            var header = used.FirstRow();
            var columns = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var cell in header.Cells())
            {
                var name = cell.GetFormattedString().Trim();
                if (Headers.Contains(name) && !columns.ContainsKey(name)) columns[name] = cell.Address.ColumnNumber;
            }
            if (!columns.ContainsKey("序号")) throw new ArgumentException("第一行须为表头，且包含“序号”列。");
            var rows = new List<BomRowDraft>();
            foreach (var line in used.RowsUsed().Skip(1))
            {
                var number = line.RowNumber();
                string Value(string name) => columns.TryGetValue(name, out var column) ? sheet.Cell(number, column).GetFormattedString().Trim() : "";
                var values = Headers.Select(Value).ToArray();
                if (values.All(string.IsNullOrEmpty)) continue;
                if (values[0].Length == 0) throw new ArgumentException($"第 {number} 行缺少序号。");
                if (rows.Count == MaximumRows) throw new ArgumentException($"明细行超过 {MaximumRows} 行。");
                // The total is left to the drawing, which recomputes it from quantity and unit weight.
                rows.Add(new BomRowDraft(values[0], values[1], values[2], values[3], values[4], values[5], null, values[7]));
            }
            return rows.ToArray();
        }
    }

    /// <summary>
    /// Imported rows in file order, each carrying the internal id of the current row with the same
    /// sequence; a sequence used twice in the file is refused.
    /// </summary>
    public static BomReplacementRow[] MatchRows(BomDataDocument current, BomRowDraft[] imported)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return imported.Select(row =>
        {
            if (!seen.Add(row.Sequence)) throw new ArgumentException($"序号 {row.Sequence} 在文件中重复。");
            var existing = current.Rows.FirstOrDefault(item => item.Sequence == row.Sequence);
            return new BomReplacementRow(existing?.InternalId.ToString("D")!, row);
        }).ToArray();
    }
}
