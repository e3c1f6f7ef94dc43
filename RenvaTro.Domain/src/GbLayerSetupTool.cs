/*
 * Defines the fixed layer set and the argument rule for the layer-setup tool, which takes no
 * options. Encode always produces an empty object, and Validate accepts only that shape.
 */
using System.Linq;
using System.Text.Json;

namespace RenvaTro.Domain;

public sealed record GbLayerDefinition(string Name,short ColorIndex,string Linetype,int LineWeight,bool Plottable=true);

public static class GbLayerSetupTool
{
    public const string Id="gb.layers.setup";
    /// <summary>
    /// FrameTools draws on the 1轮廓实线层 and 7标注层 names as exact strings. Defpoints is the only layer
    /// that is not plottable.
    /// </summary>
    public static IReadOnlyList<GbLayerDefinition> Layers { get; } = Array.AsReadOnly(new[]
    {
        new GbLayerDefinition("1轮廓实线层",7,"Continuous",70),new GbLayerDefinition("2细线层",4,"Continuous",35),
        new GbLayerDefinition("3中心线层",1,"CENTER",35),new GbLayerDefinition("4虚线层",6,"DASHED",35),
        new GbLayerDefinition("5剖面线层",2,"Continuous",35),new GbLayerDefinition("6文字层",3,"Continuous",35),
        new GbLayerDefinition("7标注层",4,"Continuous",35),new GbLayerDefinition("8符号标注层",31,"Continuous",35),
        new GbLayerDefinition("9双点划线层",6,"PHANTOM",35),new GbLayerDefinition("轮廓虚线层",7,"DASHED",35),
        new GbLayerDefinition("图框层",7,"Continuous",70),new GbLayerDefinition("消隐层",5,"Continuous",-3),
        new GbLayerDefinition("Defpoints",7,"Continuous",-3,false),
    });
    public static JsonElement Encode()=>JsonSerializer.SerializeToElement(new{});
    /// <summary>
    /// Null, arrays, primitives and objects with any property are all rejected, and FrameTools
    /// reuses this rule for its read id.
    /// </summary>
    public static ToolArgumentValidation Validate(JsonElement? arguments)=>arguments is {ValueKind:JsonValueKind.Object} a&&!a.EnumerateObject().Any()
        ? ToolArgumentValidation.Validated()
        : ToolArgumentValidation.Invalid("invalid_arguments","GB 图层设置只接受空参数，不接受覆盖、缩放或脚本。");
}
