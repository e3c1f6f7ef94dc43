/*
 * Turns Chinese requests for a gearbox shaft into a structured ShaftDesignInput, hands it to
 * ShaftDesigner, and turns the result into a one-step drawing plan. For a new shaft, Reply joins
 * the user messages and passes them through Complete, which fills gaps by appending rule-of-thumb
 * text and re-running Read. It then either asks for what is still missing or designs the shaft and
 * encodes a revolve drawing. Every drawing embeds the input through Store, so Redesign can read it
 * back with Stored and apply ReadChangeCore to a change sentence on top of it. Every regex shares
 * a 100 ms timeout.
 */
namespace RenvaTro.Domain;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>把“设计一根减速器轴…”识别成结构化条件，交给 <see cref="ShaftDesigner"/>。</summary>
public static class ShaftDesignRequest
{
    /// <summary>授权范围名：一次授权后，比例尺与横竖版在此主题内不再追问。</summary>
    public const string ScopeName = "减速器轴设计";
    public const string RedesignScope = "减速器轴重设计";
    public const string DesignKind = "gearbox-shaft";
    /// <summary>
    /// Shared number capture in group v, e.g. "45" or "12.5"; no sign and no exponent, so Num can
    /// always parse what it matched.
    /// </summary>
    const string Number = @"(?<v>\d+(?:\.\d+)?)";

    /// <summary>轴承代号：6 开头、第二位 0～4 的 4 位数，前后不能紧贴数字、小数点或字母，所以 6308.01 这样的规格号不会被当成型号。</summary>
    internal const string Bearing = @"(?<![\d.A-Za-z])(?<b>6[0-4]\d{2})(?![\d.])";

    /// <summary>“改成/改为/调整为/加大到”这类赋值词。
    /// “由Ø35改为Ø45”里会夹着原尺寸，所以允许前面有一个“由/从”引导的数字。</summary>
    const string Sep = @"\s*(?:(?:由|从)\s*[ØΦφ⌀]?\s*\d+(?:\.\d+)?\s*)?(?:改为|改成|改到|换成|换为|变为|调为|调整为|调整到|设为|加大到|加大为|减小到|减小为|增大到|缩短到|加长到|为|=|:|：|是|改|取)?\s*";
    const string SpanWords = @"(?:轴承)?(?:跨距|支点距离?|支点间距|轴承间距离?|轴承中心距|两轴承(?:中心)?(?:之?间)?的?(?:中心)?距离?)";
    const string FaceWords = "齿宽(?:度)?(?:\\s*b)?";
    const string MateWords = "(?:配对齿轮|大齿轮|从动齿?轮|啮合齿轮)(?:的)?齿数(?:\\s*z2?)?";
    const string ModuleWords = "模数(?:\\s*m)?";
    const string TeethWords = "齿数(?:\\s*z)?";
    /// <summary>只认“小齿轮”：与齿轮 1 是名词同义，但“大齿轮在左”里原本会被吃成“齿轮在左”。</summary>
    const string PinionLeftWords = @"小齿轮[^，,。；;]{0,4}?(?:在|放在?|画在|改到|移到)\s*左";
    const string HelixWords = "螺旋角(?:\\s*β)?";
    /// <summary>度数，允许带分的写法（如 17°30′）。</summary>
    const string Degree = @"(?<v>\d+(?:\.\d+)?)\s*(?:°|度|%%d)?(?:\s*(?<min>\d+(?:\.\d+)?)\s*(?:['′’]|分))?";

    /// <summary>
    /// Every match is case-insensitive and culture-invariant; a match running past 100 ms throws
    /// RegexMatchTimeoutException instead of returning false.
    /// </summary>
    static bool Match(string text, string pattern) => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    static Match Find(string text, string pattern) => Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Parses with the invariant culture, so "12.5" reads the same under any locale.
    /// </summary>
    static double Num(Match m, string group = "v") => double.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Prints at most three decimals with no trailing zeros: 45.0 gives "45", 12.50 gives "12.5",
    /// 1/3 gives "0.333".
    /// </summary>
    static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>螺旋角和旋向。读不出就 null——读成 0 会把用户没说的信息当成直齿。</summary>
    static (bool? Helical, double? Helix, string? Hand) ReadHelix(string text)
    {
        var helicalLiteral = Find(text, HelixWords + Sep + Degree);
        // Minutes are added as sixtieths: "螺旋角 17°30′" gives 17 + 30/60 = 17.5.
        double? h = helicalLiteral.Success ? Num(helicalLiteral) + (helicalLiteral.Groups["min"].Success ? double.Parse(helicalLiteral.Groups["min"].Value, CultureInfo.InvariantCulture) / 60 : 0) : null;
        string? hand = Match(text, "左旋") ? "left" : Match(text, "右旋") ? "right" : null;
        // An explicit 直齿 wins over everything; a stated angle or hand alone is enough to mark the
        // gear helical.
        bool? hel = Match(text, "直齿") ? false : Match(text, "斜齿") || h != null || hand != null ? true : null;
        return (hel, h, hand);
    }

    /// <summary>模数、齿数、齿宽、配对齿轮齿数、中心距、精度和是否齿轮轴。读不出就 null——没说的参数程序自己定。</summary>
    static (double? Module, int? Teeth, double? Face, string? Form, string? Accuracy, int? MateTeeth, double? Center) ReadGear(string text)
    {
        // 先挖掉配对齿轮齿数那截，不然“大齿轮齿数 80”里的“齿数 80”会被认成本齿轮的齿数。
        var mateLiteral = Find(text, MateWords + Sep + Number);
        // Every occurrence of the mate phrase becomes a comma. For "模数 3，大齿轮齿数 80，齿数 20", teeth
        // then reads 20 and the mate count reads 80.
        var work = mateLiteral.Success ? text.Replace(mateLiteral.Value, "，") : text;
        var module = Find(work, ModuleWords + Sep + Number);
        var teeth = Find(work, TeethWords + Sep + Number);
        var face = Find(work, FaceWords + Sep + Number);
        // 等级必须把语素说完：一级减速器的“一级”“两级传动”都是名词，裸数字会把它们认成精度
        var acc = Find(work, @"(?<v>\d{1,2})\s*级精度|精度(?:等级)?\s*(?:改为|改成|为|=|:|：|是|取|改)?\s*(?<v>\d{1,2})");
        var center = Find(work, @"中心距(?:\s*a)?" + Sep + Number);
        // The negative phrases are tested first, because "不做齿轮轴" also contains 齿轮轴 and would
        // otherwise give "shaft".
        var form = Match(work, "不(?:做|要|用)齿轮轴|装配式|单独(?:制造的)?齿轮") ? "assembled" : Match(work, "齿轮轴") ? "shaft" : null;
        // Teeth and mate teeth are cast with (int), which truncates: "齿数 20.7" reads as 20.
        return (module.Success ? Num(module) : null, teeth.Success ? (int)Num(teeth) : null, face.Success ? Num(face) : null,
            form, acc.Success ? acc.Groups["v"].Value : null, mateLiteral.Success ? (int)Num(mateLiteral) : null,
            center.Success ? Num(center) : null);
    }

