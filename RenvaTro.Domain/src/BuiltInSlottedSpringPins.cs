/*
 * Holds the GB/T 879.1-2000 heavy slotted spring pin sizes entered from the standard's table
 * (nominal d, outside diameter before fitting d max, reference inside diameter d1, wall thickness
 * s and end chamfer a max), pairs each with lengths from the standard length series inside that
 * size's range, and draws one pin as three views: the front view with the straight slot, the top
 * view with the bore as hidden lines and the C-shaped end view. The layout is the one
 * SlottedSpringPinFeatureAudit checks entity by entity.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>GB/T 879.1-2000 弹性圆柱销 直槽 重型：目录与三视图几何。</summary>
public static class BuiltInSlottedSpringPins
{
    public const string FamilyId = "spring-pin-gb879-1";
    private const string StandardCode = "GB/T 879.1-2000";

    /// <summary>
    /// One row per nominal diameter: d, d max, d1, s, a max, then the catalogued lengths. The slot
    /// is drawn as wide as the wall thickness s; the standard gives no slot width, so this is a
    /// drawing proportion.
    /// </summary>
    private static readonly double[][] Table =
    [
        [2, 2.4, 1.5, 0.4, 0.55, 10, 16],
        [3, 3.5, 2.1, 0.6, 0.7, 12, 20],
        [4, 4.6, 2.8, 0.8, 0.85, 16, 24],
        [5, 5.6, 3.4, 1, 1.1, 20, 30],
        [6, 6.7, 4, 1.2, 1.4, 20, 30],
        [8, 8.8, 5.5, 1.5, 2, 30, 40],
        [10, 10.8, 6.5, 2, 2.4, 40, 60],
        [12, 12.8, 7.5, 2.5, 2.4, 50, 60],
    ];

    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Ids follow the pin catalogue form, so 6×30 gives spring-pin-gb879-1-d6-l30.</summary>
    public static IReadOnlyList<BuiltInPart> Items { get; } = Array.AsReadOnly(
        (from r in Table
         from length in r.Skip(5)
         select (BuiltInPart)new BuiltInSlottedSpringPinPart(
             Id: $"{FamilyId}-d{F(r[0]).Replace('.', 'p')}-l{F(length).Replace('.', 'p')}",
             Specification: $"{F(r[0])}×{F(length)}",
             NominalDiameter: r[0],
             Length: length,
             OutsideDiameterMax: r[1],
             InsideDiameterReference: r[2],
             SlotWidth: r[3],
             Chamfer: r[4],
             SourceUrl: $"{StandardCode}#d{F(r[0])}")).ToArray());

    public static BuiltInPartFamily Family { get; } = new(FamilyId, "销", "弹性圆柱销 直槽 重型", StandardCode,
        "外径取装配前最大值、内径为参考值、倒角取最大值，逐行取自GB/T 879.1-2000；长度取自标准长度系列，直槽宽按壁厚画出。", Items);

    /// <summary>
    /// Front view on y = 0, top view one outside diameter plus 12 below it, end view 12 to the
    /// right of the pin's end; the chamfer is capped at a quarter of the length.
    /// </summary>
    public static ExampleGeometry Geometry(BuiltInSlottedSpringPinPart p)
    {
        double r = p.OutsideDiameterMax / 2, ri = p.InsideDiameterReference / 2, l = p.Length, c = Math.Min(p.Chamfer, l / 4);
        double yMinor = -p.OutsideDiameterMax - 12, endX = l + 12 + r, half = Math.Asin(p.SlotWidth / (2 * r));
        var lines = new List<ExampleSegment>();
        void Line(List<ExampleSegment> list, double x1, double y1, double x2, double y2) => list.Add(new(new(x1, y1), new(x2, y2)));
        void Body(double y)
        {
            var v = new CadPoint[] { new(c, y - r), new(l - c, y - r), new(l, y - r + c), new(l, y + r - c), new(l - c, y + r), new(c, y + r), new(0, y + r - c), new(0, y - r + c) };
            for (var i = 0; i < v.Length; i++) lines.Add(new(v[i], v[(i + 1) % v.Length]));
        }
        Body(0);
        Line(lines, 0, -p.SlotWidth / 2, l, -p.SlotWidth / 2);
        Line(lines, l, p.SlotWidth / 2, 0, p.SlotWidth / 2);
        Body(yMinor);
        // The C section: both arcs leave the slot open on the +X side, and the walls join them.
        var arcs = new[] { new ExampleArc(new(endX, 0), r, half, 2 * Math.PI - half), new ExampleArc(new(endX, 0), ri, half, 2 * Math.PI - half) };
        foreach (var a in new[] { half, -half })
            Line(lines, endX + ri * Math.Cos(a), ri * Math.Sin(a), endX + r * Math.Cos(a), r * Math.Sin(a));
        var hidden = new List<ExampleSegment>();
        Line(hidden, 0, yMinor - ri, l, yMinor - ri);
        Line(hidden, 0, yMinor + ri, l, yMinor + ri);
        // Centre lines overshoot by a quarter of the nominal diameter, at least 1.
        var over = Math.Max(1, p.NominalDiameter / 4);
        var centers = new List<ExampleSegment>();
        Line(centers, -over, 0, l + over, 0);
        Line(centers, 0, -r - over, 0, r + over);
        Line(centers, -over, yMinor, l + over, yMinor);
        Line(centers, 0, yMinor - r - over, 0, yMinor + r + over);
        Line(centers, endX - r - over, 0, endX + r + over, 0);
        Line(centers, endX, -r - over, endX, r + over);
        return new(lines.ToArray(), [], arcs, centers.ToArray(), hidden.ToArray(), null);
    }
}
