/*
 * Holds the measurements gathered for one planning request and its reply.
 */
using RenvaTro.Domain;

namespace RenvaTro.Transport;

/// <summary>
/// Starts at stage "preparing" with zero counters. Optional values stay null until they are known.
/// </summary>
public sealed record PlanningExchangeMetrics(
    string RequestId,
    int ToolCount,
    int RequestBytes,
    int? HttpStatus = null,
    int? PromptTokens = null,
    int? CompletionTokens = null,
    long ElapsedMilliseconds = 0,
    string Stage = "preparing",
    long? HeaderWaitMilliseconds = null,
    long? BodyReadMilliseconds = null,
    int ResponseBytes = 0,
    int Attempts = 0,
    PlanningNetworkTiming[]? NetworkTimings = null,
    PlanningNetworkFailure? Failure = null,
    string? Reply = null,
    string? Model = null);
