using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>
/// A JSON object shared by a model and a native CAD tool.
/// </summary>
public sealed record StructuredToolInput(string ToolId, JsonElement Arguments);
