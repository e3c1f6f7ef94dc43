using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>判层能看到的工具范围：范围名称、可用工具清单、附带的规则文本，以及是否为完整范围（<see cref="IsFull"/>）。</summary>
public sealed record PlanningToolScope(
    string Name,
    IReadOnlyList<PlanningToolSchema> Tools,
    string Rules = "",
    bool IsFull = false);
