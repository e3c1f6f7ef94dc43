/*
 * Every field defaults to null, so a patch names only the fields it sets.
 */
namespace RenvaTro.Domain;

public sealed record BomRowPatch(
    string? Sequence = null,
    string? Code = null,
    string? Name = null,
    string? Quantity = null,
    string? Material = null,
    string? UnitWeight = null,
    string? TotalWeight = null,
    string? Remark = null);
