/*
 * Parses one part sentence by cutting recognised phrases out of a mutable remainder. Title pulls
 * out the drawing number, material and name, and Sheet strips the sheet size, scale and
 * orientation. Done then reports whether only fillers and punctuation remain, and Cast picks the
 * cast or steel note set by material prefix.
 */
using RenvaTro.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>Holds the still unparsed rest of one part sentence and cuts recognised phrases out of it.</summary>
internal sealed class PartSentence
{
    /// <summary>
    /// Every regex call is capped at this timeout, and a slow match throws
    /// RegexMatchTimeoutException instead of hanging.
    /// </summary>
    internal static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);
    internal const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    internal const string Num = @"\d+(?:\.\d+)?";
    internal const string Number = @"(?<v>\d+(?:\.\d+)?)";
    internal const string Is = @"\s*(?:为|=|＝|:|：|是|取)?\s*";
    internal const string Dia = @"[ØΦφ⌀]?\s*";
    internal const string By = @"\s*[×xX*]\s*";

    public string Rest;

    /// <summary>
    /// Full-width brackets become ASCII so that the name pattern, which stops at ASCII brackets,
    /// handles both forms.
    /// </summary>
    public PartSentence(string text) { Rest = text.Replace("（", "(").Replace("）", ")"); }

    /// <summary>Cuts the first match of <paramref name="pattern"/> out; null when absent.</summary>
    public Match? Take(string pattern)
    {
        var m = Regex.Match(Rest, pattern, Options, Limit);
        if (!m.Success) return null;
        // The match becomes a full-width comma so the text on either side cannot join into a new
        // match, and Done strips that comma. For example, "图号A12材料HT200" leaves "，材料HT200".
        Rest = Rest[..m.Index] + '，' + Rest[(m.Index + m.Length)..];
        return m;
    }

    /// <summary>The numeric value of a captured group.</summary>
    public static double Value(Group g) => double.Parse(AsciiDigits(g.Value), CultureInfo.InvariantCulture);

    /// <summary>Maps every Unicode decimal digit to its ASCII form.</summary>
    internal static string AsciiDigits(string s)
    {
        var c = s.ToCharArray();
        for (int i = 0; i < c.Length; i++)
        {
            int d = CharUnicodeInfo.GetDecimalDigitValue(c[i]);
            if (d >= 0) c[i] = (char)('0' + d);
        }
        return new string(c);
    }

    public static bool Has(string text, string pattern) => Regex.IsMatch(text, pattern, Options, Limit);

    public static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Any of 图号/代号, 材料/材质 and 名称, each independently.</summary>
    public (string? DwgNo, string? Material, string? Name) Title()
    {
        var code = Take(@"(?:图号|图样代号|代号)" + Is + @"(?<v>[A-Za-z0-9][A-Za-z0-9\-_.]*)");
        // The trailing 钢 is consumed but kept out of the group, so "材料45钢" yields "45".
        var material = Take(@"(?:材料|材质)" + Is + @"(?<v>[A-Za-z0-9][A-Za-z0-9\-]*)\s*钢?");
        var name = Take(@"(?:名称|图样名称|零件名)" + Is + @"(?<v>[^，,；;。\s()]+)");
        return (code?.Groups["v"].Value, material?.Groups["v"].Value, name?.Groups["v"].Value);
    }

    /// <summary>Cuts out the sheet size, scale and orientation phrases.</summary>
    public void Sheet()
    {
        // The lookarounds stop A0–A4 being cut from a longer token: "A3" is taken, but "A30" and
        // "QA3" are not.
        Take(@"(?<![A-Za-z0-9])A[0-4](?![0-9])\s*(?:图纸|图幅|图框|幅面)?");
        // The scale must have digits on both sides of a colon and cannot start or end inside a
        // longer number.
        Take(@"(?:比例\s*(?:为|=|:|：|是|取)?\s*)?(?<![\d.])\d+(?:\.\d+)?\s*[:：]\s*\d+(?:\.\d+)?(?![\d.])");
        Take(@"横向|横放|横版|横置|纵向|竖向|竖放|竖版|立式");
    }

    /// <summary>Nothing left but punctuation and fillers.</summary>
    public bool Done() =>
        Regex.Replace(Rest, Filler, "", Options, Limit).Length == 0;

    public static Dictionary<string, string>? Code(string? code) =>
        code is null ? null : new Dictionary<string, string> { ["DWG_CODE"] = code };

    /// <summary>
    /// Case-insensitive prefix test: "ht200" counts as cast and "Q235" does not.
    /// </summary>
    public static bool Cast(string material) => Has(material, @"^(?:HT|QT|ZG|KT|RuT)");

    public static readonly string[] CastTech =
    {
        "铸件不得有裂纹、缩孔及砂眼等缺陷。",
        "未注铸造圆角 R3～R5。",
        "铸件应进行时效处理，消除内应力。",
        "未注线性尺寸公差按 GB/T 1804-m。",
    };

    public static readonly string[] SteelTech =
    {
        "锐边倒钝，去除毛刺飞边。",
        "未注线性尺寸公差按 GB/T 1804-m。",
    };

    /// <summary>
    /// Each alternative is removed wherever it occurs, so "请画一个零件图。" reduces to empty.
    /// </summary>
    private const string Filler = @"请|帮我|帮忙|麻烦|绘制|画出|画|设计|出图|生成|做|一个|一件|一张|一只|一块|一副|个|的|和|及|并|带|有|示例|样例|零件图|零件|图纸|图样|如下|参数|要求|即可|一下|[\s，,；;。.、：:()（）！!“”\""'·]";
}
