/*
 * Builds workshop end-view drawings of steel profile sections. ProfileGeometry turns a
 * ProfileSection and an insertion point into outline edges, linear dimension notes, corner-radius
 * leader notes and note text, all offset from that point. ProfileLayouts.Layout validates the
 * arguments and builds the technical lines once. It then tries candidate scales against sheet
 * sizes and orientations, rebuilding the view at the origin to measure its bounds. The first frame
 * that holds the bounds and clears its keep-out zones gets the final Build; if none fits, an
 * exception is thrown.
 */
namespace RenvaTro.Domain;

/// <summary>
/// Scale multiplies paper millimetres into model units; Bounds encloses the outline and note anchor
/// points plus scaled margins.
/// </summary>
public sealed record ProfileLayout(
    FrameOptions Frame,double Scale,CadPoint Origin,ProfileSection Section,
    PlateEdge[] Outline,PlateLinearNote[] LinearNotes,PlateRoundNote[] RoundNotes,
    PlateBounds Bounds,CadPoint TechnicalPosition,string[] TechnicalLines,string Title);

public static class ProfileGeometry
{
    public const string OutlineLayer="1轮廓实线层";

    /// <summary>
    /// Coordinates are relative to the section's lower-left corner; both ends are shifted by o.
    /// </summary>
    static PlateEdge Ln(CadPoint o,double x1,double y1,double x2,double y2)
        =>new PlateEdge(new CadPoint(o.X+x1,o.Y+y1),new CadPoint(o.X+x2,o.Y+y2));

    // 角度按度计：圆心为原点、x 右正、y 上正，逆时针。
    static PlateEdge Arc(CadPoint o,double cx,double cy,double r,double a0,double a1)
    {
        // Endpoints are rounded to 9 decimals, so for example cos 90° gives exactly 0 instead of
        // about 6e-17.
        CadPoint Q(double a)=>new CadPoint(Math.Round(o.X+cx+r*Math.Cos(a*Math.PI/180),9),
            Math.Round(o.Y+cy+r*Math.Sin(a*Math.PI/180),9));
        return new PlateEdge(Q(a0),Q(a1),new CadPoint(o.X+cx,o.Y+cy),r,a0,a1);
    }

    // 轮廓依次逐段连接、首尾相接。
    public static PlateEdge[] Outline(ProfileSection s,CadPoint at)
    {
        var o=at;var l=new List<PlateEdge>();
        switch(s.Kind)
        {
            case "angle":
            {
                double a=s.Width,t=s.WebThickness,r=s.InnerRadius,r1=s.OuterRadius;
                // Angle path: bottom of the horizontal leg, up its toe, toe arc r1, back along its
                // top to the root fillet r centred at (t+r,t+r), up the inner face of the vertical
                // leg, its toe arc, across its top, then down the back to the start.
                l.AddRange(new[]{Ln(o,0,0,a,0),Ln(o,a,0,a,t-r1),Arc(o,a-r1,t-r1,r1,0,90),
                    Ln(o,a-r1,t,t+r,t),Arc(o,t+r,t+r,r,180,270),Ln(o,t,t+r,t,a-r1),
                    Arc(o,t-r1,a-r1,r1,0,90),Ln(o,t-r1,a,0,a),Ln(o,0,a,0,0)});
                break;
            }
            case "channel":
            {
                double h=s.Height,a=s.Width,t=s.WebThickness,f=s.FlangeThickness,r=s.InnerRadius,r1=s.OuterRadius;
                // Channel with the web back at x=0: lower flange toe and root fillet, web inner
                // face from f+r to h-f-r, upper root fillet, underside of the upper flange, its
                // toe arc 270–360°, then the top and the back of the web close the loop.
                l.AddRange(new[]{Ln(o,0,0,a,0),Ln(o,a,0,a,f-r1),Arc(o,a-r1,f-r1,r1,0,90),
                    Ln(o,a-r1,f,t+r,f),Arc(o,t+r,f+r,r,180,270),Ln(o,t,f+r,t,h-f-r),
                    Arc(o,t+r,h-f-r,r,90,180),Ln(o,t+r,h-f,a-r1,h-f),Arc(o,a-r1,h-f+r1,r1,270,360),
                    Ln(o,a,h-f+r1,a,h),Ln(o,a,h,0,h),Ln(o,0,h,0,0)});
                break;
            }
            case "sqtube":
            {
                // Two closed loops: the outer one with corner radius R, then the wall loop whose
                // straight runs lie t inside and whose arcs use the same corner centres with
                // radius r.
                double a=s.Width,t=s.WebThickness,R=s.OuterRadius,r=s.InnerRadius;
                // 外轮廓与壁厚轮廓各按 Arc 段顺序排一遍
                l.AddRange(new[]{Ln(o,R,0,a-R,0),Arc(o,a-R,R,R,270,360),Ln(o,a,R,a,a-R),
                    Arc(o,a-R,a-R,R,0,90),Ln(o,a-R,a,R,a),Arc(o,R,a-R,R,90,180),
                    Ln(o,0,a-R,0,R),Arc(o,R,R,R,180,270)});
                l.AddRange(new[]{Ln(o,R,t,a-R,t),Arc(o,a-R,R,r,270,360),Ln(o,a-t,R,a-t,a-R),
                    Arc(o,a-R,a-R,r,0,90),Ln(o,a-R,a-t,R,a-t),Arc(o,R,a-R,r,90,180),
                    Ln(o,t,a-R,t,R),Arc(o,R,R,r,180,270)});
                break;
            }
            case "flat":
            {
                double a=s.Width,b=s.Height;
                l.AddRange(new[]{Ln(o,0,0,a,0),Ln(o,a,0,a,b),Ln(o,a,b,0,b),Ln(o,0,b,0,0)});
                break;
            }
            // Only these four kinds have an outline; Linear and Round return empty arrays for
            // other kinds instead of throwing.
            default:throw new ArgumentException("未知型材类别");
        }
        return l.ToArray();
    }

