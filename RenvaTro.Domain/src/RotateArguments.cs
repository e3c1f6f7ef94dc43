/*
 * Rotation inputs; JSON without Center or Degrees fails to deserialize.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record RotateArguments(
    string SelectionId,
    [property: JsonRequired] CadPoint Center,
    [property: JsonRequired] double Degrees)
    : EditingArguments(SelectionId);
