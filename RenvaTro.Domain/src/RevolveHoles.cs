/*
 * Turns a hole group on the left end face of a revolved part into drawable geometry and a leader
 * callout, and says why a group cannot be drawn. Thread parses the size against the coarse table
 * and feeds Drill, Width, DrillDepth and Callout. ReachCount finds how many left-end segments
 * enclose the group; that count sets Length, which is the default hole depth and the limit Problem
 * checks depths against. Pieces builds the axial radius profile that Void and VoidAround sample.
 * DrillDepth and Callout dereference BoltCircle without a null check, so callers need a hole group
 * present.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 回转体上的孔组（boltCircle）。
///
/// 一个孔组只含一种孔——普通孔、沉孔、螺纹孔三选一。
/// d 是钻孔直径：普通孔/沉孔里 d=孔径；螺纹孔里 d 必须等于公称直径（多了要报错、不能静默忽略）。
/// counterbore+counterboreDepth 必须成对出现；在螺纹孔上吞掉沉孔会让通过检查的孔不被画出来。
/// 螺纹规格查 GB/T 196 粗牙表。
/// </summary>
public static partial class RevolveHoles
{
    public const string CounterboreSymbol = "{\\Fgdt;v}";
    public const string DepthSymbol = "{\\Fgdt;x}";
    /// <summary>
    /// Formats with at most three decimals and the invariant culture, so 12.0 prints as "12" and
    /// 1.25 as "1.25".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    // GB/T 196 粗牙公称直径与螺距。
    private static readonly (double D, double Pitch)[] Coarse =
    [
        (3, 0.5), (4, 0.7), (5, 0.8), (6, 1), (8, 1.25), (10, 1.5), (12, 1.75),
        (14, 2), (16, 2), (18, 2.5), (20, 2.5), (22, 2.5), (24, 3), (27, 3),
        (30, 3.5), (33, 3.5), (36, 4), (39, 4), (42, 4.5), (45, 4.5), (48, 5),
    ];

    /// <summary>解析 M12、M12×1.25 或 M12-6H。公称直径须在粗牙表内，细牙螺距须小于粗牙螺距；否则为 null。</summary>
    public static ThreadSpec? Thread(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        var m = Regex.Match(
            spec.Trim(),
            @"^[Mm]\s*(?<d>\d+(?:\.\d+)?)\s*(?:[×xX*]\s*(?<p>\d+(?:\.\d+)?))?(?:\s*-\s*\d[A-Za-z]{1,2})?$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
        if (!m.Success) return null;
        var major = double.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
        // A size missing from the table gives the default tuple (0, 0), and no table entry has D
        // of 0, so the check below rejects sizes like M11.
        var standard = Coarse.FirstOrDefault(c => Math.Abs(c.D  - major) < 1e-9);
        if (standard.D == 0) return null;
        if (!m.Groups["p"].Success) return new(major, standard.Pitch, false);
        var pitch = double.Parse(m.Groups["p"].Value, CultureInfo.InvariantCulture);
        // An explicit coarse pitch (M12×1.75) is treated as coarse, so the callout prints just
        // M12.
        if (Math.Abs(pitch - standard.Pitch) < 1e-9) return new(major, standard.Pitch, false);
        // M12×1.25 becomes fine because 1.25 < 1.75; M12×2 or a zero pitch returns null.
        return pitch > 0 && pitch < standard.Pitch ? new(major, pitch, true) : null;
    }

    /// <summary>钻孔直径：螺纹孔取底孔直径，其余取 d。</summary>
    public static double Drill(RevolveBoltCircle b) => Thread(b.Thread) is { } t ? t.Drill : b.D;
    /// <summary>
    /// This is the outer diameter of one hole's footprint: the largest of d, the counterbore and
    /// the thread's nominal diameter.
    /// </summary>
    public static double Width(RevolveBoltCircle b) => Math.Max(b.D, Math.Max(b.Counterbore ?? 0, Thread(b.Thread)?.Major ?? 0));

    /// <summary>
    /// 从左端起连续能容下整个孔组（段半径大于孔组外缘）的轴段数。
    /// </summary>
    public static int ReachCount(RevolveDrawingArguments p)
    {
        var b = p.BoltCircle;
        if (b is null) return 0;
        // This is the outer radius of the group. For example, PCD 60 with width 10 gives 35, so a
        // segment of D 80 counts (radius 40 > 35) and one of D 70 stops the count.
        double wall = (b.Pcd + Width(b)) / 2;
        return p.Segments.TakeWhile(s => s.D / 2 > wall).Count();
    }

    /// <summary>孔所在实体的厚度：这些轴段的长度之和。</summary>
    public static double Length(RevolveDrawingArguments p) => p.Segments.Take(ReachCount(p)).Sum(s => s.L);

    /// <summary>
    /// 钻尖长：按 120° 顶角画，L_tip = d/2·tan30°。
    /// </summary>
    public static double Tip(double drill) => drill / 2 * Math.Tan(Math.PI / 6);

    /// <summary>
    /// 钻孔深：螺纹孔 = 螺纹深 + 0.5d，向上取整到毫米；其余 = depth，未填时为孔所在实体厚度。
    /// </summary>
    public static double DrillDepth(RevolveDrawingArguments p)
    {
        var b = p.BoltCircle!;
        var t = Thread(b.Thread);
        // For M10 with depth 15.2 the sum is 20.2, which rounds up to 21. The -1e-9 keeps a float
        // result like 20.0000000001 from rounding up to 21. A thread hole without depth falls
        // through to the full thickness.
        return t is not null && b.Depth is { } d ? Math.Ceiling(d + 0.5 * t.Major - 1e-9) : b.Depth ?? Length(p);
    }

    /// <summary>螺纹长度 = 螺纹深，不加钻尖。</summary>
    public static double ThreadLength(RevolveDrawingArguments p) => p.BoltCircle?.Depth ?? Length(p);

    /// <summary>孔的轴向轮廓：沉孔段、钻孔段，盲孔再加钻尖锥。</summary>
    public static IReadOnlyList<Piece> Pieces(RevolveDrawingArguments p)
    {
        var b = p.BoltCircle;
        if (b is null) return [];
        var pieces = new List<Piece>();
        double start = 0, r = Drill(b) / 2;
        if (b.Counterbore is { } cbd && b.CounterboreDepth is { } cbl)
        {
            double cb = cbd / 2;
            // The counterbore runs from the face at constant radius, and the drill piece starts
            // where it ends.
            pieces.Add(new(0, cbl, cb, cb));
            start = cbl;
        }
        double end = DrillDepth(p);
        pieces.Add(new(start, end, r, r));
        // The tip cone narrows from the drill radius to 0 beyond the drill depth.
        if (Blind(p)) pieces.Add(new(end, end + Tip(Drill(b)), r, 0));
        return pieces;
    }

    /// <summary>x 处孔的半径，多段重叠时取较大者。</summary>
    public static double Void(RevolveDrawingArguments p, double x) =>
        Pieces(p).Where(piece => x >= piece.From - 1e-9 && x <= piece.To + 1e-9)
                  .Select(piece => piece.At(Math.Clamp(x, piece.From, piece.To)))
                  .DefaultIfEmpty().Max();

    /// <summary>x 两侧紧邻处孔半径的较大者。</summary>
    public static double VoidAround(RevolveDrawingArguments p, double x) =>
        Math.Max(Void(p, x - 1e-7), Void(p, x + 1e-7));

    /// <summary>
    /// 引线标注文字：螺纹孔为 n×螺纹规格加深度；其余为 n×&lt;&gt;（尺寸值占位）加深度，沉孔再接沉孔直径和深度。
    /// </summary>
    public static string Callout(RevolveDrawingArguments p)
    {
        var b = p.BoltCircle!;
        if (Thread(b.Thread) is { } t)
            return $"{b.N}×{t.Text}" + (b.Depth is { } od ? DepthSymbol + N(od) : "");
        // "<>" is left for the drawing's measured dimension value; %%c is the diameter sign in the
        // counterbore part.
        string text = $"{b.N}×<>" + (b.Depth is { } d ? DepthSymbol + N(d) : "");
        if (b.Counterbore is { } cb && b.CounterboreDepth is { } cbl)
            text += $" {CounterboreSymbol}%%c{N(cb)}{DepthSymbol}{N(cbl)}";
        return text;
    }

    /// <summary>
    /// 带沉孔、螺纹孔或盲孔的孔组不能画出的原因；能画时为 null。
    /// </summary>
    public static string? Problem(RevolveDrawingArguments p)
    {
        var bc = p.BoltCircle;
        if (bc is null || !Advanced(bc)) return null;
        if (bc.FirstHoleDegrees is not null) return "指定首孔角度时暂不支持沉孔、螺纹孔或盲孔";
        if (bc.Counterbore is not null && bc.Thread is not null) return "同一孔组不能同时是沉孔和螺纹孔";
        if ((bc.Counterbore is null) != (bc.CounterboreDepth is null)) return "沉孔须同时填写沉孔直径counterbore和沉孔深度counterboreDepth";
        // These checks run in order, and the first failure is returned; the counterbore pairing is
        // checked before positivity.
        foreach (double? item in (double?[])[bc.Counterbore, bc.CounterboreDepth, bc.Depth])
            if (item is { } value && (!double.IsFinite(value) || value <= 0)) return "沉孔直径、沉孔深度和孔深须为正数";
        var thread = Thread(bc.Thread);
        if (bc.Thread is not null && thread is null)
            return $"螺纹孔规格“{bc.Thread}”无法识别，应写成 M8 或细牙 M8×1（M3至M48）";
        if (thread is not null && Math.Abs(bc.D - thread.Major) > 1e-9)
            return $"螺纹孔的d应填公称直径{N(thread.Major)}，与thread一致";
        if (bc.Counterbore is { } cbd && cbd <= bc.D + 1e-9) return $"沉孔直径Ø{N(cbd)}须大于孔径Ø{N(bc.D)}";
        double length = Length(p);
        // Length > 0 means at least one segment was reached, so Segments[0] below exists.
        if (length <= 0) return "左端面没有可放下该孔组的实体";
        if (bc.CounterboreDepth is { } cbl2 && cbl2 >= p.Segments[0].L - 1e-9)
            return $"沉孔深{N(cbl2)}须小于第1段长度{N(p.Segments[0].L)}";
        if (bc.Depth is { } hole)
        {
            if (bc.CounterboreDepth is { } cb && hole <= cb + 1e-9) return $"孔深{N(hole)}须大于沉孔深{N(cb)}";
            double drill = DrillDepth(p);
            // The tip of the drill point must also end inside the part. For a plain hole with d 10
            // and depth 20, the end is 20 + 2.887, which must stay below the thickness.
            if (drill + Tip(Drill(bc)) >= length - 1e-9)
                return thread is not null
                    ? $"螺纹深{N(hole)}对应钻孔深{N(drill)}（螺纹深+0.5d），加钻尖后超出孔所在实体厚度{N(length)}；要钻通请不填depth"
                    : $"盲孔深{N(hole)}加钻尖后超出孔所在实体厚度{N(length)}；要钻通请不填depth";
        }
        // Any keyway on a segment that encloses the hole group is rejected.
        if (p.Keyways?.Any(k => k.Segment < ReachCount(p)) == true)
            return "沉孔、螺纹孔或盲孔所在的轴段暂不支持同时开键槽";
        return null;
    }

    /// <summary>轴向 From 到 To 的一段孔，半径从 Start 线性变到 End。</summary>
    public sealed record Piece(double From, double To, double Start, double End)
    {
        /// <summary>
        /// A zero-length piece returns Start, which avoids dividing by zero.
        /// </summary>
        public double At(double x) => To - From < 1e-12 ? Start : Start + (End - Start) * (x - From) / (To - From);
    }

    /// <summary>
    /// 螺纹规格；Drill 为底孔直径（取螺纹小径）。
    /// </summary>
    public sealed record ThreadSpec(double Major, double Pitch, bool Fine)
    {
        public double Drill => PlateDrawingTools.ThreadMinor(Major);
        /// <summary>
        /// A coarse thread prints only its diameter; a fine thread adds the pitch, e.g. M12×1.25.
        /// </summary>
        public string Text => Fine ? $"M{N(Major)}×{N(Pitch)}" : $"M{N(Major)}";
    }
}
