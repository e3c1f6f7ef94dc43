/*
 * Maintains a registry that ties BOM row IDs to the drawing handles of the balloons registered for
 * them, and uses it to sort balloons found in a drawing. Every public method first runs Validate
 * on its input and returns a new document rather than changing the one passed in. NormalizeHandle
 * produces the one spelling allowed for a stored handle, and Validate enforces it. Decode and
 * Encode convert between JSON and the document. Register, Unregister and RemoveRow each build the
 * next version. Classify matches observations against both the registry and the BOM.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>Registered/copy classification for a balloon observation.</summary>
public sealed record ClassifiedBalloon(
    string Handle,
    BalloonIdentityKind Kind,
    Guid? InternalId);

/// <summary>Manual association between BOM rows and balloon block instances.</summary>
public static class BalloonAssociations
{
    public const string StorageKey = "RENVATRO_BOM_BALLOONS";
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
    public static BalloonAssociationDocument Empty() => new(CurrentVersion, []);

    /// <summary>Decodes and validates the versioned balloon registry.</summary>
    public static BalloonAssociationDocument Decode(string json)
    {
        try
        {
            using var parsed = JsonDocument.Parse(json);
            // Duplicate fields are checked on the parsed tree before typed deserialization runs.
            if (ToolCatalog.HasDuplicateFields(parsed.RootElement)) throw new ArgumentException("球标关联包含重复 JSON 字段。");
            var value = JsonSerializer.Deserialize<BalloonAssociationDocument>(json, Options)
                ?? throw new ArgumentException("球标关联为空。");
            Validate(value);
            // Each handle array is copied, so the returned document shares no arrays with the
            // deserialized instance.
            return new BalloonAssociationDocument(value.Version,
                value.Rows.Select(row => new BalloonAssociationRow(row.InternalId, (string[])row.RegisteredBlockHandles.Clone())).ToArray());
        }
        catch (JsonException ex) { throw new ArgumentException("球标关联 JSON 无效。", nameof(json), ex); }
    }

    public static string Encode(BalloonAssociationDocument value)
    {
        Validate(value);
        return JsonSerializer.Serialize(value, Options);
    }

    /// <summary>Registers one normalized block handle to a target row.</summary>
    public static BalloonAssociationDocument Register(
        BalloonAssociationDocument registry, BomDataDocument bom, Guid internalId, string handle)
    {
        Validate(registry);
        // The encoded result is discarded; this call matters only for whether it throws on bom.
        BomData.Encode(bom);
        if (!bom.Rows.Any(row => row.InternalId == internalId)) throw new KeyNotFoundException("球标目标明细行不存在。");
        var normalized = NormalizeHandle(handle);
        // The search covers every row, so a handle is refused even when it is already registered
        // to this same row; this keeps each handle under at most one row.
        if (registry.Rows.SelectMany(row => row.RegisteredBlockHandles).Contains(normalized, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("球标句柄已经登记。");
        // The array is copied so the caller's registry stays unchanged; rows are records, and the
        // with expression below replaces a row instead of editing it.
        var rows = (BalloonAssociationRow[])registry.Rows.Clone();
        var existing = Array.FindIndex(rows, row => row.InternalId == internalId);
        if (existing < 0) rows = [.. rows, new BalloonAssociationRow(internalId, [normalized])];
        else rows[existing] = rows[existing] with
        {
            RegisteredBlockHandles = [.. rows[existing].RegisteredBlockHandles, normalized]
        };
        var next = new BalloonAssociationDocument(CurrentVersion, rows);
        Validate(next);
        return next;
    }

    /// <summary>Removes a registered handle; an empty row no longer authorizes balloons.</summary>
    public static BalloonAssociationDocument Unregister(
        BalloonAssociationDocument registry, Guid internalId, string handle)
    {
        Validate(registry);
        var normalized = NormalizeHandle(handle);
        var row = Array.FindIndex(registry.Rows, item => item.InternalId == internalId);
        // The handle is normalized first, so "00a1f" finds a stored "A1F".
        if (row < 0 || !registry.Rows[row].RegisteredBlockHandles.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            throw new KeyNotFoundException("找不到已登记的球标句柄。");
        var remaining = registry.Rows[row].RegisteredBlockHandles
            .Where(value => !string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase)).ToArray();
        var rows = (BalloonAssociationRow[])registry.Rows.Clone();
        rows[row] = rows[row] with { RegisteredBlockHandles = remaining };
        // Rows left with no handles are dropped, so every row keeps at least one handle as
        // Validate requires.
        rows = rows.Where(value => value.RegisteredBlockHandles.Length != 0).ToArray();
        return new BalloonAssociationDocument(CurrentVersion, rows);
    }

    /// <summary>Removes an entire association row (when the BOM row is deleted).</summary>
    public static BalloonAssociationDocument RemoveRow(BalloonAssociationDocument registry, Guid internalId)
    {
        Validate(registry);
        // An ID with no row gives back an equal document instead of an error.
        return new BalloonAssociationDocument(CurrentVersion,
            registry.Rows.Where(row => row.InternalId != internalId).ToArray());
    }

    /// <summary>
    /// Classifies observations as registered, orphan, or unregistered copies without
    /// writing a proprietary block identity.
    /// </summary>
    public static IReadOnlyList<ClassifiedBalloon> Classify(
        BalloonAssociationDocument registry,
        BomDataDocument bom,
        IEnumerable<BalloonObservation> observations)
    {
        Validate(registry);
        BomData.Encode(bom);
        ArgumentNullException.ThrowIfNull(observations);
        var rowIds = bom.Rows.Select(row => row.InternalId).ToHashSet();
        // Lookups ignore case, though stored handles are already uppercase.
        var handles = registry.Rows.ToDictionary(
            row => row.InternalId,
            row => row.RegisteredBlockHandles.ToHashSet(StringComparer.OrdinalIgnoreCase));
        var result = new List<ClassifiedBalloon>();
        foreach (var item in observations)
        {
            ArgumentNullException.ThrowIfNull(item, "observation");
            string handle;
            // A handle that fails normalization is reported as Orphan with its raw text and no row
            // ID.
            try { handle = NormalizeHandle(item.Handle); }
            catch (ArgumentException) { result.Add(new ClassifiedBalloon(item.Handle, BalloonIdentityKind.Orphan, null)); continue; }
            // The ID must be a GUID in hyphenated "D" or plain 32-digit "N" form and must name a
            // current BOM row, or the balloon is an Orphan.
            if (!Guid.TryParseExact(item.InternalId, "D", out var rowId)
                && !Guid.TryParseExact(item.InternalId, "N", out rowId)
                || !rowIds.Contains(rowId))
                result.Add(new ClassifiedBalloon(handle, BalloonIdentityKind.Orphan, null));
            else if (handles.TryGetValue(rowId, out var known) && known.Contains(handle))
                result.Add(new ClassifiedBalloon(handle, BalloonIdentityKind.Registered, rowId));
            else result.Add(new ClassifiedBalloon(handle, BalloonIdentityKind.Copy, rowId));
        }
        return result;
    }

    private static string NormalizeHandle(string value)
    {
        // The value is read as hexadecimal and must fit in 64 bits, and zero is refused.
        if (!ExtendedDrawingTools.ValidHandle(value) || !ulong.TryParse(value,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            || parsed == 0) throw new ArgumentException("球标句柄格式无效。");
        // The "X" format gives uppercase with no leading zeros, so "00a1f" becomes "A1F".
        return parsed.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void Validate(BalloonAssociationDocument value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Version != CurrentVersion || value.Rows is null)
            throw new ArgumentException("不支持的球标关联版本或空行集合。");
        var rows = new HashSet<Guid>();
        var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in value.Rows)
        {
            // Each row needs a non-empty GUID that no other row uses and at least one handle.
            if (row is null || row.InternalId == Guid.Empty || !rows.Add(row.InternalId)
                || row.RegisteredBlockHandles is null || row.RegisteredBlockHandles.Length == 0)
                throw new ArgumentException("球标登记行必须具有唯一有效 ID 和至少一个主球标句柄。");
            // The ordinal comparison refuses stored handles in lowercase or with leading zeros,
            // and the case-insensitive set refuses any handle that appears twice, in one row or
            // across rows.
            foreach (var handle in row.RegisteredBlockHandles)
                if (NormalizeHandle(handle) != handle || !handles.Add(handle))
                    throw new ArgumentException("球标句柄必须规范、非重复且只能归属一条明细行。");
        }
    }
}
