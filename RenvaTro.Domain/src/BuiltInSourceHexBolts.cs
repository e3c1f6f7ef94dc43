/*
 * Builds an in-memory catalog of hex-head bolts from six source tables and answers free-text
 * requests against it. Each definition selects one source table by file-name prefix. Load turns
 * every threaded row into one part per nominal length that fits the row's length range. The
 * catalog is built once, in static initialization. RequestedFamily and Sizes parse the request
 * text, Candidates filters the family's parts by that text, and Problem returns the first reason a
 * request cannot be served, or null.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static class BuiltInSourceHexBolts {
    // 这些长度是源PDF各标准列出的公称长度。
    private static readonly double[] LongLengths = [25, 30, 35, 40, 45, 50, 55, 60, 65, 70, 80, 90, 100, 110, 120, 130, 140, 150, 160, 180, 200, 220, 240, 260, 280, 300, 320, 340, 360, 380, 400, 420, 440, 460, 480, 500];
    private static readonly double[] ShortLengths = [3, 4, 5, 6, 8, 10, 12, 16, 20, 25, 30, 35, 40, 45, 50, 55, 60, 65, 70, 80, 90, 100, 110, 120, 130, 140, 150, 160, 180, 200, 220, 240, 260, 280, 300, 320, 340, 360, 380, 400, 420, 440, 460, 480, 500];
    /// <summary>
    /// Across-flats sizes keyed by the parsed thread diameter; for the 5785 family these replace
    /// the row's s_max column.
    /// </summary>
    private static readonly IReadOnlyDictionary<double, double> Gb5785AcrossFlats = new Dictionary<double, double> { [8] = 13, [10] = 16, [12] = 18, [14] = 21, [16] = 24, [18] = 27, [20] = 30, [22] = 34, [24] = 36, [27] = 41, [30] = 46, [33] = 50, [36] = 55, [39] = 60, [42] = 65, [45] = 70, [48] = 75, [52] = 80, [56] = 85, [60] = 90, [64] = 95 };
    /// <summary>
    /// Prefix must match the start of exactly one source table file name; Lengths is the nominal
    /// series that rows are expanded over.
    /// </summary>
    private sealed record Definition(string Prefix, string FamilyId, string Name, bool FullThread, double[] Lengths);
    /// <summary>
    /// The length lists start from a shared series with a family-specific floor, e.g. 5781 uses 10,
    /// 12 and then ShortLengths from 16 up, so 3 to 8 never appear.
    /// </summary>
    private static readonly Definition[] Definitions = [
        new("GB_T_5780-", "hex-head-bolt-gb5780", "六角头螺栓C级", false, LongLengths),
        new("GB_T_5781-", "hex-head-bolt-gb5781", "六角头螺栓全螺纹C级", true, [10,12,.. ShortLengths.Where(x=>x>=16)]),
        new("GB_T_5783-", "hex-head-bolt-gb5783", "六角头螺栓全螺纹", true, ShortLengths),
        new("GB_T_5784-", "hex-head-bolt-gb5784", "细杆六角头螺栓B级", false, [20,.. LongLengths.Where(x=>x>=25)]),
        new("GB_T_5785-", "hex-head-bolt-gb5785", "六角头螺栓细牙", false, [40,.. LongLengths.Where(x=>x>=45)]),
        new("GB_T_5786-", "hex-head-bolt-gb5786", "六角头螺栓细牙全螺纹", true, [16,.. ShortLengths.Where(x=>x>=20)])];
    /// <summary>
    /// Static initializers run in declaration order, so this must stay below the arrays and
    /// dictionary it reads; an exception from Load surfaces as a TypeInitializationException on
    /// first use of the class.
    /// </summary>
    private static readonly (BuiltInPartFamily Family, IReadOnlyList<BuiltInPart> Parts)[] Loaded = Definitions.Select(Load).ToArray();
    /// <summary>
    /// Returns null for a missing or unparsable cell; invariant culture keeps "1.5" readable under
    /// any locale.
    /// </summary>
    private static double? Optional(StandardPartSourceRow r, string key) => double.TryParse(r.Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Reads thread_spec_d, falling back to d, and strips surrounding parentheses: "(M14)" gives
    /// (14, null, false) and "M10×1.25" gives (10, 1.25, true).
    /// </summary>
    private static (double D, double? P, bool Thread) Thread(StandardPartSourceRow row) {
        var token = (row.Get("thread_spec_d") ?? row.Get("d") ?? "").Trim().Trim('(', ')');
        var match = Regex.Match(token, @"^M(?<d>\d+(?:\.\d+)?)(?:[x×](?<p>\d+(?:\.\d+)?))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!match.Success) throw new InvalidDataException($"螺栓源行{row.SourceRowNumber}螺纹规格无法映射：{token}");
        var d = double.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
        double? p = match.Groups["p"].Success ? double.Parse(match.Groups["p"].Value, CultureInfo.InvariantCulture) : null;
        return (d, p, match.Groups["p"].Success);
    }
    /// <summary>
    /// Single throws unless exactly one table has the prefix, so a missing or doubled table stops
    /// the whole catalog from loading.
    /// </summary>
    private static (BuiltInPartFamily Family, IReadOnlyList<BuiltInPart> Parts) Load(Definition d) {
        var table = StandardPartSourceData.Tables.Single(t => t.FileName.StartsWith(d.Prefix, StringComparison.Ordinal));
        var parts = new List<BuiltInPart>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in table.Rows) {
            var specText = row.Get("thread_spec_d") ?? row.Get("d") ?? "";
            if (!specText.TrimStart('(').StartsWith('M')) continue; // 跳过非螺纹源行
            var (thread, pitch, hasPitch) = Thread(row);
            var across = d.FamilyId == "hex-head-bolt-gb5785" ? Gb5785AcrossFlats.GetValueOrDefault(thread) : Optional(row, "s_max");
            // k_max is preferred; k_nom is used only when k_max is absent or unparsable.
            var head = Optional(row, "k_max") ?? Optional(row, "k_nom");
            var low = Optional(row, "l_min"); var high = Optional(row, "l_max");
            // Rows lacking any dimension are skipped rather than rejected.
            if (across is null || head is null || low is null || high is null) continue;
            var bReference = Optional(row, "b_ref");
            // Example: l_min 30, l_max 100 and head 7.5 over LongLengths give 30, 35, …, 70, 80,
            // 90, 100; the head test also drops lengths not longer than the head.
            foreach (var length in d.Lengths.Where(length => length >= low && length <= high && length > head)) {
                // Partial-thread bolts use b_ref capped at the length (b_ref 46 at length 40 gives
                // 40); a missing b_ref gives the full length.
                var threadLength = d.FullThread ? length : Math.Min(length, bReference ?? length);
                // This display text is formatted with the current culture, unlike the id below.
                var pitchText = hasPitch ? $"×{pitch:0.###}" : "";
                var requestedSize = $"M{thread:0.###}{pitchText} × {length:0.###}";
                // Example: 5785, M10×1.25, length 40 gives
                // "hex-head-bolt-gb5785-m10-p1.25-l40-v2"; a row without pitch gives "-psource".
                var id = $"{d.FamilyId}-m{thread.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', 'p')}-p{(pitch?.ToString("0.###", CultureInfo.InvariantCulture) ?? "source")}-l{length.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', 'p')}-v2";
                // When rows repeat a thread and length, the first row's part is kept.
                if (seen.Add(id)) parts.Add(new BuiltInHexBoltPart(id, requestedSize, thread, length, across.Value, head.Value, threadLength, $"standard-data:{table.FileName}#{row.SourceRowNumber};length-series:{d.Prefix}source-PDF;head-size:source-PDF-table-s", d.FamilyId, table.StandardCode, pitch));
            }
        }
        // A family that expands to no parts fails loading.
        if (parts.Count == 0) throw new InvalidDataException(table.StandardCode + "没有可展开的规格。");
        return (new BuiltInPartFamily(d.FamilyId, "螺栓", d.Name, table.StandardCode, "螺纹、头部和允许长度范围逐行来自对应源CSV；长度从该标准源PDF明确列出的公称长度序列中选取；螺纹长度按全螺纹条目或源b_ref映射。", Array.AsReadOnly(parts.ToArray())), Array.AsReadOnly(parts.ToArray()));
    }
    /// <summary>
    /// Each access builds a fresh read-only array over the loaded data.
    /// </summary>
    public static IReadOnlyList<BuiltInPartFamily> Families => Array.AsReadOnly(Loaded.Select(x => x.Family).ToArray());
    public static IReadOnlyList<BuiltInPart> Items => Array.AsReadOnly(Loaded.SelectMany(x => x.Parts).ToArray());
    /// <summary>
    /// The year suffix is optional in this pattern, so it never changes the result.
    /// </summary>
    public static bool Recognizes(string text) => Families.Any(f => text.Contains(f.Name, StringComparison.OrdinalIgnoreCase)) || Regex.IsMatch(text, @"GB\s*[/／]?\s*T\s*578[013456](?:\s*[-—－]\s*202x)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// A standard code wins over a name; its digits select the family whose id ends with them, e.g.
    /// "5783" gives hex-head-bolt-gb5783. Without a code, the first family in Definitions order
    /// whose name occurs in the text is returned.
    /// </summary>
    public static BuiltInPartFamily? RequestedFamily(string text) {
        var match = Regex.Match(text, @"GB\s*[/／]?\s*T\s*(578[013456])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (match.Success) return Families.Single(f => f.Id.EndsWith(match.Groups[1].Value, StringComparison.Ordinal));
        return Families.FirstOrDefault(f => text.Contains(f.Name, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The first pass reads M d × p × l and the second reads M d × l; the lookbehind rejects an M
    /// inside a word or number, and Distinct drops repeated tuples.
    /// </summary>
    public static (double Diameter, double? Pitch, double Length)[] Sizes(string text) {
        var result = new List<(double D, double? P, double L)>();
        foreach (Match m in Regex.Matches(text, @"(?<![A-Za-z0-9])M\s*(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)(?![\d.])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            result.Add((double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
        // The lookahead stops the pair pattern from also matching the front of a triple: in
        // "M10×1.25×40", each cut of the second number is followed by a digit, a dot or "×40".
        foreach (Match m in Regex.Matches(text, @"(?<![A-Za-z0-9])M\s*(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)(?![\d.]|\s*[×x*]\s*\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            result.Add((double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), null, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
        return result.Distinct().ToArray();
    }
    /// <summary>
    /// With no size in the text the whole family is returned; a size without pitch matches every
    /// pitch at that diameter and length.
    /// </summary>
    public static IReadOnlyList<BuiltInPart> Candidates(string text) {
        var family = RequestedFamily(text); if (family is null) return [];
        var sizes = Sizes(text);
        return family.Parts.OfType<BuiltInHexBoltPart>().Where(p => sizes.Length == 0 || sizes.Any(s => s.Diameter == p.Diameter && s.Length == p.Length && (s.Pitch is null || s.Pitch == p.ThreadPitch))).Cast<BuiltInPart>().ToArray();
    }
    public static string? Problem(string text, bool requireSize = false) {
        // Group 1 holds a year; only the literal 202x or no year passes, so "GB/T 5783-2016" gets
        // the year message.
        var code = Regex.Match(text, @"GB\s*[/／]?\s*T\s*578[013456](?:\s*[-—－]\s*(\d{4}|202x))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        var family = RequestedFamily(text);
        if (family is null) return "请明确GB/T 5780、5781、5783、5784、5785或5786，不能用相近螺栓标准替代。";
        if (code.Groups[1].Success && !string.Equals(code.Groups[1].Value, "202x", StringComparison.OrdinalIgnoreCase)) return "目录接入的是" + family.StandardCode + "源表；不能用其它年份数据替代。";
        var sizes = Sizes(text);
        // Two distinct sizes, even a triple and a pair in one text, are rejected together.
        if (sizes.Length > 1) return "一次只能插入一个明确规格，请分别选择螺纹规格、螺距和长度。";
        if (requireSize && sizes.Length == 0) return "请明确" + family.StandardCode + "的螺纹规格和长度；细牙标准还需按源表指定螺距。";
        if (sizes.Length == 1) {
            var exactLength = family.Parts.OfType<BuiltInHexBoltPart>().Where(p => p.Diameter == sizes[0].Diameter && p.Length == sizes[0].Length && (sizes[0].Pitch is null || p.ThreadPitch == sizes[0].Pitch)).ToArray();
            if (exactLength.Length == 0) return family.StandardCode + "目录中没有该螺纹/长度组合；不会替换成其它标准或近似长度。";
            // Example: a diameter and length listed with two fine pitches and "M10×40" in the
            // request is ambiguous, so the pitch must be written.
            if (sizes[0].Pitch is null && exactLength.Select(p => p.ThreadPitch).Distinct().Count() > 1) return "该直径在源表含多个细牙螺距，请明确写成M直径×螺距×长度。";
        }
        return null;
    }
}
