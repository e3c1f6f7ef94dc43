/*
 * Builds, from a part's source dimensions, the segments, arcs and full circles that a correct
 * drawing of that part kind must contain. It then pairs each one with an observed entity, one to
 * one, within a tolerance of 1e-6. It fails on the first requirement with no match, and also when
 * any observed entity is left unclaimed. The second class splits reply text into typed lines:
 * titled reminder and basis sections, assumption lines, and a success or failure tag that only the
 * first content line can get.
 */
#nullable enable
namespace RenvaTro.Domain;

public static class RemainingSourcePartFeatureAudit
{
    private const string Outline = "1轮廓实线层", Center = "3中心线层";
    public static FeatureAuditResult Check(BuiltInRemainingSourcePart p, IReadOnlyList<PlateObservedEdge> observed, IReadOnlyList<FeatureCircle> circles)
    {
        // L records a required segment by its start and end points, on the outline layer unless
        // another layer is given.
        var required = new List<PlateObservedEdge>(); var requiredCircles = new List<FeatureCircle>(); void L(double x1,double y1,double x2,double y2,string layer=Outline)=>required.Add(new(new(x1,y1),new(x2,y2),layer));
        // R adds four edges in the order bottom, right, top, left, so each rectangle uses exactly
        // four indices; View relies on that count.
        void R(double x,double y,double w,double h,string layer=Outline){L(x,y,x+w,y,layer);L(x+w,y,x+w,y+h,layer);L(x+w,y+h,x,y+h,layer);L(x,y+h,x,y,layer);}
        // The arc's endpoints come from polar angles in radians around its centre, and its sweep
        // is end minus start.
        void A(double cx,double cy,double radius,double start,double end)=>required.Add(new(new(cx+radius*Math.Cos(start),cy+radius*Math.Sin(start)),new(cx+radius*Math.Cos(end),cy+radius*Math.Sin(end)),Outline,new(cx,cy),radius,end-start));
        void Hole(double x,double y,double radius)=>requiredCircles.Add(new(new(x,y),radius,Outline,true));
        // keyway is at least 1 and at most the larger of height/3 and 1; with A=6 and D=5 it is
        // min(5, 2) = 2.
        double width=p.B, height=p.A, radius=height/2, keyway=Math.Min(Math.Max(p.D,1),Math.Max(height/3,1));
        switch(p.Kind)
        {
            case "set-screw":
                // There are three views: the front view centred on y=0, a copy shifted down by
                // height+keyway+8, and a height-sized square starting at x=width+8 with the hole
                // centred at (width+8, 0).
                R(0,-height/2,width,height);R(0,-height/2-height-keyway-8,width,height);R(width+8,-height/2,height,height);Hole(width+8,0,radius);
                // The slot width bw is clamped to [0.2, height/3] when C allows; with A=6 and C=1,
                // bw=min(2, 1)=1.
                double bw=Math.Max(.2,Math.Min(height/3,p.C));R(0,-bw/2,Math.Max(.2,p.C),bw);R(width+8-bw/2,-bw/2,bw,bw);
                L(-2,0,width+10,0,Center);L(width+8,-radius-2,width+8,radius+2,Center); break;
            case "stud":
                R(0,-height/2,width,height);R(0,-height/2-height-keyway-8,width,height);R(width+8,-height/2,height,height);Hole(width+8,0,radius);
                // Each thread-boundary offset is capped at half the width, so the line stays
                // within the body length.
                double u=Math.Min(p.C,width/2),v=Math.Min(p.D,width/2);L(u,-height/2,u,height/2);L(width-v,-height/2-height-keyway-8,width-v,height/2-height-keyway-8);
                L(-2,0,width+10,0,Center);L(width+8,-radius-2,width+8,radius+2,Center); break;
            case "cotter":
                double left=Math.Max(p.C,height),leftEnd=Math.Max(p.E,height);L(0,0,2*keyway,0);L(0,0,0,-width);L(2*keyway,0,2*keyway,-width);L(0,-width,-leftEnd,-width);L(2*keyway,-width,2*keyway+leftEnd,-width);L(0,-width/2,-left,-width/2);L(2*keyway,-width/2,2*keyway+left,-width/2);R(0,-width-8,2*keyway,width);Hole(width+8,0,radius); break;
            case "spring-washer":
                // The asin argument is capped at 1 so it is always defined; with A=10, B=2 and
                // D=1.8, outer=7, inner=5 and gap=asin(0.15)≈0.1506 rad.
                double outer=height/2+p.B, inner=height/2, gap=Math.Asin(Math.Min(1,p.D/(outer+inner)));A(0,0,outer,gap,2*Math.PI-gap);A(0,0,inner,gap,2*Math.PI-gap);R(outer+8,-p.C/2,1,p.C);Hole(outer+10,0,p.B);L(-outer-2,0,outer+2,0,Center); break;
            case "tab-washer":
                // Because π/6≈0.5236, tabGap is always 0.5 rad.
                double ins=p.B/2, outs=height/2, tabGap=Math.Min(.5,Math.PI/6);A(0,0,ins,tabGap,2*Math.PI-tabGap);A(0,0,outs,tabGap,2*Math.PI-tabGap);R(-p.C/2,ins,p.C,p.D);R(-ins,-ins-8,ins*2,Math.Max(.2,p.E));Hole(ins+8,0,ins);break;
            case "retaining-ring":
                // The hole is required only when D is positive; otherwise only the ring circle
                // below is expected.
                double identity=p.C/2, shoulder=Math.Max(.1,(height-p.B)/2), gap2=Math.Min(.5,Math.PI/6);A(0,0,identity,gap2,2*Math.PI-gap2);A(0,0,shoulder,gap2,2*Math.PI-gap2);if(p.D>0)Hole(identity+8,0,Math.Max(.2,p.D/2));
                L(-identity,-identity-8,identity,-identity-8);L(identity,-identity-8,identity,identity-8);L(identity,identity-8,-identity,identity-8);L(-identity,identity-8,-identity,-identity-8);Hole(identity+8,0,identity);L(-identity-2,0,identity+2,0,Center);break;
            // An unknown kind fails before any matching takes place, reporting zero matches.
            default:return new(false,$"{p.StandardCode} {p.Specification}缺少明确的视图类型；未提交。",0);
        }
        // The used index sets stop one observed entity from satisfying two requirements.
        var usedE=new HashSet<int>();var usedC=new HashSet<int>();int matched=0,viewIndex=0;
        // The first free observed edge that fits is claimed, with −1 standing for none. viewIndex
        // follows the position in required, so adding lines in a different order changes the view
        // named in the message.
        foreach(var wanted in required){int index=Enumerable.Range(0,observed.Count).FirstOrDefault(k=>!usedE.Contains(k)&&Matches(wanted,observed[k]),-1);if(index<0)return new(false,$"{p.StandardCode} {p.Specification}{View(p.Kind,viewIndex)}缺少尺寸对应的{(wanted.Layer==Center?"中心线":"轮廓/弧")};本次事务未提交。",matched);usedE.Add(index);matched++;viewIndex++;}         
        // Circles must be full circles on the same layer. matched keeps counting on from the edge
        // total.
        foreach(var wanted in requiredCircles){int index=Enumerable.Range(0,circles.Count).FirstOrDefault(k=>!usedC.Contains(k)&&circles[k].Layer==wanted.Layer&&circles[k].FullCircle&&Same(circles[k].Center,wanted.Center)&&Math.Abs(circles[k].Radius-wanted.Radius)<.000001,-1);if(index<0)return new(false,$"{p.StandardCode} {p.Specification}缺少直径{wanted.Radius*2:0.###}的端视/孔轮廓;本次事务未提交。",matched);usedC.Add(index);matched++;}
        // A drawing with every required entity still fails if it has extra edges or circles.
        if(usedE.Count!=observed.Count||usedC.Count!=circles.Count)return new(false,p.StandardCode+" "+p.Specification+"存在未声明的视图实体；本次事务未提交。",matched);
        return new(true,p.StandardCode+" "+p.Specification+"的视图轮廓、圆孔及中心线实体与源参数一致。",matched);

    }
    /// <summary>
    /// Index ranges follow the order of the entities in Check, with four per rectangle. Every kind
    /// not listed falls to the retaining-ring labels.
    /// </summary>
    static string View(string kind,int index)=>kind switch{"set-screw"=>index<4?"主视图":index<8?"俯视图":index<12?"端视图":index<16?"主视图开槽":"端视图开槽","stud"=>index<4?"主视图":index<8?"俯视图":index<12?"端视图":"螺纹边界视图","cotter"=>index<7?"主视图双脚":"俯视图","spring-washer"=>index<2?"俯视图开口":"侧视图自由高度","tab-washer"=>index<6?"俯视图止动舌片":"边缘视图厚度",_=>index<2?"俯视图挡圈开口":"边缘视图截面"};
    internal static bool Same(CadPoint a,CadPoint b)=>Math.Abs(a.X-b.X)<.000001&&Math.Abs(a.Y-b.Y)<.000001;
    /// <summary>
    /// A line only matches a line and an arc only matches an arc. Start and end are compared
    /// without swapping, so a reversed segment does not match.
    /// </summary>
    internal static bool Matches(PlateObservedEdge a,PlateObservedEdge b)=>a.Layer==b.Layer&&Same(a.Start,b.Start)&&Same(a.End,b.End)&&(a.Center is null&&b.Center is null||a.Center is {} ca&&b.Center is {} cb&&Same(ca,cb)&&Math.Abs(a.Radius-b.Radius)<.000001&&Math.Abs(a.Sweep-b.Sweep)<.000001);
}
public sealed record ReplyLine(ReplyLineKind Kind,string Text);
public static class ReplyLayout
{
    /// <summary>
    /// Success markers must open the line, while a failure marker counts anywhere in it. Failure is
    /// tested first, so a line holding both is a failure.
    /// </summary>
    static readonly string[] SuccessStarts={"已完成","执行成功","已插入","已自动","已建立","已创建","已撤销","已导出","图框已","零件图"};
    static readonly string[] FailureMarks={"未完成","未改动","未执行","尚未绘图","失败","无法","未撤销","未导出","暂时"};
    public static IReadOnlyList<ReplyLine> Parse(string? text)
    {
        var result=new List<ReplyLine>();
        var leading=true;
        foreach(string raw in (text??"").Replace("\r\n","\n").Split('\n'))
        {
            string line=raw.TrimEnd();
            string trimmed=line.TrimStart();
            if(trimmed.Length==0)
            {
                // A run of blank lines becomes one empty Plain line, and blanks before any content
                // are dropped.
                if(result.Count>0&&result[^1].Text.Length>0)result.Add(new(ReplyLineKind.Plain,""));
                continue;
            }
            if(trimmed.StartsWith("提醒：",StringComparison.Ordinal))
            {
                result.Add(new(ReplyLineKind.ReminderTitle,"提醒"));
                // The slice skips the three-character prefix. The rest is split on the full-width
                // semicolon, with trailing full stops and empty items removed.
                result.AddRange(trimmed[3..].Split('；').Select(item=>item.Trim().TrimEnd('。')).Where(item=>item.Length>0).Select(item=>new ReplyLine(ReplyLineKind.Reminder,item)));
                leading=false;
                continue;
            }
            string? title=new[]{"📌 按规则补充","⚠️ 有矛盾，这样处理的"}.FirstOrDefault(t=>trimmed.StartsWith(t+"：",StringComparison.Ordinal));
            if(title is not null)
            {
                result.Add(new(ReplyLineKind.ReminderTitle,title));
                // Slicing past title.Length+1 drops the heading and its colon, whatever the UTF-16
                // length of the emoji.
                result.AddRange(CompletionNotes.SplitItems(trimmed[(title.Length+1)..]).Select(item=>item.Trim().TrimEnd('。')).Where(item=>item.Length>0).Select(item=>new ReplyLine(ReplyLineKind.Reminder,item)));
                leading=false;
                continue;
            }
            if(trimmed.StartsWith("设计依据：",StringComparison.Ordinal))
            {
                result.Add(new(ReplyLineKind.BasisTitle,"设计依据"));
                result.AddRange(trimmed[5..].Split('；').Select(item=>item.Trim().TrimEnd('。')).Where(item=>item.Length>0).Select(item=>new ReplyLine(ReplyLineKind.Basis,item)));
                leading=false;
                continue;
            }
            if(trimmed.StartsWith("采用的假设：",StringComparison.Ordinal))
            {
                result.Add(new(ReplyLineKind.Assumption,trimmed));
                leading=false;
                continue;
            }
            var kind=ReplyLineKind.Plain;
            // Only the first content line is classified. Any section heading also clears leading,
            // so a success phrase after it stays Plain.
            if(leading)
            {
                if(FailureMarks.Any(trimmed.Contains))kind=ReplyLineKind.Failure;
                else if(SuccessStarts.Any(s=>trimmed.StartsWith(s,StringComparison.Ordinal)))kind=ReplyLineKind.Success;
                leading=false;
            }
            result.Add(new(kind,line));
        }
        while(result.Count>0&&result[^1].Text.Length==0)result.RemoveAt(result.Count-1);
        return result;
    }
}
