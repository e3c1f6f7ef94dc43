/*
 * Holds one catalog row for a standard hex nut as an immutable record. Id, the family of its
 * StandardCode, Specification and SourceUrl go to the BuiltInPart base, and every other positional
 * argument is copied into a matching init-only property. Dimensions then presents eleven of the
 * numeric properties as labelled entries.
 */
namespace RenvaTro.Domain;

public sealed record BuiltInHexNutPart(
    string Id,
    string Specification,
    string StandardCode,
    double Diameter,
    double Pitch,
    double AcrossFlats,
    double AcrossFlatsMin,
    double AcrossCornersMin,
    double HeightMax,
    double HeightMin,
    double WrenchingHeightMin,
    double BearingDiameterMin,
    double ChamferDiameterMin,
    double ChamferDiameterMax,
    int SourceRowNumber,
    string SourceUrl,
    string NutKind)
    : BuiltInPart(Id, FamilyIdFor(StandardCode), Specification, SourceUrl)
{
    private static string FamilyIdFor(string standardCode) =>
        BuiltInHexNuts.FamilyIdFor(standardCode);

    /// <summary>
    /// Declaring these properties by hand means the record does not generate its own for the same
    /// names. Each one starts from the matching constructor argument and can still be replaced in a
    /// with-expression.
    /// </summary>
    public string StandardCode { get; init; } = StandardCode;

    public double Diameter { get; init; } = Diameter;

    public double Pitch { get; init; } = Pitch;

    public double AcrossFlats { get; init; } = AcrossFlats;

    public double AcrossFlatsMin { get; init; } = AcrossFlatsMin;

    public double AcrossCornersMin { get; init; } = AcrossCornersMin;

    public double HeightMax { get; init; } = HeightMax;

    public double HeightMin { get; init; } = HeightMin;

    public double WrenchingHeightMin { get; init; } = WrenchingHeightMin;

    public double BearingDiameterMin { get; init; } = BearingDiameterMin;

    public double ChamferDiameterMin { get; init; } = ChamferDiameterMin;

    public double ChamferDiameterMax { get; init; } = ChamferDiameterMax;

    public int SourceRowNumber { get; init; } = SourceRowNumber;

    public string NutKind { get; init; } = NutKind;

    /// <summary>
    /// The getter builds a new list on every read from the current property values, so a copy
    /// changed with a with-expression reports its own numbers. The third argument is always null
    /// here.
    /// </summary>
    public override IReadOnlyList<BuiltInPartDimension> Dimensions =>
    [
        new("螺纹大径", Diameter, null),
        new("螺距", Pitch, null),
        new("对边公称", AcrossFlats, null),
        new("对边最小", AcrossFlatsMin, null),
        new("对角最小", AcrossCornersMin, null),
        new("高度上限", HeightMax, null),
        new("高度下限", HeightMin, null),
        new("扳拧高度下限", WrenchingHeightMin, null),
        new("支承面直径下限", BearingDiameterMin, null),
        new("倒角直径下限", ChamferDiameterMin, null),
        new("倒角直径上限", ChamferDiameterMax, null)
    ];
}
