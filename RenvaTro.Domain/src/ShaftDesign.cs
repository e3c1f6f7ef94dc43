/*
 * Immutable record whose length and gear flag are recomputed on every access from its segment list
 * and optional gear.
 */
namespace RenvaTro.Domain;

public sealed record ShaftDesign(
    ShaftDesignInput Input,
    BuiltInDeepGrooveBearingPart Bearing,
    IReadOnlyList<ShaftSegmentDesign> Segments,
    IReadOnlyList<ShaftEdge> Edges,
    IReadOnlyList<ShaftDesignNote> Notes,
    IReadOnlyList<string> Hints,
    IReadOnlyList<string> Technical,
    double OtherRa,
    RevolveGear? Gear = null,
    string? CenterHole = null)
{
    /// <summary>
    /// Sums each segment's L in list order; an empty segment list gives 0.
    /// </summary>
    public double Length => Segments.Sum(s => s.L);
    public bool GearShaft => Gear is not null;
}
