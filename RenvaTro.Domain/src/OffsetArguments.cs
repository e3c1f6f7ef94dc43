using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Arguments for the Offset drawing tool — a copy of an existing drawing entity
/// displaced a fixed distance.
/// </summary>
public sealed record OffsetArguments(
    [property: JsonRequired] string Handle,
    [property: JsonRequired] double Distance,
    string? Layer = null,
    string? Purpose = null)
    : DrawingArguments(Layer, Purpose);
