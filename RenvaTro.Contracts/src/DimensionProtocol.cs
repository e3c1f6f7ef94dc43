/*
 * Records report a batch dimensioning run: the source object count, the created handles, and each
 * skipped object's handle with its reason.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Contracts;

public sealed record DimensionSkippedObject(
    [property: JsonRequired] string Handle,
    [property: JsonRequired] string Reason);

public sealed record DimensionBatchResult(
    [property: JsonRequired] int SourceCount,
    [property: JsonRequired] string[] CreatedHandles,
    [property: JsonRequired] DimensionSkippedObject[] Skipped);
