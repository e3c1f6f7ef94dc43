/*
 * Reads one Chinese gear sentence with regular expressions, removing each recognised phrase as it
 * goes, and either declines with null or builds revolve-drawing arguments for a spur or helical
 * gear. Reply and both Wants overloads go through Read, so the yes-or-no check and the produced
 * drawing always come from the same parse. Read screens the sentence for scope, then ReadAll pulls
 * fields in a fixed order through one Reader. ReadAll rejects any leftover wording, fills defaults
 * while recording them as assumptions, and derives the bore, web recesses and blank runout from
 * the gear geometry. The finished drawing must survive an encode/decode round trip before it is
 * returned.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 一句话说齿轮，直接得 GB 风格齿轮零件图（自然语言出图，参数全来自句中或常用选择）。
/// 能做的是直齿轮与斜齿轮。
/// </summary>
public static class GearPartRequest
{
    public const string ScopeName = "齿轮零件出图";

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private const string Number = @"(?<v>\d+(?:\.\d+)?)";

    private const string Is = @"\s*(?:为|=|＝|:|：|是|取)?\s*";

    private const string Dia = @"[ØΦφ⌀]?\s*";

    private const string To = @"\s*(?:～|~|〜|－|-|—|至|到)\s*";

    private const string Degree = @"(?<v>\d+(?:\.\d+)?)\s*(?:°|度|%%d)?(?:\s*(?<min>\d+(?:\.\d+)?)\s*(?:['′’]|分))?";

    /// <summary>范围外的齿轮类型、修改、三维与装配之句，全句落空交 AI 起草。</summary>
    private const string Other = "齿轮轴|锥齿|伞齿|人字齿|内齿|齿条|蜗|花键|修改|改成|改为|已有|现有|三维|3D|装配|啮合";

    /// <summary>
    /// Every regex call uses this timeout. A timeout throws RegexMatchTimeoutException, which Read
    /// catches and turns into null.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    private static bool Has(string text, string pattern) => Regex.IsMatch(text, pattern, Options, Limit);

    /// <summary>
    /// A sentence that Read cannot fully parse becomes a refusal with no plan. Otherwise the
    /// assumptions go into notes, the design basis optionally goes into basis, and the plan is a
    /// single revolve-drawing step carrying the encoded drawing.
    /// </summary>
    public static PlanningReply Reply(
        IReadOnlyList<PlanningMessage> messages, List<string> notes, List<string>? basis = null)
    {
        var read = Read(Latest(messages));
        if (read is null)
        {
            return new PlanningReply(PlanningReplyKind.Refusal,
                "这句齿轮描述没有全部读懂，尚未绘图。请换一种说法重试。", null);
        }

        notes.AddRange(read.Assumed);
        basis?.AddRange(read.Basis);
        var json = JsonSerializer.Serialize(new
        {
            steps = new[] { new { toolId = "drawing.revolve.create", arguments = RevolveDrawingTools.Encode(read.Drawing) } },
        });
        var text = "已按句中参数出图：" + read.Summary + "。" + string.Concat(read.Basis.Select(line => "\n· " + line));
        // Only the visible text is cut to 2000 characters; the JSON plan is always complete.
        return new PlanningReply(PlanningReplyKind.Plan, text.Length > 2000 ? text[..2000] : text, json);
    }

    /// <summary>
    /// Uses the last message whose role is "user". When there is none the result is null, which
    /// Read rejects.
    /// </summary>
    private static string? Latest(IReadOnlyList<PlanningMessage> messages)
        => messages.LastOrDefault(m => m.Role == "user")?.Content;

    /// <summary>
    /// Runs the complete parse, so it accepts exactly the sentences that Read would turn into a
    /// drawing.
    /// </summary>
    public static bool Wants(string? text) => Read(text) is not null;

    public static bool Wants(IReadOnlyList<PlanningMessage> messages) => Wants(Latest(messages));

    public sealed record Reading(
        RevolveDrawingArguments Drawing, IReadOnlyList<string> Assumed, IReadOnlyList<string> Basis, string Summary);

    /// <summary>
    /// Adds minutes as a fraction of a degree, e.g. 8°6′ gives 8 + 6/60 = 8.1.
    /// </summary>
    private static double Angle(Match m) => Num(m.Groups["v"]) + (m.Groups["min"].Success ? Num(m.Groups["min"]) / 60 : 0);

    /// <summary>命中齿轮零件图之句的句意才读——模数/齿数/角度/精度/键槽/腹板全句可选，
    /// 没句中显式说的部分按常用值补并说明。齿轮轴、锥/伞/人字/内齿、
    /// 齿条与已有图修改全句落空交 AI 起草（纯句意，不依赖模型）。
    /// </summary>
    public static Reading? Read(string? text)
    {
        // Declines empty text, text over 600 characters, text without 齿轮, out-of-scope wording,
        // and any sentence the shaft reader claims.
        if (text is null or { Length: 0 or > 600 } || !Has(text, "齿轮")
            || Has(text, Other) || ShaftDesignRequest.Wants(text))
        {
            return null;
        }

        // A parse or geometry failure anywhere in ReadAll means the sentence is not handled,
        // rather than partly drawn.
        try
        {
            return ReadAll(text);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException
            or RegexMatchTimeoutException or InvalidOperationException)
        {
            // 任一句中参数读不出/解不下即不接手
            return null;
        }
    }

    private static Reading? ReadAll(string text)
    {
        // Sheet, scale and orientation come from the untouched text; their phrases are removed
        // from the Reader later only so they do not count as leftovers.
        var (sheet, scale, orientation) = ShaftDesignRequest.ReadSheet(text);
        // Full-width parentheses are normalised so that the patterns and the leftover filter only
        // need ASCII ones.
        var left = new Reader(text.Replace("（", "(").Replace("）", ")"));
        // Order matters because each Take removes its match. Recess diameters are taken first so
        // they cannot be read as the bore, and the keyway negation is taken before the keyway
        // phrase is searched.
        var recess = left.Take(@"(?:腹板)?(?<side>两侧|双侧|两面|双面|单侧|一侧|单面|一面|左侧|右侧|左面|右面)?(?:腹板)?(?:各)?(?:开|有|做|车)?(?:环形)?凹槽\s*(?:为|=|＝|:|：|是|取)?\s*[ØΦφ⌀]?\s*(?<a>\d+(?:\.\d+)?)\s*(?:～|~|〜|－|-|—|至|到)\s*[ØΦφ⌀]?\s*(?<b>\d+(?:\.\d+)?)\s*[,，、]?\s*(?:槽)?深(?:度)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<d>\d+(?:\.\d+)?)");
        var noKeyway = left.Take(@"(?:无|不带|不要|不开|没有)(?:轮毂)?键槽");
        // The lookbehind keeps 沉孔, 螺孔 and 通孔 from being read as the bore; an optional fit such as
        // H7 is captured.
        var hole = left.Take(@"(?:内孔|轴孔|孔径|内径|中心孔|(?<![沉螺通])孔)(?:直径)?\s*(?:为|=|＝|:|：|是|取)?\s*[ØΦφ⌀]?\s*(?<v>\d+(?:\.\d+)?)\s*(?<fit>[A-Za-z]{1,2}\d{1,2})?");
        // The keyway is searched for only when no 无/不带 phrase was found.
        var keyway = noKeyway is null ? left.Take(@"(?:带|开|有|加)?(?:轮毂)?键槽") : null;
        var module = left.Take(@"(?:法向|法面)?模数(?:\s*m\s*n|\s*m)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)") ?? left.Take(@"(?<![A-Za-z])m\s*n?\s*[=＝]\s*(?<v>\d+(?:\.\d+)?)");
        // (?![\d.]) rejects decimal tooth counts such as 20.5, and 个齿(?!轮) avoids matching 个齿轮.
        var z = left.Take(@"齿数(?:\s*z)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+)(?![\d.])") ?? left.Take(@"(?<![A-Za-z])z\s*[=＝]\s*(?<v>\d+)(?![\d.])") ?? left.Take(@"(?<v>\d+)\s*个齿(?!轮)");
        var beta = left.Take(@"(?:螺旋角(?:\s*β)?|β\s*[=＝])\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)\s*(?:°|度|%%d)?(?:\s*(?<min>\d+(?:\.\d+)?)\s*(?:['′’]|分))?");
        var hand = left.Take(@"旋向\s*(?:为|=|＝|:|：|是|取)?\s*(?<h>左|右)旋?") ?? left.Take(@"(?<h>左|右)旋(?:向)?");
        var width = left.Take(@"(?:(?:齿宽|轮缘宽)(?:度)?(?:\s*b)?|(?<![A-Za-z])b\s*[=＝])\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)");
        var pressure = left.Take(@"(?:法向|法面)?压力角(?:\s*α\s*n?)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)\s*(?:°|度|%%d)?(?:\s*(?<min>\d+(?:\.\d+)?)\s*(?:['′’]|分))?");
        var shift = left.Take(@"(?:法向)?变位系数(?:\s*x\s*n?)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>[-+]?\d+(?:\.\d+)?)");
        // The optional GB/T 10095 reference is consumed together with the grade so it does not
        // remain as leftover text.
        var grade = left.Take(@"精度(?:等级)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d{1,2})\s*级?(?:\s*(?:按|符合)?\s*GB\s*/?\s*T\s*10095(?:\.1)?(?:-\d{4})?)?")
            ?? left.Take(@"(?<v>\d{1,2})\s*级\s*精度(?:\s*(?:按|符合)?\s*GB\s*/?\s*T\s*10095(?:\.1)?(?:-\d{4})?)?");
        var chamfer = left.Take(@"(?<!未注)倒角\s*(?:为|=|＝|:|：|是|取)?\s*C?\s*(?<v>\d+(?:\.\d+)?)");
        var code = left.Take(@"(?:图号|图样代号|代号)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>[A-Za-z0-9][A-Za-z0-9\-_.]*)");
        var material = left.Take(@"(?:材料|材质)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>[A-Za-z0-9][A-Za-z0-9\-]*)\s*钢?");
        var partName = left.Take(@"(?:名称|图样名称|零件名)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>[^，,；;。\s]+)");
        // Also consumes the word 齿轮 itself, capturing the web style and 斜 or 直.
        var noun = left.Take(@"(?<web>腹板式|腹板|辐板式|实心式|实心)?\s*(?<kind>斜|直)?齿?\s*(?:圆柱)?齿轮(?:零件)?(?:图)?");
        // These three Takes only clear sheet, scale and orientation wording; their values were
        // already read.
        left.Take(@"(?<![A-Za-z0-9])A[0-4](?![0-9])\s*(?:图纸|图幅|图框|幅面)?");
        left.Take(@"(?:比例\s*(?:为|=|:|：|是|取)?\s*)?(?<![\d.])\d+(?:\.\d+)?\s*[:：]\s*\d+(?:\.\d+)?(?![\d.])");
        left.Take(@"横向|横放|横版|横置|纵向|竖向|竖放|竖版|立式");
        // 收工句只能是客套——凡没声明能处理的数值语义，都必须整句退回起草路径。
        if (Regex.Replace(left.Rest, "请|帮我|帮忙|麻烦|绘制|画出|画|设计|出图|生成|做|一个|一件|一张|一只|一副|个|的|和|及|并|带|有|示例|样例|零件图|零件|图纸|图样|如下|参数|要求|即可|一下|[\\s，,；;。.、：:()（）！!“”\"'·]", "", Options, Limit).Length > 0)
        {
            // Anything still left after stripping polite words, verbs, counters and punctuation is
            // an unrecognised request, so the whole sentence is declined.
            return null;
        }

        var assumed = new List<string>();
        var basis = new List<string>();

        var m = module is not null ? Num(module.Groups["v"]) : 2d;
        if (module is null)
        {
            assumed.Add("未给模数，按 m=2 画（GB/T 1357 第一系列，常用）");
        }

        var zCount = z is not null ? (int)Num(z.Groups["v"]) : 40;
        if (z is null)
        {
            assumed.Add("未给齿数，按 z=40 画");
        }

        // The gear is helical if 斜 is said or if either a helix angle or a hand is given.
        var helix = (noun?.Groups["kind"].Value) == "斜" || beta is not null || hand is not null;
        // A spur gear with a helix angle or hand contradicts itself, so the sentence is declined.
        if (noun?.Groups["kind"].Value == "直" && (beta is not null || hand is not null))
        {
            // 直齿轮不能带螺旋角——句意矛盾宁可交起草问清楚，不捡前半句画
            return null;
        }

        var helixAngle = 0d;
        string? handness = null;
        if (helix)
        {
            if (beta is not null)
            {
                helixAngle = Angle(beta);
            }
            else
            {
                helixAngle = 12;
                assumed.Add("未给螺旋角，按 12° 画（常用 8°～20°，经验）；配对齿轮须相同");
            }

            if (hand is not null)
            {
                handness = hand.Groups["h"].Value == "右" ? "right" : "left";
            }
            else
            {
                handness = "right";
                assumed.Add("未给旋向，按右旋画；配对齿轮应为左旋");
            }
        }

        var accuracyGrade = grade is not null ? (int)Num(grade.Groups["v"]) : 7;
        if (grade is null)
        {
            assumed.Add("未给精度等级，按 GB/T 10095.1-2022 7 级（一般减速器常用 7～8 级）");
        }

        // The pressure angle defaults to 20 and the profile shift to 0. The helix angle stays 0
        // and the hand stays null for spur gears.
        var geometry = new RevolveGear(
            m, zCount, pressure is not null ? Angle(pressure) : 20d, shift is not null ? Num(shift.Groups["v"]) : 0d,
            null, null, null, helixAngle, handness, accuracyGrade);
        var pitch = RevolveGears.Pitch(geometry);
        var tip = RevolveGears.Tip(geometry);
        var root = RevolveGears.Root(geometry);
        // The default width is 10·m rounded, with a minimum of 4: m=2 gives 20, while m=0.3 gives
        // 3, raised to 4.
        var faceWidth = width is not null ? Num(width.Groups["v"]) : Math.Max(4d, Math.Round(10 * m));
        if (width is null)
        {
            assumed.Add("未给齿宽，按 b≈10mn=" + N(faceWidth) + " 画（常用 8～12 倍模数，经验）");
        }

        double bore;
        string boreFit;
        if (hole is not null)
        {
            bore = Num(hole.Groups["v"]);
            if (hole.Groups["fit"].Success)
            {
                boreFit = hole.Groups["fit"].Value.ToUpperInvariant();
            }
            else
            {
                boreFit = "H7";
                assumed.Add("内孔 Ø" + N(bore) + " 未给配合，按 H7 标注（齿轮孔常用 H7）");
            }
        }
        else
        {
            // The default bore is pitch/4. Below 20 it is rounded to an even number with a minimum
            // of 8; otherwise it is rounded to a multiple of 5. A pitch of 60 gives 15, then
            // round(7.5)=8, then 16. A pitch of 80 gives 20.
            var raw = pitch / 4;
            bore = raw < 20 ? Math.Max(8, Math.Round(raw / 2) * 2) : Math.Round(raw / 5) * 5;
            boreFit = "H7";
            assumed.Add("未给内孔，按 Ø" + N(bore) + "H7 画（约分度圆的 1/4，经验），请按配合的轴径改");
        }

        RevolveRecess[]? recesses = null;
        if (recess is not null)
        {
            var a = Num(recess.Groups["a"]);
            var b = Num(recess.Groups["b"]);
            var depth = Num(recess.Groups["d"]);
            // Ordering the two diameters lets either 60～30 or 30～60 be written.
            var inner = Math.Min(a, b);
            var outer = Math.Max(a, b);
            var side = recess.Groups["side"].Value;
            // Left or right maps to that side, and one-sided words without a direction map to
            // left. Both-side words or no side word give both sides.
            var sides = side is "左侧" or "左面" ? new[] { "left" }
                : side is "右侧" or "右面" ? new[] { "right" }
                : side is "单侧" or "一侧" or "单面" or "一面" ? new[] { "left" }
                : new[] { "left", "right" };
            if (side.Length == 0)
            {
                assumed.Add("凹槽未说单侧还是两侧，按腹板两侧对称画");
            }

            recesses = [.. sides.Select(s => new RevolveRecess(0, s, inner, outer, depth))];
        }
        else
        {
            var web = noun?.Groups["web"].Value;
            if (web is "腹板式" or "腹板" or "辐板式")
            {
                // Hub diameter: 1.6·bore rounded up to a multiple of 5, e.g. bore 20 gives 32,
                // which becomes 35.
                var innerD = Math.Ceiling(1.6 * bore / 5) * 5;
                var rim = Math.Max(10d, 3 * m);
                // Recess outer diameter: root diameter minus twice the rim thickness, floored to a
                // multiple of 5, e.g. root 75 and rim 10 give 55.
                var outerD = Math.Floor((root - 2 * rim) / 5) * 5;
                // Simplifies to round(0.7·width)/2, so width 20 gives 7 per side and leaves a 6 mm
                // web.
                var recessDepth = Math.Round((faceWidth - 0.3 * faceWidth) / 2 * 2) / 2;
                // Recesses need at least 10 of diameter difference and a depth of 2; the example
                // above (35 to 55, depth 7) qualifies.
                if (outerD - innerD >= 10 && recessDepth >= 2)
                {
                    recesses = [
                        new RevolveRecess(0, "left", innerD, outerD, recessDepth),
                        new RevolveRecess(0, "right", innerD, outerD, recessDepth),
                    ];
                    assumed.Add($"腹板凹槽未给尺寸，按 Ø{N(innerD)}～Ø{N(outerD)}、两侧各深 {N(recessDepth)} 画（轮毂 1.6ds、轮缘厚约 3mn、腹板厚约 0.3b，经验）");
                }
                else
                {
                    assumed.Add("齿轮较小，做不出腹板凹槽，按实心式画");
                }
            }
        }

        var materialText = material?.Groups["v"].Value;
        if (materialText is null)
        {
            materialText = "45";
            assumed.Add("未给材料，按 45 钢");
        }

        var notes = new List<string>();
        // Heat-treatment notes are added only for 45 (exact match) and 40Cr (any case); other
        // materials get none.
        if (materialText == "45")
        {
            notes.Add("调质处理，硬度 HBW 220～250。");
        }
        else if (string.Equals(materialText, "40Cr", StringComparison.OrdinalIgnoreCase))
        {
            notes.Add("调质处理，硬度 HBW 241～286。");
        }

        notes.Add("未注倒角 C1。");
        notes.Add("未注线性尺寸公差按 GB/T 1804-m。");
        var name = partName?.Groups["v"].Value ?? (helix ? "斜齿轮" : "直齿轮");
        var info = code is not null ? new Dictionary<string, string> { ["DWG_CODE"] = code.Groups["v"].Value } : null;
        RevolveGeometric[]? geometrics = null;
        // The runout is looked up by pitch diameter and grade; outside the table it is omitted,
        // with an assumption noted.
        var runout = BlankRunout(pitch, accuracyGrade);
        if (runout is not null)
        {
            // Toleranced to datum A, which is declared on the bore axis in the drawing arguments.
            geometrics = [new RevolveGeometric("圆跳动 " + N(runout.Value.Tolerance) + " A", 0, "outer")];
            basis.Add($"齿顶圆对内孔轴线圆跳动：{N(runout.Value.Tolerance)}（{runout.Value.Source}）");
        }
        else
        {
            assumed.Add("齿坯圆跳动超出常用表范围，未标，请按设计要求补");
        }

        // A single segment spans the gear width, at the tip diameter, around the bore.
        RevolveSegment[] segments = [new RevolveSegment(faceWidth, tip, bore, "h11", null, null, boreFit, null, null, "Ra 3.2", "Ra 1.6")];
        // Trailing punctuation is trimmed before the defaulted module and tooth count are
        // appended, so the stored sentence states every value that was used.
        var design = PartSentenceEdit.Store(
            "sentence-gear",
            text.TrimEnd('。', '.', ' ')
                + (module is null ? "，模数" + N(m) : "")
                + (z is null ? $"，齿数{zCount}" : ""));
        // The chamfer defaults to 1.5 when none is said.
        var drawing = new RevolveDrawingArguments(
            segments,
            name,
            materialText,
            chamfer is not null ? Num(chamfer.Groups["v"]) : 1.5,
            null,
            null,
            notes.ToArray(),
            null,
            sheet,
            scale,
            null,
            true,
            true,
            info,
            "auto",
            orientation,
            null,
            null,
            false,
            null,
            false,
            false,
            "Ra 6.3",
            [new RevolveDatum("A", 0, "boreAxis")],
            geometrics,
            recesses,
            keyway is not null ? new RevolveBoreKeyway(null, null) : null,
            geometry,
            null,
            design,
            null);
        // The drawing must encode and decode as valid, otherwise the sentence is declined.
        if (!RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(drawing), out var decoded).Valid || decoded is null)
        {
            return null;
        }

        var summary = $"{name}：{(helix ? "mn" : "m")} {N(m)}，z {zCount}" + (helix ? "，β " + N(helixAngle) + "° " + (handness == "right" ? "右旋" : "左旋") : "") + $"，齿宽 {N(faceWidth)}，内孔 Ø{N(bore)}{boreFit}" + (keyway is not null ? " 带键槽" : "") + (recesses is { Length: > 0 } ? $"，腹板凹槽 Ø{N(recesses[0].Inner)}～Ø{N(recesses[0].Outer)} 深 {N(recesses[0].Depth)}" + (recesses.Length > 1 ? "（两侧）" : "（单侧）") : "") + $"，{accuracyGrade} 级；da {N(Math.Round(tip, 2))}";
        // Inserted at the front so the geometry line comes before the runout and grade lines.
        basis.Insert(0, $"分度圆 d=mn·z{(helix ? "/cosβ" : "")}={N(Math.Round(pitch, 3))}，齿顶圆 da=d+2mn(1+x)={N(Math.Round(tip, 3))}，齿根圆 df={N(Math.Round(root, 3))}（GB/T 1356 基本齿廓）");
        basis.Add($"精度：GB/T 10095.1-2022 {accuracyGrade} 级，参数表列检验项目（5.3 公式、5.2.3 圆整）");

        return new Reading(drawing, assumed, basis, summary);
    }

    /// <summary>齿坯基准面径向和端面圆跳动公差（mm），按精度等级与分度圆直径查常用表。</summary>
    public static (double Tolerance, string Source)? BlankRunout(double d, int grade)
    {
        // Only grades 3 to 12 and pitch diameters up to 800 fall inside the table.
        if (grade is < 3 or > 12 || d <= 0 || d > 800)
        {
            return null;
        }

        var band = grade <= 4 ? 0 : grade <= 6 ? 1 : grade <= 8 ? 2 : 3;
        var column = d <= 125 ? 0 : d <= 400 ? 1 : 2;
        // Values are indexed [column][band] in micrometres and divided by 1000. Grade 7 with d=80
        // gives band 2, column 0, then 18, then 0.018 mm.
        var values = new[] { new[] { 7.0, 11, 18, 28 }, new[] { 9.0, 14, 22, 36 }, new[] { 12.0, 20, 32, 50 } };
        var range = new[] { "3～4", "5～6", "7～8", "9～12" }[band];
        var dRange = new[] { "≤125", "125～400", "400～800" }[column];
        return (Tolerance: values[column][band] / 1000, Source: $"齿坯基准面径向和端面圆跳动公差，{range} 级、分度圆 {dRange}（设计手册，经验）");
    }

    /// <summary>
    /// Holds the unread remainder of the sentence, shared by every Take in ReadAll.
    /// </summary>
    private sealed class Reader(string text)
    {
        public string Rest = text;

        public Match? Take(string pattern)
        {
            var m = Regex.Match(Rest, pattern, Options, Limit);
            if (!m.Success)
            {
                return null;
            }

            // The match is replaced with "，" so the text on either side cannot join into a new
            // match; the leftover filter later strips that comma.
            Rest = Rest[..m.Index] + "，" + Rest[(m.Index + m.Length)..];
            return m;
        }
    }

    /// <summary>
    /// Groups hold only digits, full-width ones included, with an optional sign or point; they are
    /// read as PartSentence reads them.
    /// </summary>
    private static double Num(Group g) => PartSentence.Value(g);

    /// <summary>
    /// Prints up to three decimals with trailing zeros dropped: 20.0 gives "20", 0.018 gives
    /// "0.018".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
