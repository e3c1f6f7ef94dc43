/*
 * Checks, builds and splits leader-note text, and maps end styles to a display name, block name
 * and size. Problem validates a spec. Content joins its two lines into MText through TextNote, and
 * Lines splits that text back for refilling the panel.
 */
namespace RenvaTro.Domain;

/// <summary>说明文字指引线：线上文字、线下文字、末端样式与字高。</summary>
public sealed record LeaderNoteSpec(string Above, string Below, string End, double Height);

public static class LeaderNote
{
    /// <summary>默认末端：箭头。</summary>
    public const string DefaultEnd = "arrow";
    public const double ArrowLength = 3.5;
    public const double DotDiameter = 1.0;
    public const double TextGap = 1.0;
    public const double Dogleg = 2.0;
    public const int MaxText = 100;

    /// <summary>
    /// Problem accepts only these values. EndName, ArrowBlock and ArrowSize treat anything other
    /// than "dot" or "none" as an arrow.
    /// </summary>
    public static readonly string[] Ends = { "arrow", "dot", "none" };

    /// <summary>中文写法，给面板的下拉框看。</summary>
    public static string EndName(string end) => end switch
    {
        "dot" => "圆点",
        "none" => "无",
        _ => "箭头",
    };

    /// <summary>端头块名，按末端样式换。</summary>
    public static string ArrowBlock(string end) => end switch
    {
        "dot" => "_DOT",
        "none" => "_NONE",
        _ => "",
    };

    /// <summary>端头在绘图单位下的尺寸：圆点为直径，其余为箭头长度。</summary>
    public static double ArrowSize(string end) => end == "dot" ? DotDiameter : ArrowLength;

    /// <summary>
    /// A blank Below yields one line, so no empty second line is written.
    /// </summary>
    public static string Content(LeaderNoteSpec spec) =>
        string.IsNullOrWhiteSpace(spec.Below)
            ? TextNote.ToMText(spec.Above.Trim())
            : TextNote.ToMText($"{spec.Above.Trim()}\n{spec.Below.Trim()}");

    /// <summary>把 MText 拆成上下两行（面板重填草稿用）。</summary>
    public static (string Above, string Below) Lines(string contents)
    {
        var parts = TextNote.FromMText(contents).Replace("\r\n", "\n").Split('\n');
        // Split always returns at least one part. Every line after the first is joined with
        // spaces, so three lines come back as two.
        return (parts[0], string.Join(" ", parts.Skip(1)).Trim());
    }

    public static string? Problem(LeaderNoteSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.Above)) return "请填写线上文字。";
        if (spec.Above.Length > MaxText || spec.Below.Length > MaxText)
            return $"每行文字最多 {MaxText} 字。";
        if (spec.Above.Contains('\n') || spec.Below.Contains('\n'))
            return "线上、线下文字各写一行。";
        if (!Ends.Contains(spec.End)) return "末端须为箭头、圆点或无。";
        // The negated comparisons make NaN fail too.
        if (!(spec.Height >= 1.8) || !(spec.Height <= 20)) return "字高请填 1.8～20 之间的数。";
        return null;
    }
}
