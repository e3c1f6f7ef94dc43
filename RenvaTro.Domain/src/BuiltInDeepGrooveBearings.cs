/*
 * Turns each row of a GB/T 276 size table into a bearing part and draws it as one axial section.
 * Layout derives every radius, offset and spacing from d, D and B. Geometry draws the upper half
 * as an outline with a ball circle and ring boundary lines, and the lower half as a box with an
 * upright cross. It then adds the 45° hatching from RingHatches, which covers both rings in the
 * upper half only and stops at the ball.
 */
using System.Globalization;
using System.IO;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>GB/T 276-2013 deep groove ball bearings, drawn as an axial section per GB/T 4459.7.</summary>
public static class BuiltInDeepGrooveBearings
{
    public const string FamilyId = "deep-groove-bearing-gb276";
    public const string View = "standard_section";
    public const string Convention = "deep-groove-bearing-gbt4459-section-v1";
    public const int SnapshotVersion = 19;
    public const double DimensionOffset = 8;

    /// <summary>
    /// Single needs exactly one table whose file name has this prefix; finding none or several
    /// throws.
    /// </summary>
    private static StandardPartSourceTable Table => StandardPartSourceData.Tables.Single(t => t.FileName.StartsWith("GB_T_276-", StringComparison.Ordinal));
    /// <summary>
    /// A missing column throws with the source row number, and values are parsed with the invariant
    /// culture.
    /// </summary>
    private static double N(StandardPartSourceRow r, string key) => double.Parse(r.Get(key) ?? throw new InvalidDataException($"GB/T 276源行{r.SourceRowNumber}缺少{key}。"), CultureInfo.InvariantCulture);
    public sealed record SectionLayout(double HalfWidth, double Outer, double Bore, double BallCenter, double BallRadius, double OuterRingLine, double InnerRingLine, double RingLineHalfGap, double CrossLength, double HatchSpacing, double AxisOverhang);

