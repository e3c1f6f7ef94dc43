using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Arguments for the Text drawing tool — single-line placed text.
/// </summary>
public sealed record TextArguments(
    [property: JsonRequired] CadPoint Position,
    [property: JsonRequired] string Content,
    double Height = 2.5,
    double RotationDegrees = 0,
    string? Layer = null,
    string? Purpose = "text")
    : DrawingArguments(Layer, Purpose);
