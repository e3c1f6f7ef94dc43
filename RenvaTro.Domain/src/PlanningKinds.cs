/*
 * Kinds of a planning reply, states of a planning task, and whether a planning provider is the
 * remote service or a local one.
 */
namespace RenvaTro.Domain;

public enum PlanningReplyKind
{
    Plan,
    Clarification,
    Refusal
}

public enum PlanningTaskState
{
    Idle,
    Planning,
    Blocked,
    Ready,
    Executing,
    Completed,
    Failed,
    Stopped,
    Unknown,
    Expired,
    Review,
    Answered
}

/// <summary>Only Remote runs under the planning deadline; the desktop labels a local provider "开发模拟".</summary>
public enum PlanningProviderMode
{
    Remote
}