    /// <summary>
    /// k is the drawing scale, so offsets such as 10*k put dimension text 10 mm of paper away from
    /// the section at any scale.
    /// </summary>
    public static PlateLinearNote[] Linear(ProfileSection s,CadPoint at,double k)
    {
        CadPoint P(double x,double y)=>new CadPoint(at.X+x,at.Y+y);
        var list=new List<PlateLinearNote>();
        switch(s.Kind)
        {
            case "angle":
            {
                double a=s.Width,t=s.WebThickness,r1=s.OuterRadius;
                list.Add(new PlateLinearNote(P(0,0),P(a,0),P(a/2,-10*k),"horizontal"));
                list.Add(new PlateLinearNote(P(0,0),P(0,a),P(-12*k,a/2),"vertical"));
                // Leg thickness is measured at y=a-r1, just below the toe arc, with its text above
                // the top edge.
                list.Add(new PlateLinearNote(P(0,a-r1),P(t,a-r1),P(t/2,a+10*k),"horizontal"));
                break;
            }
            case "channel":
            {
                double h=s.Height,a=s.Width,t=s.WebThickness,f=s.FlangeThickness,r1=s.OuterRadius;
                list.Add(new PlateLinearNote(P(0,0),P(0,h),P(-12*k,h/2),"vertical"));
                list.Add(new PlateLinearNote(P(0,0),P(a,0),P(a/2,-10*k),"horizontal"));
                list.Add(new PlateLinearNote(P(0,h/2),P(t,h/2),P(t/2,h/2+10*k),"horizontal"));
                // Flange thickness is measured at x=a-r1, on the straight part next to the toe
                // arc, with its text right of the section.
                list.Add(new PlateLinearNote(P(a-r1,0),P(a-r1,f),P(a+12*k,f/2),"vertical"));
                break;
            }
            case "sqtube":
            {
                double a=s.Width,t=s.WebThickness,R=s.OuterRadius;
                // Width and height are taken at y=R and x=R, on the straight sides, so the rounded
                // corners do not shorten them.
                list.Add(new PlateLinearNote(P(0,R),P(a,R),P(a/2,-10*k),"horizontal"));
                list.Add(new PlateLinearNote(P(R,0),P(R,a),P(-12*k,a/2),"vertical"));
                list.Add(new PlateLinearNote(P(0,a/2),P(t,a/2),P(t/2,a/2+10*k),"horizontal"));
                break;
            }
            case "flat":
            {
                double a=s.Width,b=s.Height;
                list.Add(new PlateLinearNote(P(0,0),P(a,0),P(a/2,-10*k),"horizontal"));
                list.Add(new PlateLinearNote(P(a,0),P(a,b),P(a+12*k,b/2),"vertical"));
                break;
            }
        }
        return list.ToArray();
    }

