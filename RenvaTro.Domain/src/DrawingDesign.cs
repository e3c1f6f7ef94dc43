/*
 * Declares the JSON shape of a two-dimensional design: shared named parameters, views that group
 * step numbers, contours that chain step outputs as edges, and dimension checks that relate
 * measured steps to parameters. System.Text.Json rejects input missing Parameters or Views, while
 * contours, checks and the 5 default view gap are optional.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Provider-neutral two-dimensional drawing design. Geometry is declared as explicit
/// step outputs so existing deterministic drawing tools remain the construction layer.
/// </summary>
public sealed record DrawingDesign(
    [property: JsonRequired]
    Dictionary<string, double> Parameters,
    [property: JsonRequired]
    DrawingView[] Views,
    DrawingContour[]? Contours = null,
    DrawingCheck[]? Checks = null,
    double MinimumViewGap = 5);

public sealed record DrawingView(
    [property: JsonRequired] string Name,
    [property: JsonRequired] int[] Steps);

public sealed record DrawingEdgeReference(
    [property: JsonRequired] int Step,
    bool Reverse = false);

public sealed record DrawingContour(
    [property: JsonRequired] string Name,
    [property: JsonRequired] DrawingEdgeReference[] Edges,
    bool Closed = true,
    bool Smooth = false);

public sealed record DrawingCheck(
    [property: JsonRequired] string Measure,
    [property: JsonRequired] int First,
    int? Second = null,
    string? Parameter = null,
    string? SubtractParameter = null,
    double Factor = 1);
