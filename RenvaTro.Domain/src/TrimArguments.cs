/*
 * Trim inputs name entities by handle; JSON must include KeepStart too, since it has no default.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record TrimArguments(
    string SelectionId,
    [property: JsonRequired] string TargetHandle,
    [property: JsonRequired] string BoundaryHandle,
    [property: JsonRequired] bool KeepStart)
    : EditingArguments(SelectionId);
