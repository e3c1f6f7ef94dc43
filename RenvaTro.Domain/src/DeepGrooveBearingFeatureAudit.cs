/*
 * Checks a drawn half-section of a deep-groove ball bearing by building every segment, hatch line,
 * ball circle and dimension that the bore, outside diameter and width imply, then matching each to
 * exactly one observed entity. The y axis is the radius and the section is centred on x=0. Matched
 * indexes go into shared sets, and an extra entity fails the check just as a missing one does.
 * Geometry is compared with a 1e-6 tolerance.
 */
using RenvaTro.Domain;

namespace RenvaTro.Domain;

public static class DeepGrooveBearingFeatureAudit
{
    const string Outline = "1轮廓实线层", HatchLayer = "5剖面线层";
    const string CenterLayer = "3中心线层", DimensionLayer = "7标注层";
    /// <summary>
    /// Returns at the first unmatched item with its note. The count holds how many items had
    /// matched before that point.
    /// </summary>
    public static FeatureAuditResult Check(BuiltInDeepGrooveBearingPart p, IReadOnlyList<PlateObservedEdge> edges,
        IReadOnlyList<FeatureCircle> circles, IReadOnlyList<BearingObservedDimension> dimensions)
    {
        var usedEdges = new HashSet<int>(); var usedCircles=new HashSet<int>(); int count = 0;
        // The check needs d>0, D>d and B>0, so ringW and ballR come out positive.
        if (!(p.BoreDiameter > 0 && p.OutsideDiameter > p.BoreDiameter && p.Width > 0)) return Bad("源尺寸d/D/B关系无效");
        var width=p.Width; var l=-width/2; var r=width/2; var oR=p.OutsideDiameter/2; var iR=p.BoreDiameter/2;
        // For example, d=20, D=52 and B=15 give ringW=16, a ball centre at y=18 and ballR=4.
        var ringW=(p.OutsideDiameter-p.BoreDiameter)/2; var ball=new CadPoint(0,(p.OutsideDiameter+p.BoreDiameter)/4); var ballR=ringW/4;
        // This is the point at 60° on the ball, here (2, 3.464). The ring and ball boundary lines
        // sit at 18±3.464 and stop at x=±2, where they meet the ball.
        var leftCut=new CadPoint(ballR/2,ballR*Math.Sqrt(3)/2);
        var topContactY=ball.Y+leftCut.Y; var bottomContactY=ball.Y-leftCut.Y;
        // FirstOrDefault with -1 yields the first full circle on the outline layer whose centre
        // and radius match.
        int ballCircle = Enumerable.Range(0, circles.Count).FirstOrDefault(i => circles[i].FullCircle && circles[i].Layer == Outline && Same(circles[i].Center, ball) && Math.Abs(circles[i].Radius - ballR) < 1e-6, -1);
        if (ballCircle < 0) return Bad($"规定画法滚珠圆（Ø{2*ballR:0.###}，A/2）");
        usedCircles.Add(ballCircle); count++;
        var required=new List<(CadPoint A,CadPoint B,string Layer,string Note)>();
        void L(double x1,double y1,double x2,double y2,string feature,string layer=Outline)=>required.Add((new CadPoint(x1,y1),new CadPoint(x2,y2),layer,feature));
        L(l,oR,r,oR,$"上半外径Ø{p.OutsideDiameter:0.###}轮廓线"); L(l,iR,r,iR,$"上半内径Ø{p.BoreDiameter:0.###}轮廓线");
        L(l,iR,l,oR,$"上半左端面（宽B{width:0.###}）"); L(r,iR,r,oR,$"上半右端面（宽B{width:0.###}）");
        L(l,topContactY,-leftCut.X,topContactY,"外圈与滚珠分界线（左）"); L(leftCut.X,topContactY,r,topContactY,"外圈与滚珠分界线（右）");
        L(l,bottomContactY,-leftCut.X,bottomContactY,"内圈与滚珠分界线（左）"); L(leftCut.X,bottomContactY,r,bottomContactY,"内圈与滚珠分界线（右）");
        L(l,-oR,r,-oR,$"下半通用画法外径Ø{p.OutsideDiameter:0.###}轮廓线"); L(l,-iR,r,-iR,$"下半通用画法内径Ø{p.BoreDiameter:0.###}轮廓线");
        L(l,-oR,l,-iR,"下半通用画法左端面"); L(r,-oR,r,-iR,"下半通用画法右端面");
        L(l,-iR,l,iR,$"内孔Ø{p.BoreDiameter:0.###}左端可见轮廓线"); L(r,-iR,r,iR,$"内孔Ø{p.BoreDiameter:0.###}右端可见轮廓线");
        // The lower half shows an upright cross at the mirrored ball centre. Here min(15,16)/3
        // gives arms of 5.
        var crossHalf=Math.Min(width,ringW)/3; L(-crossHalf,-ball.Y,crossHalf,-ball.Y,"下半通用画法正立十字（横）"); L(0,-ball.Y-crossHalf,0,-ball.Y+crossHalf,"下半通用画法正立十字（竖）");
        var centerExtension=Math.Max(2,width/5); L(l-centerExtension,0,r+centerExtension,0,"轴线中心线",CenterLayer);
        // Here 16/6 is clamped to 2, and the pitch always stays within [0.4, 2].
        var pitch=Math.Min(2,Math.Max(.4,ringW/6));
        // The outer ring is hatched from the upper contact line to oR, and the inner ring from iR
        // to the lower contact line.
        foreach(var (bottom,top,name) in new[]{(topContactY,oR,"外圈"),(iR,bottomContactY,"内圈")})
            foreach(var (a,b) in ExpectedHatches(l,r,bottom,top,ball,ballR,pitch)) required.Add((a,b,HatchLayer,$"{name}45°剖面线（间距{pitch:0.###}）"));
        // Items are checked in list order, so the reported fault is the first one that fails.
        foreach(var item in required) if(!Take(item.A,item.B,item.Layer)) return Bad(item.Note);
        var spec=new[]{new BearingObservedDimension("d",p.BoreDiameter,new(l,-iR),new(l,iR),new(l-BuiltInDeepGrooveBearings.DimensionOffset,0),$"%%c{p.BoreDiameter:0.##}",DimensionLayer),
            new BearingObservedDimension("D",p.OutsideDiameter,new(r,-oR),new(r,oR),new(r+BuiltInDeepGrooveBearings.DimensionOffset,0),$"%%c{p.OutsideDiameter:0.##}",DimensionLayer),
            new BearingObservedDimension("B",p.Width,new(l,oR),new(r,oR),new(0,oR+BuiltInDeepGrooveBearings.DimensionOffset),$"{p.Width:0.##}",DimensionLayer)};
        // Each dimension must match symbol, layer, text, value and both extension points in either
        // order. Its line offset is checked on Y for B and on X for the diameters.
        var usedDimensions=new HashSet<int>(); foreach(var s in spec){int j=Enumerable.Range(0,dimensions.Count).FirstOrDefault(k=>!usedDimensions.Contains(k)&&dimensions[k].Symbol==s.Symbol&&dimensions[k].Layer==s.Layer&&dimensions[k].Text==s.Text&&Math.Abs(dimensions[k].Measurement-s.Measurement)<1e-6&&(Same(dimensions[k].First,s.First)&&Same(dimensions[k].Second,s.Second)||Same(dimensions[k].First,s.Second)&&Same(dimensions[k].Second,s.First))&&(s.Symbol=="B"?Math.Abs(dimensions[k].DimensionLine.Y-s.DimensionLine.Y)<1e-6:Math.Abs(dimensions[k].DimensionLine.X-s.DimensionLine.X)<1e-6),-1);if(j<0)return Bad($"主要尺寸{(s.Symbol=="B"?"":"Ø")}{s.Symbol}={s.Measurement:0.###} mm标注"); usedDimensions.Add(j); count++;}
        // Any entity left unmatched, including a duplicate, fails the audit.
        if(usedEdges.Count!=edges.Count||usedCircles.Count!=circles.Count||usedDimensions.Count!=dimensions.Count) return Bad("存在未声明的轮廓、剖面线、圆或尺寸实体");
        return new FeatureAuditResult(true,$"GB/T 276深沟球轴承{p.BearingCode}剖视图通过实体核验：d{p.BoreDiameter:0.###}/D{p.OutsideDiameter:0.###}/B{p.Width:0.###}；"+"上半规定画法、下半通用画法；滚珠与内外圈分界按GB/T 4459.7比例画法，非制造尺寸。",count);
        FeatureAuditResult Bad(string item)=>new(false,$"GB/T 276深沟球轴承{p.BearingCode}剖视图缺少或错误：{item}；本次事务未提交。",count);
        // Only straight edges, those with no Center, can match. Their endpoints may come in either
        // order.
        bool Take(CadPoint a,CadPoint b,string layer){for(int i=0;i<edges.Count;i++)if(!usedEdges.Contains(i)&&!edges[i].Center.HasValue&&edges[i].Layer==layer&&((Same(a,edges[i].Start)&&Same(b,edges[i].End))||(Same(a,edges[i].End)&&Same(b,edges[i].Start)))){usedEdges.Add(i);count++;return true;}return false;}
    }

