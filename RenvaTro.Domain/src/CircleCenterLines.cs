/*
 * Turns a centerLines flag on draw.circle arguments into two center-style draw.line calls through
 * the circle centre, first stripping the flag so the circle call itself no longer carries it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTro.Domain;

/// <summary>画圆时"把中心线一齐画出来"的确定性扩展。C#只画线，不估语义。
/// 开启方式：在draw.circle的arguments里写 centerLines:true（缺省不画，保持旧调用不变）。
/// 十字由两根线组成：横一根、竖一根。</summary>
public static class CircleCenterLines
{
    /// <summary>中心线伸出圆周的量。</summary>
    public const double PaperExtension=3;
    public const string Guide="圆孔需要十字中心线时，在draw.circle的arguments写centerLines:true，由程序按标准画两条中心线（超出圆周约3mm），不要再为该孔单独写中心线draw.line。";

    /// <summary>读出centerLines标志并从调用里摘掉它，算出要补的两根线。
    /// 旧调用原样通过（缺省不画）；未知写法抛错，绝不静默当没有。
    /// scale是图长度折成纸长度的系数，只放大伸出量。</summary>
    public static (string Label, JsonElement Args)[] Take(ref JsonElement arguments,double scale)
    {
        // Each line carries the center line type; the other optional fields stay null.
        JsonElement Line(double x1,double y1,double x2,double y2)=>DrawLineTool.Encode(new DrawLineArguments(new CadPoint(x1,y1),new CadPoint(x2,y2),null,"center",null));
        // Non-object arguments or no flag leave the call untouched.
        if(arguments.ValueKind!=JsonValueKind.Object||!arguments.TryGetProperty("centerLines",out var flag))return [];
        if(flag.ValueKind is not JsonValueKind.True and not JsonValueKind.False)throw new ArgumentException("centerLines须为布尔值");
        // Removal happens for false too, and before decoding, so the circle is validated without
        // the flag.
        var node=JsonNode.Parse(arguments.GetRawText())!.AsObject();node.Remove("centerLines");
        arguments=JsonSerializer.SerializeToElement(node);
        if(flag.ValueKind==JsonValueKind.False)return [];
        var check=DrawCircleTool.Decode(arguments,out var c);
        if(!check.Valid||c==null)throw new ArgumentException(check.Message);
        if(double.IsNaN(scale)||double.IsInfinity(scale)||scale<=0)scale=1;
        // Half-length is radius plus the paper extension: radius 10 at scale 2 gives lines from
        // x-16 to x+16.
        var center=c.Center;var extension=c.Radius+PaperExtension*scale;
        return[
            ("·中心线横",Line(center.X-extension,center.Y,center.X+extension,center.Y)),
            ("·中心线竖",Line(center.X,center.Y-extension,center.X,center.Y+extension))];
    }
}
