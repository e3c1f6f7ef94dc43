/*
 * Immutable request records read with System.Text.Json. JsonRequired properties make
 * deserialization throw when they are absent, and absent optional members keep their null or false
 * defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record PartDesign(
    [property: JsonRequired] string Kind,
    [property: JsonRequired] JsonElement Input,
    PartOverride[]? Overrides = null);

public sealed record SheetFitPatch(
    double? Scale = null,
    bool AutoFit = false,
    string? Paper = null,
    string? Orientation = null);

public sealed record ParametricPartUpdate(
    [property: JsonRequired] string TargetId,
    [property: JsonRequired] int ExpectedRevision,
    [property: JsonRequired] string StateToken,
    PlateParameterPatch? Plate = null,
    RevolveParameterPatch? Revolve = null,
    JsonElement? Bend = null,
    JsonElement? Profile = null,
    SheetFitPatch? Sheet = null,
    PartDesign? Design = null);
