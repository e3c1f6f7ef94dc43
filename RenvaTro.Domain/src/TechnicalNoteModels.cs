/*
 * Converts the technical-requirements note between numbered text, MText and a list of item
 * strings. Items strips numbering and the heading, and Numbered renumbers from 1, so the two
 * round-trip. ToMText prefixes a heading scaled by HeadingFactor. FromMText and IsNote strip
 * formatting codes before reading. BuiltIn supplies ready-made items, and Problem checks a list
 * against the limits.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>The technical-requirements note on a drawing: its heading and its
/// items, one per "数字. " line.</summary>
public static class TechNote
{
    public const string Title = "技术要求";
    public const int MaxItems = 30, MaxItem = 120;

    public static string[] Items(string text) =>
        (text ?? "").Replace("\r\n", "\n").Split('\n')
            .Select(l => Number.Replace(l, "").Trim()).Where(l => l.Length > 0 && l != Title).ToArray();

    public static string Numbered(IEnumerable<string> items) =>
        string.Join("\r\n", items.Select((item, i) => $"{i + 1}. {item}"));

    /// <summary>Heading height relative to the items: the next larger standard
    /// height, or 1 where none is larger.</summary>
    public static double HeadingFactor(double height)
    {
        // The first value greater than the height decides the factor; a next height of 5 over 3.5
        // gives 1.4286. Above every listed height, FirstOrDefault yields 0 and the factor is 1.
        var above = TextNote.Heights.Concat([14.0, 20.0]).FirstOrDefault(h => h > height + 1e-9);
        return above > 0 ? Math.Round(above / height, 4) : 1;
    }

    public static string ToMText(IReadOnlyList<string> items, double height) =>
        Heading(height) + TextNote.ToMText(Numbered(items));

    public static string Heading(double height) =>
        @"{\H" + HeadingFactor(height).ToString("0.####", CultureInfo.InvariantCulture) + "x;" + Title + @"}\P";

    public static bool IsNote(string contents) => Plain(contents).TrimStart().StartsWith(Title, StringComparison.Ordinal);

    public static string[] FromMText(string contents) => Items(Plain(contents));

    static string Plain(string contents) => TextNote.FromMText(
        Regex.Replace(Regex.Replace(contents ?? "", @"\{\\[HhFfCcQqWwTtAa][^;{}]*;([^{}]*)\}", "$1"),
                      @"\\[HhFfCcQqWwTtAa][^;\\]*;", ""));

    /// <summary>
    /// Accepts one or two digits, then a full-width or ASCII period, 、, or either parenthesis.
    /// </summary>
    static readonly Regex Number = new(@"^\s*\d{1,2}\s*[.．、)）]\s*", RegexOptions.CultureInvariant);

    /// <summary>Common engineering requirements, grouped by topic.</summary>
    public static readonly (string Group, string[] Items)[] BuiltIn =
    [
        ("通用", ["未注倒角 C1。", "未注圆角 R1。", "锐边倒钝，去除毛刺飞边。",
            "零件加工表面不应有划痕、擦伤等损伤零件表面的缺陷。", "零件去除氧化皮。", "加工前进行时效处理，消除内应力。"]),
        ("公差", ["未注线性尺寸公差按 GB/T 1804-m。", "未注几何公差按 GB/T 1184-K。",
            "未注角度公差按 GB/T 1804-m。"]),
        ("热处理", ["调质处理，硬度 HBW 220～250。", "淬火后回火，硬度 HRC 40～45。",
            "高频淬火，硬度 HRC 50～55。", "渗碳淬火，渗碳层深 0.8～1.2 mm，表面硬度 HRC 58～62。",
            "进行高温时效处理。"]),
        ("铸件", ["铸件不得有裂纹、缩孔及砂眼等缺陷。", "未注铸造圆角 R3～R5。",
            "铸件尺寸公差按 GB/T 6414-2017 DCTG 9。", "铸件应进行时效处理，消除内应力。", "非加工表面涂防锈底漆。"]),
        ("焊接", ["焊缝不得有裂纹、气孔、夹渣、未焊透等缺陷。", "焊接后清除焊渣和飞溅。",
            "焊接件一般尺寸公差按 GB/T 19804-B。", "焊后进行去应力退火。"]),
        ("表面处理", ["表面发黑处理。", "表面镀锌钝化。", "非加工表面喷漆，颜色按用户要求。"]),
        ("装配", ["装配前所有零件清洗干净，不得有毛刺、飞边。", "装配后转动灵活，无卡滞现象。",
            "轴承装配时加注润滑脂。", "各密封处不得渗漏。"]),
    ];

    /// <summary>
    /// Only the first failing check is reported, in the order: empty, too many, too long. Length
    /// counts UTF-16 characters. Null means the list is acceptable.
    /// </summary>
    public static string? Problem(IReadOnlyList<string> items) => items.Count == 0 ? "请至少写一条技术要求。"
        : items.Count > MaxItems ? $"技术要求最多 {MaxItems} 条。"
        : items.Any(i => i.Length > MaxItem) ? $"每条最多 {MaxItem} 字。" : null;
}

public sealed record TechItemDocument(int Version, string[] Items);
