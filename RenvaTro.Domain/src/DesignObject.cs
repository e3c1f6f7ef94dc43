/*
 * Records for design parameters, relations between named values and tool-based objects, read with
 * System.Text.Json. A JsonRequired property makes deserialization fail when it is absent, even
 * where a default is given.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RenvaTro.Domain;

public sealed record DesignParameter([property: JsonRequired] double Value,[property: JsonRequired] string Source="design",string? Label=null,double? Minimum=null,double? Maximum=null);
public sealed record DesignRelation([property: JsonRequired] string Name,[property: JsonRequired] string Left,[property: JsonRequired] string Right,string Relation="equal",string[]? Adjust=null);
public sealed record DesignObject([property: JsonRequired] string Name,[property: JsonRequired] string ToolId,[property: JsonRequired] JsonElement Arguments);