    public static SectionLayout Layout(BuiltInDeepGrooveBearingPart p)
    {
        if (!(p.BoreDiameter > 0 && p.OutsideDiameter > p.BoreDiameter && p.Width > 0)) throw new InvalidDataException("GB/T 276轴承" + p.BearingCode + "源尺寸关系无效。");
        // The ball's radius is a quarter of the ring depth and it sits mid-ring: for d 20, D 47, B
        // 14, ro is 23.5, rb 10, ring 13.5, center 16.75 and the radius 3.375.
        double ro = p.OutsideDiameter / 2, rb = p.BoreDiameter / 2, ring = ro - rb, center = rb + ring / 2, rg = ring / 4;
        // The ring boundary lines are chords of the ball circle at 60° from its center, so they
        // end exactly on it: here they lie at heights 16.75 ± 2.923 and end at x ±1.6875.
        double lineOffset = rg * Math.Sin(Math.PI / 3), halfGap = rg * Math.Cos(Math.PI / 3);
        // The cross spans 2/3 of min(B, ring), which is 9 here, and the hatch spacing is ring/6
        // held within 0.4–2, which gives 2 here.
        return new(p.Width / 2, ro, rb, center, rg, center + lineOffset, center - lineOffset, halfGap, 2.0 / 3 * Math.Min(p.Width, ring), Math.Clamp(ring / 6, 0.4, 2), Math.Max(2, p.Width / 5));
    }
    public static ExampleGeometry Geometry(BuiltInDeepGrooveBearingPart p)
    {
        var g = Layout(p); double hw = g.HalfWidth; var lines = new List<ExampleSegment>();
        void Line(double x1,double y1,double x2,double y2,bool thin=false)=>lines.Add(new ExampleSegment(new(x1,y1),new(x2,y2),thin));
        // 规定画法：滚珠不剖，只画外形。
        Line(-hw,g.Outer,hw,g.Outer); Line(-hw,g.Bore,hw,g.Bore); Line(-hw,g.Bore,-hw,g.Outer); Line(hw,g.Bore,hw,g.Outer);
        // Boundary lines between the inner and outer ring parts and the ball; drawing proportions,
        // not a measured bearing dimension.
        foreach (double line in new[] { g.OuterRingLine, g.InnerRingLine })
        { Line(-hw,line,-g.RingLineHalfGap,line); Line(g.RingLineHalfGap,line,hw,line); }
        // 通用画法：矩形框 + 正立十字。
        Line(-hw,-g.Outer,hw,-g.Outer); Line(-hw,-g.Bore,hw,-g.Bore); Line(-hw,-g.Outer,-hw,-g.Bore); Line(hw,-g.Outer,hw,-g.Bore); Line(-hw,-g.Bore,-hw,g.Bore); Line(hw,-g.Bore,hw,g.Bore);
        double h=g.CrossLength/2; Line(-h,-g.BallCenter,h,-g.BallCenter); Line(0,-g.BallCenter-h,0,-g.BallCenter+h);
        lines.AddRange(RingHatches(g).Select(s=>s with { Thin = true }));
        return new(lines.ToArray(), new[]{new ExampleCircle(new(0,g.BallCenter),g.BallRadius)}, null, new[]{new ExampleSegment(new(-hw-g.AxisOverhang,0),new(hw+g.AxisOverhang,0))}, null, null);
    }
    public static IReadOnlyList<ExampleSegment> RingHatches(SectionLayout g)
    {
        var lines = new List<ExampleSegment>();
        foreach (var side in new[]{(g.OuterRingLine,g.Outer),(g.Bore,g.InnerRingLine)})
        {
            double offset = side.Item1, boundary = side.Item2, hw = g.HalfWidth, start=offset-hw;
            // A 45° line y = x + k crosses the band for k from offset − hw to boundary + hw. n
            // counts the spacings that fit in that span, and 1e-9 keeps floor from rounding down.
            // For the outer band 19.673–23.5 with hw 7, the span is 17.827 and n is 8.
            int n = (int)Math.Floor((boundary-offset+2*hw)/g.HatchSpacing+1e-9);
            for (int i=0;i<n;i++)
            {
                double k=start+(i+.5)*g.HatchSpacing, from=Math.Max(-hw,offset-k), to=Math.Min(hw,boundary-k);
                if (to-from<=1e-9) continue;
                // Putting y = x + k into the ball circle gives 2x² + 2bx + b² − r² = 0 with b = k
                // − center, so d ≤ 0 means the line misses the ball and is kept whole.
                double b=k-g.BallCenter, d=2*g.BallRadius*g.BallRadius-b*b;
                if (d<=0)lines.Add(new(new(from,from+k),new(to,to+k)));
                else { double r=Math.Sqrt(d),q=(-b-r)/2,s=(-b+r)/2;
                    // Otherwise the chord from q to s inside the ball is cut out, and only the
                    // non-empty pieces of the clipped segment on either side are kept.
                    if (q-from>1e-9)lines.Add(new(new(from,from+k),new(Math.Min(q,to),Math.Min(q,to)+k)));
                    if (to-s>1e-9)lines.Add(new(new(Math.Max(s,from),Math.Max(s,from)+k),new(to,to+k)));
                }
            }
        }
        return lines;
    }
    /// <summary>
    /// Ids and source references carry the source row number, so rows that share a bearing code
    /// still get distinct ids.
    /// </summary>
    public static IReadOnlyList<BuiltInPart> Items { get; } = Array.AsReadOnly(Table.Rows.Select(r=>{double d=N(r,"d_mm"),D=N(r,"D_mm"),B=N(r,"B_mm"),s=N(r,"rsmin_mm");return (BuiltInPart)new BuiltInDeepGrooveBearingPart($"gb276-bearing-{r.Get("bearing_code")}-r{r.SourceRowNumber}",$"{r.Get("bearing_code")}（d{d:0.###}×D{D:0.###}×B{B:0.###}）",r.Get("bearing_code")??"",r.Get("dimension_series")??"",d,D,B,s,$"standard-data:{Table.FileName}#{r.SourceRowNumber}");}).ToArray());
    /// <summary>Family descriptor. GB/T 276 bearings here share one section convention.</summary>
    public static BuiltInPartFamily Family { get; } = new("deep-groove-bearing-gb276", "轴承", "深沟球轴承", "GB/T 276-2013",
        "按GB/T 4459.7绘制一个轴向剖视图：轴线上方为规定画法（滚珠不剖、内外圈同向剖面线），下方为通用画法（矩形框加正立十字）。外形d、D、B取自源表；滚珠直径A/2及内外圈分界线按制图比例画法确定，不是制造尺寸；倒角按标准允许省略。", Items);
}
