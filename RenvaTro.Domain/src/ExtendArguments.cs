/*
 * Same shape as the trim inputs; ExtendStart must appear in JSON rather than default to false.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record ExtendArguments(
    string SelectionId,
    [property: JsonRequired] string TargetHandle,
    [property: JsonRequired] string BoundaryHandle,
    [property: JsonRequired] bool ExtendStart)
    : EditingArguments(SelectionId);
