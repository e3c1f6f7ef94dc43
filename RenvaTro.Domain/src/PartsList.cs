using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// One part item listed in the bill of materials.
/// </summary>
public sealed record DesignPartItem(
    [property: JsonRequired] string Id,
    int Count = 1);

/// <summary>
/// Where a parts list (材料表) is placed.
/// </summary>
public sealed record DesignPartPlace(
    [property: JsonRequired] string View,
    string Relation = "below",
    double Gap = 10.0);

/// <summary>
/// A parts list (材料表): item/count rows placed relative to a view.
/// </summary>
public sealed record DesignPartGroup(
    [property: JsonRequired] string Name,
    [property: JsonRequired] DesignPartItem[] Items,
    [property: JsonRequired] DesignPartPlace Place);

/// <summary>
/// The drawing notes block (技术要求): a title line followed by body text.
/// </summary>
public sealed record DesignNotes(
    [property: JsonRequired] string[] Lines,
    string Title = "技术要求",
    double TextHeight = 3.5);
