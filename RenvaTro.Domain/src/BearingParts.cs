/*
 * Builds revolve drawing arguments, design notes, hints and a one-line summary for a gearbox
 * sleeve and for a bolted bearing end cap, which can be blind or have a shaft hole. Each builder
 * looks up the bearing with ShaftDesigner.FindBearing and derives sizes from the bearing's bore or
 * outside diameter, using the table lookups here and the ShaftDesignRules helpers. A local Note
 * helper collects the notes in the order they are made. The unchanged input is serialized into the
 * drawing's PartDesign, so PartDesigns can later parse the same record and call these builders
 * again to redraw it.
 */
using System.Globalization;
using System.Text.Json;

namespace RenvaTro.Domain;

// 滚动轴承通用附件：套筒 + 闷盖/透盖。两件共同的背景：
// 实际工程里轴承靠箱体座孔定位（孔 H7），轴靠轴肩固定（轴 k6）。
public sealed record SleeveInput(string Bearing, double Length, double? Bore = null);

public sealed record EndCapInput(string Bearing, bool Through, double? ShaftDiameter = null, double? M = null);

public static class BearingParts
{
    /// <summary>
    /// Stored as PartDesign.Kind and matched in PartDesigns, so renaming either constant leaves
    /// saved records with the old name unrecognized.
    /// </summary>
    public const string SleeveKind = "gearbox-sleeve";
    public const string CapKind = "bearing-cap-flange";
    // 螺钉孔/板厚等用机械设计课程设计手册 表 11-10（定距环、端盖尺寸关系）；图集“闷盖、透盖例图”是经验，只作数值不相容时的类别说明
    public const string Manual = "机械设计课程设计手册 表11-10";
    public const string Atlas = "图集 闷盖、透盖例图（经验）";

    /// <summary>
    /// Formats with at most three decimals and no trailing zeros, always with a dot, so 9.0 prints
    /// as 9 and 6.6 as 6.6 whatever the machine culture.
    /// </summary>
    static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    static string Ra(double v) => "Ra " + N(v);

    // 表 11-10 轴承外径 → 螺钉规格（螺钉孔中心圆）
    public static (double D3, int Count) Screws(double outer) => outer switch
    {
        >= 45 and <= 65 => (6, 4),
        >= 70 and <= 100 => (8, 4),
        >= 110 and <= 140 => (10, 6),
        >= 150 and <= 180 => (12, 6),
        > 180 and <= 230 => (16, 6),
        _ => throw new ArgumentException("轴承外径 D=" + N(outer) + " 不在表11-10 的范围（45~230）内"),
    };

    // GB/T 5277 螺钉过孔（H13，中等精装配）
    public static double ClearanceHole(double d3) => d3 switch
    {
        6 => 6.6,
        8 => 9,
        10 => 11,
        12 => 13.5,
        16 => 17.5,
        _ => throw new ArgumentException("M" + N(d3) + " 不在本规则的螺钉范围内"),
    };

