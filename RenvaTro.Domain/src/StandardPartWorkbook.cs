/*
 * Reads the first worksheet of an XLSX package held in memory and returns its header row, its
 * non-blank data rows and, when one column is recognised as the specification column, that
 * column's distinct values and their inferred kind. Inspect walks the package in a fixed order:
 * workbook.xml names the first sheet, the workbook relationships give its path, and shared strings
 * are loaded before any row is read, because string cells refer to them by index. Every bound,
 * unsupported feature or structural fault is rejected with an InvalidDataException.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RenvaTro.Domain;

/// <summary>Reads a deliberately small, formula-free XLSX table for standard-part parameters.</summary>
public static class StandardPartWorkbook
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Header names are compared exactly after trimming, so a header must equal one of these four
    /// strings to mark the specification column.
    /// </summary>
    private static readonly HashSet<string> SpecificationHeaders = new(StringComparer.Ordinal) { "规格", "螺纹规格", "公称规格", "尺寸规格" };
    private const int MaximumBytes = 64 * 1024 * 1024;
    private const int MaximumRows = 10_000;
    private const int MaximumColumns = 256;

    /// <summary>Returns a parameter set, or throws with a bounded rejection reason.</summary>
    public static StandardPartWorkbookProfile Inspect(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.IsEmpty || bytes.Length > MaximumBytes)
            throw new InvalidDataException("参数表为空或超过 64 MB。");
        try
        {
            using var stream = new MemoryStream(bytes.ToArray(), writable: false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            // Caps the package at 256 entries, and rejects a package in which two entry paths
            // differ only by letter case.
            if (archive.Entries.Count > MaximumColumns || archive.Entries.Select(entry => entry.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != archive.Entries.Count)
                throw new InvalidDataException("参数表组件数量过多或存在重复路径。");
            var workbook = ReadXml(archive, "xl/workbook.xml").Root?.Element(Main + "sheets")?.Elements(Main + "sheet").FirstOrDefault()
                ?? throw new InvalidDataException("参数表没有工作表。");
            var relationId = (string?)workbook.Attribute(Rel + "id") ?? throw new InvalidDataException("工作表关系缺失。");
            var target = ReadXml(archive, "xl/_rels/workbook.xml.rels").Root?.Elements(PackageRel + "Relationship")
                .SingleOrDefault(item => (string?)item.Attribute("Id") == relationId)?.Attribute("Target")?.Value
                ?? throw new InvalidDataException("工作表路径缺失。");
            var sheet = ReadXml(archive, ResolveSheetPath(target));
            var shared = archive.GetEntry("xl/sharedStrings.xml") is null
                ? []
                : ReadXml(archive, "xl/sharedStrings.xml").Root?.Elements(Main + "si").Select(ReadRichText).ToArray() ?? [];
            var rows = sheet.Root?.Element(Main + "sheetData")?.Elements(Main + "row").ToArray() ?? throw new InvalidDataException("参数表没有数据区域。");
            // The limit allows for the header row plus up to 10,000 data rows.
            if (rows.Length == 0 || rows.Length > MaximumRows + 1)
                throw new InvalidDataException("参数表没有表头或数据行过多。");
            var headers = ReadRow(rows[0], shared);
            // Header names must all be non-blank and must be unique ignoring case.
            if (headers.Length == 0 || headers.All(string.IsNullOrWhiteSpace) || headers.Any(string.IsNullOrWhiteSpace) || headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length)
                throw new InvalidDataException("参数表第一行须有不重复的非空列名。");
            // Every data row is padded to the header width, and rows whose cells are all blank are
            // dropped rather than rejected.
            var dataRows = rows.Skip(1).Select(row => ReadRow(row, shared, headers.Length))
                .Where(row => row.Any(value => !string.IsNullOrWhiteSpace(value))).ToArray();
            if (dataRows.Length == 0)
                throw new InvalidDataException("参数表没有规格数据。");
            var candidates = headers.Select((header, index) => (header, index))
                .Where(item => SpecificationHeaders.Contains(item.header.Trim())).Select(item => item.index).ToArray();
            // If no header or more than one header names a specification column, the rows are
            // still returned, with no column index and an Unknown type.
            if (candidates.Length != 1)
                return new StandardPartWorkbookProfile(headers, dataRows, null, StandardPartSpecificationType.Unknown, Array.Empty<string>());
            // Values are trimmed and de-duplicated ignoring case, so "M8" and "m8 " count as one
            // specification.
            var distinctSpecifications = dataRows.Select(row => row[candidates[0]].Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var type = InferSpecificationType(distinctSpecifications);
            return new StandardPartWorkbookProfile(headers, dataRows, candidates[0], type, distinctSpecifications);
        }
        catch (Exception exception) when (exception is XmlException or ArgumentException or InvalidOperationException or IOException or OverflowException)
        {
            throw new InvalidDataException("参数表损坏或格式不受支持。", exception);
        }
    }

    /// <summary>Classifies observed specification values without inventing a generator.</summary>
    public static StandardPartSpecificationType InferSpecificationType(IEnumerable<string> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var values = source.Select(value => value?.Trim() ?? "").ToArray();
        if (values.Length == 0 || values.Any(string.IsNullOrWhiteSpace))
            return StandardPartSpecificationType.Unknown;
        // Thread requires every value to match, for example "M8", "m10", "M8x1.25" or "M12×1.5".
        if (values.All(value => Regex.IsMatch(
            value,
            @"^M\d+(?:\.\d+)?(?:[x×]\d+(?:\.\d+)?)?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)))
        {
            return StandardPartSpecificationType.Thread;
        }
        // AllowDecimalPoint permits no sign or thousands separator, so "2.5" counts as numeric but
        // "-3", "1,000" and "0" do not, and a single such value makes the whole set Unknown.
        return values.All(value => double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) && number > 0)
            ? StandardPartSpecificationType.Numeric
            : StandardPartSpecificationType.Unknown;
    }

    /// <summary>
    /// With no width, as for the header, the row is as wide as its highest occupied column, and
    /// gaps become empty strings. With a width, cells beyond it must be blank.
    /// </summary>
    private static string[] ReadRow(XElement row, IReadOnlyList<string> shared, int? width = null)
    {
        var cells = new Dictionary<int, string>();
        foreach (var cell in row.Elements(Main + "c"))
        {
            var column = ColumnIndex((string?)cell.Attribute("r") ?? throw new InvalidDataException("单元格缺少地址。"));
            if (column >= MaximumColumns)
                throw new InvalidDataException("参数表列数超过限制。");
            if (cell.Element(Main + "f") is not null)
                throw new InvalidDataException("参数表包含公式，请先转成数值。");
            // Boolean cells become "TRUE" or "FALSE", and any cell type not listed here rejects
            // the whole table.
            var text = (string?)cell.Attribute("t") switch
            {
                "inlineStr" => ReadRichText(cell.Element(Main + "is") ?? new XElement(Main + "is")),
                "s" => SharedValue(cell.Element(Main + "v")?.Value, shared),
                "str" or "n" or null => cell.Element(Main + "v")?.Value ?? "",
                "b" => cell.Element(Main + "v")?.Value == "1" ? "TRUE" : "FALSE",
                _ => throw new InvalidDataException("参数表单元格类型不受支持。")
            };
            // Two cells that resolve to the same column in one row are rejected rather than
            // overwriting each other.
            if (!cells.TryAdd(column, text))
                throw new InvalidDataException("参数表包含重复单元格。");
        }
        var count = width ?? (cells.Count == 0 ? 0 : cells.Keys.Max() + 1);
        if (width.HasValue && cells.Any(item => item.Key >= width.Value && !string.IsNullOrWhiteSpace(item.Value)))
            throw new InvalidDataException("参数表数据超出了表头列数。");
        return Enumerable.Range(0, count).Select(index => cells.GetValueOrDefault(index) ?? "").ToArray();
    }

    /// <summary>
    /// Joins the direct text elements first, then the text of each run, so plain and rich shared
    /// strings both read as one string.
    /// </summary>
    private static string ReadRichText(XElement container) =>
        string.Concat(container.Elements(Main + "t").Concat(container.Elements(Main + "r").SelectMany(run => run.Elements(Main + "t"))).Select(item => item.Value));

    private static string SharedValue(string? raw, IReadOnlyList<string> shared)
    {
        // NumberStyles.None accepts digits only, so a signed or spaced index fails, as does an
        // index outside the shared table.
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var index) || index < 0 || index >= shared.Count)
            throw new InvalidDataException("共享字符串索引无效。");
        return shared[index];
    }

    private static XDocument ReadXml(ZipArchive archive, string path)
    {
        var entry = archive.GetEntry(path) ?? throw new InvalidDataException($"参数表缺少组件：{path}");
        // Checks the entry's declared uncompressed size before opening it. MaxCharactersInDocument
        // then also bounds what the parser reads.
        if (entry.Length > MaximumBytes)
            throw new InvalidDataException("参数表组件过大。");
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumBytes
        });
        return XDocument.Load(reader, LoadOptions.None);
    }

    private static string ResolveSheetPath(string target)
    {
        if (target.Contains(':') || target.Contains('\\'))
            throw new InvalidDataException("工作表路径无效。");
        // Relative targets are taken relative to xl/, for example "worksheets/sheet1.xml" becomes
        // "xl/worksheets/sheet1.xml", and a leading "/xl/" is trimmed.
        var prefixed = target.StartsWith("/xl/", StringComparison.Ordinal) ? target[1..] :
            target.StartsWith("xl/", StringComparison.Ordinal) ? target : $"xl/{target}";
        var segments = new List<string>();
        foreach (var segment in prefixed.Split('/'))
        {
            if (segment == "..")
            {
                if (segments.Count == 0) throw new InvalidDataException("工作表路径越界。");
                segments.RemoveAt(segments.Count - 1); continue;
            }
            if (segment is "." or "") continue;
            segments.Add(segment);
        }
        // ".." that climbs out of xl is rejected here, for example "../x.xml" resolves to just
        // "x.xml" and fails both the length and the prefix test.
        if (segments.Count < 3 || segments[0] != "xl") throw new InvalidDataException("工作表路径越界。");
        return string.Join('/', segments);
    }

    /// <summary>
    /// Reads only the leading uppercase letters of a cell address such as "AB12": A gives 1, then
    /// 1×26+2 gives 28, so the zero-based index is 27. Lowercase or missing letters fail, and
    /// overflow raises OverflowException, which Inspect wraps.
    /// </summary>
    private static int ColumnIndex(string address)
    {
        var value = 0;
        var letters = 0;
        foreach (var character in address)
        {
            if (character is < 'A' or > 'Z') break;
            value = checked(value * 26 + (character - 'A' + 1));
            letters++;
        }
        if (letters == 0) throw new InvalidDataException("单元格地址无效。");
        return value - 1;
    }
}
