/*
 * Finds a sheet, orientation and scale on which the side view, top view and flat pattern of a bent
 * plate all fit, and returns the finished geometry for that choice. Layout validates the input and
 * builds the numbered note lines. It then tries each candidate scale, each sheet and orientation,
 * and each flat-pattern placement in turn. For every candidate it runs Build at the default origin
 * to measure the total bounds, checks them against the frame's inner area above the note block,
 * and centers them there. It returns the first candidate that also clears the keep-out areas,
 * rebuilding it at the final offset. Build is a pure function of its arguments, so the measuring
 * pass and the final pass differ only by that offset.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static class BendLayouts
{
    /// <summary>
    /// Keeps the user's name unless it is empty or equals the literal 钣金件; in those cases the name
    /// comes from BendDrawingTools.ShapeName.
    /// </summary>
    public static string DrawingTitle(BendDrawingArguments p)
    {
        string name = p.Name;
        if (!string.IsNullOrEmpty(name) && name != "钣金件") return name;
        return BendDrawingTools.ShapeName(p);
    }
    /// <summary>
    /// Uses the user's lines, or one default line when Tech is null, and appends two fixed lines on
    /// thickness, radius and flat length. Everything is then renumbered from 1. Numbers are added
    /// before wrapping, so only the first piece of a long line carries a number. Thickness and
    /// InnerRadius must already be set, because the null-forgiving Value accesses throw otherwise;
    /// Layout calls this only after Validate.
    /// </summary>
    public static string[] TechnicalLines(BendDrawingArguments p)

    {
        var tech = p.Tech ?? new[] { "去毛刺，锐边倒钝" };
        var fixedLines = new[]
        {
            $"板厚 t={BendDrawingTools.Fmt(p.Thickness!.Value)}，未注折弯内半径 R={BendDrawingTools.Fmt(p.InnerRadius!.Value)}，折弯角 90°",
            $"展开长 {BendDrawingTools.FlatLength(p):0.#}，按 K={BendDrawingTools.Fmt(BendDrawingTools.K)} 计算，仅供参考"
        };
        // Strips any numbering the user typed, such as "2." or "3）", together with the whitespace
        // around it, so that renumbering does not double it. Example: a single user line gives "1.
        // …", and the fixed lines become 2 and 3.
        return tech.Select(line => Regex.Replace(line, "^\\s*\\d+\\s*[.、．)）]\\s*", ""))
            .Concat(fixedLines).ToArray()
            .SelectMany((line, i) => Wrap($"{i + 1}. {line}", 35)).ToArray();
    }
    /// <summary>
    /// Cuts by character count, not at word boundaries: an 80-character line yields pieces of 35,
    /// 35 and 10.
    /// </summary>
    static IEnumerable<string> Wrap(string text, int width) { for (int i=0;i<text.Length;i+=width) yield return text.Substring(i, Math.Min(width, text.Length-i)); }

    // Height of the note block: (lines + 1 title) × 6 plus a 6 title gap.
    static double TechnicalHeight(string[] lines) => (lines.Length + 1) * 6 + 6;

    /// <summary>
    /// Candidates are tried in this order: scale, then sheet, then orientation, then beside before
    /// below. An earlier scale on any sheet is therefore always preferred over a later scale on a
    /// smaller sheet.
    /// </summary>
    public static BendLayout Layout(BendDrawingArguments input)
    {
        // Validate returns the normalized arguments as p, and all later steps read p rather than
        // input.
        var v=BendDrawingTools.Validate(input,out var p); if(!v.Valid) throw new ArgumentException(v.Message);
        var lines = TechnicalLines(p); var noteH = TechnicalHeight(lines);
        var probe = new FrameOptions("A4","portrait",1,default,true,true,true,true,false);
        // Without a fixed scale, DrawingScale.Auto receives a probe that builds the layout on an
        // A4 portrait frame with the flat pattern beside. The probe returns the bounds divided by
        // the scale, which is the layout's size on paper. Scales above 1000 are dropped.
        double[] s = p.Scale is { } fixedScale ? new[] { fixedScale } : DrawingScale.Auto(scale => { var b=Build(p,probe with{Scale=scale},scale,default,lines,true).Bounds; return ((b.Right-b.Left)/scale,(b.Top-b.Bottom)/scale); }).Where(x=>x<=1000).ToArray();
        foreach (var cs in s)
        {
            // This check also covers a user-fixed scale, which is never validated earlier in this
            // method.
            if (!double.IsFinite(cs)||cs<=0) throw new ArgumentException("比例应为正数");
            // A fixed Paper or Orientation restricts the search to that value; otherwise A4, A3
            // and A2 are tried in that order, with the orientations FrameTools.AutoOrientations
            // gives for each sheet.
            foreach (var f in (p.Paper is { } onlySheet ? new[] { onlySheet } : new[] { "A4", "A3", "A2" }).SelectMany(sheet=>{var onlyOrientation=p.Orientation;return (onlyOrientation is null?FrameTools.AutoOrientations(sheet):new[]{onlyOrientation}).Select(orientation=>new FrameOptions(sheet,orientation,cs,p.Origin.GetValueOrDefault(),true,true,true,true,false));}))

            {
                foreach (var beside in new[] { true, false })
                {
                // The usable area is the frame's inner rectangle inset by 6 paper millimetres on
                // each side, converted to drawing units by the scale and shifted by the frame
                // origin.
                var fl = FrameTools.Layout(f); var frameRef = f.Origin;
                var preview = Build(p,f,cs,default,lines,beside); var b = preview.Bounds;
                var realLeft = frameRef.X + (fl.InnerFirst.X + 6) * cs;
                var realRight = frameRef.X + (fl.InnerOpposite.X - 6) * cs;
                // The area's floor is the top of the technical-note block plus a 6 mm gap, so the
                // views never overlap the notes.
                var noteBottom = TechnicalNoteLayout.ViewsFloor(f, cs, noteH, 0, TechnicalNoteLayout.EstimateWidth(lines)) + 6 * cs;
                var realTop = frameRef.Y + (fl.InnerOpposite.Y - 6) * cs;
                if (b.Right - b.Left<=realRight-realLeft && b.Top - b.Bottom<=realTop-noteBottom)
                {
                    // This offset centers the preview in the usable area. Example: area 0..100 and
                    // preview 10..50 give X = (0+100-10-50)/2 = 20, which moves the preview to
                    // 30..70.
                    var contentCenter=new CadPoint((realLeft+realRight-b.Left-b.Right)/2,(noteBottom+realTop-b.Bottom-b.Top)/2);
                    var fit=CompositeLayout.ClearOfKeepOuts(f,new LayoutBox(b.Left+contentCenter.X,b.Bottom+contentCenter.Y,b.Right+contentCenter.X,b.Top+contentCenter.Y),contentCenter,noteBottom,null);
                    // ClearOfKeepOuts returns an offset or null; null moves on to the next
                    // candidate instead of failing.
                    if(fit is { } at)
                        return Build(p,f,cs,at,lines,beside);
                }
                }
            }
        }
        // Reached only when no combination of scale, sheet, orientation and placement fits.
        throw new ArgumentException("指定图幅和比例放不下折弯件三个视图、尺寸及技术要求，请加大图幅或采用更大的1:N比例");
    }
    /// <summary>
    /// Model geometry comes from BendGeometry in real units, while every annotation offset is
    /// multiplied by s so that it keeps a constant size on paper. Only the section is shifted by
    /// at; everything else is placed relative to the section's bounds, so it follows the shift.
    /// Each entry added to linear is paired with an entry in labels, where null means the measured
    /// value is shown as is.
    /// </summary>
    static BendLayout Build(BendDrawingArguments p, FrameOptions frame, double s, CadPoint at, string[] lines, bool beside)
    {
        if (!p.Width.HasValue || !p.Thickness.HasValue) throw new ArgumentException("钣金件宽度和厚度不能为空");
        double width = p.Width.Value, metalT = p.Thickness.Value;
        var section = BendGeometry.Section(p, at); var b = section.Bounds;
        var linear = new List<PlateLinearNote>(); var labels = new List<string>();
        var holes = BendGeometry.Holes(p,section); var circles = new List<BendCircle>(); var hidden = new List<PlateEdge>();
        var centers = new List<PlateEdge>();
        // The cross extends 3 paper millimetres beyond the hole's edge on both axes.
        void AddHoleCenterCross(List<PlateEdge> into, CadPoint center, double radius)
        {
            double arm = radius + 3*s;
            into.Add(new PlateEdge(new CadPoint(center.X-arm,center.Y),new CadPoint(center.X+arm,center.Y)));
            into.Add(new PlateEdge(new CadPoint(center.X,center.Y-arm),new CadPoint(center.X,center.Y+arm)));
        }
        // In the side view a hole appears as two lines through the plate thickness at plus and
        // minus its radius along the leg. A centerline through the hole center extends 3 mm past
        // both faces.
        foreach (var h in holes)
        {
            double hr = h.Hole.D/2;
            foreach (double q in new[] { -1.0, 1.0 })
            {
                CadPoint c = Move(h.Center, h.Along, q*hr);
                hidden.Add(new PlateEdge(Move(c, h.Normal, metalT/2), Move(c, h.Normal, -metalT/2)));
            }
            centers.Add(new PlateEdge(Move(h.Center, h.Normal, metalT/2+3*s), Move(h.Center, h.Normal, -metalT/2-3*s)));
        }
        var sideLines = new Dictionary<Side, List<(CadPoint First, CadPoint Second, double Position)>>{
            [Side.Bottom]=new(), [Side.Top]=new(), [Side.Left]=new(), [Side.Right]=new()};
        double cx = (b.Left+b.Right)/2, cy = (b.Bottom+b.Top)/2;
        for (int k=0;k<section.Legs.Length;k++)
        {
            var leg=section.Legs[k];
                // Legs whose Quarter is even run horizontally. The leg's midpoint relative to the
                // section's center decides which side its dimension goes on, and a midpoint
                // exactly on the center falls to Bottom or Left.
                bool horizontal=leg.Quarter%2==0; var mid=new CadPoint((leg.MidStart.X+leg.MidEnd.X)/2,(leg.MidStart.Y+leg.MidEnd.Y)/2);
                Side side = horizontal ? (mid.Y > cy + 1e-9 ? Side.Top : Side.Bottom) : (mid.X > cx + 1e-9 ? Side.Right : Side.Left);
                // Picks whichever of two points lies further out on the chosen side, so the
                // dimension measures the outer face.
                CadPoint Pick(CadPoint a, CadPoint c) => side == Side.Bottom ? (a.Y <= c.Y ? a : c) : side == Side.Top ? (a.Y >= c.Y ? a : c) : side == Side.Left ? (a.X <= c.X ? a : c) : (a.X >= c.X ? a : c);
                // The first leg is measured from the start cap and the last leg to the end cap;
                // ends between legs come from the outer arcs of the neighbouring bends. Position
                // carries the leg's length and is later used for ordering.
                var near = k == 0 ? Pick(section.StartCap.Start, section.StartCap.End) : OuterFacePoint(section, k-1, true);
                var far = k == section.Legs.Length-1 ? Pick(section.EndCap.Start, section.EndCap.End) : OuterFacePoint(section, k, false);
                sideLines[side].Add((near,far,p.Legs[k]));
        }

        // One gap-line-datum chain per side of the plate, placed just outside it.
        {
            // The thickness dimension at the start cap goes on the side the first leg points
            // toward.
            var m = BendGeometry.Dir(section.Legs[0].Quarter); const double unit = 8;
            var startSide = m.X > .5 ? Side.Right : m.X < -.5 ? Side.Left : m.Y > .5 ? Side.Top : Side.Bottom;
            sideLines[startSide].Add((section.StartCap.Start, section.StartCap.End, metalT));
            foreach (var (side, chain) in sideLines)
            {
                int n = 0;
                // Shorter dimensions sit closest to the part, at 10 mm and then in 8 mm steps.
                // Example: positions 3 and 50 land at 10·s and 18·s.
                foreach (var end in chain.OrderBy(x => x.Position))
                {
                    double fit = (10 + unit * n++) * s;
                    var (place, orientation) = side switch {
                        Side.Bottom => (new CadPoint((end.First.X + end.Second.X) / 2, b.Bottom - fit), "horizontal"),
                        Side.Top => (new CadPoint((end.First.X + end.Second.X) / 2, b.Top + fit), "horizontal"),
                        Side.Left => (new CadPoint(b.Left - fit, (end.First.Y + end.Second.Y) / 2), "vertical"),
                        _ => (new CadPoint(b.Right + fit, (end.First.Y + end.Second.Y) / 2), "vertical")
                    };
                    linear.Add(new PlateLinearNote(end.First, end.Second, place, orientation));
                    labels.Add(null);
                }
            }
        }
        var levels = sideLines.ToDictionary(x => x.Key, x => x.Value.Count);
        // Gives the space a side's chain takes up: 2 entries give (10+8+5)·s = 23·s, and an empty
        // side gives 0.
        double Pad(Side side) => levels[side] != 0 ? (10 + 8 * (levels[side] - 1) + 5) * s : 0;
        // Only the first bend gets a radius note, which assumes at least two legs. The leader
        // points along the normalized difference of the two leg directions, 8 mm beyond the outer
        // radius.
        var bend=section.Bends[0]; var u=BendGeometry.Dir(section.Legs[0].Quarter); var w=BendGeometry.Dir(section.Legs[1].Quarter);
        var t=new CadPoint((u.X-w.X)/Math.Sqrt(2),(u.Y-w.Y)/Math.Sqrt(2)); var radial=bend.Outer.Radius+8*s;
        var rounds = new[] { new PlateRoundNote(bend.Center, bend.Inner.Radius, new(bend.Center.X+t.X*radial,bend.Center.Y+t.Y*radial), false, "<>") };
        var innerBounds=new PlateBounds(b.Left-Pad(Side.Left)-1*s,b.Bottom-Pad(Side.Bottom)-1*s,b.Right+Pad(Side.Right)+1*s,b.Top+Pad(Side.Top)+1*s);
        innerBounds=Grow(innerBounds,rounds[0].Position,6*s);
        // The top view sits one clear row below the enlarged inner bound, so it
        // can never run into the side view or its dimensions.
        var topTop=innerBounds.Bottom-6*s; var (topVisible, topHidden) = BendGeometry.TopView(section,topTop,width);
        var thick=topVisible.ToList(); var thin=topHidden.ToList();
        // Circles appear in the top view only for holes on horizontal legs. A hole whose leg
        // reaches the section's top at that X is drawn on 1轮廓实线层 with a center cross; otherwise it
        // goes on 4虚线层 with no cross.
        foreach (var h in holes.Where(h => section.Legs[h.Leg].Quarter%2==0))
        {
            var leg=section.Legs[h.Leg];
            bool outward = Math.Max(leg.Left.Start.Y, leg.Right.Start.Y) >= BendGeometry.TopAt(section,h.Center.X)-1e-6;
            foreach (double y in h.Across)
            {
                // Across offsets are measured downward from the top view's upper edge, topTop.
                var c=new CadPoint(h.Center.X, topTop-y);
                circles.Add(new BendCircle(c,h.Hole.D/2,outward?"1轮廓实线层":"4虚线层"));
                if(outward) AddHoleCenterCross(centers,c,h.Hole.D/2);
            }
        }
        // The width dimension sits 10 mm left of the top view, which is why the top view's bounds
        // reserve 17 mm on that side.
        linear.Add(new PlateLinearNote(new CadPoint(b.Left,topTop-width),new CadPoint(b.Left,topTop),new CadPoint(b.Left-10*s,topTop-width/2),"vertical"));
        labels.Add(null);
        var top=new PlateBounds(b.Left-17*s,topTop-width-4*s,b.Right+4*s,topTop);
        var content=Union(innerBounds,top); var flatLength=BendDrawingTools.FlatLength(p);
        // bendChain is the height the stacked bend-line dimensions need above the flat pattern.
        var bendLines=BendGeometry.BendLines(p); var bendChain=(10+8*(bendLines.Length-1)+5)*s;
        double flatX; double flatY;
        if (beside)
        {
            // Beside mode: the flat pattern goes to the right of the whole layout,
            // level with the bottom of the top view.
            flatX = content.Right + 14*s; flatY = topTop - width;
        }
        else
        {
            // Default mode: the flat pattern goes below the top view, leaving room
            // for the bend-line chain above it.
            flatX = b.Left - 17*s; flatY = top.Bottom-4*s-bendChain-7*s-width;
        }
        // The flat pattern is a flatLength by width rectangle whose lower-left corner is at flatX,
        // flatY.
        var flatBounds=new PlateBounds(flatX,flatY,flatX+flatLength,flatY+width);
        thick.AddRange(new[]{
            new PlateEdge(new(flatBounds.Left,flatBounds.Bottom),new(flatBounds.Right,flatBounds.Bottom)),
            new PlateEdge(new(flatBounds.Right,flatBounds.Bottom),new(flatBounds.Right,flatBounds.Top)),
            new PlateEdge(new(flatBounds.Right,flatBounds.Top),new(flatBounds.Left,flatBounds.Top)),
            new PlateEdge(new(flatBounds.Left,flatBounds.Top),new(flatBounds.Left,flatBounds.Bottom))
        });
        var turns=BendGeometry.Turns(p);
        for (int k=0;k<bendLines.Length;k++)
        {
            // Each bend line is dimensioned from the flat pattern's left edge, stacked above its
            // top edge at 10+8k mm. The sign of Turns chooses the up-fold or down-fold label.
            double x=flatX+bendLines[k]; thick.Add(new PlateEdge(new(x,flatBounds.Bottom),new(x,flatBounds.Top)));
            linear.Add(new PlateLinearNote(new(flatBounds.Left,flatBounds.Top),new(x,flatBounds.Top),new((flatBounds.Left+x)/2,flatBounds.Top+(10+8*k)*s),"horizontal"));
            labels.Add("<> " + (turns[k] > 0 ? "上折" : "下折") + "90°");
        }
        // The overall length goes 10 mm below the flat pattern and the width 10 mm to its right,
        // so the hole chains start one step further out.
        var flatDim=new[]{
            new PlateLinearNote(new(flatBounds.Left,flatBounds.Bottom),new(flatBounds.Right,flatBounds.Bottom),new((flatBounds.Left+flatBounds.Right)/2,flatBounds.Bottom-10*s),"horizontal"),
            new PlateLinearNote(new(flatBounds.Right,flatBounds.Bottom),new(flatBounds.Right,flatBounds.Top),new(flatBounds.Right+10*s,(flatBounds.Bottom+flatBounds.Top)/2),"vertical")
        };
        linear.AddRange(flatDim); labels.AddRange(new string[] { null, null });
        var roundNotes = rounds.ToList(); var xs=new List<double>(); var ys=new List<double>();
        // Only the first point drawn for each hole gets a diameter note. It carries the count
        // N×Rows when that exceeds 1 (N=2 and Rows=2 give "4×<>"), with the leader at 45°.
        foreach (var h in holes)
        {
            bool needsRound = h.Row==0;
            foreach (double y in h.Across)
            {
                var c=new CadPoint(flatX+h.FlatX,flatY+y);
                circles.Add(new BendCircle(c,h.Hole.D/2,"1轮廓实线层"));
                AddHoleCenterCross(centers,c,h.Hole.D/2);
                if(needsRound)
                {
                    double roundR=h.Hole.D/2+6*s;
                    roundNotes.Add(new PlateRoundNote(c,h.Hole.D/2,new(c.X+roundR*.7071,c.Y+roundR*.7071),true,h.Hole.N*h.Hole.Rows>1?$"{h.Hole.N*h.Hole.Rows}×<>":"<>"));
                    needsRound=false;
                }
                // Positions within 1e-6 are merged, so holes in line share one dimension.
                if(!xs.Any(v=>Math.Abs(v-h.FlatX)<1e-6)) xs.Add(h.FlatX);
                if(!ys.Any(v=>Math.Abs(v-y)<1e-6)) ys.Add(y);
            }
        }
        // The hole X dimensions run from the lower-left corner and stack downward from 18 mm,
        // below the overall-length dimension.
        int o=1;
        foreach (double x in xs.OrderBy(v=>v))
        {
            var h = holes.First(hole=>Math.Abs(hole.FlatX-x)<1e-6);
            var n = new CadPoint(flatX+x,flatY+h.Across[0]);
            linear.Add(new PlateLinearNote(new(flatBounds.Left,flatBounds.Bottom),n,new((flatBounds.Left+n.X)/2,flatBounds.Bottom-(10+8*o++)*s),"horizontal"));
            labels.Add(null);
        }
        // With no holes, o stays at 1 and the chain height is 15·s.
        double xChainHeight=(10+8*(o-1)+5)*s; o=1;
        // The hole Y dimensions run from the lower-right corner and stack rightward from 18 mm.
        foreach (double y in ys.OrderBy(v=>v))
        {
            var h=holes.First(hole=>hole.Across.Any(v=>Math.Abs(v-y)<1e-6));
            var n = new CadPoint(flatX+h.FlatX,flatY+y);
            linear.Add(new PlateLinearNote(new(flatBounds.Right,flatBounds.Bottom),n,new(flatBounds.Right+(10+8*o++)*s,(flatBounds.Bottom+n.Y)/2),"vertical"));
            labels.Add(null);
        }
        double yChainWidth=(10+8*(o-1)+6)*s;
        var flatLabel=new CadPoint((flatBounds.Left+flatBounds.Right)/2,flatBounds.Top+bendChain+1*s);
        // Encloses the flat pattern with its chains on every side, with at least 14 mm below it.
        var flatArea=new PlateBounds(flatBounds.Left-4*s,flatBounds.Bottom-Math.Max(14*s,xChainHeight),flatBounds.Right+yChainWidth,flatLabel.Y+6*s);
        foreach (var r in roundNotes) flatArea=Grow(flatArea,r.Position,8*s);
        // These bounds are what Layout measures and fits against the frame.
        var bounds=Union(content,flatArea);
        // The note block's anchor depends only on the frame, the scale and the note height, not on
        // the views.
        var noteOrigin=TechnicalNoteLayout.Top(frame,s,TechnicalHeight(lines));
        return new BendLayout(frame,s,p,section,thick.ToArray(),thin.ToArray(),
            linear.ToArray(),labels.ToArray(),roundNotes.ToArray(),bounds,flatLabel,noteOrigin,
            lines,DrawingTitle(p),flatLength,flatBounds,circles.ToArray(),hidden.ToArray(),centers.ToArray());
    }
    /// <summary>
    /// Returns the end of the bend's outer arc that coincides with an endpoint of the target leg's
    /// Left or Right edge. The target is Legs[bend] when beforeLeg is true and Legs[bend+1]
    /// otherwise; the default value is returned if neither end matches.
    /// </summary>
    static CadPoint OuterFacePoint(BendSection s, int bend, bool beforeLeg)
    {
        PlateEdge outer=s.Bends[bend].Outer; BendLeg leg=s.Legs[bend]; BendLeg target=beforeLeg ? leg : s.Legs[bend+1];
        return new[]{outer.Start,outer.End}.FirstOrDefault(pt => OnLine(target.Left,pt)||OnLine(target.Right,pt));
    }
    /// <summary>
    /// Only the edge's two endpoints are compared, each within 1e-6; points in between do not
    /// count.
    /// </summary>
    static bool OnLine(PlateEdge e, CadPoint p) => (Math.Abs(e.Start.X-p.X)<1e-6 && Math.Abs(e.Start.Y-p.Y)<1e-6) || (Math.Abs(e.End.X-p.X)<1e-6 && Math.Abs(e.End.Y-p.Y)<1e-6);
    static PlateBounds Union(PlateBounds a, PlateBounds b) => new(Math.Min(a.Left,b.Left),Math.Min(a.Bottom,b.Bottom),Math.Max(a.Right,b.Right),Math.Max(a.Top,b.Top));
    // Union with a margin box around a point.
    static PlateBounds Grow(PlateBounds a, CadPoint p, double pad) => new(Math.Min(a.Left,p.X-pad),Math.Min(a.Bottom,p.Y-pad),Math.Max(a.Right,p.X+pad),Math.Max(a.Top,p.Y+pad));
    /// <summary>
    /// Moves o by k along d, so k is a distance when d has unit length. Example: o=(0,0), d=(1,0),
    /// k=5 gives (5,0).
    /// </summary>
    internal static CadPoint Move(CadPoint o, CadPoint d, double k) => new(o.X+d.X*k,o.Y+d.Y*k);

    private enum Side { Bottom, Top, Left, Right }
}
