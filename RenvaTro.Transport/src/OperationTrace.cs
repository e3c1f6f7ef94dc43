/*
 * Tags trace events with the current task and its parent, then hands each event to its
 * subscribers. Begin stores a task context in an AsyncLocal that flows with async calls. It
 * returns a scope whose disposal restores the earlier context, so scopes must be disposed in
 * reverse order. Record combines its arguments with that context, and Failure and Reason supply
 * the result and reason categories. The event, result and reason kinds are defined at the end.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO;
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public sealed record OperationTraceEntry(
    DateTimeOffset AtUtc,
    OperationEvent Event,
    string? TaskId,
    string? RequestId,
    string? ToolId,
    OperationResult Result,
    long Milliseconds,
    int? ProcessId = null,
    int? HttpStatus = null,
    int? Bytes = null,
    int? ToolCount = null,
    bool Correction = false,
    bool? RefreshConfirmed = null,
    PlanningTaskState? State = null,
    string? ParentTaskId = null,
    CadReadiness? CadState = null,
    OperationReason Reason = OperationReason.None);

public static class OperationTrace
{
    public static event Action<OperationTraceEntry>? Recorded;
    // Context follows the async request; nested planning receives its parent.
    private static readonly AsyncLocal<Context?> Task = new();
    public static bool HasTask => Task.Value is not null;
    /// <summary>
    /// Only a string that parses as a Guid opens a task; anything else, including null, clears the
    /// context until the scope is disposed. Re-entering the current task keeps that task's parent:
    /// inside A (no parent), Begin(B) gives B with parent A, while Begin(A) gives A with no parent.
    /// </summary>
    public static IDisposable Begin(string? taskId)
    {
        var previous = Task.Value;
        Task.Value = Guid.TryParse(taskId, out _)
            ? new(taskId!, previous?.Id == taskId ? previous.Parent : previous?.Id)
            : null;
        return new Scope(previous);
    }
    public static void Record(
        OperationEvent kind,
        string? requestId = null,
        string? toolId = null,
        OperationResult result = OperationResult.Pending,
        long milliseconds = 0,
        int? processId = null,
        int? httpStatus = null,
        int? bytes = null,
        int? toolCount = null,
        bool correction = false,
        bool? refreshConfirmed = null,
        string? taskId = null,
        PlanningTaskState? state = null,
        CadReadiness? cadState = null,
        OperationReason reason = OperationReason.None)
    {
        // An explicit taskId replaces only the task id; the parent still comes from the ambient
        // context.
        var entry = new OperationTraceEntry(
            DateTimeOffset.UtcNow,
            kind,
            taskId ?? Task.Value?.Id,
            requestId,
            toolId,
            result,
            milliseconds,
            processId,
            httpStatus,
            bytes,
            toolCount,
            correction,
            refreshConfirmed,
            state,
            Task.Value?.Parent,
            cadState,
            reason);
        // Each listener is called separately, so one that throws does not stop the others; its
        // exception is discarded.
        foreach (var observer in Recorded?.GetInvocationList() ?? [])
            try { ((Action<OperationTraceEntry>)observer)(entry); }
            catch { }
    }
    /// <summary>
    /// Cancellation is checked first, so subclasses such as TaskCanceledException also map to
    /// Cancelled.
    /// </summary>
    internal static OperationResult Failure(Exception error) => error switch
    {
        OperationCanceledException => OperationResult.Cancelled,
        IOException or HttpRequestException => OperationResult.TransportError,
        InvalidDataException or JsonException => OperationResult.InvalidResponse,
        _ => OperationResult.Unknown
    };
    /// <summary>
    /// Exact codes are matched before prefixes; for example, "invalid_width" gives Validation,
    /// while an empty string gives Other.
    /// </summary>
    internal static OperationReason Reason(string? code) => code switch
    {
        null => OperationReason.None,
        "geometry_preflight_failed" or "geometry_design_required" => OperationReason.GeometryConstraint,
        "design_dimension_conflict" => OperationReason.DimensionConflict,
        "cad_not_ready" or "plan_context_changed" => OperationReason.CadState,
        "selection_required" or "selection_expired" => OperationReason.Selection,
        "tool_not_registered" or "planning_scope_miss" => OperationReason.MissingCapability,
        _ when code.StartsWith("account_", StringComparison.Ordinal) => OperationReason.Account,
        _ when code.StartsWith("invalid_", StringComparison.Ordinal) => OperationReason.Validation,
        _ => OperationReason.Other
    };
    private sealed record Context(string Id, string? Parent);
    private sealed class Scope(Context? previous) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            // A second Dispose does nothing, so it cannot overwrite the context of a scope that
            // was opened later.
            if (_disposed) return;
            _disposed = true;
            Task.Value = previous;
        }
    }
}

public sealed record PlanningActivity(string Title, string Summary, int Stage = 0);
public sealed record PlanningPhaseTiming(string Phase, long Milliseconds);

public enum OperationEvent
{
    ApplicationStarted,
    AssistantStopped,
    TaskStarted,
    TaskState,
    AccountVerificationStarted,
    AccountVerificationCompleted,
    ModelRequested,
    ModelResponded,
    ProviderRequest,
    ProviderAnswer,
    ProviderFailed,
    PlanReviewed,
    DesignCompiled,
    DesignChecked,
    probe_started,
    probe_ended,
}

/// <summary>Pending, the default, means the outcome is not known yet; None that the event has none.</summary>
public enum OperationResult
{
    Pending,
    None,
    NotRequired,
    Success,
    Failed,
    Cancelled,
    TimedOut,
    TransportError,
    InvalidResponse,
    Unknown,
}

public enum OperationReason
{
    None,
    Account,
    CadState,
    Selection,
    Validation,
    MissingCapability,
    GeometryConstraint,
    DimensionConflict,
    UndefinedDimension,
    DesignCalculation,
    NeedsAnswer,
    CompileFailed,
    Other,
}
