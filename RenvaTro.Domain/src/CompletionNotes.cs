/*
 * Reorders an assistant reply. Lines starting with the reminder or assumption label are split by
 * SplitItems into items, and Bucket sorts each item into edits, rule additions or conflicts. The
 * three lists are then appended as single headed lines after the remaining text. Tip blocks and
 * basis lines are collected on the way and placed last. IsConflict decides the conflict bucket
 * with a time-limited regex.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 把「补充常用项校对完成」的规划回复摆整齐，返回拿进历史对话的那一段。
/// </summary>
/// <remarks>
/// 只把「提醒」和「采用的假设」两行拆成条目，按本次修改 / 按规则补充 / 有矛盾归类后接在正文后面；
/// 「温馨提示」及其后的「·」行、「设计依据」行挪到最后。其余行原样保留。
/// </remarks>
public static class CompletionNotes
{
    /// <summary>改动类前缀，命中的整条都摆在「本次修改」下。</summary>
    static readonly string[] EditStarts = ["已按需求表修改：", "已按新条件重新设计：", "已按规则恢复："];
    public const string EditTitle = "\u270F\uFE0F 本次修改";
    public const string RuleTitle = "📌 按规则补充";
    public const string ConflictTitle = "\u26A0\uFE0F 有矛盾，这样处理的";

    const RegexOptions Options = RegexOptions.CultureInvariant;

    /// <summary>这一条是否算矛盾（命中矛盾词）。</summary>
    public static bool IsConflict(string note) =>
        Regex.IsMatch(note, ConflictWords, Options, Limit);

    /// <summary>规划回复摆整齐；没有「提醒」或「采用的假设」行的原样返回。</summary>
    public static string Arrange(string message)
    {
        var lines = message.Replace("\r\n", "\n").Split('\n').ToList();
        var rest = new List<string>();
        var tip = new List<string>();
        var basis = new List<string>();
        var edits = new List<string>();
        var rules = new List<string>();
        var conflicts = new List<string>();
        bool sawStatus = false;
        bool inTip = false;
        foreach (var raw in lines)
        {
            string t = raw.Trim();
            // A tip block is the 温馨提示 line plus the consecutive lines starting with ·; any other
            // line ends it.
            if (inTip && t.StartsWith("·", StringComparison.Ordinal))
            {
                tip.Add(raw); continue;
            }
            inTip = false;
            if (t.StartsWith("提醒：", StringComparison.Ordinal))
            {
                sawStatus = true;
                foreach (string item in SplitItems(t[3..])) Bucket(item);
            }
            else if (t.StartsWith("采用的假设：", StringComparison.Ordinal))
            {
                sawStatus = true;
                foreach (string item in SplitItems(t[6..])) Bucket(item);
            }
            else if (t.StartsWith("温馨提示", StringComparison.Ordinal))
            {
                tip.Add(raw); inTip = true;
            }
            else if (t.StartsWith("设计依据：", StringComparison.Ordinal))
            {
                basis.Add(raw);
            }
            else
            {
                rest.Add(raw);
            }
        }
        // Without a reminder or assumption line the original text is returned, original line
        // endings included.
        if (!sawStatus) return message;
        // When edit items exist, a line containing → directly after a line starting with 已原位更新 is
        // removed, and only the first such pair is handled.
        if (edits.Count > 0)
            for (int i = 0; i + 1 < rest.Count; i++)
                if (rest[i].TrimStart().StartsWith("已原位更新", StringComparison.Ordinal)
                    && rest[i + 1].Contains('→'))
                {
                    rest.RemoveAt(i + 1); break;
                }
        while (rest.Count > 0 && rest[^1].Trim().Length == 0) rest.RemoveAt(rest.Count - 1);
        var body = new List<string>(rest);
        if (edits.Count > 0) body.Add(EditTitle + "：" + string.Join("，", edits));
        if (rules.Count > 0) body.Add(RuleTitle + "：" + string.Join("；", rules));
        if (conflicts.Count > 0) body.Add(ConflictTitle + "：" + string.Join("；", conflicts));
        body.AddRange(tip);
        body.AddRange(basis);
        return string.Join("\n", body);

        void Bucket(string item)
        {
            // Strips every trailing full stop or semicolon, Chinese or ASCII, so 甲。 and 甲 count as
            // duplicates.
            item = item.Trim().TrimEnd('。', '；', ';', '.');
            if (item.Length == 0) return;
            // Edit items keep only the text after their prefix and are deduplicated among
            // themselves. Other items go to conflicts when IsConflict matches, otherwise to rules,
            // and are added only if neither list already holds them.
            string? edit = EditStarts.FirstOrDefault(s => item.StartsWith(s, StringComparison.Ordinal));
            if (edit != null)
            {
                var text = item[edit.Length..].Trim();
                if (text.Length > 0 && !edits.Contains(text)) edits.Add(text);
                return;
            }
            var dest = IsConflict(item) ? conflicts : rules;
            if (!dest.Contains(item) && !(dest == rules ? conflicts : rules).Contains(item))
                dest.Add(item);
        }
    }

    /// <summary>
    /// 切「提醒」和「采用的假设」两行的条目：按分号切开，括号、引号里的分号不切；
    /// 左括号多过右括号时到这一行末尾为止。
    /// </summary>
    public static IEnumerable<string> SplitItems(string text)
    {
        int depth = 0, start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Round brackets, ASCII or full-width, and curly double quotes raise the depth.
            // Closers never take it below zero, so a stray closer does not stop later splits.
            // Example: A；B（x；y）；C yields A, B（x；y） and C.
            if (c is '(' or '（' or '“') { depth++; continue; }
            if (c is ')' or '）' or '”') { depth = Math.Max(0, depth - 1); continue; }
            if (c is ';' or '；' && depth == 0)
            {
                yield return text[start..i];
                start = i + 1;
            }
        }
        // The tail is always yielded, so an empty text or a text ending in a semicolon gives an
        // empty item, which Bucket drops.
        yield return text[start..];
    }


    /// <summary>
    /// Regex.IsMatch throws RegexMatchTimeoutException if matching runs past this limit.
    /// </summary>
    static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    /// <summary>矛盾词。</summary>
    const string ConflictWords =
        "矛盾|冲突|不相容|放不下|须与|必须|已取消|没改|未改|没能|未采用|无法|不成立|比外径还|比内径还" +
        "|手工调整过|超出|超过|不够|太大|太小|未保留|读不懂|没有读懂|目录没有|不在目录|最接近|装不下";
}
