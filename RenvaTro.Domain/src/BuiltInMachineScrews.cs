/*
 * Turns four standards tables into machine-screw families and sizes, and draws each size as a side
 * view plus a head end view. Each definition is loaded once at type initialisation: its table rows
 * supply the dimensions, every series length inside a row's length range becomes one part, and
 * each part is validated before it is kept. Geometry puts the head's bearing face at x = 0, with
 * the shank running toward +x and the head toward −x. The end view sits to the right of the shank
 * tip.
 */
using System.IO;
using System.Globalization;

namespace RenvaTro.Domain;

public static class BuiltInMachineScrews
{
    public const string PanCrossFamilyId = "pan-head-cross-screw-gb818";
    public const string CountersunkCrossFamilyId = "countersunk-cross-screw-gb819-1";
    public const string PanSlotFamilyId = "pan-head-slotted-screw-gb67";
    public const string CountersunkSlotFamilyId = "countersunk-slotted-screw-gb68";
    public const string View = "standard_two_view";
    public const string Convention = "machine-screw-two-view-v1";
    public const int SnapshotVersion = 20;
    /// <summary>
    /// Minor diameter is Diameter minus this factor (about 1.0825) times Pitch; for M3 with pitch
    /// 0.5 that is about 2.459.
    /// </summary>
    public static readonly double MinorDiameterFactor = 5 * Math.Sqrt(3) / 8;
    public const double PanSlotSideTaperDegrees = 5;   // GB/T 67
    public const double EndViewGap = 12;
    static readonly double[] LengthSeries = new[] { 2.0,2.5,3,4,5,6,8,10,12,14,16,20,25,30,35,40,45,50,55,60,65,70,75,80 };
    sealed record Definition(string Prefix, string FamilyId, string Name, string StandardCode, MachineScrewHead Head, MachineScrewDrive Drive);
    static readonly Definition[] Definitions =
    [
        new("GB_T_818-",PanCrossFamilyId,"十字槽盘头螺钉","GB/T 818-2016",MachineScrewHead.Pan,MachineScrewDrive.CrossRecess),
        new("GB_T_819.1-",CountersunkCrossFamilyId,"十字槽沉头螺钉","GB/T 819.1-2016",MachineScrewHead.Countersunk,MachineScrewDrive.CrossRecess),
        new("GB_T_67-",PanSlotFamilyId,"开槽盘头螺钉","GB/T 67-2016",MachineScrewHead.Pan,MachineScrewDrive.Slot),
        new("GB_T_68-",CountersunkSlotFamilyId,"开槽沉头螺钉","GB/T 68-2016",MachineScrewHead.Countersunk,MachineScrewDrive.Slot)
    ];
    /// <summary>
    /// Static fields initialise in textual order, so this must stay after Definitions and
    /// LengthSeries or Load would read null arrays.
    /// </summary>
    static readonly (BuiltInPartFamily Family, IReadOnlyList<BuiltInPart> Parts)[] Loaded =
        Definitions.Select(Load).ToArray();
    static (BuiltInPartFamily,IReadOnlyList<BuiltInPart>) Load(Definition def)
    {
        var source=StandardPartSourceData.Tables.Single(t=>t.FileName.StartsWith(def.Prefix,StringComparison.Ordinal));
        var parts = new List<BuiltInPart>();
        foreach (var r in source.Rows)
        {
            double num(string key) => double.Parse(r.Get(key) ?? throw new InvalidDataException($"{def.StandardCode}源行{r.SourceRowNumber}缺少{key}。"),CultureInfo.InvariantCulture);
            (double lo,double hi) range(string key){var t=(r.Get(key)??"").Split('~');if(t.Length!=2)throw new InvalidDataException($"{def.StandardCode}源行{r.SourceRowNumber}的{key}无效。");return(double.Parse(t[0],CultureInfo.InvariantCulture),double.Parse(t[1],CultureInfo.InvariantCulture));}
            var dA=double.Parse((r.Get("thread_spec_d")??"").TrimStart('M'),CultureInfo.InvariantCulture);
            var (lo,hi)=range("l_range");var full=range("full_thread_l_range");
            bool pan=def.Head==MachineScrewHead.Pan,slot=def.Drive==MachineScrewDrive.Slot;
            // Columns are read only when the head or drive uses them, and unused dimensions stay
            // 0, so a pan table needs no theoretical-diameter column and a cross-recess table
            // needs no slot columns.
            double dk=pan?num("dk_max"):num("dk_actual_max");
            double dkt=pan?0:num("dk_theoretical_max");
            double rf=pan?(slot?num("rf_ref"):num("rf_approx")):0;
            double n=slot?num("n_nominal"):0,tmin=slot?num("t_min"):0,hm=slot?0:num("h_m_ref");
            foreach(var l in LengthSeries.Where(x=>x>=lo&&x<=hi))
            {
                var s=dA.ToString("0.###",CultureInfo.InvariantCulture);
                var len=l.ToString("0.###",CultureInfo.InvariantCulture);
                // Ids replace the decimal point with p, so diameter 3.5 and length 2.5 give
                // …-m3p5-l2p5; the last argument records the source file and row.
                var p=new BuiltInMachineScrewPart($"{def.FamilyId}-m{s.Replace('.','p')}-l{len.Replace('.','p')}",def.FamilyId,$"M{s} × {len}",def.StandardCode,def.Head,def.Drive,dA,num("pitch_p"),l,dk,dkt,num("k_max"),rf,n,tmin,hm,num("a_max"),num("b_min"),full.hi,$"standard-data:{source.FileName}#{r.SourceRowNumber}");
                Validate(p);parts.Add(p);
            }
        }
        var desc="尺寸逐行取自"+def.StandardCode+"源表；两视图（主视图+头部端视图），螺纹按全螺纹规则或b_min画出；"+
            (def.Drive==MachineScrewDrive.CrossRecess?"十字槽在端视图用长度m的十字符号表示；":"一字槽主视图正对、端视图45°；")+
            (def.Head==MachineScrewHead.Pan&&def.Drive==MachineScrewDrive.Slot?$"头部侧面按{PanSlotSideTaperDegrees:0}°斜度、顶边rf圆角；":"")+"头下圆角省略。";
        return (new(def.FamilyId,"螺钉",def.Name,def.StandardCode,desc,Array.AsReadOnly(parts.ToArray())),Array.AsReadOnly(parts.ToArray()));
    }
    static void Validate(BuiltInMachineScrewPart p)
    {
        // r is the minor diameter, and (Diameter − r)/2 is the thread depth, the same step
        // Geometry uses for the tip chamfer.
        double r=p.Diameter-MinorDiameterFactor*p.Pitch;
        // Any failing rule rejects the size: the shank must outlast the tip chamfer, the thread
        // start must lie between ThreadAllowance and the chamfer, the slot must be shallower than
        // the head, the recess narrower than the head, a countersunk head's radial step must fit
        // in its height for the 45° cone, and a pan head needs a positive radius.
        if(p.Diameter<=0||p.Pitch<=0||p.Length<=0||p.HeadHeight<=0||p.HeadDiameter<=p.Diameter||r<=0||p.ShankLength<=(p.Diameter-r)/2||p.ThreadStart<p.ThreadAllowance-1e-9||p.ThreadStart>=p.ShankLength-(p.Diameter-r)/2||(p.Drive==MachineScrewDrive.Slot&&(p.SlotWidth<=0||p.SlotDepth<=0||p.SlotDepth>=p.HeadHeight))||(p.Drive==MachineScrewDrive.CrossRecess&&(p.RecessSize<=0||p.RecessSize>=p.HeadDiameter))||(p.Head==MachineScrewHead.Countersunk&&(p.HeadDiameter/2-p.Diameter/2>p.HeadHeight+1e-9||p.TheoreticalHeadDiameter<p.HeadDiameter))||(p.Head==MachineScrewHead.Pan&&p.HeadRadius<=0))
            throw new InvalidDataException(p.StandardCode+" "+p.Specification+"源尺寸不能构成有效的两视图。");
    }
    public static IReadOnlyList<BuiltInPartFamily> Families => Array.AsReadOnly(Loaded.Select(x=>x.Family).ToArray());
    public static IReadOnlyList<BuiltInPart> Items => Array.AsReadOnly(Loaded.SelectMany(x=>x.Parts).ToArray());
    public static BuiltInPartFamily Family(string familyId) => Families.Single(f=>f.Id==familyId);

