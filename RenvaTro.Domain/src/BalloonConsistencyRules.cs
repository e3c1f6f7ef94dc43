/*
 * Result records for numbered-balloon checks: counts for each category, the row ids that need
 * repair, and issue messages.
 */
namespace RenvaTro.Domain;

public sealed record BalloonValueObservation(string Handle, string InternalId, string Sequence);

public sealed record BalloonConsistencyResult(
    int RegisteredCount,
    int CopyCount,
    int OrphanCount,
    int MismatchedCount,
    int MissingRegisteredCount,
    int ConflictRows,
    Guid[] RowsToRepair,
    string[] Issues);