    /// <summary>
    /// A design request must be 1–600 characters long, contain 设计 and name a gearbox, input,
    /// output, high-speed, low-speed, intermediate or gear shaft not followed by 承. It is rejected
    /// if it carries segment-by-segment sizes such as "Ø30×50" or "各段", or edit, assembly, 3D or
    /// unsupported-feature words. 装配式齿轮 is still allowed.
    /// </summary>
    public static bool Wants(string? text)
        => text is not null && text.Length is > 0 and <= 600
           && Match(text, "设计") && Match(text, "减速器.{0,6}轴(?!承)|(?:输入|输出|高速|低速|中间)轴(?!承)|齿轮轴(?!承)")
           && !Match(text, @"[ØΦφ⌀]\s*\d+(?:\.\d+)?\s*[×xX*]\s*\d|\d+\s*段|段长|各段")
           && !Match(text, "修改|改成|改为|已有|现有|装配(?!式齿轮)|三维|3D|花键|锥齿|蜗杆|圆锥滚子|角接触|螺纹");

    public static bool Wants(IReadOnlyList<PlanningMessage> messages) => Wants(UserText(messages));

    /// <summary>
    /// Only user turns count, joined with a Chinese comma, so conditions given across several
    /// messages are read as one sentence.
    /// </summary>
    static string UserText(IReadOnlyList<PlanningMessage> messages)
        => string.Join("，", messages.Where(m => m.Role == "user").Select(m => m.Content));

