/*
 * Classifies one line of user input, checking in this order: empty after trimming, invalid, slash
 * command, a bare native command word, and otherwise natural language.
 */
namespace RenvaTro.Domain;

public enum InputRouteKind
{
    Empty,
    /// <summary>插件自己的斜杠命令。</summary>
    Slash,
    NativeCommand,
    NaturalLanguage,
    Invalid
}

public sealed record InputRoute(
    InputRouteKind Kind,
    string Text,
    string? Command = null,
    string? Payload = null);

/// <summary>
/// 把用户输入分成空、非法、斜杠命令、原生命令与自然语言。
/// </summary>
public static class InputRouter
{
    /// <summary>
    /// The set is case-insensitive and holds both the Chinese names and the English command words.
    /// </summary>
    private static readonly HashSet<string> NativeWords = new(
        ["直线", "圆", "圆弧", "多段线", "矩形", "构造线", "填充", "样条曲线",
         "椭圆", "圆环", "点", "删除", "复制", "移动", "旋转", "镜像", "缩放",
         "偏移", "修剪", "延伸", "圆角", "倒角", "分解", "拉长", "合并",
         "多段线编辑", "阵列", "创建块", "插入块", "写块", "标注", "单行文字",
         "多行文字", "平移", "面域", "放弃", "清理", "LINE", "CIRCLE", "ARC",
         "PLINE", "RECTANG", "XLINE", "HATCH", "SPLINE", "ELLIPSE", "DONUT",
         "POINT", "ERASE", "COPY", "MOVE", "ROTATE", "MIRROR", "SCALE", "ZOOM",
         "OFFSET", "TRIM", "EXTEND", "FILLET", "CHAMFER", "EXPLODE", "STRETCH",
         "JOIN", "PEDIT", "ARRAY", "BLOCK", "INSERT", "WBLOCK", "DIM", "TEXT",
         "MTEXT", "PAN", "REGION", "UNDO", "PURGE"
        ], StringComparer.OrdinalIgnoreCase);

    public const int MaximumLength = 16_384;

    public static InputRoute Route(string? input)
    {
        var text = input?.Trim() ?? "";
        if (text.Length == 0)
            return new(InputRouteKind.Empty, string.Empty);
        // Length is measured after trimming, and a NUL anywhere also makes the input invalid.
        if (text.Length > MaximumLength || text.Contains('\0'))
            return new(InputRouteKind.Invalid, text);
        if (text.StartsWith('/'))
        {
            // The first whitespace splits the name from the payload: “/help me” gives Command
            // “help” and Payload “me”, while a lone “/” gives an empty Command.
            var split = text.IndexOfAny([' ', '\t', '\r', '\n']);
            return split < 0
                ? new(InputRouteKind.Slash, text, text[1..], "")
                : new(InputRouteKind.Slash, text, text[1..split], text[(split + 1)..].Trim());
        }
        // Input counts as native only when it is a single word found exactly in NativeWords,
        // ignoring case: “line” qualifies, but “画 直线” becomes natural language.
        return !text.Any(char.IsWhiteSpace) && NativeWords.Contains(text)
            ? new(InputRouteKind.NativeCommand, text, text)
            : new(InputRouteKind.NaturalLanguage, text);
    }
}
