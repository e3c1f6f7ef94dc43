using System;

namespace RenvaTro.Domain;

/// <summary>
/// Describes an available tool and whether it changes the drawing.
/// </summary>
public sealed record ToolDefinition(string Id, string Name, Type ArgumentType, bool MutatesDrawing);
