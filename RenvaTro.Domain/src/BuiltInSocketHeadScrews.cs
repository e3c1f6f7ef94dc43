/*
 * Turns the one matching tabulated source table into a fixed, read-only list of screw parts, and
 * draws any of those parts as line geometry. Each source row yields one part per preferred length
 * that falls inside that row's length range. Load runs once, from the static initialiser for
 * Items, and Family wraps that list. Geometry works only from the dimensions stored on a single
 * part. It draws two identical side profiles, one on the x axis and one shifted down by viewGap,
 * plus an end view to the right showing the head circle and the hexagon socket.
 */
using System.Globalization;
namespace RenvaTro.Domain;
/// <summary>
/// ShankDiameter holds the upper shank limit and ShankMin the lower one; Geometry draws only the
/// upper value.
/// </summary>
public sealed record BuiltInSocketHeadScrewPart(string Id,string Specification,double Diameter,double Pitch,double Length,double HeadDiameter,double HeadHeight,double ShankDiameter,double ShankMin,double SocketAcrossFlats,double SocketDepth,double ThreadLength,double CornerMin,string SourceUrl):BuiltInPart(Id,"socket-head-cap-screw-gb70-1",Specification,SourceUrl)
{public override IReadOnlyList<BuiltInPartDimension> Dimensions=>[new("螺纹公称直径",Diameter),new("螺距",Pitch),new("公称长度",Length),new("头部直径（光头）",HeadDiameter),new("头高",HeadHeight),new("杆径上限",ShankDiameter),new("杆径下限",ShankMin),new("内六角对边",SocketAcrossFlats),new("内六角孔深",SocketDepth),new("螺纹长度",ThreadLength),new("内六角对角最小值",CornerMin)];}
public static class BuiltInSocketHeadScrews
{
 public const string FamilyId="socket-head-cap-screw-gb70-1";public const string Convention="socket-head-screw-first-angle-three-view-v1";
 /// <summary>
 /// Reads a required numeric field with invariant culture; a missing field throws with the source
 /// row number, and a malformed value throws FormatException.
 /// </summary>
 private static double N(StandardPartSourceRow r,string key)=>double.Parse(r.Get(key)??throw new InvalidDataException($"GB/T70.1源行{r.SourceRowNumber}缺少{key}。"),CultureInfo.InvariantCulture);
 /// <summary>
 /// Static initialisers run in textual order, so this array is set before Items calls Load further
 /// down.
 /// </summary>
 private static readonly double[] LengthSeries=[2.5,3,4,5,6,8,10,12,16,20,25,30,35,40,45,50,55,60,65,70,80,90,100,110,120,130,140,150,160,180,200,220,240,260,280,300];
 private static IReadOnlyList<BuiltInPart> Load()
 {
  // Single throws unless exactly one table's file name has this prefix.
  var table=StandardPartSourceData.Tables.Single(t=>t.FileName.StartsWith("GB_T_70.1-",StringComparison.Ordinal));var items=new List<BuiltInPart>();
  // Each range field must split on '~' into exactly two parts; an absent field becomes an empty
  // string, which fails that check.
  foreach(var row in table.Rows){var d=double.Parse((row.Get("thread_spec_d")??"").TrimStart('M'),CultureInfo.InvariantCulture);var r=(row.Get("l_range")??"").Split('~');var s=(row.Get("full_thread_length_l_range")??"").Split('~');if(r.Length!=2||s.Length!=2)throw new InvalidDataException($"GB/T70.1源行{row.SourceRowNumber}长度范围无效。");var lo=double.Parse(r[0],CultureInfo.InvariantCulture);var hi=double.Parse(r[1],CultureInfo.InvariantCulture);var f=double.Parse(s[0],CultureInfo.InvariantCulture);var g=double.Parse(s[1],CultureInfo.InvariantCulture);var pitch=N(row,"pitch_p");var dk=N(row,"dk_max_smooth_head");var k=N(row,"k_max");var dsMax=N(row,"ds_max");var dsMin=N(row,"ds_min");var s3=N(row,"s_nominal");var t=N(row,"t_min");var e=N(row,"e_min_src2");var b=N(row,"b_ref");
  // Lengths up to g are fully threaded, and lengths below f are also forced to full thread. Other
  // lengths use b_ref, capped at len minus 1.5d; for example, d=6, len=50, b=24 gives min(24, 41)
  // = 24. Dots in the Id numbers become 'p'.
  foreach(var len in LengthSeries.Where(x=>x>=lo&&x<=hi)){double threadLength=len<=g?len:Math.Min(b,len-1.5*d);if(len<f)threadLength=len;if(threadLength<=0||threadLength>len)throw new InvalidDataException($"GB/T70.1 M{d}×{len}源字段不能构成有效螺纹长度。");var id="socket-head-gb70-1-m"+d.ToString("0.###",CultureInfo.InvariantCulture).Replace('.','p')+"-l"+len.ToString("0.###",CultureInfo.InvariantCulture).Replace('.','p');items.Add(new BuiltInSocketHeadScrewPart(id,$"M{d:0.###} × {len:0.###}",d,pitch,len,dk,k,dsMax,dsMin,s3,t,threadLength,e,$"standard-data:{table.FileName}#{row.SourceRowNumber};head-style:smooth"));}}
  return Array.AsReadOnly(items.ToArray());
 }
 public static IReadOnlyList<BuiltInPart> Items{get;}=Load();
 public static BuiltInPartFamily Family{get;}=new("socket-head-cap-screw-gb70-1","螺钉","内六角圆柱头螺钉","GB/T 70.1-2008","规格和尺寸来自对应CSV源行；绘图固定采用光头尺寸字段，滚花头尺寸保留在只读源表。螺纹长度仅使用源表全螺纹范围与b_ref字段。",Items);
 public static ExampleGeometry Geometry(BuiltInSocketHeadScrewPart p)
 {
  // total runs from the head top face at x=0 to the shank end.
  var lines=new List<ExampleSegment>();var circles=new List<ExampleCircle>();var centerlines=new List<ExampleSegment>();var r=p.HeadDiameter/2;var sh=p.ShankDiameter/2;var viewGap=-p.HeadDiameter-12;var total=p.HeadHeight+p.Length;
  void Line(double x1,double y1,double x2,double y2)=>lines.Add(new(new(x1,y1),new(x2,y2),false));
  void Profile(double yy){Line(0,yy-r,p.HeadHeight,yy-r);Line(p.HeadHeight,yy-r,p.HeadHeight,yy-sh);Line(p.HeadHeight,yy-sh,total,yy-sh);Line(total,yy-sh,total,yy+sh);Line(total,yy+sh,p.HeadHeight,yy+sh);Line(p.HeadHeight,yy+sh,p.HeadHeight,yy+r);Line(p.HeadHeight,yy+r,0,yy+r);Line(0,yy+r,0,yy-r);}
  // The thread start is drawn as a vertical line across the shank in both profiles; with full
  // thread it falls on the head shoulder at HeadHeight.
  var endX=total+p.HeadDiameter+12;Profile(0);Profile(viewGap);var threadLeft=total-p.ThreadLength;Line(threadLeft,-sh,threadLeft,sh);Line(threadLeft,viewGap-sh,threadLeft,viewGap+sh);
  // The circumradius from across-flats s is s/√3, so s=5 gives about 2.887.
  circles.Add(new(new(endX,0),r));var hex=Hex(endX,0,p.SocketAcrossFlats/Math.Sqrt(3));for(var i=0;i<6;i++)Line(hex[i].X,hex[i].Y,hex[(i+1)%6].X,hex[(i+1)%6].Y);
  // Centre lines overrun the outlines by a quarter of the head diameter, and by at least 1.
  var extend=Math.Max(1,p.HeadDiameter/4);centerlines.Add(new(new(-extend,0),new(total+extend,0),false));centerlines.Add(new(new(endX-r-extend,0),new(endX+r+extend,0),false));centerlines.Add(new(new(endX,-r-extend),new(endX,r+extend),false));centerlines.Add(new(new(-extend,viewGap),new(total+extend,viewGap),false));centerlines.Add(new(new(0,viewGap-r-extend),new(0,viewGap+r+extend),false));
  // Hidden edges sit at ±s/2 about each profile axis and run from x=0 to bottom.
  var halfS=p.SocketAcrossFlats/2;var bottom=p.SocketDepth;var hidden=new[]{new ExampleSegment(new(0,-halfS),new(bottom,-halfS),false),new ExampleSegment(new(0,halfS),new(bottom,halfS),false),new ExampleSegment(new(bottom,-halfS),new(bottom,halfS),false),new ExampleSegment(new(0,viewGap-halfS),new(bottom,viewGap-halfS),false),new ExampleSegment(new(0,viewGap+halfS),new(bottom,viewGap+halfS),false),new ExampleSegment(new(bottom,viewGap-halfS),new(bottom,viewGap+halfS),false)};
  return new ExampleGeometry(lines.ToArray(),circles.ToArray(),null,centerlines.ToArray(),hidden,null);
 }
 /// <summary>
 /// Vertices are spaced 60° apart starting at angle 0, which leaves the top and bottom flats
 /// horizontal.
 /// </summary>
 internal static CadPoint[] Hex(double x,double y,double circumradius)=>Enumerable.Range(0,6).Select(i=>new CadPoint(x+circumradius*Math.Cos(i*Math.PI/3),y+circumradius*Math.Sin(i*Math.PI/3))).ToArray();}
