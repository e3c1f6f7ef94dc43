/*
 * Codec, checks and small helpers of drawing.plate.create, the parametric plate drawing. Decode is
 * strict: duplicated or unknown fields and wrong types give invalid_plate, and Validate then checks
 * the record in a fixed order and returns the first problem. The Normalize and PrepareProfile
 * passes work on raw JSON before binding, each returning its input untouched when it has nothing to
 * rewrite; PartRepair chains them when the strict Decode fails. The remaining helpers give the
 * plate-local hole circles, edge anchors for roughness/datum symbols, an interior point for the
 * balloon leader, parts-list rows, the parts-list box and the texts used by the drawing and the
 * plan summary. Layout lives in PlateDrawingTools.Layout.cs.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// `drawing.plate.create`：等厚板件（矩形带圆角/倒角或闭合线弧轮廓）加孔、腰形孔的零件图。
/// </summary>
public static partial class PlateDrawingTools
{
    /// <summary>Upper limits shared by Validate and the notes of PartRepair.</summary>
    public const double MaxSize = 100000;
    /// <summary>
    /// Cap on hole instances after every group's nx×ny grid is expanded, not on groups. Thirty-two
    /// groups of up to 64×64 could otherwise give far more circles than the pairwise overlap test
    /// in Check is meant to handle.
    /// </summary>
    public const int MaxHoles = 256;

    /// <summary>
    /// Accepted values are matched with LINQ Contains, so the match is exact and case-sensitive.
    /// NormalizeKinds and NormalizePaper rewrite common aliases before binding so that they can
    /// pass these lists.
    /// </summary>
    private static readonly string[] Papers = ["A4", "A3", "A2", "A1", "A0"];
    private static readonly string[] Datums = ["bottomLeft", "bottomRight", "topLeft", "topRight", "center", "vertex"];
    private static readonly string[] Kinds = ["through", "counterbore", "countersink", "thread"];
    private static readonly string[] Sides = ["bottom", "top", "left", "right"];
    /// <summary>
    /// Timeout passed to the Regex calls that take it. A match running past it throws
    /// RegexMatchTimeoutException instead of returning a result.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Same serializer options as Decode, so re-encoded arguments decode with the same field names.
    /// </summary>
    public static JsonElement Encode(PlateDrawingArguments p) => JsonSerializer.SerializeToElement(p, GeometryArguments.Options);

    /// <summary>
    /// Binding and validation happen in one call. Validate always runs with the pinned-sheet check
    /// on, so a success here also means any pinned paper or scale fits the layout.
    /// </summary>
    public static ToolArgumentValidation Decode(JsonElement? data, out PlateDrawingArguments? p)
    {
        p = null;
        try
        {
            // A missing payload and duplicate field names go to the catch, so they get the same
            // invalid_plate message as a type error or a missing w/h.
            if (data is not JsonElement arguments || ToolCatalog.HasDuplicateFields(arguments)) throw new JsonException();
            // Deserialize gives null for a JSON literal null. Throwing here sends that case into
            // the same catch and message as a malformed payload.
            var parsed = JsonSerializer.Deserialize<PlateDrawingArguments>(arguments, GeometryArguments.Options) ?? throw new JsonException();
            // A semantic failure is returned as is, carrying its own specific message instead of
            // the generic invalid_plate text from the catch.
            var validation = Validate(parsed);
            if (!validation.Valid) return validation;
            // p is set only on success; every failure path leaves it null.
            p = parsed;
            return ToolArgumentValidation.Validated();
        }
        catch (JsonException)
        {
            // Only JsonException is caught. Exceptions raised inside Validate are handled there,
            // and the geometric reason they carry is kept.
            return ToolArgumentValidation.Invalid("invalid_plate", "板件参数类型不正确、缺少长宽w/h或含未知字段；尚未绘图。");
        }
    }

    /// <summary>
    /// Checks run in the order outline, holes, slots, texts, symbols, parts, sheet, and the first
    /// failure is returned. A pinned paper or scale is last checked against the real layout.
    /// </summary>
    public static ToolArgumentValidation Validate(PlateDrawingArguments p) => Validate(p, true);

    /// <summary>
    /// Layout skips the pinned-sheet check (sheet = false), so an overflowing pinned sheet is
    /// still laid out and reported through its “超出图框” note.
    /// </summary>
    private static ToolArgumentValidation Validate(PlateDrawingArguments p, bool sheet)
    {
        // Every problem gets the invalid_plate code and the not-yet-drawn suffix. An
        // ArgumentException message has its trailing punctuation trimmed first, so the suffix is
        // never doubled.
        ToolArgumentValidation Fail(string s) => ToolArgumentValidation.Invalid("invalid_plate", s + "；尚未绘图。");
        try
        {
            // Check returns null when every rule passes, so the pattern match splits the success
            // path from the failure path.
            return Check(p, sheet) is { } problem ? Fail(problem) : ToolArgumentValidation.Validated();
        }
        catch (ArgumentException e)
        {
            // Geometry helpers report degenerate outlines by throwing; the reason is passed on.
            return Fail(e.Message.TrimEnd('。', '；'));
        }
    }

    /// <summary>
    /// Each rule returns at its first failure. Later rules can therefore rely on earlier ones: the
    /// geometry tests use only finite sizes, and hole kinds are already among the known values when
    /// KindProblem runs.
    /// </summary>
    private static string? Check(PlateDrawingArguments p, bool sheet)
    {
        if (p is null) return "缺少板件参数";
        // IsFinite rejects NaN and both infinities, so a value like NaN cannot slip past the
        // comparisons, which are all false for NaN.
        if (!double.IsFinite(p.W) || !double.IsFinite(p.H) || p.W <= 0 || p.H <= 0 || p.W > MaxSize || p.H > MaxSize)
            return $"板件长宽w/h须为大于0且不超过{N(MaxSize)} mm的有限数值";
        if (!double.IsFinite(p.T) || p.T < 0 || p.T > MaxSize) return "板厚t须为非负有限数值";
        if (p.Orientation is not (null or "portrait" or "landscape")) return "图纸方向须为portrait或landscape";
        if (p.Design is not null && PartDesigns.Problem(p.Design) is { } design) return design;
        // The short side bounds corner radius, chamfer and hole diameter alike. For W=200 and
        // H=100, m=100, so r and c must stay below 50 and d below 100.
        double m = Math.Min(p.W, p.H);
        if (!double.IsFinite(p.R) || p.R < 0 || 2 * p.R >= m) return $"圆角r须为非负数且小于板短边的一半（{N(m / 2)}）";
        if (!double.IsFinite(p.C) || p.C < 0 || 2 * p.C >= m) return $"倒角c须为非负数且小于板短边的一半（{N(m / 2)}）";
        // Chamfer mode is exclusive. Inside and StraightSide treat a plate with C>0 as a plain
        // rectangle whose four corners are cut on the 45° line.
        if (p.C > 0 && (p.R != 0 || p.Profile is not null)) return "四角倒角c与圆角r、自定义轮廓profile不能同时使用";
        if (PlateProfileGeometry.Problem(p) is { } profile) return profile;
        // Any hole kind other than through, or any slot, needs t=0. KeepGivenThickness can move a
        // given thickness into the technical notes before this check.
        if (p.T > 0 && FaceOnlyFeatures(p)) return "沉孔、沉头孔、螺纹孔和腰形孔目前只画板面视图，t须为0（板厚写进技术要求）";

        var holes = p.Holes ?? [];
        // Group count is limited before anything is expanded. The grid checks below then keep each
        // group at 64×64 or fewer.
        if (holes.Length > 32) return "孔组最多32组";
        var disks = new List<(CadPoint Center, double Radius, string What)>();
        for (int i = 0; i < holes.Length; i++)
        {
            var g = holes[i];
            // Messages number groups from 1, while the hole index in a geometric tolerance counts
            // from 0.
            string what = $"第{i + 1}组孔";
            if (g is null) return what + "参数为空";
            if (!double.IsFinite(g.X) || !double.IsFinite(g.Y) || !double.IsFinite(g.D) || g.D <= 0 || g.D >= m)
                return what + "的位置须为有限数值，孔径d须大于0且小于板短边";
            // The `is < 1 or > 64` pattern rejects both zero and negative counts, and also grids
            // too large to expand.
            if (g.Nx is < 1 or > 64 || g.Ny is < 1 or > 64) return what + "的nx/ny须为1至64";
            if (!double.IsFinite(g.Dx) || !double.IsFinite(g.Dy) || g.Dx < 0 || g.Dy < 0) return what + "的孔距dx/dy须为非负有限数值";
            if (!Datums.Contains(g.Datum)) return what + "的datum须为bottomLeft、bottomRight、topLeft、topRight、center或vertex";
            // The `==` on the left is evaluated first, so the line reads as an exclusive-or. It
            // fails when datum is vertex but no vertex number is given, and also when a vertex
            // number comes with any other datum.
            if (g.Datum == "vertex" != (g.Vertex is not null)) return what + "只有datum=vertex时填vertex（轮廓顶点号，从0起）";
            if (!Kinds.Contains(g.Kind)) return what + "的kind须为through、counterbore、countersink或thread";
            if (KindProblem(g) is { } kind) return what + kind;
            if (g.Kind == "thread")
            {
                if (g.Upper is not null || g.Lower is not null) return what + "是螺纹孔，公差只写螺纹公差带fit（如6H）";
                // A thread fit puts the digits first (6H), while a plain hole fit puts the letters
                // first (H7). The two regexes keep the codes from being swapped.
                if (g.Fit is not null && !Regex.IsMatch(g.Fit, "^\\d{1,2}[A-Za-z]{1,2}$", RegexOptions.CultureInvariant, Limit))
                    return what + $"的螺纹公差带“{g.Fit}”无效，应写成 6H 这样的代号";
            }
            else if (ToleranceProblem(g.Fit, g.Upper, g.Lower) is { } tolerance) return what + tolerance;
            // Each instance is tested with its widest circle, the counterbore or countersink
            // mouth. A mouth that crosses the outline is therefore refused even when the drilled
            // bore would fit.
            foreach (var center in Centers(p, g))
            {
                double r = OuterRadius(g);
                if (!Inside(p, center, r)) return what + $"有孔（中心{N(center.X)},{N(center.Y)}，外径Ø{N(2 * r)}）超出板外形，孔须完整落在板内";
                disks.Add((center, r, what));
            }
        }
        // Checked only after every group has passed, so the count covers real circles, including
        // grid copies.
        if (disks.Count > MaxHoles) return $"孔的总数不能超过{MaxHoles}个";
        // A pairwise test over all disks. At most 256 disks gives 32,640 pairs. The `<=` with 1e-7
        // counts touching circles as overlapping: two Ø10 holes 10 apart give 10 ≤ 5+5+1e-7, so
        // they are refused.
        for (int i = 0; i < disks.Count; i++)
            for (int j = i + 1; j < disks.Count; j++)
                if (ProfileEdge.Distance(disks[i].Center, disks[j].Center) <= disks[i].Radius + disks[j].Radius + 1e-7)
                    return disks[i].What == disks[j].What ? disks[i].What + "内的孔相交或重叠，请检查nx/ny与dx/dy" : $"{disks[i].What}与{disks[j].What}的孔相交或重叠";

        // The group limit comes first. Without it, expanding 16×64×64 slot instances could run
        // before the total is tested.
        if (p.Slots is { Length: > 16 }) return "腰形孔最多16组、合计64个";
        for (int i = 0; i < (p.Slots?.Length ?? 0); i++)
        {
            var s = p.Slots![i];
            string what = $"第{i + 1}组腰形孔";
            if (s is null) return what + "参数为空";
            if (!double.IsFinite(s.X) || !double.IsFinite(s.Y) || !double.IsFinite(s.Length) || !double.IsFinite(s.Width) || s.Length <= 0 || s.Width <= 0)
                return what + "的位置须为有限数值，length（两端圆心距）和width（槽宽）须为正数";
            // Only horizontal or vertical slots are accepted. SlotInstances lays the end centres
            // along x for 0 and along y for 90.
            if (s.Angle is not (0 or 90)) return what + "的angle只能为0（横放）或90（竖放）";
            if (s.Nx is < 1 or > 64 || s.Ny is < 1 or > 64 || !double.IsFinite(s.Dx) || !double.IsFinite(s.Dy) || s.Dx < 0 || s.Dy < 0)
                return what + "的nx/ny须为1至64，dx/dy须为非负有限数值";
        }
        // Instances are listed only after every count is known to be bounded.
        var slots = SlotInstances(p).ToArray();
        if (slots.Length > 64) return "腰形孔最多16组、合计64个";
        for (int i = 0; i < slots.Length; i++)
        {
            // a and b are the centres of the two end arcs, q is half the width, and index is the
            // zero-based group number used to rebuild the 1-based label.
            var (a, b, q, index) = slots[i];
            string what = $"第{index + 1}组腰形孔";
            // A slot is the sweep of a disk of radius q along a–b. Both end disks and the middle
            // disk must pass Inside before the slot counts as lying in the outline.
            if (!Inside(p, a, q) || !Inside(p, b, q) || !Inside(p, Mid(a, b), q)) return what + "超出板外形，腰形孔须完整落在板内";
            foreach (var disk in disks)
                if (SegmentDistance(disk.Center, a, b) <= disk.Radius + q + 1e-7) return $"{what}与{disk.What}的孔相交";
            for (int j = i + 1; j < slots.Length; j++)
                if (SegmentsDistance(a, b, slots[j].A, slots[j].B) <= q + slots[j].Q + 1e-7) return what + "与其它腰形孔相交";
        }

        // The name is required and limited to 24 UTF-16 characters. Material is optional, but when
        // given it obeys the same control-character rule.
        if (string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 24 || p.Name.Any(char.IsControl)
            || p.Material is { Length: > 20 } || p.Material?.Any(char.IsControl) == true) return "零件名称（不超过24字）或材料（不超过20字）文字无效";
        if (p.Tech is { Length: > 8 } || p.Tech?.Any(t => string.IsNullOrWhiteSpace(t) || t.Length > 64 || t.Any(char.IsControl)) == true
            || p.Assumptions is { Length: > 6 } || p.Assumptions?.Any(t => string.IsNullOrWhiteSpace(t) || t.Length > 160 || t.Any(char.IsControl)) == true)
            return "技术要求（最多8条、每条64字内）或假设（最多6条、每条160字内）文字无效";

        // Roughness text counts as valid when RoughnessSymbol.Normalize accepts it. Any value it
        // returns null for is refused.
        if (p.Roughness is not null && RoughnessSymbol.Normalize(p.Roughness) is null) return "其余粗糙度写成 Ra 6.3 或 Rz 25";
        var edges = p.EdgeRoughness ?? [];
        if (edges.Length > 8) return "边的粗糙度最多8处";
        foreach (var e in edges)
        {
            // The null test comes first, so the checks after it and the Distinct call below never
            // read a null entry. A side is also refused when StraightSide finds no straight edge
            // there, for example on a custom outline that only touches that side at a vertex.
            if (e is null || !Sides.Contains(e.Side) || EdgeAnchor(p, e.Side) is null) return "边的粗糙度side须为bottom、top、left或right，且该侧须有直边";
            if (RoughnessSymbol.Normalize(e.Value) is null) return $"{SideName(e.Side)}的粗糙度“{e.Value}”应写成 Ra 3.2 或 Rz 12.5";
        }
        // Duplicate sides show up as a shorter distinct count. Two bottom entries give 1 ≠ 2.
        if (edges.Select(e => e.Side).Distinct().Count() != edges.Length) return "同一侧边只标一个粗糙度";
        // Symbol placement uses the frame region, as GeneralRoughness does through
        // CompositeLayout. Without a frame there is nowhere to put the symbols.
        if ((p.Roughness is not null || edges.Length > 0) && !p.Frame) return "粗糙度符号需要图框来确定摆放区域";
        if (SymbolProblem(p) is { } symbol) return symbol;

        // The parts-list table and balloons both sit in a framed sheet. TableBox returns null
        // without a frame.
        if ((p.Bom || p.Balloons) && !p.Frame) return "明细表和球标需要带标题栏的图框";
        if (p.Parts is { Length: > 0 })
        {
            if (!p.Frame) return "配件示意需要图框来确定摆放区域";
            // Null items fail this line first, so the catalogue lookup and the sum on the next
            // lines never read a null item.
            if (p.Parts.Length > 6 || p.Parts.Any(i => i is null || i.Count < 1 || i.Count > 10)) return "配件最多6种、每种1至10件";
            if (p.Parts.FirstOrDefault(i => BuiltInStandardParts.Find(i.Id) is null) is { } bad) return "配件编号不在标准件目录中：" + bad.Id;
            if (p.Parts.Sum(i => i.Count) > 12) return "配件合计不能超过12件";
        }
        // Origin coordinates beyond ±1e8 are refused together with an unknown paper or an invalid
        // scale, all under one message.
        if ((p.Paper is not null && !Papers.Contains(p.Paper)) || (p.Scale is { } scale && !DrawingScale.Valid(scale))
            || p.Origin is { } origin && (!origin.IsFinite || Math.Abs(origin.X) > 1e8 || Math.Abs(origin.Y) > 1e8))
            return "图幅、比例或图纸原点无效";
        if (p.Title is { Count: > 0 })
        {
            if (!p.Frame) return "填写标题栏须启用图框";
            // Normalize is called only to see whether it throws. Its result is discarded here and
            // its message becomes the problem.
            try { ParametricPartTitle.Normalize(p.Title, p.Name, "板件"); }
            catch (ArgumentException exception) { return exception.Message.TrimEnd('。', '；'); }
        }
        // A pinned sheet is refused when the views do not fit it; an unpinned sheet always gets
        // the layout's own choice.
        if (sheet && p.Frame && (p.Paper is not null || p.Scale is not null) && Overflows(Fit(p)))
            return $"按{p.Paper ?? "自动图幅"}{(p.Scale is { } pinned ? "、" + DrawingScale.Text(pinned) : "")}放不下板件视图和尺寸，请加大图幅或改用更小的比例，或不写图幅比例由程序选";
        return null;
    }

    /// <summary>Fields that belong to another hole kind are refused rather than ignored.</summary>
    private static string? KindProblem(PlateHoleGroup g)
    {
        // Null, NaN, infinities, zero and negatives all count as not positive. The later `g.Cd <=
        // g.D` runs only for a Cd value that already passed.
        bool Positive(double? v) => v is { } x && double.IsFinite(x) && x > 0;
        switch (g.Kind)
        {
            case "counterbore":
                // Example: D=9 needs a cd above 9, such as 15. A cd equal to D would draw no
                // visible counterbore ring.
                if (!Positive(g.Cd) || g.Cd <= g.D) return $"是沉孔，cd（沉孔直径）须大于孔径Ø{N(g.D)}";
                if (g.Cdepth is not null && !Positive(g.Cdepth)) return "的沉孔深cdepth须为正数";
                if (g.Angle is not null || g.Pitch is not null) return "是沉孔，不填angle和pitch";
                return null;
            case "countersink":
                if (!Positive(g.Cd) || g.Cd <= g.D) return $"是沉头孔，cd（锥口直径）须大于孔径Ø{N(g.D)}";
                if (g.Angle is { } angle && (!double.IsFinite(angle) || angle <= 0 || angle >= 180)) return "的锥角angle须在0至180度之间";
                if (g.Cdepth is not null || g.Pitch is not null) return "是沉头孔，不填cdepth和pitch";
                return null;
            case "thread":
                // The nominal diameter is turned into a metric code and looked up. D=8 gives "M8".
                // D=8.5 gives "M8.5", and the message reports it as outside the accepted coarse
                // series when the lookup returns null.
                if (RevolveHoles.Thread("M" + N(g.D)) is null) return $"是螺纹孔，d须为M3至M48的粗牙公称直径，收到{N(g.D)}";
                // A pitch is tested by looking up the fine-thread code. D=8 with pitch 1 looks up
                // "M8×1", and a null lookup rejects the pitch.
                if (g.Pitch is { } pitch && (!double.IsFinite(pitch) || pitch <= 0 || RevolveHoles.Thread($"M{N(g.D)}×{N(pitch)}") is null))
                    return $"的螺距pitch须为正数且不大于M{N(g.D)}的粗牙螺距";
                if (g.Cd is not null || g.Cdepth is not null || g.Angle is not null) return "是螺纹孔，不填cd、cdepth和angle";
                return null;
            default:
                // The default branch handles "through", because Check has already rejected any
                // kind outside the four known values.
                if (g.Cd is not null || g.Cdepth is not null || g.Angle is not null || g.Pitch is not null) return "是通孔，不填cd、cdepth、angle和pitch";
                return null;
        }
    }

    /// <summary>Same rules as the revolve tool: a fit code or a pair of deviations, not both.</summary>
    private static string? ToleranceProblem(string? fit, double? upper, double? lower)
    {
        // The code is letters then digits, with one or two of each: H7, h6 and js6 match, but 6H
        // does not.
        if (fit is not null && !Regex.IsMatch(fit, "^[A-Za-z]{1,2}\\d{1,2}$", RegexOptions.CultureInvariant, Limit))
            return $"的公差带代号“{fit}”无效，应写成 H7 这样的代号";
        if (fit is not null && (upper is not null || lower is not null)) return "请只给公差带代号或上下偏差其中一种";
        // Exactly one of the two deviations being given is refused. Both null means no deviation
        // tolerance at all.
        if ((upper is null) != (lower is null)) return "的上下偏差须成对给出";
        // Example: upper 0.02, lower 0 passes. Equal values, upper below lower, or either beyond
        // ±5 are refused.
        if (upper is { } up && lower is { } lo && (!double.IsFinite(up) || !double.IsFinite(lo) || up <= lo || Math.Abs(up) > 5 || Math.Abs(lo) > 5))
            return "的上偏差须大于下偏差，且绝对值不超过 5 mm";
        return null;
    }

    /// <summary>Datums sit on a straight side; a tolerance names either a side or a hole group.</summary>
    private static string? SymbolProblem(PlateDrawingArguments p)
    {
        var datums = p.Datums ?? [];
        var items = p.Geometric ?? [];
        // With neither datums nor geometric items the frame is not required, so the frame test
        // comes after this early return.
        if (datums.Length == 0 && items.Length == 0) return null;
        if (!p.Frame) return "基准和形位公差需要图框来确定摆放区域";
        if (datums.Length > 6 || items.Length > 8) return "基准最多6个、形位公差最多8项";
        foreach (var d in datums)
        {
            if (d is null || !GeometricTolerance.ValidLetter(d.Letter))
                return "基准字母须为单个大写字母，且不用 " + string.Join("、", GeometricTolerance.ForbiddenLetters.ToCharArray());
            if (!Sides.Contains(d.Side) || EdgeAnchor(p, d.Side) is null) return $"基准 {d.Letter} 的side须为bottom、top、left或right，且该侧须有直边";
        }
        // Letters and sides must each be unique. A letter must name one feature, and one side
        // carries at most one datum flag.
        if (datums.Select(d => d.Letter).Distinct().Count() != datums.Length) return "基准字母不能重复";
        if (datums.Select(d => d.Side).Distinct().Count() != datums.Length) return "同一侧边只标一个基准";
        for (int i = 0; i < items.Length; i++)
        {
            var t = items[i];
            string prefix = $"第{i + 1}项形位公差";
            if (t is null) return prefix + "为空";
            var spec = GeometricTolerance.Parse(t.Spec, out var problem);
            if (spec is null) return $"{prefix}“{t.Spec}”：{problem}";
            // Comparing the two null tests as equal catches both errors: neither target given, or
            // both given.
            if ((t.Side is null) == (t.Hole is null)) return prefix + "须且只能写side（某侧直边）或hole（孔组序号）其一";
            if (t.Side is { } side && (!Sides.Contains(side) || EdgeAnchor(p, side) is null)) return prefix + "的side须为bottom、top、left或right，且该侧须有直边";
            // The hole index counts from 0 and must be below the number of groups, so the null
            // groups that keep a position are still counted.
            if (t.Hole is { } hole && (hole < 0 || hole >= (p.Holes?.Length ?? 0))) return $"{prefix}的hole={hole}无效，孔组从0编号";
            // Every datum letter in the tolerance frame must be flagged in datums. The first
            // undeclared one is reported.
            if (spec.Datums.FirstOrDefault(letter => datums.All(d => d.Letter != letter)) is { } unknown)
                return $"{prefix}引用了基准 {unknown}，但没有在 datums 中标出该基准";
            // A side tolerance referring to the datum on that same side would use a feature as its
            // own reference.
            if (t.Side is not null && datums.Any(d => d.Side == t.Side && spec.Datums.Contains(d.Letter))) return prefix + "：被测要素不能以自身为基准";
        }
        return null;
    }

    // ------------------------------------------------------------------
    // 请求核对
    // ------------------------------------------------------------------

    /// <summary>
    /// 助手方案漏掉了用户明确给出的尺寸或要求的孔型、腰形孔、粗糙度、公差、基准、明细表时反馈。
    /// 只看用户未否定的子句；first mismatch wins.
    /// </summary>
    public static string? RequestProblem(PlateDrawingArguments p, IReadOnlyList<PlanningMessage> messages)
    {
        // Explicit dimensions the user gave are compared first. Any mismatch there takes priority
        // over the feature checks below.
        if (ParametricDimensionIntent.ReadPlate(messages).Problem(p) is { } given) return given;
        // Clauses holding a negation are dropped, so "不要沉孔" cannot ask for a counterbore.
        var request = string.Join("；", messages.Where(m => m.Role == "user")
            .SelectMany(m => Regex.Split(m.Content, "[，,；;。\\r\\n]"))
            .Where(clause => !Regex.IsMatch(clause, "不要|不带|无需|不用|不需要|不画|不加|取消")));
        bool Asked(string pattern) => Regex.IsMatch(request, pattern, RegexOptions.CultureInvariant, Limit);
        var holes = (p.Holes ?? []).Where(g => g is not null).ToArray();
        // Countersink is tested before counterbore. Because of the lookbehind in the next pattern,
        // "锥形沉孔" asks only for a countersink, while a bare "沉孔" asks for a counterbore.
        if (Asked("沉头孔|埋头孔|锥形沉孔") && !holes.Any(g => g.Kind == "countersink"))
            return "用户要求沉头孔，对应孔组须写kind=countersink并填cd（锥口直径）";
        if (Asked("(?<!锥形)沉孔|锪孔|锪平") && !holes.Any(g => g.Kind == "counterbore"))
            return "用户要求沉孔，对应孔组须写kind=counterbore并填cd（沉孔直径），给了沉孔深再填cdepth";
        // Two orders are read: M-size then the thread word within 12 characters without crossing a
        // clause or another M, or the thread word then an M-size within 6 characters. "4个M8螺纹孔"
        // gives d=8, and a thread group with D=8 must then exist.
        foreach (Match metric in Regex.Matches(request, "[Mm]\\s*(?<d>\\d+(?:\\.\\d+)?)(?:\\s*[×xX*]\\s*\\d+(?:\\.\\d+)?)?[^；M]{0,12}?(?:螺纹孔|螺孔)|(?:螺纹孔|螺孔)[^；]{0,6}?[Mm]\\s*(?<d>\\d+(?:\\.\\d+)?)", RegexOptions.CultureInvariant, Limit))
        {
            double d = double.Parse(metric.Groups["d"].Value, CultureInfo.InvariantCulture);
            if (!holes.Any(g => g.Kind == "thread" && Math.Abs(g.D - d) < 1e-9))
                return $"用户要求M{N(d)}螺纹孔，对应孔组须写kind=thread、d={N(d)}";
        }
        // This generic check covers thread requests that name no size, which the metric loop above
        // cannot match.
        if (Asked("螺纹孔|螺孔|攻丝|攻牙") && !holes.Any(g => g.Kind == "thread"))
            return "用户要求螺纹孔，对应孔组须写kind=thread，d为公称直径";
        if (Asked("腰形孔|腰孔|长圆孔|长圆槽|腰形槽") && p.Slots is not { Length: > 0 })
            return "用户要求腰形孔，须写进slots（length为两端圆心距、width为槽宽），不要写进holes";
        // A chamfer size written either way ("倒角C2" or "C2倒角") asks for a corner chamfer. A custom
        // profile is exempt, because its corners come from the profile itself.
        if (Asked("倒角\\s*C?\\s*\\d|(?<![A-Za-z])C\\s*\\d+(?:\\.\\d+)?\\s*倒角") && p.C <= 0 && p.Profile is null)
            return "用户要求四角倒角，须填c（倒角边距），r=0";
        if (Asked("明细表|明细栏") && !p.Bom) return "用户要求明细表，须填bom=true";
        // Balloons count only when the flag is set. The message also asks for bom, because
        // balloons point at parts-list rows.
        if (Asked("球标|序号|件号") && !p.Balloons) return "用户要求球标，须填balloons=true（同时bom=true）";
        if (Asked("配件|配套|附带|随附|另附") && p.Parts is not { Length: > 0 }) return "用户要求配件示意，parts须按本轮可选标准件ID填写";
        // Both sides of the comparison are normalised, so spelling differences such as "ra3.2" and
        // "Ra 3.2" do not count as missing.
        var roughness = (p.EdgeRoughness ?? []).Select(e => e?.Value).Append(p.Roughness)
            .Select(RoughnessSymbol.Normalize).Where(v => v is not null).ToHashSet();
        // The pattern ignores case, and each mention is normalised before lookup. A mention that
        // Normalize rejects is skipped rather than reported.
        foreach (Match mention in Regex.Matches(request, "(?:Ra|Rz)\\s*\\d+(?:\\.\\d+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit))
            if (RoughnessSymbol.Normalize(mention.Value) is { } value && !roughness.Contains(value))
                return "助手方案遗漏表面粗糙度 " + value + "，请写进roughness（其余表面）或edgeRoughness（某侧直边）";
        // Reads forms such as "Ø20H7". The lookahead at the start of the fit keeps a count like
        // "x2" from being read as a fit, and the final lookahead stops "H7" being cut out of
        // "H7.5". A group with D=20 and fit exactly "H7" must then exist.
        foreach (Match mention in Regex.Matches(request, "[ØΦφ⌀]\\s*(?<d>\\d+(?:\\.\\d+)?)\\s*(?<fit>(?![xX]\\d)[A-Za-z]{1,2}\\d{1,2})(?![\\d.])", RegexOptions.CultureInvariant, Limit))
        {
            double d = double.Parse(mention.Groups["d"].Value, CultureInfo.InvariantCulture);
            string fit = mention.Groups["fit"].Value;
            if (!holes.Any(g => Math.Abs(g.D - d) < 1e-7 && g.Fit == fit))
                return $"助手方案遗漏 Ø{N(d)}{fit} 的孔公差，请写进孔径为 {N(d)} 的孔组fit";
        }
        // Kinds are collected from the specs that parse, and unparsable entries are dropped.
        // Validate has already rejected those in a validated record.
        var kinds = (p.Geometric ?? []).Select(g => g is null ? null : GeometricTolerance.Parse(g.Spec, out _)?.Kind).Where(k => k is not null).ToHashSet();
        foreach (Match mention in GeometricTolerance.Mention.Matches(request))
            if (GeometricTolerance.Find(mention.Value) is { } kind && !kinds.Contains(kind.Id))
                return "助手方案遗漏形位公差“" + kind.Name + "”，请写进geometric";
        var letters = (p.Datums ?? []).Where(d => d is not null).Select(d => d.Letter).ToHashSet();
        // "基准A-B" names two letters. The group `b` is empty when absent, and the Length filter
        // drops it.
        foreach (Match mention in Regex.Matches(request, "基准\\s*(?<a>[A-Z])(?:\\s*[-—–]\\s*(?<b>[A-Z]))?(?![A-Za-z])", RegexOptions.CultureInvariant, Limit))
            foreach (var letter in new[] { mention.Groups["a"].Value, mention.Groups["b"].Value }.Where(l => l.Length == 1))
                if (!letters.Contains(letter)) return "助手方案遗漏基准 " + letter + "，请写进datums";
        return null;
    }

    /// <summary>
    /// 用户最新一句里描述板件特征的子句不止一条时，逐条列出，提醒每条只落到它自己的特征；否则为空串。
    /// </summary>
    public static string ClauseGuide(IReadOnlyList<PlanningMessage> messages)
    {
        // Only the latest user turn is read, and earlier turns are ignored. With no user turn the
        // text is empty and the result is "".
        var latest = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        // Only clauses holding a feature keyword are kept, and at most 12 of them. Negated clauses
        // are not dropped here, because the guide text itself tells the model not to draw them.
        var clauses = Regex.Split(latest, "[，,；;。\\r\\n]")
            .Select(c => c.Trim())
            .Where(c => c.Length > 0 && Regex.IsMatch(c, "孔|槽|倒角|圆角|[RC]\\s*\\d|粗糙度|Ra|Rz|公差|基准|度\\s*[ØΦφ⌀]?\\d|配件|明细|球标|序号|技术要求", RegexOptions.CultureInvariant, Limit))
            .Take(12).ToArray();
        // A single feature clause needs no cross-mapping hint, so it returns the empty string,
        // which appends nothing to the prompt.
        if (clauses.Length < 2) return "";
        return "\n用户原话按子句逐条对应，每条只填到它所说的那个特征，数字不挪用到别的特征，否定的子句不画："
            + string.Join("；", clauses.Select((c, i) => $"{i + 1}.{c}")) + "。";
    }

    // ------------------------------------------------------------------
    // 读入前的整理（PartRepair 依次调用）
    // ------------------------------------------------------------------

    /// <summary>
    /// paper 写成“A3横向”“a3 landscape”时拆成 paper=A3 与 orientation；orientation 的中文或别名换成
    /// portrait/landscape；scale 写成 "1:2" 字串时换成数值。没有可改的返回原元素。
    /// </summary>
    public static JsonElement NormalizePaper(JsonElement raw)
    {
        // The rewrite works on a mutable copy. A payload that is not a JSON object comes back
        // unchanged for Decode to reject.
        if (JsonNode.Parse(raw.GetRawText()) is not JsonObject root) return raw;
        var changed = false;
        // Landscape words are tested first, so text holding both kinds of word maps to landscape.
        // Text with neither gives null and is left alone.
        string? Orientation(string text) =>
            Regex.IsMatch(text, "横|landscape|horizontal|wide", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit) ? "landscape"
            : Regex.IsMatch(text, "竖|纵|portrait|vertical|tall", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit) ? "portrait" : null;
        var orientationKey = Key(root, "orientation");
        // Canonical values and unrecognised text are both kept. Only a string that maps to a
        // different canonical value is rewritten.
        if (orientationKey is not null && root[orientationKey] is JsonValue ov && ov.GetValueKind() == JsonValueKind.String
            && ov.GetValue<string>() is var given && given is not ("portrait" or "landscape") && Orientation(given) is { } mapped)
        {
            root[orientationKey] = mapped;
            changed = true;
        }
        var paperKey = Key(root, "paper");
        if (paperKey is not null && root[paperKey] is JsonValue pv && pv.GetValueKind() == JsonValueKind.String)
        {
            var text = pv.GetValue<string>().Trim();
            // Accepts A0 to A4 with any case, optional spacing and trailing words. "a3 landscape"
            // gives n=3 and the rest " landscape". An exact "A3" fails the inequality test and is
            // not rewritten.
            var match = Regex.Match(text, "^[Aa]\\s*(?<n>[0-4])(?<rest>.*)$", RegexOptions.CultureInvariant, Limit);
            if (match.Success && text != "A" + match.Groups["n"].Value)
            {
                root[paperKey] = "A" + match.Groups["n"].Value;
                // An orientation written inside paper only fills a missing orientation field.
                if (orientationKey is null && Orientation(match.Groups["rest"].Value) is { } inPaper) root["orientation"] = inPaper;
                changed = true;
            }
        }
        var scaleKey = Key(root, "scale");
        if (scaleKey is not null && root[scaleKey] is JsonValue sv && sv.GetValueKind() == JsonValueKind.String
            && DrawingScale.TryParse(sv.GetValue<string>(), out var scale))
        {
            // Replacing the string with the parsed number lets the strict Decode bind scale. A
            // string that DrawingScale.TryParse rejects stays as it was.
            root[scaleKey] = scale;
            changed = true;
        }
        // Re-serialising only on change keeps the input identical when nothing applied, so
        // PartRepair can tell whether this pass did anything.
        return changed ? JsonSerializer.SerializeToElement(root) : raw;
    }

    /// <summary>
    /// 腰形孔只认 slots：单个 slot 对象包成 slots 数组；holes 里写了 length/width 或 kind=slot 的条目
    /// 挪进 slots（l→length、w→width，没写 width 时用 d）。没有可改的返回原元素。
    /// </summary>
    public static JsonElement NormalizeSlotEntries(JsonElement raw)
    {
        if (JsonNode.Parse(raw.GetRawText()) is not JsonObject root) return raw;
        var changed = false;
        var slotsKey = Key(root, "slots");
        // A lone "slot" field is moved only when no "slots" field exists. An array is kept as is,
        // and a single object is wrapped in a new array.
        if (Key(root, "slot") is { } single && slotsKey is null)
        {
            var node = root[single];
            root.Remove(single);
            root["slots"] = node is JsonArray ? node : new JsonArray(node);
            slotsKey = "slots";
            changed = true;
        }
        var holesKey = Key(root, "holes");
        if (holesKey is not null && root[holesKey] is JsonArray holes)
        {
            var moved = new List<JsonObject>();
            // The snapshot lets entries be removed from holes during the loop without breaking
            // enumeration.
            foreach (var hole in holes.OfType<JsonObject>().ToArray())
            {
                // An entry counts as a slot when its kind names one, in English or Chinese,
                // ignoring case.
                bool slotKind = Key(hole, "kind") is { } k && hole[k] is JsonValue kv && kv.GetValueKind() == JsonValueKind.String
                    && Regex.IsMatch(kv.GetValue<string>(), "^(?:slot|oblong|腰形孔|腰孔|长圆孔|长圆槽|腰形槽)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
                // An entry also counts as a slot by its shape: a length (length or l) together
                // with a width (width, w or d).
                bool slotShape = (Key(hole, "length") ?? Key(hole, "l")) is not null && (Key(hole, "width") ?? Key(hole, "w") ?? Key(hole, "d")) is not null;
                if (!slotKind && !slotShape) continue;
                holes.Remove(hole);
                var slot = new JsonObject();
                foreach (var (name, value) in hole.ToArray())
                {
                    // Only slot fields carry over. Hole-only fields such as d, kind, fit and datum
                    // are dropped, with d kept only as the width fallback below. A "len" field is
                    // renamed when the entry was already picked up by kind or another length key.
                    var canonical = name.ToLowerInvariant() switch
                    {
                        "l" or "length" or "len" => "length",
                        "w" or "width" => "width",
                        "x" or "y" or "angle" or "nx" or "ny" or "dx" or "dy" => name.ToLowerInvariant(),
                        _ => null
                    };
                    // When two spellings map to the same name, the first in property order is
                    // kept. DeepClone is needed because a node cannot have two parents.
                    if (canonical is not null && !slot.ContainsKey(canonical)) slot[canonical] = value?.DeepClone();
                }
                // A hole diameter stands in for a missing slot width. {x, y, l:30, d:10} becomes
                // {x, y, length:30, width:10}.
                if (!slot.ContainsKey("width") && Key(hole, "d") is { } d) slot["width"] = hole[d]?.DeepClone();
                moved.Add(slot);
            }
            if (moved.Count > 0)
            {
                // A holes array emptied by the move is removed, so an empty holes field is not
                // left in the payload.
                if (holes.Count == 0) root.Remove(holesKey);
                // An existing slots array is appended to. A slots field that is not an array is
                // replaced by a new array holding only the moved entries.
                if (slotsKey is null || root[slotsKey] is not JsonArray list) { list = new JsonArray(); root[slotsKey ?? "slots"] = list; }
                foreach (var slot in moved) list.Add(slot);
                changed = true;
            }
        }
        return changed ? JsonSerializer.SerializeToElement(root) : raw;
    }

    /// <summary>
    /// profile 写成顶点式 {vertices:[{x,y,fillet}],closed:true} 时展开成 start/segments（板件外形总是闭合的）。
    /// 顶点写错时 DrawPathVertices 抛 ArgumentException。
    /// </summary>
    public static JsonElement PrepareProfile(JsonElement raw)
    {
        // Nothing happens unless profile is an object with a vertices field in any letter case. A
        // profile already written as start/segments passes through untouched.
        if (JsonNode.Parse(raw.GetRawText()) is not JsonObject root || Key(root, "profile") is not { } key
            || root[key] is not JsonObject profile || Key(profile, "vertices") is not { } vertices) return raw;
        // The field is renamed to its exact spelling, because the expansion reads the canonical
        // field names.
        if (vertices != "vertices") { profile["vertices"] = profile[vertices]?.DeepClone(); profile.Remove(vertices); }
        // A plate outline is always closed, so a missing closed flag is filled in before
        // expansion.
        if (Key(profile, "closed") is not { } closed) profile["closed"] = true;
        else if (closed != "closed") { profile["closed"] = profile[closed]?.DeepClone(); profile.Remove(closed); }
        // Expansion failures are not caught here. The ArgumentException reaches the caller in
        // PartRepair.
        var expanded = DrawPathVertices.Expand(JsonSerializer.SerializeToElement(profile));
        root[key] = JsonNode.Parse(expanded.GetRawText());
        // Once vertices are found the output is always re-serialised, unlike the Normalize passes,
        // which return the original element when nothing changed.
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// 孔型 kind 与定位 datum 的中文或别名换成规范写法（through/counterbore/countersink/thread，
    /// bottomLeft…）。认不出的保持原样交给 Validate。没有可改的返回原元素。
    /// </summary>
    public static JsonElement NormalizeKinds(JsonElement raw)
    {
        // Only hole entries that are JSON objects are visited. Other array items stay in place for
        // Decode to reject.
        if (JsonNode.Parse(raw.GetRawText()) is not JsonObject root || Key(root, "holes") is not { } key || root[key] is not JsonArray holes) return raw;
        var changed = false;
        foreach (var hole in holes.OfType<JsonObject>())
        {
            // The value is lowercased, then spaces, underscores and hyphens are stripped before
            // matching, so "Counter-Bore" and "counter_bore" both map to counterbore.
            changed |= Rewrite(hole, "kind", text => Regex.Replace(text.Trim().ToLowerInvariant(), "[\\s_-]", "") switch
            {
                "through" or "thru" or "plain" or "hole" or "drill" or "simple" or "通孔" or "光孔" or "孔" => "through",
                "counterbore" or "counterbored" or "cbore" or "spotface" or "沉孔" or "柱形沉孔" or "锪孔" or "锪平" => "counterbore",
                "countersink" or "countersunk" or "csk" or "沉头孔" or "埋头孔" or "锥形沉孔" => "countersink",
                "thread" or "threaded" or "tapped" or "tap" or "螺纹孔" or "螺孔" or "螺纹" => "thread",
                _ => null
            });
            changed |= Rewrite(hole, "datum", text => Regex.Replace(text.Trim().ToLowerInvariant(), "[\\s_-]", "") switch
            {
                "bottomleft" or "lowerleft" or "leftbottom" or "左下" or "左下角" => "bottomLeft",
                "bottomright" or "lowerright" or "rightbottom" or "右下" or "右下角" => "bottomRight",
                "topleft" or "upperleft" or "lefttop" or "左上" or "左上角" => "topLeft",
                "topright" or "upperright" or "righttop" or "右上" or "右上角" => "topRight",
                "center" or "centre" or "middle" or "中心" or "板中心" => "center",
                "vertex" or "顶点" => "vertex",
                _ => null
            });
        }
        // `changed |=` keeps the flag set once any entry is rewritten, and every entry is still
        // visited.
        return changed ? JsonSerializer.SerializeToElement(root) : raw;

        // Returns false when the field is missing, is not a string, is unmapped, or is already
        // canonical under the canonical key. Otherwise the old key is removed and the canonical
        // key is written, so "Kind":"沉孔" becomes "kind":"counterbore".
        static bool Rewrite(JsonObject hole, string field, Func<string, string?> map)
        {
            if (Key(hole, field) is not { } name || hole[name] is not JsonValue value || value.GetValueKind() != JsonValueKind.String) return false;
            var text = value.GetValue<string>();
            if (map(text) is not { } canonical || (canonical == text && name == field)) return false;
            hole.Remove(name);
            hole[field] = canonical;
            return true;
        }
    }

    /// <summary>
    /// 有沉孔、沉头孔、螺纹孔或腰形孔时只画板面视图：给了的板厚不丢，改写进技术要求（“板厚 8。”），t 置 0。
    /// </summary>
    public static PlateDrawingArguments KeepGivenThickness(PlateDrawingArguments p)
    {
        // `!(p.T > 0)` also catches NaN, so a plate without a positive thickness is returned as it
        // is.
        if (!(p.T > 0) || !FaceOnlyFeatures(p)) return p;
        var line = "板厚 " + N(p.T) + "。";
        var tech = p.Tech ?? [];
        // T=8 with a thread group gives T=0 and a tech list starting with "板厚 8。". When a note
        // already mentions thickness, the notes are left as they are and no second line is added.
        return p with { T = 0, Tech = tech.Any(t => t?.Contains("板厚", StringComparison.Ordinal) == true) ? p.Tech : [line, .. tech] };
    }

    /// <summary>沉孔、沉头孔、螺纹孔和腰形孔只画板面视图。</summary>
    public static bool FaceOnlyFeatures(PlateDrawingArguments p) =>
        p.Holes?.Any(g => g is not null && g.Kind != "through") == true || p.Slots is { Length: > 0 };

    // ------------------------------------------------------------------
    // 孔、文字与明细
    // ------------------------------------------------------------------

    /// <summary>
    /// Every hole in plate-local coordinates, groups in order and rows (y) outer; a thread is drawn
    /// as its minor-diameter circle. Datums are resolved through PlateProfileGeometry.HoleDatum.
    /// </summary>
    public static ExampleCircle[] Holes(PlateDrawingArguments p) =>
        Instances(p).Select(h => new ExampleCircle(h.Center, BodyRadius(h.Group))).ToArray();

    /// <summary>螺纹小径按公称直径的 0.85 倍取（画图与钻底孔用）。</summary>
    public static double ThreadMinor(double major) => 0.85 * major;

    /// <summary>孔径标注的公差部分：公差带代号（螺纹为 6H 之类）、± 或上下偏差堆叠；没有时为空串。</summary>
    public static string ToleranceText(PlateHoleGroup group) =>
        RevolveDrawingTools.ToleranceText(group.Fit, group.Upper, group.Lower);

    /// <summary>“4×Ø9通孔、2×M8螺纹孔、腰形孔40×10”；没有孔时为“无孔”。</summary>
    public static string FeatureSummary(PlateDrawingArguments p)
    {
        // Entries are joined in order: all hole groups first, then all slot groups.
        var items = new List<string>();
        foreach (var g in p.Holes ?? [])
        {
            if (g is null) continue;
            // Validated grid sizes stay at 64 or below, so the product is at most 4096 and the
            // count prefix appears only when above 1.
            int n = g.Nx * g.Ny;
            string count = n > 1 ? n + "×" : "";
            // The shared tolerance text uses the CAD code for ±, which this plain summary swaps
            // for the symbol itself.
            string tolerance = ToleranceText(g).Replace("%%p", "±");
            // A stacked pair of deviations reads as (+0.02/0) in plain text.
            if (tolerance.StartsWith('{')) tolerance = $"({Signed(g.Upper ?? 0)}/{Signed(g.Lower ?? 0)})";
            // For a thread the fit is appended after a hyphen, as in "M8-6H". Missing counterbore
            // or countersink sizes print as 0, and a missing countersink angle prints as 90°.
            items.Add(g.Kind switch
            {
                "thread" => $"{count}M{N(g.D)}{(g.Fit is null ? "" : "-" + g.Fit)}螺纹孔",
                "counterbore" => $"{count}Ø{N(g.D)}{tolerance}沉孔Ø{N(g.Cd ?? 0)}{(g.Cdepth is { } depth ? "深" + N(depth) : "")}",
                "countersink" => $"{count}Ø{N(g.D)}{tolerance}沉头孔Ø{N(g.Cd ?? 0)}×{N(g.Angle ?? 90)}°",
                _ => $"{count}Ø{N(g.D)}{tolerance}通孔"
            });
        }
        foreach (var s in p.Slots ?? [])
        {
            if (s is null) continue;
            int n = s.Nx * s.Ny;
            // The printed length is the overall slot length, meaning the centre distance plus the
            // width. Length 30 and width 10 print as "腰形孔40×10".
            items.Add($"{(n > 1 ? n + "×" : "")}腰形孔{N(s.Length + s.Width)}×{N(s.Width)}");
        }
        return items.Count == 0 ? "无孔" : string.Join("、", items);
    }

    /// <summary>
    /// Estimated footprint of each accessory instance (counts expanded), in model millimetres: two
    /// views side by side from the two largest catalogue sizes, a washer face view as a square. The
    /// real footprint is measured when the parts are inserted.
    /// </summary>
    public static (double Width, double Height)[] PartEstimate(PlatePartItem[] parts)
    {
        // One entry per physical piece, in item order. A part with count 3 gives three equal
        // entries.
        var sizes = new List<(double Width, double Height)>();
        foreach (var item in parts ?? [])
        {
            if (item is null) continue;
            var part = BuiltInStandardParts.Find(item.Id);
            // Only positive, finite millimetre dimensions are used, largest first. An unknown id
            // gives an empty list.
            var dims = part?.Dimensions.Where(d => d.Unit is null or "mm" && double.IsFinite(d.Millimeters) && d.Millimeters > 0)
                .Select(d => d.Millimeters).OrderDescending().ToArray() ?? [];
            // With no usable dimension the size falls back to 10, and with one dimension next
            // equals big. Dimensions 40, 16 and 8 give big=40 and next=16.
            double big = dims.FirstOrDefault(10), next = dims.Skip(1).FirstOrDefault(big);
            // From the example above: a bolt-like part gives (40+16+10, 40) = (66, 40), the 10
            // being the gap between its two views, while a washer gives (40, 40).
            var size = part is BuiltInPlainWasherPart ? (big, big) : (big + next + 10, Math.Max(big, next));
            // A count below 1 still reserves one slot. Validated parts already have counts from 1
            // to 10.
            for (int k = 0; k < Math.Max(1, item.Count); k++) sizes.Add(size);
        }
        return sizes.ToArray();
    }

    /// <summary>
    /// Forwards the plate's own fields, so the drawing and any other caller build the same rows.
    /// </summary>
    public static BomRowDraft[] BomDrafts(PlateDrawingArguments p) => BomDrafts(p.Title, p.Name, p.Material, p.Parts);

    /// <summary>
    /// 明细表行：第1行是零件本身（代号取标题栏 DWG_CODE），其后每种配件一行（代号为标准号、名称为规格、
    /// 数量为件数）。行序与球标目标一一对应。
    /// </summary>
    public static BomRowDraft[] BomDrafts(Dictionary<string, string>? title, string name, string? material, PlatePartItem[]? parts)
    {
        // Row 1 is always the plate itself with quantity 1. Its code is empty when no title or no
        // DWG_CODE entry is given.
        var rows = new List<BomRowDraft>
        {
            new("1", title is not null && title.TryGetValue("DWG_CODE", out var code) ? code : "", name, "1", material ?? "")
        };
        foreach (var item in parts ?? [])
        {
            if (item is null) continue;
            var part = BuiltInStandardParts.Find(item.Id);
            // A bolt takes its catalogue standard code. Other parts take the code of their family,
            // and an unknown part gets "".
            string standard = part is BuiltInHexBoltPart bolt ? bolt.CatalogStandardCode
                : part is null ? "" : BuiltInStandardParts.FindFamily(part.FamilyId)?.StandardCode ?? "";
            // Rows are numbered by position, so numbering stays continuous when null items are
            // skipped. Only the text before the first hyphen of the standard code is kept.
            rows.Add(new BomRowDraft((rows.Count + 1).ToString(CultureInfo.InvariantCulture), standard.Split('-')[0].Trim(),
                part?.Specification ?? item.Id, item.Count.ToString(CultureInfo.InvariantCulture)));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// 明细表在图纸上占的框：贴标题栏上方、从内框右边向左按列排，与 BomTableGeometry.Layout 同一算法；
    /// 放不下或没有行时为 null。
    /// </summary>
    public static LayoutBox? TableBox(BomRowDraft[] drafts, FrameOptions frame)
    {
        // No frame or no rows means no table box, which matches a drawing drawn without a parts
        // list.
        if (frame is null || drafts is not { Length: > 0 }) return null;
        var f = FrameTools.Layout(frame);
        // Rows that fit above the title block below the header, counted in frame units. The 1e-9
        // keeps an exact fit from flooring one row short because of rounding.
        int rowsPerColumn = (int)Math.Floor((f.InnerOpposite.Y - f.InnerFirst.Y - BomTableGeometry.TitleBlockHeight - BomTableGeometry.HeaderHeight) / BomTableGeometry.DataRowHeight + 1e-9);
        int maxColumns = (int)Math.Floor((f.InnerOpposite.X - f.InnerFirst.X) / BomTableGeometry.Width + 1e-9);
        if (rowsPerColumn < 1 || maxColumns < 1) return null;
        // Ceiling division: 7 rows with 5 rows per column need 2 columns. One column is the
        // minimum.
        int columns = Math.Max(1, (drafts.Length + rowsPerColumn - 1) / rowsPerColumn);
        // Columns are placed right to left across the inner frame, and more than fit means no
        // table.
        if (columns > maxColumns) return null;
        double s = frame.Scale, bottom = f.InnerFirst.Y + BomTableGeometry.TitleBlockHeight;
        // The height follows the tallest column, which is the full column height once the rows
        // wrap.
        double top = bottom + BomTableGeometry.HeaderHeight + Math.Min(drafts.Length, rowsPerColumn) * BomTableGeometry.DataRowHeight;
        // Frame units are scaled by frame.Scale and shifted by the frame origin into model space.
        // The box's right edge sits on the inner frame's right edge.
        return new LayoutBox(frame.Origin.X + (f.InnerOpposite.X - columns * BomTableGeometry.Width) * s, frame.Origin.Y + bottom * s,
            frame.Origin.X + f.InnerOpposite.X * s, frame.Origin.Y + top * s);
    }

    /// <summary>
    /// p.Roughness only decides whether the general symbol appears; its box is measured with the
    /// widest sample text, 2·scale in from the top-right corner of the frame region.
    /// </summary>
    public static SymbolGeometry? GeneralRoughness(PlateDrawingArguments p, FrameOptions? frame)
    {
        // A frame is required, which Check also demands whenever roughness is given.
        if (p.Roughness is null || frame is null) return null;
        var region = CompositeLayout.For(frame).Region;
        double s = frame.Scale;
        // The symbol is inset 2·scale from the region's top-right corner, measured with "Ra 12.5"
        // rather than the actual value.
        return RoughnessSymbol.General(new CadPoint(region.Right - 2 * s, region.Top - 2 * s), "Ra 12.5", s);
    }

    // ------------------------------------------------------------------
    // 边与内点（板面视图局部坐标，左下角为原点）
    // ------------------------------------------------------------------

    /// <summary>
    /// 某侧直边的中点与朝外法向；该侧没有直边或 side 认不出时为 null。矩形板取去掉圆角/倒角后的直段，
    /// 自定义轮廓取落在外形范围该侧上最长的直线段。
    /// </summary>
    public static (CadPoint Anchor, CadPoint Normal)? EdgeAnchor(PlateDrawingArguments p, string side)
    {
        // Null here is what Check uses to reject roughness or datum symbols on a side with no
        // straight edge.
        if (StraightSide(p, side) is not { } edge) return null;
        // The side was already checked inside StraightSide, so the default arm can only be
        // "right".
        CadPoint normal = side switch { "bottom" => new(0, -1), "top" => new(0, 1), "left" => new(-1, 0), _ => new(1, 0) };
        return (Mid(edge.A, edge.B), normal);
    }

    /// <summary>EdgeAnchor 所用直边的长度；没有时为 0。</summary>
    public static double EdgeLength(PlateDrawingArguments p, string side) =>
        StraightSide(p, side) is { } edge ? ProfileEdge.Distance(edge.A, edge.B) : 0;

    /// <summary>
    /// Unknown side names give null up front, so the rectangle switch below never sees one.
    /// </summary>
    private static (CadPoint A, CadPoint B)? StraightSide(PlateDrawingArguments p, string side)
    {
        if (!Sides.Contains(side)) return null;
        if (p.Profile is null)
        {
            // Only one of R and C can be non-zero after validation, so k is the corner cut-back.
            // W=200 with R=10 gives a bottom edge from (10,0) to (190,0).
            double k = Math.Max(p.R, p.C);
            return side switch
            {
                "bottom" => (new(k, 0), new(p.W - k, 0)),
                "top" => (new(k, p.H), new(p.W - k, p.H)),
                "left" => (new(0, k), new(0, p.H - k)),
                _ => (new(p.W, k), new(p.W, p.H - k))
            };
        }
        // A vertex lies on a side when it is within 1e-6 of that side's line of the bounding box.
        bool On(CadPoint v) => side switch
        {
            "bottom" => Math.Abs(v.Y) < 1e-6, "top" => Math.Abs(v.Y - p.H) < 1e-6,
            "left" => Math.Abs(v.X) < 1e-6, _ => Math.Abs(v.X - p.W) < 1e-6
        };
        // Straight edges have no arc centre. Among those lying wholly on the side, the longest is
        // chosen, and ties keep the first returned by MaxBy.
        var best = PlateProfileGeometry.Edges(p).Where(e => e.Center is null && On(e.A) && On(e.B))
            .MaxBy(e => ProfileEdge.Distance(e.A, e.B));
        return best is null ? null : (best.A, best.B);
    }

    /// <summary>
    /// 板面上离外形至少 inset、又不压孔和腰形孔的一点（板面局部坐标），取最靠近板中心的；
    /// 放不下时把 inset 逐次减半，最后退到板中心。球标引线从这里引出。
    /// </summary>
    public static CadPoint InteriorPoint(PlateDrawingArguments p, double inset)
    {
        // The plate centre is both the target for the closest point and the final fallback.
        var center = new CadPoint(p.W / 2, p.H / 2);
        var holes = Instances(p).Select(h => (h.Center, Radius: OuterRadius(h.Group))).ToArray();
        var slots = SlotInstances(p).ToArray();
        // A 24-division grid whose border rows are skipped leaves 23×23 interior candidates.
        const int n = 24;
        // At most five insets are tried, each half the last. Starting from 8 the tries are 8, 4,
        // 2, 1 and 0.5 before falling back to the centre.
        for (int attempt = 0; attempt < 5; attempt++, inset /= 2)
        {
            CadPoint? best = null;
            for (int i = 1; i < n; i++)
                for (int j = 1; j < n; j++)
                {
                    var q = new CadPoint(p.W * i / n, p.H * j / n);
                    // A candidate must keep the inset clearance from the outline, from every hole
                    // mouth and from every slot.
                    if (!Inside(p, q, inset) || holes.Any(h => ProfileEdge.Distance(q, h.Center) <= h.Radius + inset)
                        || slots.Any(s => SegmentDistance(q, s.A, s.B) <= s.Q + inset)) continue;
                    // The strict `<` keeps the first candidate found when two are equally near the
                    // centre.
                    if (best is null || ProfileEdge.Distance(q, center) < ProfileEdge.Distance(best.Value, center)) best = q;
                }
            // The first inset that yields any candidate ends the search, so a wider clearance is
            // preferred to a more central point.
            if (best is { } found) return found;
        }
        // The centre is returned without checking clearance; this is the last resort after five
        // tries.
        return center;
    }

    // ------------------------------------------------------------------
    // 内部几何
    // ------------------------------------------------------------------

    /// <summary>Hole instances in plate-local coordinates, with the index of their group.</summary>
    private static IEnumerable<(PlateHoleGroup Group, int Index, CadPoint Center)> Instances(PlateDrawingArguments p)
    {
        // Null groups are skipped but keep their position, so Index always matches the group's
        // place in p.Holes.
        var holes = p.Holes ?? [];
        for (int i = 0; i < holes.Length; i++)
        {
            if (holes[i] is not { } g) continue;
            // Lazy enumeration means each caller recomputes the datums and centres.
            foreach (var center in Centers(p, g)) yield return (g, i, center);
        }
    }

    /// <summary>One group's centres: datum plus offset plus grid step, rows (y) outer.</summary>
    private static IEnumerable<CadPoint> Centers(PlateDrawingArguments p, PlateHoleGroup g)
    {
        // The datum gives the corner, centre or vertex that the group's x/y offsets are measured
        // from.
        var datum = PlateProfileGeometry.HoleDatum(p, g);
        for (int iy = 0; iy < g.Ny; iy++)
            for (int ix = 0; ix < g.Nx; ix++)
                yield return new CadPoint(datum.X + g.X + ix * g.Dx, datum.Y + g.Y + iy * g.Dy);
    }

    /// <summary>Slot instances as their two end-arc centres, half width and group index.</summary>
    private static IEnumerable<(CadPoint A, CadPoint B, double Q, int Index)> SlotInstances(PlateDrawingArguments p)
    {
        // Slot positions are absolute plate-local coordinates with no datum, unlike the hole
        // groups.
        var slots = p.Slots ?? [];
        for (int i = 0; i < slots.Length; i++)
        {
            var s = slots[i];
            if (s is null) continue;
            // Columns (x) are the outer loop here, while Centers has rows outer. Only the overlap
            // checks read this order.
            for (int ix = 0; ix < s.Nx; ix++)
                for (int iy = 0; iy < s.Ny; iy++)
                {
                    // Length 30 at (50,20) with angle 0 gives end centres (35,20) and (65,20), and
                    // half width 5 when width is 10.
                    double x = s.X + ix * s.Dx, y = s.Y + iy * s.Dy, h = s.Length / 2;
                    yield return s.Angle == 90
                        ? (new CadPoint(x, y - h), new CadPoint(x, y + h), s.Width / 2, i)
                        : (new CadPoint(x - h, y), new CadPoint(x + h, y), s.Width / 2, i);
                }
        }
    }

    /// <summary>The circle drawn for the hole body: the thread minor diameter for a thread.</summary>
    private static double BodyRadius(PlateHoleGroup g) => g.Kind == "thread" ? ThreadMinor(g.D) / 2 : g.D / 2;

    /// <summary>The widest circle of a hole: the counterbore or countersink mouth, else the hole.</summary>
    private static double OuterRadius(PlateHoleGroup g) => g.Kind is "counterbore" or "countersink" && g.Cd is { } cd ? Math.Max(cd, g.D) / 2 : g.D / 2;

    /// <summary>
    /// Whether a disk lies strictly inside the outline: the profile test for a custom outline,
    /// otherwise the rectangle with its chamfer lines or corner arcs.
    /// </summary>
    private static bool Inside(PlateDrawingArguments p, CadPoint c, double r)
    {
        // A custom outline is delegated in full, and the rectangle tests below apply only to W×H
        // plates.
        if (p.Profile is not null) return PlateProfileGeometry.ContainsDisk(p, c, r);
        const double e = 1e-7;
        // The disk must clear each side by more than 1e-7, so a hole tangent to an edge is
        // refused.
        if (c.X - r <= e || c.Y - r <= e || c.X + r >= p.W - e || c.Y + r >= p.H - e) return false;
        foreach (var (cx, cy) in new[] { (0.0, 0.0), (p.W, 0.0), (p.W, p.H), (0.0, p.H) })
        {
            // u and v are the distances from the corner along its two sides.
            double u = Math.Abs(c.X - cx), v = Math.Abs(c.Y - cy);
            // The cut line for a corner is u+v=C, and the centre's distance to it is (u+v−C)/√2.
            // With C=5 and a centre at (10,10), that distance is 15/√2≈10.6, so r=3 fits.
            if (p.C > 0 && (u + v - p.C) / Math.Sqrt(2) <= r + e) return false;
            // Only centres inside the R×R corner square are tested. The disk must lie within the
            // fillet circle centred R in from both sides, so its distance from that centre plus r
            // must stay below R.
            if (p.R > 0 && u < p.R && v < p.R && Math.Sqrt((p.R - u) * (p.R - u) + (p.R - v) * (p.R - v)) + r >= p.R - e) return false;
        }
        return true;
    }

    /// <summary>
    /// Used for the midpoint disk in the slot containment test and for the edge anchor point.
    /// </summary>
    private static CadPoint Mid(CadPoint a, CadPoint b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    /// <summary>
    /// Projects q onto a→b, clamps the parameter to the segment and measures to that point. A
    /// zero-length segment uses a, so the result becomes the distance to that point.
    /// </summary>
    private static double SegmentDistance(CadPoint q, CadPoint a, CadPoint b)
    {
        var d = ProfileEdge.Minus(b, a);
        double length = ProfileEdge.Dot(d, d);
        double t = length < 1e-18 ? 0 : Math.Clamp(ProfileEdge.Dot(ProfileEdge.Minus(q, a), d) / length, 0, 1);
        return ProfileEdge.Distance(q, new CadPoint(a.X + t * d.X, a.Y + t * d.Y));
    }

    /// <summary>Zero when the segments cross, else the least endpoint-to-segment distance.</summary>
    private static double SegmentsDistance(CadPoint a, CadPoint b, CadPoint c, CadPoint d)
    {
        // The sign of the cross product tells which side of the line x lies on.
        double Side(CadPoint o, CadPoint x, CadPoint y) => ProfileEdge.Cross(ProfileEdge.Minus(x, o), ProfileEdge.Minus(y, o));
        // Strict sign changes on both segments mean a proper crossing. Collinear or touching cases
        // fall through to the endpoint distances, which give 0 when they touch.
        if (Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0) return 0;
        return new[] { SegmentDistance(a, c, d), SegmentDistance(b, c, d), SegmentDistance(c, a, b), SegmentDistance(d, a, b) }.Min();
    }

    /// <summary>Case-insensitive lookup of a JSON field, giving its actual spelling.</summary>
    private static string? Key(JsonObject o, string name) =>
        o.Select(pair => pair.Key).FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An unknown side prints as it was written. Check only reaches this message after the side has
    /// passed.
    /// </summary>
    private static string SideName(string side) => side switch { "bottom" => "下边", "top" => "上边", "left" => "左边", "right" => "右边", _ => side };

    /// <summary>
    /// Positive deviations get an explicit plus sign. Zero and negatives print as they are, with up
    /// to four decimals.
    /// </summary>
    private static string Signed(double v) => v > 0 ? "+" + v.ToString("0.####", CultureInfo.InvariantCulture) : v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Up to three decimals, invariant culture: 2.50 prints as "2.5".</summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
