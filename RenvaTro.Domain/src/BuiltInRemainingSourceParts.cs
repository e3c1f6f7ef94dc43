/*
 * Turns the fastener dimension tables in StandardPartSourceData into catalogue families and parts,
 * matches free text against them, and draws simplified views of a part. Load runs once when the
 * type is first used. It picks each definition's source table, converts every primary row into one
 * or more specifications through a kind-specific converter, then groups the parts into families.
 * Candidates and Problem narrow the text to families by standard code and then to single
 * specifications. Geometry reads only the five numbers A–E, and their meaning depends on Kind.
 */
namespace RenvaTro.Domain;
using System; using System.Collections.Generic; using System.IO; using System.Globalization; using System.Linq; using System.Text.RegularExpressions;
/// <summary>
/// All data is held in static fields, so a malformed table fails at type initialisation rather than
/// at lookup.
/// </summary>
public static class BuiltInRemainingSourceParts
{
 public const string Convention="remaining-source-standard-three-view-v1";
 /// <summary>
 /// Trims whitespace and surrounding parentheses before parsing with the invariant culture, so
 /// "(3.5)" gives 3.5; a missing or non-numeric field throws, naming the source row and the key.
 /// </summary>
 private static double N(StandardPartSourceRow r,string k){if(!double.TryParse((r.Get(k)??"").Trim().Trim('(',')'),NumberStyles.Float,CultureInfo.InvariantCulture,out double v))throw new InvalidDataException($"源行{r.SourceRowNumber}字段{k}不是数值：[{r.Get(k)}]");return v;}
 /// <summary>
 /// Same parsing as N, but an absent or non-numeric field gives null instead of throwing.
 /// </summary>
 private static double? Maybe(StandardPartSourceRow r,string k){return double.TryParse((r.Get(k)??"").Trim().Trim('(',')'),NumberStyles.Float,CultureInfo.InvariantCulture,out double v)?v:null;}
 private static string IdNum(double n)=>n.ToString("0.###",CultureInfo.InvariantCulture).Replace('.', 'p');
 private sealed record Def(string Prefix,string Id,string Category,string Name,string Code,string Kind);
 /// <summary>
 /// The Prefix must match the start of exactly one table file name, because Load uses Single; Kind
 /// selects both the converter and the drawing branch.
 /// </summary>
 private static readonly Def[] Defs=[
 new("GB_T_71-73-75_","slotted-set-screw","螺钉","开槽紧定螺钉","GB/T 71/73/75","set-screw"),
 new("GB_T_91-","cotter-pin","销","开口销","GB/T 91-2000","cotter"),
 new("GB_T_93-","spring-washer","垫圈","标准型弹簧垫圈","GB/T 93-202x","spring-washer"),
 new("GB_T_858-","tab-washer","垫圈","圆螺母用止动垫圈","GB/T 858-1988","tab-washer"),
 new("GB_T_893-894-","retaining-ring","挡圈","弹性挡圈","GB/T 893/894-2017","retaining-ring"),
 new("GB_T_897-900-","stud","螺柱","双头螺柱","GB/T 897/898/899/900-1988","stud")];
 /// <summary>
 /// Computed once; Families and Items below build new arrays from it on every access.
 /// </summary>
 private static readonly (BuiltInPartFamily Family,IReadOnlyList<BuiltInPart> Items)[] Data=Load();
 /// <summary>
 /// The primary rows are the first section named with 主尺寸 for cotter pins, every section named with
 /// 尺寸表 for studs, and otherwise the first non-empty section.
 /// </summary>
 private static (BuiltInPartFamily Family,IReadOnlyList<BuiltInPart> Items)[] Load()
 {var tables=StandardPartSourceData.Tables; return Defs.Select(d=>{var tbl=tables.Single(t=>t.FileName.StartsWith(d.Prefix,StringComparison.Ordinal)); var parts=new List<BuiltInPart>(); IEnumerable<StandardPartSourceRow> primary = d.Kind=="cotter" ? tbl.Sections.First(s=>s.Name.Contains("主尺寸",StringComparison.Ordinal)).Rows : d.Kind=="stud" ? tbl.Sections.Where(s=>s.Name.Contains("尺寸表",StringComparison.Ordinal)).SelectMany(s=>s.Rows) : tbl.Sections.First(s=>s.Rows.Count>0).Rows;
 foreach(var r in primary){
 // Each tuple is (standard, specification, A, B, C, D, E); an unknown kind yields nothing.
 IEnumerable<(string std,string spec,double A,double B,double C,double D,double E)> rows = d.Kind switch{
   "set-screw"=>SetScrew(r), "cotter"=>Cotter(r), "spring-washer"=>SpringWasher(r), "tab-washer"=>TabWasher(r), "retaining-ring"=>Retaining(r), "stud"=>Stud(r), _=>[]};
 // Rows whose A, B or C is not positive are dropped. The row number in the id keeps equal
 // specifications from different rows distinct; for example "M2.5×4" becomes the slug "m2p54".
 foreach(var x in rows){if(x.A<=0||x.B<=0||x.C<=0)continue;var fam=d.Id+"-"+Slug(x.std);var isolatedSpecificationId = fam+"-"+Slug(x.spec.Replace('.', 'p'))+"-r"+r.SourceRowNumber; parts.Add(new BuiltInRemainingSourcePart(isolatedSpecificationId,fam,x.std,d.Kind,x.spec,x.A,x.B,x.C,x.D,x.E,$"standard-data:{tbl.FileName}#{r.SourceRowNumber}"));}}
 // The family name takes the standard code of the family's first part, and the final flatten pairs
 // each family with only the parts whose FamilyId matches it.
 return(parts.GroupBy(p=>p.FamilyId,StringComparer.Ordinal).Select(g=>{var n=((BuiltInRemainingSourcePart)g.First()).StandardCode;return new BuiltInPartFamily(g.Key,d.Category,d.Name+" "+n,n,"规格尺寸来自源表对应行；图形按参数化简化工程视图表示，不补充源表未给出的功能或材料信息。",Array.AsReadOnly(g.ToArray()));}).ToArray(),parts.ToArray());}).SelectMany(x=>x.Item1.Select(f=>(f,Array.AsReadOnly(x.Item2.Where(p=>p.FamilyId==f.Id).ToArray()) as IReadOnlyList<BuiltInPart>))).ToArray();}
 /// <summary>
 /// An unparseable thread size yields no parts. Lengths must exceed d/2, so d=6 starts at 4. A
 /// missing n_nominal becomes 0, and that row is then dropped in Load.
 /// </summary>
 private static IEnumerable<(string,string,double,double,double,double,double)> SetScrew(StandardPartSourceRow r){var std=r.Get("std_no")??"";if(!double.TryParse((r.Get("thread_spec_d")??"").Trim().Trim('(',')').TrimStart('M'),NumberStyles.Float,CultureInfo.InvariantCulture,out var d))yield break;foreach(var l in new double[]{2,2.5,3,4,5,6,8,10,12,14,16,20,25,30,35,40,45,50,55,60}.Where(x=>x>d/2))yield return(std,$"M{d:0.###}×{l:0.###}",d,l,Maybe(r,"n_nominal")??0,Maybe(r,"t_max")??0,N(r,"pitch_p"));}
 /// <summary>
 /// Every main-table diameter is crossed with every length in the commercial series section, with
 /// no filtering; d=2 and l=10 give "Ø2×10".
 /// </summary>
 private static IEnumerable<(string,string,double,double,double,double,double)> Cotter(StandardPartSourceRow r){var d=N(r,"d_nominal");var rows=StandardPartSourceData.Tables.Single(t=>t.FileName.StartsWith("GB_T_91-",StringComparison.Ordinal)).Sections.First(s=>s.Name.Contains("商品规格系列",StringComparison.Ordinal)).Rows;
foreach(var c in rows.Select(row=>N(row,"l_nominal"))) yield return("GB/T 91-2000",$"Ø{d:0.###}×{c:0.###}",d,c,N(r,"a_max"),N(r,"c_max"),N(r,"b_approx"));}
 /// <summary>
 /// A=d_min, B=s, C=h_max, D=m_max and E=size, which is the spec number itself.
 /// </summary>
 private static IEnumerable<(string,string,double,double,double,double,double)> SpringWasher(StandardPartSourceRow r){var s=N(r,"size");yield return("GB/T 93-202x",$"M{s:0.###}",N(r,"d_min"),N(r,"s_nominal"),N(r,"h_max"),N(r,"m_max"),s);}
 /// <summary>
 /// A=d, B=D_ref, C=b, D=a, E=S.
 /// </summary>
 private static IEnumerable<(string,string,double,double,double,double,double)> TabWasher(StandardPartSourceRow r){var s=N(r,"spec_thread_major_dia");yield return("GB/T 858-1988",$"M{s:0.###}",N(r,"d"),N(r,"D_ref"),N(r,"b"),N(r,"a"),N(r,"S"));}
 /// <summary>
 /// A nominal d3 is preferred over the maximum, and a row with neither is skipped; the spec embeds
 /// the standard, so ring specifications from the two standards differ.
 /// </summary>
 private static IEnumerable<(string,string,double,double,double,double,double)> Retaining(StandardPartSourceRow r){var std=r.Get("standard")??"";var dia=Maybe(r,"d3_nominal_mm")??Maybe(r,"d3_max_mm");if(dia is null)yield break;yield return(std,$"{std} Ø{N(r,"size_d_mm"):0.###}",N(r,"size_d_mm"),N(r,"s_max_mm"),dia.Value,Maybe(r,"pliers_hole_min_mm")??0,Maybe(r,"d3_max_mm")??0);}
 /// <summary>
 /// The row's section must be unique and its name's first word picks the standard; a section "897
 /// …" gives "GB/T 897-1988" and lengths from "897-lseries…". Unlike SetScrew, a bad thread size
 /// throws here.
 /// </summary>
 private static IEnumerable<(string,string,double,double,double,double,double)> Stud(StandardPartSourceRow r){var tbl=StandardPartSourceData.Tables.Single(t=>t.FileName.StartsWith("GB_T_897-900-",StringComparison.Ordinal)); var sec=tbl.Sections.Single(s=>s.Rows.Any(x=>x.SourceRowNumber==r.SourceRowNumber)); var d=double.Parse((r.Get("thread_d")??"").Trim().Trim('(',')').TrimStart('M'),CultureInfo.InvariantCulture); var suffix=sec.Name.Split(' ')[0]; var std="GB/T "+suffix+"-1988"; var len=tbl.Sections.Single(s=>s.Name.StartsWith(suffix+"-lseries",StringComparison.Ordinal)).Rows;
 // The first of up to five inclusive ranges that contains l supplies b_k. For example, range 1 of
 // 16–20 and l=18 use b_1, and lengths outside every range are skipped.
 foreach(var x in len){double l=N(x,"l_nominal");double? b=null;for(int k=1;k<=5;k++){var min=Maybe(r,$"l_range_{k}_min");var max=Maybe(r,$"l_range_{k}_max");if(min!=null&&max!=null&&l>=min.Value&&l<=max.Value){b=Maybe(r,$"b_{k}");break;}}if(b!=null)yield return(std,$"M{d:0.###}×{l:0.###}",d,l,N(r,"bm_nominal"),b.Value,Maybe(r,"ds_max")??d);}
 }
 /// <summary>
 /// Keeps only letters and digits, lower-cased: "GB/T 91-2000" becomes "gbt912000".
 /// </summary>
 private static string Slug(string s)=>new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
 public static IReadOnlyList<BuiltInPartFamily> Families=>Array.AsReadOnly(Data.Select(x=>x.Family).ToArray());
 public static IReadOnlyList<BuiltInPart> Items=>Array.AsReadOnly(Data.SelectMany(x=>x.Items).ToArray());
 public static bool IsFamily(string id)=>Families.Any(x=>x.Id==id);
 /// <summary>
 /// Accepts any family code as a substring, or a part name or GB/T number with optional spaces, a
 /// full-width slash and an optional year; a regex running past 100 ms throws
 /// RegexMatchTimeoutException.
 /// </summary>
 public static bool Recognizes(string text)=>Families.Any(f=>text.Contains(f.StandardCode,StringComparison.OrdinalIgnoreCase)) || Regex.IsMatch(text,"开槽紧定螺钉|开口销|弹簧垫圈|止动垫圈|弹性挡圈|双头螺柱|GB\\s*[/／]?\\s*T\\s*(?:71|73|75|91|93|858|893|894|897|898|899|900)(?:\\s*[-—－]\\s*(?:1988|2000|2017|2018|202x))?",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
 /// <summary>
 /// When no family code is named, every family is searched. The spec regex lets × match ×, x or *
 /// and lets spaces vary, and the lookarounds stop "M6×10" from matching inside "M6×100".
 /// </summary>
 public static BuiltInRemainingSourcePart[] Candidates(string text){if(!Recognizes(text))return [];var codeFamilies=Families.Where(f=>text.Contains(f.StandardCode,StringComparison.OrdinalIgnoreCase)||(f.StandardCode.Contains("71/73/75",StringComparison.Ordinal)&&Regex.IsMatch(text,"GB\\s*[/／]?\\s*T\\s*(71|73|75)",RegexOptions.IgnoreCase))||(f.StandardCode.Contains("893/894",StringComparison.Ordinal)&&Regex.IsMatch(text,"GB\\s*[/／]?\\s*T\\s*(893|894)",RegexOptions.IgnoreCase))).Select(f=>f.Id).ToHashSet(StringComparer.Ordinal); return Items.OfType<BuiltInRemainingSourcePart>().Where(p=>codeFamilies.Count==0||codeFamilies.Contains(p.FamilyId)).Where(p=>text.Contains(p.Id,StringComparison.Ordinal)||Regex.IsMatch(text,@"(?<![A-Za-z0-9])"+Regex.Escape(p.Specification).Replace("×","\\s*[×x*]\\s*").Replace("\\ ","\\s*")+@"(?![0-9.])",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100))).ToArray();}
 /// <summary>
 /// Returns null only when exactly one specification matches; otherwise it returns a message that
 /// distinguishes no match from several.
 /// </summary>
 public static string? Problem(string text,bool requireSize=false){var m=Candidates(text); if(m.Length!=1)return m.Length==0?"请从标准件目录的源表规格中明确一个精确尺寸；系统不会使用缺失的尺寸配对或近似规格。":"这个条件对应多个标准件规格，请明确标准号和完整尺寸。"; return null;}
 /// <summary>
 /// Draws with L=B and rr=A/2, and clamps bd into [1, max(A/3,1)], so A=6 and D=0.8 give 1. A
 /// spring washer's gap half-angle is asin(min(1, D/(2·mid))), measured at its mean radius.
 /// </summary>
 public static ExampleGeometry Geometry(BuiltInRemainingSourcePart p){double L=p.B,rr=p.A/2,bd=Math.Min(Math.Max(p.D,1),Math.Max(p.A/3,1));var lines=new List<ExampleSegment>();var rings=new List<ExampleCircle>();var arcs=new List<ExampleArc>();var axes=new List<ExampleSegment>();void Rect(double x,double y,double w,double h){var pts=new[]{new CadPoint(x,y),new CadPoint(x+w,y),new CadPoint(x+w,y+h),new CadPoint(x,y+h)};for(int i=0;i<4;i++)lines.Add(new ExampleSegment(pts[i],pts[(i+1)%4],false));}
 // A screw or stud gets a side view, a copy shifted down by d+bd+8 and an end view at x=L+8. A
 // set screw adds a slot at least 0.2 wide. A stud adds lines at bm and at L−D, each offset capped
 // at L/2.
 if(p.Kind is "set-screw"or "stud"){double d=p.A;Rect(0,-d/2,L,d);Rect(0,-d/2-d-bd-8,L,d);Rect(L+8,-d/2,d,d);rings.Add(new ExampleCircle(new CadPoint(L+8,0),rr));if(p.Kind=="set-screw"){double s=Math.Max(0.2,Math.Min(d/3,p.C));Rect(0,-s/2,Math.Max(.2,p.C),s);Rect(L+8-s/2,-s/2,s,s);}else{double pd=Math.Min(p.C,L/2),pdia=Math.Min(p.D,L/2);lines.Add(new ExampleSegment(new CadPoint(pd,-d/2),new CadPoint(pd,d/2),false));lines.Add(new ExampleSegment(new CadPoint(L-pdia,-d/2-d-bd-8),new CadPoint(L-pdia,d/2-d-bd-8),false));} axes.Add(new ExampleSegment(new CadPoint(-2,0),new CadPoint(L+10,0),false));axes.Add(new ExampleSegment(new CadPoint(L+8,-rr-2),new CadPoint(L+8,rr+2),false));}
 else if(p.Kind is "cotter"or "spring-washer"){if(p.Kind=="cotter"){double cover=Math.Max(p.C,p.A),span=Math.Max(p.E,p.A);lines.Add(new ExampleSegment(new CadPoint(0,0),new CadPoint(2*bd,0),false));lines.Add(new ExampleSegment(new CadPoint(0,0),new CadPoint(0,-L),false));lines.Add(new ExampleSegment(new CadPoint(2*bd,0),new CadPoint(2*bd,-L),false));lines.Add(new ExampleSegment(new CadPoint(0,-L),new CadPoint(-span,-L),false));lines.Add(new ExampleSegment(new CadPoint(2*bd,-L),new CadPoint(2*bd+span,-L),false));lines.Add(new ExampleSegment(new CadPoint(0,-L/2),new CadPoint(-cover,-L/2),false));lines.Add(new ExampleSegment(new CadPoint(2*bd,-L/2),new CadPoint(2*bd+cover,-L/2),false));Rect(0,-L-8,2*bd,L);rings.Add(new ExampleCircle(new CadPoint(L+8,0),p.A/2));}else{double outer=p.A/2+p.B,inner=p.A/2,mid=(outer+inner)/2;double maxOpen=Math.Asin(Math.Min(1,p.D/(2*mid)));arcs.Add(new ExampleArc(new CadPoint(0,0),outer,maxOpen,2*Math.PI-maxOpen,false));arcs.Add(new ExampleArc(new CadPoint(0,0),inner,maxOpen,2*Math.PI-maxOpen,false));Rect(outer+8,-p.C/2,1,p.C);rings.Add(new ExampleCircle(new CadPoint(outer+10,0),p.B));axes.Add(new ExampleSegment(new CadPoint(-outer-2,0),new CadPoint(outer+2,0),false));}}
 else {double r=p.Kind=="tab-washer"?p.B/2:p.C/2,orr=p.Kind=="tab-washer"?p.A/2:Math.Max(.1,(p.A-p.B)/2);double maxTab=Math.Min(.5,Math.PI/6);arcs.Add(new ExampleArc(new CadPoint(0,0),r,maxTab,2*Math.PI-maxTab,false));arcs.Add(new ExampleArc(new CadPoint(0,0),orr,maxTab,2*Math.PI-maxTab,false));if(p.Kind=="tab-washer"){Rect(-p.C/2,r,p.C,p.D);}else{rings.Add(new ExampleCircle(new CadPoint(r+8,0),Math.Max(.2,p.D/2)));axes.Add(new ExampleSegment(new CadPoint(-r-2,0),new CadPoint(r+2,0),false));}
  // For tab washers r comes from D_ref and for rings from d3, with gaps of ±0.5 rad; the lower
  // rectangle uses thickness E (at least 0.2) for a tab washer and 2r for a ring.
  if(p.Kind=="tab-washer"){Rect(-r,-r-8,r*2,Math.Max(.2,p.E));}else{Rect(-r,-r-8,r*2,2*r);}
  // Both kinds add a circle of radius r beside the plan view; a ring already has its pliers-hole
  // circle at that same centre.
  rings.Add(new ExampleCircle(new CadPoint(r+8,0),r));}
 // Returns the lists in the order lines, circles, arcs, axes.
 return new ExampleGeometry(lines.ToArray(),rings.ToArray(),arcs.ToArray(),axes.ToArray(),null,null);}
}
