/*
 * Validates, decodes and lays out drawing frames for the registered paper sizes. Decode handles
 * the three frame tool ids. Create arguments become a full FrameOptions. Modify arguments become a
 * FramePatch, which is checked by applying it over a fixed default. The read id must carry empty
 * arguments. Validate holds the rules that Decode and Layout share, and Layout turns valid options
 * into a sheet rectangle, a border rectangle, centre marks, zone ticks and zone labels, all placed
 * relative to 0,0.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>
/// InnerFirst and InnerOpposite are the lower-left and upper-right corners of the inner border, and
/// both zone counts are zero when divisions are off.
/// </summary>
public sealed record FrameLayout(double Width, double Height, CadPoint InnerFirst, CadPoint InnerOpposite,
    int HorizontalZones, int VerticalZones, FrameRectangle[] Rectangles, FrameLine[] Lines, FrameLabel[] Labels);

public static class FrameTools
{
    public const string CreateId="frame.geometry.create", ModifyId="frame.geometry.modify", ReadId="frame.geometry.read";
    /// <summary>
    /// Validate rejects any Paper id not listed here, and Layout looks the entry up by exact,
    /// case-sensitive id.
    /// </summary>
    public static IReadOnlyList<PaperSize> Papers { get; } = Array.AsReadOnly(new[]
    {
        new PaperSize("A0", 841, 1189, 10, 20), new PaperSize("A1", 594, 841, 10, 20), new PaperSize("A2", 420, 594, 5, 10),


        new PaperSize("A3", 297, 420, 5, 10), new PaperSize("A4", 210, 297, 5, 10), new PaperSize("A3X3", 420, 891, 5, 10),
        new PaperSize("A3X4", 420, 1189, 5, 10), new PaperSize("A4X3", 297, 630, 5, 10), new PaperSize("A4X4", 297, 841, 5, 10),
        new PaperSize("A4X5", 297, 1051, 5, 10), new PaperSize("A2X3", 594, 1261, 5, 10), new PaperSize("A2X4", 594, 1682, 5, 10),
        new PaperSize("A1X3", 841, 1783, 10, 20), new PaperSize("A0X2", 1189, 1682, 10, 20), new PaperSize("A0X3", 1189, 2523, 10, 20),
    });
    /// <summary>
    /// Only A4 offers portrait, and every other size returns landscape alone.
    /// </summary>
    public static string[] AutoOrientations(string paper) => paper == "A4" ? ["portrait", "landscape"] : ["landscape"];
    public static bool Contains(string id) => id is CreateId or ModifyId or ReadId;
    public static JsonElement Encode<T>(T arguments) => JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);
    public static ToolArgumentValidation Decode(string id, JsonElement? payload, out FrameOptions? options, out FramePatch? patch)
    {
        // Repeated keys are rejected before the id is even checked, so the read tool also refuses
        // them.
        options=null;patch=null;if(payload is {} value&&ToolCatalog.HasDuplicateFields(value))return ToolArgumentValidation.Invalid("duplicate_arguments","图框参数重复。");
        // The read tool takes no options, so both out values stay null and only an empty object
        // passes.
        if(id==ReadId)return GbLayerSetupTool.Validate(payload);
        if(!Contains(id))return ToolArgumentValidation.Invalid("tool_not_registered","未知图框工具。");if(payload is not {} raw)return ToolArgumentValidation.Invalid("missing_arguments","图框参数须为JSON对象，默认配置可传{}。");
        try{if(id==CreateId){options=JsonSerializer.Deserialize<FrameOptions>(raw,GeometryArguments.Options);return Validate(options);}
            // The patch is overlaid on an A3 landscape default with binding, divisions and centre
            // marks on. If the patch sets Additional true but leaves DraftTitle unset, the default
            // DraftTitle becomes true so the additional-column rule is not broken by the default
            // alone.
            patch=JsonSerializer.Deserialize<FramePatch>(raw,GeometryArguments.Options);return patch is null
                ? ToolArgumentValidation.Invalid("missing_arguments","修改参数不可为空。")
                : Validate(Apply(new("A3","landscape",1,default,true,true,true,patch.DraftTitle??patch.Additional==true,false),patch));
        }catch(JsonException){return ToolArgumentValidation.Invalid("invalid_arguments","图框参数类型错误或含未知字段；标题栏尚未接入本工具。");}
    }
    /// <summary>
    /// A null patch field keeps the old value, so a patch can never clear a field.
    /// </summary>
    public static FrameOptions Apply(FrameOptions old,FramePatch patch)=>new(patch.Paper??old.Paper,patch.Orientation??old.Orientation,patch.Scale??old.Scale,patch.Origin??old.Origin,patch.Binding??old.Binding,patch.Divisions??old.Divisions,patch.CenterMarks??old.CenterMarks,patch.DraftTitle??old.DraftTitle,patch.Additional??old.Additional);
    public static ToolArgumentValidation Validate(FrameOptions options)
    {
        // A property pattern never matches null, so a null options falls through to the next
        // check.
        if(options is {Additional:true} && (!options.DraftTitle||!options.Binding))return ToolArgumentValidation.Invalid("invalid_additional","附加栏须同时启用草案标题栏与装订边。");
        if(options is null)return ToolArgumentValidation.Invalid("missing_arguments","缺少图框配置。");
        if(!Papers.Any(p=>p.Id==options.Paper)||options.Orientation is not("landscape" or "portrait"))return ToolArgumentValidation.Invalid("invalid_paper","图幅须为已注册GB幅面，方向为landscape或portrait。");
        if(!DrawingScale.Valid(options.Scale))return ToolArgumentValidation.Invalid("invalid_frame_scale","比例须为1:N（1≤N≤10000）或放大比例2:1、5:1、10:1。");
        // Only the origin's range is checked here, and Layout never reads it.
        if(!options.Origin.IsFinite||double.Abs(options.Origin.X)>1e9||double.Abs(options.Origin.Y)>1e9)return ToolArgumentValidation.Invalid("invalid_coordinate","图框原点须有限，绝对值不超过十亿毫米。");
        return ToolArgumentValidation.Validated();
    }
    /// <summary>
    /// For example, A3 landscape with binding, divisions and centre marks gives
    /// RENVATRO_GF_FRAME_v1_A3_L_B_Z_C, and adding a draft title at revision 4 with the additional
    /// column appends _DRAFT4_A. An out-of-range revision throws even when no draft suffix is
    /// written.
    /// </summary>
    public static string DefinitionName(FrameOptions options,int titleRevision=4)
    {
        if(titleRevision is not (1 or 2 or 3 or 4))throw new ArgumentOutOfRangeException(nameof(titleRevision));
        return $"RENVATRO_GF_FRAME_v1_{options.Paper}_{(options.Orientation=="landscape"?"L":"P")}_{(options.Binding?"B":"N")}_{(options.Divisions?"Z":"N")}_{(options.CenterMarks?"C":"N")}"+(options.DraftTitle?$"_DRAFT{titleRevision}_{(options.Additional?"A":"N")}":"");
    }
    public static FrameLayout Layout(FrameOptions options)
    {
        // Layout throws instead of returning a failure, so callers must validate first.
        var validation=Validate(options);if(!validation.Valid)throw new ArgumentException(validation.Message);
        var paper=Papers.Single(p=>p.Id==options.Paper);var width=options.Orientation=="landscape"?paper.LongSide:paper.ShortSide;var height=options.Orientation=="landscape"?paper.ShortSide:paper.LongSide;
        // Binding widens only the left margin, to 25. The other three sides share the paper's
        // bound margin when binding is on and its plain margin otherwise.
        var margin=options.Binding?paper.BoundMargin:paper.PlainMargin;var left=options.Binding?25:margin;var right=width-margin;var bottom=margin;var top=height-margin;
        var rects=new[]{new FrameRectangle(new(0,0),new(width,height),"7标注层"),new FrameRectangle(new(left,bottom),new(right,top),"1轮廓实线层")};
        var lines=new List<FrameLine>();var labels=new List<FrameLabel>();
        // Each mark runs from a sheet edge to 5 past the inner border. The marks are added before
        // any grid tick so that AddGrid can see them.
        if(options.CenterMarks){lines.Add(new(new(0,height/2),new(left+5,height/2),"1轮廓实线层"));lines.Add(new(new(width,height/2),new(right-5,height/2),"1轮廓实线层"));lines.Add(new(new(width/2,0),new(width/2,bottom+5),"1轮廓实线层"));lines.Add(new(new(width/2,height),new(width/2,top-5),"1轮廓实线层"));}
        int hZones=options.Divisions?ZoneCount(right-left):0,vZones=options.Divisions?ZoneCount(top-bottom):0;
        // Zones are numbered from 1 at the left, and each label is centred in its zone in both the
        // bottom and top margins. Only interior boundaries (i > 0) get ticks, and only inside
        // those margins.
        for(int i=0;i<hZones;i++){double x=left+(i+.5)*(right-left)/hZones;labels.Add(new((i+1).ToString(CultureInfo.InvariantCulture),new(x,bottom/2)));labels.Add(new((i+1).ToString(CultureInfo.InvariantCulture),new(x,(top+height)/2)));if(i>0){double gx=left+i*(right-left)/hZones;AddGrid(new(gx,0),new(gx,bottom));AddGrid(new(gx,top),new(gx,height));}}
        // Letters run from the top border downward, so zone A sits directly under it.
        for(int i=0;i<vZones;i++){double y=top-(i+.5)*(top-bottom)/vZones;string letters=Letters(i);labels.Add(new(letters,new(left/2,y)));labels.Add(new(letters,new((right+width)/2,y)));if(i>0){double gy=top-i*(top-bottom)/vZones;AddGrid(new(0,gy),new(left,gy));AddGrid(new(right,gy),new(width,gy));}}
        return new(width,height,new(left,bottom),new(right,top),hZones,vZones,rects,lines.ToArray(),labels.ToArray());
        // A tick is dropped when an outline-layer line of the same direction lies on exactly the
        // same x or y, using exact double equality and ignoring extent.
        void AddGrid(CadPoint a,CadPoint b){if(!lines.Any(l=>l.Layer=="1轮廓实线层"&&((a.X==b.X&&l.Start.X==l.End.X&&a.X==l.Start.X)||(a.Y==b.Y&&l.Start.Y==l.End.Y&&a.Y==l.Start.Y))))lines.Add(new(a,b,"7标注层"));}
    }
    /// <summary>
    /// The count is always even, two per started 100 of length: 385 gives ceil(3.85)=4, so 8 zones,
    /// and a length of 0 gives 0.
    /// </summary>
    public static int ZoneCount(double length)=>2*(int)Math.Ceiling(length/100);
    /// <summary>
    /// Index 0 gives A and 25 gives Z. Index 26 starts at n=27, emits A, then continues with n=1
    /// and emits another A, giving AA.
    /// </summary>
    private static string Letters(int index){string result="";for(int n=index+1;n>0;n=(n-1)/26){char ch=(char)('A'+(n-1)%26);result=ch+result;}return result;}
}
