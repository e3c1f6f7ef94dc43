/*
 * Records for a resolved standard part: each assignment maps a spreadsheet column to a CAD block
 * parameter with its value kind and units. Success depends only on whether Plan is non-null.
 */
namespace RenvaTro.Domain;

public sealed record StandardPartParameterAssignment(
    string ExcelColumn,
    string CadBlock,
    string CadParameter,
    string Value,
    StandardPartCadValueKind CadValueKind,
    string CadUnits);

public sealed record StandardPartInstancePlan(
    string Name,
    string VersionId,
    string Specification,
    string? Length,
    bool UsedDefaultLength,
    StandardPartParameterAssignment[] Assignments);

public sealed record StandardPartPlanResult(
    string ErrorCode,
    string Message,
    StandardPartInstancePlan? Plan)
{
    public bool Success => Plan is not null;
}
