/*
 * Immutable request that hands a stage its outcome, along with string-keyed objects and raw JSON
 * inputs.
 */
using System.Text.Json;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public sealed record WorkflowStageRequest(
    WorkflowOutcome Outcome,
    WorkflowStage Stage,
    IReadOnlyDictionary<string, WorkflowObject> Objects,
    IReadOnlyDictionary<string, JsonElement> Inputs);
