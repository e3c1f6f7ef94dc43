/*
 * Turns loosely written bend-part arguments into checked, fully filled drawing parameters, and
 * supplies the hole and flat-length geometry the drawing needs. Execution input goes through
 * Decode, then Validate, which first applies Fill's defaults. Plan text goes through RepairPlan
 * instead: it cleans each matching step's JSON, runs Validate and falls back to Repair, then
 * writes the normalised arguments back. Callers pass in a shared notes list, and Repair, FitRows
 * and RepairPlan append user-facing remarks to it in processing order. The hole helpers share one
 * rule: positions are measured along a leg from its start, and only the first leg flips this to
 * match the user's "at" convention.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public static class BendDrawingTools
{
    public const string Id = "drawing.bend.create";
    public const int MaxBends = 4;
    public const double DefaultThickness = 2;
    public const double DefaultWidth = 30;
    /// <summary>中性层系数（折弯展开长度用）</summary>
    public const double K = 0.44;
    public const double MaxSize = 3000;
    public const double MinThickness = 0.3;
    public const double MaxThickness = 20;
    public const double MaxRadius = 100;
    public const string DefaultMaterial = "Q235";
    public const string Up = "up";
    public const string Down = "down";

    /// <summary>
    /// RepairPlan removes these argument keys case-insensitively and adds a 90° note for each key
    /// it removes.
    /// </summary>
    private static readonly string[] Unsupported = ["angles", "angle"];

    /// <summary>
    /// Matches an assumption line that names thickness, radius, width or material within 12
    /// characters, not crossing ；, ; or 。, of a "default / not given" word, in either order.
    /// RepairPlan uses it to drop lines that repeat the default notes it adds itself.
    /// </summary>
    private static readonly Regex RestatedDefault = new(
        @"(?:板厚|厚度|内半径|半径|宽度?|材料|材质)[^；;。]{0,12}(?:默认|未给|未指定|未提供|没给|取)|(?:默认|未给|未指定|未提供|没给)[^；;。]{0,12}(?:板厚|厚度|内半径|半径|宽度?|材料|材质)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps aliases to the canonical hole fields, ignoring case. NormaliseHoles drops any key that
    /// is not listed here, and when two aliases map to the same field it keeps the first one.
    /// </summary>
    private static readonly Dictionary<string, string> HoleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["face"] = "face", ["leg"] = "face", ["segment"] = "face", ["side"] = "face",
        ["d"] = "d", ["diameter"] = "d", ["dia"] = "d", ["size"] = "d",
        ["n"] = "n", ["count"] = "n", ["qty"] = "n", ["number"] = "n",
        ["at"] = "at", ["distance"] = "at", ["offset"] = "at", ["position"] = "at", ["from"] = "at",
        ["rows"] = "rows", ["m"] = "rows", ["nrows"] = "rows", ["rowcount"] = "rows",
        ["pitch"] = "pitch", ["rowpitch"] = "pitch", ["spacing"] = "pitch", ["step"] = "pitch", ["gap"] = "pitch"
    };

    /// <summary>
    /// The conventions stated here are the ones Fill, DefaultBase and the hole methods implement:
    /// default width 30, thickness 2, radius equal to thickness, which leg is the base, and how at,
    /// rows and pitch are measured. A change on either side has to be made on both.
    /// </summary>
    public const string Guide = "钣金折弯件填表：只返回一个drawing.bend.create步骤，不写线条、坐标、drawing/design。第一版只做等厚板、90°折弯、最多4道。"
        + "legs按顺序填各段外形长度（毫米，量到相邻段外侧面或自由端），段数=折弯数+1；directions逐道填up或down（up=沿顺序前进时向左/向上折，down=向右/向下折），数量=legs数-1。"
        + "常见形状：L形角码legs:[底,立边]、directions:[up]；U形legs:[边,底,边]、[up,up]；Z形legs:[上边,立边,下边]、[down,up]；几字形legs:[左翻边,左立边,顶,右立边,右翻边]、[up,down,down,up]。"
        + "width是宽度（垂直于折弯截面的尺寸），thickness是板厚，innerRadius是折弯内半径，这三项用户没说就不填，程序按宽30、板厚2、内半径=板厚画并自动提醒，assumptions和message都不要再写这些默认值；material只填用户给的；tech逐条填用户另提的技术要求，不写序号，不重复展开长度和折弯半径；paper/orientation/scale仅用户明确时填；base一般不填（L/Z/几字取第1段放平，U取中间段放平）；name一般不填。"
        + "圆孔填holes，每组{face:第几段(从1起),d:孔径,n:个数,at:孔中心到该段折弯外侧的距离,rows:沿长度排数,pitch:排距}；n个孔沿宽度等距排开；沿该段长度方向还有多排时填rows和pitch（如“2×3个孔、排距25”→n:2,rows:3,pitch:25），at为第一排位置；at、pitch用户没说就不填（居中、均分平直部分）。例：L形角码底面两个Ø6孔→holes:[{face:1,d:6,n:2}]；U形两侧各一个Ø8孔→holes:[{face:1,d:8},{face:3,d:8}]。"
        + "程序自动生成主视图（折弯侧面）、俯视图、展开图（含展开长度、折弯线和孔位，K=0.44）、尺寸、技术要求和图框。方孔、腰形孔、螺纹孔、沉孔、非90°折弯、百叶窗、凸包、翻边孔第一版不画：仍按外形画，把未画内容写进assumptions，message一句话说明。"
        + "用户只说「角码」没给尺寸时按legs:[50,50]画并在assumptions写明。message不超过60字。示例仅示范字段：{kind:plan,plan:{steps:[{toolId:drawing.bend.create,arguments:{legs:[50,40],directions:[up],width:30,thickness:2}}]}}。不要照抄示例尺寸。";

    /// <summary>
    /// Uses the same serializer options as decoding, so RepairPlan can compare this output with the
    /// raw step text.
    /// </summary>
    public static JsonElement Encode(BendDrawingArguments p) =>
        JsonSerializer.SerializeToElement(p, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(JsonElement? data, out BendDrawingArguments? p)
    {
        p = null;
        try
        {
            // A missing payload and duplicate field names both go to the catch, so they get the
            // same invalid_bend message as a type error.
            if (data is not { } args || ToolCatalog.HasDuplicateFields(args))
                throw new JsonException();
            var decoded = JsonSerializer.Deserialize<BendDrawingArguments>(args, GeometryArguments.Options)
                ?? throw new JsonException();
            var validation = Validate(decoded, out var normalized);
            if (!validation.Valid) return validation;
            // Hands out the normalised arguments with defaults filled, not the raw decoded ones.
            p = normalized!;
            return ToolArgumentValidation.Validated();
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_bend", "折弯件参数类型不正确、缺少各段长度或含未知字段；尚未绘图。");
        }
    }

    /// <summary>up/down；认不出返回 null</summary>
    public static string? Direction(string? text) => (text ?? "").Trim().ToLowerInvariant() switch
    {
        Up or "向上" or "上折" or "向上折" or "ccw" or "left" or "+" or "u" or "上" or "正" => Up,
        Down or "向下" or "下折" or "向下折" or "cw" or "right" or "-" or "d" or "下" or "反" => Down,
        _ => null
    };

    /// <summary>最常见：U形（边·底·边）放中间，其余放第1段</summary>
    public static int DefaultBase(double[] legs, string[] directions) =>
        legs.Length == 3 && directions.Length == 2 && directions[0] == directions[1] ? 1 : 0;

    /// <summary>按用户口径：哪些参数没给、按什么补上</summary>
    public static string[] Defaults(BendDrawingArguments p)
    {
        var list = new List<string>();
        // Clamps the thickness as Repair does, so the radius note reports the drawn R = t.
        var t = Math.Clamp(p.Thickness ?? DefaultThickness, MinThickness, MaxThickness);
        if (p.Width == null) list.Add($"宽度未给，按 {Fmt(DefaultWidth)} mm 画");
        if (p.Thickness == null) list.Add($"板厚未给，按 t={Fmt(DefaultThickness)} mm 画");
        if (p.InnerRadius == null) list.Add($"折弯内半径未给，按 R=t={Fmt(t)} mm 画");
        if (string.IsNullOrWhiteSpace(p.Material)) list.Add($"材料未给，按 {DefaultMaterial} 填");
        // A two-leg part with no directions gets no note.
        if (p.Directions == null && p.Legs is { Length: > 2 }) list.Add("折弯方向未给，各道按同一方向（向上）折");
        foreach (var h in p.Holes ?? [])
        {
            // Face 0 is the marker NormaliseHoles sets for a missing face, so the segment prefix
            // is left out for it.
            if (h.At == null)
                list.Add($"{(h.Face > 0 ? $"第{h.Face}段 " : "")}{(h.N > 1 ? $"{h.N}×" : "")}Ø{Fmt(h.D)} 孔位置未给，放在该段平直部分中间{(h.N > 1 ? "、沿宽度等距排开" : "")}");
        }
        // A separate pass, so the pitch notes always follow all the position notes.
        foreach (var h in (p.Holes ?? []).Where(h => h.Rows > 1 && h.Pitch == null))
            list.Add($"{(h.Face > 0 ? $"第{h.Face}段 " : "")}{h.Rows} 排 Ø{Fmt(h.D)} 孔排距未给，在平直部分内平均排开");
        return list.ToArray();
    }

    public static BendDrawingArguments Fill(BendDrawingArguments p)
    {
        // Null legs become empty, so Fill never throws, and the default directions then come out
        // as zero items.
        var legs = p.Legs ?? [];
        var t = p.Thickness ?? DefaultThickness;
        // Unrecognised direction strings are kept as they are rather than replaced. Repair maps
        // them to up before calling Fill.
        var directions = (p.Directions?.Select(d => Direction(d) ?? d))?.ToArray()
            ?? Enumerable.Repeat(Up, Math.Max(0, legs.Length - 1)).ToArray();
        // Thickness is resolved before InnerRadius so the default radius equals the filled
        // thickness. With legs [20,50,20] and no directions, directions become [up,up] and Base
        // becomes 1.
        return p with
        {
            Legs = legs,
            Directions = directions,
            Width = p.Width ?? DefaultWidth,
            Thickness = t,
            InnerRadius = p.InnerRadius ?? t,
            Base = p.Base ?? DefaultBase(legs, directions),
            Material = string.IsNullOrWhiteSpace(p.Material) ? DefaultMaterial : p.Material,
            Name = string.IsNullOrWhiteSpace(p.Name) ? "钣金件" : p.Name
        };
    }

    /// <summary>
    /// Structural checks run on the raw input. Range checks run only after Fill, so defaulted
    /// values are checked like given ones.
    /// </summary>
    public static ToolArgumentValidation Validate(BendDrawingArguments raw, out BendDrawingArguments? normalized)
    {
        normalized = null;
        if (raw.Legs == null || raw.Legs.Length < 2) return Invalid("至少要两段（一道折弯）；尚未绘图。");
        if (raw.Legs.Length > MaxBends + 1) return Invalid($"第一版最多 {MaxBends} 道折弯（{MaxBends + 1} 段），收到 {raw.Legs.Length} 段；尚未绘图。");
        if (raw.Directions != null && raw.Directions.Length != raw.Legs.Length - 1)
            return Invalid($"折弯方向应有 {raw.Legs.Length - 1} 个，收到 {raw.Directions.Length} 个；尚未绘图。");
        if (raw.Directions != null && raw.Directions.Any(d => Direction(d) == null))
            return Invalid("折弯方向只能填 up 或 down；尚未绘图。");

        // From here on every optional numeric field is non-null, which is what the hole helpers
        // and FlatLength rely on.
        var p = Fill(raw);
        var t = p.Thickness!.Value;
        var r = p.InnerRadius!.Value;
        var w = p.Width!.Value;
        if (!double.IsFinite(t) || t < MinThickness || t > MaxThickness)
            return Invalid($"板厚应在 {Fmt(MinThickness)}–{Fmt(MaxThickness)} mm 之间，收到 {Fmt(t)}；尚未绘图。");
        if (!double.IsFinite(r) || r <= 0 || r > MaxRadius)
            return Invalid($"折弯内半径应大于 0 且不超过 {Fmt(MaxRadius)} mm，收到 {Fmt(r)}；尚未绘图。");
        if (!double.IsFinite(w) || w < 1 || w > MaxSize)
            return Invalid($"宽度应在 1–{Fmt(MaxSize)} mm 之间，收到 {Fmt(w)}；尚未绘图。");
        // Base is a 0-based leg index, while hole faces are 1-based.
        if (p.Base is not { } b || b < 0 || b >= p.Legs.Length)
            return Invalid("base 应是某一段的序号（从0起）；尚未绘图。");
        for (var i = 0; i < p.Legs.Length; i++)
        {
            var l = p.Legs[i];
            if (!double.IsFinite(l) || l <= 0 || l > MaxSize)
                return Invalid($"第{i + 1}段长度应在 0–{Fmt(MaxSize)} mm 之间，收到 {Fmt(l)}；尚未绘图。");
            // Worked example, with three legs, t=2 and r=2: the middle leg's minimum is 8 and each
            // end leg's is 4. The 1e-6 margin means a length of exactly 4 is still rejected.
            var min = MinimumLeg(p.Legs.Length, i, t, r);
            if (l < min + 1e-6)
                return Invalid($"第{i + 1}段 {Fmt(l)} mm 太短：板厚 {Fmt(t)}、内半径 {Fmt(r)} 时至少要大于 {Fmt(min)} mm；尚未绘图。");
        }
        if (string.IsNullOrWhiteSpace(p.Name)) return Invalid("名称不能为空；尚未绘图。");
        // Holes are checked against the filled parameters, which HoleProblem needs for non-null
        // thickness and width.
        foreach (var h in p.Holes ?? [])
        {
            var problem = HoleProblem(p, h);
            if (problem != null) return Invalid(problem + "；尚未绘图。");
        }
        // The collision check runs last, only after every per-value check has passed.
        if (BendGeometry.Collides(p))
            return Invalid("按这些长度和方向折弯后各段会相互碰撞；尚未绘图。");
        normalized = p;
        return ToolArgumentValidation.Validated();
    }

    /// <summary>某段平直部分上孔中心可放的范围（孔中心到该段折弯起点的距离），孔边离折弯和端部至少留板厚。</summary>
    public static (double Low, double High) HoleRange(BendDrawingArguments p, int leg, double d)
    {
        // Returns the interval of allowed hole-centre positions, measured from the leg's start. It
        // removes r+t at each end that meets a bend, then d/2+t for the hole edge and the margin.
        // Example: legs [50,40], t=2, r=2, leg 0, d=6 gives (5, 41).
        var t = p.Thickness!.Value;
        var r = p.InnerRadius!.Value;
        var count = p.Legs!.Length;
        var startBend = leg > 0 ? r + t : 0;
        var endBend = p.Legs[leg] - (leg < count - 1 ? r + t : 0);
        return (startBend + d / 2 + t, endBend - d / 2 - t);
    }

    /// <summary>孔的第一排（第0排）中心到该段折弯起点的距离。</summary>
    public static double HoleAlong(BendDrawingArguments p, BendHole h)
    {
        // Face is 1-based, while the legs array is 0-based.
        var leg = h.Face - 1;
        var count = p.Legs!.Length;
        // On the first leg, the user's at is measured from the bend's outer face at the far end,
        // so it is flipped. Example: Legs[0]=50 and at=10 give 40.
        if (h.At is { } a) return leg == 0 && count > 1 ? p.Legs![0] - a : a;
        var t = p.Thickness!.Value;
        var r = p.InnerRadius!.Value;
        var startBend = leg > 0 ? r + t : 0;
        var endBend = p.Legs![leg] - (leg < count - 1 ? r + t : 0);
        // With no at, the first row sits at the middle of the flat part. For leg 0 of [50,40] with
        // t=r=2, that is (0+46)/2 = 23.
        return (startBend + endBend) / 2;
    }

    /// <summary>各排孔中心到该段折弯起点的距离。</summary>
    public static double[] HoleRows(BendDrawingArguments p, BendHole h)
    {
        var first = HoleAlong(p, h);
        if (h.Rows <= 1) return [first];
        var leg = h.Face - 1;
        // Rows run backwards on the first leg so that, measured from the bend, they move toward
        // the free end.
        var dir = leg == 0 && p.Legs!.Length > 1 ? -1.0 : 1;
        var pitch = RowPitch(p, h);
        // Shifts the first row back by half the total span. For 3 rows at pitch 10 centred on 23,
        // the rows are 13, 23, 33, or 33, 23, 13 on leg 0.
        if (h.At == null) first -= dir * pitch * (h.Rows - 1) / 2; // 未给位置：居中排开
        return Enumerable.Range(0, h.Rows).Select(k => first + dir * k * pitch).ToArray();
    }

    /// <summary>几排的排距：给了用给的（不校准）；没给在平直部分内平均排开，孔距不小于孔径+板厚。</summary>
    public static double RowPitch(BendDrawingArguments p, BendHole h)
    {
        if (h.Rows <= 1) return 0;
        if (h.Pitch is { } given) return given;
        var (low, high) = HoleRange(p, h.Face - 1, h.D);
        // Divides the usable span evenly, rounds down, and never goes below d+t. With low 5, high
        // 41 and 3 rows, floor(36/2) = 18.
        return Math.Max(h.D + p.Thickness!.Value, Math.Floor((high - low) / (h.Rows - 1)));
    }

    /// <summary>各孔沿宽度方向的位置（等距排开）。</summary>
    public static double[] HoleAcross(double width, int n) =>
        Enumerable.Range(0, n).Select(j => width * (j + 0.5) / n).ToArray();

    /// <summary>孔中心到该段折弯起点的距离，换算成用户给的 at（到外侧面的距离）。</summary>
    public static double HoleAt(BendDrawingArguments p, int leg, double along) =>
        leg == 0 && p.Legs!.Length > 1 ? p.Legs[0] - along : along;

    /// <summary>
    /// Returns the first problem found, or null. It expects filled parameters.
    /// </summary>
    private static string? HoleProblem(BendDrawingArguments p, BendHole h)
    {
        var t = p.Thickness!.Value;
        var width = p.Width!.Value;
        // Checked first, because HoleRange indexes Legs[Face-1].
        if (h.Face < 1 || h.Face > p.Legs!.Length)
            return $"孔所在段号 {h.Face} 不存在（共 {p.Legs!.Length} 段）";
        if (!double.IsFinite(h.D) || h.D <= 0) return $"孔径应大于 0，收到 {Fmt(h.D)}";
        if (h.N is < 1 or > 20) return $"每组孔 1–20 个，收到 {h.N}";
        // Each hole gets a width/N strip, and the material left in the strip must be at least t.
        // With width 30, N 2, d 6 and t 2, 15−6 = 9 passes.
        if (width / h.N - h.D < t - 1e-9) return $"宽 {Fmt(width)} 排不下 {h.N} 个 Ø{Fmt(h.D)} 孔（孔间和到边至少留板厚）";
        var (low, high) = HoleRange(p, h.Face - 1, h.D);
        if (low > high + 1e-9) return $"第{h.Face}段平直部分太短，放不下 Ø{Fmt(h.D)} 孔";
        if (h.At is { } a && !double.IsFinite(a)) return "孔位置不是数字";
        if (h.Rows is < 1 or > 20 || h.N * h.Rows > 100)
            return $"每组孔沿长度 1–20 排、共不超过 100 个，收到 {h.Rows} 排";
        if (h.Rows > 1 && h.Pitch is { } pi && (!double.IsFinite(pi) || pi < h.D + t - 1e-9))
            return $"排距 {Fmt(h.Pitch!.Value)} 太小（至少孔径加板厚 {Fmt(h.D + t)}）";
        // Every row that HoleRows produces, not only the first, must lie inside HoleRange.
        if (HoleRows(p, h).Any(along => along < low - 1e-9 || along > high + 1e-9))
            return $"第{h.Face}段 Ø{Fmt(h.D)} 孔{(h.Rows > 1 ? $"（{h.Rows} 排）" : "")}离折弯或端部太近";
        return null;
    }

    /// <summary>几排孔沿长度排不下或间距太小时收敛：rows 只减少，排距按需放大或收小；有第一排位置时把第一排移到可排位置。</summary>
    private static BendHole FitRows(BendDrawingArguments p, BendHole h, double low, double high, List<string> notes)
    {
        var t = p.Thickness!.Value;
        // The smallest centre spacing allowed between rows.
        var need = h.D + t;
        var rows = Math.Clamp(h.Rows, 1, 20);
        // Drops rows until the span per gap reaches need. With low 5, high 41 and need 8, 6 rows
        // give 7.2, so the result is 5 rows at 9.
        for (; rows > 1 && (high - low) / (rows - 1) < need - 1e-9; rows--) { }
        // Keeps N × rows within the 100-hole limit.
        if (rows * h.N > 100) rows = Math.Max(1, 100 / h.N);
        if (rows != h.Rows) notes.Add($"第{h.Face}段平直部分放不下 {h.Rows} 排 Ø{Fmt(h.D)} 孔，按 {rows} 排画");
        if (rows == 1) return h with { Rows = 1, Pitch = null };
        // A non-finite pitch is treated as not given, so RowPitch spreads the rows evenly.
        double? pitch = h.Pitch is { } g && double.IsFinite(g) ? g : null;
        if (pitch is { } pp && pp < need) { notes.Add($"排距 {Fmt(pp)} 太小，按 {Fmt(need)} 画"); pitch = need; }
        if (pitch is { } px && px * (rows - 1) > high - low + 1e-9)
        {
            // Scaling by 100 and flooring cuts the pitch to hundredths. For example, 36/7 ≈
            // 5.142857 becomes 5.14.
            var cap = Math.Floor((high - low) / (rows - 1) * 100) / 100;
            notes.Add($"第{h.Face}段排距 {Fmt(px)} 放不下 {rows} 排，按 {Fmt(cap)} 画");
            pitch = cap;
        }
        var fitted = h with { Rows = rows, Pitch = pitch };
        var positions = HoleRows(p, fitted);
        // Only a given at can push rows outside the range; without one, HoleRows centres them.
        if (h.At is { })
        {
            if (positions.Min() < low - 1e-9 || positions.Max() > high + 1e-9)
            {
                var dir = h.Face - 1 == 0 && p.Legs!.Length > 1 ? -1.0 : 1;
                var span = RowPitch(p, fitted) * (rows - 1);
                // Clamps the first row so the whole span fits. The first row is the lowest
                // position when dir > 0 and the highest when dir < 0.
                var first = dir > 0 ? Math.Clamp(positions[0], low, high - span) : Math.Clamp(positions[0], low + span, high);
                // Converts back to the user's at convention and rounds to 2 decimals.
                fitted = fitted with { At = Math.Round(HoleAt(p, h.Face - 1, first), 2) };
                notes.Add($"第{h.Face}段 {rows} 排孔超出平直部分，第一排移到距折弯外侧 {Fmt(fitted.At.Value)} mm 处");
            }
        }
        return fitted;
    }

    /// <summary>某段长度的下限：度量线量到相邻折弯外侧面切点，相邻有折弯才占一段（r+t）。</summary>
    public static double MinimumLeg(int count, int index, double t, double r) => ((index > 0 ? 1 : 0) + (index < count - 1 ? 1 : 0)) * (r + t);

    /// <summary>参数画不出来时按规则修一下：板厚/内半径/宽度 超出能画的范围就夹回去，某段比折弯占的长度还短就补够，孔放不下就不画；修不好返回 null。</summary>
    public static BendDrawingArguments? Repair(BendDrawingArguments raw, List<string> notes)
    {
        // Leg counts and non-finite lengths cannot be repaired, so these cases return null.
        if (raw.Legs == null || raw.Legs.Length < 2 || raw.Legs.Any(l => !double.IsFinite(l))) return null;
        var legs = raw.Legs.ToArray();
        if (legs.Length > MaxBends + 1) return null;
        // Unrecognised directions become up. Missing ones are added and extra ones cut off just
        // below.
        var directions = (raw.Directions ?? []).Select(d => Direction(d) ?? Up).ToList();
        if (raw.Directions != null && raw.Directions.Length != legs.Length - 1)
        {
            notes.Add($"折弯方向给了 {raw.Directions.Length} 个，应为 {legs.Length - 1} 个，{(directions.Count < legs.Length - 1 ? "缺的按向上折" : "多余的不用")}");
        }
        else if (raw.Directions?.Any(d => Direction(d) == null) == true)
        {
            notes.Add("有折弯方向看不懂，按向上折");
        }
        while (directions.Count < legs.Length - 1) directions.Add(Up);
        directions = directions.Take(legs.Length - 1).ToList();
        // Runs after the directions are fixed, so Fill never sees a bad direction.
        var p = Fill(raw with { Legs = legs, Directions = directions.ToArray() });
        var t = p.Thickness!.Value;
        var r = p.InnerRadius!.Value;
        var w = p.Width!.Value;
        if (!double.IsFinite(t) || t < MinThickness || t > MaxThickness)
        {
            // Non-finite values fall back to the default; out-of-range values are clamped to the
            // nearest limit.
            var v = double.IsFinite(t) ? Math.Clamp(t, MinThickness, MaxThickness) : DefaultThickness;
            notes.Add($"板厚 {Fmt(t)} mm 超出 {Fmt(MinThickness)}–{Fmt(MaxThickness)} mm，按 {Fmt(v)} mm 画");
            t = v;
            if (raw.InnerRadius == null) r = v;
        }
        if (!double.IsFinite(r) || r <= 0 || r > MaxRadius)
        {
            // Uses the already repaired t, matching the R = t default.
            var v = double.IsFinite(r) && r > 0 ? Math.Min(r, MaxRadius) : t;
            notes.Add($"折弯内半径 {Fmt(r)} mm 不合适，按 R={Fmt(v)} mm 画");
            r = v;
        }
        if (!double.IsFinite(w) || w < 1 || w > MaxSize)
        {
            var v = double.IsFinite(w) ? Math.Clamp(w, 1, MaxSize) : DefaultWidth;
            notes.Add($"宽度 {Fmt(w)} mm 超出 1–{Fmt(MaxSize)} mm，按 {Fmt(v)} mm 画");
            w = v;
        }
        for (var i = 0; i < legs.Length; i++)
        {
            var min = MinimumLeg(legs.Length, i, t, r);
            // Caps a long leg at MaxSize before the minimum-length check.
            if (legs[i] > MaxSize)
            {
                notes.Add($"第{i + 1}段 {Fmt(legs[i])} mm 超出 {Fmt(MaxSize)} mm，按 {Fmt(MaxSize)} mm 画");
                legs[i] = MaxSize;
            }
            if (legs[i] < min + 1e-6)
            {
                // Pads the leg beyond its minimum by at least 1 mm and rounds up. For a middle leg
                // with t=2 and r=2, the minimum is 8 and the new length is 10. Zero or negative
                // legs also end up here.
                var need = Math.Ceiling(min + Math.Max(t, 1));
                notes.Add($"第{i + 1}段 {Fmt(legs[i])} mm 太短（板厚 {Fmt(t)}、内半径 {Fmt(r)} 时折不出来），按 {Fmt(need)} mm 画");
                legs[i] = need;
            }
        }
        var b = p.Base is { } x && x >= 0 && x < legs.Length ? x : DefaultBase(legs, [.. directions]);
        // Holes are rebuilt one by one against these repaired dimensions.
        var fitted = p with { Legs = legs, Thickness = t, InnerRadius = r, Width = w, Base = b, Holes = null };
        var holes = new List<BendHole>();
        foreach (var item in p.Holes ?? [])
        {
            BendHole h;
            // Face 0 comes from NormaliseHoles when no face was given, and such holes go on the
            // base leg.
            if (item.Face == 0)
            {
                notes.Add($"孔所在段未给，放在第{b + 1}段");
                h = item with { Face = b + 1 };
            }
            else if (item.Face < 1 || item.Face > legs.Length)
            {
                notes.Add($"孔所在段号 {item.Face} 不存在，这组孔不画");
                continue;
            }
            else
            {
                h = item;
            }
            if (!double.IsFinite(h.D) || h.D <= 0 || h.D >= w - t) { notes.Add($"孔径 {Fmt(h.D)} 不合适（宽 {Fmt(w)}），这组孔不画"); continue; }
            // Reduces the across-width count N, not the row count, until each strip leaves t. With
            // w=30, d=10, t=2 and N=3, 0 < 2 fails, while 2 holes leave 5.
            var across = Math.Clamp(h.N, 1, 20);
            for (; across > 1 && w / across - h.D < t; across--) { }
            if (across != h.N) notes.Add($"第{h.Face}段宽度排不下 {h.N} 个 Ø{Fmt(h.D)} 孔，按 {across} 个画");
            var (low, high) = HoleRange(fitted, h.Face - 1, h.D);
            if (low > high) { notes.Add($"第{h.Face}段平直部分太短，放不下 Ø{Fmt(h.D)} 孔，这组孔不画"); continue; }
            // A non-finite at is dropped, so the hole is centred instead.
            var fixedHole = h with { N = across, At = h.At is { } v && double.IsFinite(v) ? Math.Round(v, 2) : null };
            // FitRows runs only when there are several rows or a pitch was given.
            if (fixedHole.Rows != 1 || fixedHole.Pitch != null) fixedHole = FitRows(fitted, fixedHole, low, high, notes);
            var along = HoleAlong(fitted, fixedHole);
            // Checks only the first row's position here; FitRows has already handled the multi-row
            // span.
            if (along < low || along > high)
            {
                var moved = Math.Clamp(along, low, high);
                fixedHole = fixedHole with { At = Math.Round(HoleAt(fitted, h.Face - 1, moved), 2) };
                notes.Add($"第{h.Face}段 Ø{Fmt(h.D)} 孔离折弯或端部太近，移到距折弯外侧 {Fmt(fixedHole.At!.Value)} mm 处");
            }
            holes.Add(fixedHole);
        }
        fitted = fitted with { Holes = holes.Count > 0 ? holes.ToArray() : null };
        // A final Validate catches anything repair cannot fix, such as a collision, and then
        // returns null.
        return Validate(fitted, out var normalized).Valid ? normalized : null;
    }

    /// <summary>整理计划里的折弯步骤：去掉不支持的字段、统一孔的写法和数字，参数画不出来时修复，并附上默认值提醒。</summary>
    public static string RepairPlan(string planJson, List<string> notes)
    {
        try
        {
            // Returns the input unchanged unless it is an object with a steps array.
            if (JsonNode.Parse(planJson) is not JsonObject plan || plan["steps"] is not JsonArray steps) return planJson;
            var changed = false;
            foreach (var step in steps.OfType<JsonObject>().Where(s => s["toolId"]?.GetValueKind() == JsonValueKind.String && s["toolId"]!.GetValue<string>() == Id))
            {
                if (step["arguments"] is not JsonObject raw) continue;
                // ToArray takes a snapshot of the keys so they can be removed while looping.
                foreach (var key in raw.Select(pair => pair.Key).Where(key => Unsupported.Contains(key, StringComparer.OrdinalIgnoreCase)).ToArray())
                {
                    raw.Remove(key);
                    changed = true;
                    notes.Add("第一版只画 90° 折弯，按 90° 画");
                }
                // A singular hole field is accepted as an array or wrapped into one, but only when
                // holes is absent.
                if (raw["hole"] is { } single && raw["holes"] == null)
                {
                    raw.Remove("hole");
                    raw["holes"] = single is JsonArray ? single : new JsonArray(single);
                    changed = true;
                }
                if (raw["holes"] is JsonArray holesArray && NormaliseHoles(holesArray)) changed = true;
                // Only these three fields have numeric strings converted. The legs are left as
                // they are.
                foreach (var key in new[] { "width", "thickness", "innerRadius" })
                {
                    if (raw[key] is JsonValue lengthValue && lengthValue.GetValueKind() == JsonValueKind.String
                        && double.TryParse(lengthValue.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lengthDouble))
                    {
                        raw[key] = lengthDouble;
                        changed = true;
                    }
                }
                BendDrawingArguments? decoded;
                // If deserialisation fails, the step is skipped, but the edits already made to raw
                // stay in the plan.
                try { decoded = JsonSerializer.Deserialize<BendDrawingArguments>(JsonSerializer.SerializeToElement(raw), GeometryArguments.Options); }
                catch (JsonException) { continue; }
                if (decoded == null) continue;
                // Taken from the decoded input before filling, so it lists only what the user left
                // out.
                var defaults = Defaults(decoded);
                BendDrawingArguments normalized;
                // Repair is tried only when Validate fails, and it adds its own notes first.
                var mark = notes.Count;
                if (Validate(decoded, out var already).Valid) normalized = already!;
                else if (Repair(decoded, notes) is { } paramsFixed) normalized = paramsFixed;
                else { notes.RemoveRange(mark, notes.Count - mark); continue; }
                notes.AddRange(defaults);
                // 默认值已自动提醒，去掉 assumptions 里重复说默认值的条目。
                if (defaults.Length > 0 && normalized.Assumptions is { Length: > 0 })
                {
                    var kept = normalized.Assumptions.Where(line => !RestatedDefault.IsMatch(line)).ToArray();
                    if (kept.Length != normalized.Assumptions.Length)
                        normalized = normalized with { Assumptions = kept.Length > 0 ? kept : null };
                }
                // Leaves the step as it is when nothing would change and there are no defaults to
                // spell out.
                if (defaults.Length == 0 && Encode(normalized).GetRawText() == JsonSerializer.SerializeToElement(raw).GetRawText())
                    continue;
                // The written arguments now list every default value explicitly.
                step["arguments"] = JsonNode.Parse(Encode(normalized).GetRawText());
                changed = true;
            }
            // Serialises again only when something changed; otherwise the original text is
            // returned exactly as it was.
            return changed ? plan.ToJsonString() : planJson;
        }
        catch (JsonException)
        {
            return planJson;
        }
    }

    /// <summary>别名统一成 face/d/n/at/rows/pitch；Ø/Φ 给成孔径、小数点给成个数的按语义判断。</summary>
    private static bool NormaliseHoles(JsonArray holes)
    {
        var changed = false;
        for (var i = 0; i < holes.Count; i++)
        {
            if (holes[i] is not JsonObject hole) continue;
            // Builds a new object so that unknown and duplicate keys are removed.
            var repaired = new JsonObject();
            foreach (var (key, value) in hole.ToArray())
            {
                // Drops unknown keys and later aliases of a field that is already set, keeping the
                // first in property order.
                if (!HoleKeys.TryGetValue(key, out var canonical) || repaired.ContainsKey(canonical))
                {
                    changed = true;
                    continue;
                }
                JsonNode? number = value?.DeepClone();
                // Parses string numbers, stripping leading diameter signs. For example, "Ø6"
                // becomes 6, and "2.6" given as n becomes 3.
                if (value is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    && double.TryParse(v.GetValue<string>().Trim().TrimStart('Ø', 'Φ', 'φ', '⌀'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                {
                    number = JsonValue.Create(canonical is "face" or "n" ? (int)Math.Round(d) : d);
                    changed = true;
                }
                else
                {
                    // A decimal number given as face or n, such as 2.0, is rounded to an integer.
                    if (canonical is "face" or "n"
                        && value is JsonValue f && f.GetValueKind() == JsonValueKind.Number
                        && f.ToJsonString().Contains('.') && f.TryGetValue<double>(out var unit))
                    {
                        number = JsonValue.Create((int)Math.Round(unit));
                        changed = true;
                    }
                }
                if (key != canonical) changed = true;
                repaired[canonical] = number;
            }
            // Marks a missing face as 0. HoleProblem rejects this, so the step goes to Repair,
            // which places the holes on the base leg.
            if (!repaired.ContainsKey("face")) { repaired["face"] = 0; changed = true; }
            holes[i] = repaired;
        }
        return changed;
    }

    /// <summary>按方向序列判断名称，给人看。</summary>
    public static string ShapeName(BendDrawingArguments p)
    {
        // The name is chosen only by the number and pattern of bend directions, not by leg
        // lengths.
        var d = p.Directions ?? [];
        return d.Length switch
        {
            1 => "L形折弯件",
            2 => d[0] == d[1] ? "U形折弯件" : "Z形折弯件",
            4 when d[0] == d[3] && d[1] == d[2] && d[0] != d[1] => "几字形折弯件",
            _ => "折弯件"
        };
    }

    public static double FlatLength(BendDrawingArguments p)
    {
        var t = p.Thickness!.Value;
        var r = p.InnerRadius!.Value;
        var count = p.Legs!.Length;
        // Adds the straight parts and one allowance per bend. For legs [50,40] with t=r=2: 46 + 36
        // + 4.524 ≈ 86.52.
        return p.Legs.Select((leg, i) => leg - MinimumLeg(count, i, t, r)).Sum() + (count - 1) * BendAllowance(t, r);
    }

    /// <summary>
    /// The quarter-arc length at neutral radius r + K·t. For t=2 and r=2, π/2 × 2.88 ≈ 4.524.
    /// </summary>
    public static double BendAllowance(double t, double r) => Math.PI / 2 * (r + K * t);

    /// <summary>
    /// Prints up to three decimals with trailing zeros dropped, independent of culture, so 2.50
    /// prints as "2.5".
    /// </summary>
    public static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static ToolArgumentValidation Invalid(string message) => ToolArgumentValidation.Invalid("invalid_bend", message);
}
