/*
 * Immutable records for chat messages, drawing context with selected entities and optional
 * parametric parts, and tool schemas with JSON parameters.
 */
using System.Collections.Generic;
using System.Text.Json;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed record PlanningMessage(string Role, string Content);
public sealed record PlanningContext(string DrawingName, string CurrentLayer, int LayerCount, IReadOnlyList<SelectedCadEntity> SelectedObjects, IReadOnlyList<ParametricPartSnapshot>? ParametricParts = null);
public sealed record PlanningToolSchema(string Id, string Name, JsonElement Parameters);
