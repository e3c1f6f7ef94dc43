/*
 * Holds the GB/T 812-1988 round nut sizes entered from the standard's table (thread D×P, outside
 * diameter dk, face diameter d1, height m, slot width n and depth t as min/max, chamfers C and
 * C1), turns each row into a catalogue part and draws one part as three first-angle views: the
 * front view and the left view as chamfered outlines with the bore as hidden lines, and the top
 * view as the slotted outer circle with the bore and chamfer-mouth circles. The layout is the one
 * BuiltInRoundNutFeatureAudit checks entity by entity.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>GB/T 812-1988 圆螺母目录与三视图几何。</summary>
public static class BuiltInRoundNuts
{
    public const string FamilyId = "round-nut-gb812";
    private const string StandardCode = "GB/T 812-1988";
    private const string SourceNote = "GB/T 812-1988 表1（n、t 取最小/最大值）";

    /// <summary>
    /// One row per thread size, in table order: D, P, dk, d1, m, n min, n max, t min, t max, C, C1.
    /// </summary>
    private static readonly double[][] Table =
    [
        [10, 1, 22, 16, 8, 4, 4.3, 2, 2.6, 0.5, 0.5],
        [12, 1.25, 25, 19, 8, 4, 4.3, 2, 2.6, 0.5, 0.5],
        [14, 1.5, 28, 20, 8, 4, 4.3, 2, 2.6, 0.5, 0.5],
        [16, 1.5, 30, 22, 8, 5, 5.3, 2.5, 3.1, 0.5, 0.5],
        [18, 1.5, 32, 24, 8, 5, 5.3, 2.5, 3.1, 0.5, 0.5],
        [20, 1.5, 35, 27, 8, 5, 5.3, 2.5, 3.1, 0.5, 0.5],
        [22, 1.5, 38, 30, 10, 5, 5.3, 2.5, 3.1, 0.5, 0.5],
        [24, 1.5, 42, 34, 10, 5, 5.3, 2.5, 3.1, 0.5, 0.5],
        [27, 1.5, 45, 37, 10, 5, 5.3, 2.5, 3.1, 0.5, 0.5],
        [30, 1.5, 48, 40, 10, 5, 5.3, 2.5, 3.1, 0.5, 0.5],
        [33, 1.5, 52, 43, 10, 6, 6.3, 3, 3.6, 0.5, 0.5],
        [36, 1.5, 55, 46, 10, 6, 6.3, 3, 3.6, 0.5, 0.5],
        [39, 1.5, 58, 49, 10, 6, 6.3, 3, 3.6, 0.5, 0.5],
        [42, 1.5, 62, 53, 10, 6, 6.3, 3, 3.6, 0.5, 0.5],
        [45, 1.5, 68, 59, 10, 6, 6.3, 3, 3.6, 0.5, 0.5],
    ];

    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ids swap the decimal point for p, so M12×1.25 gives round-nut-gb812-m12x1p25; the source row
    /// number is the row's place in the table, counting from 1.
    /// </summary>
    public static IReadOnlyList<BuiltInPart> Items { get; } = Array.AsReadOnly(Table.Select((r, i) =>
        (BuiltInPart)new BuiltInRoundNutPart(
            $"{FamilyId}-m{F(r[0]).Replace('.', 'p')}x{F(r[1]).Replace('.', 'p')}", $"M{F(r[0])}×{F(r[1])}",
            r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], i + 1, SourceNote,
            $"{StandardCode}#M{F(r[0])}×{F(r[1])}")).ToArray());

    public static BuiltInPartFamily Family { get; } = new(FamilyId, "螺母", "圆螺母", StandardCode,
        "尺寸逐行取自GB/T 812-1988表1；俯视图槽宽、槽深按上限绘制，d1为端面直径，内螺纹按简化画法只画端面圆与C1倒角孔口。", Items);

    /// <summary>
    /// Front view centred on the origin, top view 15 below it and left view 15 to its right; the
    /// slots use the largest width and depth so the drawn nut never understates the slot.
    /// </summary>
    public static ExampleGeometry Geometry(BuiltInRoundNutPart p)
    {
        const double Gap = 15;
        double ro = p.OuterDiameter / 2, h = p.Height, c = p.ChamferC, ri = p.InnerDiameter / 2;
        var lines = new List<ExampleSegment>();
        var hidden = new List<ExampleSegment>();
        var arcs = new List<ExampleArc>();
        void Line(List<ExampleSegment> list, double x1, double y1, double x2, double y2) => list.Add(new(new(x1, y1), new(x2, y2)));
        // The eight edges of a rectangle with each corner cut by c, in the audit's vertex order;
        // with c = 0 the four corner edges have no length and are left out.
        void Outline(double cx, double cy, double width, double height)
        {
            double hw = width / 2, hh = height / 2;
            var v = new CadPoint[] { new(cx - hw + c, cy - hh), new(cx + hw - c, cy - hh), new(cx + hw, cy - hh + c), new(cx + hw, cy + hh - c), new(cx + hw - c, cy + hh), new(cx - hw + c, cy + hh), new(cx - hw, cy + hh - c), new(cx - hw, cy - hh + c) };
            for (var i = 0; i < v.Length; i++) if (v[i] != v[(i + 1) % v.Length]) lines.Add(new(v[i], v[(i + 1) % v.Length]));
        }

        Outline(0, 0, p.OuterDiameter, h);
        Line(hidden, -ro, -ri, ro, -ri);
        Line(hidden, -ro, ri, ro, ri);

        double cy = -h / 2 - Gap - ro;
        double half = Math.Asin(p.SlotWidthMax / p.OuterDiameter), depth = ro - p.SlotDepthMax, step = 2 * Math.PI / p.SlotCount;
        for (var i = 0; i < p.SlotCount; i++)
        {
            var a0 = i * step;
            arcs.Add(new(new(0, cy), ro, a0 + half, (i + 1) * step - half));
            // The slot's two walls run parallel to its axis at ±n/2 and meet the flat bottom.
            double mx = -Math.Sin(a0) * p.SlotWidthMax / 2, my = Math.Cos(a0) * p.SlotWidthMax / 2;
            double bx = depth * Math.Cos(a0), by = depth * Math.Sin(a0);
            Line(lines, ro * Math.Cos(a0 - half), cy + ro * Math.Sin(a0 - half), bx - mx, cy + by - my);
            Line(lines, bx - mx, cy + by - my, bx + mx, cy + by + my);
            Line(lines, bx + mx, cy + by + my, ro * Math.Cos(a0 + half), cy + ro * Math.Sin(a0 + half));
        }
        var circles = new List<ExampleCircle> { new(new(0, cy), ri) };
        if (p.ChamferC1 > 1e-6) circles.Add(new(new(0, cy), ri + p.ChamferC1));

        double lx = ro + Gap + h / 2;
        Outline(lx, 0, h, p.OuterDiameter);
        Line(hidden, lx - ri, -ro, lx - ri, ro);
        Line(hidden, lx + ri, -ro, lx + ri, ro);

        // Centre lines overshoot each view by a tenth of the outside diameter, at least 2.
        var e = Math.Max(2, p.OuterDiameter / 10);
        var centers = new List<ExampleSegment>();
        Line(centers, -ro - e, 0, ro + e, 0);
        Line(centers, 0, -h / 2 - e, 0, h / 2 + e);
        Line(centers, -ro - e, cy, ro + e, cy);
        Line(centers, 0, cy - ro - e, 0, cy + ro + e);
        Line(centers, lx - h / 2 - e, 0, lx + h / 2 + e, 0);
        Line(centers, lx, -ro - e, lx, ro + e);
        return new(lines.ToArray(), circles.ToArray(), arcs.ToArray(), centers.ToArray(), hidden.ToArray(), null);
    }
}