    public static Result Sleeve(SleeveInput input)
    {
        var notes = new List<ShaftDesignNote>();
        void Note(string item, string value, string source) => notes.Add(new ShaftDesignNote(item, value, source));
        var hints = new List<string>();

        var part = ShaftDesigner.FindBearing(input.Bearing);
        // An explicit Bore replaces the bearing's bore diameter and is not compared with it.
        var bore = input.Bore ?? part.BoreDiameter;
        if (input.Length <= 0) throw new ArgumentException("套筒长度必须大于 0");

        var shoulder = ShaftDesignRules.MinShoulderHeight(part.Chamfer);
        // Rounds up to a whole millimetre, and the small epsilon keeps exact sums from being
        // bumped up by rounding noise: bore 35 with shoulder 2.5 gives ceil(40 − 1e-9) = 40, not
        // 41.
        var od = Math.Ceiling(bore + 2 * shoulder.Value - 1e-9);
        Note("套筒内径", "Ø" + N(bore) + "D11（与轴承位 k6 间隙配合，便于装拆）", "经验；偏差按 ISO 286-1:2010 / GB/T 1800.1-2020");
        Note("套筒外径", $"Ø{N(od)}（靠轴承一端按挡肩 h_min={N(shoulder.Value)}）", shoulder.Source);
        Note("套筒长度", N(input.Length), "由轴的设计（跨距）或用户给定");
        // The runout is looked up for the outside diameter and then placed on both end faces
        // against datum A, the bore axis.
        var runout = ShaftDesignRules.Runout(od, 7);
        Note("端面圆跳动", "两端面对内孔轴线 " + N(runout.Value), runout.Source);
        var edge = ShaftDesignRules.EdgeForDiameter(od);
        Note("倒角", "外缘 C" + N(edge.Value), edge.Source);
        Note("粗糙度", "内孔 Ra3.2，两端面 Ra3.2，外圆 Ra6.3", "经验");
        Note("材料", "45（可选 Q235）", "经验");
        hints.Add("套筒外径还须小于齿轮轮毂端面的支承范围，请对照齿轮核对");

        var geo = "圆跳动 " + N(runout.Value) + " A";
        // The sleeve is one revolved segment (length, outside diameter od, bore), with D11 on the
        // bore and Ra3.2 on it, and C-chamfers at both ends.
        RevolveDrawingArguments drawing = new(
            Segments: [new(input.Length, od, bore, null, null, null, "D11", null, null, null, Ra(3.2))],
            Name: $"套筒({part.BearingCode})",
            Material: "45",
            Datums: [new("A", 0, "boreAxis")],
            Geometric: [new(geo, 0, "left"), new(geo, 0, "right")],
            Edges: [new(0, "left", "chamfer", edge.Value), new(0, "right", "chamfer", edge.Value)],
            Tech: ["未注倒角 C1。", "未注尺寸公差按 GB/T 1804-m。", "未注几何公差按 GB/T 1184-K。"],
            Roughness: Ra(6.3),
            Design: new PartDesign(SleeveKind, JsonSerializer.SerializeToElement(input, GeometryArguments.Options)));
        return new Result(drawing, notes, hints, $"套筒 Ø{N(od)}×Ø{N(bore)}D11×{N(input.Length)}（轴承 {part.BearingCode}）");
    }

