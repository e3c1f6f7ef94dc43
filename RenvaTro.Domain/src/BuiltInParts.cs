/*
 * Records for a catalogue of standard parts: a family groups parts under a category and standard
 * code with a review notice, and each part reports its dimensions as labelled millimetre values.
 * Insert arguments name a part by id with a point or the view-centre flag.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed record BuiltInPartDimension(string Label, double Millimeters, string? Unit = null);

public abstract record BuiltInPart(string Id, string FamilyId, string Specification, string SourceUrl)
{
    public abstract IReadOnlyList<BuiltInPartDimension> Dimensions { get; }
}

/// <summary>
/// Passes the CatalogFamilyId to the base FamilyId, or "hex-head-bolt" for a base bolt that has none.
/// </summary>
public sealed record BuiltInHexBoltPart(
    string Id,
    string Specification,
    double Diameter,
    double Length,
    double HeadAcrossFlats,
    double HeadHeight,
    double ThreadLength,
    string SourceUrl,
    string? CatalogFamilyId = null,
    string? CatalogStandardCode = null,
    double? ThreadPitch = null)
    : BuiltInPart(Id, CatalogFamilyId ?? BuiltInStandardParts.HexBoltFamilyId, Specification, SourceUrl)
{
    /// <summary>
    /// A new list is built on every read; the pitch entry is added second only when ThreadPitch has
    /// a value, giving six entries instead of five.
    /// </summary>
    public override IReadOnlyList<BuiltInPartDimension> Dimensions =>
        ThreadPitch is null
            ?
            [
                new BuiltInPartDimension("公称直径", Diameter),
                new BuiltInPartDimension("长度", Length),
                new BuiltInPartDimension("头部对边", HeadAcrossFlats),
                new BuiltInPartDimension("头高", HeadHeight),
                new BuiltInPartDimension("螺纹长度", ThreadLength)
            ]
            :
            [
                new BuiltInPartDimension("公称直径", Diameter),
                new BuiltInPartDimension("螺距", ThreadPitch.Value),
                new BuiltInPartDimension("长度", Length),
                new BuiltInPartDimension("头部对边", HeadAcrossFlats),
                new BuiltInPartDimension("头高", HeadHeight),
                new BuiltInPartDimension("螺纹长度", ThreadLength)
            ];
}

public sealed record BuiltInPartFamily(
    string Id,
    string Category,
    string Name,
    string StandardCode,
    string ReviewNotice,
    IReadOnlyList<BuiltInPart> Parts);

/// <summary>
/// X and Y have no defaults, so they must be given even when UseViewCenter is true.
/// </summary>
public sealed record BuiltInPartInsertArguments(
    string Id,
    double X,
    double Y,
    bool UseViewCenter = false);
