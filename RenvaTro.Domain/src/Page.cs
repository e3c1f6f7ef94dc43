/*
 * Defines the structured BOM row record and the document that holds the rows.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// One row of the structured BOM data, keyed by its internal identity.
/// </summary>
public sealed record BomRow(
    Guid InternalId,
    string Sequence,
    string Code,
    string Name,
    string Quantity,
    string Material,
    string UnitWeight,
    string TotalWeight,
    string Remark);

/// <summary>
/// Versioned set of BOM rows; BomConsistency keys these rows by InternalId.
/// </summary>
public sealed record BomDataDocument(
    int Version,
    BomRow[] Rows);
