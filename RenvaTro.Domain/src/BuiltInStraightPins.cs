/*
 * Pairs each main-table row of the taper and cylindrical pin standards with every length-series
 * entry inside that row's length range, building the catalogue once during static initialisation
 * and exposing it as families and a flat item list. Geometry turns one part into example outlines,
 * an end-view circle and centre lines.
 */
using System.Globalization;
using Std = RenvaTro.Domain.StandardPartSourceData;

namespace RenvaTro.Domain;
/// <summary>
/// Taper pins widen by one fiftieth of the length toward the far end, so Ø5×40 ends at 5.8;
/// cylindrical pins keep one diameter.
/// </summary>
public sealed record BuiltInStraightPinPart(string Id,string FamilyId,string StandardCode,string Specification,double Diameter,double Length,double Chamfer,string SourceUrl):BuiltInPart(Id,FamilyId,Specification,SourceUrl){public bool IsTaper=>FamilyId==BuiltInStraightPins.TaperPinFamilyId;public double EndDiameter=>IsTaper?Diameter+Length/50:Diameter;public override IReadOnlyList<BuiltInPartDimension> Dimensions=>[new("公称直径",Diameter,null),new("公称长度",Length,null),new("端部倒角参考",Chamfer,null)];}
public static class BuiltInStraightPins{
    public const string TaperPinFamilyId="taper-pin-gb117";public const string CylindricalPinFamilyId="cylindrical-pin-gb119-1";
    /// <summary>
    /// Missing values throw with the source row number; unparsable text fails in double.Parse.
    /// </summary>
    static double N(StandardPartSourceRow r,string key)=>double.Parse(r.Get(key)??throw new InvalidDataException($"销源行{r.SourceRowNumber}缺少{key}。"),CultureInfo.InvariantCulture);
    static readonly Def[] Definitions=[new("GB_T_117-",TaperPinFamilyId,"圆锥销","GB/T 117-2000","d_nominal","a_approx","圆锥销"),new("GB_T_119.1-",CylindricalPinFamilyId,"圆柱销","GB/T 119.1-2000","d_nominal","c_approx","圆柱销")];
    /// <summary>
    /// A definition matching no table or section, or several, throws from Single and fails static
    /// initialisation.
    /// </summary>
    static readonly (BuiltInPartFamily Family, IReadOnlyList<BuiltInPart> Parts)[] Loaded=Definitions.Select(d=>{
        var table=Std.Tables.Single(t=>t.FileName.StartsWith(d.Prefix,StringComparison.Ordinal));
        var main=table.Sections.Single(s=>s.Name.Contains("主尺寸表",StringComparison.Ordinal));
        var lengths=table.Sections.Single(s=>s.Name.Contains("商品规格系列",StringComparison.Ordinal));
        // Bounds are inclusive; ids swap the decimal point for p, so Ø2.5×12 gives
        // taper-pin-gb117-d2p5-l12, and a length listed twice in the series makes the row lookup
        // throw.
        var parts=Array.AsReadOnly((from row in main.Rows
            let dia=N(row,d.DField)
            let min=N(row,"l_range_min")
            let max=N(row,"l_range_max")
            from length in lengths.Rows.Select(r=>N(r,"l_nominal")).Where(l=>l>=min&&l<=max)
            let chamfer=N(row,d.ChamferField)
            let id=$"{d.Id}-d{dia.ToString("0.###",CultureInfo.InvariantCulture).Replace('.', 'p')}-l{length.ToString("0.###",CultureInfo.InvariantCulture).Replace('.', 'p')}"
            select (BuiltInPart)new BuiltInStraightPinPart(id,d.Id,d.Code,$"Ø{dia:0.###}×{length:0.###}",dia,length,chamfer,$"standard-data:{table.FileName}#{row.SourceRowNumber};length-row:{lengths.Rows.Single(r=>N(r,"l_nominal")==length).SourceRowNumber}")).ToArray());
        return (new BuiltInPartFamily(d.Id,"销",d.Name,d.Code,"尺寸逐行来自主表；只提供主表标出的长度范围内、且在源长度系列中明确列出的组合。",parts),(IReadOnlyList<BuiltInPart>)parts);
    }).ToArray();
    /// <summary>
    /// Each read copies into a new array, ordered by definition, then main row, then series.
    /// </summary>
    public static IReadOnlyList<BuiltInPartFamily> Families=>Array.AsReadOnly(Loaded.Select(x=>x.Family).ToArray());public static IReadOnlyList<BuiltInPart> Items=>Array.AsReadOnly(Loaded.SelectMany(x=>x.Parts).ToArray());
    public static ExampleGeometry Geometry(BuiltInStraightPinPart p){
        // Chamfer is capped at a quarter of the length; e.g. Ø8×40 puts the second profile at
        // y2=-20 and the end view at endX=56.
        var half=p.Diameter/2;var endHalf=p.EndDiameter/2;var c=Math.Min(p.Chamfer,p.Length/4);var y2=-p.EndDiameter-12;var endX=p.Length+12+endHalf;
        // Small end sits at x=0 and large end at x=Length; the modulo closes the octagon back to
        // its first point.
        var lines=new List<ExampleSegment>();void Profile(double y){var points=new[]{new CadPoint(c,y-half),new CadPoint(p.Length-c,y-endHalf),new CadPoint(p.Length,y-endHalf+c),new CadPoint(p.Length,y+endHalf-c),new CadPoint(p.Length-c,y+endHalf),new CadPoint(c,y+half),new CadPoint(0,y+half-c),new CadPoint(0,y-half+c)};for(var i=0;i<points.Length;i++)lines.Add(new(points[i],points[(i+1)%points.Length],false));}Profile(0);Profile(y2);
        // Centre lines overshoot the outline by a quarter of the end diameter, at least 1.
        var circles=new[]{new ExampleCircle(new(endX,0),endHalf)};var e=Math.Max(1,p.EndDiameter/4);
        return new(lines.ToArray(),circles,null,new[]{new ExampleSegment(new(-e,0),new(p.Length+e,0),false),new ExampleSegment(new(endX-endHalf-e,0),new(endX+endHalf+e,0),false),new ExampleSegment(new(endX,-endHalf-e),new(endX,endHalf+e),false),new ExampleSegment(new(-e,y2),new(p.Length+e,y2),false),new ExampleSegment(new(0,y2-endHalf-e),new(0,y2+endHalf+e),false)},null,null);
    }
    sealed record Def(string Prefix,string Id,string Name,string Code,string DField,string ChamferField,string Taper);
}