    /// <summary>
    /// Returns exactly one of the two: an input when everything needed was read, otherwise a
    /// problem text that lists what is missing.
    /// </summary>
    public static (ShaftDesignInput? Input, string? Problem) Read(string text)
    {
        var bearingLiteral = Find(text, Bearing);
        // 齿轮轮毂宽：先认“齿轮…宽”，再认“轮毂宽”
        var hub = Find(text, @"齿轮[^，,。；;]{0,8}?(?:轮毂)?(?:宽度?|长度?)\s*[为=:：是]?\s*" + Number);
        if (hub?.Success != true) hub = Find(text, @"(?:轮毂|毂)(?:宽度?|长度?)\s*[为=:：是]?\s*" + Number);
        var intermediate = Match(text, "中间轴");
        double? mateFace = null;
        // 中间轴装两个齿轮：“轮毂宽 50 和 80”，或者分两处写的两个轮毂宽
        if (intermediate)
        {
            // "轮毂宽分别为 50 和 80" gives the first hub 50 (group v) and the second 80 (group w).
            var pair = Find(text, @"(?:轮毂|毂)(?:宽度?|长度?)\s*(?:分别)?\s*[为=:：是]?\s*" + Number + @"\s*(?:mm)?\s*(?:和|与|及|、|,|，|/)\s*(?<w>\d+(?:\.\d+)?)");
            if (pair.Success) { hub = pair; mateFace = Num(pair, "w"); }
            else
            {
                var hubs = Regex.Matches(text, @"(?:轮毂|毂)(?:宽度?|长度?)\s*[为=:：是]?\s*" + Number, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                // Without a paired phrase, two separate hub-width mentions are used in order: the
                // first is gear 1 and the second is gear 2.
                if (hubs.Count >= 2) { hub = hubs[0]; mateFace = Num(hubs[1]); }
            }
        }
        var info = ReadGear(text);
        // On an intermediate shaft with module, teeth, a hub and a face width, the face width
        // stands in as the second gear's width.
        if (intermediate && mateFace == null && info.Module != null && info.Teeth is { } z0 && hub.Success && info.Face is { } z1)
            mateFace = z1;
        // A bare face width such as "齿宽 60" serves as the hub width when no hub wording was found.
        if (!hub.Success) { var faceLiteral = Find(text, FaceWords + Sep + Number); if (faceLiteral.Success) hub = faceLiteral; }
        var missing = new List<string>();
        if (!bearingLiteral.Success) missing.Add("轴承型号（如 6207）");
        if (!hub.Success) missing.Add(intermediate ? "两个齿轮的轮毂宽（如 50 和 80）" : "齿轮轮毂宽度（如 50）");
        else if (intermediate && mateFace is null) missing.Add(info.Module == null || info.Teeth == null ? "第二个齿轮的轮毂宽（中间轴装两个齿轮，如“轮毂宽 50 和 80”）" : "小齿轮齿宽（如“齿宽 60”）");
        // The problem always starts with this fixed prefix, and the missing items are joined with
        // 、.
        if (missing.Count > 0) return (null, "设计减速器轴还需要：" + string.Join("、", missing) + "。请补充后我按国标规则设计并出图。");

        var end = Find(text, "联轴器|带轮|链轮");
        // The first of 联轴器, 带轮 or 链轮 named in the text is taken as the end part; when none is
        // named, the default is 联轴器.
        var part = end.Success ? end.Value : "联轴器";
        // An explicit end-diameter phrase takes priority; otherwise the first Ø number anywhere in
        // the text is used.
        var diameterLiteral = Find(text, @"(?:轴端|轴伸|外伸端|伸出端|最小直径)(?:直径)?\s*[为=:：是]?\s*[ØΦφ⌀]?\s*" + Number) is { Success: true } explicitEnd
            ? explicitEnd
            : Find(text, @"[ØΦφ⌀]\s*" + Number);
        var end2 = Find(text, @"(?:联轴器|带轮|链轮)[^，,。；;]{0,8}?(?:轮毂|毂|孔)?长(?:度)?\s*[为=:：是]?\s*" + Number);
        var power = Find(text, Number + @"\s*(?:kW|千瓦)");
        var rpm = Find(text, Number + @"\s*(?:r/min|rpm|转/分|转每分|转/min)");
        // Light load is checked before heavy load, and 冲击 also counts as heavy; with neither, the
        // load is Normal.
        var load = Match(text, "轻载|轻载荷|载荷较?轻") ? ShaftLoad.Light : Match(text, "重载|重载荷|载荷较?重|冲击") ? ShaftLoad.Heavy : ShaftLoad.Normal;
        // Lip seal when 唇形, 油封 or 骨架 appears; felt seal otherwise.
        var seal = Match(text, "唇形|油封|骨架") ? ShaftSeal.Lip : ShaftSeal.Felt;
        var span = Find(text, SpanWords + Sep + Number);
        double? diameter = diameterLiteral.Success ? Num(diameterLiteral) : null;
        double? l2 = end2.Success ? Num(end2) : null;
        // 中间轴两头都是齿轮，没有轴端直径和轴端轮毂长
        if (intermediate) { diameter = null; l2 = null; }
        // 斜齿轮给了模数和齿数却没有螺旋角：有中心距和配对齿轮齿数就由程序反算，否则先问
        var helix = ReadHelix(text);
        // This check is skipped for an intermediate shaft. A helical gear with module and teeth
        // needs either an angle or both a center distance and a mate tooth count.
        if (helix.Helical == true && !intermediate && info.Module is not null && info.Teeth is not null && helix.Helix is null
            && !(info.MateTeeth is not null && info.Center is not null))
            return (null, "斜齿轮还需要螺旋角（如“螺旋角 12°”），或给出中心距和配对齿轮齿数由程序反算。");
        // The arguments are positional, so their order must follow the ShaftDesignInput
        // declaration; a swapped pair of doubles would still compile.
        var input = new ShaftDesignInput(
            bearingLiteral.Groups["b"].Value, Num(hub),
            diameter,
            power.Success ? Num(power) : null,
            rpm.Success ? Num(rpm) : null, l2, load, seal,
            Match(text, "常拆|经常拆|需要拆卸|便于拆"), Match(text, "越程槽"), part,
            span.Success ? Num(span) : null,
            mateFace,
            // 中间轴两头都是齿轮，“轮毂宽 50 和 80”说的是两个轮毂
            intermediate, !intermediate && Match(text, ExtensionRightWords), Match(text, "短系列|短轴伸"),
            info.Module, info.Teeth, info.Face, info.Form, info.Accuracy, info.MateTeeth, info.Center, helix.Helical == true, helix.Helix, helix.Hand,
            intermediate && Match(text, PinionLeftWords));
        return (input, null);
    }

    /// <summary>把缺的条件按经验补全（轴承型号、齿轮轮毂宽、第二个轮毂宽、小齿轮齿宽、螺旋角），取值记进 assumed。</summary>
    public static string Complete(string text, List<string> assumed)
    {
        // When the text already reads fully, or Read failed without a problem, the text comes back
        // unchanged and nothing is assumed.
        var (input, problem) = Read(text);
        if (input is not null || problem is null) return text;
        // 轴承：没说型号就按轴端直径选一个标注出来
        if (!Find(text, Bearing).Success)
        {
            var literal = Find(text, @"(?:轴端|轴伸|外伸端|伸出端|最小直径)(?:直径)?\s*[为=:：是]?\s*[ØΦφ⌀]?\s*" + Number) is { Success: true } explicitEnd ? explicitEnd : Find(text, @"[ØΦφ⌀]\s*" + Number);
            var minimum = literal.Success ? Num(literal) : (double?)null;
            // An end Ø30 asks Bearing62 for 40; when that yields null, or no end diameter is
            // given, 6207 is used.
            var bearing = (minimum is { } dmin ? BearingPartRequest.Bearing62(dmin + 10, false) : null) ?? "6207";
            text += "，" + bearing + " 轴承";
            assumed.Add(minimum is { } d
                ? $"未给轴承型号，按轴端 Ø{N(d)} 往上两级选 {bearing}（经验）"
                : $"未给轴承型号，按常用的 {bearing} 设计");
            // Each fill step appends text and re-reads, and stops as soon as the text reads fully.
            // Later steps therefore act on the new problem text.
            var retry = Read(text); input = retry.Input; problem = retry.Problem;
            if (input is not null || problem is null) return text;
        }
        // 齿轮轮毂宽没给：按齿轮位直径（轴承内径 + 2）的约 1.3 倍取整到 5（经验 1.2～1.5d）；中间轴两个齿轮取一样宽。
        if (problem.Contains("轮毂宽") && !problem.Contains("第二个") && !problem.Contains("小齿轮"))
        {
            // The bearing appended above guarantees that a bearing code matches here.
            var bd = ShaftDesigner.FindBearing(Find(text, Bearing).Groups["b"].Value).BoreDiameter;
            // Bore 35 gives 1.3 × 37 = 48.1, then 48.1 / 5 = 9.62, which rounds to 10, so the
            // width is 50. Bore 10 gives 15, which the floor raises to 20.
            var hub = Math.Max(20, Math.Round(1.3 * (bd + 2) / 5) * 5);
            text += Match(text, "中间轴") ? "，轮毂宽 " + N(hub) + " 和 " + N(hub) : "，齿轮轮毂宽 " + N(hub);
            assumed.Add("未给齿轮轮毂宽，按齿轮位直径约 1.3 倍取 " + N(hub) + "（经验 1.2~1.5d）");
            var retry = Read(text); input = retry.Input; problem = retry.Problem;
            if (input is not null || problem is null) return text;
        }
        // The three branches are alternatives, so at most one of these gaps is filled per call.
        // The first hub width found is repeated as the pair.
        if (problem.Contains("第二个")) { var w = Find(text, @"(?:轮毂|毂)(?:宽度?|长度?)\s*[为=:：是]?\s*" + Number); if (w.Success) { text += "，轮毂宽 " + N(Num(w)) + " 和 " + N(Num(w)); assumed.Add("中间轴只给了一个轮毂宽，两个齿轮都按 " + N(Num(w)) + " 画"); } }
        else if (problem.Contains("小齿轮")) { var w = Find(text, @"(?:轮毂|毂)(?:宽度?|长度?)\s*[为=:：是]?\s*" + Number); if (w.Success) { text += "，齿宽 " + N(Num(w)); assumed.Add("未给小齿轮齿宽，按轮毂宽 " + N(Num(w)) + " 取"); } }
        // 螺旋角没给时取常用的 12°
        else if (problem.Contains("螺旋角")) { text += "，螺旋角 12°"; assumed.Add("未给螺旋角，按 12° 设计（常用 8°～20°，经验）"); }
        // The text may still be incomplete here; Reply reads it once more and asks for whatever is
        // left.
        return text;
    }

    public static (string? Paper, double? Scale, string? Orientation) ReadSheet(string text)
    {
        // Paper size A0–A4, not preceded by a letter or digit and not followed by a digit, so "A3"
        // matches but "DA3" and "A35" do not.
        var n = Find(text, "(?<![A-Za-z0-9])[Aa](?<n>[0-4])(?![0-9])");
        string? paper = n.Success ? "A" + n.Groups["n"].Value : null;
        double? scale = null;
        // Any standalone "a:b" pair such as "1:2" is offered to DrawingScale.TryParse; the scale
        // stays null if parsing fails.
        var ratio = Find(text, @"(?<![\d.])(?<a>\d+(?:\.\d+)?)\s*[:：]\s*(?<b>\d+(?:\.\d+)?)(?![\d.])");
        if (ratio.Success && DrawingScale.TryParse(ratio.Groups["a"].Value + ":" + ratio.Groups["b"].Value, out var value)) scale = value;
        var orientation = Match(text, "横向|横放|横版|横置") ? "landscape" : Match(text, "纵向|竖向|竖放|竖版|立式") ? "portrait" : null;
        return (paper, scale, orientation);
    }

    /// <summary>设计结果转成回转体绘图参数；轴伸在右（中间轴：小齿轮在左）时整图沿轴线翻过来。</summary>
    public static RevolveDrawingArguments Drawing(ShaftDesign s, string name)
    {
        var base0 = Unmirrored(s, name);

        // The drawing is mirrored only for an intermediate shaft with the pinion on the left, or
        // for another shaft with the extension on the right.
        if (!(s.Input.Intermediate ? s.Input.PinionLeft : s.Input.ExtensionRight)) return base0;
        // 沿轴线反射整图：段、键槽、基准、形位公差和倒角圆角全部跟着翻。
        var last = base0.Segments.Length - 1;
        // Maps a segment index to its mirror: with 5 segments, index 1 becomes 3 and index 0
        // becomes 4.
        int I(int i) => last - i;
        return base0 with
        {
            Segments = base0.Segments.Reverse().ToArray(),
            Keyways = base0.Keyways?.Select(k => k with { Segment = I(k.Segment), From = base0.Segments[k.Segment].L - k.From - k.L }).ToArray(),
            Datums = base0.Datums?.Select(d => d with { Segment = I(d.Segment) }).ToArray(),
            Geometric = base0.Geometric?.Select(g => g with { Segment = I(g.Segment), Feature = MirrorSide(g.Feature) }).ToArray(),
            Edges = base0.Edges?.Select(e => e with { Segment = I(e.Segment), Side = MirrorSide(e.Side) }).ToArray()
        };
    }

    /// <summary>按设计结果把减速器轴按正常方向画出来。</summary>
    static RevolveDrawingArguments Unmirrored(ShaftDesign s, string name)
    {
        var geometric = new List<RevolveGeometric>();
        // 取前两个基准，连成“A-B”这样的公共基准
        var labels = s.Segments.Where(g => g.Datum != null).Select(g => g.Datum!).Take(2).ToArray();
        var datum = string.Join("-", labels);
        foreach (var g in s.Segments)
        {
            if (g.Cylindricity is { } cy) geometric.Add(new RevolveGeometric("圆柱度 " + N(cy), g.Index, "outer"));
            if (g.Runout is { } ro) geometric.Add(new RevolveGeometric("圆跳动 " + N(ro) + " A-B", g.Index, "outer"));
            // End-face runout is placed on the side the design gives, while cylindricity and
            // radial runout go on the outer surface.
            if (g.FaceRunout is { } fr) geometric.Add(new RevolveGeometric("圆跳动 " + N(fr) + " A-B", g.Index, g.FaceRunoutSide));
        }
        // Every segment is drawn as a plain cylinder of its length and diameter, with its fit and
        // optional Ra. Keyways are closed, and their depth lower deviation is the negated value
        // from ShaftDepthDeviation. A symmetry tolerance is added only when datum labels exist.
        return new RevolveDrawingArguments(s.Segments.Select(g => new RevolveSegment(g.L, g.D, 0, g.Fit, null, null, null, null, null, g.Ra is { } r ? Roughness(r) : null, null)).ToArray(),
            name, "45", 0, null,
            s.Segments.Where(g => g.Key != null).Select(g => new RevolveKeyway(g.Index, g.Key!.From, g.Key.Length, g.Key.B, g.Key.Depth, "closed", false, g.Key.ShaftWidthClass, 0, -ShaftDesignRules.ShaftDepthDeviation(g.Key.B)!.Value, datum.Length > 0 ? "对称度 " + N(g.Key.Symmetry) + " " + datum : null, "Ra 3.2", "Ra 6.3")).ToArray(),
            s.Technical.ToArray(), null, null, null, null, true, true, null, "auto", null, null, null,
            false, null, false, false, Roughness(s.OtherRa), s.Segments.Where(g => g.Datum != null).Select(g => new RevolveDatum(g.Datum!, g.Index, "axis")).ToArray(), geometric.ToArray(),
            null, null, s.Gear, s.Edges.Select(e => new RevolveEdge(e.Segment, e.Side, e.Kind, e.Size)).ToArray(), Store(s.Input), s.CenterHole);
    }

    /// <summary>
    /// Matches phrases like "联轴器放在右" or "右端为轴伸", with at most four characters between the part and
    /// the position word.
    /// </summary>
    const string ExtensionRightWords = @"(?:轴伸|轴端|联轴器|带轮|链轮)[^，,。；;]{0,4}?(?:在|朝|放在?|画在|改到|移到)\s*右|右端(?:为|是)?(?:轴伸|轴端)";
    /// <summary>
    /// Digits are excluded from the gap, so the lazy gap cannot swallow the length number itself.
    /// </summary>
    const string EndHubWords = @"(?:联轴器|带轮|链轮)[^，,。；;\d]{0,8}?(?:轮毂|毂|孔)?长(?:度)?";

    /// <summary>设计条件随图存档：回图/改设计不能靠那串编号的段去反解——那会丢每一项非尺寸输入。</summary>
    public static PartDesign Store(ShaftDesignInput input) => new(DesignKind, JsonSerializer.SerializeToElement(input, GeometryArguments.Options), null);

    /// <summary>读 <see cref="Store"/> 写下的条件。</summary>
    public static ShaftDesignInput? Stored(PartDesign? design, out string? problem)
    {
        // There are three failure cases, each with its own message: no design, another kind, or
        // JSON that fails to deserialize or is null.
        problem = null;
        if (design is null) { problem = "这张图没有保存设计条件"; return null; }
        if (design.Kind != DesignKind) { problem = "设计条件类型不认识：" + design.Kind; return null; }
        try { return JsonSerializer.Deserialize<ShaftDesignInput>(design.Input, GeometryArguments.Options) ?? throw new JsonException(); }
        catch (JsonException) { problem = "设计条件记录无效"; return null; }
    }

    /// <summary>按存档条件重画，不再去读段尺寸。</summary>
    public static RevolveDrawingArguments Redraw(PartDesign design)
    {
        // Storage or design failures surface as ArgumentException with the same message, and the
        // name is always 减速器轴.
        var input = Stored(design, out var problem) ?? throw new ArgumentException(problem);
        try { return Drawing(ShaftDesigner.Design(input), "减速器轴"); }
        catch (NotSupportedException ex) { throw new ArgumentException(ex.Message); }
    }

    public static string Summary(ShaftDesign s)
    {
        // The first line chains each segment as Ø, fit and length, e.g. "Ø35k6×40 → Ø42×60",
        // followed by the total length.
        var lines = new List<string>
        {
            "已按国标规则设计：" + string.Join(" → ", s.Segments.Select(g => $"Ø{N(g.D)}{g.Fit}×{N(g.L)}")) + $"，总长 {N(s.Length)}。"
        };
        lines.AddRange(Basis(s).Select(item => "· " + item));
        var text = string.Join("\n", lines);
        // The result is cut at 2000 characters.
        return text.Length > 2000 ? text[..2000] : text;
    }

    /// <summary>
    /// The basis follows this fixed order: for each item, the first note with that name is taken,
    /// items with no note are left out, and full-width semicolons become commas.
    /// </summary>
    public static string[] Basis(ShaftDesign s)
        => new[] { "齿轮参数", "螺旋角", "齿轮精度", "中心孔", "齿轮结构判断", "挡肩", "齿顶圆公差", "齿轮几何公差",
                   "齿端倒角", "最小直径", "轴端直径", "轴伸长度", "轴承跨距",
                   "套筒位", "轴承位公差", "齿轮位配合", "联轴器位配合", "带轮位配合", "链轮位配合", "密封段公差", "轴承定位轴肩", "轴承位几何公差",
                   "齿轮位径向圆跳动", "粗糙度", "轴端键槽", "齿轮位键槽", "齿轮 1 位键槽", "齿轮 2 位键槽", "倒角/圆角" }
            .Select(k => s.Notes.FirstOrDefault(n => n.Item == k)).OfType<ShaftDesignNote>()
            .Select(n => $"{n.Item}：{n.Value}（{n.Source}）".Replace('；', '，')).ToArray();

    /// <summary>
    /// Only "left" and "right" swap; any other side value, such as "outer", is kept.
    /// </summary>
    static string MirrorSide(string side) => side == "left" ? "right" : side == "right" ? "left" : side;
    static string Roughness(double v) => "Ra " + N(v);

    public static (ShaftDesignInput Input, List<string> Notes) ReadChange(string text, ShaftDesignInput old)
    {
        var (input, changes, _) = ReadChangeCore(text, old);
        return (input, changes);
    }

    /// <summary>读修改句：在旧条件上只改句子里提到的项，返回新条件、变化列表和提到的项（后者用于区分“在说要改设计”与“只是在闲聊/画别的图”）。</summary>
    static (ShaftDesignInput Input, List<string> Changes, List<string> Mentioned) ReadChangeCore(string text, ShaftDesignInput old)
    {
        // Displays a missing value with the given placeholder, e.g. "默认" or "无".
        static string Opt(double? v, string none) => v is { } d ? N(d) : none;
        static string Load(ShaftLoad l) => l == ShaftLoad.Light ? "轻载" : l == ShaftLoad.Heavy ? "重载" : "正常载荷";
        var changes = new List<string>();
        var mentioned = new List<string>();
        // Every item read is recorded as mentioned; it counts as a change only when its formatted
        // old and new texts differ, so 45 against 45.0 is not a change.
        void Changed(string label, string from, string to) { mentioned.Add(label + " " + to); if (from != to) changes.Add($"{label} {from}→{to}"); }
        var b = old;
        // 轴承：写了就换，没写就保留旧型号。
        // 用最后一个：“从 6207 改到 6208”复读了改前型号，取第一个会把它改回去
        var bearing = Regex.Matches(text, Bearing, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (bearing.Count > 0)
        {
            // "从 6207 改到 6208" yields two matches; the last one, 6208, is used.
            var value = bearing[^1].Groups["b"].Value;
            Changed("轴承", old.Bearing, value);
            b = b with { Bearing = value };
        }
        // 轴端轮毂长先挖掉，不然下面会把“联轴器轮毂长”认成齿轮轮毂宽
        var rest = text;
        var len = Find(text, EndHubWords + Sep + Number);
        // The end-hub phrase is cut out of rest only, so the hub-width loop below cannot read it
        // as a gear hub.
        if (len.Success && Num(len) is var newLen) { Changed(old.EndPart + "轮毂长", Opt(old.EndHubLength, "默认"), N(newLen)); b = b with { EndHubLength = newLen }; rest = rest.Replace(len.Value, "，"); }
        // 中间轴：“轮毂宽改为 50 和 80”一次改两个齿轮
        var paired = false;
        if (old.Intermediate)
        {
            // A paired phrase is only tried on an intermediate shaft: "轮毂宽改为 50 和 80" sets gear 1
            // to 50 and gear 2 to 80.
            var pair = Find(rest, @"(?:轮毂|毂)(?:宽度?|长度?)" + Sep + Number + @"\s*(?:和|与|及|、|,|，|/)\s*(?<w>\d+(?:\.\d+)?)");
            if (pair.Success && Num(pair) is var p1 && Num(pair, "w") is var p2)
            { Changed("齿轮 1 轮毂宽", N(old.GearHubWidth), N(p1)); Changed("齿轮 2 轮毂宽", Opt(old.Gear2HubWidth, "无"), N(p2)); b = b with { GearHubWidth = p1, Gear2HubWidth = p2 }; paired = true; }
        }
        if (!paired)
        {
            // Each hub mention is applied in order, and a later one overwrites an earlier one for
            // the same gear.
            foreach (Match m in Regex.Matches(rest, "(?:齿轮\\s*(?:2|二)|第(?:2|二)个?齿轮|低速级|小齿轮|齿轮\\s*(?:1|一)|第(?:1|一)个?齿轮|高速级|大齿轮|齿轮)?[^，,。；;\\d]{0,6}?(?:轮毂|毂)(?:宽度?|长度?)" + Sep + Number + @"|齿轮[^，,。；;\d]{0,8}?(?:宽度?|长度?)" + Sep + Number, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            {
                var v = Num(m);
                // On an intermediate shaft, 齿轮2, 第二个齿轮, 低速级 or 小齿轮 inside the match selects gear
                // 2; anything else goes to gear 1.
                if (old.Intermediate && Match(m.Value, "齿轮\\s*(?:2|二)|第(?:2|二)个?齿轮|低速级|小齿轮"))
                { Changed("齿轮 2 轮毂宽", Opt(old.Gear2HubWidth, "无"), N(v)); b = b with { Gear2HubWidth = v }; }
                else { Changed(old.Intermediate ? "齿轮 1 轮毂宽" : "齿轮轮毂宽", N(old.GearHubWidth), N(v)); b = b with { GearHubWidth = v }; }
            }
        }
        // 没写轴端直径就保留旧值；改了直径就去掉功率和转速
        var diameter = Find(text, @"(?:轴端|轴伸|外伸端|伸出端|最小直径)(?:直径)?" + Sep + @"[ØΦφ⌀]?\s*" + Number);
        if (diameter.Success)
        {
            var v = Num(diameter); Changed("轴端直径", old.EndDiameter is { } od ? "Ø" + N(od) : "倒推", "Ø" + N(v));
            // An explicit end diameter clears power and speed, so the new diameter is used
            // directly instead of being derived.
            b = b with { EndDiameter = v, PowerKw = null, Speed = null };
        }
        var span = Find(text, SpanWords + Sep + Number);
        if (span.Success && Num(span) is var newSpan) { Changed("轴承跨距", Opt(old.Span, "最小结构"), N(newSpan)); b = b with { Span = newSpan }; }
        var power = Find(text, Number + @"\s*(?:kW|千瓦)");
        if (power.Success && Num(power) is var newPower) { Changed("功率", Opt(old.PowerKw, "未给") + "kW", N(newPower) + "kW"); b = b with { PowerKw = newPower }; }
        var rpm = Find(text, Number + @"\s*(?:r/min|rpm|转/分|转每分|转/min)");
        if (rpm.Success && Num(rpm) is var nr) { Changed("转速", Opt(old.Speed, "未给") + "r/min", N(nr) + "r/min"); b = b with { Speed = nr }; }
        // 功率或转速改了而轴端直径没改：旧直径随旧功率转速而定，去掉让程序重新算
        if (!diameter.Success && b.EndDiameter is not null && (b.PowerKw != old.PowerKw || b.Speed != old.Speed) && b.EndDiameter == old.EndDiameter) b = b with { EndDiameter = null };
        // 没写载荷/密封就保留旧值
        if (Match(text, "轻载|载荷较?轻")) { Changed("载荷", Load(old.Load), "轻载"); b = b with { Load = ShaftLoad.Light }; }
        else if (Match(text, "重载|载荷较?重|冲击")) { Changed("载荷", Load(old.Load), "重载"); b = b with { Load = ShaftLoad.Heavy }; }
        else if (Match(text, "正常载荷|一般载荷|载荷正常")) { Changed("载荷", Load(old.Load), "正常载荷"); b = b with { Load = ShaftLoad.Normal }; }
        // Lip wording is checked first; 毡圈 only applies when no lip word appears.
        if (Match(text, "唇形|油封|骨架")) { Changed("密封", old.Seal == ShaftSeal.Lip ? "唇形" : "毡圈", "唇形"); b = b with { Seal = ShaftSeal.Lip }; }
        else if (Match(text, "毡圈")) { Changed("密封", old.Seal == ShaftSeal.Lip ? "唇形" : "毡圈", "毡圈"); b = b with { Seal = ShaftSeal.Felt }; }
        // 先认“不常拆/不用拆”，否则“常拆”会把它吃掉
        if (Match(text, "不常拆|不用拆|不需要拆|不拆")) { Changed("齿轮", old.GearRemovable ? "常拆" : "不常拆", "不常拆"); b = b with { GearRemovable = false }; }
        else if (Match(text, "常拆|经常拆|需要拆卸|便于拆")) { Changed("齿轮", old.GearRemovable ? "常拆" : "不常拆", "常拆"); b = b with { GearRemovable = true }; }
        // 轴端零件换型：“联轴器换成带轮”取换字后面的那个
        var kind = Find(text, @"(?:联轴器|带轮|链轮)?\s*(?:换成|改成|改为|改用|换用|换为|改)\s*(?<p>联轴器|带轮|链轮)");
        if (kind.Success) { Changed("轴端零件", old.EndPart, kind.Groups["p"].Value); b = b with { EndPart = kind.Groups["p"].Value }; }
        if (!old.Intermediate)
        {
            // Right is tested before left, so a sentence naming both sides ends up on the right.
            var side = Match(text, ExtensionRightWords) ? true : Match(text, @"(?:轴伸|轴端|联轴器|带轮|链轮)[^，,。；;]{0,4}?(?:在|朝|放在?|画在|改到|移到)\s*左") ? false : (bool?)null;
            if (side is { } s)
            {
                Changed("轴伸方向", old.ExtensionRight ? "右" : "左", s ? "右" : "左");
                b = b with { ExtensionRight = s };
            }
            // Without 短系列/短轴伸 or 长系列/长轴伸, the old extension series stays.
            var spanCase = Match(text, "短系列|短轴伸") ? true : Match(text, "长系列|长轴伸") ? false : (bool?)null;
            if (spanCase is { } sc)
            {
                Changed("轴伸", old.ShortExtension ? "短系列" : "长系列", sc ? "短系列" : "长系列");
                b = b with { ShortExtension = sc };
            }
        }
        // 只有中间轴才有小齿轮左右之分
        if (old.Intermediate)
        {
            // This reuses the pinion-left wording, so 大齿轮 phrases cannot set the pinion side.
            var pinionSide = Match(text, PinionLeftWords) ? true : Match(text, @"小齿轮[^，,。；;]{0,4}?(?:在|放在?|画在|改到|移到)\s*右") ? false : (bool?)null;
            if (pinionSide is { } ps)
            {
                Changed("小齿轮位置", old.PinionLeft ? "左" : "右", ps ? "左" : "右");
                b = b with { PinionLeft = ps };
            }
        }
        // The gear values are read from the full text, not from rest.
        var gear = ReadGear(text);
        if (gear.Module is { } mm) { Changed("模数", Opt(old.Module, "无"), N(mm)); b = b with { Module = mm }; }
        if (gear.Teeth is { } zz) { Changed("齿数", Opt(old.Teeth, "无"), zz.ToString(CultureInfo.InvariantCulture)); b = b with { Teeth = zz }; }
        // When the old input had gear data but no face width, the hub width is shown as the old
        // face width.
        if (gear.Face is { } face) { Changed("齿宽", Opt(old.FaceWidth ?? (old.Module is null ? null : (double?)old.GearHubWidth), "无"), N(face)); b = b with { FaceWidth = face }; }
        if (gear.Form is { } form) { Changed("齿轮结构", Form(old.GearForm), Form(form)); b = b with { GearForm = form }; }
        if (gear.Accuracy is { } acc) { Changed("精度等级", old.Accuracy ?? "未定", acc); b = b with { Accuracy = acc }; }
        if (gear.MateTeeth is { } mt) { Changed("配对齿轮齿数", Opt(old.MateTeeth, "无"), mt.ToString(CultureInfo.InvariantCulture)); b = b with { MateTeeth = mt }; }
        if (gear.Center is { } ctr) { Changed("中心距", Opt(old.CenterDistance, "无"), N(ctr)); b = b with { CenterDistance = ctr }; }
        var helix = ReadHelix(text);
        // Switching to straight teeth also clears the helix angle and the hand.
        if (helix.Helical is { } isHelical) { Changed("齿形", old.Helical ? "斜齿" : "直齿", isHelical ? "斜齿" : "直齿"); b = b with { Helical = isHelical }; if (!isHelical) b = b with { Helix = null, Hand = null }; }
        // A helical old input without an angle shows as "反算".
        if (helix.Helix is { } hx) { Changed("螺旋角", Opt(old.Helix, old.Helical ? "反算" : "无") + "°", N(hx) + "°"); b = b with { Helix = hx }; }
        if (helix.Hand is { } hh) { Changed("旋向", Hand(old.Hand), Hand(hh)); b = b with { Hand = hh }; }
        // 越程槽：“去掉越程槽”是取消，只说越程槽是要加
        var under = Match(text, "(?:去掉|取消|不要|不加|删除)[^，,。；;]{0,4}越程槽") ? false : Match(text, "越程槽") ? true : (bool?)null;
        if (under is { } uu) { Changed("越程槽", old.Undercut ? "有" : "无", uu ? "有" : "无"); b = b with { Undercut = uu }; }
        return (b, changes, mentioned);
    }

    static string Form(string? f) => f == "shaft" ? "齿轮轴" : f == "assembled" ? "装配式齿轮" : "自动判断";
    static string Hand(string? v) => v == "right" ? "右旋" : v == "left" ? "左旋" : "默认左旋";

    /// <summary>
    /// Only the Mentioned list of a read against Probe is used, so these values just give
    /// ReadChangeCore an input to compare with.
    /// </summary>
    static readonly ShaftDesignInput Probe = new("6000", -1, -1, -1, -1, -1, (ShaftLoad)99, (ShaftSeal)99, false, false, "?", -1,
        null, false, false, false, null, null, null, null, null, null, null, false, null, null, false);
    /// <summary>
    /// A change sentence is at most 300 characters, does not start with a draw, create or design
    /// verb, contains a change verb, avoids segment or title-block wording, and yields at least one
    /// read item.
    /// </summary>
    public static bool WantsChange(string? text)
        => text is not null && text.Length is > 0 and <= 300
           && !Match(text, "^\\s*(?:请|帮我)?\\s*(?:画|绘制|新建|创建|生成|设计)")
           && Match(text, "改|换|调|设为|加大|减小|增大|缩短|加长|去掉|取消|用")
           // 删除/选段、图框、比例尺、标题栏这类指令属于其它工具
           && !Match(text, "第\\s*[0-9一二三四五六七八九十]+\\s*段|图框|比例尺|标题栏|名称|材料")
           // 只要能从句子里读出至少一处改动，就算在改设计——不能因为换词就变成新画一张
           && (ReadChangeCore(text, Probe).Mentioned.Count > 0 || ReadChangeCore(text, Probe with { Intermediate = true }).Mentioned.Count > 0);

    /// <summary>
    /// Any user turn counts, not just the last one.
    /// </summary>
    public static bool WantsChange(IReadOnlyList<PlanningMessage> messages)
        => messages.Where(m => m.Role == "user").Any(m => WantsChange(m.Content));

    /// <summary>
    /// A revolve part with a design object counts only if its kind is gearbox-shaft; without one, a
    /// name containing 减速器 is enough.
    /// </summary>
    public static bool IsShaft(ParametricPartSnapshot part)
        => part.Kind == "revolve" && (part.Parameters.TryGetProperty("design", out var d) && d.ValueKind == JsonValueKind.Object
            ? d.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String && k.GetString() == DesignKind
            : part.Name.Contains("减速器", StringComparison.Ordinal));

    /// <summary>用图里存的设计条件按修改句重新设计一根减速器轴，生成更新原图的计划。</summary>
    public static PlanningReply Redesign(IReadOnlyList<PlanningMessage> messages, IReadOnlyList<ParametricPartSnapshot> parts, List<string> notes, List<string>? basis = null)
    {
        var text = UserText(messages);
        var shafts = parts.Where(IsShaft).ToArray();
        // A shaft is named either by its full name or by its name without 减速器, e.g. "输出轴", when
        // that leaves at least two characters.
        var namedShafts = shafts.Where(p => text.Contains(p.Name, StringComparison.Ordinal)
            || (((p.Name.Replace("减速器", "") is { Length: >= 2 } bare) && text.Contains(bare, StringComparison.Ordinal)))).ToArray();
        var sel = shafts.Where(p => p.Selected).ToArray();
        // 点名优先，其次是选中的那根，图里只有一根就是它。
        var target = namedShafts.Length == 1 ? namedShafts[0] : sel.Length == 1 ? sel[0] : shafts.Length == 1 ? shafts[0] : null;
        var candidateShafts = namedShafts.Length > 1 ? namedShafts : shafts;
        var ordered = PartChoice.LeftToRight(candidateShafts);
        // 还定不下来：最后一句不是改设计句时，按它说的位置来挑
        var lastUser = messages.Where(m => m.Role == "user").Select(m => m.Content).LastOrDefault();
        // The position is judged from the last message only when it is not itself a change
        // sentence; PartChoice picks from the left-to-right order.
        if (target is null && lastUser is not null && !WantsChange(lastUser))
        {
            target = PartChoice.Pick(lastUser, ordered);
        }
        if (target is null && shafts.Length == 0)
            return new PlanningReply(PlanningReplyKind.Refusal, "图里没有程序设计的减速器轴，无法按设计条件修改。尚未改图。");
        // The fallback is the last entry of the named or full shaft list, and a note tells the
        // user which shaft was taken.
        if (target is null) { target = candidateShafts[^1]; notes.Add($"图里有几根程序设计的轴，按最后画的“{target.Name}”修改；要改别的可以先选中它，或说出名字"); }
        if (!target.Editable) return new PlanningReply(PlanningReplyKind.Refusal, (target.Reason ?? "这根轴的状态不能安全修改") + "，原图未修改。");

        RevolveDrawingArguments current;
        try { current = JsonSerializer.Deserialize<RevolveDrawingArguments>(target.Parameters, GeometryArguments.Options) ?? throw new JsonException(); }
        catch (JsonException) { return new PlanningReply(PlanningReplyKind.Refusal, "这根轴的记录读不出来，原图未修改。"); }
        // A drawing without stored conditions is refused, because the design is never rebuilt from
        // its segments.
        if (Stored(current.Design, out _) is not { } old) return new PlanningReply(PlanningReplyKind.Refusal, $"“{target.Name}”是旧版本画的，没有保存设计条件，无法按条件重新设计。请重发一次设计句（如“设计一根减速器输出轴…6208 轴承，齿轮轮毂宽 60”）。原图未修改。");

        // The last user turn that reads as a change sentence is used; if none does, the whole
        // joined text is used.
        var intent = messages.Where(m => m.Role == "user" && WantsChange(m.Content)).Select(m => m.Content).LastOrDefault() ?? text;
        var (input, changes, mentioned) = ReadChangeCore(intent, old);
        // 旧条件没指定齿轮结构时，把旧设计判出的结构定下来，免得改别的条件时齿轮轴/装配式跟着变。
        if (input.GearForm is null && old.Module is not null && input.Module is not null)
        {
            // The old input is designed once to learn whether it became a gear shaft; if that
            // design fails, the form stays unset.
            try { input = input with { GearForm = ShaftDesigner.Design(old).GearShaft ? "shaft" : "assembled" }; }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { }
        }
        // With nothing changed, the refusal either repeats the values already in place or lists
        // what can be changed.
        if (changes.Count == 0)
            return new PlanningReply(PlanningReplyKind.Refusal, mentioned.Count > 0
                ? $"“{target.Name}”现在已经是：{string.Join("，", mentioned.Distinct())}，没有要改的，原图未修改。"
                : "没看出要改哪个设计条件（轴承、齿轮轮毂宽、轴端直径、轮毂长、轴承跨距、载荷、密封、常拆、轴伸方向）。原图未修改。");
        ShaftDesign design;
        try { design = ShaftDesigner.Design(input); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return new PlanningReply(PlanningReplyKind.Refusal, ex.Message + "。原图未修改。"); }

        notes.Insert(0, "已按新条件重新设计：" + string.Join("，", changes));
        // Hints starting with 载荷按 are dropped unless the load itself changed.
        notes.AddRange(design.Hints.Where(h => !h.StartsWith("载荷按", StringComparison.Ordinal) || input.Load != old.Load));
        basis?.AddRange(Basis(design));
        // The update carries the target's id, revision and state token as read from the snapshot,
        // along with the newly stored conditions.
        var p = new Dictionary<string, object?>
        {
            ["targetId"] = target.Id,
            ["expectedRevision"] = target.Revision,
            ["stateToken"] = target.StateToken,
            ["design"] = Store(input)
        };
        var change = ReadSheet(intent);
        // A sheet patch is added only when the change sentence names a paper size, a scale or an
        // orientation.
        if (change.Paper is not null || change.Scale is not null || change.Orientation is not null)
            p["sheet"] = new SheetFitPatch(change.Scale, false, change.Paper, change.Orientation);
        var steps = new[] { new { toolId = "drawing.part.update", arguments = JsonSerializer.SerializeToElement(p, GeometryArguments.Options) } };
        return new PlanningReply(PlanningReplyKind.Plan, $"按新条件重新设计“{target.Name}”：{string.Join("，", changes)}。\n" + Summary(design), JsonSerializer.Serialize(new { steps }));
    }

    public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages, List<string> notes, List<string>? basis = null)
    {
        var raw = UserText(messages);
        var assumed = new List<string>();
        // The completed text is read once more; any problem still left becomes a clarification
        // question, and the assumptions are discarded with it.
        var (input, problem) = Read(Complete(raw, assumed));
        if (input is null) return new PlanningReply(PlanningReplyKind.Clarification, problem!);
        notes.AddRange(assumed);

        ShaftDesign design;
        try { design = ShaftDesigner.Design(input); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        { return new PlanningReply(PlanningReplyKind.Refusal, ex.Message + "。尚未绘图。"); }

        // The label comes from the raw text: output or low-speed wording comes first, then
        // intermediate, and anything else is an input shaft.
        var label = Match(raw, "输出轴|低速轴") ? "减速器输出轴" : Match(raw, "中间轴") ? "减速器中间轴" : "减速器输入轴";
        var sheet = ReadSheet(raw);
        // Sheet values come from the raw text and replace whatever the drawing arguments had.
        var args = RevolveDrawingTools.Encode(Drawing(design, label) with
        {
            Paper = sheet.Paper,
            Scale = sheet.Scale,
            Orientation = sheet.Orientation
        });
        notes.AddRange(design.Hints);
        basis?.AddRange(Basis(design));
        var steps = new[] { new { toolId = "drawing.revolve.create", arguments = args } };
        return new PlanningReply(PlanningReplyKind.Plan, Summary(design), JsonSerializer.Serialize(new { steps }));
    }
}
