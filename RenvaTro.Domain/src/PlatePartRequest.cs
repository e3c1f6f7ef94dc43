/*
 * Turns one Chinese sentence about a flat plate into plate drawing arguments, a list of filled-in
 * assumptions and a one-line summary. Read screens the text, then parses it directly when a plate
 * noun is present, or first rewrites it through BeginnerSentence.Plate. ReadAll peels recognised
 * fragments off a PartSentence in a fixed order and builds hole groups, a slot, datums and
 * tolerances. It then validates the result with an encode/decode round trip. Reply parses the
 * latest user message and either refuses or emits a one-step plan for the drawing.plate.create
 * tool, adding the assumptions to the caller's notes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Linq;

namespace RenvaTro.Domain;

/// <summary>板 / 底板 / 垫板 / 连接件：不绑在轴段上的平板件。句中板、孔、槽、板厚都齐时直接出图。</summary>
public static class PlatePartRequest
{
    public const string ScopeName = "板件零件出图";

    private const string PlateWords = "安装板|连接板|底板|盖板|垫板|钢板|铁板|铝板|平板|矩形板|板件|支撑板|固定板";
    /// <summary>
    /// A match anywhere rejects the whole sentence before any parsing; the last alternative catches
    /// L- or U-shaped parts, written with either width of L.
    /// </summary>
    private const string NotPlate = "修改|改成|改为|已有|现有|三维|3D|装配|折弯|钣金|焊接|螺栓|螺母|明细|球标|配件|标准件|[LUＬ]\\s*[形型]";
    private const string Pitch = "(?:\\s*\\(\\s*(?:孔距|间距|中心距)\\s*(?<a>\\d+(?:\\.\\d+)?)(?:\\s*[×xX]\\s*(?<b>\\d+(?:\\.\\d+)?))?\\s*\\))?";

    public static bool Wants(string text) => Read(text) is not null;
    public static bool Wants(IReadOnlyList<PlanningMessage> messages) => Wants(Latest(messages));

    public static PlatePartRequest.Reading? Read(string? text)
    {
        // Empty text, text over 600 characters, or text containing a NotPlate term gives null, and
        // Wants relies on that same null.
        if (text is null || text.Length is > 600 or 0 || PartSentence.Has(text, NotPlate)) return null;
        // Parse failures, such as an unlisted thread size with no pitch written, surface as the
        // listed exceptions and become null.
        try
        {
            // A direct parse runs only when a plate noun is present. If it fails, the rewritten
            // beginner form is still tried, and its notes go ahead of the parser's own
            // assumptions.
            if (PartSentence.Has(text, PlateWords))
                if (ReadAll(text) is { } direct) return direct;
            return BeginnerSentence.Plate(text) is { } done
                && ReadAll(done.Text) is { } plate
                ? plate with { Assumed = done.Notes.Concat(plate.Assumed).ToArray() }
                : null;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or RegexMatchTimeoutException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Coarse pitch for M3 to M24 only. Any other diameter gives null, so for example M7 with no
    /// explicit pitch fails the read.
    /// </summary>
    private static double? Coarse(double d) => d switch { 3 => .5, 4 => .7, 5 => .8, 6 => 1, 8 => 1.25, 10 => 1.5, 12 => 1.75, 14 => 2, 16 => 2, 20 => 2.5, 24 => 3, _ => null };

    private static PlatePartRequest.Reading? ReadAll(string text)
    {
        // Sheet key, count and cell are read from the untouched text, before PartSentence starts
        // consuming it.
        var (secKey, secN, secCell) = ShaftDesignRequest.ReadSheet(text);
        var s = new PartSentence(text);
        // Each Take removes its match, which is why these loops end, and it makes order matter.
        // Tolerances go first because they contain hole words. Hole and slot patterns run before
        // the generic size pattern, which would otherwise claim fragments such as 40×10.
        var tol = new List<Match>();
        while (s.Take("(?<grp>沉孔|沉头孔|螺纹孔|螺孔|通孔|孔)?\\s*位置度\\s*[ØΦφ⌀]?\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*(?<refs>[A-Z](?:\\s*[A-Z]){0,2})(?![A-Za-z])") is { } t) tol.Add(t);
        var ld = new List<Match>();
        while (s.Take("(?<side>下|上|左|右|底|顶)(?:边|面|侧)?(?:为)?基准\\s*(?<l>[A-Z])(?![A-Za-z])") is { } b) ld.Add(b);
        double cd = 0;
        // Each hole kind is taken once, so at most one group per kind can be drawn.
        var counter = s.Take("(?<n>\\d+)\\s*[×xX]\\s*[ØΦφ⌀]?\\s*(?<d>\\d+(?:\\.\\d+)?)\\s*(?:的)?(?:沉孔|沉头孔|锪孔)\\s*[ØΦφ⌀]?\\s*(?<cd>\\d+(?:\\.\\d+)?)\\s*(?:深|×|x|X)\\s*(?<cdep>\\d+(?:\\.\\d+)?)(?:\\s*\\(\\s*(?:孔距|间距|中心距)\\s*(?<a>\\d+(?:\\.\\d+)?)(?:\\s*[×xX]\\s*(?<b>\\d+(?:\\.\\d+)?))?\\s*\\))?");
        var thr = s.Take("(?<n>\\d+)\\s*[×xX]\\s*M(?<d>\\d+(?:\\.\\d+)?)(?:\\s*[×xX]\\s*(?<p>\\d+(?:\\.\\d+)?))?\\s*(?:的)?(?:螺纹孔|螺孔)(?:\\s*\\(\\s*(?:孔距|间距|中心距)\\s*(?<a>\\d+(?:\\.\\d+)?)(?:\\s*[×xX]\\s*(?<b>\\d+(?:\\.\\d+)?))?\\s*\\))?");
        var through = s.Take("(?<n>\\d+)\\s*[×xX]\\s*[ØΦφ⌀]?\\s*(?<d>\\d+(?:\\.\\d+)?)\\s*(?:的)?(?:通孔|光孔|孔)(?:\\s*\\(\\s*(?:孔距|间距|中心距)\\s*(?<a>\\d+(?:\\.\\d+)?)(?:\\s*[×xX]\\s*(?<b>\\d+(?:\\.\\d+)?))?\\s*\\))?");
        var slot = s.Take("(?:腰形孔|腰孔|长圆孔|长圆槽|腰形槽)\\s*(?<l>\\d+(?:\\.\\d+)?)\\s*[×xX]\\s*(?<w>\\d+(?:\\.\\d+)?)(?:\\s*\\(\\s*(?:中心)?距(?<edge>上|下)边\\s*(?<e>\\d+(?:\\.\\d+)?)\\s*\\))?");
        var thick = s.Take("(?:板厚|厚度|厚)\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<v>\\d+(?:\\.\\d+)?)");
        var round = s.Take("(?:四角|四个角|四周|圆角|倒圆)\\s*(?:倒圆|圆角)?\\s*R\\s*(?<v>\\d+(?:\\.\\d+)?)");
        var size = s.Take("(?:外形|尺寸|长宽|大小)?\\s*(?:为|=|＝|:|：|是|取)?\\s*(?<w>\\d+(?:\\.\\d+)?)\\s*[×xX*]\\s*(?<h>\\d+(?:\\.\\d+)?)(?:\\s*[×xX*]\\s*(?<t>\\d+(?:\\.\\d+)?))?");
        var (code, mat, title) = s.Title();
        var noun = s.Take("(?<w>安装板|连接板|底板|盖板|垫板|钢板|铁板|铝板|平板|矩形板|板件|支撑板|固定板)");
        s.Sheet();
        // There is no reading without a w×h size or unless Done holds after every pattern has had
        // its turn.
        if (!s.Done() || size is null) return null;

        var assumptions = new List<string>();
        double w = PartSentence.Value(size.Groups["w"]), h = PartSentence.Value(size.Groups["h"]);
        // An explicit 板厚/厚 phrase wins, then the third size number; otherwise thickness stays
        // null.
        double? th = thick is not null ? PartSentence.Value(thick.Groups["v"]) : size.Groups["t"].Success ? PartSentence.Value(size.Groups["t"]) : null;
        var gs = new List<PlateHoleGroup>();
        var kinds = new List<string>();
        if (counter is not null)
        {
            cd = PartSentence.Value(counter.Groups["cd"]);
            // Counterbore edge clearance is half the counterbore diameter plus 6, so Ø15 gives
            // 13.5, which gmake rounds up to 14. kinds grows in step with gs, so an index means
            // the same group in both.
            if (gmake(counter, "counterbore", PartSentence.Value(counter.Groups["d"]), cd / 2.0 + 6, x => x with { Cd = cd, Cdepth = PartSentence.Value(counter.Groups["cdep"]) }) is not { } g) return null;
            gs.Add(g);
            kinds.Add("沉孔");
        }
        if (thr is not null)
        {
            double d = PartSentence.Value(thr.Groups["d"]);
            // An explicit pitch wins; otherwise Coarse supplies it, and an unlisted diameter
            // throws, which Read turns into null.
            double pitch = thr.Groups["p"].Success ? PartSentence.Value(thr.Groups["p"]) : Coarse(d) is { } co ? co : throw new ArgumentException("no coarse pitch");
            if (gmake(thr, "thread", d, 1.5 * d, x => x with { Pitch = pitch }) is not { } g) return null;
            gs.Add(g);
            kinds.Add("螺纹孔");
        }
        if (through is not null)
        {
            double d = PartSentence.Value(through.Groups["d"]);
            if (gmake(through, "through", d, 1.5 * d, x => x) is not { } g) return null;
            gs.Add(g);
            kinds.Add("通孔");
        }
        PlateSlot[]? slots = null;
        if (slot is not null)
        {
            double l = PartSentence.Value(slot.Groups["l"]), sw = PartSentence.Value(slot.Groups["w"]);
            // The centre y counts down from the top for 上 (h − e) and up from the bottom for 下; on
            // a 120-high plate, 距上边 30 gives 90.
            double cy = slot.Groups["edge"].Success ? (slot.Groups["edge"].Value == "上" ? h - PartSentence.Value(slot.Groups["e"]) : PartSentence.Value(slot.Groups["e"])) : h / 2.0;
            if (!slot.Groups["edge"].Success) assumptions.Add("腰形孔位置未给，放在板中心");
            // The slot is centred across the width and stored with length l − w, so 40×10 gives
            // 30; the summary adds the width back to print 40×10.
            slots = [ new PlateSlot(w / 2.0, cy, l - sw, sw, 0, 1, 1, 0, 0) ];
        }
        var datums = ld.Count == 0 ? null : ld.Select(d =>
        {
            string e = d.Groups["l"].Value.ToUpperInvariant();
            // The regex admits only six side words, so the fallback covers just 右.
            string side = d.Groups["side"].Value switch { "下" or "底" => "bottom", "上" or "顶" => "top", "左" => "left", _ => "right" };
            return new PlateDatum(e, side);
        }).ToArray();
        PlateGeometricTolerance[]? tolerances = null;
        if (tol.Count > 0)
        {
            var list = new List<PlateGeometricTolerance>();
            foreach (var t in tol)
            {
                string grp = t.Groups["grp"].Value;
                bool cs = grp == "沉孔" || grp == "沉头孔";
                // Plain 孔, or no hole word, points at the first group. Naming a kind with no group
                // gives IndexOf −1, and the whole read fails, as does any tolerance on a plate
                // without hole groups.
                string? kind = cs ? "沉孔" : grp is "螺纹孔" or "螺孔" ? "螺纹孔" : grp == "通孔" ? "通孔" : null;
                int idx = kind is null ? 0 : kinds.IndexOf(kind);
                if (idx < 0 || gs.Count == 0) return null;
                // Letters are upper-cased and space-joined, so AB becomes A B and the frame reads
                // e.g. 位置度 Ø0.2 A B.
                string refs = string.Join(" ", System.Text.RegularExpressions.Regex.Matches(t.Groups["refs"].Value, "[A-Za-z]", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, PartSentence.Limit).Select(r => r.Value.ToUpperInvariant()));
                list.Add(new PlateGeometricTolerance("位置度 Ø" + PartSentence.N(PartSentence.Value(t.Groups["v"])) + " " + refs, null, idx));
            }
            tolerances = list.ToArray();
        }
        string material = mat ?? "Q235";
        if (mat is null) assumptions.Add("未给材料，按 Q235");
        var notes = new List<string>();
        // Counterbored or threaded groups, or a slot, count as holes here; through holes alone do
        // not.
        bool hasHoles = gs.Any(g => g.Kind != "through") || slots is not null;
        if (th is null) assumptions.Add("未给板厚，只画板面视图");
        if (hasHoles && th is { } plateThickness) notes.Add("板厚 " + PartSentence.N(plateThickness) + "。");
        notes.AddRange(PartSentence.SteelTech);
        // The thickness argument carries th only when hasHoles is false; otherwise it is 0 and a
        // known thickness goes into the notes instead. The name falls back from title to the plate
        // noun to 板件.
        var drawing = new PlateDrawingArguments(w, h, hasHoles || th is null ? 0 : th.Value, round is not null ? PartSentence.Value(round.Groups["v"]) : 0,
            gs.Count == 0 ? null : gs.ToArray(),
            title ?? (noun is not null ? noun.Groups["w"].Value : null) ?? "板件",
            material, notes.ToArray(), null, secKey, secN, null,
            true, true, PartSentence.Code(code), secCell, null, 0, null, false, false, "Ra 6.3", null, datums, tolerances, slots, PartSentenceEdit.Store("sentence-plate", text));
        // Arguments that Decode reports as invalid after Encode discard the whole reading.
        if (!PlateDrawingTools.Decode(PlateDrawingTools.Encode(drawing), out var decoded).Valid || decoded is null) return null;
        string summary = $"{drawing.Name}：{PartSentence.N(w)}×{PartSentence.N(h)}" + (th is not null ? "，板厚 " + PartSentence.N(th.Value) : "") +
            (gs.Count > 0 ? "，" + string.Join("、", gs.Select(Describe)) : "") + (slots is not null ? $"，腰形孔 {PartSentence.N(slots[0].Length + slots[0].Width)}×{PartSentence.N(slots[0].Width)}" : "") + "，" + material;
        return new PlatePartRequest.Reading(drawing, assumptions, summary);

        // Builds one group from a match: n is the count and a, b the optional spacings. Missing
        // positions use an edge distance of max(edgeClear, 10) rounded up.
        PlateHoleGroup? gmake(Match m, string kind, double d, double edgeClear, Func<PlateHoleGroup, PlateHoleGroup> extra)
        {
            int n = (int)PartSentence.Value(m.Groups["n"]);
            string each = kind is "counterbore" ? "沉孔" : kind is "thread" ? "螺纹孔" : "通孔";
            double? a = m.Groups["a"].Success ? PartSentence.Value(m.Groups["a"]) : null, b = m.Groups["b"].Success ? PartSentence.Value(m.Groups["b"]) : null;
            double edge = Math.Ceiling(Math.Max(edgeClear, 10));
            if (n == 4)
            {
                // Four holes form a 2×2 grid anchored at the bottom-left hole. With no spacing on
                // a 200×120 plate and edge 10, the spacing becomes 180×100 and the first hole sits
                // at (10, 10). A single spacing is used in both directions.
                if (a is null) { a = w - 2 * edge; b = h - 2 * edge; assumptions.Add($"4 个{each}孔距未给，按距板边 {PartSentence.N(edge)} 布置（孔距 {PartSentence.N(a!.Value)}×{PartSentence.N(b!.Value)}）"); }
                else if (b is null) { b = a; assumptions.Add($"4 个{each}只给了一个孔距，按 {PartSentence.N(a!.Value)}×{PartSentence.N(a!.Value)} 布置"); }
                return extra(new(((w - a!.Value) / 2), ((h - b!.Value) / 2), d, 2, 2, a!.Value, b!.Value, "bottomLeft", null, null, null, null, kind, null, null, null, null));
            }
            if (n == 2)
            {
                // Two holes default to a spacing of round(0.4·w), centred: 200 wide gives 80, with
                // holes at x 60 and 140 on mid-height. A second spacing fails the read.
                if (a is null) { a = Math.Round(w * 0.4); assumptions.Add($"2 个{each}孔距未给，按 {PartSentence.N(a!.Value)}、沿板宽居中布置"); }
                if (b is not null) return null;
                return extra(new(((w - a!.Value) / 2), (h / 2), d, 2, 1, a!.Value, 0, "bottomLeft", null, null, null, null, kind, null, null, null, null));
            }
            if (n == 1)
            {
                // A single hole with a spacing fails the read; otherwise it sits at the centre.
                // Counts other than 1, 2 or 4 also fail.
                if (a is not null) return null;
                assumptions.Add($"{each}位置未给，放在板中心");
                return extra(new(w / 2, h / 2, d, 1, 1, 0, 0, "bottomLeft", null, null, null, null, kind, null, null, null, null));
            }
            return null;
        }

        // Uses Select's index overload, relying on kinds being parallel to gs; a 2×2 M8 group
        // prints 4×M8 螺纹孔.
        string Describe(PlateHoleGroup g, int i) => $"{g.Nx * g.Ny}×{(g.Kind == "thread" ? "M" : "Ø")}{PartSentence.N(g.D)} {kinds[i]}";
    }

    /// <summary>
    /// Only the last user message is parsed; with none, the empty string makes Read return null.
    /// </summary>
    private static string Latest(IReadOnlyList<PlanningMessage> messages) => messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";

    public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages, List<string> notes)
    {
        var read = Read(Latest(messages));
        // On a failed read nothing is drawn and notes is left unchanged.
        if (read is null) return new PlanningReply(PlanningReplyKind.Refusal, "这句板件描述没有全部读懂，尚未绘图。请换一种说法重试。", null);
        notes.AddRange(read.Assumed);
        // The plan holds one step whose arguments are the same encoding that ReadAll already
        // validated.
        string output = JsonSerializer.Serialize(new { steps = new[] { new { toolId = "drawing.plate.create", arguments = PlateDrawingTools.Encode(read.Drawing) } } });
        return new PlanningReply(PlanningReplyKind.Plan, "已按句中参数出图：" + read.Summary + "。", output);
    }

    /// <summary>
    /// Assumed lists every gap that was filled with a default, and Summary is the recap quoted in
    /// the reply.
    /// </summary>
    public sealed record Reading(PlateDrawingArguments Drawing, IReadOnlyList<string> Assumed, string Summary);
}
