/*
 * Immutable row values, in which only Sequence is required and TotalWeight alone defaults to null
 * rather than empty.
 */
namespace RenvaTro.Domain;

public sealed record BomRowDraft(
    string Sequence,
    string Code = "",
    string Name = "",
    string Quantity = "",
    string Material = "",
    string UnitWeight = "",
    string? TotalWeight = null,
    string Remark = "");
