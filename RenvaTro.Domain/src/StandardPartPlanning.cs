/*
 * Reads which built-in standard parts a conversation asks for and writes the catalogue rules that
 * the planner receives. Each kind of part is one Group: the kinds that have their own planning
 * class (machine screws, socket-head screws, plain washers, the source hex bolts and the remaining
 * source parts) answer through that class, and the other catalogue families are matched here by
 * their standard number or part words, then narrowed by the size written in the text. Candidates
 * is the union over the groups the text names; an unknown or unlisted size gives no candidate
 * rather than a near one. SelectionProblem re-checks a planned catalogue id against that same
 * reading just before drawing.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>标准件目录的规划入口：候选规格、提示规则与选型复核。</summary>
public static class StandardPartPlanning
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>The enum of the narrowed insert schema holds at most this many ids, and so does a guide.</summary>
    private const int ListedCandidates = 24;

    /// <summary>
    /// One kind of standard part. Problem is null for kinds without their own planning class;
    /// Guide is null where the shared candidate guide is enough.
    /// </summary>
    private sealed record Group(
        Func<string, bool> Recognizes,
        Func<string, IReadOnlyList<BuiltInPart>> Candidates,
        Func<string, bool, string?>? Problem,
        Func<string, string>? Guide,
        Func<BuiltInPart, string, bool> Owns);

    /// <summary>
    /// 弹簧垫圈 and 止动垫圈 belong to the remaining source parts, so they are blanked out before
    /// the plain-washer planner reads the text.
    /// </summary>
    private static string WasherText(string text) => Regex.Replace(text, "弹簧垫圈|止动垫圈|弹垫", "", Options, Timeout);

    private static readonly Group[] Groups =
    [
        new(MachineScrewPlanning.Recognizes, MachineScrewPlanning.Candidates, MachineScrewPlanning.Problem, MachineScrewPlanning.Guide,
            (part, _) => part is BuiltInMachineScrewPart),
        new(SocketHeadScrewPlanning.Recognizes, SocketHeadScrewPlanning.Candidates, SocketHeadScrewPlanning.Problem, null,
            (part, _) => part is BuiltInSocketHeadScrewPart),
        new(text => PlainWasherPlanning.Recognizes(WasherText(text)), text => PlainWasherPlanning.Candidates(WasherText(text)),
            (text, size) => PlainWasherPlanning.Problem(WasherText(text), size), text => PlainWasherPlanning.Guide(WasherText(text)),
            (part, _) => part is BuiltInPlainWasherPart),
        new(BuiltInSourceHexBolts.Recognizes, BuiltInSourceHexBolts.Candidates, BuiltInSourceHexBolts.Problem, null,
            (part, _) => BuiltInSourceHexBolts.Families.Any(f => f.Id == part.FamilyId)),
        new(BuiltInRemainingSourceParts.Recognizes, text => BuiltInRemainingSourceParts.Candidates(text), BuiltInRemainingSourceParts.Problem, null,
            (part, _) => part is BuiltInRemainingSourcePart),
        Generic(@"(?<!圆|内六角|开槽)螺母|GB\s*[/／]?\s*T\s*(?:6170|6171|6172\s*\.\s*1|6175)(?![\d.])", NutFamilies),
        Generic(@"圆螺母|GB\s*[/／]?\s*T\s*812(?![\d.])", _ => [BuiltInRoundNuts.Family]),
        Generic(@"O\s*[形型]?\s*(?:橡胶)?\s*(?:密封)?圈|密封圈|GB\s*[/／]?\s*T\s*3452\s*\.\s*1", _ => [BuiltInORings.Family]),
        Generic(@"圆锥销|GB\s*[/／]?\s*T\s*117(?![\d.])", _ => [Family(BuiltInStraightPins.TaperPinFamilyId)]),
        Generic(@"(?<!弹性)圆柱销|GB\s*[/／]?\s*T\s*119\s*\.\s*1", _ => [Family(BuiltInStraightPins.CylindricalPinFamilyId)]),
        Generic(@"弹性(?:圆柱)?销|弹簧销|GB\s*[/／]?\s*T\s*879\s*\.\s*1", _ => [BuiltInSlottedSpringPins.Family]),
        Generic(@"平键|GB\s*[/／]?\s*T\s*1096(?![\d.])", _ => [BuiltInParallelKeys.Family]),
        Generic(@"深沟球轴承|轴承|GB\s*[/／]?\s*T\s*276(?![\d.])", _ => [BuiltInDeepGrooveBearings.Family]),
        // GB/T 5782 is the original hand-checked bolt table; the source hex bolt families above
        // take a request first when they recognise it.
        Generic(@"(?<!内六角|双头)螺栓|GB\s*[/／]?\s*T\s*5782(?![\d.])", text => BuiltInSourceHexBolts.Recognizes(text) ? [] : [Family(BuiltInStandardParts.HexBoltFamilyId)]),
    ];

    private static BuiltInPartFamily Family(string id) =>
        BuiltInStandardParts.FindFamily(id) ?? throw new InvalidOperationException("内置标准件目录缺少系列：" + id);

    /// <summary>
    /// 薄, 2型 and 细牙 each pick their own nut series; without them both type-1 series are
    /// offered and the pitch in the size tells them apart.
    /// </summary>
    private static IReadOnlyList<BuiltInPartFamily> NutFamilies(string text)
    {
        string[] ids = Match(text, "薄") ? [BuiltInHexNuts.ThinFamilyId]
            : Match(text, "2\\s*型") ? [BuiltInHexNuts.Type2FamilyId]
            : Match(text, "细牙") ? [BuiltInHexNuts.Type1FineFamilyId]
            : [BuiltInHexNuts.Type1FamilyId, BuiltInHexNuts.Type1FineFamilyId];
        return ids.Select(Family).ToArray();
    }

    /// <summary>A catalogue kind matched by its words and standard number, sized by the text.</summary>
    private static Group Generic(string pattern, Func<string, IReadOnlyList<BuiltInPartFamily>> families) => new(
        text => Match(text, pattern) && families(text).Count > 0,
        text => Match(text, pattern) ? Sized(families(text).SelectMany(f => f.Parts).ToArray(), text) : [],
        null, null,
        (part, text) => families(text).Any(f => f.Id == part.FamilyId));

    private static bool Match(string text, string pattern) => Regex.IsMatch(text, pattern, Options, Timeout);

    /// <summary>
    /// Drops spaces, Ø marks and the full-width or letter forms of ×, so "M8 × 60", "m8x60" and
    /// "M8×60" compare equal.
    /// </summary>
    private static string Normal(string text) =>
        Regex.Replace(text, @"\s|[ØøΦφ]", "", RegexOptions.CultureInvariant, Timeout).Replace('x', '×').Replace('X', '×').Replace('*', '×').ToUpperInvariant();

    /// <summary>
    /// The size written in a specification, without standard number, type letter, grade or
    /// bracketed detail: "M8 × 60" gives "M8×60", "GB/T 1096 A 10×8×40（…）" gives "10×8×40" and
    /// "6207（d35…）" gives "6207".
    /// </summary>
    private static string Head(string specification) => Normal(Regex.Match(
        Regex.Replace(specification.Split('（', '(')[0], @"GB\s*[/／]?\s*T\s*[\d.]+", "", Options, Timeout),
        @"M?\s*\d+(?:\.\d+)?(?:\s*[×xX*]\s*\d+(?:\.\d+)?)*", Options, Timeout).Value);

    /// <summary>
    /// Narrows parts to the size written in the text. A written specification wins; otherwise an M
    /// diameter keeps every part of that diameter. A size that matches nothing gives no part, and a
    /// text with no size keeps them all.
    /// </summary>
    private static IReadOnlyList<BuiltInPart> Sized(IReadOnlyList<BuiltInPart> parts, string text)
    {
        // Standard numbers such as GB/T 6170 or GB/T 276 are not sizes, so they are taken out first.
        text = Regex.Replace(text, @"GB\s*[/／]?\s*T\s*\d+(?:\s*\.\s*\d+)?(?:\s*[-—－]\s*(?:\d{4}|202x))?", " ", Options, Timeout);
        var normal = Normal(text);
        bool Written(string head) => head.Length > 0 &&
            Regex.IsMatch(normal, (char.IsDigit(head[0]) ? @"(?<![\d.])" : "") + Regex.Escape(head) + @"(?![\d.])", RegexOptions.CultureInvariant, Timeout);
        var exact = parts.Where(p => Written(Head(p.Specification))).ToArray();
        if (exact.Length > 0) return exact;
        var diameters = Regex.Matches(text, @"(?<![A-Za-z0-9])M\s*(\d+(?:\.\d+)?)(?![\d.])", Options, Timeout)
            .Select(m => "M" + double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString("0.###", CultureInfo.InvariantCulture)).Distinct().ToArray();
        if (diameters.Length > 0)
            return parts.Where(p => diameters.Any(d => Regex.IsMatch(Head(p.Specification), "^" + Regex.Escape(d) + @"(?![\d.])", RegexOptions.CultureInvariant, Timeout))).ToArray();
        // A written size that matched nothing, or a bearing code that did not, gives no part.
        return Match(text, @"\d\s*[×xX*]\s*\d") || parts.Any(p => p is BuiltInDeepGrooveBearingPart) && Match(text, @"(?<![\d.])\d{3,5}(?![\d.])") ? [] : parts;
    }

    private static string UserText(IReadOnlyList<PlanningMessage> messages) =>
        string.Join("\n", messages.Where(m => m.Role == "user").Select(m => m.Content));

    private static Group[] Named(string text) => Groups.Where(g => g.Recognizes(text)).ToArray();

    public static IReadOnlyList<BuiltInPart> Candidates(IReadOnlyList<PlanningMessage> messages) => Candidates(UserText(messages));

    public static IReadOnlyList<BuiltInPart> Candidates(string text) =>
        Named(text).SelectMany(g => g.Candidates(text)).DistinctBy(p => p.Id).ToArray();

    /// <summary>
    /// True when the request names at most one kind of standard part and at most one size, so one
    /// insert step can carry it out.
    /// </summary>
    public static bool IsSingleRequest(IReadOnlyList<PlanningMessage> messages)
    {
        var text = UserText(messages);
        var sizes = Regex.Matches(text, @"(?<![A-Za-z0-9])M\s*\d+(?:\.\d+)?(?:\s*[×xX*]\s*\d+(?:\.\d+)?){0,2}", Options, Timeout)
            .Select(m => Normal(m.Value)).Distinct().Count();
        return Named(text).Length <= 1 && sizes <= 1;
    }

    /// <summary>
    /// True when a catalogue family carries the standard number of the code, ignoring the year:
    /// "GB/T 6170-2015" is implemented by the family coded "GB/T 6170-202x".
    /// </summary>
    public static bool IsImplementedStandard(string code)
    {
        var number = Numbers(code).FirstOrDefault();
        return number is not null && BuiltInStandardParts.Families.Any(f => Numbers(f.StandardCode).Contains(number));

        // "GB/T 71/73/75-2018" yields 71, 73 and 75; the year after the hyphen is not read.
        static string[] Numbers(string value) => Regex.Matches(value.Split('-', '—', '－')[0], @"\d+(?:\s*\.\s*\d+)*", RegexOptions.CultureInvariant, Timeout)
            .Select(m => Regex.Replace(m.Value, @"\s", "")).ToArray();
    }

    /// <summary>
    /// Lists the ids the model may choose, each with its standard and size; a long list stops at
    /// the first 24 and asks for the size first.
    /// </summary>
    public static string CandidateGuide(IReadOnlyList<BuiltInPart> candidates)
    {
        if (candidates.Count == 0) return "本轮没有与要求一致的目录规格，不能用相近规格代替";
        var listed = string.Join("；", candidates.Take(ListedCandidates).Select(p =>
            $"{p.Id}={BuiltInStandardParts.FindFamily(p.FamilyId)?.StandardCode} {p.Specification}"));
        return candidates.Count > ListedCandidates
            ? $"本轮可选ID共{candidates.Count}个，先列{ListedCandidates}个：{listed}……规格不明确时先追问规格，不猜测"
            : $"本轮可选ID：{listed}";
    }

    /// <summary>Rules for one catalogue insert: the named kind's own guide or the candidate list.</summary>
    public static string Guide(IReadOnlyList<PlanningMessage> messages)
    {
        var text = UserText(messages);
        var named = Named(text);
        var rules = "标准件只能从内置目录按标准号、型式和规格精确选择，用standard.builtin.insert的目录ID插入，几何尺寸由目录决定，不写尺寸、不画自由图元代替；目录中没有的规格或标准说明缺口，不换成相近规格。";
        if (named.Length == 0) return rules + "用户未指明标准件型式和规格时先追问。";
        foreach (var group in named)
        {
            rules += group.Guide?.Invoke(text) ?? CandidateGuide(group.Candidates(text)) + "。";
            if (group.Guide is null && group.Problem?.Invoke(text, false) is { } problem) rules += problem;
        }
        return rules;
    }

    /// <summary>Rules for parts placed beside a designed drawing: ids and counts from this turn's candidates.</summary>
    public static string MultiGuide(IReadOnlyList<PlanningMessage> messages)
    {
        var candidates = Candidates(messages);
        return "配套标准件只能用内置目录ID，count为数量，尺寸由目录决定；同一种件写一项；" +
            (candidates.Count > 0 ? CandidateGuide(candidates) + "。" : "本轮没有可用的目录规格；用户要求配件时说明缺口，不画自由图元代替。");
    }

    /// <summary>
    /// Re-checks a planned catalogue id against the conversation: the id must exist, lie among the
    /// candidates the text names, and for a single request pass that kind's own checks.
    /// </summary>
    public static string? SelectionProblem(string partId, IReadOnlyList<PlanningMessage> messages)
    {
        if (BuiltInStandardParts.Find(partId) is not { } part)
            return "所选标准件ID不在内置目录中，不能用相近规格或自由图元代替";
        var text = UserText(messages);
        var single = IsSingleRequest(messages);
        if (part is BuiltInPlainWasherPart && single && PlainWasherPlanning.Recognizes(WasherText(text)))
            return PlainWasherPlanning.SelectionProblem(partId, WasherText(text));
        var candidates = Candidates(text);
        // An id kept from an earlier catalogue release matches the current part of the same
        // family and size.
        if (candidates.Count > 0 && !candidates.Any(p => p.Id == partId || p.FamilyId == part.FamilyId && Head(p.Specification) == Head(part.Specification)))
            return $"所选{BuiltInStandardParts.FindFamily(part.FamilyId)?.StandardCode} {part.Specification}与用户要求的标准件或规格不一致，不能自动替换";
        return single ? Named(text).FirstOrDefault(g => g.Owns(part, text))?.Problem?.Invoke(text, false) : null;
    }
}
