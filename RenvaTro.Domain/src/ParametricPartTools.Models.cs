using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>参数化零件的状态快照</summary>
public sealed record ParametricPartSnapshot(
    string Id,
    string Kind,
    string Name,
    int Revision,
    string StateToken,
    JsonElement Parameters,
    bool Editable = true,
    string? Reason = null,
    bool Selected = false,
    bool HandEdited = false);
