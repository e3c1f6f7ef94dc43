/*
 * Immutable records of a stage's state and attempts, and of a numbered, timestamped event that
 * refers to its stage by id, and the states a stage can be in.
 */
namespace RenvaTro.Transport;

public sealed record WorkflowStageRecord(
    string Id,
    WorkflowStageState State,
    int Attempts,
    string? Message,
    IReadOnlyList<string>? MissingInputs,
    IReadOnlyList<string>? UsedInputs = null);

public sealed record WorkflowEvent(
    long Number,
    string StageId,
    string Kind,
    string? Message,
    DateTimeOffset At);

public enum WorkflowStageState
{
    Pending,
    Running,
    NeedsInput,
    Blocked,
    Failed,
    Completed,
    Unknown,
    Cancelled,
}
