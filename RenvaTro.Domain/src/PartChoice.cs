/*
 * Orders parts by the x of their origin, turns that order into a numbered spoken line, and maps a
 * spoken reply back to one part. LeftToRight must run first, because List and Pick both use the
 * same ordered array, so spoken number N is element N-1. Pick tries an ordinal, then a bare digit,
 * then a left word, then a right word, and uses the first that matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 同批零件列表与多选解析。按图面从左到右排；用口播序号挑零件。
/// </summary>
public static class PartChoice
{
    /// <summary>
    /// Position k holds the numeral for k+1, so IndexOf plus one turns 三, at index 2, into 3.
    /// </summary>
    private static readonly string[] Digits = ["一", "二", "三", "四", "五", "六", "七", "八", "九"];

    // 宽松取坐标 X：parameters.origin 须是对象 {x,y,z}，且 x 为数值；取不到返 null。
    private static double? X(ParametricPartSnapshot part)
    {
        // Any missing key or non-numeric value gives null, and LeftToRight then sorts that part to
        // the end.
        if (part.Parameters.ValueKind == JsonValueKind.Object &&
            part.Parameters.TryGetProperty("origin", out var origin) &&
            origin.ValueKind == JsonValueKind.Object &&
            origin.TryGetProperty("x", out var ox) &&
            ox.ValueKind == JsonValueKind.Number)
        {
            return ox.GetDouble();
        }
        return null;
    }

    /// <summary>按 origin.x 稳定排序（缺位放最后，保持原相对顺序）。</summary>
    public static ParametricPartSnapshot[] LeftToRight(IEnumerable<ParametricPartSnapshot> parts) =>
        parts.Select((part, index) => (part, index))
             .OrderBy(item => X(item.part) ?? double.MaxValue)
             .ThenBy(item => item.index)
             .Select(item => item.part)
             .ToArray();

    /// <summary>把排好的零件列表写成口播行：「1. 左侧立板；2. 中间层板……」。</summary>
    public static string List(IReadOnlyList<ParametricPartSnapshot> ordered) =>
        string.Join("；", ordered.Select((part, index) => $"{index + 1}. {part.Name}"))
        + (ordered.Count > 1 ? "（按图上从左到右）" : "");

    /// <summary>把用户的语音答复解析到一个目标。
    /// 认「第N个/第N根/第N张/第N件」「左边/最左/左侧/左面」「右边/最右/右侧/右面」和纯数字「2」；认不出返回 null。</summary>
    public static ParametricPartSnapshot? Pick(string? answer, IReadOnlyList<ParametricPartSnapshot> ordered)
    {
        if (answer is null || ordered.Count == 0)
        {
            return null;
        }

        const RegexOptions options = RegexOptions.CultureInvariant;
        var timeout = TimeSpan.FromMilliseconds(100);
        int? index = null;

        // The pattern is unanchored and captures all digits, so 第二 anywhere in a sentence
        // counts, and 第12个 reads as 12.
        var match = Regex.Match(answer, @"第\s*(?<n>[1-9][0-9]*|[一二三四五六七八九])\s*(?:个|根|张|件)?", options, timeout);
        if (match.Success)
        {
            index = int.TryParse(match.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : Array.IndexOf(Digits, match.Groups["n"].Value) + 1;
        }
        else if (Regex.Match(answer, @"^\s*(?<n>[1-9])\s*[。.]?\s*$", options, timeout) is { Success: true } onlyDigit)
        {
            // This branch is reached only when the whole reply is one digit with an optional stop,
            // e.g. " 2。" gives 2.
            index = int.Parse(onlyDigit.Groups["n"].Value, CultureInfo.InvariantCulture);
        }
        else if (Regex.IsMatch(answer, @"最左|左边|左侧|左面", options, timeout))
        {
            index = 1;
        }
        else if (Regex.IsMatch(answer, @"最右|右边|右侧|右面", options, timeout))
        {
            // Left words are tested first, so a reply naming both sides picks the first part.
            index = ordered.Count;
        }

        // An out-of-range choice, e.g. 第五 with three parts, returns null instead of throwing.
        return index is >= 1 && index <= ordered.Count ? ordered[index.Value - 1] : null;
    }
}
