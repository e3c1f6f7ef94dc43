using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Arguments for the Hatch drawing tool — a hatched/filled polygon bounded by a
/// list of points. <c>Pattern</c> is a CAD hatch pattern name (<c>SOLID</c> for a
/// solid fill); <c>Scale</c> is the pattern scale factor.
/// </summary>
public sealed record HatchArguments(
    [property: JsonRequired] CadPoint[] Boundary,
    string Pattern = "SOLID",
    double Scale = 1.0,
    string? Layer = null,
    string? Purpose = "hatch")
    : DrawingArguments(Layer, Purpose);
