/*
 * Edits a document of named item groups by returning a new record built with with-expressions
 * instead of changing the given one. Names are matched exactly, except that Has, Put and Merge
 * compare the trimmed name. Merge runs imported groups through NameProblem, Has and Put. The Tech
 * and Bom pairs convert groups to and from CSV through Csv, writing one row per item with the
 * group name in the first column, so a group with no items writes no rows.
 */
namespace RenvaTro.Domain;

/// <summary>一组常用项。</summary>
public sealed record NamedSet<T>(string Name, T[] Items);

/// <summary>
/// 一类常用项的整份文档：版本、默认组名、各组。
/// </summary>
public sealed record NamedSetDocument<T>(int Version, string? DefaultName, NamedSet<T>[] Sets);

/// <summary>
/// 管一类常用项集合：加、删、改名、调整默认、导入、导出。
/// </summary>
public static class CommonSets
{
    public const int MaxName = 30;

    public static NamedSetDocument<T> Empty<T>() => new(CommonContent.CurrentVersion, null, Array.Empty<NamedSet<T>>());

    /// <summary>
    /// Accepts only version 1 with a non-null set array. Every entry must be non-null, have a name
    /// of at least one character and carry a non-null item array. An empty set list passes.
    /// </summary>
    public static bool Valid<T>(NamedSetDocument<T>? doc) =>
        doc is { Version: CommonContent.CurrentVersion, Sets: not null }
        && doc.Sets.All(s => s is { Name.Length: > 0 } && s.Items != null);

