/*
 * Confirms that a drawn hex nut matches its table dimensions entity by entity. The front elevation
 * must show a chamfered outline, corner edges and chamfer curves, and the right end view a
 * hexagon, circles, a 270° thread arc and centre lines. Each expected line, circle or arc is
 * sought among the supplied entities within 1e-6, and the first unused match is consumed, so one
 * entity can meet only one expectation. The first miss fails with the feature's name and the match
 * count so far; once every check passes, any unconsumed entity still fails.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>Checks a hex nut drawing in first-angle projection: front elevation with
/// chamfer arcs and right end view.</summary>
public static class BuiltInHexNutFeatureAudit
{
    public const string Convention = "first-angle-nut-elevation-and-right-end-v4";

    public static FeatureAuditResult Check(BuiltInHexNutPart part, IReadOnlyList<PlateObservedEdge> edges, IReadOnlyList<FeatureCircle> circles, IReadOnlyList<FeatureArc> arcs)
    {
        double s = part.AcrossFlats, m = part.HeightMax, D = part.Diameter, P = part.Pitch;
        // d is the thread minor diameter used in the right view, with the pitch capped at D/2; for
        // example, D 10 and P 1.5 give 8.376.
        double d = D - 1.082532909 * Math.Min(P, D / 2), dw = part.BearingDiameterMin;
        // hs is the hexagon's circumradius, half the across-corners width.
        double hh = m / 2, hs = s / 2 / Math.Cos(Math.PI / 6), hd = dw / 2;
        // k is the axial length of a 30° chamfer from radius hs down to dw/2; right is the end
        // view's centre, placed 14 + hs past the front view's right face.
        double k = Math.Max(0, (hs - hd) * Math.Tan(Math.PI / 6)), right = hh + 14 + hs;
        // The test is written as a negation so that NaN fails every comparison, and the
        // across-corners width derived from s may not fall below the table minimum.
        if (!(double.IsFinite(s+m+D+P+d+dw+hs)&&s>D&&m>0&&D>0&&P>0&&d>0&&dw>=D&&dw<s&&!(2*hs+1e-6<part.AcrossCornersMin)))
            return Fail(part,"源尺寸无法形成正视图和右视图",0);
        var usedEdges=new HashSet<int>(); var usedCircles=new HashSet<int>(); var usedArcs=new HashSet<int>(); int checks=0;
        bool Line(CadPoint a,CadPoint b,string layer){
            for(int i=0;i<edges.Count;i++)if(!usedEdges.Contains(i)&&!edges[i].Center.HasValue&&edges[i].Layer==layer&&((Same(a,edges[i].Start)&&Same(b,edges[i].End))||(Same(a,edges[i].End)&&Same(b,edges[i].Start)))){usedEdges.Add(i);checks++;return true;}return false;
        }
        bool Circle(CadPoint c,double radius,string layer){int hit=Enumerable.Range(0,circles.Count).FirstOrDefault(i=>!usedCircles.Contains(i)&&circles[i].FullCircle&&circles[i].Layer==layer&&Same(circles[i].Center,c)&&Math.Abs(circles[i].Radius-radius)<=1e-6,-1);if(hit<0)return false;usedCircles.Add(hit);checks++;return true;}
        // Only the start angle is normalized; the sweep must match exactly as given.
        bool Arc(CadPoint c,double radius,double start,double sweep,string layer){int hit=Enumerable.Range(0,arcs.Count).FirstOrDefault(i=>!usedArcs.Contains(i)&&arcs[i].Layer==layer&&Same(arcs[i].Center,c)&&Math.Abs(arcs[i].Radius-radius)<=1e-6&&Math.Abs(Normal(arcs[i].StartAngle)-Normal(start))<=1e-6&&Math.Abs(arcs[i].Sweep-sweep)<=1e-6,-1);if(hit<0)return false;usedArcs.Add(hit);checks++;return true;}
        // In the front view the axis runs along x and a corner is at the top, so the height is
        // 2hs, and each corner is cut back by k to ±dw/2 at both faces.
        var outline=new[]{new CadPoint(-hh+k,hs),new CadPoint(hh-k,hs),new CadPoint(hh,hd),new CadPoint(hh,-hd),new CadPoint(hh-k,-hs),new CadPoint(-hh+k,-hs),new CadPoint(-hh,-hd),new CadPoint(-hh,hd)};
        for(int i=0;i<outline.Length;i++)if(!Line(outline[i],outline[(i+1)%outline.Length],"1轮廓实线层"))return Fail(part,$"正视图外轮廓段{i+1}（m={m:0.###}, s={s:0.###}, dw={dw:0.###}）",checks);
        foreach(double y in new[]{hs/2,-hs/2})if(!Line(new CadPoint(-hh+k,y),new CadPoint(hh-k,y),"1轮廓实线层"))return Fail(part,$"正视图对边{s:0.###}棱线",checks);
        // Each face-half chamfer curve must exist as the same ten chords, on a circle of radius R
        // about (0, ±hd), running from the edge at ±hs/2 toward height ±hd.
        double R=Math.Sqrt(Math.Pow(hh-k,2)+Math.Pow(hd-hs/2,2)),a=Math.Atan2(hd-hs/2,hh-k);
        foreach(double ySign in new[]{1,-1})foreach(double xSign in new[]{1,-1})
        {
            CadPoint? previous=null;
            for(int step=0;step<=10;step++)
            {
                double angle=a*(1-step/10.0);
                double x=Math.Min(hh,R*Math.Cos(angle)),y=ySign*(R*Math.Sin(angle)-hd);
                CadPoint current=new(xSign*x,y);
                if (previous is {} p && !Line(p,current,"1轮廓实线层")) return Fail(part,$"正视图角部倒角圆弧（dw={dw:0.###}）",checks);
                previous=current;
            }
        }
        // The middle chamfer is an arc through (hh, 0) and (hh − k, ±hs/2): a chord of hs and a
        // sagitta of k give a radius of k/2 + hs²/(8k). For m 8, s 16 and dw 14.6 this gives hh 4,
        // hs 9.238, k 1.119, r1 10.094 and cx −6.094, checked as twelve chords.
        double sagitta=Math.Max(k,1e-6),cx=hh-sagitta/2-hs*hs/(8*sagitta),r1=hh-cx;
        foreach(double xSign in new[]{1,-1})
        {
            CadPoint? previous=null;
            for(int step=0;step<=12;step++)
            {
                double y=-hs/2+hs*step/12.0,x=Math.Min(hh,cx+Math.Sqrt(Math.Max(0,r1*r1-y*y)));
                CadPoint current=new(xSign*x,y);
                if (previous is {} p && !Line(p,current,"1轮廓实线层")) return Fail(part,"正视图中部倒角圆弧",checks);
                previous=current;
            }
        }
        for(int i=0;i<6;i++)
        {
            // Vertices at 30° + 60°·i put corners at the top and bottom and the flats at right ±
            // s/2.
            double angle=Math.PI/6+i*Math.PI/3,next=angle+Math.PI/3;
            if(!Line(new CadPoint(right+hs*Math.Cos(angle),hs*Math.Sin(angle)),new CadPoint(right+hs*Math.Cos(next),hs*Math.Sin(next)),"1轮廓实线层"))return Fail(part,$"右视图对边{s:0.###}六角外廓第{i+1}边",checks);
        }
        if(!Circle(new CadPoint(right,0),s/2,"1轮廓实线层"))return Fail(part,$"右视图对边圆Ø{s:0.###}",checks);
        if(!Circle(new CadPoint(right,0),d/2,"1轮廓实线层"))return Fail(part,$"右视图螺纹小径Ø{d:0.###}粗实线圆",checks);
        // The major diameter must be a thin arc that starts at 270° and sweeps 270°, not a full
        // circle.
        if(!Arc(new CadPoint(right,0),D/2,1.5*Math.PI,1.5*Math.PI,"2细线层"))return Fail(part,$"右视图缺少螺纹大径Ø{D:0.###}的270度细实线圆弧",checks);
        if(!Line(new CadPoint(-hh-2,0),new CadPoint(hh+2,0),"3中心线层"))return Fail(part,"正视图轴线",checks);
        if(!Line(new CadPoint(right-hs-2,0),new CadPoint(right+hs+2,0),"3中心线层"))return Fail(part,"右视图水平中心线",checks);
        if(!Line(new CadPoint(right,-hs-2),new CadPoint(right,hs+2),"3中心线层"))return Fail(part,"右视图竖直中心线",checks);
        // Any leftover entity, such as a full thread circle, hatching or a repeated outline line,
        // fails the audit.
        if(usedEdges.Count!=edges.Count||usedCircles.Count!=circles.Count||usedArcs.Count!=arcs.Count)return Fail(part,"存在未声明图元、错误的完整螺纹圆、剖面线或重复轮廓",checks);
        return new(true,"六角螺母正视图外廓、倒角圆弧、右视图六角外廓、D1粗实线圆、D270度细实线弧及中心线均通过实际实体核验。",checks);
    }
    internal static bool Same(CadPoint a,CadPoint b)=>Math.Abs(a.X-b.X)<=1e-6&&Math.Abs(a.Y-b.Y)<=1e-6;
    /// <summary>
    /// C# % keeps the sign of the dividend, so negative results are shifted into [0, 2π).
    /// </summary>
    internal static double Normal(double angle){angle%=Math.PI*2;return angle<0?angle+Math.PI*2:angle;}
    static FeatureAuditResult Fail(BuiltInHexNutPart part,string feature,int checks)=>new(false,$"{part.StandardCode} {part.Specification}缺少或错误：{feature}；本次事务未提交。",checks);
}
