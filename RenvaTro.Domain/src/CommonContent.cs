/*
 * Keeps the user's common content on this computer and edits it: saved title-block presets,
 * favourite technical-requirement items and named groups of them, favourite parts-list parts and
 * named parts-list sets.
 * Each kind is one JSON file under the per-user application data folder, shared by the desktop
 * and the CAD plug-in. Load returns the factory content when the file is missing and throws
 * IOException (InvalidDataException) or JsonException when it is unreadable, so callers can say
 * why; Save writes a temporary file and then moves it over the old one. The edit methods return a
 * new document and never change the one passed in. CSV import and export go through Csv, and
 * EncodeCsv/DecodeCsv turn that text into UTF-8 bytes with a byte order mark so Excel shows the
 * Chinese text. ForNewFrame fills a new frame's title block from the default preset.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>常用内容：常用标题栏、常用技术要求、常用零件和常用明细表的本机存储与编辑。</summary>
public static class CommonContent
{
    public const int CurrentVersion = 1;
    /// <summary>A favourite-part list holds at most this many parts; MergeParts stops there.</summary>
    public const int MaxParts = 60;

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "Common");
    private static string TitlesPath => Path.Combine(Folder, "title-presets.json");
    private static string TechItemsPath => Path.Combine(Folder, "tech-items.json");
    private static string PartsPath => Path.Combine(Folder, "bom-parts.json");
    private static string BomSetsPath => Path.Combine(Folder, "bom-sets.json");
    private static string TechSetsPath => Path.Combine(Folder, "tech-sets.json");

    // ════ 存取 ════

    public static TitlePresetDocument FactoryTitles() => new(CurrentVersion, "", []);

    public static TitlePresetDocument LoadTitles()
    {
        var document = Load<TitlePresetDocument>(TitlesPath) ?? FactoryTitles();
        if (document.Version != CurrentVersion || document.Presets is null || document.Presets.Any(p => p?.Name is null || p.Values is null))
            throw new InvalidDataException("常用标题栏文件版本或内容无效。");
        return document with { DefaultName = document.DefaultName ?? "" };
    }

    public static TechItemDocument LoadTechItems()
    {
        var document = Load<TechItemDocument>(TechItemsPath) ?? new(CurrentVersion, []);
        if (document.Version != CurrentVersion || document.Items is null || document.Items.Any(i => i is null))
            throw new InvalidDataException("常用技术要求文件版本或内容无效。");
        return document;
    }

    public static BomPartDocument LoadParts()
    {
        var document = Load<BomPartDocument>(PartsPath) ?? new(CurrentVersion, []);
        if (document.Version != CurrentVersion || document.Parts is null || document.Parts.Any(p => p is null))
            throw new InvalidDataException("常用零件文件版本或内容无效。");
        return document;
    }

    public static NamedSetDocument<BomPartPreset> LoadBomSets()
    {
        var document = Load<NamedSetDocument<BomPartPreset>>(BomSetsPath) ?? CommonSets.Empty<BomPartPreset>();
        if (!CommonSets.Valid(document)) throw new InvalidDataException("常用明细表文件版本或内容无效。");
        return document;
    }

    /// <summary>Named groups of technical-requirement items, for the TechDialog's common-set strip.</summary>
    public static NamedSetDocument<string> LoadTechSets()
    {
        var document = Load<NamedSetDocument<string>>(TechSetsPath) ?? CommonSets.Empty<string>();
        if (!CommonSets.Valid(document)) throw new InvalidDataException("常用技术要求组文件版本或内容无效。");
        return document;
    }

    public static void Save(TitlePresetDocument document) => Write(TitlesPath, document);
    public static void Save(TechItemDocument document) => Write(TechItemsPath, document);
    public static void Save(BomPartDocument document) => Write(PartsPath, document);
    public static void Save(NamedSetDocument<BomPartPreset> document) => Write(BomSetsPath, document);
    public static void Save(NamedSetDocument<string> document) => Write(TechSetsPath, document);

    /// <summary>Null when the file does not exist yet.</summary>
    private static T? Load<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options) ?? throw new InvalidDataException("常用内容文件为空：" + path) : null;

    private static void Write<T>(string path, T document)
    {
        Directory.CreateDirectory(Folder);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(document, Options));
        File.Move(temporary, path, true);
    }

    // ════ 常用标题栏 ════

    /// <summary>
    /// Keeps only title tags a user fills in (not the automatic SCALE) whose value is not blank,
    /// trimmed; an empty result means there is nothing worth saving.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Clean(IReadOnlyDictionary<string, string> values) =>
        TitleBlockData.Fields.Where(f => !f.Automatic && values.TryGetValue(f.Tag, out var v) && !string.IsNullOrWhiteSpace(v))
            .ToDictionary(f => f.Tag, f => values[f.Tag].Trim(), StringComparer.Ordinal);

    /// <summary>Company, then drawing name, then designer, cut to the name limit; "常用标题栏" when none is filled.</summary>
    public static string SuggestName(IReadOnlyDictionary<string, string> cleaned)
    {
        var name = new[] { "COMPANY", "DWG_NAME", "DESIGNER" }.Select(tag => cleaned.GetValueOrDefault(tag)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "常用标题栏";
        return name.Length > CommonSets.MaxName ? name[..CommonSets.MaxName] : name;
    }

    /// <summary>The filled signature fields as "设计 张三 · 审核 李四", or the company when none is signed.</summary>
    public static string Signers(TitlePreset preset)
    {
        var signed = TitleBlockData.Fields.Where(f => f.Label.EndsWith("签名", StringComparison.Ordinal)
                && preset.Values.TryGetValue(f.Tag, out var v) && !string.IsNullOrWhiteSpace(v))
            .Select(f => f.Label[..^2] + " " + preset.Values[f.Tag]);
        var text = string.Join(" · ", signed);
        return text.Length > 0 ? text : preset.Values.GetValueOrDefault("COMPANY") ?? "";
    }

    /// <summary>Adds a new preset; a bad or taken name, or nothing filled in, throws ArgumentException.</summary>
    public static TitlePresetDocument Add(TitlePresetDocument document, string name, IReadOnlyDictionary<string, string> values)
    {
        if (CommonSets.NameProblem(name) is { } problem) throw new ArgumentException(problem);
        name = name.Trim();
        if (document.Presets.Any(p => p.Name == name)) throw new ArgumentException($"已有「{name}」，换个名字。");
        return document with { Presets = [.. document.Presets, Preset(name, values)] };
    }

    /// <summary>Overwrites the values of an existing preset, keeping its place and default mark.</summary>
    public static TitlePresetDocument Replace(TitlePresetDocument document, string name, IReadOnlyDictionary<string, string> values)
    {
        var index = Array.FindIndex(document.Presets, p => p.Name == name);
        if (index < 0) throw new ArgumentException($"没有找到常用标题栏「{name}」。");
        var presets = document.Presets.ToArray();
        presets[index] = Preset(name, values);
        return document with { Presets = presets };
    }

    private static TitlePreset Preset(string name, IReadOnlyDictionary<string, string> values)
    {
        var cleaned = Clean(values);
        if (cleaned.Count == 0) throw new ArgumentException("标题栏还没有填写内容，没有可存的。");
        return new TitlePreset(name, new Dictionary<string, string>(cleaned, StringComparer.Ordinal));
    }

    /// <summary>
    /// Renaming to a blank, over-long or taken name, or to the same name, leaves the document as it
    /// is; the default follows the renamed preset.
    /// </summary>
    public static TitlePresetDocument Rename(TitlePresetDocument document, string name, string next)
    {
        next = next.Trim();
        if (next == name || CommonSets.NameProblem(next) is not null || document.Presets.Any(p => p.Name == next)) return document;
        return document with
        {
            Presets = document.Presets.Select(p => p.Name == name ? p with { Name = next } : p).ToArray(),
            DefaultName = document.DefaultName == name ? next : document.DefaultName,
        };
    }

    /// <summary>Null, or a name no preset has, clears the default.</summary>
    public static TitlePresetDocument SetDefault(TitlePresetDocument document, string? name) =>
        document with { DefaultName = name is not null && document.Presets.Any(p => p.Name == name) ? name : "" };

    /// <summary>-1 moves a preset one place forward and +1 one place back; past either end nothing moves.</summary>
    public static TitlePresetDocument Move(TitlePresetDocument document, string name, int step)
    {
        int i = Array.FindIndex(document.Presets, p => p.Name == name), j = i + step;
        if (i < 0 || j < 0 || j >= document.Presets.Length) return document;
        var presets = document.Presets.ToArray();
        (presets[i], presets[j]) = (presets[j], presets[i]);
        return document with { Presets = presets };
    }

    /// <summary>Also clears the default when it named the removed preset.</summary>
    public static TitlePresetDocument Remove(TitlePresetDocument document, string name) => document with
    {
        Presets = document.Presets.Where(p => p.Name != name).ToArray(),
        DefaultName = document.DefaultName == name ? "" : document.DefaultName,
    };

    /// <summary>Imported presets win over same-named ones, which keep their place; new names go to the end.</summary>
    public static TitlePresetDocument Merge(TitlePresetDocument document, IEnumerable<TitlePreset> incoming)
    {
        var presets = document.Presets.ToList();
        foreach (var preset in incoming)
        {
            var index = presets.FindIndex(p => p.Name == preset.Name);
            if (index >= 0) presets[index] = preset; else presets.Add(preset);
        }
        return document with { Presets = presets.ToArray() };
    }

    /// <summary>One row per filled field: preset name, field label, value.</summary>
    public static string ExportTitles(IEnumerable<TitlePreset> presets) =>
        Csv.Write([["名字", "项目", "内容"], .. presets.SelectMany(p => TitleBlockData.Fields
            .Where(f => p.Values.TryGetValue(f.Tag, out var v) && !string.IsNullOrWhiteSpace(v))
            .Select(f => new[] { p.Name, f.Label, p.Values[f.Tag] }))]);

    /// <summary>
    /// Reads rows of name, field and value; the field may be its label or its TAG. Rows with a bad
    /// name, an unknown or automatic field, or an empty value are counted as skipped.
    /// </summary>
    public static (TitlePreset[] Presets, int Skipped) ImportTitles(string text)
    {
        var rows = Csv.Read(text);
        int skip = rows.Count > 0 && rows[0].Length > 0 && rows[0][0].Trim() == "名字" ? 1 : 0, skipped = 0;
        var presets = new List<(string Name, Dictionary<string, string> Values)>();
        foreach (var row in rows.Skip(skip))
        {
            var name = CommonSets.C(row, 0);
            var field = TitleBlockData.Fields.FirstOrDefault(f => !f.Automatic && (f.Label == CommonSets.C(row, 1) || f.Tag == CommonSets.C(row, 1)));
            var value = CommonSets.C(row, 2);
            if (CommonSets.NameProblem(name) is not null || field is null || value.Length == 0) { skipped++; continue; }
            var index = presets.FindIndex(p => p.Name == name);
            if (index < 0) presets.Add((name, new Dictionary<string, string>(StringComparer.Ordinal) { [field.Tag] = value }));
            else presets[index].Values[field.Tag] = value;
        }
        return (presets.Select(p => new TitlePreset(p.Name, p.Values)).ToArray(), skipped);
    }

    /// <summary>
    /// Title values for a newly created frame: the default preset fills every field, and a value
    /// carried from the frame being replaced wins where it is not blank. A store that cannot be read
    /// leaves the values as given.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ForNewFrame(IReadOnlyDictionary<string, string>? values)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var document = LoadTitles();
            if (document.Presets.FirstOrDefault(p => p.Name == document.DefaultName) is { } preset)
                foreach (var (tag, value) in preset.Values) result[tag] = value;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        foreach (var (tag, value) in values ?? new Dictionary<string, string>())
            if (!string.IsNullOrWhiteSpace(value) || !result.ContainsKey(tag)) result[tag] = value;
        return result;
    }

    // ════ 常用零件 ════

    /// <summary>A parts-list row as a favourite part: the sequence and total weight are left out.</summary>
    public static BomPartPreset Part(BomRowDraft row) =>
        new(row.Code.Trim(), row.Name.Trim(), row.Quantity.Trim(), row.Material.Trim(), row.UnitWeight.Trim(), row.Remark.Trim());

    public static bool IsEmpty(BomPartPreset part) =>
        new[] { part.Code, part.Name, part.Quantity, part.Material, part.UnitWeight, part.Remark }.All(string.IsNullOrWhiteSpace);

    /// <summary>Name and code, e.g. "螺栓 GB/T 5782 M10×50"; the first filled of name, code and material otherwise.</summary>
    public static string Caption(BomPartPreset part)
    {
        var caption = string.Join(" ", new[] { part.Name, part.Code }.Where(v => !string.IsNullOrWhiteSpace(v)));
        return caption.Length > 0 ? caption : new[] { part.Material, part.Remark }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "（空）";
    }

    /// <summary>Material and quantity, e.g. "Q235 · ×4".</summary>
    public static string Detail(BomPartPreset part) => string.Join(" · ", new[]
        { part.Material, string.IsNullOrWhiteSpace(part.Quantity) ? "" : "×" + part.Quantity }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>An empty part, one already saved, or one past the limit throws ArgumentException.</summary>
    public static BomPartDocument AddPart(BomPartDocument document, BomPartPreset part)
    {
        if (IsEmpty(part)) throw new ArgumentException("这一行没有内容，没有可存的。");
        if (document.Parts.Contains(part)) throw new ArgumentException("常用零件里已经有这一项。");
        if (document.Parts.Length >= MaxParts) throw new ArgumentException($"常用零件最多 {MaxParts} 个，请先删掉不用的。");
        return document with { Parts = [.. document.Parts, part] };
    }

    /// <summary>Appends the parts not already saved, in order, until the limit is reached.</summary>
    public static BomPartDocument MergeParts(BomPartDocument document, IEnumerable<BomPartPreset> parts)
    {
        var merged = document.Parts.ToList();
        foreach (var part in parts)
            if (merged.Count < MaxParts && !IsEmpty(part) && !merged.Contains(part)) merged.Add(part);
        return document with { Parts = merged.ToArray() };
    }

    public static BomPartDocument MovePart(BomPartDocument document, int index, int step)
    {
        int j = index + step;
        if (index < 0 || index >= document.Parts.Length || j < 0 || j >= document.Parts.Length) return document;
        var parts = document.Parts.ToArray();
        (parts[index], parts[j]) = (parts[j], parts[index]);
        return document with { Parts = parts };
    }

    public static BomPartDocument RemovePart(BomPartDocument document, int index) =>
        index < 0 || index >= document.Parts.Length ? document : document with { Parts = document.Parts.Where((_, i) => i != index).ToArray() };

    /// <summary>
    /// The next free sequence: one above the largest plain positive number, so "1", "3", "A2" give
    /// "4" and no sequence gives "1".
    /// </summary>
    public static string NextSequence(IEnumerable<string> sequences) =>
        (sequences.Select(s => BigInteger.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : BigInteger.Zero)
            .DefaultIfEmpty(BigInteger.Zero).Max() + BigInteger.One).ToString(CultureInfo.InvariantCulture);

    /// <summary>A parts-list row from a favourite part, numbered after the given sequences; its total weight is computed.</summary>
    public static BomRowDraft Row(BomPartPreset part, IEnumerable<string> sequences) =>
        new(NextSequence(sequences), part.Code, part.Name, part.Quantity, part.Material, part.UnitWeight, null, part.Remark);

    /// <summary>One row per part with its total weight; there is no sequence column.</summary>
    public static string ExportBom(IEnumerable<(BomPartPreset Part, string TotalWeight)> rows) =>
        Csv.Write([["代号", "名称", "数量", "材料", "单件重量", "总计重量", "备注"],
            .. rows.Select(r => new[] { r.Part.Code, r.Part.Name, r.Part.Quantity, r.Part.Material, r.Part.UnitWeight, r.TotalWeight, r.Part.Remark })]);

    /// <summary>
    /// Reads the columns ExportBom writes; the total weight column is ignored because it is
    /// recomputed. Empty rows are counted as skipped.
    /// </summary>
    public static (BomPartPreset[] Parts, int Skipped) ImportBom(string text)
    {
        var rows = Csv.Read(text);
        int skip = rows.Count > 0 && rows[0].Length > 0 && rows[0][0].Trim() == "代号" ? 1 : 0;
        var parts = rows.Skip(skip).Select(r => new BomPartPreset(CommonSets.C(r, 0), CommonSets.C(r, 1), CommonSets.C(r, 2), CommonSets.C(r, 3), CommonSets.C(r, 4), CommonSets.C(r, 6))).ToArray();
        return (parts.Where(p => !IsEmpty(p)).ToArray(), parts.Count(IsEmpty));
    }

    // ════ CSV 文件 ════

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>UTF-8 with a byte order mark, which Excel needs to read Chinese CSV correctly.</summary>
    public static byte[] EncodeCsv(string text) => [.. Encoding.UTF8.GetPreamble(), .. StrictUtf8.GetBytes(text)];

    /// <summary>Strict UTF-8 with an optional byte order mark; other encodings throw ArgumentException.</summary>
    public static string DecodeCsv(byte[] bytes)
    {
        var preamble = Encoding.UTF8.GetPreamble();
        var start = bytes.AsSpan().StartsWith(preamble) ? preamble.Length : 0;
        try { return StrictUtf8.GetString(bytes, start, bytes.Length - start); }
        catch (DecoderFallbackException) { throw new ArgumentException("文件不是 UTF-8 编码的 CSV，请在 Excel 中另存为“CSV UTF-8”后再导入。"); }
    }
}
