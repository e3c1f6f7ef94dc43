using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>太极规划任务的本地轻落盘记录：任务编号、更新时间、状态、提供方、消息与轮数。</summary>
public sealed record PlanningTaskRecord(
    string Id,
    DateTimeOffset UpdatedAtUtc,
    PlanningTaskState State,
    string Provider,
    string Message,
    int Rounds);
