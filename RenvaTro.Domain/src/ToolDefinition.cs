using System;

namespace RenvaTro.Domain;

/// <summary>
/// Describes an available tool and whether it changes the drawing.
/// </summary>
public sealed record ToolDefinition(string Id, string Name, Type ArgumentType, bool MutatesDrawing)
{
    public ToolExecution Execution { get; init; } = ToolExecution.Cad;
}

/// <summary>Cad tools run in the CAD plug-in; LocalUi tools open a panel in the desktop only.</summary>
public enum ToolExecution { Cad, LocalUi }
