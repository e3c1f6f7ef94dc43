/*
 * Expands the parallel-key table into one part per key type and listed length. Each shaft-diameter
 * row supplies b, h and a length range per type, the length series supplies candidate lengths, and
 * the size row with the same b and h supplies the chamfer limits. Geometry then draws a front, top
 * and side view from one part's width, height, length and type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace RenvaTro.Domain;

/// <summary>
/// Chamfer limits are stored but not listed in Dimensions; the family id literal has to match
/// FamilyId.
/// </summary>
public sealed record BuiltInParallelKeyPart(string Id,string Specification,string Type,double Width,double Height,double Length,double ShaftDiaMin,double ShaftDiaMax,double ChamferMin,double ChamferMax,string SourceUrl):BuiltInPart(Id,"parallel-key-gb1096",Specification,SourceUrl){public override IReadOnlyList<BuiltInPartDimension> Dimensions=>[new("键宽b",Width),new("键高h",Height),new("键长L",Length),new("适用轴径下限",ShaftDiaMin),new("适用轴径上限",ShaftDiaMax)];}
public static class BuiltInParallelKeys{public const string FamilyId="parallel-key-gb1096";
 /// <summary>
 /// Single throws unless exactly one table's file name has the prefix.
 /// </summary>
 static StandardPartSourceTable Table=>StandardPartSourceData.Tables.Single(t=>t.FileName.StartsWith("GB_T_1096-",System.StringComparison.Ordinal));
static double N(StandardPartSourceRow r,string k)=>double.Parse(r.Get(k)??throw new System.IO.InvalidDataException($"平键源行{r.SourceRowNumber}缺少{k}。"),System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Accepts only "a-b" with optional decimals and a 100 ms regex timeout; "22-30" yields (22, 30),
/// while spaces or a missing bound throw InvalidDataException.
/// </summary>
static (double Min,double Max)Range(string text){var m=Regex.Match(text,"^(?<a>\\d+(?:\\.\\d+)?)-(?<b>\\d+(?:\\.\\d+)?)$",RegexOptions.CultureInvariant,System.TimeSpan.FromMilliseconds(100));if(!m.Success)throw new System.IO.InvalidDataException("平键直径/长度范围格式无效："+text);return(double.Parse(m.Groups["a"].Value,System.Globalization.CultureInfo.InvariantCulture),double.Parse(m.Groups["b"].Value,System.Globalization.CultureInfo.InvariantCulture));}
static IReadOnlyList<BuiltInPart>Load(){var t=Table;
// Each section is picked by a name fragment with Single, so a missing or repeated section throws.
var lengths=t.Sections.Single(s=>s.Name.Contains("键长L系列",System.StringComparison.Ordinal));var sec=t.Sections.Single(s=>s.Name.Contains("尺寸与公差表",System.StringComparison.Ordinal));var dr=t.Sections.Single(s=>s.Name.Contains("轴径",System.StringComparison.Ordinal));
var items=new List<BuiltInPart>();
// The size row is matched by exact double equality on b and h; no match or several matches throw.
foreach(var shaftRow in dr.Rows){var d=Range(shaftRow.Get("shaft_dia_d_range")!);var b=N(shaftRow,"b");var h=N(shaftRow,"h");var sizeRow=sec.Rows.Single(r=>N(r,"b")==b&&N(r,"h")==h);
// A blank range skips that type, and lengths outside the inclusive range are skipped. With range
// 18-90 and series 16, 18, 20, length 16 is dropped and 18 kept. Type A, b 8, h 7, L 18 and shaft
// 22–30 give id gb1096-key-a-b8-h7-l18-d22-30. The source string records all three row numbers.
foreach(var (type,key) in new[]{("A","l_range_type_a"),("B","l_range_type_b"),("C","l_range_type_c")}){var source=shaftRow.Get(key);if(string.IsNullOrWhiteSpace(source))continue;var allowed=Range(source);foreach(var lr in lengths.Rows){double L=N(lr,"l_series_value");if(L<allowed.Min||L>allowed.Max)continue;string id=$"gb1096-key-{type.ToLowerInvariant()}-b{b.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture).Replace('.','p')}-h{h.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture).Replace('.','p')}-l{L.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture).Replace('.','p')}-d{d.Min:0.###}-{d.Max:0.###}";items.Add(new BuiltInParallelKeyPart(id,$"GB/T 1096 {type} {b:0.###}×{h:0.###}×{L:0.###}（适用轴径{d.Min:0.###}–{d.Max:0.###}）",type,b,h,L,d.Min,d.Max,N(sizeRow,"s_chamfer_min"),N(sizeRow,"s_chamfer_max"),$"standard-data:{t.FileName}#{sizeRow.SourceRowNumber};sizeRow-row:{shaftRow.SourceRowNumber};length-row:{lr.SourceRowNumber}"));}}}
return System.Array.AsReadOnly(items.ToArray());}
/// <summary>
/// The front view runs along x from 0 to Length and is centred on y = 0 with half-width radius =
/// Width/2.
/// </summary>
public static ExampleGeometry Geometry(BuiltInParallelKeyPart p)
{var lines=new List<ExampleSegment>();void L(CadPoint a,CadPoint b){lines.Add(new ExampleSegment(a,b));}var arcs=new List<ExampleArc>();double radius=p.Width/2.0;
// Type A rounds both ends with half-circle arcs centred radius in from each end. Type C rounds
// only the left end and closes the right with a vertical line. Length 20 and width 8 give straight
// edges from x = 4 to 16 for A and 4 to 20 for C.
if(p.Type is "A" or "C"){double left=radius,right=p.Type=="A"?p.Length-radius:p.Length;L(new CadPoint(left,radius),new CadPoint(right,radius));L(new CadPoint(right,-radius),new CadPoint(left,-radius));if(p.Type=="A")arcs.Add(new ExampleArc(new CadPoint(right,0),radius,-System.Math.PI/2,System.Math.PI/2));else L(new CadPoint(p.Length,-radius),new CadPoint(p.Length,radius));arcs.Add(new ExampleArc(new CadPoint(left,0),radius,System.Math.PI/2,3*System.Math.PI/2));}
else{L(new CadPoint(0,-radius),new CadPoint(p.Length,-radius));L(new CadPoint(p.Length,-radius),new CadPoint(p.Length,radius));L(new CadPoint(p.Length,radius),new CadPoint(0,radius));L(new CadPoint(0,radius),new CadPoint(0,-radius));}
// The top view is a Length × Height rectangle centred on topY = −Width − 12, so width 8 places it
// at y = −20.
double topY=-p.Width-12,sideX=p.Length+12+p.Width/2.0;CadPoint[]kt={new CadPoint(0,topY-p.Height/2),new CadPoint(p.Length,topY-p.Height/2),new CadPoint(p.Length,topY+p.Height/2),new CadPoint(0,topY+p.Height/2)};for(int i=0;i<4;i++)L(kt[i],kt[(i+1)%4]);
// The side view is a Width × Height rectangle centred at x = Length + 12 + Width/2.
CadPoint[]ks={new CadPoint(sideX-radius,-p.Height/2),new CadPoint(sideX+radius,-p.Height/2),new CadPoint(sideX+radius,p.Height/2),new CadPoint(sideX-radius,p.Height/2)};for(int i=0;i<4;i++)L(ks[i],ks[(i+1)%4]);
// Centre lines overhang the front and top views by a quarter of the width, at least 1.
double margin=System.Math.Max(1,p.Width/4.0);
var thin=new[]{new ExampleSegment(new CadPoint(-margin,0),new CadPoint(p.Length+margin,0)),new ExampleSegment(new CadPoint(-margin,topY),new CadPoint(p.Length+margin,topY)),new ExampleSegment(new CadPoint(sideX-radius-2,0),new CadPoint(sideX+radius+2,0)),new ExampleSegment(new CadPoint(sideX,-p.Height/2-2),new CadPoint(sideX,p.Height/2+2))};
return new ExampleGeometry(lines.ToArray(),new ExampleCircle[]{},arcs.ToArray(),thin,null,null);}
/// <summary>
/// Items must stay before Family, because static initializers run in order and Family reads Items.
/// </summary>
public static IReadOnlyList<BuiltInPart> Items { get; } = Load();public static BuiltInPartFamily Family{get;}=new(FamilyId,"键","普通平键","GB/T 1096-2003","b×h、A/B/C型及L规格只组合源表允许范围与已列长度；不补未收录的键槽、轴径中间值或材料硬度。",Items);}
