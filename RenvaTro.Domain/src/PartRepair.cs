/*
 * Takes a JSON plan of tool steps and, for each plate or revolved-part drawing step whose
 * arguments the drawing tool's own Decode rejects, reads the arguments leniently, corrects them
 * and writes the re-encoded result back in place. Plate and Revolve each work in two phases. First
 * they clamp or drop individually bad fields. Then, if PlateOk or RevolveOk still fails, they
 * strip optional content in a fixed order, checking again after each removal, and give up with
 * null when nothing is left to remove. Every change is gathered in a local list and copied into
 * the caller's notes only when a valid result is returned, so a failed attempt adds no notes.
 * AskedBalloons works separately: it switches on balloons, the parts list and the frame when the
 * user's request text asks for item numbers.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// 小模型最常见的错，在这里换成一版入参合法的，图才能出来。
///
/// 不会让图变差：只动模型写坏了的字段，没坏的原样保留。
/// 真放不进图纸的摘掉，摘的事说给用户听。
/// </summary>
public static class PartRepair
{
    /// <summary>
    /// Stands in for a message in both fallback lists; the loops compare against it to run the
    /// extra accessory check and to build the note from the validator's reason.
    /// </summary>
    const string Accessory = "accessories";

    /// <summary>
    /// Formats numbers for notes with at most three decimals in invariant culture, so 1.23456
    /// prints as 1.235 and 6.0 as 6.
    /// </summary>
    static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounds down to the nearest 0.5 and is used for every replacement size: 7.3 gives 7 and 7.6
    /// gives 7.5.
    /// </summary>
    static double Half(double v) => Math.Floor(v * 2) / 2;

    /// <summary>
    /// Returns the very same string unless at least one step was rewritten, so valid plans keep
    /// their original text; a JSON parse error also yields the input. A step stays as given when
    /// reading or repairing its arguments returns null.
    /// </summary>
    public static string RepairPlan(string planJson, List<string> notes)
    {
        try
        {
            if (JsonNode.Parse(planJson) is not JsonObject plan || plan["steps"] is not JsonArray steps) return planJson;
            var changed = false;
            foreach (var node in steps.OfType<JsonObject>())
            {
                // 只认字符串形式的工具名。模型有时把 toolId 写成数字，那是坏计划，原样交给下游去否决，别在这里替它接。
                if (node["toolId"] is { } name && name.GetValueKind() == JsonValueKind.String && node["arguments"] is JsonObject args)
                {
                    var toolId = node["toolId"]!.GetValue<string>();
                    // The arguments are serialized to a JsonElement because both the strict Decode
                    // and the Read helpers take that form.
                    var given = JsonSerializer.SerializeToElement(args);
                    JsonElement? fixedArgs = null;
                    // Repair runs only when the strict Decode fails, and the new arguments are
                    // whatever Encode makes of the repaired record.
                    if (toolId == "drawing.plate.create" && !PlateDrawingTools.Decode(given, out _).Valid
                        && ReadPlate(given) is { } plate && Plate(plate, notes) is { } asked)
                        fixedArgs = PlateDrawingTools.Encode(asked);
                    if (toolId == "drawing.revolve.create" && !RevolveDrawingTools.Decode(given, out _).Valid
                        && ReadRevolve(given) is { } revolve && Revolve(revolve, notes) is { } asked2)
                        fixedArgs = RevolveDrawingTools.Encode(asked2);
                    if (fixedArgs is { } fixed_)
                    {
                        // Replacing the arguments node changes the parsed plan in place, and the
                        // plan is serialized again at the end.
                        node["arguments"] = JsonNode.Parse(fixed_.GetRawText());
                        changed = true;
                    }
                }
            }
            return changed ? plan.ToJsonString() : planJson;
        }
        catch (JsonException) { return planJson; }
    }

    /// <summary>
    /// Runs the plate tool's normalization passes, NormalizePaper innermost and NormalizeKinds
    /// outermost, before binding, then applies KeepGivenThickness. Any of the three caught
    /// exception types means the arguments cannot be read, and null stops the repair.
    /// </summary>
    static PlateDrawingArguments? ReadPlate(JsonElement given)
    {
        try
        {
            var p = JsonSerializer.Deserialize<PlateDrawingArguments>(
                PlateDrawingTools.NormalizeKinds(PlateDrawingTools.PrepareProfile(PlateDrawingTools.NormalizeSlotEntries(PlateDrawingTools.NormalizePaper(given)))),
                GeometryArguments.Options);
            return p is null ? null : PlateDrawingTools.KeepGivenThickness(p);
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Revolve arguments go through the planning contract's NormalizeArguments before binding; the
    /// same three exception types give null.
    /// </summary>
    static RevolveDrawingArguments? ReadRevolve(JsonElement given)
    {
        try { return JsonSerializer.Deserialize<RevolveDrawingArguments>(RevolvePlanningContract.NormalizeArguments(given), GeometryArguments.Options); }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Validity is judged by a round trip through Encode and Decode, the same check RepairPlan used
    /// to decide that a repair was needed.
    /// </summary>
    static bool PlateOk(PlateDrawingArguments p) => PlateDrawingTools.Decode(PlateDrawingTools.Encode(p), out _).Valid;
    static bool RevolveOk(RevolveDrawingArguments p) => RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(p), out _).Valid;

    // 文字栏：模型写的过长是最常见的拒绝原因，裁掉比丢掉强。
    static string[]? Lines(string[]? lines, int count, int width)
        => lines?.Where(l => !string.IsNullOrWhiteSpace(l)).Take(count).Select(l => l.Length > width ? l[..width] : l).ToArray();
    /// <summary>
    /// Blank text becomes the fallback and long text is cut to the width, so a 30-character name
    /// keeps its first 24. Lines, above, drops blank lines, keeps at most count of them and cuts
    /// each to width.
    /// </summary>
    static string? Clip(string? text, int width, string fallback)
        => string.IsNullOrWhiteSpace(text) ? fallback : text.Length <= width ? text : text[..width];

    /// <summary>
    /// 配件：没有就别管；有的话，留下标准件目录里有的，目录里没有的换成最接近的；
    /// 一个也挨不着的扔掉，扔的事进说明。
    /// </summary>
    static PlatePartItem[]? Accessories(PlatePartItem[]? parts, List<string> told)
    {
        // A null or empty list comes back unchanged; a list whose entries are all dropped becomes
        // null.
        if (parts is not { Length: > 0 }) return parts;
        var keep = new List<PlatePartItem>();
        foreach (var x0 in parts)
        {
            if (x0 is null) continue;
            // A missing Id is treated as an empty string and looked up like any other.
            var id = x0.Id?.Trim() ?? "";
            // An Id not in the catalog is replaced by the closest entry; when there is no close
            // entry, the item is dropped with a note.
            if (BuiltInStandardParts.Find(id) is null)
            {
                var near = BuiltInStandardParts.Closest(id);
                if (near is null) { told.Add($"配件 {id} 不在标准件目录中，未画"); continue; }
                told.Add($"目录里没有配件 {id}，按最接近的 {near.Specification} 画");
                id = near.Id;
            }
            // 同一个标准件点了几次就几个数量，别叠出两条一模一样的行。
            var at = keep.FindIndex(k => k.Id == id);
            // Duplicates merge by summing Count, so the same Id given with counts 2 and 3 becomes
            // one row with count 5; the first entry's other fields are kept.
            if (at >= 0) keep[at] = keep[at] with { Count = keep[at].Count + x0.Count };
            else keep.Add(x0 with { Id = id });
        }
        return keep.Count > 0 ? keep.ToArray() : null;
    }

    /// 为什么放不下。
    static string Why(ToolArgumentValidation check)
        => check.Valid || string.IsNullOrWhiteSpace(check.Message) ? "图面放不下" : check.Message!.TrimEnd('。');

    /// 板件图。逐项核一遍（孔、圆角、倒角），放不下就按顺序一项项去掉可选内容，再不行一组组摘孔；每改一处都进说明。
    public static PlateDrawingArguments? Plate(PlateDrawingArguments p, List<string> notes)
    {
        // Without a finite, positive width and height there is nothing to repair, so null is
        // returned and no note is added.
        if (!double.IsFinite(p.W) || !double.IsFinite(p.H) || p.W <= 0 || p.H <= 0) return null;
        // Notes collect here and reach the caller only on a successful return.
        var told = new List<string>();
        // Width and height are read once; no later step changes them.
        var w = p.W; var h = p.H;
        // 板厚不能为负也不能不是数，这两种按 0 处理。
        if (!double.IsFinite(p.T) || p.T < 0) p = p with { T = 0 };
        // 方向只认 portrait / landscape，别的字串（vertical 之类）按没填处理——否则规范整个不认这次修补的结果，白修。
        if (p.Orientation is not (null or "portrait" or "landscape")) p = p with { Orientation = null };
        // 图纸总比例只认预设值。别的值按没填处理，让版式自己挑一个对的；用户自己报的图幅也一样——报错的只是个比例数。
        if ((p.Paper is null || new[] { "A4", "A3", "A2", "A1", "A0" }.Contains(p.Paper)) && p.Scale is { } s && !DrawingScale.Valid(s)) p = p with { Paper = null, Scale = null };
        // 有明细表、球标、粗糙度的图没有图框，图纸规范不认；加上图框，别让两条规矩自相矛盾。
        if (!p.Frame && (p.Bom || p.Balloons || p.Roughness is not null || p.Parts is { Length: > 0 } || p.Title is { Count: > 0 }))
        { p = p with { Frame = true }; told.Add("明细表、粗糙度、标题栏需要图框，已加图框"); }
        // Name falls back to the default when blank and is cut to 24 characters, material to 20;
        // technical requirements keep 8 lines of at most 64 characters, assumptions 6 of 160.
        p = p with { Name = Clip(p.Name, 24, "板件"), Material = p.Material is { Length: > 20 } ? p.Material[..20] : p.Material, Tech = Lines(p.Tech, 8, 64), Assumptions = Lines(p.Assumptions, 6, 160) };

        // m is the plate's short edge, the bound for both corner radius and chamfer: on a 100 by
        // 40 plate, R25 fails because 50 ≥ 40.
        var m = Math.Min(w, h);
        // 圆角不能大到板的短边一半；写坏了按短边的一小部分画。
        if (!double.IsFinite(p.R) || p.R < 0 || p.R * 2 >= m)
        {
            // A positive but oversized radius becomes 15% of the short edge, rounded down to 0.5
            // and at least 0.5, so R6 for m = 40; a negative or non-finite radius becomes 0.
            var r = double.IsFinite(p.R) && p.R > 0 ? Math.Max(0.5, Half(m * 0.15)) : 0;
            told.Add($"圆角R{N(p.R)}超出板的短边，按R{N(r)}画");
            p = p with { R = r };
        }
        // 顶点倒角不能和圆角或异形外形一起用；同时有时压掉倒角，用户给的圆角数不动。
        if (!double.IsFinite(p.C) || p.C < 0 || 2 * p.C >= m || (p.C > 0 && (p.R != 0 || p.Profile is not null)))
        {
            // Only a finite, oversized chamfer on a plain rectangle without a radius is resized
            // the same way. In every other case the chamfer becomes 0 and the second message is
            // used.
            var c = p.C > 0 && p.R == 0 && p.Profile is null && double.IsFinite(p.C) ? Math.Max(0.5, Half(m * 0.15)) : 0;
            told.Add(c > 0 ? $"倒角C{N(p.C)}超出板的短边，按C{N(c)}画" : "倒角和圆角不能同时用，倒角未画");
            p = p with { C = c };
        }
        // 有沉孔、螺纹孔或腰形孔时不画板厚视图，只画板面视图。
        if (p.T > 0 && (p.Holes?.Any(g => g is not null && g.Kind != "through") == true || (p.Slots?.Length ?? 0) > 0))
        { p = p with { T = 0 }; told.Add("沉孔、螺纹孔、腰形孔目前只画板面视图，板厚写进技术要求"); }

        // 孔：位置或孔径无效的孔组摘掉，阵列个数和孔距收进范围，孔的总数超上限的从后往前摘
        if (p.Holes is { Length: > 0 })
        {
            var kept = new List<PlateHoleGroup>();
            foreach (var g in p.Holes)
            {
                // A group with a non-finite position or diameter, or a diameter not above zero, is
                // dropped whole.
                if (g is null || new[] { g.X, g.Y, g.D }.Any(v => !double.IsFinite(v)) || g.D <= 0) { told.Add("有一组孔的位置或孔径无效，未画"); continue; }
                // Counts are clamped to 1 to 64 in each direction and pitches are made
                // non-negative; a non-finite pitch becomes 0.
                var x = g with { Nx = Math.Clamp(g.Nx, 1, 64), Ny = Math.Clamp(g.Ny, 1, 64), Dx = double.IsFinite(g.Dx) ? Math.Abs(g.Dx) : 0, Dy = double.IsFinite(g.Dy) ? Math.Abs(g.Dy) : 0 };
                // 只有矩形板、以左下角为基准的孔才移进板内。
                if (p.Profile is null && p.C == 0 && x.Datum == "bottomLeft") x = Inside(x, w, h, told);
                // Inside returns null when even a reduced diameter cannot fit, and that drops the
                // group.
                if (x is not null) kept.Add(x);
            }
            // The limit applies to the total number of holes across all groups: groups of 10×10,
            // 10×10 and 8×8 make 264, so the last group is removed, leaving 200.
            while (kept.Sum(g => (long)g.Nx * g.Ny) > PlateDrawingTools.MaxHoles) { told.Add("通孔超过256个，多出的一组未画"); kept.RemoveAt(kept.Count - 1); }
            p = p with { Holes = kept.Count > 0 ? kept.ToArray() : null };
        }
        // Accessories are normalized before the first check, so catalog substitutions apply even
        // when no fallback is needed.
        p = p with { Parts = Accessories(p.Parts, told) };

        // If the corrected record already passes, only the corrections are reported.
        if (PlateOk(p))
        { notes.AddRange(told); return p; }
        // 放不下：按下面的顺序一项一项去掉，每去一项说一句，去到能放为止。
        foreach (var (why, step) in new (string, Func<PlateDrawingArguments, PlateDrawingArguments?>)[]
        {
            ("自动排版放不下指定的图幅或比例，改为自动选图幅比例", q => (q.Paper is not null || q.Scale is not null || q.Orientation is not null) ? q with { Paper = null, Scale = null, Orientation = null } : null),
            ("腰形孔参数不对，腰形孔未画", q => q.Slots is not null ? q with { Slots = null } : null),
            ("边的粗糙度标不上，未标", q => q.EdgeRoughness is not null ? q with { EdgeRoughness = null } : null),
            ("基准和形位公差标不上，未标", q => q.Datums is not null || q.Geometric is not null ? q with { Datums = null, Geometric = null } : null),
            ("孔的公差写法不对，未标公差", q => q.Holes is { Length: > 0 } ops ? q with { Holes = ops.Select(g => g with { Fit = null, Upper = null, Lower = null }).ToArray() } : null),
            ("沉孔/螺纹孔参数不对，按通孔画", q => q.Holes is { Length: > 0 } ops && ops.Any(g => g.Kind != "through") ? q with { Holes = ops.Select(g => g with { Kind = "through", Cd = null, Cdepth = null, Angle = null, Pitch = null }).ToArray() } : null),
            ("异形外形画不出，按矩形板画", q => q.Profile is not null ? q with { Profile = null, Holes = q.Holes?.Select(g => g with { Datum = "bottomLeft", Vertex = null }).ToArray() } : null),
            (Accessory, q => q.Parts is not null || q.Bom || q.Balloons ? q with { Parts = null, Bom = false, Balloons = false } : null),
            ("其余粗糙度写法不对，未标", q => q.Roughness is not null ? q with { Roughness = null } : null),
            ("标题栏内容写不下，用默认标题栏", q => q.Title is not null ? q with { Title = null } : null),
        })
        {
            // A step returning null has nothing to remove and is skipped without a note. The order
            // of the list decides what is given up first, starting with the requested paper and
            // scale.
            if (step(p) is not { } next) continue;
            // 去掉配件后错还是同一个，说明不是配件的事，配件留着。
            var msg = why;
            // For accessories, the validator runs on the drawing before and after removal. If the
            // result still fails with the same message, the accessories were not the cause and are
            // kept; otherwise the note carries the earlier reason through Why.
            if (why == Accessory)
            {
                var s0 = PlateDrawingTools.Decode(PlateDrawingTools.Encode(p), out _);
                var s1 = PlateDrawingTools.Decode(PlateDrawingTools.Encode(next), out _);
                if (!s1.Valid && s1.Message == s0.Message) continue;
                msg = $"配件、明细表和球标未画：{Why(s0)}";
            }
            // Each removal stays in effect even when the result still fails, so later steps build
            // on it.
            p = next; told.Add(msg); if (PlateOk(p)) { notes.AddRange(told); return p; }
        }
        // 还不过：一组一组摘孔——先摘单独放也放不下的，再摘去掉它就能过的。
        while (p.Holes is { Length: > 0 } holes)
        {
            // The first target is a group that fails even as the only hole group on the current
            // drawing.
            var bad = Array.FindIndex(holes, g => !PlateOk(p with { Holes = new[] { g } }));
            // Failing that, the target is the first group whose removal alone makes the drawing
            // pass; with a single group left, removal means Holes becomes null.
            if (bad < 0) bad = Enumerable.Range(0, holes.Length).Where(i => PlateOk(p with { Holes = holes.Length == 1 ? null : holes.Where((_, k) => k != i).ToArray() })).DefaultIfEmpty(-1).First();
            // If neither search finds a group, removing single groups cannot help, so the loop
            // ends and null is returned.
            if (bad < 0) break;
            told.Add($"Ø{N(holes[bad].D)} 孔放不进板内，这组孔未画");
            p = p with { Holes = holes.Where((_, k) => k != bad).ToArray() };
            // An empty hole array is stored as null, like the other absent optional fields.
            if (p.Holes.Length == 0) p = p with { Holes = null };
            if (PlateOk(p)) { notes.AddRange(told); return p; }
        }
        // Null tells RepairPlan to keep the step's arguments as given, and the collected notes are
        // discarded.
        return null;
    }

    /// <summary>
    /// 孔移到板内：孔比板还宽就先按板短边的一半取直径；把起点夹进板内，阵列排不下就收窄孔距。
    /// </summary>
    static PlateHoleGroup? Inside(PlateHoleGroup g, double w, double h, List<string> told)
    {
        // wall is the minimum edge clearance, half the hole radius but at least 1: a Ø10 hole has
        // r 5 and wall 2.5.
        var r = g.D / 2; var wall = Math.Max(1.0, r * 0.5);
        // A hole plus a wall on each side must be narrower than the short edge. A Ø30 hole on a 20
        // by 20 plate gives 45 ≥ 20, so it is reduced to Ø10, half the short edge rounded down to
        // 0.5.
        if (2 * (r + wall) >= Math.Min(w, h))
        {
            var smaller = Half(Math.Min(w, h) * 0.5);
            // A short edge under 1 gives 0 here, and the group is dropped.
            if (smaller <= 0) return null;
            told.Add($"Ø{N(g.D)} 孔比板还宽，按Ø{N(smaller)}画");
            g = g with { D = smaller };
            r = smaller / 2; wall = Math.Max(1.0, r * 0.5);
        }
        // Set by cap when either axis is adjusted, so one note covers both.
        var moved = false;
        (double p, double d) cap(double start, double pitch, int n, double size)
        {
            // pitchLimit is the lowest allowed centre coordinate and limit the highest, each a
            // radius plus a wall in from its edge.
            var pitchLimit = r + wall;
            var limit = size - r - wall;
            // A row longer than the allowed span gets a smaller pitch: five Ø10 holes at pitch 25
            // on a 100-wide plate span 100 > 85, so the pitch becomes 21.25.
            if (n > 1 && (n - 1) * pitch > limit - pitchLimit) { pitch = Math.Max(0, (limit - pitchLimit) / (n - 1)); moved = true; }
            var last = start + (n - 1) * pitch;
            // The start is then raised to the lower bound, or pulled back so the last hole sits at
            // the upper bound; starting at 0, the example row runs from 7.5 to 92.5. Both values
            // are rounded to three decimals.
            if (start < pitchLimit) { start = pitchLimit; moved = true; }
            else if (last > limit) { start = limit - (n - 1) * pitch; moved = true; }
            return (Math.Round(start, 3), Math.Round(pitch, 3));
        }
        var (x, dx) = cap(g.X, g.Dx, g.Nx, w);
        var (y, dy) = cap(g.Y, g.Dy, g.Ny, h);
        if (moved) told.Add($"Ø{N(g.D)} 孔超出板边，已移进板内（距边至少{N(wall)}）");
        return g with { X = x, Y = y, Dx = dx, Dy = dy };
    }

    /// <summary>请求里提到序号、球标或件号（前面没有否定词）：把球标、明细表和图框一起打开。</summary>
    static readonly Regex BalloonWords = new("(?<!不要|不用|无需|不加|不需要|不标|不画)(?:序号|球标|件号)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches any of the three words unless one of the listed negating phrases comes directly
    /// before it; a null request or no match returns the plan as given.
    /// </summary>
    public static string AskedBalloons(string planJson, string request)
    {
        if (request is null || !BalloonWords.IsMatch(request)) return planJson;
        try
        {
            if (JsonNode.Parse(planJson) is not JsonObject plan || plan["steps"] is not JsonArray steps) return planJson;
            var changed = false;
            foreach (var node in steps.OfType<JsonObject>())
            {
                if (node["toolId"] is not { } name || name.GetValueKind() != JsonValueKind.String || node["arguments"] is not JsonObject args) continue;
                var toolId = node["toolId"]!.GetValue<string>();
                if (toolId != "drawing.plate.create" && toolId != "drawing.revolve.create") continue;
                // A step with balloons already true is skipped, and its other flags are left as
                // they are.
                if (args["balloons"] is { } b && b.GetValueKind() == JsonValueKind.True) continue;
                // The three flags are set together, because the plate and revolve repairs require
                // a frame whenever balloons or the parts list are on.
                args["balloons"] = true;
                args["bom"] = true;
                args["frame"] = true;
                changed = true;
            }
            return changed ? plan.ToJsonString() : planJson;
        }
        catch (JsonException) { return planJson; }
    }

    /// 回转零件。去掉无效轴段、改正内外径、把封死的内孔通到一端，再核倒角、键槽、端面孔组；放不下就按顺序去掉可选内容。
    public static RevolveDrawingArguments? Revolve(RevolveDrawingArguments p, List<string> notes)
    {
        // As in Plate, notes reach the caller only when a valid result is returned.
        var told = new List<string>();
        // --- 轴段长度必须是正的有限数，只保留长度正确的
        var segs = (p.Segments ?? Array.Empty<RevolveSegment>()).Where(s => s is not null && double.IsFinite(s.L) && s.L > 0).ToList();
        // With no valid segment left there is no part to draw, so null is returned.
        if (segs.Count == 0) return null;
        if (segs.Count < (p.Segments?.Length ?? 0)) told.Add("有长度无效的轴段，已去掉");
        // Invalid segments are removed first; beyond 24, segments are cut from the end.
        if (segs.Count > 24) { segs = segs.Take(24).ToList(); told.Add("轴段超过24段，只画前24段"); }
        // --- 外径无效的按第一个有效外径画，一个都没有按 20
        for (var i = 0; i < segs.Count; i++)
        {
            var s = segs[i];
            if (!double.IsFinite(s.D) || s.D <= 0)
            {
                // The replacement is the first valid diameter in the whole list, which by now
                // includes diameters already replaced; if every segment is invalid, all become
                // Ø20.
                var near = segs.Where(o => double.IsFinite(o.D) && o.D > 0).Select(o => o.D).DefaultIfEmpty(20).First();
                told.Add($"第{i + 1}段外径无效，按Ø{N(near)}画"); s = s with { D = near };
            }
            // 内径大于外径多半是写反了，对调
            if (!double.IsFinite(s.Bore) || s.Bore < 0) s = s with { Bore = 0 };
            // A bore larger than the diameter swaps the two, so D20 with bore 30 becomes D30 with
            // bore 20.
            if (s.Bore > s.D)
            { told.Add($"第{i + 1}段外径Ø{N(s.D)}小于内径Ø{N(s.Bore)}，两者已对调"); s = s with { D = s.Bore, Bore = s.D }; }
            // 内径等于外径时壁厚为零，内径改按外径的 0.6 倍画
            else if (s.Bore > 0 && Math.Abs(s.Bore - s.D) < 1e-9)
            { var seat = Half(s.D * 0.6); told.Add($"第{i + 1}段内径等于外径，内径按Ø{N(seat)}画"); s = s with { Bore = seat }; }
            segs[i] = s;
        }
        // --- 中间一串有孔的段两头都被实心段封住时加工不出：把孔通到离得近的一端。
        for (var i = 0; i < segs.Count; i++)
        {
            // Each run of bored segments is handled once, from its first segment.
            if (segs[i].Bore <= 0) continue;
            if (i > 0 && segs[i - 1].Bore > 0) continue;
            // 找出和这段连在一起的有孔段的末段
            var last = i; while (last + 1 < segs.Count && segs[last + 1].Bore > 0) last++;
            // A run that reaches either end can already be machined.
            if (i == 0 || last == segs.Count - 1) continue; // 已经通到一端，不用动
            // The run is opened toward the end with fewer solid segments, left on ties. For bores
            // 0, 8, 8, 0, 0 the run covers indexes 1 to 2, with one solid segment on the left and
            // two on the right, so the first segment gets a bore.
            var left = i <= segs.Count - 1 - last;
            var bore = segs[i].Bore;
            // Opened segments take the run's first bore, capped at 60% of their own diameter
            // rounded down to 0.5: a D30 segment with bore 8 gets 8, a D10 segment gets 6.
            for (var k = left ? 0 : last + 1; k < (left ? i : segs.Count); k++)
                segs[k] = segs[k] with { Bore = segs[k].Bore > 0 ? segs[k].Bore : Math.Min(bore, Half(segs[k].D * 0.6)) };
            told.Add($"第{i + 1}至{last + 1}段的内孔两头封死加工不出，已通到{(left ? "左" : "右")}端");
        }
        p = p with { Segments = segs.ToArray() };
        // --- 端视图只认 auto/left/right/none，别的取值按 auto；
        //     写了 none 但有内孔、端面孔组、齿轮、端面环槽或内孔键槽的也按 auto。
        if (p.EndView is not ("auto" or "left" or "right" or "none")
            || (p.EndView == "none" && (segs.Any(s => s.Bore > 0) || p.BoltCircle is not null || p.Gear is not null || p.Recesses is { Length: > 0 } || p.BoreKeyway is not null)))
            p = p with { EndView = "auto" };
        // 方向的未知取值一律收掉——不因取值写错就拒，所有工具同一条规矩
        if (p.Orientation is not (null or "portrait" or "landscape")) p = p with { Orientation = null };
        // 图纸比例与加框——同板件：一条规矩、两处工具，不能一个修一个拒
        if ((p.Paper is null || new[] { "A4", "A3", "A2", "A1", "A0" }.Contains(p.Paper)) && p.Scale is { } scale && !DrawingScale.Valid(scale)) p = p with { Paper = null, Scale = null };
        // Roughness on any segment's outer surface or bore also requires the frame here, on top of
        // the plate's conditions.
        if (!p.Frame && (p.Bom || p.Balloons || p.Roughness is not null || p.Parts is { Length: > 0 } || p.Title is { Count: > 0 } || segs.Any(s => s.Ra != null || s.BoreRa != null)))
        { p = p with { Frame = true }; told.Add("明细表、粗糙度、标题栏需要图框，已加图框"); }
        p = p with { Name = Clip(p.Name, 24, "回转零件"), Material = p.Material is { Length: > 20 } ? p.Material[..20] : p.Material, Tech = Lines(p.Tech, 8, 64), Assumptions = Lines(p.Assumptions, 6, 160) };
        // cap is the smallest of the two end walls and the two end lengths. A solid D40 first
        // segment 10 long and a D30 last segment with bore 10, 20 long, give min(20, 10, 10, 20) =
        // 10.
        var first = segs[0]; var last_ = segs[^1];
        var cap = Math.Min(Math.Min((first.D - first.Bore) / 2, (last_.D - last_.Bore) / 2), Math.Min(first.L, last_.L));
        if (!double.IsFinite(p.Chamfer) || p.Chamfer < 0 || p.Chamfer >= cap)
        {
            // 端部倒角不能大过端部的壁厚或段长；写坏了按其 0.4 倍画
            var keep = double.IsFinite(p.Chamfer) && p.Chamfer > 0 ? Half(cap * 0.4) : 0;
            // A chamfer at or above the cap becomes 40% of it rounded down to 0.5, C4 in the
            // example; a negative or non-finite chamfer becomes 0.
            told.Add($"端部倒角C{N(p.Chamfer)}比端部还大，按C{N(keep)}画"); p = p with { Chamfer = keep };
        }

        // --- 键槽
        if (p.Keyways is { Length: > 0 })
        {
            var kept = new List<RevolveKeyway>();
            // 最多看前 8 个键槽
            foreach (var k0 in p.Keyways.Take(8))
            {
                // Only the first 8 keyways are read; a keyway with any non-finite value is
                // dropped.
                if (k0 is null || new[] { k0.From, k0.L, k0.W, k0.Depth }.Any(v => !double.IsFinite(v))) { told.Add("有一个键槽参数无效，未画"); continue; }
                var k = k0;
                // An out-of-range segment index is clamped: −1 goes to the first segment, and 7 on
                // a five-segment part goes to the last.
                if (k.Segment < 0 || k.Segment >= segs.Count) { var at = Math.Clamp(k.Segment, 0, segs.Count - 1); told.Add($"键槽所在段号无效，放在第{at + 1}段"); k = k with { Segment = at }; }
                var s = segs[k.Segment];
                // seatRadius is the wall thickness, half of the diameter minus the bore.
                var seatRadius = (s.D - s.Bore) / 2;
                // The width must lie between 0 and the diameter; otherwise it becomes 30% of the
                // diameter, rounded and at least 1, so 9 on D30.
                if (k.W <= 0 || k.W >= s.D) { var w = Math.Max(1, Math.Round(s.D * 0.3)); told.Add($"键槽宽{N(k.W)}不合适，按{N(w)}画"); k = k with { W = w }; }
                // The depth must stay under the wall; otherwise it becomes 40% of it, rounded down
                // to 0.5 and at least 0.5, so 6 on a solid D30.
                if (k.Depth <= 0 || k.Depth >= seatRadius) { var d = Math.Max(0.5, Half(seatRadius * 0.4)); told.Add($"键槽深{N(k.Depth)}不合适，按{N(d)}画"); k = k with { Depth = d }; }
                // 槽长不小于槽宽
                if (k.L < k.W) k = k with { L = k.W };
                // 键槽超出该段：挪进段内，槽长最多收成段长
                if (k.From < 0 || k.From + k.L > s.L + 1e-9)
                { var l = Math.Min(k.L, s.L); var from = Math.Clamp(k.From, 0, Math.Max(0, s.L - l)); told.Add($"键槽超出第{k.Segment + 1}段，按起点{N(from)}、槽长{N(l)}画"); k = k with { From = from, L = l }; }
                // 同段两键槽重叠，后一个不画，说一声
                if (kept.Any(o => o.Segment == k.Segment && o.From < k.From + k.L && k.From < o.From + o.L)) { told.Add($"第{k.Segment + 1}段两个键槽重叠，后一个未画"); continue; }
                // A keyway starting at 25 with length 20 on a 30-long segment is moved to start at
                // 10. The overlap test uses strict comparisons, so a keyway that starts exactly
                // where another ends on the same segment is kept.
                kept.Add(k);
            }
            p = p with { Keyways = kept.Count > 0 ? kept.ToArray() : null };
        }

        // --- 端面孔组：分布圆不在端面实体上就挪到中线，孔放不下就缩小
        var bolts = p.BoltCircle;
        // The checks run only for a finite pitch circle and hole diameter and 2 to 48 holes;
        // otherwise the circle is left as given for the validator and the fallback list.
        if (bolts is not null && double.IsFinite(bolts.Pcd) && double.IsFinite(bolts.D) && bolts.N >= 2 && bolts.N <= 48)
        {
            var es = segs[0]; // 端面孔组只画在左端
            // od is the end face's outer diameter less the end chamfer on both sides, and id is
            // the bore.
            var od = es.D - 2 * p.Chamfer; var id = es.Bore;
            // throat is the least of the gap to the outer edge, the gap to the bore and the chord
            // between neighbouring holes, circle·sin(π/N), all on the diameter scale.
            double throat(double circle) => Math.Min(Math.Min(od - circle, circle - id), circle * Math.Sin(Math.PI / bolts.N));
            // 分布圆不在实体上时，挪到内/外径的中线，孔太大再按倍率缩小；都不行就不画。
            var circle = bolts.Pcd;
            // A circle off the solid moves to the mean of od and id. With od 60, id 20 and six
            // holes, Ø70 gives −10, so the circle becomes Ø40, where throat is min(20, 20, 20) =
            // 20.
            if (throat(circle) <= 0) { circle = Math.Round((od + id) / 2, 1); told.Add($"分布圆Ø{N(bolts.Pcd)}不在端面实体上，按Ø{N(circle)}画"); }
            var size = throat(circle);
            var dia = bolts.D;
            // A hole as large as the throat shrinks to 80% of it, rounded down to 0.5, so Ø22
            // becomes Ø16 in the example.
            if (size > 0 && dia >= size) { dia = Half(size * 0.8); if (dia > 0) told.Add($"轴向孔Ø{N(bolts.D)}放不下，按Ø{N(dia)}画"); }
            // If the throat or the new diameter is not positive, the whole circle is dropped.
            if (dia <= 0 || size <= 0) told.Add("端面孔组放不下，未画");
            p = p with { BoltCircle = dia > 0 && size > 0 ? bolts with { Pcd = circle, D = dia } : null };
        }

        p = p with { Parts = Accessories(p.Parts, told) };
        // A record that passes after the field-level corrections is returned at once.
        if (RevolveOk(p)) { notes.AddRange(told); return p; }

        foreach (var (why, step) in new (string, Func<RevolveDrawingArguments, RevolveDrawingArguments?>)[]
        {
            ("自动排版放不下指定的图幅或比例，改为自动选图幅比例", q => (q.Paper is not null || q.Scale is not null || q.Orientation is not null) ? q with { Paper = null, Scale = null, Orientation = null } : null),
            ("视图设置不对，用默认视图", q => q.Views is not null ? q with { Views = null } : null),
            ("台阶处倒角/圆角放不下，未画", q => q.Edges is not null ? q with { Edges = null } : null),
            ("公差写法不对，未标公差", q => q.Segments.Any(s => s.Fit != null || s.Upper != null || s.Lower != null || s.BoreFit != null || s.BoreUpper != null || s.BoreLower != null) ? q with { Segments = q.Segments.Select(s => s with { Fit = null, Upper = null, Lower = null, BoreFit = null, BoreUpper = null, BoreLower = null }).ToArray() } : null),
            ("粗糙度写法不对，未标", q => q.Roughness is not null || q.Segments.Any(s => s.Ra is not null || s.BoreRa is not null) ? q with { Roughness = null, Segments = q.Segments.Select(s => s with { Ra = null, BoreRa = null }).ToArray() } : null),
            ("基准和形位公差标不上，未标", q => q.Datums is not null || q.Geometric is not null ? q with { Datums = null, Geometric = null } : null),
            ("端面环槽放不下，未画", q => q.Recesses is not null ? q with { Recesses = null } : null),
            ("内孔键槽放不下，未画", q => q.BoreKeyway is not null ? q with { BoreKeyway = null } : null),
            ("端面孔组放不下，未画", q => q.BoltCircle is not null ? q with { BoltCircle = null } : null),
            ("键槽放不下，未画", q => q.Keyways is not null ? q with { Keyways = null } : null),
            ("齿轮参数不对，按轮坯画", q => q.Gear is not null ? q with { Gear = null } : null),
            (Accessory, q => q.Parts is not null || q.Bom || q.Balloons ? q with { Parts = null, Bom = false, Balloons = false } : null),
            ("端部约束不成立，未保留", q => q.EndConstraint is not null ? q with { EndConstraint = null } : null),
            ("标题栏内容写不下，用默认标题栏", q => q.Title is not null ? q with { Title = null } : null),
        })
        {
            // This runs the same fallback as for plates, in this list's order, from paper and
            // scale through the part's features to the title block last.
            if (step(p) is not { } next) continue;
            var msg = why;
            // Accessories get the same before-and-after message comparison as in Plate.
            if (why == Accessory)
            {
                var s0 = RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(p), out _);
                var s1 = RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(next), out _);
                if (!s1.Valid && s1.Message == s0.Message) continue;
                msg = $"配件、明细表和球标未画：{Why(s0)}";
            }
            p = next; told.Add(msg);
            if (RevolveOk(p)) { notes.AddRange(told); return p; }
        }
        // When the last step still fails, null leaves the original arguments in the plan; unlike
        // Plate, no hole-by-hole removal follows.
        return null;
    }
}
