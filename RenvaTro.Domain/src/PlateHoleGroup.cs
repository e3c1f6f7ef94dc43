using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// 一组同型孔的参数。
/// </summary>
public sealed record PlateHoleGroup(
    [property: JsonRequired] double X,
    [property: JsonRequired] double Y,
    [property: JsonRequired] double D,
    int Nx = 1,
    int Ny = 1,
    double Dx = 0,
    double Dy = 0,
    string Datum = "bottomLeft",
    int? Vertex = null,
    string? Fit = null,
    double? Upper = null,
    double? Lower = null,
    string Kind = "through",
    double? Cd = null,
    double? Cdepth = null,
    double? Angle = null,
    double? Pitch = null);
