/*
 * Confirms that an O-ring drawing holds exactly the expected entities: outer and inner circles, a
 * chained centre circle, two hatched section circles with tangent lines, and centre lines. Each
 * expected item must claim a distinct unused edge or circle on its layer. The first missing item
 * ends the check, and anything left unclaimed fails it.
 */
namespace RenvaTro.Domain;

public static class BuiltInORingFeatureAudit
{
    /// <summary>
    /// Both coordinates must agree within 1e-6.
    /// </summary>
    static bool Near(CadPoint a, CadPoint b) => Math.Abs(a.X-b.X)<1e-6 && Math.Abs(a.Y-b.Y)<1e-6;

    public static FeatureAuditResult Check(
        BuiltInORingPart p,
        IReadOnlyList<PlateObservedEdge> edges,
        IReadOnlyList<FeatureCircle> circles)
    {
        // the audit means "this drawing contains exactly this source graph"
        var usedE = new HashSet<int>(); var usedC = new HashSet<int>();
        int count = 0;
        static IEnumerable<(CadPoint,CadPoint)> CircleHatch(double cx,double cy,double radius,double spacing)
        {
            double sq2=Math.Sqrt(2);
            foreach(var slope in new[]{1.0,-1.0})
            {
                double ux=1/sq2,uy=slope/sq2,nx=-slope/sq2,ny=1/sq2;   // line normal and along the hatch direction
                // Chords are spaced one spacing apart, starting half a spacing inside the edge;
                // radius 1 with spacing 0.5 gives offsets −0.75, −0.25, 0.25 and 0.75, so four
                // chords per slope.
                for(double d=-radius+spacing/2;d<radius;d+=spacing)
                {
                    double half=Math.Sqrt(Math.Max(0,radius*radius-d*d));
                    double mx=cx+nx*d,my=cy+ny*d;
                    yield return(new(mx-ux*half,my-uy*half),new(mx+ux*half,my+uy*half));
                }
            }
        }

        bool Seg(CadPoint a, CadPoint b, string layer)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                // Edges match in either direction; an edge with a Center is never taken as a
                // segment.
                if (usedE.Contains(i) || edges[i].Center is not null || edges[i].Layer != layer) continue;
                if (Near(a, edges[i].Start) && Near(b, edges[i].End) || Near(a, edges[i].End) && Near(b, edges[i].Start))
                {
                    usedE.Add(i); count++; return true;
                }
            }
            return false;
        }

        bool Cir(CadPoint c, double radius, string layer)
        {
            // Yields -1 when no unused full circle with that layer, centre and radius exists.
            var i = Enumerable.Range(0,circles.Count).FirstOrDefault(i=>!usedC.Contains(i)&&circles[i].FullCircle&&circles[i].Layer==layer&&Near(circles[i].Center,c)&&Math.Abs(circles[i].Radius-radius)<1e-6,-1);
            if(i<0)return false; usedC.Add(i);count++;return true;
        }

        // count reports how many items matched before the failure.
        FeatureAuditResult Fail(string f) => new(false, $"GB/T 3452.1 {p.Specification}缺少或错误：{f}；本次事务未提交。", count);
        double ro=p.OutsideDiameter/2,ri=p.InsideDiameter/2,d=p.SectionDiameter;
        if(!double.IsFinite(ro+ri+d)||ri<=0||d<=0)return Fail("源尺寸无效");
        // rc is the radius of the section centre circle; the side view sits at xs, 15 beyond the
        // outer edge plus one section radius.
        double rc=ri+d/2,rs=d/2,xs=ro+15+rs;
        if(!Cir(new(0,0),ro,"1轮廓实线层"))return Fail($"俯视图缺少外径Ø{p.OutsideDiameter:0.###}圆");
        if(!Cir(new(0,0),ri,"1轮廓实线层"))return Fail($"俯视图缺少内径Ø{p.InsideDiameter:0.###}圆");
        // The centre circle must be drawn as 72 chords of 5° each, starting at angle 0, with every
        // vertex matching to within 1e-6.
        for(int i=0;i<72;i++)
        {
            double a=2*Math.PI*i/72,b=2*Math.PI*(i+1)/72;
            if(!Seg(new(rc*Math.Cos(a),rc*Math.Sin(a)),new(rc*Math.Cos(b),rc*Math.Sin(b)),"3中心线层"))return Fail($"俯视图截面中心圆链第{i+1}段");
        }
        foreach(var sign in new[]{1.0,-1.0})
        {
            double y=sign*rc;
            if(!Cir(new(xs,y),rs,"1轮廓实线层"))return Fail($"左视图截面Ø{d:0.###}圆");
            foreach(var (a,b) in CircleHatch(xs, y, rs, Math.Max(0.2, d / 4)))
                if(!Seg(a,b,"5剖面线层"))return Fail("截面橡胶网状剖面线");
            if(!Seg(new(xs-rs-2,y),new(xs+rs+2,y),"3中心线层"))return Fail("左视图截面水平中心线");
        }
        if(!Seg(new(xs-rs,-rc),new(xs-rs,rc),"1轮廓实线层")||!Seg(new(xs+rs,-rc),new(xs+rs,rc),"1轮廓实线层"))return Fail("左视图两截面外包切线");
        if(!Seg(new(xs,-rc-rs-2),new(xs,rc+rs+2),"3中心线层"))return Fail("左视图竖直中心线");
        if(!Seg(new(-ro-3,0),new(ro+3,0),"3中心线层")||!Seg(new(0,-ro-3),new(0,ro+3),"3中心线层"))return Fail("俯视图十字中心线");
        // Equal counts mean every drawn edge and circle was claimed, so any extra entity fails the
        // check.
        if(usedE.Count!=edges.Count||usedC.Count!=circles.Count)return Fail("存在未声明图元或重复特征");
        return new(true,"O形圈俯视图内外圆、截面中心圆链、左视图两截面网状剖面线及切线、中心线均通过源尺寸核验。",count);
    }
}
