/*
 * Corner inputs name two entities by handle; JSON missing either handle or Size fails to
 * deserialize.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record CornerArguments(
    string SelectionId,
    [property: JsonRequired] string FirstHandle,
    [property: JsonRequired] string SecondHandle,
    [property: JsonRequired] double Size)
    : EditingArguments(SelectionId);