    // 圆角标注带引出线（端部圆角是 r₁、方管是外圆角 R），内圆角 r 的说明放在注写行里。
    public static PlateRoundNote[] Round(ProfileSection s,CadPoint at,double k)
    {
        // 圆心在 (cx,cy)，引出线从圆心向角点外侧 r+12k 处注 R。
        PlateRoundNote Convex(double cx,double cy,double r,double degrees,string text)
        {
            // Example: r=3 and k=2 put the leader point 27 from the centre; at 45° that is
            // (cx+19.09, cy+19.09).
            var angle=degrees*Math.PI/180;var center=new CadPoint(at.X+cx,at.Y+cy);
            return new PlateRoundNote(center,r,new CadPoint(center.X+(r+12*k)*Math.Cos(angle),
                center.Y+(r+12*k)*Math.Sin(angle)),false,text);
        }
        // The 2× and 4× counts give how many corners share the note; 315° points the square tube
        // note out of its lower-right corner.
        return s.Kind switch
        {
            "angle"=>new[]{Convex(s.Width-s.OuterRadius,s.WebThickness-s.OuterRadius,
                s.OuterRadius,45,"2×<>")},
            "channel"=>new[]{Convex(s.Width-s.OuterRadius,s.FlangeThickness-s.OuterRadius,
                s.OuterRadius,45,"2×<>")},
            "sqtube"=>new[]{Convex(s.Width-s.OuterRadius,s.OuterRadius,
                s.OuterRadius,315,"4×<>")},
            _=>Array.Empty<PlateRoundNote>()
        };
    }

    /// <summary>
    /// Prints up to three decimals with a dot: 2.5 gives "2.5", 1.23456 gives "1.235".
    /// </summary>
    public static string Fmt(double v)=>v.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);

    public static string[] InfoLines(ProfileSection s,double length)
    {
        var l=new List<string>{$"下料长度 L={Fmt(length)} mm（本图为端视图）"};
        switch(s.Kind)
        {
            case "angle":l.Add($"内圆角 r={Fmt(s.InnerRadius)}，边端圆角 r1={Fmt(s.OuterRadius)}（GB/T 706）");break;
            case "channel":l.Add($"内圆角 r={Fmt(s.InnerRadius)}，腿端圆角 r1={Fmt(s.OuterRadius)}（GB/T 706）");break;
            case "sqtube":l.Add($"内圆角 r={Fmt(s.InnerRadius)}，外圆角 R={Fmt(s.OuterRadius)}（GB/T 6728）");break;
        }
        // Length is in millimetres: 3.77 kg/m over L=6000 gives 22.62 kg.
        l.Add($"理论重量 {s.KgPerMeter:0.###} kg/m，全长 {s.KgPerMeter*length/1000:0.###} kg");
        return l.ToArray();
    }
}

public static class ProfileLayouts
{
    public static string[] SystemAssumptions(ProfileSection s)=>s.Kind switch
    {
        "channel"=>new[]{"槽钢翼缘按平均腿厚简化为平行画出，翼缘斜度未画"},
        "flat"=>new[]{"扁钢按矩形截面画出，未画棱边圆角（标准未给出）"},
        _=>Array.Empty<string>()
    };
    /// <summary>
    /// A missing name, or the generic "型材", is replaced by the kind label plus the section label.
    /// </summary>
    public static string DrawingTitle(ProfileDrawingArguments p,ProfileSection s)
        =>string.IsNullOrEmpty(p.Name)||p.Name=="型材"
            ?$"{ProfileSections.KindLabel(s.Kind)} {s.Label}":p.Name;
    /// <summary>
    /// Without Tech a single default line is used; leading numbering such as "1." or "2、" is
    /// stripped, the info lines are appended, all are renumbered from 1, and the number prefix
    /// counts toward the 35-character wrap.
    /// </summary>
    public static string[] TechnicalLines(ProfileDrawingArguments p,ProfileSection s)
        =>(p.Tech??["锐边去毛刺"]).Select(line=>System.Text.RegularExpressions.Regex.Replace(line,@"^\s*\d+\s*[.、．)）]\s*","")).Concat(ProfileGeometry.InfoLines(s,p.Length))
            .SelectMany((line,i)=>Wrap($"{i+1}. {line}",35)).ToArray();
    static IEnumerable<string> Wrap(string text,int width)
    {
        // Splits by character count: 80 characters give pieces of 35, 35 and 10; an empty string
        // gives none.
        for(int i=0;i<text.Length;i+=width)yield return text.Substring(i,Math.Min(width,text.Length-i));
    }
    /// <summary>
    /// Six units per line plus one extra line and 6 of padding: 3 lines give 30.
    /// </summary>
    static double TechnicalHeight(string[] lines)=>(lines.Length+1)*6+6;

