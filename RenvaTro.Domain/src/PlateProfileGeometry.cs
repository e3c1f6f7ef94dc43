/*
 * Checks and analyses flat-plate outlines made of line and arc edges, which it gets from the
 * profile through DrawPathTool.Edges. Problem validates a plate's profile: it must be closed, have
 * outline purpose, use no rectangle radius, span exactly (0,0) to (w,h), contain no reversals and
 * turn somewhere. The other methods rebuild the edge array on every call and use it to place hole
 * datums, test whether a hole disk fits, list corners, project vertical lines for the thickness
 * view and translate edges for output. IsConcave chooses between the convex and concave paths in
 * ContainsDisk and Projection.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public static class PlateProfileGeometry {
 /// <summary>
 /// Instruction text describing the accepted profile format, datums and limits; nothing here parses
 /// it.
 /// </summary>
 public const string Guide="等厚凸轮廓板可使用drawing.plate.create的profile：闭合线弧路径start/segments/closed=true，格式同draw.path；纯直线凸多边形优先closeWithLine=true，只写到最后一个顶点，不再列回起点的最后直线，该边由程序确定计算；w/h必须等于真实外形范围，外形最左/最下为0，r=0（圆角直接写入profile）。支持凸多边形、倒角外形、连续圆弧外形；不支持凹轮廓、内部非圆开窗、折弯、变厚或盲孔，不能悄悄省略。程序从-Y看向+Y生成对齐厚度视图、可见/隐藏转折线和通孔投影。holes每组x/y为相对datum的有符号偏移；datum可bottomLeft/bottomRight/topLeft/topRight/center/vertex；vertex时vertex为从0开始的轮廓顶点号。孔组间距dx/dy为正。各特征同用外形基准，改外形时相对孔位置自动重算。给定尺寸保留，轮廓尺寸、各半径和孔位由程序标注；不称任意物体完整投影或制造审定。";

 /// <summary>
 /// Returns null when there is no profile or the profile passes, otherwise the message for the
 /// first rule it breaks; the structural checks run before any edges are built.
 /// </summary>
 public static string Problem(PlateDrawingArguments p) {
  var a=p.Profile; if(a is null)return null;
  if(p.R!=0)return"自定义轮廓的圆角须写入线弧段，不能再叠加矩形r";
  if(!a.Closed)return"等厚板外形必须闭合";
  if(a.Layer!=null||a.Purpose is not null and not "outline")return"板件轮廓由系统分配轮廓图层，不接受其它用途或图层";
  var v=DrawPathTool.Validate(a);if(!v.Valid)return v.Message;
  var edges=Edges(p);var ps=edges.SelectMany(e=>e.Extrema()).ToArray();
  // Extrema include arc bulges, not just endpoints, so an arc that swells past its endpoints must
  // still stay within 1e-6 of 0 and of W or H.
  if(Math.Abs(ps.Min(v=>v.X))>1e-6||Math.Abs(ps.Min(v=>v.Y))>1e-6||Math.Abs(ps.Max(v=>v.X)-p.W)>1e-6||Math.Abs(ps.Max(v=>v.Y)-p.H)>1e-6)return"轮廓真实范围须从(0,0)到(w,h)，请按圆弧极值统一名义长宽与基准";
  var turns=new List<int>();
  // Each arc adds its sweep sign and each joint adds its cross-product sign; a joint with parallel
  // tangents pointing opposite ways is a reversal.
  for(int i=0;i<edges.Length;i++){var a1=edges[i];var b=edges[(i+1)%edges.Length];
   if(a1.Center is not null)turns.Add(Math.Sign(a1.Sweep));
   var z=ProfileEdge.Cross(a1.Tangent(true),b.Tangent(false));
   if(Math.Abs(z)>1e-8)turns.Add(Math.Sign(z));
   else if(ProfileEdge.Dot(a1.Tangent(true),b.Tangent(false))<0)return"轮廓存在折返";
  }
  // An empty list means there is no arc and every joint is collinear, so the outline encloses
  // nothing.
  if(turns.Count==0)return"轮廓无有效面积";
  return null;
 }

 /// <summary>
 /// Reports concave when the arc sweeps and joint turns disagree in sign; a counterclockwise convex
 /// outline produces only +1.
 /// </summary>
 internal static bool IsConcave(PlateDrawingArguments p){var cs=Edges(p);var s=new HashSet<int>();for(int i=0;i<cs.Length;i++){var a=cs[i];var b=cs[(i+1)%cs.Length];if(a.Center is not null)s.Add(Math.Sign(a.Sweep));var z=ProfileEdge.Cross(a.Tangent(true),b.Tangent(false));if(Math.Abs(z)>1e-8)s.Add(Math.Sign(z));}return s.Count>1;}
 /// <summary>
 /// A corner is the start of any edge whose incoming tangent bends (dot ≤ 0.99999999); an arc
 /// joined tangentially to straight edges on both sides also adds the sharp point where those
 /// lines, extended, meet, unless they are parallel (|cross| &lt; 1e-12).
 /// </summary>
 internal static CadPoint[] Corners(PlateDrawingArguments p){var es=Edges(p);var r=new List<CadPoint>();for(int i=0;i<es.Length;i++){var x=i+es.Length-1;var previous=es[x%es.Length];var e=es[i];var next=es[(i+1)%es.Length];
 if(ProfileEdge.Dot(previous.Tangent(true),e.Tangent(false))<=.99999999)r.Add(e.A);
 if(e.Center is not null&&previous.Center is null&&next.Center is null&&ProfileEdge.Dot(previous.Tangent(true),e.Tangent(false))>.99999999&&ProfileEdge.Dot(e.Tangent(true),next.Tangent(false))>.99999999){var t1=previous.Tangent(true);var t2=next.Tangent(false);var den=ProfileEdge.Cross(t1,t2);if(Math.Abs(den)>=1e-12){var n=ProfileEdge.Cross(ProfileEdge.Minus(next.A,previous.B),t2)/den;r.Add(new CadPoint(previous.B.X+n*t1.X,previous.B.Y+n*t1.Y));}}}
  return r.ToArray();}
 /// <summary>
 /// A vertical ray from y=-1e9 up to just below p; a crossing below p means material hides p when
 /// viewed from -Y.
 /// </summary>
 private static bool Occluded(ProfileEdge[] ces,CadPoint p){var ray=new ProfileEdge(new CadPoint(p.X,-1e9),new CadPoint(p.X,p.Y-1e-6),null,0,0,0);return ces.Any(e=>ProfileEdge.Intersections(e,ray).Item2.Any(q=>q.Y<p.Y-1e-6));}
 /// <summary>
 /// Even-odd test with a slightly tilted ray; hits at c itself are not counted.
 /// </summary>
 private static bool Inside(ProfileEdge[] ces,CadPoint c){var ray=new ProfileEdge(c,new CadPoint(c.X+1e7,c.Y+1.2345678),null,0,0,0);return ces.Sum(e=>ProfileEdge.Intersections(e,ray).Item2.Count(q=>ProfileEdge.Distance(q,c)>1e-9))%2==1;}
 /// <summary>
 /// For a line, the projection parameter is clamped to [0,1]. For an arc, it uses |dist−radius|
 /// when the radial foot lies on the arc, otherwise the nearer endpoint.
 /// </summary>
 private static double DistanceTo(ProfileEdge e,CadPoint q){if(e.Center is null){var d=ProfileEdge.Minus(e.B,e.A);var t=Math.Clamp(ProfileEdge.Dot(ProfileEdge.Minus(q,e.A),d)/ProfileEdge.Dot(d,d),0,1);return ProfileEdge.Distance(q,new CadPoint(e.A.X+t*d.X,e.A.Y+t*d.Y));}var cpt=e.Center.Value;var dist=ProfileEdge.Distance(q,cpt);if(dist>1e-12){var u=new CadPoint(cpt.X+e.Radius*(q.X-cpt.X)/dist,cpt.Y+e.Radius*(q.Y-cpt.Y)/dist);if(e.Contains(u))return Math.Abs(dist-e.Radius);}return Math.Min(ProfileEdge.Distance(q,e.A),ProfileEdge.Distance(q,e.B));}

 /// <summary>
 /// Vertex n sums the first n segment deltas from Start, so n = Segments.Length is valid only when
 /// closeWithLine adds the closing edge.
 /// </summary>
 public static CadPoint HoleDatum(PlateDrawingArguments p,PlateHoleGroup group)=>group.Datum switch{
  "bottomLeft"=>new(0,0),
  "bottomRight"=>new(p.W,0),
  "topLeft"=>new(0,p.H),
  "topRight"=>new(p.W,p.H),
  "center"=>new(p.W/2,p.H/2),
  "vertex" when p.Profile is {}path&&group.Vertex is {}n&&n>=0&&n<path.Segments.Length+(path.CloseWithLine?1:0)=>Vertex(path,n),
  _=>throw new ArgumentException("孔组定位基准或轮廓顶点号无效")};
 private static CadPoint Vertex(DrawPathArguments path,int n)
 {var q=path.Start;foreach(var s in path.Segments.Take(n))q=new(q.X+s.Dx,q.Y+s.Dy);return q;}

 /// <summary>
 /// A concave outline needs the centre inside and a clearance above radius to every edge; a convex
 /// outline checks the signed inset from each edge.
 /// </summary>
 internal static bool ContainsDisk(PlateDrawingArguments p,CadPoint c,double radius)
 {var edges=Edges(p);if(IsConcave(p))return Inside(edges,c)&&edges.All(e=>DistanceTo(e,c)>radius+1e-7);var sign=Orientation(edges);
  // A line edge rejects the disk when c's signed distance toward the interior side is at most
  // radius+1e-7.
  foreach(var e in edges)
   if(e.Center is null){var d=ProfileEdge.Minus(e.B,e.A);var dist=ProfileEdge.Distance(e.A,e.B);if(sign*ProfileEdge.Cross(d,ProfileEdge.Minus(c,e.A))/dist<=radius+1e-7)return false;}
   else{var center=e.Center.Value;var direction=ProfileEdge.Minus(c,center);var dist=ProfileEdge.Distance(c,center);var inset=Math.Max(ProfileEdge.Dot(direction,ProfileEdge.Minus(e.A,center))/e.Radius,ProfileEdge.Dot(direction,ProfileEdge.Minus(e.B,center))/e.Radius);
   // When c's radial projection hits the arc, the inset is its true distance from the centre; the
   // disk fits only if Radius − inset exceeds the hole radius.
   if(dist>1e-12&&e.Contains(new CadPoint(center.X+e.Radius*direction.X/dist,center.Y+e.Radius*direction.Y/dist)))inset=dist;if(e.Radius-inset<=radius+1e-7)return false;}return true;}

 /// <summary>
 /// Returns +1 for counterclockwise and −1 for clockwise, taken from the first arc or, failing
 /// that, the first non-collinear joint.
 /// </summary>
 private static int Orientation(ProfileEdge[] edges){
  foreach(var e in edges)if(e.Center is not null)return Math.Sign(e.Sweep);
  for(int i=0;i<edges.Length;i++){var z=ProfileEdge.Cross(edges[i].Tangent(true),edges[(i+1)%edges.Length].Tangent(false));if(Math.Abs(z)>1e-8)return Math.Sign(z);}
  throw new ArgumentException("轮廓无有效面积");}

 /// <summary>
 /// Gives the x of each vertical line in the thickness view, tagged solid or hidden; points within
 /// 1e-6 of x=0 or x=w are skipped.
 /// </summary>
 internal static (double X,string Layer)[] Projection(PlateDrawingArguments p){var edges=Edges(p);var sign=Orientation(edges);var hits=new List<(double X,string Layer)>();
  if(IsConcave(p)){
   var nodes=new List<CadPoint>();
   // Concave candidates are sharp corners, the lower end of vertical line edges, and the leftmost
   // and rightmost points of each arc.
   for(int i=0;i<edges.Length;i++){var previous=edges[(i+edges.Length-1)%edges.Length];var e=edges[i];if(ProfileEdge.Dot(previous.Tangent(true),e.Tangent(false))<=.99999999)nodes.Add(e.A);
    if(e.Center is null&&Math.Abs(e.A.X-e.B.X)<1e-9)nodes.Add(e.A.Y<e.B.Y?e.A:e.B);
    if(e.Center is {}c)foreach(var q in new[]{new CadPoint(c.X+e.Radius,c.Y),new CadPoint(c.X-e.Radius,c.Y)})if(e.Contains(q))nodes.Add(q);}
   foreach(var q in nodes.Where(q=>q.X>=1e-6&&q.X<=p.W-1e-6))hits.Add((q.X,Occluded(edges,q)?"4虚线层":"1轮廓实线层"));
   // Points whose x rounds to the same 7 decimals merge into one line, which is solid if any of
   // them is visible.
   return hits.GroupBy(v=>Math.Round(v.X,7)).Select(g=>(g.First().X,g.Any(v=>v.Layer=="1轮廓实线层")?"1轮廓实线层":"4虚线层")).ToArray();}
  for(int i=0;i<edges.Length;i++){
 var previous=edges[(i+edges.Length-1)%edges.Length];var e=edges[i];var c=e.A;if(c.X<1e-6||c.X>p.W-1e-6)continue;
  var before=previous.Tangent(true);var after=e.Tangent(false);if(ProfileEdge.Dot(before,after)>.99999999)continue;
  // A convex corner is visible when an adjacent edge runs along the side facing -Y; for a
  // counterclockwise outline that is the bottom chain moving in +X.
  hits.Add((c.X,sign*before.X>1e-8||sign*after.X>1e-8?"1轮廓实线层":"4虚线层"));}
  return hits.GroupBy(v=>Math.Round(v.X,7)).Select(g=>(g.First().X,g.Any(v=>v.Layer=="1轮廓实线层")?"1轮廓实线层":"4虚线层")).ToArray();}

 /// <summary>
 /// Shifts edges by origin and rewrites arcs counterclockwise, swapping endpoints when the sweep is
 /// negative, with angles given in degrees.
 /// </summary>
 internal static PlateEdge[] Outline(PlateDrawingArguments p,CadPoint origin){CadPoint T(CadPoint v)=>new(origin.X+v.X,origin.Y+v.Y);return Edges(p).Select(e=>{
  if(e.Center is not {}c0)return new PlateEdge(T(e.A),T(e.B),null,0,0,0);
  var clockwise=e.Sweep<0;var from=clockwise?e.Start+e.Sweep:e.Start;var to=clockwise?e.Start:e.Start+e.Sweep;
  return new PlateEdge(T(clockwise?e.B:e.A),T(clockwise?e.A:e.B),T(c0),e.Radius,ProfileEdge.Angle(from)*180/Math.PI,ProfileEdge.Angle(to)*180/Math.PI);})
  .ToArray();}

 internal static ProfileEdge[] Edges(PlateDrawingArguments p)=>DrawPathTool.Edges(p.Profile);
}
