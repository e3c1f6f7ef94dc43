/*
 * Turns every row of the O-ring standards table into a part holding inside and section diameters,
 * and draws a two-view free-state picture for any such part. The table is found by file-name
 * prefix and each value is parsed invariantly. The part list is built once on first use and handed
 * to the family, while Geometry derives every coordinate from one part's three diameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaTro.Domain;

public sealed record BuiltInORingPart(string Id, string Specification, double InsideDiameter, double SectionDiameter,
                                      string SourceNote, string SourceUrl)
    : BuiltInPart(Id, BuiltInORings.FamilyId, Specification, SourceUrl)
{
    /// <summary>
    /// The section counts twice across the ring: inside 10 with section 2 gives 10 + 2×2 = 14.
    /// </summary>
    public double OutsideDiameter => InsideDiameter + 2 * SectionDiameter;
    public override IReadOnlyList<BuiltInPartDimension> Dimensions =>
    [
        new("内径", InsideDiameter), new("截面直径", SectionDiameter), new("外径", OutsideDiameter)
    ];
}

public static class BuiltInORings
{
    public const string FamilyId = "oring-gb3452-1-g";
    public const string Convention = "oring-three-orthographic-v2";

    /// <summary>
    /// Evaluated on each access; Single throws unless exactly one table's file name has the prefix,
    /// so an absent or duplicated table stops loading.
    /// </summary>
    private static StandardPartSourceTable Table =>
        StandardPartSourceData.Tables.Single(t => t.FileName.StartsWith("GB_T_3452.1-", StringComparison.Ordinal));

    /// <summary>
    /// A missing value throws InvalidDataException naming the row and key; invariant parsing reads
    /// a decimal point the same under any culture.
    /// </summary>
    private static double N(StandardPartSourceRow r, string k) => double.Parse(r.Get(k) ?? throw new System.IO.InvalidDataException($"O形圈源行{r.SourceRowNumber}缺少{k}。"), System.Globalization.CultureInfo.InvariantCulture);

    public static ExampleGeometry Geometry(BuiltInORingPart p)
    {
        double outer = p.OutsideDiameter / 2.0, inner = p.InsideDiameter / 2.0, section = p.SectionDiameter;
        // The section view sits right of the top view, 15 units past its edge. Inside 10, section
        // 2 gives outer 7, inner 5, centre-line radius 6, wire radius 1 and centerX = 7 + 15 + 1 =
        // 23.
        double centerX = outer + 15 + section / 2, radius = inner + section / 2, wireRadius = section / 2;

        var solid = new List<ExampleSegment>();
        var thin = new List<ExampleSegment>();
        var circles = new List<ExampleCircle> { new(new CadPoint(0, 0), outer), new(new CadPoint(0, 0), inner) };

        // Draws the ring's centre circle as 72 thin chords of 5 degrees each.
        for (int i = 0; i < 72; i++)
        {
            double a = System.Math.Tau * i / 72.0, b = System.Math.Tau * (i + 1) / 72.0;
            thin.Add(new ExampleSegment(new CadPoint(radius * System.Math.Cos(a), radius * System.Math.Sin(a)),
                new CadPoint(radius * System.Math.Cos(b), radius * System.Math.Sin(b))));
        }

        foreach (double sign in new[] { 1.0, -1.0 })
        {
            double y = sign * radius;
            circles.Add(new ExampleCircle(new CadPoint(centerX, y), wireRadius));
            // Hatch spacing is a quarter of the section but never below 0.2, which bounds the line
            // count for thin sections.
            foreach (var h in CircleHatch(centerX, y, wireRadius, System.Math.Max(0.2, section / 4.0)))
                solid.Add(h with { Thin = true });
            thin.Add(new ExampleSegment(new CadPoint(centerX - wireRadius - 2, y),
                new CadPoint(centerX + wireRadius + 2, y)));
        }
        thin.Add(new ExampleSegment(new CadPoint(centerX, -radius - wireRadius - 2),
            new CadPoint(centerX, radius + wireRadius + 2)));
        // These two lines are tangent to both section circles and join them into the ring's
        // outline.
        solid.Add(new ExampleSegment(new CadPoint(centerX - wireRadius, -radius), new CadPoint(centerX - wireRadius, radius)));
        solid.Add(new ExampleSegment(new CadPoint(centerX + wireRadius, -radius), new CadPoint(centerX + wireRadius, radius)));
        thin.Add(new ExampleSegment(new CadPoint(-outer - 3, 0), new CadPoint(outer + 3, 0)));
        thin.Add(new ExampleSegment(new CadPoint(0, -outer - 3), new CadPoint(0, outer + 3)));

        return new ExampleGeometry(solid.ToArray(), circles.ToArray(), null, thin.ToArray(), null, null);
    }

    /// <summary>
    /// Fills a circle with lines at +45 and −45 degrees, each placed at an offset along its normal
    /// and clipped to half-length sqrt(r² − offset²). Radius 1 and spacing 0.5 give offsets −0.75,
    /// −0.25, 0.25 and 0.75, so eight segments.
    /// </summary>
    private static IEnumerable<ExampleSegment> CircleHatch(double cx, double cy, double radius, double spacing)
    {
        double sq2 = System.Math.Sqrt(2);
        foreach (double sign in new[] { 1.0, -1.0 })
        {
            double ux = 1 / sq2, uy = sign / sq2, nx = -sign / sq2, ny = 1 / sq2;
            for (double offset = -radius + spacing / 2; offset < radius; offset += spacing)
            {
                double half = System.Math.Sqrt(System.Math.Max(0, radius * radius - offset * offset));
                double px = cx + nx * offset, py = cy + ny * offset;
                yield return new ExampleSegment(new CadPoint(px - ux * half, py - uy * half), new CadPoint(px + ux * half, py + uy * half));
            }
        }
    }

    public static IReadOnlyList<BuiltInPart> Items { get; } = System.Array.AsReadOnly(Table.Rows.Select(r =>
    {
        var d1=N(r,"d1_mm"); var d2=N(r,"d2_mm");
        // The id keeps the row number and swaps '.' for 'p', so d1 10.6 and d2 1.8 on row 7 become
        // oring-gb3452-1-g-10p6x1p8-r7, which stays distinct even if two rows repeat a size. A
        // missing note becomes an empty string.
        return (BuiltInPart)new BuiltInORingPart("oring-gb3452-1-g-"+d1.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture).Replace('.','p')+"x"+d2.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture).Replace('.','p')+"-r"+r.SourceRowNumber,"G "+d1.ToString("0.###")+"×"+d2.ToString("0.###"),d1,d2,r.Get("note")??"","standard-data:"+Table.FileName+"#"+r.SourceRowNumber);
    }).ToArray());
    /// <summary>
    /// Static initializers run in textual order, so Items must stay above Family or the family
    /// would receive null.
    /// </summary>
    public static BuiltInPartFamily Family { get; } = new(FamilyId,"密封件","O形橡胶密封圈 G系列","GB/T 3452.1-2005","按源表内径与截面直径逐行建模；图形为未压缩自由状态的理论外包络，不推断材料、硬度或压缩量。",Items);
}
