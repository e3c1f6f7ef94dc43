/*
 * Checks that the outline-layer lines of a section view match the flange's geometry and returns
 * readable problem messages. An empty list means the check passed. Only lines on the outline layer
 * are considered, and endpoints are compared within the given tolerance. The checks cover the two
 * end faces, the expected horizontal edge lines and any stray vertical lines.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>
/// Verifies the A–A section against the rendered flange.
/// </summary>
public static class SheetSectionAudit
{
    private const string Outline = "1轮廓实线层";

    public static IReadOnlyList<string> Problems(ParametricFlange f, double cutAngleDegrees, CadPoint center, IReadOnlyList<FlangeSegment> actual, string name = "A", double tolerance = 1e-6)
    {
        string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        var problems = new List<string>();
        var section = name + "—" + name + "剖视";
        if (f.Thickness is not { } thickness || !double.IsFinite(thickness) || thickness <= 0)
        {
            problems.Add(section + "缺少正厚度，无法核验");
            return problems;
        }
        // The section is centred on center: faces sit half a thickness either side of it on X, and
        // diameters are measured from center.Y.
        var r = f.OuterDiameter / 2;
        var left = center.X - thickness / 2;
        var right = center.X + thickness / 2;
        var outline = actual.Where(line => line.Layer == Outline).ToArray();
        bool Same(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
        // A match may be drawn in either direction.
        bool Any(CadPoint a, CadPoint b) => outline.Any(line => Same(line.Start, a) && Same(line.End, b) || Same(line.Start, b) && Same(line.End, a));
        foreach (var (x, side) in new[] { (left, "左"), (right, "右") })
        {
            if (!Any(new CadPoint(x, center.Y - r), new CadPoint(x, center.Y + r)))
            {
                problems.Add($"{section}缺少贯通外径Ø{N(f.OuterDiameter)}的{side}端面轮廓线");
            }
            // A hole or inner bore through the body must not split a continuous exterior edge into two collinear lines.
            if (outline.Any(line => Math.Abs(line.Start.X - x) <= tolerance && Math.Abs(line.End.X - x) <= tolerance
                                    && Math.Abs(Math.Abs(line.End.Y - line.Start.Y) - 2 * r) > tolerance))
            {
                problems.Add($"{section}的{side}端面轮廓线被孔或内孔断开，应为一条贯通线");
            }
        }
        var pitch = f.PitchDiameter / 2;
        var hole = f.HoleDiameter / 2;
        // Offsets are relative to center.Y. With outer 200, inner 100, pitch 160 and hole 18, the
        // expected lines lie at ±100, ±50, 71 and 89, plus -89 and -71 when there is more than one
        // hole.
        var expected = new List<(double Y, string Label)>
        {
            (r, "外缘"), (-r, "外缘"), (f.InnerDiameter / 2, "内孔孔壁"), (-f.InnerDiameter / 2, "内孔孔壁"),
            (pitch - hole, "上方孔孔壁"), (pitch + hole, "上方孔孔壁")
        };
        if (f.HoleCount > 1)
        {
            expected.Add((-pitch - hole, "下方孔孔壁"));
            expected.Add((-pitch + hole, "下方孔孔壁"));
        }

        foreach (var item in expected)
        {
            // Each expected line must run exactly from the left face to the right face. Shorter
            // segments at the right height do not count.
            if (!Any(new CadPoint(left, center.Y + item.Y), new CadPoint(right, center.Y + item.Y)))
            {
                problems.Add($"{section}缺少距轴线{N(item.Y)}mm处的{item.Label}线");
            }
        }
        // Every vertical outline line that sits on neither face is reported once, as a single
        // problem for the whole view.
        if (outline.Any(line => Math.Abs(line.Start.X - line.End.X) <= tolerance
                                && Math.Abs(line.Start.X - left) > tolerance && Math.Abs(line.Start.X - right) > tolerance))
        {
            problems.Add($"{section}内出现多余的竖向轮廓线");
        }

        return problems;
    }
}
