/*
 * Keeps hand-edited dimensions of shaft, sleeve and flange parts as PartOverride entries, lays
 * them back over rule-drawn segments, and builds chat replies that drop them. Keys links
 * everything: Record and Apply both need its length to equal the segment count, so keys[i] names
 * segment i. Record compares segments before and after an edit and stores each change under its
 * key. Apply runs after a redraw, restores the stored values, and drops and explains any that no
 * longer fit. Wants detects a reset request, and Reply turns it into a single update step whose
 * design has the chosen overrides removed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>手动修改的尺寸与它的恢复在一个文件里。
///
/// 手改的尺寸记在零件设计里（<see cref="PartOverride"/>）；按规则重新画图时把之前的手改套回来，说“按规则重算”时再把手改去掉。</summary>
public static class DesignOverrides
{
    public const string ResetScope = "按规则恢复尺寸";

    private const RegexOptions Options = RegexOptions.CultureInvariant;

    /// <summary>
    /// Values are shown with at most three decimals in invariant culture: 12.3456 prints as
    /// "12.346" and 20.0 as "20".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any field other than d or l is named as the bore, in the same way Apply treats it as Bore.
    /// </summary>
    private static string FieldName(string field) => field switch
    {
        "d" => "直径",
        "l" => "长度",
        _ => "内径",
    };

    /// <summary>
    /// Overrides are only recorded or counted when both checks on the design return null.
    /// </summary>
    private static bool Designed(PartDesign? design) => design is not null
        && PartSentenceEdit.Text(design) is null && PartDesigns.Problem(design) is null;

    /// <summary>每一段按什么名字记。阶梯轴段用规则里的角色加同一角色内的序号，段名去掉括号说明和轴承号；套筒和凸缘按固定的段名记。
    /// 按角色而不是段号记，规则变化时手改的尺寸不会记到别的段上。</summary>
    public static (string Key, string Label)[]? Keys(PartDesign design)
    {
        try
        {
            // Sleeves and flanges have fixed keys. Other kinds get null, so Record leaves them
            // unchanged and Apply drops their overrides.
            return design.Kind switch
            {
                "gearbox-shaft" => Gear(),
                "gearbox-sleeve" => [("seg#1", "套筒")],
                "bearing-cap-flange" => [("seg#1", "凸缘"), ("seg#2", "配合段"), ("seg#3", "插入段")],
                _ => null,
            };
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or JsonException) { return null; }

        (string, string)[]? Gear()
        {
            // The shaft is designed again from its stored request to get the segment list. A
            // request that cannot be read gives null.
            if (ShaftDesignRequest.Stored(design, out _) is not { } request) return null;
            var shaft = ShaftDesigner.Design(request);
            // The counter is per role, so a role that appears twice yields Role#1 and then Role#2.
            var seen = new Dictionary<ShaftSegmentRole, int>();
            var keys = shaft.Segments.Select(g =>
            {
                seen[g.Role] = seen.GetValueOrDefault(g.Role) + 1;
                // Parenthesised notes in both bracket styles are removed, along with any 4–5 digit
                // number. "左轴承 6208（定位）" becomes "左轴承", which then gains 位.
                string label = Regex.Replace(g.Purpose, "（.*?）|\\(.*?\\)|\\s*\\d{4,5}\\b", "",
                    RegexOptions.CultureInvariant, Limit).Trim();
                return ($"{g.Role}#{seen[g.Role]}", label.EndsWith("轴承", StringComparison.Ordinal) ? label + "位" : label);
            }).ToArray();
            // Numbering happens before the reversal, so each Role#n stays with the same segment
            // while the whole list flips to the drawn order.
            return (request.Intermediate ? request.PinionLeft : request.ExtensionRight) ? keys.Reverse().ToArray() : keys;
        }
    }

    /// <summary>比较修改前后每一段的直径、长度和内径，变了的记成手改；同一段的同一尺寸只留最后一次。</summary>
    public static PartDesign Record(PartDesign design, IReadOnlyList<RevolveSegment> before,
        IReadOnlyList<RevolveSegment> after)
    {
        // On any mismatch the design is returned as it is, and nothing is recorded.
        if (!Designed(design) || before.Count != after.Count) return design;
        var keys = Keys(design);
        if (keys is null || keys.Length != before.Count) return design;
        var overrides = design.Overrides?.ToList() ?? [];
        bool changed = false;
        for (int i = 0; i < before.Count; i++)
        {
            foreach (var (field, had, now) in new[]
                     { ("d", before[i].D, after[i].D), ("l", before[i].L, after[i].L), ("bore", before[i].Bore, after[i].Bore) })
            {
                // Differences up to 1e-7 count as rounding noise, not as edits.
                if (Math.Abs(had - now) <= 1e-7) continue;
                // An older entry for the same key and field is removed first, so only the latest
                // value survives and it goes to the end.
                overrides.RemoveAll(o => o.Key == keys[i].Key && o.Field == field);
                overrides.Add(new PartOverride(keys[i].Key, field, now, keys[i].Label));
                changed = true;
            }
        }
        return changed ? design with { Overrides = [.. overrides] } : design;
    }

    /// <summary>把之前手改的尺寸套回按规则画出的段上。段数对不上时全部取消；新的结构里没有的段、与轴承内径或新的尺寸不相容的手改逐条取消并说明，其余保留。</summary>
    public static RevolveDrawingArguments Apply(PartDesign design, RevolveDrawingArguments drawn,
        List<string>? notes)
    {
        var overrides = design.Overrides;
        // Without overrides the segments stay as drawn, and only the design is attached.
        if (overrides is not { Length: > 0 }) return drawn with { Design = design };
        var keys = Keys(design);
        // A count mismatch drops every override at once with a single note, instead of checking
        // them one by one.
        if (keys is null || keys.Length != drawn.Segments.Length)
        {
            notes?.Add("之前手改的尺寸对应不上新的结构，已全部按规则重算");
            return drawn with { Design = design with { Overrides = [] } };
        }
        var segments = drawn.Segments.ToArray();
        var kept = new List<PartOverride>();
        var words = new List<string>();
        foreach (var o in overrides)
        {
            // Overrides are found by key, not by stored index, so they follow their segment's role
            // even if its position changed.
            int i = Array.FindIndex(keys, k => k.Key == o.Key);
            string name = (o.Label ?? "该段") + FieldName(o.Field);
            if (i < 0) { notes?.Add($"{name}原手改为 {N(o.Value)}，新的结构里没有这一段，手改值已取消"); continue; }
            // The rule value is captured before any change so the notes can quote it.
            double now = o.Field switch { "d" => segments[i].D, "l" => segments[i].L, _ => segments[i].Bore };
            // 轴承位的直径须与轴承内径一致，手改的值对不上就按规则的。
            if (design.Kind == "gearbox-shaft" && o.Key.StartsWith("BearingSeat#", StringComparison.Ordinal)
                && o.Field == "d" && Math.Abs(now - o.Value) > 1e-7)
            { notes?.Add($"第{i + 1}段（{name}）原手改为 Ø{N(o.Value)}，须与轴承内径一致，按 Ø{N(now)} 画，手改值已取消"); continue; }
            // Checks use the segment as updated so far, so an earlier d override affects a later
            // bore check. The test !(Value > 0) also rejects NaN. For example, with D 40, a bore
            // of 40 is refused.
            if (!(o.Value > 0) || (o.Field == "bore" && o.Value >= segments[i].D)
                || (o.Field == "d" && segments[i].Bore > 0 && o.Value <= segments[i].Bore))
            { notes?.Add($"第{i + 1}段（{name}）原手改为 {N(o.Value)}，与新的尺寸不相容，按规则值 {N(now)} 画，手改值已取消"); continue; }
            segments[i] = o.Field switch
            {
                "d" => segments[i] with { D = o.Value },
                "l" => segments[i] with { L = o.Value },
                _ => segments[i] with { Bore = o.Value },
            };
            // Only applied overrides are carried into the new design; refused ones are gone for
            // good.
            kept.Add(o);
            words.Add($"第{i + 1}段（{name}）{N(o.Value)}");
        }
        if (words.Count > 0) notes?.Add("已保留你手改的：" + string.Join("、", words) + "（要恢复规则值可说“按规则重算”）");
        return drawn with { Segments = segments, Design = design with { Overrides = [.. kept] } };
    }

    /// <summary>“按规则重算 / 恢复默认尺寸 / 取消手改”这类说法，最长 120 字。</summary>
    public static bool WantsReset(string? text)
        => text is { Length: > 0 and <= 120 } && Regex.IsMatch(text, ResetWords,
            RegexOptions.CultureInvariant, Limit);

    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// The pattern is not anchored, so a reset phrase anywhere in the message counts, as in
    /// "请按规则重算一下".
    /// </summary>
    private const string ResetWords =
        "(?:按|照)(?:规则|设计|设计条件|计算)?(?:重新计算|重新算|重算|计算|算)|恢复(?:成|为|到)?(?:默认|规则|原来的?|设计|计算)(?:的)?(?:尺寸|值|数)?|取消(?:手改|手工修改|手动修改)|(?:去掉|清除)(?:手改|手工修改|手动修改)";

    private static PartDesign? DesignOf(ParametricPartSnapshot part)
    {
        try
        {
            // Only revolve parts with an object-valued design property are read. Malformed JSON
            // yields null.
            if (part.Kind == "revolve" && part.Parameters.TryGetProperty("design", out var d) && d.ValueKind == JsonValueKind.Object)
                return JsonSerializer.Deserialize<PartDesign>(d, GeometryArguments.Options);
        }
        catch (JsonException) { }
        return null;
    }
    private static bool HasKept(ParametricPartSnapshot part) => DesignOf(part) is { Overrides.Length: > 0 } d && Designed(d);

    /// <summary>
    /// No user message gives null, which WantsReset treats as no request.
    /// </summary>
    private static string? Latest(IReadOnlyList<PlanningMessage> messages)
        => messages.LastOrDefault(m => m.Role == "user")?.Content;

    /// <summary>最后一句用户消息要求按规则恢复尺寸，且图里有记着手改的零件。</summary>
    public static bool Wants(IReadOnlyList<PlanningMessage> messages, IReadOnlyList<ParametricPartSnapshot> parts)
    {
        if (parts is not { Count: > 0 }) return false;
        return WantsReset(Latest(messages)) && parts.Any(HasKept);
    }

    /// <summary>把手改过尺寸的零件交给绘图按规则重画：先取选中的零件，其次最后一句提到名字的，否则最后一个；说出“第几段”时只去掉那一段的手改。</summary>
    public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages,
        IReadOnlyList<ParametricPartSnapshot> parts, List<string> notes)
    {
        string words = Latest(messages) ?? "";
        var named = parts.Where(HasKept).ToArray();
        if (named.Length == 0)
            return new(PlanningReplyKind.Refusal, "图里的零件没有手改过的尺寸，已经是按规则算的，原图未修改。");
        // The part is chosen in this order: a selected one, then the last whose name appears in
        // the message, then the last in the list.
        var part = (named.FirstOrDefault(p => p.Selected) is { } sel ? sel
            : named.LastOrDefault(p => words.Contains(p.Name, StringComparison.Ordinal))
            ?? named[^1]);
        if (!part.Editable) return new(PlanningReplyKind.Refusal, (part.Reason ?? "这个零件的状态不能安全修改") + "，原图未修改。");
        if (named.Length > 1 && !part.Selected && !words.Contains(part.Name, StringComparison.Ordinal))
            notes.Add("图上有几个零件手改过尺寸，没指明哪个，按最后画的“" + part.Name + "”恢复；要改别的可以先选中它");
        // HasKept already deserialized this design with overrides, so neither value is null here.
        var design = DesignOf(part)!;
        // If keys cannot be rebuilt, the list is empty and any segment number is refused.
        var keys = Keys(design) ?? [];
        var all = design.Overrides!;
        // 说出哪一段时只丢那一段记下的手改，其余的留着；没说的话全部丢掉。
        var m = Regex.Match(words, "第\\s*(?<k>\\d+|[一二三四五六七八九十])\\s*段", RegexOptions.CultureInvariant, Limit);
        IEnumerable<PartOverride> dropping = all;
        if (m.Success)
        {
            string word = m.Groups["k"].Value;
            // Only single Chinese numerals from 一 to 十 are mapped. "第十一段" does not match the
            // pattern, so every override is dropped.
            int k = word switch { "一" => 1, "二" => 2, "三" => 3, "四" => 4, "五" => 5, "六" => 6, "七" => 7, "八" => 8, "九" => 9, "十" => 10, _ => int.TryParse(PartSentence.AsciiDigits(word), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0 };
            // k is 1-based and counts in the key order used by Apply and Record.
            if (k < 1 || k > keys.Length) return new(PlanningReplyKind.Refusal, $"“{part.Name}”没有第{word}段，原图未修改。");
            dropping = all.Where(o => o.Key == keys[k - 1].Key).ToArray();
            if (!dropping.Any()) return new(PlanningReplyKind.Refusal, $"第{k}段没有手改过的尺寸，已经是按规则算的，原图未修改。");
        }
        // Record equality is used, so identical duplicate entries are all dropped together.
        var drop = dropping.ToHashSet();
        var kept = all.Where(o => !drop.Contains(o)).ToArray();
        // The restored list goes first, ahead of any ambiguity note added above.
        notes.Insert(0, "已按规则恢复：" + string.Join("、", drop.Select(o => $"{o.Label}{FieldName(o.Field)}（原手改 {N(o.Value)}）")));
        // The update carries the part id, the revision and state token read here, and the design
        // with only the kept overrides.
        var args = new Dictionary<string, object?>
        {
            ["targetId"] = part.Id, ["expectedRevision"] = part.Revision, ["stateToken"] = part.StateToken,
            ["design"] = design with { Overrides = kept },
        };
        string json = JsonSerializer.Serialize(new
        {
            steps = new[] { new { toolId = "drawing.part.update",
                arguments = JsonSerializer.SerializeToElement(args, GeometryArguments.Options) } },
        });
        return new(PlanningReplyKind.Plan, $"按规则恢复“{part.Name}”的手改尺寸。", json);
    }
}
