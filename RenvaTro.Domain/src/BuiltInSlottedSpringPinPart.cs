/*
 * Describes a catalogue slotted spring pin (GB/T 879.1) and lists its dimensions: nominal
 * diameter, length, the largest outside diameter before assembly, the reference inside diameter,
 * the slot width and the end chamfer.
 */
namespace RenvaTro.Domain;

public sealed record BuiltInSlottedSpringPinPart(string Id,string Specification,double NominalDiameter,double Length,double OutsideDiameterMax,double InsideDiameterReference,double SlotWidth,double Chamfer,string SourceUrl):BuiltInPart(Id,"spring-pin-gb879-1",Specification,SourceUrl)
{
    public override IReadOnlyList<BuiltInPartDimension> Dimensions=>new List<BuiltInPartDimension>{new("公称直径",NominalDiameter),new("长度",Length),new("装配前外径最大值",OutsideDiameterMax),new("内径参考",InsideDiameterReference),new("槽宽",SlotWidth),new("倒角",Chamfer)};
}
