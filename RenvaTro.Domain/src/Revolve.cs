namespace RenvaTro.Domain;

/// <summary>
/// Gear parameters for a revolve profile: module, tooth count, pressure angle, shift,
/// accuracy, mating gear, centre distance, helix angle, hand and grade.
/// </summary>
public sealed record RevolveGear(
    [property: System.Text.Json.Serialization.JsonRequired] double Module,
    [property: System.Text.Json.Serialization.JsonRequired] int Teeth,
    double PressureAngle = 20.0,
    double Shift = 0.0,
    string? Accuracy = null,
    int? MateTeeth = null,
    double? CenterDistance = null,
    double Helix = 0.0,
    string? Hand = null,
    int? Grade = null);

/// <summary>
/// Gear parameter table: its bounding box, frame lines and text labels.
/// </summary>
public sealed record RevolveGearTable(LayoutBox Box, FrameLine[] Lines, RevolveLabel[] Texts);

/// <summary>
/// The bore keyway dimensions (width W and depth T2).
/// </summary>
public sealed record RevolveBoreKeyway(double? W = null, double? T2 = null);

/// <summary>
/// A single per-segment recess dimension: segment index, side, inner and outer size and depth.
/// </summary>
public sealed record RevolveRecess(
    [property: System.Text.Json.Serialization.JsonRequired] int Segment,
    [property: System.Text.Json.Serialization.JsonRequired] string Side,
    [property: System.Text.Json.Serialization.JsonRequired] double Inner,
    [property: System.Text.Json.Serialization.JsonRequired] double Outer,
    [property: System.Text.Json.Serialization.JsonRequired] double Depth);
