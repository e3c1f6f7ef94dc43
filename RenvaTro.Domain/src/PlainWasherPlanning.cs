/*
 * Plans insertion of built-in plain washers from free-form, mostly Chinese request text. Parsing
 * runs on text first filtered through Intent, so negated, deferred or alternative clauses never
 * count. RequestedFamily maps a standard number or keyword to a catalog family, and Sizes extracts
 * nominal sizes. Problem runs ordered rejection checks, and SelectionProblem repeats them against
 * a chosen catalog id before insertion.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// Separate from bolts/nuts, this plans catalog-backed GB plain washers from the
/// finite built-in catalog and inserts only their geometry. Selected acceptance,
/// bearing, connection and standards data remain user selected.
/// </summary>
public static class PlainWasherPlanning
{
    /// <summary>
    /// Every match is case-insensitive and culture-invariant with a 100 ms timeout, so pathological
    /// input throws RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static MatchCollection M(string text, string pattern) =>
        Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Splits at Chinese or ASCII commas, semicolons, full stops and line breaks, drops clauses
    /// with a negation, deferral or "or" marker, and rejoins the rest with a full-width comma. For
    /// example "插入垫圈M12，不要M16" keeps only "插入垫圈M12", so 16 is never extracted.
    /// </summary>
    private static string Intent(string text) => string.Join("，", Regex.Split(text, @"[，,；;。\r\n]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Where(c => M(c, @"先不|不要|不去|不作|不生成|不插|不创建|不绘制|不修改|改为|等[^，,；;。]{0,8}后再|[^或]\bor\b").Count == 0));

    /// <summary>
    /// Matches a listed GB/T number only when no further digit follows it.
    /// </summary>
    public static bool Recognizes(string text) => M(Intent(text), @"垫圈|plain-washer|GB\s*[/／]?\s*T\s*(?:97\.1|97\.2|848|96\.1|93)(?!\d)").Count > 0;

    /// <summary>
    /// A size comes from an M-prefixed number not preceded by a letter or digit, or from a number
    /// after 平垫圈, 垫圈 or 公称规格; duplicates collapse, so "M12 垫圈12" yields one 12.
    /// </summary>
    public static double[] Sizes(string text) => M(Intent(text), @"(?<![A-Za-z0-9])M\s*(\d+(?:\.\d+)?)(?![\d.])|(?:平垫圈|垫圈|公称规格)\s*[为:：=]?\s*(\d+(?:\.\d+)?)(?![\d.])")
        .Cast<Match>().Select(m => double.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, CultureInfo.InvariantCulture)).Distinct().ToArray();

    private static BuiltInPartFamily? RequestedFamily(string text)
    {
        var standard = M(Intent(text), @"GB\s*[/／]?\s*T\s*(97\.1|97\.2|848|96\.1|93)(?!\d)(?:\s*[-—－]\s*(\d{4}))?").Cast<Match>().FirstOrDefault();
        // With no standard number, keywords choose the chamfered, small or large series in that
        // order, else the default family.
        if (standard is null)
        {
            if (M(Intent(text), @"倒角型平垫圈|倒角垫圈").Count > 0) return BuiltInStandardParts.FindFamily("chamfered-washer-gb97-2-a");
            if (M(Intent(text), @"小垫圈").Count > 0) return BuiltInStandardParts.FindFamily("plain-washer-gb848-a");
            if (M(Intent(text), @"大垫圈").Count > 0) return BuiltInStandardParts.FindFamily("plain-washer-gb96-1-a");
            return BuiltInPlainWashers.Family;
        }
        var year = standard.Groups[2].Value;
        // A stated year other than 2002 yields null rather than another edition.
        if (year.Length > 0 && year != "2002") return null;
        string? id = standard.Groups[1].Value switch { "97.1" => "plain-washer-grade-a", "97.2" => "chamfered-washer-gb97-2-a", "848" => "plain-washer-gb848-a", "96.1" => "plain-washer-gb96-1-a", _ => null };
        return id is null ? null : BuiltInStandardParts.FindFamily(id);
    }

    private static BuiltInPlainWasherPart[] RequestedParts(string text) => RequestedFamily(text)?.Parts.OfType<BuiltInPlainWasherPart>().ToArray() ?? [];

    public static IReadOnlyList<BuiltInPart> Candidates(string text)
    {
        var sizes = Sizes(text);
        // With no size stated every part qualifies; otherwise only parts whose nominal size equals
        // an extracted size.
        return RequestedParts(text).Where(p => sizes.Length == 0 || sizes.Contains(p.NominalSize)).Cast<BuiltInPart>().ToArray();
    }

    public static string? Problem(string text, bool requireSize = false)
    {
        // Checks run in fixed order and the first hit wins, so view or editing words are reported
        // before size problems.
        text = Intent(text);
        if (M(text, @"剖视|剖面|支承视图|主视图|俯视图|左视图|右视图|后视图|标尺|比例|缩放|换算|旋转|添加|增加|增补|补充|显示|拉出|编辑|改成|请改成|改为|对齐|移动|移到|基于[^，,；;。]{0,12}的大小|根据|根据[^，,；;。]{0,12}的大小|相同标准件|相同的|使用|采用").Count > 0)
            return "当前垫圈插入提供板面与厚度投影，不包含剖视、自动标注或整图工作流；请明确是否只插入这组视图，不能漏掉要求后宣称全部完成。";
        if (M(text, @"螺栓|螺钉|螺丝|螺母|垫片").Count > 0)
            return "当前平垫圈入口不处理其它结构或连接组件。";
        var family = RequestedFamily(text);
        if (M(text, @"倒角").Count > 0 && family?.Id != "chamfered-washer-gb97-2-a")
            return "倒角型垫圈只能选择GB/T 97.2-2002；不能用平垫圈代替。";
        // A recognized GB/T number whose family resolved to null, such as a non-2002 year, is
        // rejected.
        if (M(text, @"GB\s*[/／]?\s*T\s*(97\.1|97\.2|848|96\.1|93)(?!\d)").Cast<Match>().FirstOrDefault()?.Groups[1].Value is not null && family is null)
            return "该垫圈标准或版本尚未接入可插入目录；不能用相近标准代替。";
        if (M(text, @"(?<![A-Za-z])(?:ISO|DIN|JIS|ANSI)\b|（[Aa]级）|噪声|寿命|三个中文标点|等[^，,；;。]{0,8}$").Count > 0)
            return "请求的垫圈标准尚未接入可插入目录；不能用其它标准或版本代替。";
        if (M(text, @"规格\s*[：:]?\s*\d+(?:\.\d+)?\s*[a-zA-Z]?\s*×\s*\d+\s*[a-zA-Z]?").Count > 0)
            return "当前平垫圈按GB/T 97.1-2002的公称规格选择，不能将其它标准或直径×厚度写法自动替代为该规格。";

        var sizes = Sizes(text);
        var parts = family?.Parts.OfType<BuiltInPlainWasherPart>().ToArray() ?? [];
        // Any size missing from the family rejects the request; with no family the listed sizes
        // are empty.
        if (sizes.Any(s => !parts.Any(p => p.NominalSize == s)))
            return $"当前所选垫圈系列的已录入公称规格为：{string.Join("、", parts.Select(p => p.NominalSize.ToString("0.###", CultureInfo.InvariantCulture)))}；不能自动换用相近规格。";
        if (requireSize && sizes.Length != 1)
            return "请明确垫圈标准系列、公称规格（例如GB/T 97.1配M12），以及插入位置；公称规格不是垫圈内径。";
        // Once a size is stated, the target geometry is the tabled catalog row and must not be
        // silently overridden by contradictory text.
        if (sizes.Length == 1 && parts.Single(p => p.NominalSize == sizes[0]) is { } selected)
        {
            // Explicit dimensions like "外径24mm" are compared exactly with the catalog row; any
            // differing value rejects the request instead of changing geometry.
            foreach (var (label, expected) in new[] { ("内径|孔径", selected.InnerDiameter), ("外径", selected.OuterDiameter), ("厚度|厚", selected.Thickness) })
                foreach (Match m in M(text, $"(?:{label})[为约:：=]?\\s*(\\d+(?:\\.\\d+)?)(?:mm|毫米)?"))
                    if (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) != expected)
                        return "给定尺寸与该公称规格的目录几何尺寸不同，不能擅自覆盖；请明确改用非标准参数化件或选择标准规格。";
            if (selected.ChamferDepth is { } depth && selected.ChamferAngleDegrees is { } angle)
            {
                foreach (Match a in M(text, @"(?:锥度|角度)[为约:：=]?\s*(\d+(?:\.\d+)?)\s*(?:°|度)"))
                    if (double.Parse(a.Groups[1].Value, CultureInfo.InvariantCulture) != angle)
                        return "请求的倒角角度与目录明确选定的45°不一致；不能静默替换角度。";
                foreach (Match chamfer in M(text, @"倒角[^，,；;。]{0,20}?深(?:度)?[为约:：=]?\s*(\d+(?:\.\d+)?)\s*(?:mm|毫米)?"))
                    if (double.Parse(chamfer.Groups[1].Value, CultureInfo.InvariantCulture) != depth)
                        return "请求的倒角深度与目录明确选定的h/4不一致；不能静默替换深度。";
            }
        }
        return null;
    }

    /// <summary>Revalidates the selected catalog row immediately before geometry insertion.</summary>
    public static string? SelectionProblem(string id, string text)
    {
        if (!Recognizes(text) || BuiltInStandardParts.Find(id) is not BuiltInPlainWasherPart selected)
            return "所选系列与用户要求不一致，不能用螺栓或其它件代替平垫圈。";
        var problem = Problem(text, requireSize: true);
        if (problem is not null) return problem;
        // Problem with requireSize already guaranteed exactly one size, so Single succeeds here.
        return selected.NominalSize != Sizes(text).Single() ? "所选平垫圈公称规格与原始要求不同，不能自动替换。" : null;
    }

    /// <summary>
    /// A null Problem result adds nothing to the concatenation.
    /// </summary>
    public static string Guide(string text) => "当前入口支持GB/T 97.1-2002、GB/T 97.2-2002、GB/T 848-2002和GB/T 96.1-2002垫圈的几何尺寸，不选择螺栓。"
        + "公称规格表示配用螺纹大径，不是内孔直径；精确按规格选择，不默认材料、硬度或连接适用性。插入默认产生板面及对齐的厚度投影视图，含轮廓、中心线、孔隐藏线，不是剖视图。"
        + StandardPartPlanning.CandidateGuide(Candidates(text)) + "。" + Problem(text)
        + (M(text, @"带她的").Count > 0 ? string.Join("；", new[] { RequestedFamily(text)?.ReviewNotice ?? "源表已随应用内置；尺寸仅按指定字段绘制。" }) : string.Empty);
}
