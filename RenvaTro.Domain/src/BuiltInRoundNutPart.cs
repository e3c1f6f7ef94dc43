/*
 * Describes a catalogue round nut and lists its dimensions, with the slot count used by the
 * drawing audit derived from the thread diameter.
 */
namespace RenvaTro.Domain;

public sealed record BuiltInRoundNutPart(string Id,string Specification,double Diameter,double Pitch,double OuterDiameter,double InnerDiameter,double Height,double SlotWidthMin,double SlotWidthMax,double SlotDepthMin,double SlotDepthMax,double ChamferC,double ChamferC1,int SourceRowNumber,string SourceNote,string SourceUrl):BuiltInPart(Id,"round-nut-gb812",Specification,SourceUrl)
{
    /// <summary>
    /// Thread diameters up to 100 give 4 slots and larger ones give 6; the audit expects this many
    /// slot-and-arc pairs in the top view.
    /// </summary>
    public int SlotCount=>Diameter<=100?4:6;
    public override IReadOnlyList<BuiltInPartDimension> Dimensions=>new List<BuiltInPartDimension>{new("螺纹大径",Diameter,null),new("螺距",Pitch,null),new("外径",OuterDiameter,null),new("内径",InnerDiameter,null),new("高度",Height,null),new("槽宽下限",SlotWidthMin,null),new("槽宽上限",SlotWidthMax,null),new("槽深下限",SlotDepthMin,null),new("槽深上限",SlotDepthMax,null),new("倒角C",ChamferC,null),new("倒角C1",ChamferC1,null)};
}
