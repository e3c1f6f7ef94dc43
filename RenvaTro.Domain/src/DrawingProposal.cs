/*
 * Models a proposed drawing for System.Text.Json, where deserialization fails unless the
 * Parameters and Views properties are both present.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>
/// Omitted optional members take their defaults: null, or 5 for MinimumViewGap.
/// </summary>
public sealed record DrawingProposal(
    [property: System.Text.Json.Serialization.JsonRequired] System.Collections.Generic.Dictionary<string, DesignParameter> Parameters,
    [property: System.Text.Json.Serialization.JsonRequired] DesignView[] Views,
    DesignRelation[]? Relations = null,
    System.Text.Json.JsonElement? Frame = null,
    DesignContour[]? Contours = null,
    DesignCheck[]? Checks = null,
    string[]? Assumptions = null,
    double MinimumViewGap = 5,
    DesignPartGroup[]? Parts = null,
    DesignNotes? Notes = null);
