/*
 * Immutable stage-result record, plus an inspection record that may attach a stage result as
 * evidence, and the kinds both report.
 */
using System.Text.Json;

namespace RenvaTro.Transport;

/// <summary>
/// Kind and Message are required; every other member defaults to null or false.
/// </summary>
public sealed record WorkflowStageResult(
    WorkflowResultKind Kind,
    string Message,
    IReadOnlyList<WorkflowObject>? Objects = null,
    IReadOnlyList<string>? MissingInputs = null,
    bool RefreshCompleted = false,
    string? ErrorCode = null);

public sealed record WorkflowInspection(
    WorkflowInspectionKind Kind,
    WorkflowStageResult? Evidence = null);

public enum WorkflowResultKind
{
    Completed,
    NotApplied,
    NeedsInput,
    Unknown,
}

/// <summary>Committed: the stage's exact receipt was found, and Evidence carries it.</summary>
public enum WorkflowInspectionKind
{
    Unknown,
    NotApplied,
    Committed,
}
