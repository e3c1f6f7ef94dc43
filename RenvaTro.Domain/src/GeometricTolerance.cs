/*
 * Turns a one-line tolerance text such as “平行度 0.02 A” into a GeometricToleranceSpec and renders
 * it back out. Parse matches the whole line against Pattern and maps the feature word to a Kinds
 * entry through Find. It then collects the datum letters and the common-datum flag and hands the
 * spec to Problem, which returns the first rule it breaks. Display, FrameText and FrameSize all
 * read the same spec through Cells. Name and FrameText look the kind up with First, so an unknown
 * Kind throws there.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public sealed record GeometricToleranceSpec(
    string Kind,
    double Value,
    bool Diameter,
    string[] Datums,
    bool Common = false);

/// <summary>
/// GB/T 1182 形位公差：特征表、解析、校验、框格文字与尺寸。
/// </summary>
public static class GeometricTolerance
{
    public sealed record KindInfo(
        string Id,
        string Name,
        char Gdt,
        bool NeedsDatum,
        bool AllowsDiameter,
        string[] Aliases);

    // GB/T 1182-2008 表9。Id 与 TolerancedFeature 的种类一致，
    // Aliases 覆盖人会怎么说：「同轴度」和「同心度」不是同一个特征，写错就是错单。
    public static readonly KindInfo[] Kinds =
    [
        new("straightness", "直线度",   'u', false, true,  ["直线度"]),
        new("flatness",     "平面度",   'c', false, false, ["平面度"]),
        new("circularity",  "圆度",     'e', false, false, ["圆度"]),
        new("cylindricity", "圆柱度",   'g', false, false, ["圆柱度"]),
        new("parallelism",  "平行度",   'f', true,  true,  ["平行度"]),
        new("perpendicularity","垂直度",'b', true,  true,  ["垂直度"]),
        new("angularity",   "倾斜度",   'a', true,  true,  ["倾斜度"]),
        new("position",     "位置度",   'j', true,  true,  ["位置度"]),
        new("coaxiality",   "同轴度",   'r', true,  true,  ["同轴度", "同心度"]),
        new("symmetry",     "对称度",   'i', true,  false, ["对称度"]),
        new("runout",       "圆跳动",   'h', true,  false, ["圆跳动", "径向圆跳动", "端面圆跳动", "跳动"]),
        new("totalRunout",  "全跳动",   't', true,  false, ["全跳动"]),
    ];

    /// <summary>
    /// Every regex here runs with this timeout, so a pathological input throws
    /// RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// k is the feature word (no spaces, digits, dots or diameter marks), d is an optional diameter
    /// mark, v is the value, and r holds letters separated by spaces, commas or dashes; for
    /// example, “位置度 Ø0.1 A B” gives k=位置度, d=Ø, v=0.1 and r=“ A B”.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^\s*(?<k>[^\s\dØø⌀Φφ.]+)\s*(?<d>[Øø⌀Φφ])?\s*(?<v>\d+(?:\.\d+)?)(?<r>(?:[\s,，、\-—–]*[A-Za-z])*)\s*$",
        RegexOptions.CultureInvariant, Limit);

    public static readonly Regex Mention = new(
        "直线度|平面度|圆柱度|圆度|平行度|垂直度|倾斜度|位置度|同轴度|同心度|对称度" +
        "|全跳动|圆跳动|跳动",
        RegexOptions.CultureInvariant, Limit);

    /// <summary>
    /// 这个词是不是形位公差的特征名（含近义写法）。
    /// </summary>
    public static KindInfo Find(string word)
    {
        // Blank input returns null. Otherwise the Id matches case-insensitively, but an alias must
        // match exactly after trimming.
        if (string.IsNullOrWhiteSpace(word)) return null;
        var w = word.Trim();
        return Kinds.FirstOrDefault(k => k.Id.Equals(w, System.StringComparison.OrdinalIgnoreCase)
                                      || k.Aliases.Contains(w));
    }

    public const string ForbiddenLetters = "EFIJLMOPR";

    public static bool ValidLetter(string letter) =>
        letter != null && letter.Length == 1 && letter[0] is >= 'A' and <= 'Z'
        && !ForbiddenLetters.Contains(letter[0]);

    /// <summary>
    /// 调用方传「整张图上还在用的全部字母」，返回第一个未占用且可用的基准字母。
    /// </summary>
    public static string NextLetter(System.Collections.Generic.IEnumerable<string> used)
    {
        // Comparison is ordinal, so a lowercase “a” in used does not block “A”. With used {A, B}
        // the result is “C”, and if every allowed letter is taken it falls back to “A”.
        var taken = used.ToHashSet(System.StringComparer.Ordinal);
        for (var c = 'A'; c <= 'Z'; c++)
            if (!ForbiddenLetters.Contains(c) && !taken.Contains(c.ToString()))
                return c.ToString();
        return "A";
    }

    /// <summary>
    /// 解析沟通层给的一条。允许非法输入：返回 null 时 <paramref name="error"/>
    /// 写清哪儿不对，沟通层拿去驳回模型，不修图。
    /// </summary>
    public static GeometricToleranceSpec Parse(string text, out string error)
    {
        error = null;
        var m = Pattern.Match((text ?? "").Replace('（', '(').Replace('）', ')'));
        if (!m.Success)
        {
            error = "形位公差写成“特征 值 基准”，如 平行度 0.02 A、位置度 Ø0.1 A B、平面度 0.05";
            return null;
        }
        var kind = Find(m.Groups["k"].Value);
        if (kind is null)
        {
            error = $"不支持的形位公差特征“{m.Groups["k"].Value}”；可用：" +
                    string.Join("、", Kinds.Select(k => k.Name));
            return null;
        }
        var value = double.Parse(m.Groups["v"].Value, CultureInfo.InvariantCulture);
        // 「A-B」按公共基准（GB/T 1182）处理；空格分开的两个字母是两个基准
        var cells = Regex.Matches(m.Groups["r"].Value, "[A-Za-z]", RegexOptions.CultureInvariant, Limit)
            .Select(x => x.Value.ToUpperInvariant()).ToArray();
        // Coaxiality always gets Ø, even when no mark was written.
        var diameter = m.Groups["d"].Success || kind.Id == "coaxiality";
        // The flag is set only when the tail starts with letter, dash, letter: “A-B” is common
        // with cells [A, B], while “A B” is two separate datums.
        var common = cells.Length >= 2 && Regex.IsMatch(m.Groups["r"].Value, @"^\s*[A-Za-z]\s*[-—–]\s*[A-Za-z]",
            RegexOptions.CultureInvariant, Limit);
        var spec = new GeometricToleranceSpec(kind.Id, value, diameter, cells, common);
        // Problem decides validity, so a line that matches but breaks a rule also returns null,
        // with its message.
        error = Problem(spec);
        return error is null ? spec : null;
    }

    /// <summary>规范点：公差值、基准数量、字母是否国标认可。null 表示合格。</summary>
    public static string Problem(GeometricToleranceSpec spec)
    {
        var kind = Kinds.FirstOrDefault(k => k.Id == spec.Kind);
        if (kind is null) return "未知的形位公差特征";
        // The range is written negated so that NaN also fails.
        if (!(spec.Value > 0 && spec.Value <= 10))
            return $"{kind.Name}公差值须大于0且不超过10毫米";
        if (spec.Diameter && !kind.AllowsDiameter)
            return $"{kind.Name}的公差带不加Ø";
        // A common pair takes two entries but only one cell, hence the allowance of 4.
        if (spec.Datums.Length > (spec.Common ? 4 : 3))
            return "一个框格最多3个基准";
        if (spec.Common && spec.Datums.Length < 2)
            return "公共基准须写成两个字母，如 A-B";
        if (spec.Datums.Any(d => !ValidLetter(d)))
            return "基准字母须为大写字母，且不用 " + string.Join("、", ForbiddenLetters.ToCharArray());
        if (spec.Datums.Distinct().Count() != spec.Datums.Length)
            return "基准字母不能重复";
        if (kind.NeedsDatum && spec.Datums.Length == 0)
            return $"{kind.Name}须指定基准，如 {kind.Name} 0.02 A";
        if (!kind.NeedsDatum && spec.Datums.Length != 0)
            return $"{kind.Name}是形状公差，不带基准";
        return null;
    }

    /// <summary>
    /// 孔上的位置度、同轴度公差带按圆柱形处理，加 Ø。
    /// </summary>
    public static GeometricToleranceSpec ForHole(GeometricToleranceSpec spec) =>
        spec.Kind is "position" or "coaxiality" ? spec with { Diameter = true } : spec;

    public static string Name(string kind) => Kinds.First(k => k.Id == kind).Name;

    /// <summary>
    /// Formats with up to four decimals and no trailing zeros: 0.10 gives “0.1”.
    /// </summary>
    private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>给人读的一行写法，如 平行度 0.02 A。</summary>
    public static string Display(GeometricToleranceSpec spec)
    {
        // Trim drops the trailing space when there are no datum cells, as in “平面度 0.05”.
        return ($"{Name(spec.Kind)} {(spec.Diameter ? "Ø" : "")}{N(spec.Value)}" +
               $" {string.Join(" ", Cells(spec))}").Trim();
    }

    /// <summary>
    /// With Common, the first two letters become one cell “A-B”, and the rest follow unchanged.
    /// </summary>
    public static string[] Cells(GeometricToleranceSpec spec) =>
        spec.Common ? [$"{spec.Datums[0]}-{spec.Datums[1]}", .. spec.Datums.Skip(2)] : spec.Datums;

    /// <summary>框格的字面串，沟通层用它在写前确认而不是转述。</summary>
    public static string FrameText(GeometricToleranceSpec spec)
    {
        var kind = Kinds.First(k => k.Id == spec.Kind);
        // Builds the kind's Gdt code in the gdt font, an optional diameter glyph and the value,
        // then one cell per Cells entry, each preceded by %%v.
        var t = "{\\Fgdt;" + kind.Gdt + "}%%v" +
                (spec.Diameter ? "{\\Fgdt;n}" : "") + N(spec.Value);
        foreach (var c in Cells(spec)) t += "%%v" + c;
        return t;
    }

    public const double TextHeight = 3.5;
    public const string Layer = "7标注层";

    /// <summary>框格的墨水排版长度与高度，给布局层算它会压住什么用的。</summary>
    public static (double Length, double Height) FrameSize(GeometricToleranceSpec spec, double s)
    {
        var h = TextHeight;
        // 公差值每个字符按 0.7 倍字高估，多字母的公共基准格按 3 倍字高算。
        // 这是布局要避让的范围，不是排印结果。
        var value = (spec.Diameter ? 1 : 0) + N(spec.Value).Length * 0.7;
        // For example, with s=1 and 平行度 0.02 A, the value width is 4×0.7=2.8, so the length is 7 +
        // (2.8×3.5+3.5=13.3) + 7 = 27.3 and the height is 7.
        var length = (2 * h + (value * h + h) + Cells(spec).Sum(c => c.Length > 1 ? 3 * h : 2 * h)) * s;
        return (length, 2 * h * s);
    }
}
