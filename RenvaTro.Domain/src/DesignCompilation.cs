/*
 * Pairs a compiled plan with a message and error code; optional fields carry drawing JSON,
 * candidate parameter values and given dimensions.
 */
using System.Collections.Generic;

namespace RenvaTro.Domain;

public sealed record DesignChoice(string Description, string Parameter, double Value);

public sealed record DesignCompilation(
    string PlanJson,
    string Message,
    string ErrorCode,
    string? DrawingJson = null,
    IReadOnlyList<DesignChoice>? Choices = null,
    string? InternalDetail = null,
    bool Adjusted = false,
    IReadOnlyDictionary<string, double>? GivenDimensions = null)
{
    /// <summary>
    /// Matches only this exact, case-sensitive code.
    /// </summary>
    public bool NeedsAnswer => ErrorCode == "design_dimension_conflict";
}
