/*
 * Scaling inputs; deserializing JSON that omits Center or Factor throws.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record ScaleArguments(
    string SelectionId,
    [property: JsonRequired] CadPoint Center,
    [property: JsonRequired] double Factor)
    : EditingArguments(SelectionId);
