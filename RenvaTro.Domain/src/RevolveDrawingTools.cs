/*
 * Checks revolve drawing arguments in two ways. Validate runs its checks in a fixed order and
 * returns at the first failure, so later checks can index the first and last segments and read
 * resolved views that earlier steps secured. Parts of the work go to RevolveHoles,
 * RevolveRecesses, RevolveBoreKeys, RevolveGears, RevolveViews and RevolveEdges. RequestProblem
 * compares the arguments with the user's messages and returns the first conflict as text, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public static partial class RevolveDrawingTools
{
    public static ToolArgumentValidation Validate(RevolveDrawingArguments p)
    {
        // Every failure carries the code "invalid_revolve" and the same closing suffix.
        ToolArgumentValidation Fail(string s)=>ToolArgumentValidation.Invalid("invalid_revolve",s+"；尚未绘图。");
        // A null EndView fails here, since it matches none of the four values.
        if(p.EndView is not ("auto" or "left" or "right" or "none")) return Fail("端视方向须为auto、left、right或none");
        // Segments are not checked yet at this point, so they are read through a null-conditional.
        if(p.EndView=="none"&&(p.Segments?.Any(s=>s.Bore>0)==true||p.BoltCircle!=null||p.Gear!=null||p.Recesses is {Length:>0}||p.BoreKeyway!=null)) return Fail("有内孔、端面孔组、齿轮或端面环槽时需要端视图，endView不能为none");
        if(p.Orientation is not (null or "portrait" or "landscape")) return Fail("图纸方向须为portrait或landscape");
        if(p.Design!=null) { string problem=PartDesigns.Problem(p.Design); if(problem!=null) return Fail(problem); }
        if(p.CenterHole!=null&&!Regex.IsMatch(p.CenterHole,@"^[ABR]\d+(?:\.\d+)?/\d+(?:\.\d+)?$")) return Fail("中心孔标记须写成如 B3.15/10");
        // At most 24 segments, finite values, 0 ≤ Bore < D, each L and D at most 1e6, and total
        // length at most 1e6; the checks after this index Segments[0] and Segments[^1].
        if(p.Segments==null||p.Segments.Length is <=0 or >24||p.Segments.Any(s=>s==null||!double.IsFinite(s.L)||!double.IsFinite(s.D)||!double.IsFinite(s.Bore)||
            s.L<=0||s.D<=0||s.Bore<0||s.Bore>=s.D||s.L>1e6||s.D>1e6)||p.Segments.Sum(s=>s.L)>1e6) return Fail("分段须有有效正长度、外径和小于外径的非负内孔直径，最多24段");
        // Finds each maximal run of bored segments. A run must touch the first or the last
        // segment; bores [0,12,0] give the run 1..1, which touches neither and fails.
        for(int i=0;i<p.Segments.Length;i++)
        {
            if(p.Segments[i].Bore<=0||(i>0&&p.Segments[i-1].Bore>0)) continue;
            int j=i;while(j+1<p.Segments.Length&&p.Segments[j+1].Bore>0) j++;
            if(i>0&&j<p.Segments.Length-1) return Fail($"第{i+1}至{j+1}段的内孔两头都被实心段封住，成了加工不出的封闭空腔；不通的内腔须从零件一端开口");
        }
        if(p.Views?.AdditionalSections is {Length:>8}||p.Views?.AdditionalSections?.Any(c=>c==null)==true) return Fail("附加断面参数无效，最多8个");
        // The chamfer must be below the wall and the length of both end segments; D 40 with bore
        // 20 allows a chamfer only below 10.
        if(!double.IsFinite(p.Chamfer)||p.Chamfer<0||p.Chamfer>=Math.Min((p.Segments[0].D-p.Segments[0].Bore)/2,(p.Segments[^1].D-p.Segments[^1].Bore)/2)||
            p.Chamfer>=Math.Min(p.Segments[0].L,p.Segments[^1].L)) return Fail("端部倒角过大或无效");
        var bc=p.BoltCircle;
        if(bc!=null)
        {
            // Only the first segment's face decides whether the hole group fits.
            var seg=p.Segments[0];
            if(!double.IsFinite(bc.Pcd)||!double.IsFinite(bc.D)||bc.N<2||bc.N>48||bc.D<=0||bc.Pcd<=0) return Fail("左端轴向孔组的分布圆、孔径或孔数无效");
            double closedWidth=RevolveHoles.Width(bc);
            string label=bc.Counterbore is {} cb?"沉孔Ø"+N(cb):RevolveHoles.Thread(bc.Thread) is {} cThread?cThread.Text:"Ø"+N(bc.D);
            // The limit is the least of D−2·chamfer−Pcd, Pcd−Bore and Pcd·sin(π/N)·2. D 100, bore
            // 20, chamfer 0, Pcd 60 and N 4 give 40, 40 and about 84.9, so widths from 40 up fail.
            double max=Math.Min(Math.Min(seg.D-2*p.Chamfer-bc.Pcd,bc.Pcd-seg.Bore),bc.Pcd*Math.Sin(Math.PI/bc.N)*2);
            if(closedWidth>=max-1e-8)
            {
                var problems=new List<string>();
                if(bc.Pcd-closedWidth<=seg.Bore) problems.Add("孔内缘进入内孔");
                if(bc.Pcd+closedWidth>=seg.D-2*p.Chamfer) problems.Add("孔外缘碰到外圆或倒角");
                if(closedWidth>=bc.Pcd*Math.Sin(Math.PI/bc.N)*2) problems.Add("相邻孔相交");
                // When max is not positive, the message says there is no usable ring instead of
                // giving a bound.
                string limit=max>0?"保持该分布圆时"+(closedWidth>bc.D?"最大孔径":"孔径")+"须小于Ø"+N(max):"该分布圆上没有可用的实体环带";
                return Fail($"Ø{N(seg.D)}/Ø{N(seg.Bore)}端面放不下{bc.N}×{label}、分布圆Ø{N(bc.Pcd)}：{string.Join("、",problems)}。{limit}；也可调整分布圆及端面内外径");
            }
            // Follows the hole ring through the segments from the left. Ring 25–35: a segment with
            // D 60 (radius 30) fails, while D 40 (radius 20) lies inside the ring and ends the
            // check.
            double inner=(bc.Pcd-closedWidth)/2, outer=(bc.Pcd+closedWidth)/2; bool clear=true;
            foreach(var q in p.Segments)
            {
                if(!clear) break; double ro=q.D/2;
                if(ro<=inner) clear=false; else if(ro<=outer||q.Bore/2>=inner) return Fail("轴向孔在后续轴段碰到外圆或内孔；请调整孔组或段径");
            }
        }
        if(p.Keyways is {Length:>8}) return Fail("最多支持8个键槽");
        foreach(var (key,index) in (p.Keyways??[]).Select((k,i)=>(k,i)))
        {
            string ordinal=$"第{index+1}个键槽";
            if(key==null) return Fail(ordinal+"参数为空");
            // Segment indices are zero-based; the messages count from 1.
            if(key.Segment<0||key.Segment>=p.Segments.Length) return Fail($"{ordinal}的segment={key.Segment}无效，{p.Segments.Length}个轴段须从0编号");
            if(!double.IsFinite(key.From)||!double.IsFinite(key.L)||!double.IsFinite(key.W)||!double.IsFinite(key.Depth))
                return Fail(ordinal+"起点、总长、宽度及深度必须为有限数值");
            if(key.WidthFit is not null and not("N9" or "P9" or "JS9" or "H9"))
                return Fail(ordinal+"槽宽公差带须为 N9、P9、JS9 或 H9");
            // Both floor deviations or neither; each is finite, at most 1 in magnitude, and upper
            // ≥ lower.
            if(key.FloorUpper is null!=(key.FloorLower is null) || key.FloorUpper is {} fu && key.FloorLower is {} fl
                && (!double.IsFinite(fu) || !double.IsFinite(fl) || fu<fl || Math.Abs(fu)>1 || Math.Abs(fl)>1))
                return Fail(ordinal+"槽底尺寸（d−t1）偏差须成对给出，上偏差不小于下偏差");
            if(key.Symmetry is {} sym && (GeometricTolerance.Parse(sym,out _) is not {Kind:"symmetry",Datums.Length:>0}))
                return Fail(ordinal+"对称度须写成“对称度 0.02 A-B”，并带基准");
            if(key.SideRa!=null && RoughnessSymbol.Normalize(key.SideRa)==null
               || key.FloorRa!=null && RoughnessSymbol.Normalize(key.FloorRa)==null)
                return Fail(ordinal+"侧面和槽底粗糙度写成 Ra 3.2 的形式");
            var segment=p.Segments[key.Segment];
            // The offset of the preceding segments appears only in the message, to show how a
            // whole-part position converts.
            double offset=p.Segments.Take(key.Segment).Sum(s=>s.L);
            // From is measured from this segment's left end, with a 1e-8 allowance at the far end.
            if(key.From<0||key.L<=0||key.From+key.L>segment.L+1e-8) return Fail($"{ordinal}属于第{key.Segment+1}段（段长{N(segment.L)}mm），段内起点{N(key.From)}mm加槽总长{N(key.L)}mm={N(key.From+key.L)}mm越界或无效。from须从该段左端起算；整轴左端基准须减去前段合计{N(offset)}mm；l包含两端圆弧");
            if(key.W<=0 || key.W>=segment.D) return Fail($"{ordinal}槽宽{N(key.W)}mm须大于0且小于第{key.Segment+1}段外径Ø{N(segment.D)}");
            double radialMetal=(segment.D-segment.Bore)/2;
            if(key.Depth<=0 || key.Depth>=radialMetal) return Fail($"{ordinal}槽深{N(key.Depth)}mm须大于0且小于第{key.Segment+1}段径向壁厚{N(radialMetal)}mm（外径Ø{N(segment.D)}、内孔Ø{N(segment.Bore)}），槽不得穿透内孔");
        }
        string holeProblem=RevolveHoles.Problem(p); if(holeProblem!=null) return Fail(holeProblem);
        string recessProblem=RevolveRecesses.Problem(p); if(recessProblem!=null) return Fail(recessProblem);
        string keyProblem=RevolveBoreKeys.Problem(p); if(keyProblem!=null) return Fail(keyProblem);
        string gearProblem=RevolveGears.Problem(p); if(gearProblem!=null) return Fail(gearProblem);
        // p is replaced by the resolved arguments, so IsSection, OpenLeft and OpenRight below see
        // the resolved views.
        p=RevolveViews.Resolve(p); string viewProblem=RevolveViews.Problem(p); if(viewProblem!=null) return Fail(viewProblem);
        if(p.BoltCircle?.FirstHoleDegrees is {} bolt)
        {
            if(!double.IsFinite(bolt)||bolt<0||bolt>=360) return Fail("首孔角度须为从端视图+X逆时针计量的0至360度（不含360）");
            if(RevolveViews.IsSection(p)||p.EndView=="right") return Fail("指定轴向孔组首孔角度时，请使用轴向外形和左端视图");
        }
        if(p.Keyways!=null&&p.Keyways.Any(k=>(k.Type is not (null or "closed" or "open") || k.L<k.W || k.Type=="open" && !RevolveViews.OpenLeft(p,k) && !RevolveViews.OpenRight(p,k))))
            return Fail("键槽槽型须为closed/open，总长不得小于槽宽；开口槽必须通到零件端面");
        // Within each segment, keyways sorted by From are compared in pairs; ending exactly where
        // the next one starts is allowed.
        if(p.Keyways!=null&&p.Keyways.GroupBy(k=>k.Segment).Any(g=>g.OrderBy(k=>k.From).Zip(g.OrderBy(k=>k.From).Skip(1))
            .Any(pair=>pair.First.From+pair.First.L>pair.Second.From))) return Fail("同一段的键槽不得相交");
        if(p.Keyways!=null&&p.Keyways.Count(k=>k.Segment==0&&k.From==0)>1) return Fail("左端面只支持一个开口键槽");
        // Each hole centre sits at angle first+2πi/N on radius Pcd/2. It clashes when |x| <
        // w/2+d/2 and y+d/2 reaches below D/2−depth. With Pcd 60, first angle 90, d 10, D 100 and
        // depth 5, the hole's top is at 35, below 45, so there is no clash.
        if(p.Keyways!=null&&p.Keyways.Any(k=>k.Segment==0&&k.From==0&&p.BoltCircle is {} b
            &&Enumerable.Range(0,b.N).Any(i=>{double a=((b.FirstHoleDegrees??0)*Math.PI/180)+2*Math.PI*i/b.N,x=b.Pcd/2*Math.Cos(a),y=b.Pcd/2*Math.Sin(a);
                return Math.Abs(x)<k.W/2+b.D/2&&y+b.D/2>p.Segments[0].D/2-k.Depth;}))) return Fail("左端键槽与轴向通孔相交");
        if(string.IsNullOrWhiteSpace(p.Name)||p.Name.Length>24||p.Name.Any(char.IsControl)||p.Material is {Length:>20}||p.Material is {} material&&material.Any(char.IsControl)) return Fail("零件名称或材料文字无效");
        // Up to 8 technical notes of 64 characters and up to 6 assumptions of 160 characters, none
        // blank.
        if(p.Tech is {Length:>8}||p.Tech?.Any(t=>string.IsNullOrWhiteSpace(t)||t.Length>64||t.Any(char.IsControl))==true||p.Assumptions is {Length:>6}||
            p.Assumptions?.Any(t=>string.IsNullOrWhiteSpace(t)||t.Length>160||t.Any(char.IsControl))==true) return Fail("技术要求或假设文字无效");
        for(int i=0;i<p.Segments.Length;i++)
        {
            var seg=p.Segments[i]; string area=$"第{i+1}段";
            // Messages name the segment and its diameter so the user can find the surface.
            string problem=ToleranceProblem(seg.Fit,seg.Upper,seg.Lower,area+"外圆Ø"+N(seg.D)); if(problem!=null) return Fail(problem);
            string boreProblem=ToleranceProblem(seg.BoreFit,seg.BoreUpper,seg.BoreLower,area+"内孔Ø"+N(seg.Bore)); if(boreProblem!=null) return Fail(boreProblem);
            if(((seg.BoreFit!=null||seg.BoreUpper!=null||seg.BoreRa!=null)&&seg.Bore<=0)) return Fail(area+"没有内孔，不能标内孔公差或粗糙度");
            if(seg.Ra!=null&&RoughnessSymbol.Normalize(seg.Ra)==null) return Fail(area+"外圆粗糙度ra“"+seg.Ra+"”应写成 Ra 3.2 或 Rz 12.5");
            if(seg.BoreRa!=null&&RoughnessSymbol.Normalize(seg.BoreRa)==null) return Fail(area+"内孔粗糙度boreRa“"+seg.BoreRa+"”应写成 Ra 1.6 或 Rz 6.3");
        }
        if(p.Roughness!=null&&RoughnessSymbol.Normalize(p.Roughness)==null) return Fail("其余粗糙度写成 Ra 6.3 或 Rz 25");
        if((p.Roughness!=null||p.Segments.Any(seg=>seg.Ra!=null||seg.BoreRa!=null))&&!p.Frame) return Fail("粗糙度符号需要图框来确定摆放区域");
        // Segments that share a bore diameter must not give different non-empty bore tolerances;
        // an empty tolerance string is ignored.
        if(p.Segments.Where(seg=>seg.Bore>0).GroupBy(seg=>seg.Bore).Any(g=>g.Select(seg=>BoreTolerance(seg)).Where(t=>t!="").Distinct().Count()>1))
            return Fail("同一内孔直径只标一次尺寸，不能给出不同的内孔公差");
        string geometricProblem=GeometricProblem(p); if(geometricProblem!=null) return Fail(geometricProblem);
        if((p.Bom||p.Balloons)&&!p.Frame) return Fail("明细表和球标需要带标题栏的图框");
        if(p.Parts is {Length:>0})
        {
            if(!p.Frame) return Fail("配件示意需要图框来确定摆放区域");
            // Up to 6 part kinds and 12 pieces in all, each kind 1 to 10, each id in the built-in
            // catalog.
            if(p.Parts.Length>6||p.Parts.Any(i=>i==null||i.Count<1||i.Count>10)) return Fail("配件最多6种、每种1至10件");
            if(p.Parts.FirstOrDefault(i=>BuiltInStandardParts.Find(i.Id)==null) is {} bad) return Fail("配件编号不在标准件目录中："+bad.Id);
            if(p.Parts.Sum(i=>i.Count)>12) return Fail("配件合计不能超过12件");
        }
        if((p.Paper!=null&&!new[]{"A4","A3","A2","A1","A0"}.Contains(p.Paper))||(p.Scale is {} scale&&!DrawingScale.Valid(scale))||
            p.Origin is {} origin&&(!origin.IsFinite||Math.Abs(origin.X)>1e8||Math.Abs(origin.Y)>1e8))
            return Fail("图幅、比例或图纸原点无效");
        if(p.Title is {Count:>0})
        {
            if(!p.Frame) return Fail("填写标题栏须启用图框");
            // Normalize is called only for its exception; its ArgumentException message becomes
            // the failure text.
            try{ParametricPartTitle.Normalize(p.Title,p.Name,"回转零件");}
            catch(ArgumentException exception){return Fail(exception.Message);}
        }
        string edgeProblem=RevolveEdges.Problem(p); if(edgeProblem!=null) return Fail(edgeProblem);
        return ToolArgumentValidation.Validated();
    }

    public static string? RequestProblem(RevolveDrawingArguments p, IReadOnlyList<PlanningMessage> messages)
    {
        // The four request checks run first, and the first non-null result is returned.
        string? requestProblem=ViewRequestProblem(p,messages);if(requestProblem!=null)return requestProblem;
        string? sheetProblem=SheetListProblem(p,messages);if(sheetProblem!=null)return sheetProblem;
        string? surfaceRequestProblem=SurfaceProblem(p,messages);if(surfaceRequestProblem!=null)return surfaceRequestProblem;
        string? holeRequestProblem=HoleRequestProblem(p,messages);if(holeRequestProblem!=null)return holeRequestProblem;
        // User messages are joined with "；" so the patterns see all user text at once.
        string text=string.Join("；",messages.Where(m=>m.Role=="user").Select(m=>m.Content));
        string? requestedDimensions=ParametricDimensionIntent.ReadRevolve(messages).Problem(p);
        if(requestedDimensions!=null)return requestedDimensions;
        // A match that runs past 100 ms throws RegexMatchTimeoutException instead of returning no
        // match.
        var timeout=TimeSpan.FromMilliseconds(100);
        if(Regex.Match(text,@"(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)",RegexOptions.CultureInvariant,timeout).Success
            &&Regex.IsMatch(text,"轴套|衬套|套筒",RegexOptions.CultureInvariant,timeout))
        {
            // The triple is read as outer diameter, bore, length. "轴套 40×25×60" requires D 40,
            // Bore 25 and L 60 within 1e-7, and only single-segment drafts are compared.
            var triple=Regex.Match(text,@"(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)",RegexOptions.CultureInvariant,timeout);
            if(triple.Success&&p.Segments.Length==1)
            {
                double[] values=Enumerable.Range(1,3).Select(i=>ParseNumber(triple.Groups[i].Value)).ToArray();
                if(Math.Abs(p.Segments[0].D-values[0])>1e-7||Math.Abs(p.Segments[0].Bore-values[1])>1e-7||Math.Abs(p.Segments[0].L-values[2])>1e-7)
                    return "套筒外径、内径或长度与用户明确值不一致";
            }
        }
        // Null means the request shows no conflict.
        return null;
    }
}