    /// <summary>null 表示名字合法。</summary>
    public static string? NameProblem(string? name)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0)        return "请填写名字。";
        if (n.Length > MaxName)       return $"名字最多 {MaxName} 个字。";
        return null;
    }

    /// <summary>
    /// Trims the searched name but not the stored ones, so " A " finds a set named "A".
    /// </summary>
    public static bool Has<T>(NamedSetDocument<T> doc, string name) =>
        doc.Sets.Any(s => s.Name == name.Trim());

    public static NamedSet<T>? Find<T>(NamedSetDocument<T> doc, string name) =>
        doc.Sets.FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// Returns null both when no default is set and when DefaultName names no existing set.
    /// </summary>
    public static NamedSet<T>? Default<T>(NamedSetDocument<T> doc) =>
        doc.DefaultName is { } n ? Find(doc, n) : null;

    /// <summary>
    /// 同名覆盖（常用项覆盖规则：同名后导入的赢）。新名字追到末尾。
    /// 名字会 Trim——导入常用项按 Name 查 set 要和这里写进去的名字对得上，
    /// 带首尾空格会变成「结果里有这组、但谁也取不到」。
    /// </summary>
    public static NamedSetDocument<T> Put<T>(NamedSetDocument<T> doc, string name, IEnumerable<T> items)
    {
        var s = new NamedSet<T>(name.Trim(), items.ToArray());
        // An existing set keeps its position. With sets A, B, C, putting B replaces index 1, while
        // putting D appends it as the fourth set.
        int i = Array.FindIndex(doc.Sets, x => x.Name == s.Name);
        return doc with
        {
            Sets = i >= 0
                ? doc.Sets.Select((x, j) => j == i ? s : x).ToArray()
                : [.. doc.Sets, s],
        };
    }

    /// <summary>
    /// Also clears the default when it named the removed set.
    /// </summary>
    public static NamedSetDocument<T> Remove<T>(NamedSetDocument<T> doc, string name) => doc with
    {
        Sets = doc.Sets.Where(s => s.Name != name).ToArray(),
        DefaultName = doc.DefaultName == name ? null : doc.DefaultName,
    };

    public static NamedSetDocument<T> Rename<T>(NamedSetDocument<T> doc, string name, string next)
    {
        next = next.Trim();
        // The document comes back unchanged when the new name equals the old one, fails
        // NameProblem or is already taken, so renaming never makes two sets share a name. The
        // default follows the renamed set.
        if (next == name || NameProblem(next) != null || Has(doc, next))
            return doc;
        return doc with
        {
            Sets = doc.Sets.Select(s => s.Name == name ? s with { Name = next } : s).ToArray(),
            DefaultName = doc.DefaultName == name ? next : doc.DefaultName,
        };
    }

    /// <summary>null 取消默认。</summary>
    public static NamedSetDocument<T> SetDefault<T>(NamedSetDocument<T> doc, string? name) =>
        doc with { DefaultName = name != null && Has(doc, name) ? name.Trim() : null };

    /// <summary>上移 / 下移一位。</summary>
    public static NamedSetDocument<T> Move<T>(NamedSetDocument<T> doc, string name, int step)
    {
        int i = Array.FindIndex(doc.Sets, s => s.Name == name);
        int j = i + step;
        // A step of -1 moves a set up and +1 moves it down. An unknown name or a move past either
        // end leaves the order as it is. Example: A, B, C with B and -1 gives B, A, C.
        if (i < 0 || j < 0 || j >= doc.Sets.Length)
            return doc;
        var arr = doc.Sets.ToArray();
        (arr[i], arr[j]) = (arr[j], arr[i]);
        return doc with { Sets = arr };
    }

    /// <summary>
    /// 合并导入。replace=false 时名字已占用的跳过、算进 skipped。返回 (doc, added, replaced, skipped)。
    /// </summary>
    public static (NamedSetDocument<T> Doc, int Added, int Replaced, int Skipped) Merge<T>(
        NamedSetDocument<T> doc, IEnumerable<NamedSet<T>> incoming, bool replace)
    {
        int added = 0, replaced = 0, skipped = 0;
        foreach (var s in incoming)
        {
            // Groups whose name fails NameProblem or that have no items are counted as skipped
            // before any name comparison.
            if (NameProblem(s.Name) != null || s.Items.Length == 0)
            {
                skipped++; continue;
            }
            // Has also sees groups put earlier in this same loop. A name repeated in incoming is
            // therefore skipped the second time when replace is false, and counted as replaced
            // when it is true. DefaultName is never changed here.
            if (Has(doc, s.Name))
            {
                if (!replace)
                {
                    skipped++; continue;
                }
                replaced++;
            }
            else
            {
                added++;
            }
            doc = Put(doc, s.Name, s.Items);
        }
        return (doc, added, replaced, skipped);
    }

    // ════ 工艺（letter） ════

    public static string ExportTech(IEnumerable<NamedSet<string>> sets) =>
        Csv.Write([["组名", "条目"], .. sets.SelectMany(s => s.Items.Select(i => new[] { s.Name, i }))]);

    /// <summary>第一行第一列是「组名」视作表头跳过；其余行只要前两列都非空就收。</summary>
    public static NamedSet<string>[] ImportTech(string text)
    {
        var rows = Csv.Read(text);
        if (rows.Count == 0) return [];
        // Groups keep the order in which their names first appear. Name length is not checked
        // here, but Merge skips any name that NameProblem rejects.
        int skip = rows[0].Length > 0 && rows[0][0].Trim() == "组名" ? 1 : 0;
        return rows
            .Skip(skip)
            .Where(r => r.Length >= 2 && r[0].Trim().Length > 0 && r[1].Trim().Length > 0)
            .GroupBy(r => r[0].Trim())
            .Select(g => new NamedSet<string>(g.Key, g.Select(r => r[1].Trim()).ToArray()))
            .ToArray();
    }

    // ════ BOM 零件模板（bomPart） ════

    public static string ExportBom(IEnumerable<NamedSet<BomPartPreset>> sets) =>
        Csv.Write([["组名", "代号", "名称", "数量", "材料", "单件重量", "备注"],
                   .. sets.SelectMany(s => s.Items.Select(p =>
                       new[] { s.Name, p.Code, p.Name, p.Quantity, p.Material, p.UnitWeight, p.Remark }))]);

    public static NamedSet<BomPartPreset>[] ImportBom(string text)
    {
        var rows = Csv.Read(text);
        if (rows.Count == 0) return [];
        int skip = rows[0].Length > 0 && rows[0][0].Trim() == "组名" ? 1 : 0;
        return rows
            .Skip(skip)
            .Where(r => C(r, 0).Length > 0)
            .Select(r => (
                Set: C(r, 0),
                Item: new BomPartPreset(C(r, 1), C(r, 2), C(r, 3), C(r, 4), C(r, 5), C(r, 6))))
            .Where(x => !CommonContent.IsEmpty(x.Item))
            .GroupBy(x => x.Set)
            .Select(g => new NamedSet<BomPartPreset>(g.Key,
                g.Select(x => x.Item).ToArray()))
            .ToArray();
    }

    internal static string C(string[] r, int i) => i < r.Length ? r[i].Trim() : "";
}
