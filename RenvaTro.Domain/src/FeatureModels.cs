/*
 * Immutable records for arc geometry, dimension annotations and audit outcomes; instances compare
 * by value.
 */
namespace RenvaTro.Domain;

public sealed record FeatureArc(CadPoint Center, double Radius, double StartAngle, double Sweep, string Layer);

/// <summary>
/// Only measurement and diameter flag are required; other fields default to null.
/// </summary>
public sealed record FeatureDimension(
    double Measurement,
    bool Diameter,
    CadPoint? Position = null,
    CadPoint? Start = null,
    CadPoint? End = null,
    string? Text = null,
    string? Kind = null,
    string? Layer = null);

public sealed record FeatureAuditResult(bool Success, string Message, int CheckedFeatures);
