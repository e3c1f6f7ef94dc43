/*
 * Classifies a chat message as a new drawing request or a follow-up by testing text shapes in a
 * fixed order, where the first test that matches decides. Empty input and a supplement or answer
 * prefix return follow-up before any new-request test runs.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>划线后的跨轮判定：本条输入是一个独立的新请求，还是对当前规划的跟进。</summary>
public static class PlanningFollowUp
{
    /// <summary>
    /// A match that runs past 100 ms throws RegexMatchTimeoutException rather than returning false.
    /// </summary>
    private static bool Match(string text, string pattern)
        => Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>本条输入是不是一个独立的新请求。认这几种形状——显式的"新任务："开头、以画图动词开头、一句自带尺寸的构件句（≥1 个构件名词 + ≥2 个数字 + 一段简短前缀），或者一段带图框提示和足够尺寸的较长绘图描述。"补充："之类的开头以及其余输入一律算跟进。</summary>
    public static bool IsNewRequest(string? input)
    {
        var text = input?.Trim() ?? "";
        if (text.Length == 0)
        {
            return false;
        }

        // This runs before the new-task and verb checks, so a message that opens with a supplement
        // prefix stays a follow-up even if a drawing verb comes after it.
        if (Match(text, @"^(?:补充|回答|答复)\s*[:：]"))
        {
            return false;
        }

        if (Match(text, @"^(?:新任务|新需求)\s*[:：]"))
        {
            return true;
        }

        if (Match(text, @"^(?:请|帮我|再)?\s*(?:画|绘制|设计|插入|生成|出图|创建)"))
        {
            return true;
        }

        // 划线后的独立构件请求：构件名词 + 至少两个尺寸 + 一段简短前缀，已经是在画新东西。
        if (text.Length >= 6
            && !Match(text, @"改为|改成|换成|改用|不变|按|取|用")
            && Match(text, @"轴|套|板|法兰|轮|盖|角码|钣金|折弯|角钢|槽钢|方管|扁钢|螺栓|螺钉|螺母|垫圈|支架|零件")
            && Regex.Matches(text, @"\d+(?:\.\d+)?", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Count >= 2)
        {
            var colon = text.IndexOfAny(new[] { '，', ',', '：', ':' });
            // This caps the prefix length. In "法兰盘，外径200厚20" the comma sits at index 3, so the
            // message counts as a new request; a comma at index 0, or no separator at all, fails.
            if (colon >= 1 && colon <= 12)
            {
                return true;
            }
        }

        // Any text shorter than 60 characters that reached this point is a follow-up.
        if (text.Length < 60)
        {
            return false;
        }

        var wantsDrawing = Match(text, @"画|绘制|生成|出图|创建|设计|插入|布置");
        var hasSheetHint = Match(text, @"图框|标题栏|图名|图号|(?<![A-Za-z0-9])A[0-4](?![0-9])")
            || text.Contains('\n');
        var dimensionCount = Regex.Matches(text, @"\d+(?:\.\d+)?", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Count;
        return wantsDrawing && hasSheetHint && dimensionCount >= 4;
    }
}
