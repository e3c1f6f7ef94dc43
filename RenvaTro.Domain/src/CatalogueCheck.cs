/*
 * Records that compare catalogued bolt dimensions with the values the drawing uses. Each
 * CatalogDimensionCheck holds one dimension's source range and whether the drawing value matches
 * it. BoltProductReview gathers these checks for one product row and derives whether the drawing
 * agrees.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>
/// One catalogued dimension read against its source range, beside the drawing's own value.
/// </summary>
public sealed record CatalogDimensionCheck(
    string Key,
    string Label,
    double DrawingValue,
    double SourceMinimum,
    double? SourceMaximum,
    string SourceMeaning,
    string Locator,
    bool Matches);

/// <summary>
/// A product family's catalogue source read against what the drawing draws.
/// </summary>
/// <param name="CheckedOn">The date the source was read.</param>
/// <param name="ProductSourceUrl">Where the product's table was read from.</param>
/// <param name="SupplierStandard">The standard the checked values belong to.</param>
/// <param name="ProductCode">The part number of the row the tables were read against.</param>
/// <param name="SourceRead">True where the values were read from the product's own source.</param>
/// <param name="Dimensions">One check per catalogued dimension.</param>
/// <param name="Scope">What the review covers.</param>
public sealed record BoltProductReview(
    DateOnly CheckedOn,
    string ProductSourceUrl,
    string SupplierStandard,
    string ProductCode,
    bool SourceRead,
    IReadOnlyList<CatalogDimensionCheck> Dimensions,
    string Scope)
{
    /// <summary>
    /// True only when the source was read, there are exactly five checks and every one matches.
    /// Four matching checks give false.
    /// </summary>
    public bool DrawingValuesMatch =>
        SourceRead && Dimensions.Count == 5 && Dimensions.All(d => d.Matches);
    /// <summary>
    /// Returns false whatever the record holds.
    /// </summary>
    public bool GbStandardTableVerified => false;
}