    public static double EndViewX(BuiltInMachineScrewPart p) => p.ShankLength+p.HeadDiameter/2+EndViewGap;
    /// <summary>
    /// Centre lines extend past the outline by a quarter of the head diameter, at least 1; a 5.6
    /// head gives 1.4.
    /// </summary>
    public static double AxisOverhang(BuiltInMachineScrewPart p)=>Math.Max(1,p.HeadDiameter/4);

    public static ExampleGeometry Geometry(BuiltInMachineScrewPart p)
    {
        var lines = new List<ExampleSegment>(); var arcs = new List<ExampleArc>(); var axes = new List<ExampleSegment>();
        void Sg(double x1,double y1,double x2,double y2,bool thin=false)=>lines.Add(new(new(x1,y1),new(x2,y2),thin));
        // thr is the thread depth; the tip is chamfered at 45° over that distance, from the major
        // diameter down to the root.
        double hH=p.HeadHeight,hr=p.HeadDiameter/2,dr=p.Diameter/2,troot=(p.Diameter-MinorDiameterFactor*p.Pitch)/2,thr=dr-troot;
        double L=p.ShankLength,t1=p.ThreadStart,s=p.SlotWidth/2;

        foreach(var sg in new[]{1.0,-1.0})
        {
            Sg(0,sg*dr,L-thr,sg*dr);
            Sg(L-thr,sg*dr,L,sg*troot);
            Sg(t1,sg*troot,L,sg*troot,true);
        }
        Sg(L,troot,L,-troot);
        Sg(t1,dr,t1,-dr);

        if(p.Head==MachineScrewHead.Pan)
        {
            foreach(var sg in new[]{1.0,-1.0})Sg(0,sg*hr,0,sg*dr);
            if(p.Drive==MachineScrewDrive.CrossRecess)
            {
                // The dome centre sits HeadRadius from the top face so the arc touches x = −hH on
                // the axis; half is the angle at which the arc reaches height hr, and xe is where
                // it meets the straight head sides.
                double cx=-hH+p.HeadRadius,half=Math.Asin(hr/p.HeadRadius),xe=cx-p.HeadRadius*Math.Cos(half);
                foreach(var sg in new[]{1.0,-1.0})Sg(xe,sg*hr,0,sg*hr);
                arcs.Add(new(new(cx,0),p.HeadRadius,Math.PI-half,Math.PI+half,false));
            }
            else
            {
                double rf=p.HeadRadius,taper=PanSlotSideTaperDegrees*Math.PI/180;
                // The 5° side line passes through (0, hr) and narrows toward the top; cy places
                // the fillet centre so that it is tangent both to the top face and to that side,
                // and (xt, yt) is the tangent point on the side.
                double xc=-hH+rf,cy=hr+xc*Math.Tan(taper)-rf/Math.Cos(taper),xt=xc-rf*Math.Sin(taper),yt=cy+rf*Math.Cos(taper);
                foreach(var sg in new[]{1.0,-1.0})
                {
                    Sg(xt,sg*yt,0,sg*hr);
                    Sg(-hH,sg*cy,-hH,sg*s);
                    Sg(-hH,sg*s,-hH+p.SlotDepth,sg*s);
                }
                Sg(-hH+p.SlotDepth,s,-hH+p.SlotDepth,-s);
                // Each arc runs from the side tangent to the top face; the lower arc mirrors the
                // upper.
                arcs.Add(new(new(xc,cy),rf,Math.PI/2+taper,Math.PI,false));
                arcs.Add(new(new(xc,-cy),rf,Math.PI,3*Math.PI/2-taper,false));
            }
        }
        else
        {
            // The cone runs at 45° from the shank at x = 0 to the full head radius at xs; when the
            // head is taller than the cone, a cylindrical rim fills the rest and an edge line is
            // drawn at xs.
            double xs=-(hr-dr);bool chamfered=xs+hH>1e-9;
            foreach(var sg in new[]{1.0,-1.0}){Sg(xs,sg*hr,0,sg*dr);if(chamfered)Sg(-hH,sg*hr,xs,sg*hr);}
            // That edge is broken around the slot only when the slot bottom reaches beyond xs.
            bool recessVisible=p.Drive==MachineScrewDrive.Slot&&-hH+p.SlotDepth>xs+1e-9;
            if(chamfered){if(recessVisible){Sg(xs,hr,xs,s);Sg(xs,-s,xs,-hr);}else Sg(xs,hr,xs,-hr);}
            if(p.Drive==MachineScrewDrive.Slot){foreach(var sg in new[]{1.0,-1.0}){Sg(-hH,sg*hr,-hH,sg*s);Sg(-hH,sg*s,-hH+p.SlotDepth,sg*s);}Sg(-hH+p.SlotDepth,s,-hH+p.SlotDepth,-s);}
            else Sg(-hH,hr,-hH,-hr);
        }
        double Q=EndViewX(p);
        var circles=new[]{new ExampleCircle(new(Q,0),hr)};
        if(p.Drive==MachineScrewDrive.Slot)
        {
            // The slot is drawn as two 45° chords offset ±s from the centre; yout is their
            // half-length inside the head circle.
            double yout=Math.Sqrt(hr*hr-s*s);double dd=1.0/Math.Sqrt(2);
            foreach(var sg in new[]{1.0,-1.0}){double ax=Q-sg*s*dd,ay=sg*s*dd;Sg(ax-yout*dd,ay-yout*dd,ax+yout*dd,ay+yout*dd);}
        }
        else
        {
            double q=p.RecessSize/2;Sg(Q-q,0,Q+q,0);Sg(Q,-q,Q,q);
        }
        double axis=AxisOverhang(p);
        axes.Add(new(new(-hH-axis,0),new(L+axis,0),false));
        axes.Add(new(new(Q-hr-axis,0),new(Q+hr+axis,0),false));
        axes.Add(new(new(Q,-hr-axis),new(Q,hr+axis),false));
        return new(lines.ToArray(),circles,arcs.ToArray(),axes.ToArray(),null,null);
    }
}
