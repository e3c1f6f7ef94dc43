/*
 * Reads every embedded CSV resource under a fixed prefix into tables of sections and rows once,
 * when the type is first used, and then answers lookups against that cached list. Load parses each
 * resource line by line and splits it into sections at header lines. It also derives the standard
 * code, category and group of each table from the resource file name. Find compacts both the
 * user's text and each table's code with CompactKey, so spacing, slashes and case do not affect a
 * match. Any malformed resource throws during loading, so the class cannot be used until the data
 * is corrected.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTro.Domain;

public static class StandardPartSourceData {
    private const string ResourcePrefix = "RenvaTro.Domain.StandardPartData.";

    /// <summary>
    /// Returns no tables for null or blank text. For a table coded "GB/T 5782", only the part
    /// before the first hyphen is compacted, giving "GBT5782", so the text "gb/t 5782 M10"
    /// (compacted to "GBT5782M10") matches. Otherwise the table's name must have two or more
    /// characters and appear in the raw text, ignoring case.
    /// </summary>
    public static IReadOnlyList<StandardPartSourceTable> Find(string text) {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var compact = CompactKey(text);
        return Tables.Where(table => {
            var code = CompactKey(table.StandardCode.Split('-', 2)[0]);
            var name = table.Name;
            return code.Length > 0 && compact.Contains(code, StringComparison.Ordinal) ||
                name.Length >= 2 && text.Contains(name, StringComparison.OrdinalIgnoreCase);
        }).ToArray();
    }

    /// <summary>
    /// Built once by the static initializer; the list and its sections are read-only wrappers
    /// shared by all callers.
    /// </summary>
    public static IReadOnlyList<StandardPartSourceTable> Tables { get; } = Load();

    private static IReadOnlyList<StandardPartSourceTable> Load() {
        var assembly = typeof(StandardPartSourceData).Assembly;
        var tables = new List<StandardPartSourceTable>();
        // The ordinal sort keeps table order the same no matter how the resources are enumerated.
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                     .Order(StringComparer.Ordinal)) {
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("标准件源数据资源无法读取：" + name);
            // Invalid UTF-8 bytes throw instead of being replaced.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
            var lines = new List<(int Number, string Text)>();
            var number = 0;
            string? rawLine;
            while ((rawLine = reader.ReadLine()) != null) {
                // Blank lines are dropped but still counted, so row numbers in error messages
                // match the physical lines of the file.
                number++;
                if (!string.IsNullOrWhiteSpace(rawLine)) lines.Add((number, rawLine));
            }
            var sections = new List<StandardPartSourceSection>();
            var currentRows = new List<StandardPartSourceRow>();
            string[]? header = null;
            var sectionName = "主表";
            // Seals the rows gathered under the current header, and does nothing before the first
            // header. Clearing header makes data rows that come before the next header get
            // skipped.
            void FinishSection() {
                if (header == null) return;
                sections.Add(new StandardPartSourceSection(sectionName, Array.AsReadOnly(header), Array.AsReadOnly(currentRows.ToArray())));
                currentRows.Clear();
                header = null;
            }
            string? pendingSection = null;
            foreach (var (rowNumber, text) in lines) {
                if (text.StartsWith("# section:", StringComparison.OrdinalIgnoreCase)) {
                    // A section directive only takes effect at the next header; without one, that
                    // header falls back to the default section name.
                    pendingSection = text[(text.IndexOf(':') + 1)..].Trim();
                    continue;
                }
                if (text.StartsWith("# 列:", StringComparison.Ordinal) || text.StartsWith("# 列：", StringComparison.Ordinal)) {
                    FinishSection();
                    // Accepts both the ASCII colon and the full-width colon.
                    header = ParseCsv(text[(text.IndexOfAny(new[] { ':', '：' }) + 1)..]);
                    sectionName = pendingSection ?? "主表";
                    pendingSection = null;
                    continue;
                }
                if (text.StartsWith('#')) continue;
                var cells = ParseCsv(text);
                // A row whose cells all look like identifiers, such as "d,k,s_max", also starts a
                // new section. "M10,10,6.4" does not, because "10" starts with a digit.
                if (LooksLikeHeader(cells)) {
                    FinishSection();
                    header = cells;
                    sectionName = pendingSection ?? "主表";
                    pendingSection = null;
                    continue;
                }
                if (header == null) continue;
                if (cells.Length != header.Length)
                    throw new InvalidDataException($"标准件 CSV 列数不匹配：{name} 第{rowNumber}行。");
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                // Duplicate column names make Dictionary.Add throw.
                for (var index = 0; index < header.Length; index++) values.Add(header[index].Trim(), cells[index]);
                currentRows.Add(new StandardPartSourceRow(sectionName, rowNumber, new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(values)));
            }
            FinishSection();
            if (sections.Count == 0) throw new InvalidDataException("标准件 CSV 未找到表头：" + name);
            var fileName = name[ResourcePrefix.Length..];
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            if (!baseName.StartsWith("GB_T_", StringComparison.Ordinal))
                throw new InvalidDataException("标准件文件名缺少标准前缀：" + fileName);
            // Skips the "GB_T_" prefix, so "GB_T_5782_xyz" yields the code "GB/T 5782" and the
            // category "xyz". A separator at index 0 means an empty standard name and is rejected.
            var standardNameAndCategory = baseName[5..];
            var separator = standardNameAndCategory.IndexOf('_');
            if (separator < 1) throw new InvalidDataException("标准件文件名缺少标准名称：" + fileName);
            var standardCode = "GB/T " + standardNameAndCategory[..separator];
            var category = standardNameAndCategory[(separator + 1)..];
            // Keywords are tested in order and the first hit wins, so a category that contains
            // both a bolt keyword and a nut keyword lands in the bolt group. A category with no
            // keyword gets the catch-all group.
            var groupName = category.Contains("螺栓") || category.Contains("螺柱") ? "螺栓和螺柱" :
                category.Contains("螺母") ? "螺母" :
                category.Contains("垫圈") ? "垫圈" :
                category.Contains("螺钉") ? "螺钉" :
                category.Contains("销") ? "销" :
                category.Contains("平键") || category.Contains("键") ? "键" :
                category.Contains("轴承") ? "轴承" :
                category.Contains("密封圈") ? "密封" :
                category.Contains("挡圈") ? "挡圈" : "其他标准件";
            tables.Add(new StandardPartSourceTable(fileName, standardCode, category, groupName, Array.AsReadOnly(sections.ToArray())));
        }
        return Array.AsReadOnly(tables.ToArray());
    }

    private static bool LooksLikeHeader(IReadOnlyList<string> cells) => cells.Count >= 1 &&
        cells.All(cell => cell.Length > 0 && char.IsAsciiLetter(cell[0]) && cell.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'));

    /// <summary>
    /// Splits on commas outside quotes and trims each field; a doubled quote inside a quoted field
    /// yields one quote. For a,"b,""c""",d the fields are a, then b,"c", then d. An empty line
    /// yields a single empty field, and an unclosed quote throws.
    /// </summary>
    private static string[] ParseCsv(string line) {
        var values = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < line.Length; index++) {
            var ch = line[index];
            if (ch == '"') {
                if (quoted && index + 1 < line.Length && line[index + 1] == '"') {
                    current.Append('"');
                    index++;
                } else quoted = !quoted;
            } else if (ch == ',' && !quoted) {
                values.Add(current.ToString().Trim());
                current.Clear();
            } else current.Append(ch);
        }
        if (quoted) throw new InvalidDataException("CSV 引号未闭合。");
        values.Add(current.ToString().Trim());
        return values.ToArray();
    }

    /// <summary>
    /// Keeps only letters and digits, uppercased invariantly, so "gb/t 5782" and "GB T5782" both
    /// become "GBT5782".
    /// </summary>
    internal static string CompactKey(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

public sealed record StandardPartWorkbookProfile(string[] Headers, string[][] Rows, int? SpecificationColumn, StandardPartSpecificationType SpecificationType, string[] SpecificationValues);
