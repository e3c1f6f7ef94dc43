/*
 * Turns the latest user turn of a planning conversation into bolted-joint drawing arguments and a
 * one-step plan, or into a refusal. Wants gates the text on its length and on two keyword groups.
 * Read removes each recognised phrase in a fixed order through a Reader, so a matched span is gone
 * before the next pattern runs. It then overlays what was found on a default record and notes
 * every default taken. Reply checks the result with BoltedJoint.Problem, notes any leftover text
 * as unused, and serialises the plan with the encoded arguments.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// Reads a bolted joint assembly drawing request said in words - plate, clamp, bolts, pitch and
/// title block - into the arguments of its plan, noting every value left at its default.
/// </summary>
public static class BoltedJointRequest
{
    public const string ScopeName = "螺栓连接装配图";

    /// <summary>
    /// Every regex here runs with this timeout, so a slow match throws RegexMatchTimeoutException
    /// instead of running on.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // A dimension is W×H×T, the third value optional.
    private const string Num3 =
        @"(?<a>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<b>\d+(?:\.\d+)?)(?:\s*[×xX*]\s*(?<c>\d+(?:\.\d+)?))?";
    // The optional word between a term and its value.
    private const string Is = @"\s*(?:为|=|＝|:|：|是|取)?\s*";

    // The material in brackets after a dimension - 110×20×60 (45).
    private const string Mat =
        @"(?:\s*\(\s*(?:材料\s*[:：]?\s*)?(?<m>[A-Za-z0-9][A-Za-z0-9\-]*)\s*钢?\s*\))?";

    private static bool Has(string text, string pattern)
        => Regex.IsMatch(text, pattern, Options, Limit);

    private static double Num(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Prints at most three decimals and drops trailing zeros: 12.0 prints as 12 and 10.25 as
    /// 10.25.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    public static bool Wants(string? text)
    {
        // Null, empty or longer-than-600 text is rejected before any regex runs. After that, a
        // term from each of the two keyword groups must appear.
        if (text is not { Length: > 0 and <= 600 }) return false;
        if (!Has(text, "螺栓连接|压紧装置") || !Has(text, "装配图|底板|压板")) return false;
        // a bolted joint with another drawing's words is a specialised one rather than the assembly
        return !Has(text, "修改|改成|改为|已有|现有|三维|3D|双头螺柱|螺钉连接");
    }

    /// <summary>
    /// A conversation with no user turn has nothing to build from.
    /// </summary>
    public static bool Wants(IReadOnlyList<PlanningMessage> messages) => Wants(Latest(messages));

    private static string? Latest(IReadOnlyList<PlanningMessage> messages)
        => messages.LastOrDefault(m => m.Role == "user")?.Content;

    /// <summary>
    /// The words under the keyword: the plate and the clamp each W×H×T (with the material in brackets
    /// after the dimension when one is said), the bolts as a count and thread, the pitch, the washers
    /// and nuts each named alone, and the title block's code and name. Every value not said is noted
    /// with the default it takes; what is left over is returned as remaining text.
    /// </summary>
    public static (
        BoltedJointArguments Arguments,
        List<string> Source,
        string? RemainingText
    )? Read(string? text)
    {
        if (!Wants(text))
            return null;
        // The positional defaults; defaults keeps this untouched copy, so the default notes still
        // quote the original values after d has been changed.
        var d = new BoltedJointArguments(130, 20, 60, 105, 12, 50, 70, 10, 2, "Q235", "45", "压紧装置", "CA-007", null);
        var defaults = d;
        var source = new List<string>();
        var r = new Reader(text!.Replace("（", "(").Replace("）", ")"));

        // Traced: 底板110×20×60 (45) gives length 110, thickness 60, width 20 and material 45, while
        // 底板110×20 gives thickness 20 with no width or material.
        static (double length, double thickness, double? width, string? material)? part(string word, Reader r)
        {
            // With a third value the middle one is the width.
            var m = r.Take(
                word
                    + @"(?:尺寸)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<a>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<b>\d+(?:\.\d+)?)(?:\s*[×xX*]\s*(?<c>\d+(?:\.\d+)?))?"
                    + Mat
            );
            if (m is null)
                return null;

            var hasWidth = m.Groups["c"].Success;
            return (
                Num(m.Groups["a"]),
                Num(hasWidth ? m.Groups["c"] : m.Groups["b"]),
                hasWidth ? Num(m.Groups["b"]) : null,
                m.Groups["m"].Success ? m.Groups["m"].Value : null
            );
        }

        var plate = part("底板", r);
        var clamp = part("压板", r);
        // Keeps the count n and the thread d after M. A length after the thread and a following
        // standard number are consumed but not kept.
        var bolts = r.Take(
            @"(?<n>\d+)\s*(?:个|套|只|根|组)?\s*M(?<d>\d+(?:\.\d+)?)(?:\s*[×xX*]\s*\d+(?:\.\d+)?)?\s*(?:的)?(?:六角头)?螺栓(?:\s*(?:GB\s*/?\s*T\s*5782(?:-\d{4})?))?"
        );
        var pitch = r.Take(
            @"(?:螺栓)?(?:间距|中心距|孔距|距离)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)"
        );
        // The washer and nut phrases are only removed so they do not end up in the leftover text.
        // The lookbehind leaves a washer term directly after the spring term unmatched.
        _ = r.Take(@"(?:配|加|带|用)?\s*(?:GB\s*/?\s*T\s*97\.1(?:-\d{4})?\s*)?(?<!弹簧)(?:平)?垫圈");
        _ = r.Take(@"(?:配|加|带|用)?\s*(?:GB\s*/?\s*T\s*6170(?:-\d{4})?\s*)?(?:六角)?螺母");
        var code = r.Take(
            @"(?:图号|图样代号|代号)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>[A-Za-z0-9][A-Za-z0-9\-_.]*)"
        );
        var name = r.Take(@"(?:名称|图样名称)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>[^，,；;。\s]+)");
        _ = r.Take(@"压紧装置(?:的)?(?:装配图)?");
        _ = r.Take(@"螺栓连接(?:的)?(?:装配图)?|装配图");
        // Each filler word or run of punctuation becomes a comma, and Trim removes the commas at
        // the ends. Whatever remains is text that no pattern used.
        var rest = Regex.Replace(
            r.Rest,
            "请|帮我|绘制|画出|画|生成|一个|一张|一套|的|和|及|并|配|示例|样例|图纸|[\\s，,；;。.、：:()！!“”\"'·]+",
            "，",
            Options,
            Limit
        ).Trim('，');
        if (plate is not null)
        {
            d = d with
            {
                BaseLength = plate.Value.length,
                BaseThickness = plate.Value.thickness,
                BaseWidth = plate.Value.width ?? d.BaseWidth,
                BaseMaterial = plate.Value.material ?? d.BaseMaterial,
            };
            if (plate.Value.material is null)
                source.Add("底板材料未给，按 " + d.BaseMaterial);
        }
        else
        {
            source.Add(
                $"底板未给尺寸，按 {N(defaults.BaseLength)}×{N(defaults.BaseThickness)}（{defaults.BaseMaterial}）"
            );
        }
        if (clamp is not null)
        {
            d = d with
            {
                ClampLength = clamp.Value.length,
                ClampThickness = clamp.Value.thickness,
                ClampWidth = clamp.Value.width ?? d.ClampWidth,
                ClampMaterial = clamp.Value.material ?? d.ClampMaterial,
            };
            if (clamp.Value.material is null)
                source.Add("压板材料未给，按 " + d.ClampMaterial);
        }
        else
        {
            source.Add(
                $"压板未给尺寸，按 {N(defaults.ClampLength)}×{N(defaults.ClampThickness)}（{defaults.ClampMaterial}）"
            );
        }
        // Noted when either part lacks a third value, even if the other part gave one.
        if (plate?.width is null || clamp?.width is null)
            source.Add(
                $"板宽（垂直纸面）未给，明细表重量按底板宽 {N(d.BaseWidth)}、压板宽 {N(d.ClampWidth)} 计算"
            );
        if (bolts is not null)
        {
            d = d with { Thread = Num(bolts.Groups["d"]) };
            // A count other than 2 only adds a note; the count read is never written into the
            // arguments.
            if ((int)Num(bolts.Groups["n"]) != 2)
                source.Add("目前只画两个螺栓的连接，已按 2 个画");
        }
        else
        {
            source.Add($"螺栓未给规格，按 2 个 M{N(defaults.Thread)}");
        }
        if (pitch is not null)
            d = d with { Pitch = Num(pitch.Groups["v"]) };
        else
            source.Add($"螺栓间距未给，按 {N(d.Pitch)}");
        // An unsaid code becomes an empty string, replacing the default code, while an unsaid name
        // keeps the default name.
        var changed = d with { Code = code?.Groups["v"].Value ?? "", Name = name?.Groups["v"].Value ?? defaults.Name };
        if (code is null)
            source.Add("未给图号，标题栏图号留空");
        return (changed,
            source,
            rest.Length > 0 ? rest : null);
    }

    public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages, List<string> notes)
    {
        // Read gives null when Wants fails or there is no user turn, and that leads to a refusal
        // with no plan.
        if (Read(Latest(messages)) is not { } read)
            return new PlanningReply(PlanningReplyKind.Refusal, "没有读出螺栓连接装配图的参数，尚未绘图。", null);
        var (arguments, source, rest) = read;
        var problem = BoltedJoint.Problem(arguments);
        if (problem is not null)
            return new PlanningReply(PlanningReplyKind.Refusal, "螺栓连接装配图：" + problem + "。尚未绘图。", null);
        if (rest is not null)
            source.Add("这些内容装配图暂不支持，未采用：" + rest);
        // Notes are added only after Problem passes, so a refusal leaves the caller's list
        // unchanged.
        notes.AddRange(source);
        var plan = JsonSerializer.Serialize(new
        {
            steps = new[]
            {
                new { toolId = "drawing.assembly.bolted", arguments = BoltedJoint.Encode(arguments) },
            },
        });
        var summary =
            $"已按句中参数出图：底板 {N(arguments.BaseLength)}×{N(arguments.BaseThickness)}（{arguments.BaseMaterial}），压板 {N(arguments.ClampLength)}×{N(arguments.ClampThickness)}（{arguments.ClampMaterial}），2 个 M{N(arguments.Thread)} 螺栓间距 {N(arguments.Pitch)}，GB/T 97.1 垫圈、GB/T 6170 螺母，螺栓长度按 GB/T 5782 选取。";
        return new PlanningReply(PlanningReplyKind.Plan, summary.Length > 2000 ? summary[..2000] : summary, plan);
    }

    private sealed class Reader(string text)
    {
        public string Rest = text;

        /// <summary>
        /// Each match is cut out and replaced by a comma, so later patterns cannot join text across
        /// the removed span. Because of this, the order of the Take calls decides which pattern
        /// gets a shared word such as the bolt term.
        /// </summary>
        public Match? Take(string pattern)
        {
            var m = Regex.Match(Rest, pattern, Options, Limit);
            if (!m.Success)
                return null;

            Rest = Rest[..m.Index] + "，" + Rest[(m.Index + m.Length)..];
            return m;
        }
    }
}
