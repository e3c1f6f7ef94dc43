/*
 * Immutable record of a planning task's state, rounds, messages, optional plan, context and error.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

public sealed record PlanningTaskSnapshot(string Id, PlanningTaskState State,string Provider,string Message,int Rounds,ToolPlan? Plan,
    IReadOnlyList<PlanningMessage> Messages,PlanningContext? Context = null,string? ErrorCode = null,string? DesignSummary=null);
