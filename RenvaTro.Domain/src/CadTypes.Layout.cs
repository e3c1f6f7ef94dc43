/*
 * Bundles every computed element of a revolved-part drawing sheet into one positional record, so a
 * finished layout travels as a single value.
 */
namespace RenvaTro.Domain;

/// <summary>
/// Record equality compares members, but array members match only by reference; the trailing
/// members are optional, defaulting to null, with PartsRelation defaulting to "below".
/// </summary>
public sealed record RevolveLayout(
    FrameOptions Frame,
    double Scale,
    CadPoint AxisStart,
    CadPoint EndCenter,
    FrameLine[] Lines,
    RevolveEndCircle[] EndCircles,
    RevolveEndNotch EndNotch,
    RevolveHatch[] Hatches,
    RevolveLinearNote[] LinearNotes,
    PlateRoundNote[] RoundNotes,
    PlateBounds Bounds,
    CadPoint TechnicalPosition,
    string[] TechnicalLines,
    CadPoint[] OuterContour,
    bool Stacked,
    RevolveLabel[] Labels,
    RevolveArrow[] SectionArrows,
    bool EndFromRight,
    RevolveCrossGeometry? CrossSection = null,
    RevolveArc[]? Arcs = null,
    RevolveCrossGeometry[]? OtherSections = null,
    double[]? OuterBulges = null,
    string PartsRelation = "below",
    LayoutBox? TechnicalBox = null,
    LayoutBox? TableBox = null,
    RevolveGearTable? GearTable = null,
    string[]? Notes = null,
    RevolveKeyMarks[]? KeyMarks = null);
