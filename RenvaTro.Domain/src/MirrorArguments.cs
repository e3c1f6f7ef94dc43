/*
 * The mirror axis passes through AxisStart and AxisEnd; an omitted KeepOriginal defaults to true.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record MirrorArguments(
    string SelectionId,
    [property: JsonRequired] CadPoint AxisStart,
    [property: JsonRequired] CadPoint AxisEnd,
    bool KeepOriginal = true)
    : EditingArguments(SelectionId);
