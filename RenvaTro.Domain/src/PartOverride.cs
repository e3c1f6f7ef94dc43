using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>一处手改的尺寸：哪一段（Key）、哪个尺寸（d / l / bore）、手改的值，以及给人看的段名。</summary>
public sealed record PartOverride(
    [property: JsonRequired] string Key,
    [property: JsonRequired] string Field,
    [property: JsonRequired] double Value,
    string? Label = null);
