/*
 * Turns end-face recess parameters into axial and radial pockets and answers geometric questions
 * about them when a turned shaft is drawn. Every query rebuilds the pockets from the arguments
 * through Pockets, so nothing is cached or shared between calls. OpenAt, VoidAt, Visible and
 * Circles work on those pockets with a 1e-9 tolerance. Problem checks the raw recesses and returns
 * the first error it finds, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaTro.Domain;

/// <summary>
/// 端面环槽：开在轴段端面上的环形槽。
/// left 开在该段左端面，right 开在该段右端面。
/// </summary>
public static class RevolveRecesses
{
    /// <summary>环槽所占的范围。From/To 是轴向范围（x，从首段左端起算）；
    /// Low/High 是半径带。</summary>
    public sealed record Pocket(int Segment, bool Left, double From, double To, double Low, double High)
    {
        /// <summary>环槽槽底的轴向位置。</summary>
        public double Floor => Left ? To : From;
    }

    public static IReadOnlyList<Pocket> Pockets(RevolveDrawingArguments p)
    {
        var list = new List<Pocket>();
        // Null recesses and out-of-range segment numbers are skipped silently here, while Problem
        // reports them as errors.
        foreach (var r in p.Recesses ?? Array.Empty<RevolveRecess>())
        {
            if (r is null || r.Segment < 0 || r.Segment >= p.Segments.Length) continue;
            // x is the left face of the host segment, the sum of the lengths of all segments
            // before it, and b is its right face; with lengths 20 and 30, segment 1 spans from x =
            // 20 to b = 50.
            double x = p.Segments.Take(r.Segment).Sum(s => s.L), b = x + p.Segments[r.Segment].L;
            // A right recess runs from b minus Depth to the right face, and a left one runs from
            // the left face inward; the diameters are halved into radii.
            list.Add(r.Side == "right"
                ? new Pocket(r.Segment, false, b - r.Depth, b, r.Inner / 2, r.Outer / 2)
                : new Pocket(r.Segment, true, x, x + r.Depth, r.Inner / 2, r.Outer / 2));
        }
        return list;
    }

    /// <summary>x 处被环槽让开的半径带（左槽含其开口端面，右槽含其开口端面）。</summary>
    public static IEnumerable<(double Low, double High)> OpenAt(RevolveDrawingArguments p, double x)
        => Pockets(p).Where(k => k.Left ? x >= k.From - 1e-9 && x < k.To - 1e-9 : x > k.From + 1e-9 && x <= k.To + 1e-9)
            .Select(k => (k.Low, k.High));

    /// <summary>x 严格落在环槽内部时环槽的半径带。</summary>
    public static IEnumerable<(double Low, double High)> VoidAt(RevolveDrawingArguments p, double x)
        => Pockets(p).Where(k => x > k.From + 1e-9 && x < k.To - 1e-9).Select(k => (k.Low, k.High));

    /// <summary>
    /// A recess shows only from the end it opens toward. It also shows only if every segment
    /// between it and that end has a radius no larger than the given one; for example, a left
    /// recess on segment 2 at radius 25 shows from the left only if segments 0 and 1 have diameters
    /// of at most 50.
    /// </summary>
    public static bool Visible(RevolveDrawingArguments p, Pocket pocket, double radius, bool fromRight)
        => pocket.Left != fromRight && Enumerable.Range(0, p.Segments.Length)
            .Where(j => pocket.Left ? j < pocket.Segment : j > pocket.Segment)
            .All(j => p.Segments[j].D / 2 <= radius + 1e-9);

    /// <summary>
    /// Each distinct edge radius appears once. Enters is true when any pocket with that edge,
    /// matched within 1e-9, is visible from the chosen end.
    /// </summary>
    public static IEnumerable<(double Radius, bool Enters)> Circles(RevolveDrawingArguments p, bool fromRight)
    {
        var pockets = Pockets(p);
        return pockets.SelectMany(k => new[] { k.Low, k.High })
            .Distinct()
            .Select(radius => (radius, pockets.Any(k => (Math.Abs(k.Low - radius) < 1e-9 || Math.Abs(k.High - radius) < 1e-9) && Visible(p, k, radius, fromRight))));
    }

    /// <summary>返回环槽参数的错误说明；没有问题返回 null。</summary>
    public static string? Problem(RevolveDrawingArguments p)
    {
        var recesses = p.Recesses;
        if (recesses is null || recesses.Length <= 0) return null;
        // Too many recesses and a null entry both return the same message.
        if (recesses.Length > 8 || recesses.Any(r => r is null)) return "端面环槽最多8个";
        foreach (var (r, ordinal) in recesses.Select((recess, index) => (recess, index)))
        {
            if (r.Segment < 0 || r.Segment >= p.Segments.Length) return $"端面环槽的段号{r.Segment}不存在（段号从0起）";
            if (r.Side is not ("left" or "right")) return "端面环槽的side只能是left或right";
            string title = $"第{r.Segment + 1}段{(r.Side == "left" ? "左" : "右")}端面环槽";
            if (!double.IsFinite(r.Inner) || !double.IsFinite(r.Outer) || !double.IsFinite(r.Depth) || r.Depth <= 0 || r.Inner <= 0 || r.Outer <= r.Inner) return title + "的内径须小于外径，深度须为正数";
            var host = p.Segments[r.Segment];
            bool left = r.Side == "left";
            var neighbour = left ? r.Segment > 0 ? p.Segments[r.Segment - 1] : null : r.Segment < p.Segments.Length - 1 ? p.Segments[r.Segment + 1] : null;
            // The inner diameter must clear the neighbouring segment on the recess side, which
            // covers the face up to its own diameter. It must also clear the host bore; at a shaft
            // end there is no neighbour, so only the bore counts.
            double neighbourDiameter = Math.Max(host.Bore, neighbour?.D ?? 0);
            bool shaftEnd = left ? r.Segment == 0 : r.Segment == p.Segments.Length - 1;
            // At a shaft end the chamfer cuts into the face: D 60 with a chamfer of 1 leaves 58,
            // and the outer diameter must stay below that.
            double endDiameter = host.D - (shaftEnd ? 2 * p.Chamfer : 0);
            if (r.Inner < neighbourDiameter - 1e-9 || r.Inner <= host.Bore + 1e-9) return $"{title}内径Ø{N(r.Inner)}须不小于相邻段外径和本段内孔（Ø{N(neighbourDiameter)}）：环槽只能开在露出的端面上";
            if (r.Outer >= endDiameter - 1e-9) return $"{title}外径Ø{N(r.Outer)}须小于该段外径Ø{N(host.D)}{(shaftEnd && p.Chamfer > 0 ? "减两倍倒角" : "")}，留出轮缘";
            if (r.Depth >= host.L - 1e-9) return $"{title}深{N(r.Depth)}须小于该段长度{N(host.L)}";
        }
        foreach (var group in recesses.GroupBy(r => r.Segment))
        {
            if (group.GroupBy(r => r.Side).Any(side => side.Count() > 1)) return $"第{group.Key + 1}段同一端面只能有一个环槽";
            var sides = group.ToArray();
            // Recesses on opposite faces clash only when their radial bands overlap. For example,
            // bands 20–40 and 30–50 overlap, so depths 6 and 5 in a segment 10 long fail.
            if (sides.Length == 2 && Math.Min(sides[0].Outer, sides[1].Outer) > Math.Max(sides[0].Inner, sides[1].Inner)
                && sides[0].Depth + sides[1].Depth >= p.Segments[group.Key].L - 1e-9) return $"第{group.Key + 1}段两侧环槽深度之和须小于该段长度，留出腹板";
        }
        if (recesses.Any(r => p.Keyways?.Any(k => k.Segment == r.Segment) == true)) return "开端面环槽的轴段暂不支持同时开外圆键槽";
        // When a bolt circle is set, no recess may sit on a segment below the count that
        // RevolveHoles.ReachCount returns.
        if (p.BoltCircle is not null && recesses.Any(r => r.Segment < RevolveHoles.ReachCount(p))) return "孔组穿过的轴段暂不支持端面环槽";
        return null;
    }

    /// <summary>
    /// Formats with up to three decimals and the invariant culture, so messages read the same on
    /// any system.
    /// </summary>
    private static string N(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
