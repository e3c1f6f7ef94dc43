/*
 * Pairs an InternalId string with a complete BomRowDraft holding the new content.
 */
namespace RenvaTro.Domain;

public sealed record BomReplacementRow(
    string InternalId,
    BomRowDraft Row);
