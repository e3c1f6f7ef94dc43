/*
 * Records a workflow object's identity, target, handles and version, plus a permission check
 * outcome.
 */
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public sealed record WorkflowObject(
    string Id,
    string Kind,
    WorkflowTarget Target,
    IReadOnlyList<string> Handles,
    string Version);

public sealed record WorkflowCheck(bool Allowed, string Message = "", string? Code = null);
