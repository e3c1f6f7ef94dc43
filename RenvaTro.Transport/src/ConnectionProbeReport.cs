/*
 * Records the result of a connection probe to the gateway and to CAD, each with response time,
 * optional HTTP status, readiness and failure text.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Transport;

public sealed record ConnectionProbePart(
    bool Responded,
    long Milliseconds,
    int? HttpStatus = null,
    CadReadiness? Readiness = null,
    string? Failure = null);

public sealed record ConnectionProbeReport(
    string Id,
    ConnectionProbePart Gateway,
    ConnectionProbePart Cad,
    bool ModelTested = false,
    bool DrawingModified = false);
