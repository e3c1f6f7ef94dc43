/*
 * A tool identifier paired with its JSON arguments, forming one plan step.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

public sealed record PlannedTool(string ToolId, JsonElement Arguments);
