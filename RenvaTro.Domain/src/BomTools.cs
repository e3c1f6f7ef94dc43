/*
 * Catalogs the parts-list (BOM) tool ids and checks each tool's JSON arguments before it runs,
 * returning a validation result plus the decoded arguments. Decode first rejects unknown ids and
 * duplicate fields, then branches by tool: balloon ordering reads only a direction, read-style
 * tools defer to GbLayerSetupTool.Validate, and write tools deserialize a typed record and
 * trial-apply it to a throwaway empty document through BomData. A JsonException or
 * ArgumentException from any of those steps becomes an invalid result, and the out arguments are
 * left null unless validation succeeds.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>明细表工具目录。</summary>
public static class BomTools {
    public const string ReadId = "bom.read";
    public const string AddId = "bom.add";
    public const string UpdateId = "bom.update";
    public const string DeleteId = "bom.delete";
    public const string DrawTableId = "bom.table.draw";
    public const string SaveTableId = "bom.table.save";
    public const string CheckConsistencyId = "bom.consistency.check";
    public const string RepairConsistencyId = "bom.consistency.repair";
    public const string OrderBalloonsId = "bom.balloons.order";

    /// <summary>
    /// The membership test Decode uses to reject unregistered ids; it lists all nine constants
    /// above.
    /// </summary>
    public static bool Contains(string id) => id is ReadId or AddId or UpdateId or DeleteId or DrawTableId or SaveTableId or CheckConsistencyId or RepairConsistencyId or OrderBalloonsId;

    /// <summary>判定工具是否需要返回完整 BOM 文档（替换文档侧数据用）。</summary>
    public static bool ReturnsBomDocument(string id) => id
        is ReadId
        or AddId or UpdateId or DeleteId or DrawTableId or SaveTableId
        or OrderBalloonsId;

    /// <summary>
    /// The out arguments are non-null only when the returned validation is Validated; every invalid
    /// path leaves them null.
    /// </summary>
    public static ToolArgumentValidation Decode(string id, JsonElement? payload, out BomToolArguments? arguments) {
        arguments = null;
        if (!Contains(id)) return ToolArgumentValidation.Invalid("tool_not_registered", "未知 BOM 工具。");
        // Duplicate field names are rejected for every tool before any decoding, since a
        // deserializer would otherwise silently keep one of the values.
        if (payload is { } p && ToolCatalog.HasDuplicateFields(p)) return ToolArgumentValidation.Invalid("duplicate_arguments", "BOM 参数包含重复字段。");
        if (id == OrderBalloonsId) {
            // A missing or JSON null payload is accepted as the default clockwise ordering.
            if (payload is not { } ord || ord.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) { arguments = new(null, null, null, null); return ToolArgumentValidation.Validated(); }
            // Any property other than direction, or a non-object payload, is refused, so an empty
            // object {} passes and falls back to clockwise below.
            if (ord.ValueKind != JsonValueKind.Object || ord.EnumerateObject().Any(p => p.Name != "direction")) return ToolArgumentValidation.Invalid("invalid_arguments", "重排序号只接受 direction（clockwise / counterclockwise）。");
            // When direction is absent or is not a JSON string, clockwise is used.
            var dir = ord.TryGetProperty("direction", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : "clockwise";
            if (dir != "clockwise" && dir != "counterclockwise") return ToolArgumentValidation.Invalid("invalid_arguments", "direction 须为 clockwise 或 counterclockwise。");
            // The fifth constructor argument is true only for counterclockwise.
            arguments = new(null, null, null, null, dir == "counterclockwise"); return ToolArgumentValidation.Validated();
        }
        // Read-only and consistency tools take the same argument shape as the layer setup tool, so
        // its result is returned unchanged, with arguments set only when it is valid.
        if (id is ReadId or DrawTableId or CheckConsistencyId or RepairConsistencyId) {
            var v = GbLayerSetupTool.Validate(payload);
            if (v.Valid) arguments = new(null, null, null, null);
            return v;
        }
        // Every write tool from here on requires a JSON object; null, arrays and scalars stop
        // here.
        if (payload is not { ValueKind: JsonValueKind.Object } o) return ToolArgumentValidation.Invalid("missing_arguments", "BOM 写入参数必须是 JSON 对象。");
        try {
            switch (id) {
                case SaveTableId:
                    var save = JsonSerializer.Deserialize<BomTableSaveArguments>(o, GeometryArguments.Options) ?? throw new JsonException();
                    // Accepts 1 to 10000 rows (an empty array passes, 10001 is refused); a null
                    // row or a row whose Row is null is refused.
                    if (save.Rows is null || save.Rows.Length > 10000 || save.Rows.Any(row => row is null || row.Row is null)) throw new ArgumentException("明细表行不能为空，最多支持 10000 行。");
                    // Trial-replaces an empty document with only the rows that carry no
                    // internal_id, so any exception BomData raises surfaces as an invalid result;
                    // the returned document is discarded.
                    BomData.Replace(BomData.Empty(), save.Rows.Where(row => row.InternalId is null).ToArray());
                    // Rows that do carry an internal_id must parse through TryId.
                    if (save.Rows.Any(row => row.InternalId is not null && !TryId(row.InternalId, out _))) throw new ArgumentException("internal_id 格式无效。");
                    arguments = new(null, null, null, save.Rows);
                    break;
                case AddId:
                    // Trial-adds the draft to an empty document so BomData's own checks run; the
                    // result is discarded.
                    var add = JsonSerializer.Deserialize<BomRowDraft>(o, GeometryArguments.Options) ?? throw new JsonException(); BomData.Add(BomData.Empty(), add); arguments = new(null, add, null, null); break;
                case UpdateId:
                    var up = JsonSerializer.Deserialize<BomUpdateArguments>(o, GeometryArguments.Options) ?? throw new JsonException();
                    // The patch must set at least one field; a patch whose fields are all null is
                    // refused.
                    if (!TryId(up.InternalId, out _) || up.Patch is null || !HasPatch(up.Patch)) throw new ArgumentException("更新须提供有效 internal_id 和至少一个字段。");
                    // Builds a throwaway one-row document and applies the patch to the id BomData
                    // generated for that row, so the patch values are exercised without the
                    // caller's id being looked up.
                    var replacement = BomData.Add(BomData.Empty(), new("1", "", "", "", "", "", null, "")); BomData.Update(replacement, replacement.Rows[0].InternalId, up.Patch);
                    arguments = new(up.InternalId, null, up.Patch, null);
                    break;
                case DeleteId:
                    var del = JsonSerializer.Deserialize<BomDeleteArguments>(o, GeometryArguments.Options) ?? throw new JsonException(); if (!TryId(del.InternalId, out _)) throw new ArgumentException("internal_id 格式无效。"); arguments = new(del.InternalId, null, null, null); break;
            }
            // Reached only when the switch completed without throwing.
            return ToolArgumentValidation.Validated();
        } catch (JsonException) { arguments = null; return ToolArgumentValidation.Invalid("invalid_bom_arguments", "BOM 参数类型错误或包含未知字段。"); }
        catch (ArgumentException ex) { arguments = null; return ToolArgumentValidation.Invalid("invalid_bom_arguments", ex.Message); }
    }
    /// <summary>
    /// Accepts the hyphenated 36-character "D" form or the 32-hex-digit "N" form; braces,
    /// parentheses and other forms fail.
    /// </summary>
    public static bool TryId(string value, out Guid id) => Guid.TryParseExact(value, "D", out id) || Guid.TryParseExact(value, "N", out id);
    /// <summary>
    /// True when any one of the eight patch fields is non-null.
    /// </summary>
    private static bool HasPatch(BomRowPatch p) => p.Sequence is not null || p.Code is not null || p.Name is not null || p.Quantity is not null || p.Material is not null || p.UnitWeight is not null || p.TotalWeight is not null || p.Remark is not null;
}
