/*
 * Checks a drawn plain washer against its source dimensions. It first validates those sizes, then
 * claims each expected circle or line from the observed entities, for either the face view or the
 * axial section. Each match marks that entity as used and raises count, so one observed entity can
 * satisfy only one expected feature. The audit passes only if every observed edge and circle was
 * claimed, so an extra or duplicated entity fails it just as a missing one does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public static class PlainWasherFeatureAudit
{
    public static FeatureAuditResult Check(BuiltInPlainWasherPart p, bool faceOnly, IReadOnlyList<PlateObservedEdge> edges, IReadOnlyList<FeatureCircle> circles)
    {
        int count = 0; var used = new HashSet<int>(); var usedCircles = new HashSet<int>();
        bool chamfered = p.FamilyId == "chamfered-washer-gb97-2-a";
        double depth = p.ChamferDepth ?? 0, angle = p.ChamferAngleDegrees ?? 0;
        // The chamfer's radial width is depth × tan(angle): depth 0.5 gives 0.5 at 45° and about
        // 0.289 at 30°.
        double innerChamfer = chamfered ? depth * Math.Tan(angle * Math.PI / 180) : 0;
        // The chamfer depth must lie between a quarter and half of the thickness, with 1e-6 slack.
        // The angle must be exactly 30 or 45, and the radial width must stay below the ring width
        // (OD − ID)/2.
        if (!double.IsFinite(p.InnerDiameter + p.OuterDiameter + p.Thickness + p.NominalSize) || p.NominalSize <= 0 || p.InnerDiameter <= p.NominalSize || p.OuterDiameter <= p.InnerDiameter || p.Thickness <= 0
            || chamfered && (!double.IsFinite(depth + angle) || depth < p.Thickness / 4 - 1e-6 || depth > p.Thickness / 2 + 1e-6 || angle != 30 && angle != 45 || innerChamfer >= (p.OuterDiameter - p.InnerDiameter) / 2))
            return Fail("原始尺寸关系或倒角尺寸范围");
        // Centre lines are expected to overshoot the rim by max(2, OD/8): with OD 20, outer is 10
        // and the lines run from −12.5 to 12.5.
        var outer = p.OuterDiameter / 2; var inner = p.InnerDiameter / 2; var limit = outer + Math.Max(2, p.OuterDiameter / 8);
        if (faceOnly)
        {
            // A chamfered face shows the chamfer edges as solid circles, while the full outer and
            // bore diameters sit below them on the hidden layer.
            if (chamfered && (!Circle(outer - innerChamfer, "1轮廓实线层") || !Circle(inner + innerChamfer, "1轮廓实线层"))) return Fail("板面倒角外径投影Ø" + (p.OuterDiameter - 2 * innerChamfer).ToString("0.###") + "与倒角内孔投影Ø" + (p.InnerDiameter + 2 * innerChamfer).ToString("0.###"));
            if (!Circle(outer, chamfered ? "4虚线层" : "1轮廓实线层") || !Circle(inner, chamfered ? "4虚线层" : "1轮廓实线层")) return Fail(chamfered ? "倒角下缘外径Ø" + p.OuterDiameter.ToString("0.###") + "与内孔Ø" + p.InnerDiameter.ToString("0.###") + "遮挡投影" : "板面外径Ø" + p.OuterDiameter.ToString("0.###") + "或内孔Ø" + p.InnerDiameter.ToString("0.###") + "轮廓");
            if (!Line(new(-limit, 0), new(limit, 0), "3中心线层") || !Line(new(0, -limit), new(0, limit), "3中心线层")) return Fail("板面横纵中心线");
        }
        else
        {
            var top = p.Thickness / 2; var bottom = -p.Thickness / 2; var pad = System.Math.Max(2, p.OuterDiameter / 8);
            // Poly joins consecutive points and closes the last point back to the first. The
            // chamfered outline cuts both upper corners from top − depth to outer ∓ innerChamfer.
            CadPoint[] outline = chamfered ? [new(-outer, bottom), new(outer, bottom), new(outer, top - depth), new(outer - innerChamfer, top), new(-outer + innerChamfer, top), new(-outer, top - depth)] : [new(-outer, bottom), new(outer, bottom), new(outer, top), new(-outer, top)];
            if (!Poly(outline, "1轮廓实线层")) return Fail("剖视外轮廓Ø" + p.OuterDiameter.ToString("0.###") + "（厚度" + p.Thickness.ToString("0.###") + "）");
            foreach (var x in new[] { -inner, inner }) if (!Line(new(x, bottom), new(x, top), "1轮廓实线层")) return Fail("内孔Ø" + p.InnerDiameter.ToString("0.###") + "边界");
            CadPoint[] right = chamfered ? [new(inner, bottom), new(outer, bottom), new(outer, top - depth), new(outer - innerChamfer, top), new(inner, top)] : [new(inner, bottom), new(outer, bottom), new(outer, top), new(inner, top)];
            CadPoint[] left = chamfered ? [new(-outer, bottom), new(-inner, bottom), new(-inner, top), new(-outer + innerChamfer, top), new(-outer, top - depth)] : [new(-outer, bottom), new(-inner, bottom), new(-inner, top), new(-outer, top)];
            // The hatch spacing is half the thickness, clamped to 0.25–2: thickness 1.6 gives 0.8.
            // Every clipped hatch segment of both cross-sections must be present.
            double gap = Math.Min(2, Math.Max(.25, p.Thickness / 2)); foreach (var section in new[] { right, left }) foreach (var hatch in BuiltInHexNuts.SectionHatchSegments(section, gap)) if (!Line(hatch.Start, hatch.End, "5剖面线层")) return Fail("剖面线未按截面材料裁切");
            if (!Line(new(0, top + pad), new(0, bottom - pad), "3中心线层")) return Fail("旋转轴中心线");
        }
        // The counts match only when each observed edge and circle was claimed exactly once.
        if (used.Count != edges.Count || usedCircles.Count != circles.Count) return Fail("未声明或重复实体");
        return new(true, faceOnly ? "已由原始平垫圈尺寸核对板面投影与中心线。" : chamfered ? "已按GB/T 97.2源尺寸、选择倒角参数及实际实体核对剖视图。" : "已由原始平垫圈尺寸核对剖视图与实际实体。", count);
        FeatureAuditResult Fail(string feature) => new(false, "平垫圈" + p.NominalSize.ToString("0.###") + "缺少或错误：" + feature + "；本次事务未提交。", count);
        // FirstOrDefault's −1 default signals that no unclaimed full circle at the origin on that
        // layer has the radius within 1e-6.
        bool Circle(double radius, string layer) { int i = Enumerable.Range(0, circles.Count).FirstOrDefault(n => !usedCircles.Contains(n) && circles[n].FullCircle && circles[n].Layer == layer && Same(circles[n].Center, new(0, 0)) && Math.Abs(circles[n].Radius - radius) <= 1e-6, -1); if (i < 0) return false; usedCircles.Add(i); count++; return true; }
        bool Line(CadPoint a, CadPoint b, string layer)
        {
            for (var i = 0; i < edges.Count; i++)
            {
                // Edges with a Center are skipped here, and an edge matches in either direction.
                var e = edges[i]; if (used.Contains(i) || e.Center is not null || e.Layer != layer) continue;
                if (Same(a, e.Start) && Same(b, e.End) || Same(a, e.End) && Same(b, e.Start)) { used.Add(i); count++; return true; }
            }
            return false;
        }
        bool Poly(CadPoint[] points, string layer) { for (var i = 0; i < points.Length; i++) if (!Line(points[i], points[(i + 1) % points.Length], layer)) return false; return true; }
    }

    static bool Same(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) <= 1e-6 && Math.Abs(a.Y - b.Y) <= 1e-6;
}
