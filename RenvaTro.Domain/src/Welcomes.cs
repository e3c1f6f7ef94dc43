using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>
/// Descriptor for a single welcome example.
/// </summary>
public sealed record WelcomeExample(
    string Id,
    string Title,
    string Description,
    string Prompt,
    string ToolId,
    JsonElement Arguments,
    bool Designed = false);

/// <summary>Arguments for the flange welcome examples.</summary>
public sealed record FlangeExampleArguments(string ExampleId);
