/*
 * Positional records hold plate data that System.Text.Json builds through their constructors. A
 * property marked JsonRequired makes deserialization fail when it is absent. An omitted optional
 * parameter takes its declared default, so a PlateSlot without Angle, Nx, Ny, Dx or Dy gives one
 * slot at angle 0.
 */
namespace RenvaTro.Domain;

/// <summary>Gabarit otverstiy (slots) v standarte detali.</summary>
public sealed record PlateSlot(
    [property: System.Text.Json.Serialization.JsonRequired] double X,
    [property: System.Text.Json.Serialization.JsonRequired] double Y,
    [property: System.Text.Json.Serialization.JsonRequired] double Length,
    [property: System.Text.Json.Serialization.JsonRequired] double Width,
    double Angle = 0,
    int Nx = 1,
    int Ny = 1,
    double Dx = 0,
    double Dy = 0);

/// <summary>Dekorativnaya liniya / duga u vikroeni (ne router).</summary>
public sealed record PlateFeatureCurve(
    CadPoint Center,
    double Radius,
    double StartDegrees,
    double EndDegrees,
    bool Full,
    string Layer);

/// <summary>
/// Side and Value are both required strings, and nothing here checks what they contain.
/// </summary>
public sealed record PlateEdgeRoughness(
    [property: System.Text.Json.Serialization.JsonRequired] string Side,
    [property: System.Text.Json.Serialization.JsonRequired] string Value);

/// <summary>
/// Count becomes 1 when the JSON omits it; zero or negative counts are not rejected here.
/// </summary>
public sealed record PlatePartItem(
    [property: System.Text.Json.Serialization.JsonRequired] string Id,
    int Count = 1);

public sealed record PlateDatum(
    [property: System.Text.Json.Serialization.JsonRequired] string Letter,
    [property: System.Text.Json.Serialization.JsonRequired] string Side);

/// <summary>
/// Only Spec is required, and Side and Hole stay null when they are omitted.
/// </summary>
public sealed record PlateGeometricTolerance(
    [property: System.Text.Json.Serialization.JsonRequired] string Spec,
    string? Side = null,
    int? Hole = null);
