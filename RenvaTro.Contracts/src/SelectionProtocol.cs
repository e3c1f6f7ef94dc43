/*
 * Records describe the current drawing selection: selection and document ids, the current layer
 * and the layer count, plus each selected object's handle, type and editability.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Contracts;

public sealed record SelectedCadEntity(
    [property: JsonRequired] string Handle,
    [property: JsonRequired] string Type,
    [property: JsonRequired] bool Editable,
    string? Reason = null);

public sealed record CadSelectionSnapshot(
    [property: JsonRequired] string SelectionId,
    [property: JsonRequired] string DocumentId,
    [property: JsonRequired] string CurrentLayer,
    [property: JsonRequired] int LayerCount,
    [property: JsonRequired] SelectedCadEntity[] Objects);
