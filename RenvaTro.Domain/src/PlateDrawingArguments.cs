/*
 * Carries all inputs for one plate drawing as an immutable record. W and H are marked
 * JsonRequired, so System.Text.Json deserialization throws when either is absent; every other
 * member falls back to its default.
 */
using System.Collections.Generic;

namespace RenvaTro.Domain;

/// <summary>
/// Optional arrays and objects default to null rather than empty, so readers must check for null.
/// Frame and Dimensions default to true, Bom and Balloons to false, and T, R and C to 0.
/// </summary>
public sealed record PlateDrawingArguments(
    [property: System.Text.Json.Serialization.JsonRequired] double W,
    [property: System.Text.Json.Serialization.JsonRequired] double H,
    double T = 0,
    double R = 0,
    PlateHoleGroup[]? Holes = null,
    string Name = "板件",
    string? Material = null,
    string[]? Tech = null,
    string[]? Assumptions = null,
    string? Paper = null,
    double? Scale = null,
    CadPoint? Origin = null,
    bool Frame = true,
    bool Dimensions = true,
    Dictionary<string, string>? Title = null,
    string? Orientation = null,
    DrawPathArguments? Profile = null,
    double C = 0,
    PlatePartItem[]? Parts = null,
    bool Bom = false,
    bool Balloons = false,
    string? Roughness = null,
    PlateEdgeRoughness[]? EdgeRoughness = null,
    PlateDatum[]? Datums = null,
    PlateGeometricTolerance[]? Geometric = null,
    PlateSlot[]? Slots = null,
    PartDesign? Design = null);
