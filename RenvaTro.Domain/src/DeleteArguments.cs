/*
 * Deletion needs only the selection identifier, which is passed unchanged to the base record.
 */
namespace RenvaTro.Domain;

public sealed record DeleteArguments(
    string SelectionId)
    : EditingArguments(SelectionId);
