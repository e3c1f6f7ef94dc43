using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>单段：长度L、外径D、内孔Bore（0为实心），以及外圆与内孔各自的配合、上下偏差和粗糙度。</summary>
public sealed record RevolveSegment(
    [property: JsonRequired] double L,
    [property: JsonRequired] double D,
    double Bore = 0,
    string? Fit = null,
    double? Upper = null, double? Lower = null,
    string? BoreFit = null, double? BoreUpper = null, double? BoreLower = null,
    string? Ra = null, string? BoreRa = null);

/// <summary>基准：字母Letter、所在段号Segment与要素Feature（默认轴线）。</summary>
public sealed record RevolveDatum(
    [property: JsonRequired] string Letter,
    [property: JsonRequired] int Segment,
    string Feature = "axis");

/// <summary>形位公差：公差规格Spec、所在段号Segment与要素Feature（默认外圆）。</summary>
public sealed record RevolveGeometric(
    [property: JsonRequired] string Spec, [property: JsonRequired] int Segment, string Feature = "outer");
