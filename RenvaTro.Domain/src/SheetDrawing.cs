/*
 * Argument records for a parametric flange sheet: ParametricFlange holds the geometry in model
 * units, and SheetDrawingArguments bundles the optional sections that later stages read and fill
 * in.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// A positive Thickness makes WithSection add a section view, and FirstHoleDegrees turns the
/// hole-count note.
/// </summary>
public sealed record ParametricFlange(
    [property: JsonRequired] CadPoint Center,
    [property: JsonRequired] double OuterDiameter,
    [property: JsonRequired] double InnerDiameter,
    [property: JsonRequired] int HoleCount,
    [property: JsonRequired] double HoleDiameter,
    [property: JsonRequired] double PitchDiameter,
    double FirstHoleDegrees = 0,
    double? Thickness = null,
    double? SideTopY = null,
    bool PitchCircle = false);
public sealed record SheetDrawingArguments(
    FrameOptions? Frame = null,
    Dictionary<string, string>? Title = null,
    ParametricFlange? Flange = null,
    SheetAnnotationOptions? Dimensions = null,
    SheetBoltOptions? Bolts = null,
    SheetInformationOptions? Information = null,
    SheetViewOptions? Views = null);
