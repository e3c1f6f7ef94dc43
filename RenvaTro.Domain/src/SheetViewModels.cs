/*
 * Immutable records that describe how views are placed on a drawing sheet. Option records
 * configure each view, the arguments pair a drawing plan with a stored flange receipt id, and each
 * view definition is paired with its line segments and label point.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Because of JsonRequired, JSON without HoleIndex fails to deserialize; the default of 1 applies
/// only when the record is built in code.
/// </summary>
public sealed record SheetDetailView(
    string Name = "Ⅰ",
    [property: JsonRequired]
    int HoleIndex = 1,
    double? Radius = null,
    double Scale = 1,
    CadPoint? Center = null);
public sealed record SheetViewOptions(
    string Projection = "first",
    string MainName = "主视图",
    string TopName = "俯视图",
    SheetDirectionView Directional = null!,
    double TextHeight = 3.5,
    double? Scale = null,
    SheetSectionView Section = null!,
    SheetDetailView Detail = null!);
/// <summary>工程图纸视图参数。</summary>
public sealed record SheetViewsArguments(
    [property: JsonRequired]
    SheetDrawingArguments Plan,
    [property: JsonRequired]
    string FlangeReceiptId);
public sealed record SheetViewDefinition(
    string Id,
    string Name,
    string Kind,
    CadPoint Center,
    double AngleDegrees,
    double Scale,
    CadPoint Horizontal = default,
    double AxialVertical = 1,
    CadPoint SourceCenter = default,
    double CropRadius = 0,
    double Magnification = 1,
    string DisplayRatio = "",
    string SourceFeature = "");
public sealed record SheetViewGeometry(SheetViewDefinition Definition, FlangeSegment[] Lines, CadPoint Label);
