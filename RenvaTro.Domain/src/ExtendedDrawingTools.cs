/*
 * Turns a tool id and its JSON payload into a typed drawing-argument record and checks it,
 * reporting every failure as a coded ToolArgumentValidation rather than an exception. Decode picks
 * the record type from the id, deserializes with the shared GeometryArguments.Options, and then
 * hands the record to Validate. Validate runs checks for each tool, some of which borrow the line,
 * circle and polyline validators by passing them equivalent geometry. It ends with the shared
 * layer and purpose check. ValidateBoundary serves hatches and tests the polygon's size, crossings
 * and area.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

public static class ExtendedDrawingTools
{
    /// <summary>
    /// Registry of accepted ids; Contains matches them exactly and is case-sensitive.
    /// </summary>
    public static IReadOnlyList<(string Id, string DisplayName)> Definitions { get; } =
    [
        ("draw.point","点"),("draw.xline","构造线"),("draw.ellipse","椭圆"),("draw.spline","样条曲线"),
        ("draw.donut","圆环"),("draw.hatch","填充"),("draw.text","单行文字"),("draw.mtext","多行文字"),
        ("draw.parallel","平行线"),("draw.perpendicular","垂直线"),("draw.offset","偏移")
    ];
    public static bool Contains(string id)=>Definitions.Any(item=>item.Id==id);
    /// <summary>
    /// Serializing with the runtime type keeps the derived record's own properties, not only those
    /// declared on DrawingArguments.
    /// </summary>
    public static JsonElement Encode(DrawingArguments arguments)=>JsonSerializer.SerializeToElement(arguments, arguments.GetType(), GeometryArguments.Options);
    public static ToolArgumentValidation Decode(string id, JsonElement? payload, out DrawingArguments? arguments)
    {
        // arguments is cleared first so the out value is null on every failure path; an unknown id
        // is reported before a missing payload.
        arguments=null; if(!Contains(id)) return Invalid("tool_not_registered","未知绘图工具。"); if(payload is null) return Invalid("missing_arguments","缺少绘图参数。");
        try
        {
            Type type;
            switch(id)
            {
                case "draw.point": type=typeof(PointArguments); break;
                case "draw.xline": type=typeof(XlineArguments); break;
                case "draw.ellipse": type=typeof(EllipseArguments); break;
                case "draw.spline": type=typeof(SplineArguments); break;
                case "draw.donut": type=typeof(DonutArguments); break;
                case "draw.hatch": type=typeof(HatchArguments); break;
                // Text and multiline text share one record; only Validate tells them apart, by
                // whether line breaks are allowed.
                case "draw.mtext": case "draw.text": type=typeof(TextArguments); break;
                case "draw.parallel": case "draw.perpendicular": type=typeof(RelationArguments); break;
                case "draw.offset": type=typeof(OffsetArguments); break;
                // Only reached if Definitions gains an id without a case here; the
                // InvalidOperationException escapes because only JsonException is caught.
                default: throw new InvalidOperationException();
            }
            // A JSON null literal yields a null record, which Validate reports as
            // missing_arguments.
            arguments=(DrawingArguments?)JsonSerializer.Deserialize(payload.Value,type,GeometryArguments.Options);
        }
        catch(JsonException){ return Invalid("invalid_arguments","参数缺失、类型错误或包含未知字段。"); }
        return Validate(id,arguments);
    }
    private static ToolArgumentValidation Invalid(string code,string message)=>ToolArgumentValidation.Invalid(code,message);
    /// <summary>
    /// Rejects NaN, infinities, zero and negatives.
    /// </summary>
    private static bool Positive(double value)=>double.IsFinite(value)&&value>0;
    /// <summary>
    /// Half-open range: 359.9 passes, 360 fails.
    /// </summary>
    private static bool Angle(double value)=>double.IsFinite(value)&&value>=0&&value<360;
    /// <summary>
    /// Accepts 1 to 16 hex digits with no prefix, nonzero and within long range: "1A" gives 26, "0"
    /// fails, and sixteen F digits parse as ulong but exceed long.MaxValue.
    /// </summary>
    public static bool ValidHandle(string handle)=>!string.IsNullOrEmpty(handle)&&handle.Length<=16&&
        ulong.TryParse(handle,System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out var value)&&value>0&&value<=long.MaxValue;
    public static ToolArgumentValidation Validate(string id, DrawingArguments? arguments)
    {
        // Public so typed arguments can be checked directly, which is why each case also checks
        // that the record type matches the id.
        if(arguments is null) return Invalid("missing_arguments","缺少绘图参数。"); ToolArgumentValidation result;
        switch(id)
        {
            case "draw.point": result=arguments is PointArguments point ? (point.Position.IsFinite?ToolArgumentValidation.Validated():Invalid("invalid_coordinate","位置必须为有限坐标。")):Invalid("invalid_arguments","工具与参数类型不一致。"); break;
            // The construction line's two defining points go through the line-segment rules.
            case "draw.xline":result=arguments is XlineArguments xline ? DrawLineTool.Validate(new DrawLineArguments(xline.First,xline.Through)):Invalid("invalid_arguments","工具与参数类型不一致。");break;
            case "draw.ellipse":
                // Axes are full lengths: major 10 with minor 0.000005 gives ratio 5e-7 and fails.
                // The centre is then checked as a circle of radius major/2, here 5.
                result=arguments is not EllipseArguments e?Invalid("invalid_arguments","工具与参数类型不一致。")
                    :(!Positive(e.MajorDiameter)||!Positive(e.MinorDiameter)||e.MinorDiameter>e.MajorDiameter||e.MinorDiameter/e.MajorDiameter<.000001||e.MajorDiameter<=.000002)?Invalid("invalid_axes","长短轴为完整长度，长轴≥短轴>0，比例不能小于 0.000001。")
                    :!Angle(e.RotationDegrees)?Invalid("invalid_angle","旋转角范围为 0≤角度<360°。"):DrawCircleTool.Validate(new DrawCircleArguments(e.Center,e.MajorDiameter/2));break;
            // A null array fails here, before the polyline validator sees it.
            case "draw.spline":result=arguments is not SplineArguments s?Invalid("invalid_arguments","工具与参数类型不一致。")
                :s.Points is null||s.Points.Length<(s.Closed?4:3)?Invalid("invalid_point_count","开口拟合样条至少 3 点，闭合至少 4 点。")
                :DrawPolylineTool.Validate(new DrawPolylineArguments(s.Points,s.Closed));break;
            // Inner diameter 0 is allowed, but inner equal to outer (4 and 4) fails; the centre is
            // checked with the outer radius.
            case "draw.donut":result=arguments is not DonutArguments d?Invalid("invalid_arguments","工具与参数类型不一致。")
                :!double.IsFinite(d.InnerDiameter)||d.InnerDiameter<0||!Positive(d.OuterDiameter)||d.InnerDiameter>=d.OuterDiameter?Invalid("invalid_diameters","外径须大于内径，内径可为零。")
                :DrawCircleTool.Validate(new DrawCircleArguments(d.Center,d.OuterDiameter/2));break;
            // The pattern and scale are only checked once the boundary passes, so boundary errors
            // take priority.
            case "draw.hatch":if(arguments is not HatchArguments h){result=Invalid("invalid_arguments","工具与参数类型不一致。");break;}result=ValidateBoundary(h.Boundary);
                if(result.Valid&&(!Positive(h.Scale)||string.IsNullOrWhiteSpace(h.Pattern)||h.Pattern.Length>80||h.Pattern.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_')))result=Invalid("invalid_pattern","图案须为本机预定义图案名称，比例须大于零。");break;
            // Checks run in order: position, content, single-line breaks, size, then layer.
            // Control characters other than \n and \r fail for both tools. Purpose must be exactly
            // "text", and Layer may be null or the one named layer.
            case "draw.text": case "draw.mtext":result=arguments is not TextArguments text?Invalid("invalid_arguments","工具与参数类型不一致。")
                :!text.Position.IsFinite?Invalid("invalid_coordinate","文字位置须为有限坐标。")
                :string.IsNullOrWhiteSpace(text.Content)||text.Content.Length>4096||text.Content.Any(c=>char.IsControl(c)&&c is not ('\n'or'\r'))?Invalid("invalid_text","文字不可为空，最多 4096 字符；单行文字不接受换行。")
                :(id=="draw.text"&&text.Content.Any(c=>c is '\n'or '\r'))?Invalid("invalid_text","文字不可为空，最多 4096 字符；单行文字不接受换行。")
                :(!Positive(text.Height)||!Angle(text.RotationDegrees))?Invalid("invalid_text_size","字高须大于零，旋转角范围为 0≤角度<360°。")
                :(text.Purpose!="text"||(text.Layer is not null&&text.Layer!="6文字层"))?Invalid("text_layer_required","文字必须使用文字用途及 6文字层。")
                :ToolArgumentValidation.Validated();break;
            case "draw.parallel": case "draw.perpendicular":
                if(arguments is not RelationArguments r){result=Invalid("invalid_arguments","工具与参数类型不一致。");break;}
                // The reference is either a valid handle with no endpoints, or both endpoints,
                // which must form a valid line; a lone endpoint fails. With neither a handle nor
                // endpoints, this step passes.
                result=(r.ReferenceHandle is not null&&(!ValidHandle(r.ReferenceHandle)||r.ReferenceStart is not null||r.ReferenceEnd is not null))?Invalid("invalid_reference","请提供一个有效参考线句柄，或一对参考端点，不能混用。")
                :(r.ReferenceHandle is null&&(r.ReferenceStart is null)!=(r.ReferenceEnd is null))?Invalid("reference_required","请明确参考线句柄或两端点，不能猜测参考线。")
                :(r.ReferenceHandle is null&&r.ReferenceStart is not null)?DrawLineTool.Validate(new DrawLineArguments(r.ReferenceStart!.Value,r.ReferenceEnd!.Value)):ToolArgumentValidation.Validated();
                if(result.Valid&&r.Side is not ("left" or "right" or "both"))result=Invalid("invalid_side","侧只能是 left、right 或 both。");
                // Parallel lines require a positive Distance; Length and Foot are optional for
                // perpendiculars but must be positive and finite if given.
                if(result.Valid&&id=="draw.parallel"&&(r.Distance is not {} dist||!Positive(dist)))result=Invalid("invalid_distance","平行线距离须大于零。");
                if(result.Valid&&id=="draw.perpendicular"&&((r.Length is {} len&&!Positive(len))||(r.Foot is {} foot&&!foot.IsFinite)))result=Invalid("invalid_length","垂线长度须大于零，垂足须为有限坐标。");
                // Fields belonging to the other relation tool are rejected rather than ignored.
                if(result.Valid&&((id=="draw.parallel"&&(r.Foot is not null||r.Length is not null))||(id=="draw.perpendicular"&&r.Distance is not null)))result=Invalid("irrelevant_arguments","参数与关系工具不一致。");
                break;
            case "draw.offset":result=arguments is not OffsetArguments offset?Invalid("invalid_arguments","工具与参数类型不一致。")
                :!ValidHandle(offset.Handle)?Invalid("invalid_handle","偏移需要有效对象句柄。")
                :!double.IsFinite(offset.Distance)||offset.Distance==0?Invalid("invalid_distance","偏移距离须为非零有限数值。")
                :ToolArgumentValidation.Validated();break;
            default:return Invalid("invalid_arguments","工具与参数类型不一致。");
        }
        // A tool-specific failure is returned unchanged; otherwise the layer and purpose rule
        // gives the final result.
        return result.Valid?GeometryArguments.Layer(arguments.Layer,arguments.Purpose):result;
    }
    /// <summary>
    /// Z of (b−a)×(c−a): positive when c is left of a→b. a(0,0), b(1,0), c(0,1) gives 1.
    /// </summary>
    private static double Cross(CadPoint a,CadPoint b,CadPoint c)=>(b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);
    /// <summary>
    /// Exact collinearity plus bounding-box containment, with no tolerance, so touching is only
    /// caught when the products are exactly zero.
    /// </summary>
    private static bool On(CadPoint a,CadPoint b,CadPoint p)=>Cross(a,b,p)==0&&p.X>=Math.Min(a.X,b.X)&&p.X<=Math.Max(a.X,b.X)&&p.Y>=Math.Min(a.Y,b.Y)&&p.Y<=Math.Max(a.Y,b.Y);
    public static ToolArgumentValidation ValidateBoundary(CadPoint[]? points)
    {
        // The first point must not be repeated at the end; closure is implied.
        if(points is null||points.Length<3||points.Length>128)return Invalid("invalid_boundary","填充边界为 3 至 128 个点，闭合不重复首点。");
        var polygon=DrawPolylineTool.Validate(new DrawPolylineArguments(points,true)); if(!polygon.Valid)return polygon;
        double area=0;
        // Fan cross products from points[0] sum to twice the signed area. The unit square
        // (0,0),(1,0),(1,1),(0,1) adds 0+1+1+0=2.
        for(var i=0;i<points.Length;i++){var a=points[i];var b=points[(i+1)%points.Length];area+=Cross(points[0],a,b);
            // Edges sharing a vertex are skipped: the next edge, and for edge 0 the closing edge.
            // Each pair is tested once, which is at most 128²/2 tests.
            for(var j=i+1;j<points.Length;j++){if(j==i+1||(i==0&&j==points.Length-1))continue;var c=points[j];var d=points[(j+1)%points.Length];
                var d1=Cross(a,b,c);var d2=Cross(a,b,d);var d3=Cross(c,d,a);var d4=Cross(c,d,b);
                // Huge coordinates can overflow the products, so such input fails here before any
                // sign test.
                if(!double.IsFinite(d1)||!double.IsFinite(d2)||!double.IsFinite(d3)||!double.IsFinite(d4))return Invalid("invalid_extent","边界范围超出计算限制。");
                // Strictly opposite signs on both edges mean a proper crossing; On catches
                // touching and collinear overlap. Both return before the area check.
                if((Math.Sign(d1)*Math.Sign(d2)<0&&Math.Sign(d3)*Math.Sign(d4)<0)||On(a,b,c)||On(a,b,d)||On(c,d,a)||On(c,d,b))return Invalid("self_intersection","填充边界不可自交或自接触。");}}
        // Abs accepts either winding; the 1e-9 limit applies to the doubled area.
        return double.IsFinite(area)&&Math.Abs(area)>=1e-9?ToolArgumentValidation.Validated():Invalid("invalid_boundary","边界面积须大于零并在数值范围内。");
    }
}