    public static ProfileLayout Layout(ProfileDrawingArguments input)
    {
        var validation=ProfileDrawingTools.Validate(input,out var p);if(!validation.Valid)throw new ArgumentException(validation.Message);
        var section=ProfileDrawingTools.Section(p);
        var lines=TechnicalLines(p,section);
        var noteHeight=TechnicalHeight(lines);
        // Scale 1 here is only a placeholder; each probe build overrides it.
        var probe=new FrameOptions("A4","portrait",1,default,true,true,true,true,false);
        // Dividing bounds by s gives the extent in paper millimetres, since every note offset
        // grows with s; an explicit scale is the only candidate.
        var candidates=p.Scale is {}value?new[]{value}:DrawingScale.Auto(s=>{var bounds=Build(p,section,probe with{Scale=s},s,default,lines).Bounds;return((bounds.Right-bounds.Left)/s,(bounds.Top-bounds.Bottom)/s);}).Where(s=>s<=1000).ToArray();
        foreach(var s in candidates)
        {
            if(!double.IsFinite(s)||s<=0)throw new ArgumentException("比例应为正数");
            // Without a given paper, A4, A3 and A2 are tried in that order, so the smallest sheet
            // that fits wins.
            foreach(var frame in (p.Paper is {}sheet?new[]{sheet}:new[]{"A4","A3","A2"}).SelectMany(sheet=>(p.Orientation is {}orientation?new[]{orientation}:FrameTools.AutoOrientations(sheet)).Select(orientation=>new FrameOptions(sheet,orientation,s,p.Origin??default,true,true,true,true,false))))
            {
                var inner=FrameTools.Layout(frame);const double margin=6;
                var o=frame.Origin;
                var b=Build(p,section,frame,s,default,lines).Bounds;
                // The usable area is the inner frame inset 6 mm of paper, scaled to model units;
                // its floor sits above the space ViewsFloor reserves for the technical notes.
                double left=o.X+(inner.InnerFirst.X+margin)*s,right=o.X+(inner.InnerOpposite.X-margin)*s,bottom=TechnicalNoteLayout.ViewsFloor(frame,s,noteHeight,0,TechnicalNoteLayout.EstimateWidth(lines))+margin*s,top=o.Y+(inner.InnerOpposite.Y-margin)*s;
                if(b.Right-b.Left<=right-left&&b.Top-b.Bottom<=top-bottom)
                {
                    // Centres the bounds: left 0, right 100 and bounds 10–50 give move.X=20, so
                    // the box spans 30–70 around 50.
                    var move=new CadPoint((left+right-b.Left-b.Right)/2,(bottom+top-b.Bottom-b.Top)/2);
                    var shifted=new LayoutBox(b.Left+move.X,b.Bottom+move.Y,b.Right+move.X,b.Top+move.Y);
                    // A non-null result becomes the insertion point of the final build; null falls
                    // through to the next frame.
                    if(CompositeLayout.ClearOfKeepOuts(frame,shifted,move,bottom)is{}tp)return Build(p,section,frame,s,tp,lines);
                }
            }
        }
        throw new ArgumentException("指定图幅和比例放不下型材端视图、尺寸及技术要求，请加大图幅或采用更大的1:N比例");
    }

    /// <summary>
    /// Measuring calls pass the default point, so their bounds are relative to the section's
    /// corner.
    /// </summary>
    static ProfileLayout Build(ProfileDrawingArguments p,ProfileSection section,FrameOptions frame,double s,CadPoint at,string[] lines)
    {
        var outline=ProfileGeometry.Outline(section,at);
        var linear=ProfileGeometry.Linear(section,at,s);
        var round=ProfileGeometry.Round(section,at,s);
        var points=outline.SelectMany(e=>new[]{e.Start,e.End}).Concat(linear.Select(n=>n.Position)).Concat(round.Select(n=>n.Position)).ToArray();
        // Margins are 8 mm of paper on the left, bottom and top and 20 mm on the right; text
        // extents beyond the note anchor points are not measured.
        var bounds=new PlateBounds(points.Min(v=>v.X)-8*s,points.Min(v=>v.Y)-8*s,points.Max(v=>v.X)+20*s,points.Max(v=>v.Y)+8*s);
        FrameTools.Layout(frame);
        var technical=TechnicalNoteLayout.Top(frame,s,TechnicalHeight(lines),0,TechnicalNoteLayout.EstimateWidth(lines));
        return new(frame,s,at,section,outline,linear,round,bounds,technical,lines,DrawingTitle(p,section));
    }
}