    public static Result Cap(EndCapInput input)
    {
        var notes = new List<ShaftDesignNote>();
        void Note(string item, string value, string source) => notes.Add(new ShaftDesignNote(item, value, source));
        var hints = new List<string>();

        var part = ShaftDesigner.FindBearing(input.Bearing);
        var d = part.OutsideDiameter;
        // Outside diameters in the table gaps, such as 67 or 105, or outside 45..230 throw here,
        // before any note is added.
        var (d3, count) = Screws(d);
        var through = ClearanceHole(d3);
        // Worked example for D=80: M8×4 screws, 9 mm holes, D0=80+20=100, D2=120, e=ceil(9.6)=10,
        // e1=10, D4=68, D6=77, default m=15.
        var holeRing = d + 2.5 * d3;          // D0：螺钉孔中心圆
        var flangeOut = holeRing + 2.5 * d3;  // D2：凸缘外径
        // The epsilon keeps whole products such as 1.2×10=12 from rounding up to 13.
        var flangeThickness = Math.Ceiling(1.2 * d3 - 1e-9);
        var e1 = flangeThickness;
        var innerBore = d - 12;               // D4
        var closure = d - 3;                  // D6

        double m;
        // m must exceed e1 because the third drawing segment has length m − e1; without m, the
        // default e1+5 is used and a hint asks for the housing bore depth.
        if (input.M is { } mm) { if (mm <= e1) throw new ArgumentException("插入段长 m=" + N(mm) + " 须大于止口配合段长 e1=" + N(e1)); m = mm; Note("插入段长 m", N(m), "用户给定（按箱体轴承座孔深）"); }
        else { m = e1 + 5; Note("插入段长 m", N(m) + "（临时默认：e1+5）", "经验"); hints.Add($"插入段长 m 由结构确定（{Manual}），现按 e1+5={N(m)} 临时取，请按箱体轴承座孔深度给出（如“插入段长 15”）"); }

        // Stays 0 for a blind cap, so the flange segment is drawn with no bore.
        double shaftDiameter = 0;
        if (input.Through)
        {
            if (input.ShaftDiameter is not { } sd || sd <= 0) throw new ArgumentException("透盖需要穿轴处的轴径（如“轴径 35”）");
            // The shaft hole is 1 mm larger than the shaft, and it must stay at least 2 mm below
            // D4; for example, shaft 35 gives Ø36, which needs D4 > 38.
            shaftDiameter = sd + 1;
            if (shaftDiameter >= innerBore - 2) throw new ArgumentException($"穿轴孔 Ø{N(shaftDiameter)} 接近或超过内腔 Ø{N(innerBore)}，透盖结构不成立，请核对轴径和轴承");
            Note("穿轴孔", $"Ø{N(shaftDiameter)}（轴径 {N(sd)}+1）", "经验");
            hints.Add("当前透盖仅生成轴孔，未生成毡圈密封槽。如需毡圈密封，请按 JB/ZQ 4606-1997 选择毡圈规格并补充密封槽尺寸");
        }

        Note("螺钉", $"M{N(d3)}×{count}（轴承外径 D={N(d)}）", Manual);
        Note("螺钉孔", $"{count}×Ø{N(through)}（中等装配，H13）", "GB/T 5277");
        Note("结构尺寸", $"D0=D+2.5d3=Ø{N(holeRing)}（螺钉孔中心圆），D2=D0+2.5d3=Ø{N(flangeOut)}（凸缘外径），e=1.2d3→{N(flangeThickness)}（凸缘厚），e1=e={N(e1)}（配合段长）", Manual);
        Note("内腔与让开段", "D4=D−12=Ø" + N(innerBore) + "，D6=D−3=Ø" + N(closure), Manual + "（取范围内默认值）");
        Note("插入段配合", "Ø" + N(d) + "f7（与箱体座孔一般 H7 一起考虑）", Atlas);
        var toe = ShaftDesignRules.EdgeForDiameter(closure);
        Note("止口端倒角", "C" + N(toe.Value) + "（便于装入箱体座孔）", toe.Source + "；" + Atlas);
        Note("材料", "HT150", Manual);
        Note("未注公差", "铸件按 GB/T 1804-c、GB/T 1184-L；技术要求加铸件缺陷、未注铸造圆角 R2、锐边倒钝", Atlas);
        Note("粗糙度", "配合段外圆 Ra3.2，压轴承端面 Ra3.2，其余 Ra12.5（铸造面不加工的按图另注）", "经验");
        hints.Add("插入段端部的回油缺口（b×h）、内腔铸造斜度和圆角、凸缘外侧 D5 铸造外形第一版未画，需要时手动补");
        var kind = input.Through ? "轴承透盖" : "轴承闷盖";

        // Segments run from the flange outward: flange, f7 fit length e1, then the insertion
        // remainder at D6. Edge index 2, right side, chamfers the toe that enters the housing.
        RevolveDrawingArguments drawing = new(
            Segments:
            [
                new(flangeThickness, flangeOut, shaftDiameter),
                new(e1, d, innerBore, Fit: "f7", Ra: Ra(3.2)),
                new(m - e1, closure, innerBore),
            ],
            Name: $"{kind}({part.BearingCode})",
            Material: "HT150",
            BoltCircle: new(holeRing, count, through),
            Tech: ["铸件不得有裂纹、缩孔及砂眼等缺陷。", "未注铸造圆角 R2，去毛刺、锐边倒钝。", "未注尺寸公差按 GB/T 1804-c。", "未注几何公差按 GB/T 1184-L。"],
            Roughness: Ra(12.5),
            Edges: [new(2, "right", "chamfer", toe.Value)],
            Design: new PartDesign(CapKind, JsonSerializer.SerializeToElement(input, GeometryArguments.Options)));
        return new Result(drawing, notes, hints, $"{kind}（{part.BearingCode}）D2 Ø{N(flangeOut)}，配合段 Ø{N(d)}f7×{N(e1)}，插入段长 {N(m)}，{count}×Ø{N(through)} 均布于 Ø{N(holeRing)}");
    }

    public sealed record Result(RevolveDrawingArguments Drawing, IReadOnlyList<ShaftDesignNote> Notes, IReadOnlyList<string> Hints, string Summary);
}
