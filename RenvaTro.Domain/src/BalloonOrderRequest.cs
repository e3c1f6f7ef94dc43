/*
 * Judges only the latest user message's text. A balloon-ordering request yields a fixed one-step
 * bom.balloons.order plan, which is counterclockwise only when the text contains 逆时针.
 */
namespace RenvaTro.Domain;

/// <summary>「把序号按位置排整齐」这类请求的认定——纯文本闸，不调 AI。
/// 命中时只产出候选计划（bom.balloons.order 动作），方向由文本中是否含「逆时针」决定。</summary>
public static class BalloonOrderRequest
{
    /// <summary>序号按位置重排动作的名称。</summary>
    public const string ScopeName = "序号按位置重排";

    /// <summary>带 100ms 超时的正则匹配。</summary>
    private static bool Match(string text, string pattern) =>
        System.Text.RegularExpressions.Regex.IsMatch(text, pattern,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Needs a balloon word followed by an ordering word within 8 non-punctuation characters, or a
    /// direction followed by 排/编. It also needs no design, draw, add or delete word; a match
    /// exceeding 100 ms throws rather than returning false.
    /// </summary>
    public static bool Wants(string text)
    {
        // Null, empty and over-120-character texts are rejected before any regex runs.
        if (text is not { Length: > 0 and <= 120 }) return false;
        // 「序号/球标/件号」+ 排序类动作词，或「按位置/顺时针/逆时针」+ 排/编
        var hits =     Match(text, "(?:序号|球标|件号|零件号)[^，,。；;]{0,8}?(?:按位置|按顺时针|按逆时针|顺时针|逆时针|重新排|重排|重新编号|重编|排序|排一下|理顺|整理|对齐|排整齐|排齐|摆整齐|排列整齐)|(?:按位置|按顺时针|按逆时针|顺时针|逆时针)[^，,。；;]{0,6}?(?:重新)?(?:排|编)(?:一下)?(?:序号|号|球标|件号)?");
        // 含设计、绘制、增删类动作的请求不算重排
        return hits && !Match(text, "设计|画|绘制|添加|增加|删除");
    }

    public static bool Wants(IReadOnlyList<PlanningMessage> messages)
    {
        var last = messages.LastOrDefault(m => m.Role == "user");
        return last is not null && Wants(last.Content);
    }

    /// <summary>构建计划：整理动作 + 方向；不触发 AI 代理。</summary>
    public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages)
    {
        // With no user message the text is empty, so the plan defaults to clockwise.
        var last = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        // 文本里没有「逆时针」就按顺时针
        var clockwise = !Match(last, "逆时针");
        var direction = clockwise ? "clockwise" : "counterclockwise";
        var answer = "把序号排到视图四周（左右各一列、上下各一行，引线斜 30°～60°），从左下角起" +
                     (clockwise ? "顺时针" : "逆时针") + "编号，明细表跟着改。";
        return new PlanningReply(PlanningReplyKind.Plan, answer,
            System.Text.Json.JsonSerializer.Serialize(new
            {
                steps = new[] { new { toolId = "bom.balloons.order", arguments = new { direction } } }
            }));
    }
}
