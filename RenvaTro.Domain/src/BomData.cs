/*
 * Computes each next version of the structured parts list (BOM) and converts it to and from JSON.
 * Every operation validates its input first and returns a new document rather than changing the
 * one passed in. Validate enforces the stored shape: version 1, no null field, a non-empty id and
 * a non-blank sequence that no other row uses. A draft whose TotalWeight is null gets quantity ×
 * unit weight when both are plain numbers, and an empty total otherwise. The "WithShift"
 * operations, and Delete, keep numeric sequences gap-free by moving the numbers of the rows they
 * pass over by one. Broken content raises ArgumentException and a missing row id raises
 * KeyNotFoundException, which the plug-in maps to its own error codes.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>明细表数据：版本化行集合的不可变运算与 JSON 编解码。</summary>
public static class BomData
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// JSON property names use the Web defaults (camelCase) and must match exactly, and any unknown
    /// property makes deserialization fail.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// An empty row set passes Validate, so this result can be encoded at once.
    /// </summary>
    public static BomDataDocument Empty() => new(CurrentVersion, []);

    /// <summary>Decodes and validates the stored parts list.</summary>
    public static BomDataDocument Decode(string json)
    {
        try
        {
            using var parsed = JsonDocument.Parse(json);
            // Duplicate fields are checked on the parsed tree before typed deserialization runs.
            if (ToolCatalog.HasDuplicateFields(parsed.RootElement)) throw new ArgumentException("明细表数据包含重复 JSON 字段。");
            var value = JsonSerializer.Deserialize<BomDataDocument>(json, Options)
                ?? throw new ArgumentException("明细表数据为空。");
            Validate(value);
            return value with { Rows = value.Rows.ToArray() };
        }
        catch (JsonException ex) { throw new ArgumentException("明细表数据 JSON 无效。", nameof(json), ex); }
    }

    public static string Encode(BomDataDocument value)
    {
        Validate(value);
        return JsonSerializer.Serialize(value, Options);
    }

    /// <summary>Appends one row under a new internal id; its sequence must be free.</summary>
    public static BomDataDocument Add(BomDataDocument document, BomRowDraft draft)
    {
        Validate(document);
        var next = document with { Rows = [.. document.Rows, Row(Guid.NewGuid(), draft)] };
        Validate(next);
        return next;
    }

    /// <summary>
    /// Adds one row at the draft's sequence. When a row already holds that numeric sequence, it and
    /// every later numbered row move up by one, so rows 1, 2, 3 with a new 2 become 1, 3, 4 and the
    /// new row is 2.
    /// </summary>
    public static BomDataDocument InsertWithShift(BomDataDocument document, BomRowDraft draft)
    {
        Validate(document);
        ArgumentNullException.ThrowIfNull(draft);
        var rows = document.Rows;
        if (TryNumber(draft.Sequence, out var at) && rows.Any(row => row.Sequence == draft.Sequence))
            rows = rows.Select(row => TryNumber(row.Sequence, out var n) && n >= at ? row with { Sequence = Text(n + 1) } : row).ToArray();
        var next = document with { Rows = [.. rows, Row(Guid.NewGuid(), draft)] };
        Validate(next);
        return next;
    }

    /// <summary>
    /// Sets only the fields the patch names. A null TotalWeight in the patch recomputes the total
    /// when the quantity or unit weight changes and keeps the stored total otherwise.
    /// </summary>
    public static BomDataDocument Update(BomDataDocument document, Guid internalId, BomRowPatch patch)
    {
        Validate(document);
        ArgumentNullException.ThrowIfNull(patch);
        var index = IndexOf(document, internalId);
        var row = document.Rows[index];
        var changed = row with
        {
            Sequence = patch.Sequence ?? row.Sequence,
            Code = patch.Code ?? row.Code,
            Name = patch.Name ?? row.Name,
            Quantity = patch.Quantity ?? row.Quantity,
            Material = patch.Material ?? row.Material,
            UnitWeight = patch.UnitWeight ?? row.UnitWeight,
            Remark = patch.Remark ?? row.Remark,
        };
        changed = changed with
        {
            TotalWeight = patch.TotalWeight
                ?? (patch.Quantity is null && patch.UnitWeight is null ? row.TotalWeight : Total(changed.Quantity, changed.UnitWeight)),
        };
        var rows = document.Rows.ToArray();
        rows[index] = changed;
        var next = document with { Rows = rows };
        Validate(next);
        return next;
    }

    /// <summary>
    /// Removes one row. When its sequence was a number, later numbered rows move down by one, so
    /// rows A=1, B=2, C=3 without B become A=1, C=2.
    /// </summary>
    public static BomDataDocument Delete(BomDataDocument document, Guid internalId)
    {
        Validate(document);
        var removed = document.Rows[IndexOf(document, internalId)];
        var rows = document.Rows.Where(row => row.InternalId != internalId);
        if (TryNumber(removed.Sequence, out var gap))
            rows = rows.Select(row => TryNumber(row.Sequence, out var n) && n > gap ? row with { Sequence = Text(n - 1) } : row);
        var next = document with { Rows = rows.ToArray() };
        Validate(next);
        return next;
    }

    /// <summary>
    /// Replaces the whole list with the given rows in their order. A row with an internal id keeps
    /// that id and must name a row of the current document; a row without one gets a new id.
    /// </summary>
    public static BomDataDocument Replace(BomDataDocument document, BomReplacementRow[] rows)
    {
        Validate(document);
        ArgumentNullException.ThrowIfNull(rows);
        var known = document.Rows.Select(row => row.InternalId).ToHashSet();
        var used = new HashSet<Guid>();
        var next = new List<BomRow>(rows.Length);
        foreach (var item in rows)
        {
            if (item?.Row is null) throw new ArgumentException("明细表行不能为空。");
            var id = Guid.NewGuid();
            if (item.InternalId is not null)
            {
                if (!BomTools.TryId(item.InternalId, out id)) throw new ArgumentException("internal_id 格式无效。");
                if (!known.Contains(id)) throw new KeyNotFoundException($"明细行 {item.Row.Sequence} 的 internal_id 在当前明细表中不存在。");
                if (!used.Add(id)) throw new ArgumentException($"明细行 {item.Row.Sequence} 的 internal_id 重复。");
            }
            next.Add(Row(id, item.Row));
        }
        var result = document with { Rows = next.ToArray() };
        Validate(result);
        return result;
    }

    /// <summary>
    /// Rows sorted for display: numeric sequences first by value, then the others by ordinal text;
    /// equal keys keep their stored order.
    /// </summary>
    public static IReadOnlyList<BomRow> DisplayOrder(BomDataDocument document)
    {
        Validate(document);
        return document.Rows
            .OrderBy(row => TryNumber(row.Sequence, out _) ? 0 : 1)
            .ThenBy(row => TryNumber(row.Sequence, out var n) ? n : BigInteger.Zero)
            .ThenBy(row => row.Sequence, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Gives one row the target sequence and closes up the rows in between, like dragging a row in
    /// a list: moving 1 to 3 in 1, 2, 3 turns 2 into 1 and 3 into 2. A row whose old sequence is
    /// not a number is treated as newly inserted at the target.
    /// </summary>
    public static BomDataDocument MoveSequenceWithShift(BomDataDocument document, Guid internalId, string sequence)
    {
        Validate(document);
        var row = document.Rows[IndexOf(document, internalId)];
        if (row.Sequence == sequence) return document;
        var rows = document.Rows;
        if (TryNumber(sequence, out var to) && rows.Any(other => other.Sequence == sequence))
        {
            rows = TryNumber(row.Sequence, out var from)
                ? rows.Select(other => other.InternalId == internalId || !TryNumber(other.Sequence, out var n) ? other
                    : from < to && n > from && n <= to ? other with { Sequence = Text(n - 1) }
                    : from > to && n >= to && n < from ? other with { Sequence = Text(n + 1) }
                    : other).ToArray()
                : rows.Select(other => other.InternalId != internalId && TryNumber(other.Sequence, out var n) && n >= to
                    ? other with { Sequence = Text(n + 1) } : other).ToArray();
        }
        var next = document with { Rows = rows.Select(other => other.InternalId == internalId ? other with { Sequence = sequence } : other).ToArray() };
        Validate(next);
        return next;
    }

    private static BomRow Row(Guid id, BomRowDraft draft)
    {
        if (draft is null) throw new ArgumentException("明细行不能为空。");
        return new BomRow(id, draft.Sequence, draft.Code, draft.Name, draft.Quantity, draft.Material,
            draft.UnitWeight, draft.TotalWeight ?? Total(draft.Quantity, draft.UnitWeight), draft.Remark);
    }

    private static int IndexOf(BomDataDocument document, Guid internalId)
    {
        var index = Array.FindIndex(document.Rows, row => row.InternalId == internalId);
        return index >= 0 ? index : throw new KeyNotFoundException("明细行不存在。");
    }

    /// <summary>
    /// Quantity × unit weight with at most three decimals, e.g. "4" and "1.25" give "5"; empty when
    /// either is blank or not a plain non-negative number.
    /// </summary>
    private static string Total(string? quantity, string? unitWeight) =>
        decimal.TryParse(quantity?.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var q)
        && decimal.TryParse(unitWeight?.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var w)
            ? (q * w).ToString("0.###", CultureInfo.InvariantCulture) : "";

    /// <summary>Plain digits only; "012" reads as 12, "A2" and "-1" are not numbers.</summary>
    private static bool TryNumber(string? value, out BigInteger number) =>
        BigInteger.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    private static string Text(BigInteger value) => value.ToString(CultureInfo.InvariantCulture);

    private static void Validate(BomDataDocument value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Version != CurrentVersion || value.Rows is null)
            throw new ArgumentException("不支持的明细表数据版本或空行集合。");
        var ids = new HashSet<Guid>();
        var sequences = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in value.Rows)
        {
            if (row is null || row.InternalId == Guid.Empty || !ids.Add(row.InternalId))
                throw new ArgumentException("明细行必须具有唯一有效的 internal_id。");
            if (row.Sequence is null || row.Code is null || row.Name is null || row.Quantity is null || row.Material is null
                || row.UnitWeight is null || row.TotalWeight is null || row.Remark is null)
                throw new ArgumentException($"明细行 {row.Sequence} 缺少字段。");
            if (string.IsNullOrWhiteSpace(row.Sequence)) throw new ArgumentException("明细行序号不能为空。");
            if (!sequences.Add(row.Sequence.Trim())) throw new ArgumentException($"序号 {row.Sequence} 重复。");
        }
    }
}
