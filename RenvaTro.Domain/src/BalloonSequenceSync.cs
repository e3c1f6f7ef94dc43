/*
 * Applies balloon numbers observed on a drawing to a bill of materials document and reports what
 * happened. Observations are first filtered into per-row lists of valid sequence strings. Rows
 * that disagree with themselves, or that claim the same number as another row, are marked as
 * conflicts. The remaining rows whose number differs from the current one are applied one at a
 * time in numeric order. Each step passes the document returned by the previous
 * `BomData.MoveSequenceWithShift` call to the next.
 */
using System.Globalization;
using System.Numerics;

namespace RenvaTro.Domain;

public static class BalloonSequenceSync
{
    public static BalloonSequenceSyncResult Apply(
        BomDataDocument source,
        IEnumerable<BalloonSequenceObservation> observations)
    {
        // Called on `source` before anything reads it; its return value is discarded.
        BomData.Encode(source);
        ArgumentNullException.ThrowIfNull(observations);

        // Snapshot of the original rows by id, used both to reject unknown ids and to count
        // changes at the end. `ToDictionary` throws if two rows share an `InternalId`.
        Dictionary<Guid, BomRow> rows = source.Rows.ToDictionary(row => row.InternalId);
        Dictionary<Guid, List<string>> observed = [];
        int invalidSequences = 0, unknownRows = 0;
        foreach (BalloonSequenceObservation observation in observations)
        {
            ArgumentNullException.ThrowIfNull(observation);
            if (observation.InternalId is not { } id || !rows.ContainsKey(id))
            {
                unknownRows++;
                continue;
            }

            // Invalid sequences are dropped before grouping, so they never cause a conflict.
            if (!TrySequence(observation.Sequence, out BigInteger _))
            {
                invalidSequences++;
                continue;
            }

            if (!observed.TryGetValue(id, out List<string>? values))
            {
                observed.Add(id, values = []);
            }

            values.Add(observation.Sequence);
        }

        // A row that was observed several times with the same string counts once. Two different
        // strings, for example "4" and "5", leave that row with two values.
        Dictionary<Guid, string[]> unique = observed.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Distinct(StringComparer.Ordinal).ToArray());
        HashSet<Guid> conflicts = unique
            .Where(pair => pair.Value.Length > 1)
            .Select(pair => pair.Key)
            .ToHashSet();
        // Rows that each settled on one value but share it are all marked as conflicts. For
        // example, if row A and row B both read "3", neither is changed.
        foreach (IGrouping<string, KeyValuePair<Guid, string[]>> group in unique
            .Where(pair => pair.Value.Length == 1 && !conflicts.Contains(pair.Key))
            .GroupBy(pair => pair.Value[0], StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            foreach (KeyValuePair<Guid, string[]> pair in group)
            {
                conflicts.Add(pair.Key);
            }
        }

        // Rows already holding their observed value are skipped. The parse cannot fail because
        // every value passed `TrySequence`. Ordering ties by id keeps the order of moves
        // deterministic.
        BomDataDocument document = source;
        (Guid Id, string Sequence)[] changes = unique
            .Where(pair => pair.Value.Length == 1 && !conflicts.Contains(pair.Key))
            .Select(pair => (Id: pair.Key, Value: pair.Value[0]))
            .Where(pair => rows[pair.Id].Sequence != pair.Value)
            .OrderBy(pair => BigInteger.Parse(pair.Value, CultureInfo.InvariantCulture))
            .ThenBy(pair => pair.Id)
            .ToArray();

        foreach ((Guid id, string sequence) in changes)
        {
            document = BomData.MoveSequenceWithShift(document, id, sequence);
        }

        // Compares every row of the final document with its original sequence, so this counts any
        // row whose value changed, not only those listed in `changes`.
        int changedRows = document.Rows.Count(row => rows[row.InternalId].Sequence != row.Sequence);
        return new BalloonSequenceSyncResult(
            document,
            unique.Count,
            changedRows,
            conflicts.Count,
            invalidSequences,
            unknownRows);
    }

    /// <summary>
    /// Accepts only canonical positive integers with no sign, whitespace or leading zeros. For
    /// example, "012" parses to 12 but fails the round-trip comparison, and "0" fails the
    /// positivity check.
    /// </summary>
    private static bool TrySequence(string value, out BigInteger number) => BigInteger.TryParse(
        value,
        NumberStyles.None,
        CultureInfo.InvariantCulture,
        out number) && number > BigInteger.Zero &&
        string.Equals(value, number.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
}
