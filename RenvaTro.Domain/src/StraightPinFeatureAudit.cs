/*
 * Checks a drawing of one straight pin against its source sizes by consuming the given line edges
 * and circles one at a time. The front view is a chamfered outline at y = 0, and the top view is
 * the same outline shifted down by EndDiameter + 12. The end view is a full circle placed 12
 * beyond the pin's length, and five centre lines run through the three views. The check passes
 * only if every expected entity is found and every supplied entity has been consumed. Any failure
 * returns a result naming the first missing group.
 */
namespace RenvaTro.Domain;

/// <summary>Audits the source-sized front, top and end views of one straight pin.</summary>
public static class StraightPinFeatureAudit
{
    public static FeatureAuditResult Check(
        BuiltInStraightPinPart part,
        IReadOnlyList<PlateObservedEdge> edges,
        IReadOnlyList<FeatureCircle> circles)
    {
        var usedEdges = new HashSet<int>();
        var usedCircles = new HashSet<int>();
        var features = 0;
        // Points match when both coordinates differ by less than 1e-6.
        static bool Same(CadPoint a, CadPoint b) =>
            Math.Abs(a.X - b.X) < 1e-6 &&
            Math.Abs(a.Y - b.Y) < 1e-6;
        // Claims the first unused straight edge on the given layer that joins the two points in
        // either direction. Arcs (edges with a Center) are never taken, and each edge can satisfy
        // only one request.
        bool Take(CadPoint a, CadPoint b, string layer)
        {
            for (var index = 0; index < edges.Count; index++)
            {
                if (usedEdges.Contains(index) || edges[index].Center is not null || edges[index].Layer != layer)
                {
                    continue;
                }
                var matches =
                    (Same(a, edges[index].Start) && Same(b, edges[index].End)) ||
                    (Same(a, edges[index].End) && Same(b, edges[index].Start));
                if (!matches)
                {
                    continue;
                }
                usedEdges.Add(index);
                features++;
                return true;
            }
            return false;
        }
        // Expects an eight-edge closed outline with chamfered corners. For example, Length 20,
        // Diameter 6, EndDiameter 6 and Chamfer 1 give corners (1,-3), (19,-3), (20,-2), (20,2),
        // (19,3), (1,3), (0,2) and (0,-2).
        bool Outline(double y)
        {
            // The chamfer is clamped to a quarter of the length.
            var c = Math.Min(part.Chamfer, part.Length / 4.0);
            var half = part.Diameter / 2.0;
            var endHalf = part.EndDiameter / 2.0;
            var c0 = new CadPoint(c, y - half);
            var c1 = new CadPoint(part.Length - c, y - endHalf);
            var c2 = new CadPoint(part.Length, y - endHalf + c);
            var c3 = new CadPoint(part.Length, y + endHalf - c);
            var c4 = new CadPoint(part.Length - c, y + endHalf);
            var c5 = new CadPoint(c, y + half);
            var c6 = new CadPoint(0, y + half - c);
            var c7 = new CadPoint(0, y - half + c);
            var points = new[] { c0, c1, c2, c3, c4, c5, c6, c7 };
            for (var index = 0; index < points.Length; index++)
            {
                if (!Take(points[index], points[(index + 1) % points.Length], "1轮廓实线层"))
                {
                    return false;
                }
            }
            return true;
        }
        var c = Math.Min(part.Chamfer, part.Length / 4.0);
        var half = part.Diameter / 2.0;
        var endHalf = part.EndDiameter / 2.0;
        // Summing the sizes catches any NaN or infinity in one test. The end diameter may not be
        // smaller than the shank diameter.
        if (!double.IsFinite(half + endHalf + c + (part.Length + 12 + endHalf)) || half <= 0 || endHalf < half || part.Length <= 0 || c < 0)
        {
            return Fail("源尺寸不适合绘图");
        }
        if (!Outline(0) || !Outline(-part.EndDiameter - 12))
        {
            return Fail($"主视图/俯视图缺少Ø{part.Diameter:0.###}轮廓");
        }
        foreach (var index in Enumerable.Range(0, circles.Count))
        {
            // Only the first matching circle is taken: centred endHalf past the 12 gap on y = 0,
            // with radius endHalf.
            if (circles[index].Layer == "1轮廓实线层" && circles[index].FullCircle &&
                Same(circles[index].Center, new CadPoint(part.Length + 12 + endHalf, 0)) &&
                Math.Abs(circles[index].Radius - endHalf) < 1e-6)
            {
                usedCircles.Add(index);
                features++;
                break;
            }
        }
        if (usedCircles.Count != 1)
        {
            return Fail($"端视图缺少Ø{part.Diameter:0.###}圆");
        }
        // Centre lines overhang the part by a quarter of the end diameter, but never by less than
        // 1. For example, EndDiameter 6 gives 1.5.
        var centerGap = Math.Max(1, part.EndDiameter / 4);
        var spans = new[]
        {
            (new CadPoint(-centerGap, 0), new CadPoint(part.Length + centerGap, 0)),
            (new CadPoint(part.Length + 12 - centerGap, 0), new CadPoint(part.Length + 12 + endHalf + endHalf + centerGap, 0)),
            (new CadPoint(part.Length + 12 + endHalf, -endHalf - centerGap), new CadPoint(part.Length + 12 + endHalf, endHalf + centerGap)),
            (new CadPoint(-centerGap, -part.EndDiameter - 12), new CadPoint(part.Length + centerGap, -part.EndDiameter - 12)),
            (new CadPoint(0, -part.EndDiameter - 12 - endHalf - centerGap), new CadPoint(0, -part.EndDiameter - 12 + endHalf + centerGap))
        };
        foreach (var span in spans)
        {
            if (!Take(span.Item1, span.Item2, "3中心线层"))
            {
                return Fail("三视图中心线缺失");
            }
        }
        // Any edge or circle left over after all expected entities are matched fails the audit, so
        // extra geometry cannot pass.
        if (usedEdges.Count != edges.Count || usedCircles.Count != circles.Count)
        {
            return Fail("存在未声明实体");
        }
        return new FeatureAuditResult(
            true,
            "销三视图轮廓、直径和中心线通过源尺寸实体核验。",
            features);
        // The feature count reported on failure is the number of entities matched before the first
        // failing step.
        FeatureAuditResult Fail(string detail) =>
            new(
                false,
                $"{part.StandardCode} {part.Specification}缺少或错误：{detail}；本次事务未提交。",
                features);
    }
}
