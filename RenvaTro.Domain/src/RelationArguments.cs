namespace RenvaTro.Domain;

/// <summary>
/// Arguments for the relation-drawing tools, which place a line relative to a
/// reference line. The optional fields let the same record serve every tool in
/// the family.
/// </summary>
public sealed record RelationArguments(
    string? ReferenceHandle = null,
    CadPoint? ReferenceStart = null,
    CadPoint? ReferenceEnd = null,
    double? Distance = null,
    CadPoint? Foot = null,
    double? Length = null,
    string Side = "left",
    string? Layer = null,
    string? Purpose = null)
    : DrawingArguments(Layer, Purpose);
