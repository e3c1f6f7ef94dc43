using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Arguments for the Donut drawing tool — an annulus composed of two concentric
/// circles.
/// </summary>
public sealed record DonutArguments(
    [property: JsonRequired] CadPoint Center,
    [property: JsonRequired] double InnerDiameter,
    [property: JsonRequired] double OuterDiameter,
    string? Layer = null,
    string? Purpose = null)
    : DrawingArguments(Layer, Purpose);
