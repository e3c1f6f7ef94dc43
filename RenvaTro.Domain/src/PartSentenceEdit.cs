/*
 * Turns a short Chinese edit instruction into a revised requirement sentence for a part that was
 * drawn from such a sentence, and wraps the revision in a one-step redraw plan. The stored design
 * carries a kind with the "sentence-" prefix and a JSON input that holds the sentence. Text
 * recovers the sentence; Edit splits the instruction into clauses and rewrites the sentence clause
 * by clause; Redraws checks that the matching part request can still read the result. Wants and
 * Reply repeat the same target choice and edit on the same messages and parts, so the plan Reply
 * builds is the one Wants accepted. Any unreadable clause, or any value that is not finite and
 * positive, makes Edit return null and Reply refuse.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 零件产出之后的一句话改纸面。画出来只是开头：没有这一步，图上的每个尺寸都
/// 焊死在作图那一刻的数上，一改就得把整句需求重说一遍并整件重画。
///
/// 这里不动几何，只改存下来的需求句：句子里写了的数原地替换，句子里没写、但能
/// 补成一句的（螺旋角、齿宽、内孔、精度、倒角、板厚、宽、圆角、内半径）补到句尾；
/// 齿轮还能改旋向，折弯件还能改第几段的长度。有一句读不懂、或改完读不回作图方案，
/// 就整句不改，原图原样保留。
///
/// 改完重画走的是正常那条路。
/// </summary>
public static class PartSentenceEdit
{
    /// <summary>这一步在列表里的名字。</summary>
    public const string ScopeName = "需求表修改";

    /// <summary>零件的 design.kind 都以它开头。</summary>
    public const string Prefix = "sentence-";

    /// <summary>齿轮零件的 design.kind。</summary>
    public const string GearKind = Prefix + "gear";

    /// <summary>法兰盘零件的 design.kind。</summary>
    public const string FlangeKind = Prefix + "flange";

    /// <summary>板零件的 design.kind。</summary>
    public const string PlateKind = Prefix + "plate";

    /// <summary>折弯钣件的 design.kind。</summary>
    public const string BendKind = Prefix + "bend";

    /// <summary>
    /// Case-insensitive, so "M", "R", "C", "X" and unit letters match in either case. Every regex
    /// call in this class passes these options together with Limit.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Each regex call is capped at this timeout. A call that runs longer throws
    /// RegexMatchTimeoutException, and nothing in this class catches it.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    /// <summary>存进 design.input 的需求句。</summary>
    public sealed record SentenceInput(string Text);

    /// <summary>一种可改的数：在句子里怎么叫、下一个值怎么算。</summary>
    private sealed record Field(string Label, string Names, string Clause, Func<double, string>? Append, string Step);

    /// <summary>
    /// Label names the value in the notes. Names is the alternation a clause must start with.
    /// Clause finds the current value in the stored sentence through group v. Append, when set,
    /// writes a new clause for a value the sentence lacks. Step picks the rule used for "a bit
    /// bigger/smaller". Order matters, because Clause takes the first field whose name and
    /// remainder both read.
    /// </summary>
    private static readonly Field[] Gear =
    {
        new(
            "模数", "(?:法向|法面)?模数|mn|(?<![A-Za-z0-9_])m(?![A-Za-z0-9_])",
            "(?:法向|法面)?模数(?:\\s*m\\s*n|\\s*m)?\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)|(?<![A-Za-z])m\\s*n?\\s*[=＝]\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "module"),
        new(
            "齿数", "齿数|(?<![A-Za-z0-9_])z(?![A-Za-z0-9_])",
            "齿数(?:\\s*z)?\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+)|(?<![A-Za-z])z\\s*[=＝]\\s*(?<v>\\d+)|(?<v>\\d+)\\s*个齿(?!轮)",
            null, "count1"),
        new(
            "螺旋角", "螺旋角|β",
            "(?:螺旋角(?:\\s*β)?|β\\s*[=＝])\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "螺旋角" + N(v) + "°", "int"),
        new(
            "齿宽", "齿宽|轮缘宽",
            "(?:齿宽|轮缘宽)(?:度)?(?:\\s*b)?\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)|(?<![A-Za-z])b\\s*[=＝]\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "齿宽" + N(v), "length"),
        new(
            "内孔", "内孔|孔径|轴孔|内径",
            "(?:内孔|轴孔|孔径|内径|中心孔)(?:直径)?\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "内孔Ø" + N(v), "diameter"),
        new(
            "凹槽深", "凹槽深度|凹槽深|腹板凹槽深度|腹板凹槽深",
            "凹槽[^，,；;。]*?深(?:度)?\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "length"),
        // 图面标注：句子没写精度就补到句尾。
        new(
            "精度", "精度等级|精度",
            "精度(?:等级)?\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d{1,2})|(?<v>\\d{1,2})\\s*级\\s*精度",
            v => "精度" + N(v) + "级", "int"),
    };

    /// <summary>
    /// Hub diameter and hub length come from one "D×L" pair. The hub diameter is the number before
    /// the ×, and the hub length is the number after it, so editing either rewrites only its own
    /// side. Only the inner bore and the chamfer can be appended when absent.
    /// </summary>
    private static readonly Field[] Flange =
    {
        // 轮毂外径和长度按 D×L 写在一起。
        new(
            "轮毂外径", "轮毂外径|轮毂直径|凸台外径|凸台直径",
            "(?:轮毂|凸台|颈部?)\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*[×xX*]",
            null, "diameter"),
        new(
            "轮毂长", "轮毂长度|轮毂长|凸台长|凸台高|轮毂|凸台",
            "(?:轮毂|凸台|颈部?)\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*\\d+(?:\\.\\d+)?\\s*[×xX*]\\s*(?:长)?(?<v>\\d+(?:\\.\\d+)?)",
            null, "length"),
        // 盘体外径和厚度写在一起，或各自单写。
        new(
            "凸缘外径", "凸缘外径|凸缘直径|法兰外径|外径",
            "(?:凸缘|法兰盘)(?:外径)?\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*[×xX*]|外径\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "diameter"),
        new(
            "凸缘厚", "凸缘厚度|凸缘厚|法兰厚度|法兰厚|厚度|厚",
            "(?:凸缘|法兰盘)(?:外径)?\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*\\d+(?:\\.\\d+)?\\s*[×xX*]\\s*(?:厚)?(?<v>\\d+(?:\\.\\d+)?)|(?:凸缘)?厚(?:度)?\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "length"),
        new(
            "内孔", "内孔|中心孔|内径|轴孔",
            "(?:内孔|中心孔|孔径|内径)(?:直径)?\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "内孔Ø" + N(v), "diameter"),
        new(
            "孔数", "孔数|螺栓孔数|孔的数量|孔个数",
            "(?<v>\\d+)\\s*[×xX]\\s*[ØΦφ⌀]?\\s*\\d+(?:\\.\\d+)?\\s*(?:的)?(?:通)?孔",
            null, "count"),
        new(
            "孔径", "螺栓孔径|螺栓孔直径|小孔直径|孔径|孔直径",
            "\\d+\\s*[×xX]\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*(?:的)?(?:通)?孔",
            null, "diameter"),
        new(
            "分布圆", "分布圆|孔中心圆|中心圆|节圆",
            "(?:均布于|均匀分布于|分布圆|孔中心圆|中心圆|节圆|在)(?:直径)?\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "diameter"),
        // 图面标注：倒角；“未注倒角”不是这个尺寸。
        new(
            "倒角", "倒角", "(?<!未注)倒角\\s*(?:为|=|＝|:|：|是|取)?\\s*C?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "倒角C" + N(v), "half"),
    };

    /// <summary>
    /// Length and width are the first and second numbers of the first "a×b" pair that does not
    /// follow 距, 孔, a digit or a dot. Thickness is either its own clause or the third number of an
    /// "a×b×c" triple. The counterbore field precedes the plain hole field, so a counterbore clause
    /// is claimed first.
    /// </summary>
    private static readonly Field[] Plate =
    {
        new(
            "板厚", "板厚|厚度|厚",
            "(?:板厚|厚度|厚)\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)|(?<![距孔\\d.])\\d+(?:\\.\\d+)?\\s*[×xX*]\\s*\\d+(?:\\.\\d+)?\\s*[×xX*]\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "板厚" + N(v), "length"),
        new(
            "长", "板长|长度|长",
            "(?<![距孔\\d.])(?<v>\\d+(?:\\.\\d+)?)\\s*[×xX*]\\s*\\d+(?:\\.\\d+)?",
            null, "length"),
        new(
            "宽", "板宽|宽度|宽",
            "(?<![距孔\\d.])\\d+(?:\\.\\d+)?\\s*[×xX*]\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "length"),
        new(
            "圆角", "四角圆角|圆角|四角|倒圆",
            "(?:四角|四个角|四周|圆角|倒圆)\\s*(?:倒圆|圆角)?\\s*R\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "四角R" + N(v), "half"),
        new(
            "螺纹孔", "螺纹孔规格|螺纹孔|螺孔",
            "\\d+\\s*[×xX]\\s*M(?<v>\\d+)",
            null, "thread"),
        new(
            "沉孔孔径", "沉孔孔径|沉孔的孔径",
            "\\d+\\s*[×xX]\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*(?:的)?(?:沉孔|沉头孔|锪孔)",
            null, "diameter"),
        new(
            "孔径", "孔径|孔直径|孔的直径|通孔|孔",
            "\\d+\\s*[×xX]\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*(?:的)?(?:通孔|光孔|孔)(?!距)",
            null, "diameter"),
        new(
            "孔距", "孔距|孔间距|孔中心距",
            "(?:孔距|间距|中心距)\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "length"),
    };

    /// <summary>
    /// Thickness and inner radius step by 0.5. Segment lengths are not fields here; Leg edits them
    /// from the slash-separated list.
    /// </summary>
    private static readonly Field[] Bend =
    {
        new(
            "板厚", "板厚|厚度|厚",
            "(?:板厚|厚度|厚)\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "板厚" + N(v), "half"),
        new(
            "宽", "板宽|宽度|宽",
            "(?:板宽|宽度|宽)\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "宽" + N(v), "length"),
        new(
            "内半径", "内半径|折弯半径|内圆角|折弯内半径",
            "(?:折弯)?(?:内半径|内圆角半径|内圆角|折弯半径)\\s*(?:为|=|＝|:|：|是|取)?\\s*R?\\s*(?<v>\\d+(?:\\.\\d+)?)",
            v => "内半径" + N(v), "half"),
        new(
            "孔径", "孔径|孔直径|孔",
            "\\d+\\s*[×xX]\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*(?:的)?(?:通)?孔",
            null, "diameter"),
        new(
            "排距", "排距|孔排距",
            "排距\\s*(?<v>\\d+(?:\\.\\d+)?)",
            null, "length"),
    };

    /// <summary>模数按这个系列取档。</summary>
    private static readonly double[] Modules = { 1, 1.25, 1.5, 2d, 2.5, 3, 4, 5, 6, 8, 10, 12, 16, 20 };

    /// <summary>螺纹孔的公称直径系列（公制）。</summary>
    private static readonly double[] Threads = { 3, 4, 5, 6d, 8, 10, 12, 14, 16, 20, 24, 30 };

    /// <summary>
    /// Writes at most three decimals, with no trailing zeros and invariant culture. For example,
    /// 2.5 gives "2.5", 12.0 gives "12" and 1/3 gives "0.333".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The patterns capture only digits, full-width ones included, with an optional ".digits", and
    /// are read as PartSentence reads them.
    /// </summary>
    private static double Value(Group g) => PartSentence.Value(g);

    /// <summary>要存下的 design 值。</summary>
    public static PartDesign Store(string kind, string text)
    {
        // The sentence becomes the design input as a SentenceInput object. The design's third
        // value is left null.
        var input = JsonSerializer.SerializeToElement(new SentenceInput(text), GeometryArguments.Options);
        return new PartDesign(kind, input, null);
    }

    /// <summary>从 design 里按这个 kind 的句子取出原文。</summary>
    public static string? Text(PartDesign? design)
    {
        // Only kinds with the sentence prefix count. Any other kind, a null design or a null kind
        // yields null, which IsPart reads as "not editable by sentence".
        if (design is not { Kind: { } kind } || !kind.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        // The input must be a JSON object with a string "text" property. Any other shape also
        // yields null rather than throwing.
        return design.Input is
        {
            ValueKind: JsonValueKind.Object
        } input && input.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
            ? text.GetString()
            : null;
    }

    /// <summary>从图符现值的参数里取出 design；设计数据自己坏了也只算取不到，不往上抛。</summary>
    private static PartDesign? DesignOf(ParametricPartSnapshot part)
    {
        // A malformed "design" value raises JsonException during deserialization. The exception is
        // swallowed, so one broken part only drops out of IsPart and Target.
        try
        {
            return part.Parameters.TryGetProperty("design", out var value) && value.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<PartDesign>(value, GeometryArguments.Options)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>能不能按一句话改它：截图零件没有 design。</summary>
    public static bool IsPart(ParametricPartSnapshot part) => Text(DesignOf(part)) != null;

    /// <summary>按存下来的句子重读出这一路的作图方案。</summary>
    public static RevolveDrawingArguments RedrawRevolve(PartDesign design)
    {
        // Calling this with a design that holds no sentence is a caller error, so it throws
        // instead of returning null.
        var text = Text(design) ?? throw new ArgumentException("需求表记录无效");
        // Only gear and flange kinds redraw as revolved parts. Any other kind, or a Read that
        // returns null or has no Drawing, ends in the same exception.
        return design.Kind switch
        {
            GearKind => GearPartRequest.Read(text)?.Drawing,
            FlangeKind => FlangePartRequest.Read(text)?.Drawing,
            _ => null,
        } ?? throw new ArgumentException("按修改后的需求画不出这个零件");
    }

    /// <summary>板零件的重读；读不回就抛。</summary>
    public static PlateDrawingArguments RedrawPlate(PartDesign design)
    {
        // A design of any other kind never reaches PlatePartRequest. It falls through to the
        // throw, just like an unreadable sentence.
        var text = design.Kind == PlateKind ? Text(design) : null;
        var drawing = text == null ? null : PlatePartRequest.Read(text)?.Drawing;
        return drawing ?? throw new ArgumentException("按修改后的需求画不出这块板");
    }

    /// <summary>折弯件的重读；读不回就抛。</summary>
    public static BendDrawingArguments RedrawBend(PartDesign design)
    {
        var text = design.Kind == BendKind ? Text(design) : null;
        var drawing = text == null ? null : BendPartRequest.Read(text)?.Drawing;
        return drawing ?? throw new ArgumentException("按修改后的需求画不出这个钣金件");
    }

    /// <summary>
    /// An unknown kind maps to an empty list, which Edit treats as nothing editable and returns
    /// null.
    /// </summary>
    private static Field[] Fields(string kind) =>
        kind switch
        {
            GearKind => Gear,
            FlangeKind => Flange,
            PlateKind => Plate,
            BendKind => Bend,
            _ => Array.Empty<Field>(),
        };

    /// <summary>
    /// Series steps move to the neighbouring list entry and stay put at either end; for example,
    /// module 2.5 up gives 3, and 20 up stays 20. "count" moves by 2 and "int" moves by 1, both
    /// floored at 1. "half" moves by 0.5, floored at 0.5. "count1" scales by 10% and rounds,
    /// floored at 5, so 20 gives 22 or 18. Every other step, including "length", scales by 10%,
    /// rounds to a multiple of 5, moves at least to the next multiple of 5 in that direction and is
    /// floored at 5. For example, 42 up is 46.2, which becomes 45,
    /// and 42 down is 37.8, which becomes 40.
    /// </summary>
    private static double Step(string step, double value, bool up) =>
        step switch
        {
            "diameter" => Series(ShaftDesignRules.PreferredDiameters, value, up),
            "module" => Series(Modules, value, up),
            "thread" => Series(Threads, value, up),
            "count" => Math.Max(1, value + (up ? 2 : -2)),
            "count1" => Math.Max(5, Math.Round(value * (up ? 1.1 : 0.9))),
            "int" => Math.Max(1, value + (up ? 1 : -1)),
            "half" => Math.Max(0.5, value + (up ? 0.5 : -0.5)),
            _ => Math.Max(5, up
                ? Math.Max(Math.Round(value * 1.1 / 5) * 5, Math.Floor(value / 5) * 5 + 5)
                : Math.Min(Math.Round(value * 0.9 / 5) * 5, Math.Ceiling(value / 5) * 5 - 5)),
        };

    /// <summary>按系列取相邻一档：大一档取比原值大的最近一档，小一档取比原值小的最近一档；到头了不动。</summary>
    private static double Series(double[] series, double value, bool up) =>
        up
            ? series.Where(v => v > value + 1e-9).DefaultIfEmpty(value).First()
            : series.Where(v => v < value - 1e-9).DefaultIfEmpty(value).Last();

    /// <summary>这句话像不像是在改纸面：不以作图动词开头，并且带改动词或“大一点/小一点”这类说法。</summary>
    public static bool LooksLikeEdit(string text) =>
        text is { Length: > 0 and <= 200 } &&
        !Regex.IsMatch(text, "^\\s*(?:请|帮我)?\\s*(?:画|绘制|新建|创建|生成|设计)", Options, Limit) &&
        Regex.IsMatch(
            text,
            "改|换|调|设为|加长|缩短|加大|减小|加厚|减薄|增加|减少|加倍|翻倍|减半|多\\s*\\d|少\\s*\\d|加\\s*\\d|减\\s*\\d|" +
            $"{Up}|{Down}",
            Options,
            Limit);

    private const string Num = "\\d+(?:\\.\\d+)?";
    private const string Is = "\\s*(?:为|=|＝|:|：|是|取)?\\s*";
    /// <summary>
    /// Up and Down are spliced raw into LooksLikeEdit and Op, so a phrase added here is recognised
    /// by both. Op decides direction by searching the matched phrase for any Up entry. A Down
    /// phrase that contains an Up phrase would therefore step up.
    /// </summary>
    private const string Up = "大一点|大一些|大点|加大一点|长一点|长一些|厚一点|厚一些|粗一点|宽一点|多一点|多几个|大一号|大一档";
    private const string Down = "小一点|小一些|小点|减小一点|短一点|短一些|薄一点|薄一些|细一点|窄一点|少一点|少几个|小一号|小一档";

    /// <summary>把句子里一个分句读成对数值的一次运算；读不懂返回 null。</summary>
    internal static (Func<double, double> Apply, string Note)? Op(string rest, string step)
    {
        Match m;
        // Absolute set: the whole remainder must be a setter word, an optional Ø/Φ/M/C/R prefix,
        // one number and an optional unit. For example, "改为Ø35mm" always yields 35. Because it
        // ignores its input, this is the only kind of operation that still works when Edit appends
        // a missing value.
        if ((m = Regex.Match(
                 rest,
                 $"^\\s*(?:改为|改成|改到|换成|换为|调为|调整为|设为|改|为|=|＝|:|：)\\s*[ØΦφ⌀MCRcr]?\\s*(?<n>{Num})\\s*(?:mm|毫米|个|级|°|度)?\\s*$",
                 Options,
                 Limit)).Success)
        {
            var n = Value(m.Groups["n"]);
            return (_ => n, "");
        }

        // Relative change by a stated amount, where the operator word decides the sign. "加长10"
        // gives v + 10 and "缩短10" gives v − 10. The caller refuses a result at or below zero.
        if ((m = Regex.Match(
                 rest,
                 $"^\\s*(?:再)?\\s*(?<op>加长|加大|加厚|加宽|增加|增大|加|多|缩短|减小|减薄|减少|减|少)\\s*(?<n>{Num})\\s*(?:mm|毫米|个)?\\s*$",
                 Options,
                 Limit)).Success)
        {
            var n = Value(m.Groups["n"]);
            var plus = !Regex.IsMatch(m.Groups["op"].Value, "缩|减|少", Options, Limit);
            return (v => plus ? v + n : v - n, "");
        }

        // With no number given, the field's Step rule chooses the next value. The note tells the
        // user the value was stepped rather than stated.
        if ((m = Regex.Match(rest, $"^\\s*(?:再|稍微|稍)?\\s*(?:改|调|弄|做)?\\s*(?:得)?\\s*(?<dir>{Up}|{Down})\\s*$", Options, Limit)).Success)
        {
            var up = Regex.IsMatch(m.Groups["dir"].Value, Up, Options, Limit);
            return (v => Step(step, v, up), up ? "（按大一档取）" : "（按小一档取）");
        }

        // 加倍 and 翻倍 double the value; 减半 halves it.
        if ((m = Regex.Match(rest, "^\\s*(?<op>加倍|翻倍|减半)\\s*$", Options, Limit)).Success)
        {
            var twice = m.Groups["op"].Value != "减半";
            return (v => twice ? v * 2 : v / 2, "");
        }

        // Anything else is unread, including extra words after the number. The caller then tries
        // the next field or refuses.
        return null;
    }

    /// <summary>这个分句点名的是哪一个能改的数：按列表顺序取第一个名字对上、后半句也读得懂的。</summary>
    private static (Field Field, Func<double, double> Apply, string Note)? Clause(Field[] fields, string clause)
    {
        foreach (var field in fields)
        {
            // The clause must start with one of the field's names, optionally after 把/将 and before
            // 的. The rest goes to Op. A name match alone does not claim the clause, because Op
            // must also read the rest. For example, "孔距改为50" matches the plate hole field's bare
            // 孔, but its rest "距改为50" fails, so the loop reaches 孔距.
            var m = Regex.Match(clause, $"^\\s*(?:把|将)?\\s*(?:{field.Names})\\s*(?:的)?(?<rest>.*)$", Options, Limit);
            if (m.Success && Op(m.Groups["rest"].Value, field.Step) is { } op)
            {
                return (field, op.Apply, op.Note);
            }
        }

        return null;
    }

    /// <summary>折弯件的“第 n 段”：改句子里按 a/b/c 写的各段长度中的第 n 个。</summary>
    private static (string Text, string Note)? Leg(string text, string clause)
    {
        // Accepts segment numbers written as one digit or as 一 to 五. The rest must read as a
        // length operation.
        var m = Regex.Match(clause, "^\\s*(?:把|将)?\\s*第\\s*(?<k>\\d|[一二三四五])\\s*段(?:的)?(?:长度|长)?(?<rest>.*)$", Options, Limit);
        if (!m.Success || Op(m.Groups["rest"].Value, "length") is not { } op)
        {
            return null;
        }

        var k = m.Groups["k"].Value;
        // A digit 0 gives index 0, and digits larger than the number of segments are rejected by
        // the range check below.
        var i = k switch
        {
            "一" => 1,
            "二" => 2,
            "三" => 3,
            "四" => 4,
            "五" => 5,
            _ => (int)Value(m.Groups["k"]),
        };
        // Only the first run of two to five numbers joined by / or ／ in the sentence is taken as
        // the segment list, e.g. "40/60/40".
        var spans = Regex.Match(text, "\\d+(?:\\.\\d+)?(?:\\s*[/／]\\s*\\d+(?:\\.\\d+)?){1,4}", Options, Limit);
        if (!spans.Success)
        {
            return null;
        }

        var numbers = Regex.Matches(spans.Value, Num, Options, Limit);
        // Example: in "40/60/40", "第二段加长10" picks index 2, the 60, and makes it 70. "第四段…" on
        // three segments is refused.
        if (i < 1 || i > numbers.Count)
        {
            return null;
        }

        var wasLength = Value(numbers[i - 1]);
        var isLength = op.Apply(wasLength);
        // A result that is NaN, infinite, zero or negative refuses the whole edit.
        if (!double.IsFinite(isLength) || isLength <= 0)
        {
            return null;
        }

        // The number's offset within the run is added to the run's offset, so only that one number
        // in the full sentence is replaced.
        var at = spans.Index + numbers[i - 1].Index;
        return (
            text[..at] + N(isLength) + text[(at + numbers[i - 1].Length)..],
            $"第{i}段 {N(wasLength)}→{N(isLength)}{op.Note}");
    }

    /// <summary>两旋向互相替换；原句一个也没点名就补到句尾。</summary>
    private static string? Hand(string text, string clause)
    {
        // Gear only. The clause must be just an optional 旋向, an optional change word, and 左旋 or
        // 右旋.
        var m = Regex.Match(clause, "^\\s*(?:旋向)?\\s*(?:改为|改成|改|换成)?\\s*(?<h>左|右)旋\\s*$", Options, Limit);
        if (!m.Success)
        {
            return null;
        }

        var hand = m.Groups["h"].Value + "旋";
        // Every 左旋 or 右旋 in the sentence becomes the new hand. If neither appears, the hand is
        // added as a new clause after any trailing full stop is stripped.
        return Regex.IsMatch(text, "[左右]旋", Options, Limit)
            ? Regex.Replace(text, "[左右]旋", hand, Options, Limit)
            : text.TrimEnd('。', '.') + "，" + hand;
    }

    /// <summary>把修改的话切成分句，逐句改进原句；有一句读不懂就返回 null。</summary>
    public static (string Text, List<string> Notes)? Edit(string kind, string text, string words)
    {
        var fields = Fields(kind);
        if (fields.Length == 0)
        {
            return null;
        }

        // A trailing full stop or exclamation mark is dropped first. The instruction is then split
        // on commas, semicolons, 、, 并且 and 然后, and on 和 only when whitespace precedes it; empty
        // pieces are discarded. For example, "模数加大一点，齿数改为30" gives two clauses.
        var clauses = Regex
            .Split(words.Trim().TrimEnd('。', '.', '！', '!'), "[，,；;、]|\\s+和\\s*|并且|然后", Options, Limit)
            .Where(c => c.Trim().Length > 0)
            .ToArray();
        if (clauses.Length == 0)
        {
            return null;
        }

        var notes = new List<string>();
        foreach (var clause in clauses)
        {
            // Hand and segment clauses are tried before the field list. Each clause works on the
            // text left by the previous one, so edits accumulate in order.
            if (kind == GearKind && Hand(text, clause) is { } hand)
            {
                text = hand;
                notes.Add("旋向 → " + clause.Trim());
                continue;
            }

            if (kind == BendKind && Leg(text, clause) is { } leg)
            {
                text = leg.Text;
                notes.Add(leg.Note);
                continue;
            }

            // A clause that no field can read rejects the whole instruction. Only the local copy
            // was changed, so no partial edit escapes.
            if (Clause(fields, clause) is not { } named)
            {
                return null;
            }

            var (field, apply, note) = named;

            // 句子里写了这个数就原地替换。
            var m = Regex.Match(text, field.Clause, Options, Limit);
            // The first match of the field's pattern is the one edited. Alternatives share the
            // group name v, so this checks that the alternative that matched actually captured a
            // value.
            if (m.Success && m.Groups["v"].Success)
            {
                var was = Value(m.Groups["v"]);
                var wasNext = apply(was);
                if (!double.IsFinite(wasNext) || wasNext <= 0)
                {
                    return null;
                }

                // Only the captured digits are replaced, so the surrounding wording and units stay
                // as written. For example, "模数2，齿数20" with "模数加大一点" becomes "模数2.5，齿数20" and adds
                // the note "模数 2→2.5（按大一档取）".
                text = text[..m.Groups["v"].Index] + N(wasNext) + text[(m.Groups["v"].Index + m.Groups["v"].Length)..];
                notes.Add($"{field.Label} {N(was)}→{N(wasNext)}{note}");
                continue;
            }

            // 句子里没写、又能补成一句的，补到句尾。
            if (field.Append is { } append)
            {
                // With no old value, the operation receives NaN. An absolute set returns its
                // number. Relative, stepped, doubled or halved operations give NaN, because
                // Math.Max and Series pass NaN through, so the edit is refused.
                var wasNext = apply(double.NaN);
                if (!double.IsFinite(wasNext) || wasNext <= 0)
                {
                    return null;
                }

                // The new clause is added after a comma, following the sentence with its trailing
                // full stop removed, e.g. "…，齿宽30".
                text = text.TrimEnd('。', '.') + "，" + append(wasNext);
                notes.Add($"{field.Label} → {N(wasNext)}");
                continue;
            }

            // A field that has no value in the sentence and no Append cannot be edited.
            return null;
        }

        // The part readers have not yet checked the returned text. Wants and Reply run Redraws on
        // it.
        return (text, notes);
    }

    /// <summary>最近一句用户的话。</summary>
    private static string? Latest(IReadOnlyList<PlanningMessage> messages)
    {
        // Only the last user message counts; earlier turns and other roles are ignored. With no
        // user message, the result is null.
        return messages.LastOrDefault(m => m.Role == "user")?.Content;
    }

    /// <summary>这句话要改的是哪件零件：先看选中的，再看话里点了名的，否则改最后那件。</summary>
    private static ParametricPartSnapshot? Target(IReadOnlyList<ParametricPartSnapshot> parts, string words)
    {
        // Only parts whose design holds a sentence are candidates.
        var mine = parts.Where(IsPart).ToArray();
        if (mine.Length == 0)
        {
            return null;
        }

        // A selected part wins. Otherwise the choice is the last part whose non-empty name appears
        // in the instruction, and failing that, the last sentence part.
        return mine.FirstOrDefault(p => p.Selected)
               ?? mine.LastOrDefault(p => !string.IsNullOrEmpty(p.Name) && words.Contains(p.Name, StringComparison.Ordinal))
               ?? mine[^1];
    }

    /// <summary>接管这句话的条件：图上有能改的零件、这句话像是改纸面，并且读得出来。</summary>
    public static bool Wants(IReadOnlyList<PlanningMessage> messages, IReadOnlyList<ParametricPartSnapshot> parts)
    {
        // The cheap checks come first. The full edit and redraw check run only for an instruction
        // that looks like an edit.
        if (parts is not { Count: > 0 } || Latest(messages) is not { } words || !LooksLikeEdit(words))
        {
            return false;
        }

        var target = Target(parts, words);
        if (target is null)
        {
            return false;
        }

        // Target returns only parts that passed IsPart, so the design and its text are both
        // present here.
        var design = DesignOf(target)!;
        return Edit(design.Kind, Text(design)!, words) is { } edited &&
               Redraws(design.Kind, edited.Text);
    }

    /// <summary>改后的句子还能不能读回成作图方案。</summary>
    private static bool Redraws(string kind, string text) =>
        kind switch
        {
            GearKind => GearPartRequest.Read(text) != null,
            FlangeKind => FlangePartRequest.Read(text) != null,
            PlateKind => PlatePartRequest.Read(text) != null,
            BendKind => BendPartRequest.Read(text) != null,
            _ => false,
        };

    /// <summary>
    /// Builds either a refusal with no plan, or a plan with one "drawing.part.update" step. It
    /// recomputes the target and the edit rather than receiving them from Wants. It also adds
    /// entries to the caller's notes list.
    /// </summary>
    public static PlanningReply Reply(
        IReadOnlyList<PlanningMessage> messages,
        IReadOnlyList<ParametricPartSnapshot> parts,
        List<string> notes)
    {
        var words = Latest(messages) ?? "";
        var target = Target(parts, words);
        if (target is null)
        {
            return new PlanningReply(PlanningReplyKind.Refusal, "图里没有按需求表画的零件，原图未修改。", null);
        }

        // A part whose snapshot is not editable is refused, using the snapshot's own reason when
        // one is given.
        if (!target.Editable)
        {
            return new PlanningReply(
                PlanningReplyKind.Refusal,
                (target.Reason ?? "这个零件的状态不能安全修改") + "，原图未修改。",
                null);
        }

        var design = DesignOf(target)!;

        if (Edit(design.Kind, Text(design)!, words) is not { } edited || !Redraws(design.Kind, edited.Text))
        {
            return new PlanningReply(PlanningReplyKind.Refusal, "这句修改没有全部读懂，原图未修改。请换一种说法重试。", null);
        }

        var (text, done) = edited;

        // When several sentence parts exist and the target was neither selected nor named, this
        // note tells the user which part was chosen.
        if (parts.Count(IsPart) > 1 && !target.Selected && !words.Contains(target.Name, StringComparison.Ordinal))
        {
            notes.Add("图上有几个零件，没指明改哪个，按最后画的“" + target.Name + "”修改；要改别的可以先选中它");
        }

        // The change summary goes first in notes, ahead of anything the caller or the line above
        // added.
        notes.Insert(0, "已按需求表修改：" + string.Join("，", done));
        // The update carries the snapshot's id, revision and state token, together with the new
        // design that Store builds under the unchanged kind.
        var payload = new Dictionary<string, object?>
        {
            ["targetId"] = target.Id,
            ["expectedRevision"] = target.Revision,
            ["stateToken"] = target.StateToken,
            ["design"] = Store(design.Kind, text),
        };
        // The plan is a JSON string holding a steps array with one tool step. Its arguments use
        // GeometryArguments.Options, while the envelope uses default serializer settings.
        var envelope = JsonSerializer.Serialize(new
        {
            steps = new[]
            {
                new
                {
                    toolId = "drawing.part.update",
                    arguments = JsonSerializer.SerializeToElement(payload, GeometryArguments.Options),
                },
            },
        });
        return new PlanningReply(
            PlanningReplyKind.Plan,
            "按需求表修改“" + target.Name + "”：" + string.Join("，", done) + "。",
            envelope);
    }
}
