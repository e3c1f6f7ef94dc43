/*
 * Defines the stored form of a drawing workflow run, its overall states, and the executor contract
 * whose checks and stage calls produce the data kept in it.
 */
using System.Text.Json;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

/// <summary>
/// Revision defaults to zero when not supplied, so every snapshot built without it starts at the
/// same revision.
/// </summary>
public sealed record WorkflowSnapshot(
    int SchemaVersion,
    string Id,
    string Request,
    string Fingerprint,
    WorkflowState State,
    string Summary,
    IReadOnlyList<WorkflowStageRecord> Stages,
    IReadOnlyList<WorkflowObject> Objects,
    IReadOnlyList<WorkflowEvent> Events,
    IReadOnlyDictionary<string, JsonElement> Inputs,
    long Revision = 0);

public interface IWorkflowExecutor
{
    Task<WorkflowCheck> PreflightAsync(DrawingWorkflow plan, IReadOnlyList<WorkflowOutcome> selected, IReadOnlyDictionary<string, JsonElement> inputs, CancellationToken token);
    Task<WorkflowCheck> ValidateAsync(WorkflowOutcome outcome, IReadOnlyList<WorkflowObject> existing, CancellationToken token);
    Task<WorkflowStageResult> ExecuteAsync(WorkflowStageRequest request, CancellationToken token);
    Task<WorkflowInspection> InspectAsync(WorkflowStageRequest request, CancellationToken token);

    /// <summary>
    /// This default always reports success with an empty message, so an executor that does not
    /// override it never rejects completed results.
    /// </summary>
    Task<WorkflowCheck> VerifyCompletedAsync(WorkflowOutcome outcome, IReadOnlyList<WorkflowObject> objects, CancellationToken token)
        => Task.FromResult(new WorkflowCheck(true, "", null));
}

public enum WorkflowState
{
    Ready,
    Running,
    NeedsInput,
    Blocked,
    Partial,
    Completed,
    Stopped,
    Unknown,
    Expired,
    ChangesPending,
}