    static IEnumerable<(CadPoint,CadPoint)> ExpectedHatches(double left,double right,double bottom,double top,CadPoint ball,double ballR,double pitch)
    {
        // The rotated axes are u=(x+y)/√2 and v=(y−x)/√2. Lines span y−x from bottom−right to
        // top−left. The outer band gives floor(19.536/2)=9 lines, offset by half a pitch.
        var root2=Math.Sqrt(2); int lines=(int)Math.Floor((top-left-(bottom-right))/pitch+1e-9);
        double ballV=(ball.Y-ball.X)/root2, ballU=(ball.X+ball.Y)/root2;
        for(int k=0;k<lines;k++)
        {
            double v=(bottom-right+(k+.5)*pitch)/root2;
            // This clips the line to the rectangle through its four edge limits in u.
            double uMin=Math.Max(left*root2+v,bottom*root2-v),uMax=Math.Min(right*root2+v,top*root2-v);
            // a is the ball centre's distance from the line. If b≤0, the line misses the ball.
            if(uMax-uMin<=1e-9*root2)continue; double a=v-ballV,b=ballR*ballR-a*a;
            // The chord from cut0 to cut1 is removed, and any piece left on either side is
            // emitted.
            if(b<=0){yield return(FromRotated(uMin,v),FromRotated(uMax,v));continue;} double c=Math.Sqrt(b),cut0=ballU-c,cut1=ballU+c;
            if(cut0-uMin>1e-9*root2) yield return(FromRotated(uMin,v),FromRotated(Math.Min(cut0,uMax),v));
            if(uMax-cut1>1e-9*root2) yield return(FromRotated(Math.Max(cut1,uMin),v),FromRotated(uMax,v));
        }
    }
    internal static bool Same(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
    /// <summary>
    /// Maps (u,v) back to x,y. It is the inverse of the rotation.
    /// </summary>
    internal static CadPoint FromRotated(double u, double v) => new((u - v) / Math.Sqrt(2), (u + v) / Math.Sqrt(2));
}
