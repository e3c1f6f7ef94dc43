/*
 * Direction and section view records; a section view only deserializes if its JSON carries the cut
 * angle.
 */
using System.Text.Json.Serialization;
namespace RenvaTro.Domain;

public sealed record SheetDirectionView(string Name = "A", double AngleDegrees = 0, CadPoint? Center = null);

public sealed record SheetSectionView(
    string Name = "A",
    [property: JsonRequired] double CutAngleDegrees = 0,
    CadPoint? Center = null);
