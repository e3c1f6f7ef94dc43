using System.Collections.Generic;

namespace RenvaTro.Domain;

/// <summary>One circular hole (or a grid of holes) on a bend-part face: <c>Face</c> index, diameter <c>D</c>,
/// count <c>N</c>, optional position <c>At</c>, <c>Rows</c> and optional <c>Pitch</c>.</summary>
public sealed record BendHole(
    [property: System.Text.Json.Serialization.JsonRequired] int Face,
    [property: System.Text.Json.Serialization.JsonRequired] double D,
    int N = 1,
    double? At = null,
    int Rows = 1,
    double? Pitch = null);

/// <summary>Sheet-metal part drawing: <c>Legs</c> are the face lengths, <c>Base</c> the face to lay flat;
/// <c>Directions</c> gives optional per-bend direction hints. Optional <c>Holes</c> and <c>Design</c> add holes
/// and design details on the part.</summary>
public sealed record BendDrawingArguments(
    [property: System.Text.Json.Serialization.JsonRequired] double[] Legs,
    string[]? Directions = null,
    double? Width = null,
    double? Thickness = null,
    double? InnerRadius = null,
    int? Base = null,
    string Name = "钣金件",
    string? Material = null,
    string[]? Tech = null,
    string[]? Assumptions = null,
    string? Paper = null,
    double? Scale = null,
    string? Orientation = null,
    CadPoint? Origin = null,
    Dictionary<string, string>? Title = null,
    BendHole[]? Holes = null,
    PartDesign? Design = null);
