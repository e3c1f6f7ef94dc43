/*
 * Turns one sentence about a bent sheet part into BendDrawingArguments, then wraps them as a
 * one-step drawing plan. Read filters the text first, then ReadAll has a PartSentence scope take
 * each phrase it recognises. The result is null unless scope.Done() succeeds and the arguments
 * pass the tool's encode, decode and validate checks. Wants and Reply both run Read on the latest
 * user message. A sentence is therefore either fully read or declined.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static class BendPartRequest
{
    public const string ScopeName = "钣金零件出图";

    public sealed record Reading(BendDrawingArguments Drawing, IReadOnlyList<string> Assumed, string Summary);

    public static bool Wants(string text) => Read(text) is not null;
    public static bool Wants(IReadOnlyList<PlanningMessage> messages) => Wants(Latest(messages));

    private static string? Latest(IReadOnlyList<PlanningMessage> messages) =>
        messages.LastOrDefault(m => m.Role == "user")?.Content;

    public static Reading? Read(string? text)
    {
        // Text that is empty, longer than 600 characters, lacks a sheet-metal or U/L/Z shape word,
        // or mentions edits, 3D, assembly, fasteners or similar is declined before any parsing.
        if (text is null or { Length: 0 } or { Length: > 600 } ||
            !PartSentence.Has(text, "钣金|折弯|[ULZ]\\s*[形型]\\s*(?:支架|件|槽|板)") ||
            PartSentence.Has(text, "修改|改成|改为|已有|现有|三维|3D|装配|焊接|螺栓|螺母|明细|球标|标准件|展开图?不要"))
            return null;
        // Only the listed exception types, such as regex timeouts or numeric overflow, become a
        // decline. Any other exception still propagates.
        try { return ReadAll(text); }
        catch (Exception error) when (error is ArgumentException or FormatException
            or OverflowException or RegexMatchTimeoutException or InvalidOperationException) { return null; }
    }

    private static Reading? ReadAll(string text)
    {
        var (paper, scale, orientation) = ShaftDesignRequest.ReadSheet(text);
        var scope = new PartSentence(text);
        // Hole phrase: an optional face or "第k段", a count n, a diameter d, and an optional grid of
        // per-row count, row count and row pitch.
        var holes = scope.Take(@"(?<face>底面|底边|中间段|第(?<k>\d)段|左侧|右侧)?\s*(?<n>\d+)\s*[×xX]\s*[ØΦφ⌀]?\s*(?<d>\d+(?:\.\d+)?)\s*(?:的)?(?:通)?孔(?:\s*\(\s*每排\s*(?<per>\d+)\s*个\s*[,，、]?\s*共\s*(?<rows>\d+)\s*排(?:\s*[,，、]?\s*排距\s*(?<p>\d+(?:\.\d+)?))?\s*\))?");
        // Leg lengths are two to five numbers joined by slashes, optionally followed by a bend
        // direction.
        var legs = scope.Take(@"(?:[一二三四五两\d]\s*段)?\s*(?:长度?|尺寸|各段)?\s*(?<legs>\d+(?:\.\d+)?(?:\s*[/／]\s*\d+(?:\.\d+)?){1,4})\s*(?:mm)?\s*(?<dir>同向|反向|交替)?\s*(?:折弯)?");
        var thick = scope.Take(@"(?:板厚|厚度|厚)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)");
        var width = scope.Take(@"(?:板宽|宽度|宽)\s*(?:为|=|＝|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)");
        var internalRadius = scope.Take(@"(?:折弯)?(?:内半径|内圆角半径|内圆角|折弯半径)\s*(?:为|=|＝|:|：|是|取)?\s*R?\s*(?<v>\d+(?:\.\d+)?)");
        var metadata = scope.Title();
        var profile = scope.Take(@"(?:钣金)?\s*(?<shape>[ULZ])\s*[形型]\s*(?<what>支架|折弯件|件|槽|板)?");
        scope.Take("钣金(?:件)?|折弯件");
        scope.Sheet();
        // Leg lengths are mandatory, and no unrecognised text may remain.
        if (!scope.Done() || legs is null) return null;
        var assumed = new List<string>();

        // For example, "50/30/50" yields legLengths [50, 30, 50].
        var legLengths = Regex.Matches(legs.Groups["legs"].Value, @"\d+(?:\.\d+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, PartSentence.Limit)
            .Select(m => PartSentence.Value(m.Groups[0])).ToArray();
        var profileKind = profile?.Groups["shape"].Value.ToUpperInvariant();
        // U and Z need exactly three legs and L exactly two. Without a shape word, any leg count
        // is accepted here.
        if (profileKind == "U" && legLengths.Length != 3 || profileKind == "Z" && legLengths.Length != 3 ||
            profileKind == "L" && legLengths.Length != 2) return null;

        var direction = legs.Groups["dir"].Value;
        // Both 反向 and 交替 mean alternating. A Z shape alternates when no direction is given.
        var alternate = direction is "反向" or "交替" || (direction.Length == 0 && profileKind == "Z");
        if (direction.Length == 0 && profileKind is null && legLengths.Length > 2) assumed.Add("未说折弯方向，按同向折弯画");
        // There is one entry per bend, which is one fewer than the leg count. When alternating,
        // odd-indexed bends go down: four legs give up, down, up.
        var directions = Enumerable.Range(0, legLengths.Length - 1).Select(i => alternate && i % 2 == 1 ? "down" : "up").ToArray();

        BendHole[]? bendHoles = null;
        if (holes is not null)
        {
            var count = (int)PartSentence.Value(holes.Groups["n"]);
            // With no grid, all holes form one row. "6×Ø8孔(每排3个,共2排)" passes because 3×2 = 6; a
            // mismatched product declines.
            var columns = holes.Groups["per"].Success ? (int)PartSentence.Value(holes.Groups["per"]) : count;
            var rows = holes.Groups["rows"].Success ? (int)PartSentence.Value(holes.Groups["rows"]) : 1;
            if (columns * rows != count) return null;
            var face = holes.Groups["face"].Value;
            // Sections are 1-based leg numbers. A middle face on three legs maps to (3+1)/2 = 2.
            // Section 0 means no face was named.
            var section = face switch
            {
                "底面" or "底边" or "中间段" when legLengths.Length % 2 == 1 => (legLengths.Length + 1) / 2,
                "底面" or "底边" or "中间段" => 1,
                "左侧" => 1,
                "右侧" => legLengths.Length,
                _ when holes.Groups["k"].Success => (int)PartSentence.Value(holes.Groups["k"]),
                _ => 0,
            };
            // For example, "第5段" on a three-leg part declines.
            if (section > legLengths.Length) return null;
            bendHoles = [new(section, PartSentence.Value(holes.Groups["d"]), columns, Rows: rows,
                Pitch: holes.Groups["p"].Success ? PartSentence.Value(holes.Groups["p"]) : null)];
        }

        var material = metadata.Material ?? "Q235";
        if (metadata.Material is null) assumed.Add("未给材料，按 Q235");
        var drawingName = metadata.Name ?? (profile is null ? "钣金件" : profileKind + "形" + (profile.Groups["what"].Success ? profile.Groups["what"].Value : "件"));
        var stored = PartSentenceEdit.Store("sentence-bend", text);
        var arguments = new BendDrawingArguments(legLengths, directions,
            InnerRadius: internalRadius is null ? null : PartSentence.Value(internalRadius.Groups["v"]),
            Thickness: thick is null ? null : PartSentence.Value(thick.Groups["v"]),
            Width: width is null ? null : PartSentence.Value(width.Groups["v"]), Name: drawingName,
            Material: material, Paper: paper, Scale: scale, Orientation: orientation,
            Title: PartSentence.Code(metadata.DwgNo), Holes: bendHoles, Design: stored);
        // The round trip through Encode and Decode, followed by Validate, means only arguments the
        // tool accepts produce a Reading.
        if (!BendDrawingTools.Decode(BendDrawingTools.Encode(arguments), out var checkedDrawing).Valid || checkedDrawing is null ||
            !BendDrawingTools.Validate(checkedDrawing, out _).Valid) return null;
        // Example summary: "U形支架：50/30/50，板厚 2，Q235". The hole total shown is N × Rows.
        var summary = drawingName + "：" + string.Join("/", legLengths.Select(PartSentence.N)) +
            (thick is null ? "" : "，板厚 " + PartSentence.N(PartSentence.Value(thick.Groups["v"]))) +
            (width is null ? "" : "，宽 " + PartSentence.N(PartSentence.Value(width.Groups["v"]))) +
            (bendHoles is null ? "" : $"，{bendHoles[0].N * bendHoles[0].Rows}×Ø{PartSentence.N(bendHoles[0].D)} 孔") + "，" + material;
        return new Reading(arguments, assumed, summary);
    }

    public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages, List<string> notes)
    {
        if (Read(Latest(messages)) is not { } reading)
            return new(PlanningReplyKind.Refusal, "这句钣金描述没有全部读懂，尚未绘图。请换一种说法重试。", null);
        // This appends to the caller's list, so assumptions reach the reply notes only when a plan
        // is made.
        notes.AddRange(reading.Assumed);
        var plan = JsonSerializer.Serialize(new
        {
            steps = new[] { new { toolId = "drawing.bend.create", arguments = BendDrawingTools.Encode(reading.Drawing) } },
        });
        return new(PlanningReplyKind.Plan, "已按句中参数出图：" + reading.Summary + "。", plan);
    }
}
