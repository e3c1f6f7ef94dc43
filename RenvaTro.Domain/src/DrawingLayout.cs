/*
 * Declares immutable records for a laid-out plate drawing, with PlateLayout gathering the
 * dimension notes, bounds and all other layout data into one value.
 */
namespace RenvaTro.Domain;

public sealed record PlateLinearNote(CadPoint Start, CadPoint End, CadPoint Position, string Mode);

public sealed record PlateRoundNote(
    CadPoint Center,
    double Radius,
    CadPoint Position,
    bool Diameter,
    string Text)
{
    public double OuterDiameter => 2 * Radius;
}

public sealed record PlateBounds(double Left, double Bottom, double Right, double Top);

/// <summary>
/// Record equality compares the array members by reference, so layouts holding equal but separate
/// arrays are unequal; Curves and Notes default to null, not empty, so readers must check them.
/// </summary>
public sealed record PlateLayout(
    FrameOptions Frame,
    double Scale,
    CadPoint TopOrigin,
    double FrontBottom,
    PlateEdge[] Outline,
    ExampleCircle[] Holes,
    FrameLine[] Lines,
    PlateLinearNote[] LinearNotes,
    PlateRoundNote[] RoundNotes,
    PlateBounds Bounds,
    CadPoint TechnicalPosition,
    string[] TechnicalLines,
    string PartsRelation = "below",
    LayoutBox? TechnicalBox = null,
    LayoutBox? TableBox = null,
    PlateFeatureCurve[]? Curves = null,
    string[]? Notes = null);
