using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// A drawn view — a named collection of geometry objects.
/// </summary>
public sealed record DesignView(
    [property: JsonRequired] string Name,
    [property: JsonRequired] DesignObject[] Objects);

/// <summary>
/// One traversable edge of a contour. When <see cref="Reverse"/> is true the
/// geometry is walked against its natural direction.
/// </summary>
public sealed record DesignEdge(
    [property: JsonRequired] string Object,
    bool Reverse = false);

/// <summary>
/// A named contour composed of <see cref="Edges"/>.
/// </summary>
public sealed record DesignContour(
    [property: JsonRequired] string Name,
    [property: JsonRequired] DesignEdge[] Edges,
    bool Closed = true,
    bool Smooth = false);

/// <summary>
/// A verifiable engineering relation between two geometry objects.
/// </summary>
public sealed record DesignCheck(
    [property: JsonRequired] string Measure,
    [property: JsonRequired] string First,
    string? Second = null,
    string? Parameter = null,
    string? SubtractParameter = null,
    double Factor = 1.0);
