/*
 * Defines the immutable records that describe a drawing task: its status, numbered steps, target
 * CAD document, drawn entity handles and available actions. Status names the desktop uses for the
 * same states are aliases of one value, so comparisons and switches agree whichever name is used.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Transport;

public enum DrawingTaskStatus
{
    Understanding,
    NeedsInput,
    NeedsConfirmation,
    Drawing,
    Succeeded,
    PartiallyCompleted,
    Failed,
    Cancelled,
    Unknown,
    Pending,
    Paused,
    Draft,
    Completed = Succeeded,
    Stopped = Cancelled,
}

/// <summary>Buttons a task card offers for its current status.</summary>
public enum DrawingTaskAction
{
    Stop,
    Answer,
    Confirm,
    Edit,
    CheckDrawing,
    CopyResult,
    ShowResult,
}

/// <summary>Stable CAD identity for making task-list selection survive ordinary taskpane updates.</summary>
public sealed record DrawingTaskTarget(
    int ProcessId,
    string SessionId,
    string DocumentId,
    string DocumentName);

public sealed record DrawingTaskStep(
    int Number,
    string Name,
    bool Completed);

/// <summary>
/// Only id, request, status and summary are required. A snapshot built from those alone has no
/// steps, target, handles or actions, and both flags are false.
/// </summary>
public sealed record DrawingTaskSnapshot(
    string Id,
    string Request,
    DrawingTaskStatus Status,
    string Summary,
    string? PlanId = null,
    string? ErrorCode = null,
    IReadOnlyList<DrawingTaskStep>? Steps = null,
    DrawingTaskTarget? Target = null,
    IReadOnlyList<string>? EntityHandles = null,
    bool HasGeometry = false,
    bool RefreshCompleted = false,
    IReadOnlyList<DrawingTaskAction>? Actions = null);
