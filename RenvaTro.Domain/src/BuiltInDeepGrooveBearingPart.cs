/*
 * Holds a deep-groove ball bearing's bore, outside diameter, width and minimum chamfer under a
 * fixed kind string, and exposes those four values as labelled dimensions.
 */
namespace RenvaTro.Domain;

public sealed record BuiltInDeepGrooveBearingPart(
    string Id,
    string Specification,
    string BearingCode,
    string Series,
    double BoreDiameter,
    double OutsideDiameter,
    double Width,
    double Chamfer,
    string SourceUrl) : BuiltInPart(Id, "deep-groove-bearing-gb276", Specification, SourceUrl)
{
    public override IReadOnlyList<BuiltInPartDimension> Dimensions =>
    [
        new("内径d", BoreDiameter),
        new("外径D", OutsideDiameter),
        new("宽度B", Width),
        new("倒角边界rs,min", Chamfer)
    ];
}
