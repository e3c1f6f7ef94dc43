/*
 * Turns self-check failure messages into friendly tips and assembles them into a capped tips
 * block. Finding rewrites one message. Text de-duplicates the rewritten tips and shows at most six
 * of them.
 */
namespace RenvaTro.Domain;

/// <summary>
/// Translates self-check findings into a beginner's "temporary tip" and caps the display at six lines.
/// </summary>
public static class SheetNotes
{
    /// <summary>
    /// Longer variants come first so that a shorter suffix cannot strip part of one and leave a
    /// fragment such as "；本次" behind.
    /// </summary>
    private static readonly string[] Tails =
    [
        "；本次事务未提交。", "；事务未提交。", "，事务未提交。", "本次事务未提交。", "事务未提交。",
        "；本次未绘图。", "本次未绘图。"
    ];

    private static readonly string[] Heads =
    [
        "特征完整性核验未通过：", "制图表达核验未通过：", "视图特征核验未通过："
    ];

    public static string Finding(string message)
    {
        var cleaned = message;
        foreach (var t in Tails)
        {
            cleaned = cleaned.Replace(t, "", StringComparison.Ordinal);
        }

        // Heads are removed only as prefixes. For example, "制图表达核验未通过：缺少中心线；本次未绘图。" loses its tail
        // and then its head, leaving "缺少中心线".
        foreach (var h in Heads)
        {
            if (cleaned.StartsWith(h, StringComparison.Ordinal))
            {
                cleaned = cleaned[h.Length..];
            }
        }

        cleaned = cleaned.Trim().TrimEnd('；', '。', ';', '，');
        return $"自检发现“{cleaned}”，图已照常画出，请看一下这处，需要时手动补上。";
    }

    /// <summary>
    /// Builds the "温馨提示" block from the distinct non-empty notes. Caps at six lines, then a count.
    /// </summary>
    public static string Text(IEnumerable<string> notes)
    {
        var distinct = notes.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToArray();
        if (distinct.Length == 0)
        {
            return "";
        }

        // With eight distinct notes, six are listed and a final line reports the other 2.
        var shown = distinct.Take(6).ToArray();
        return "\n温馨提示：\n" + string.Join("\n", shown.Select(n => "· " + n))
               + (distinct.Length > shown.Length ? $"\n· 另有{distinct.Length - shown.Length}处类似情况，可在图上看一下。" : "");
    }
}
