/*
 * Holds one dimension: symbol, measured value, points, text and layer.
 */
namespace RenvaTro.Domain;

public sealed record BearingObservedDimension(
    string Symbol, double Measurement, CadPoint First, CadPoint Second,
    CadPoint DimensionLine, string Text, string Layer);
