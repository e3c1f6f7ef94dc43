/*
 * Computes the derived geometry of a flange sheet. Material sweeps the bore and the one or two
 * bolt holes cut by the section plane to leave solid bands, and SectionOutline and
 * SectionCenterLines turn those offsets into segments around a given centre. Detail clips the
 * flange's circles and first lines to a circular window around one hole, then moves and scales
 * them to the detail position. Position, radius and scale come from the view arguments when set,
 * and otherwise from defaults derived from the flange sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaTro.Domain;

/// <summary>连续材料带。</summary>
public sealed record SheetSectionBand(double First, double Last);

public sealed record SheetDetailCircle(CadPoint Center, double Radius, string Layer);

/// <summary>
/// Detail gives StartAngle and EndAngle in radians within [0, 2π), with the arc running
/// counter-clockwise from start to end.
/// </summary>
public sealed record SheetDetailArc(CadPoint Center, double Radius, double StartAngle, double EndAngle, string Layer);

public sealed record SheetDetailGeometry(SheetDetailCircle[] Circles, SheetDetailArc[] Arcs, FlangeSegment[] Lines);

public static class SheetDerivedViews
{
    public static CadPoint SectionCenter(SheetDrawingArguments p) => SheetDrawingTools.SideCenter(p.Flange)!.Value;
    /// <summary>
    /// The default places the detail up and to the right of the flange, by twice the outer diameter
    /// plus a margin scaled with the sheet.
    /// </summary>
    public static CadPoint DetailCenter(SheetDrawingArguments p) => p.Views.Detail.Center ?? new(p.Flange.Center.X + 2 * p.Flange.OuterDiameter + 40 * SheetViews.Scale(p), p.Flange.Center.Y + p.Flange.OuterDiameter + 20 * SheetViews.Scale(p));
    /// <summary>
    /// HoleIndex 0 maps to the second circle of the geometry list, so the first circle is never a
    /// source.
    /// </summary>
    public static CadPoint SourceCenter(SheetDrawingArguments p) => SheetDrawingTools.Geometry(p.Flange).Circles[p.Views.Detail.HoleIndex + 1].Center;
    /// <summary>
    /// Default example: outer diameter 200 and hole 20 give min(100, max(20, 33.3)) = 33.3.
    /// </summary>
    public static double Radius(SheetDrawingArguments p) => p.Views.Detail.Radius ?? System.Math.Min(p.Flange.OuterDiameter / 2, System.Math.Max(p.Flange.HoleDiameter, p.Flange.OuterDiameter / 6));
    /// <summary>
    /// Enlargements print inverted: 0.5 gives "2:1" and 5 gives "1:5".
    /// </summary>
    public static string Ratio(double n) => n < 1 ? $"{1 / n:0.###}:1" : $"1:{n:0.###}";
    public static SheetSectionBand[] Material(SheetDrawingArguments p) => Material(p.Flange);
    public static SheetSectionBand[] Material(ParametricFlange f)
    {
        var R = f.OuterDiameter / 2; var r = f.HoleDiameter / 2; var pitch = f.PitchDiameter / 2;
        // Example: OD 200, ID 60, hole 20 and pitch 160 give voids [-30,30], [70,90] and
        // [-90,-70], all clamped to ±R.
        var voids = new List<SheetSectionBand> { new(-f.InnerDiameter / 2, f.InnerDiameter / 2), new(System.Math.Max(-R, pitch - r), System.Math.Min(R, pitch + r)) };
        if (f.HoleCount > 1) voids.Add(new(System.Math.Max(-R, -pitch - r), System.Math.Min(R, -pitch + r)));
        var bands = new List<SheetSectionBand>(); var cursor = -R;
        // Sorting lets one cursor sweep from -R. Taking the max merges overlapping voids, and the
        // 1e-8 tolerance drops sliver bands. The example yields bands [-100,-90], [-70,-30],
        // [30,70] and [90,100].
        foreach (var v in voids.OrderBy(v => v.First))
        {
            if (v.First > cursor + 1e-8) bands.Add(new(cursor, v.First));
            cursor = System.Math.Max(cursor, v.Last);
        }
        if (cursor < R - 1e-8) bands.Add(new(cursor, R));
        return bands.ToArray();
    }
    public static FlangeSegment[] SectionOutline(SheetDrawingArguments p, CadPoint center)
    {
        // Requires Thickness to have a value. The two vertical edges span the full diameter.
        var f = p.Flange; var R = f.OuterDiameter / 2; var t = f.Thickness!.Value; var left = center.X - t / 2; var right = center.X + t / 2;
        var lines = new List<FlangeSegment>
        {
            new(new(left, center.Y - R), new(left, center.Y + R), "1轮廓实线层"),
            new(new(right, center.Y - R), new(right, center.Y + R), "1轮廓实线层")
        };
        // Each band edge becomes a horizontal line. Rounding to 9 decimals lets Distinct drop
        // edges equal up to float noise.
        foreach (var y in Material(f).SelectMany(band => new[] { band.First, band.Last }).Select(y => System.Math.Round(y, 9)).Distinct())
            lines.Add(new(new(left, center.Y + y), new(right, center.Y + y), "1轮廓实线层"));
        return lines.ToArray();
    }
    public static FlangeSegment[] SectionCenterLines(SheetDrawingArguments p, CadPoint center)
    {
        var f = p.Flange; var reach = f.Thickness!.Value / 2 + 3 * SheetViews.Scale(p); var pitch = f.PitchDiameter / 2;
        // The centre lines are the bore axis and the hole at +pitch, plus its mirror when more
        // than one hole exists.
        var ys = f.HoleCount > 1 ? new[] { 0.0, pitch, -pitch } : new[] { 0.0, pitch };
        return ys.Select(y => new FlangeSegment(new(center.X - reach, center.Y + y), new(center.X + reach, center.Y + y), "3中心线层")).ToArray();
    }
    public static SheetDetailGeometry Detail(SheetDrawingArguments p)
    {
        // C# % keeps the sign of the dividend, so adding 2π and taking the modulus again maps
        // negative angles into [0, 2π).
        static double Normalize(double a) => ((a % (2 * System.Math.PI)) + 2 * System.Math.PI) % (2 * System.Math.PI);
        var f = p.Flange; var g = SheetDrawingTools.Geometry(f);
        var source = SourceCenter(p); var radius = Radius(p); var center = DetailCenter(p);
        var factor = SheetViews.Scale(p) / p.Views.Detail.Scale;
        CadPoint Map(CadPoint q) => new(center.X + (q.X - source.X) * factor, center.Y + (q.Y - source.Y) * factor);
        var circles = new List<SheetDetailCircle>(); var arcs = new List<SheetDetailArc>(); var lines = new List<FlangeSegment>();
        var index = 0;
        foreach (var c in g.Circles)
        {
            // The first HoleCount + 2 circles go on the outline layer and later ones on the
            // centre-line layer.
            var textLayer = index++ >= f.HoleCount + 2 ? "3中心线层" : "1轮廓实线层";
            var dx = source.X - c.Center.X; var dy = source.Y - c.Center.Y; var center2 = System.Math.Sqrt(dx * dx + dy * dy); var r = c.Radius;
            // A circle lying wholly inside the window is kept whole. A circle that is disjoint,
            // that encloses the window, or that is concentric with it is skipped. Any other circle
            // becomes an arc.
            if (center2 + r <= radius + 1e-8) circles.Add(new(Map(c.Center), r * factor, textLayer));
            else if (center2 >= radius + r - 1e-8 || center2 + radius <= r + 1e-8 || center2 < 1e-8) continue;
            else
            {
                // Law of cosines: half is the angle at the circle centre between the source
                // direction and a crossing point. With distance 10 and both radii 10, cos = 0.5,
                // so half = 60°. The clamp guards against rounding.
                var half = System.Math.Acos(System.Math.Clamp((center2 * center2 + r * r - radius * radius) / (2 * center2 * r), -1, 1));
                var toward = System.Math.Atan2(dy, dx);
                arcs.Add(new(Map(c.Center), r * factor, Normalize(toward - half), Normalize(toward + half), textLayer));
            }
        }
        // Each segment S + t·D is clipped to the window by solving |P − source|² = radius² for t.
        foreach (var s in g.Lines.Take(2 + f.HoleCount * 2))
        {
            var dx = s.End.X - s.Start.X; var dy = s.End.Y - s.Start.Y; var x0 = s.Start.X - source.X; var y0 = s.Start.Y - source.Y;
            var a = dx * dx + dy * dy; var b = 2 * (x0 * dx + y0 * dy); var c = x0 * x0 + y0 * y0 - radius * radius; var d = b * b - 4 * a * c;
            // Degenerate segments, and lines that miss or only touch the window, are skipped.
            if (a <= 1e-16 || d <= 0) continue;
            var root = System.Math.Sqrt(d);
            // Clamping to [0,1] keeps the ends inside the segment. Relative to the source, the
            // segment (-20,0)→(20,0) with radius 10 gives t 0.25 to 0.75, so x runs from -10 to
            // 10.
            var t0 = System.Math.Max(0, (-b - root) / (2 * a)); var t1 = System.Math.Min(1, (-b + root) / (2 * a));
            if (t1 <= t0 + 1e-10) continue;
            lines.Add(new FlangeSegment(Map(new(s.Start.X + dx * t0, s.Start.Y + dy * t0)), Map(new(s.Start.X + dx * t1, s.Start.Y + dy * t1)), s.Layer));
        }
        return new(circles.ToArray(), arcs.ToArray(), lines.ToArray());
    }
}

public sealed record SheetDiameterNote(int CircleIndex, double Angle, CadPoint Position, string Text);
