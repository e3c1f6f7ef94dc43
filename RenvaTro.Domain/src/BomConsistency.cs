/*
 * Checks balloon observations against BOM rows and the balloon registry, and tallies the result.
 * Inspect rejects null or duplicate-handle observations and has BalloonAssociations.Classify label
 * each balloon. It then compares each non-orphan balloon's shown sequence with its BOM row and
 * counts registered balloons that were not seen. It also counts BOM rows whose registered balloons
 * disagree. At most twenty issue messages are kept, but every count stays complete.
 */
namespace RenvaTro.Domain;

/// <summary>
/// Pure consistency result for the structured BOM, its native table and balloons.
/// </summary>
public sealed record BomConsistencyReport(
    int BomRows,
    bool TableExpected,
    bool TablePresent,
    int TableMismatchCount,
    int RegisteredCount,
    int CopyCount,
    int OrphanCount,
    int BalloonMismatchCount,
    int MissingRegisteredCount,
    int ConflictRows,
    string[] Issues)
{
    /// <summary>
    /// Copy and registered counts and the table flags do not affect this; only the mismatch,
    /// orphan, missing and conflict counts must all be zero.
    /// </summary>
    public bool IsConsistent =>
        TableMismatchCount == 0 &&
        OrphanCount == 0 &&
        BalloonMismatchCount == 0 &&
        MissingRegisteredCount == 0 &&
        ConflictRows == 0;
}

public static class BomConsistency
{
    /// <summary>
    /// Classifies every live balloon value against frozen BOM data and the association registry.
    /// BOM rows are authoritative; observed balloons are never fed back into BOM prose.
    /// </summary>
    public static BalloonConsistencyResult Inspect(
        BomDataDocument bom,
        BalloonAssociationDocument registry,
        IEnumerable<BalloonValueObservation> observations)
    {
        BomData.Encode(bom);
        BalloonAssociations.Encode(registry);
        ArgumentNullException.ThrowIfNull(observations);
        var balloons = observations.ToArray();
        // Any runs first, so a null element is caught before Select reads its Handle; handles
        // differing only in letter case count as duplicates.
        if (balloons.Any(item => item is null) ||
            balloons.Select(item => item.Handle).Distinct(StringComparer.OrdinalIgnoreCase).Count() != balloons.Length)
        {
            throw new ArgumentException("球标观测包含空值或重复句柄。", nameof(observations));
        }

        var classified = BalloonAssociations.Classify(
            registry,
            bom,
            balloons.Select(item => new BalloonObservation(item.Handle, item.InternalId))).ToArray();
        var rows = bom.Rows.ToDictionary(row => row.InternalId);
        var issues = new List<string>();
        var mismatchedRowIds = new HashSet<Guid>();
        int registered = 0, copies = 0, orphans = 0, mismatches = 0;

        // Later issues are dropped once twenty are held, while the counters keep counting.
        void Add(string issue)
        {
            if (issues.Count < 20)
            {
                issues.Add(issue);
            }
        }

        // Relies on Classify returning one result per observation in the same order, so
        // classified[i] describes balloons[i].
        for (var i = 0; i < balloons.Length; i++)
        {
            var item = classified[i];
            if (item.Kind == BalloonIdentityKind.Orphan)
            {
                orphans++;
                Add("孤儿球标 " + balloons[i].Handle + "：没有有效的 BOM 行身份。");
                continue;
            }

            if (item.Kind == BalloonIdentityKind.Registered) registered++; else copies++;
            // A non-orphan result must carry an InternalId that is a key of the BOM rows, or the
            // indexer throws.
            var expected = rows[item.InternalId!.Value].Sequence;
            if (balloons[i].Sequence != expected)
            {
                mismatches++;
                // Collects the row id for both registered and copied balloons; the set keeps each
                // id once, and the ids are sorted on return.
                mismatchedRowIds.Add(item.InternalId.Value);
                Add($"球标 {balloons[i].Handle} 显示“{balloons[i].Sequence}”，BOM 序号为“{expected}”。");
            }
        }

        var present = classified
            .Where(item => item.Kind == BalloonIdentityKind.Registered)
            .Select(item => (item.InternalId!.Value, item.Handle))
            .ToHashSet();
        // Counts registry handles with no Registered balloon of the same row id and handle; a row
        // registering A and B with only A seen adds 1.
        var missingRegistered = registry.Rows.Sum(row =>
            row.RegisteredBlockHandles.Count(handle => !present.Contains((row.InternalId, handle))));
        if (missingRegistered > 0)
        {
            Add($"有 {missingRegistered} 个已登记主球标缺失或身份不符。");
        }

        // Only Registered balloons are grouped; a row whose registered balloons show "3" and "4"
        // yields two distinct values and counts once.
        var conflicts = balloons
            .Select((value, index) => (value, classified: classified[index]))
            .Where(item => item.classified.Kind == BalloonIdentityKind.Registered)
            .GroupBy(item => item.classified.InternalId!.Value)
            .Count(group => group.Select(item => item.value.Sequence).Distinct(StringComparer.Ordinal).Skip(1).Any());
        if (conflicts > 0)
        {
            Add($"有 {conflicts} 个 BOM 行的主球标显示不同序号；未采纳任何球标值。");
        }

        return new BalloonConsistencyResult(
            registered,
            copies,
            orphans,
            mismatches,
            missingRegistered,
            conflicts,
            mismatchedRowIds.OrderBy(id => id).ToArray(),
            issues.ToArray());
    }
}
