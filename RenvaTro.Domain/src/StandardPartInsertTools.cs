/*
 * Decoding runs in two passes. The first inspects the raw JSON for exact field sets, duplicate
 * names, 1 to 32 assignment objects and numeric coordinates. After deserialising with the shared
 * GeometryArguments options, the second checks string lengths, control characters, the version id
 * format, enum members and coordinate bounds. Every failure returns "invalid_arguments", and the
 * out parameter stays null unless both passes succeed. Encode writes with the same options that
 * Decode reads with.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

public sealed record StandardPartInsertArguments(
    StandardPartInstancePlan Preview,
    Dictionary<string, string>? RequestedFields,
    double X,
    double Y);

public static class StandardPartInsertTools
{
    public const string Id = "standard.part.insert";

    public static JsonElement Encode(StandardPartInsertArguments arguments) =>
        JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(
        JsonElement? payload,
        out StandardPartInsertArguments? arguments)
    {
        arguments = null;
        // The payload must hold exactly four fields, so "requestedFields" has to be present even
        // when it is null. Any extra or misspelled field is rejected before deserialising.
        if (payload is not { ValueKind: JsonValueKind.Object } value ||
            ToolCatalog.HasDuplicateFields(value) ||
            value.EnumerateObject().Count() != 4 ||
            value.EnumerateObject().Any(property =>
                property.Name is not ("preview" or "requestedFields" or "x" or "y")) ||
            !value.TryGetProperty("preview", out var preview) ||
            preview.ValueKind != JsonValueKind.Object ||
            !ExactFields(preview, "name", "versionId", "specification", "length",
                "usedDefaultLength", "assignments") ||
            !preview.TryGetProperty("assignments", out var assignments) ||
            assignments.ValueKind != JsonValueKind.Array ||
            assignments.GetArrayLength() is < 1 or > 32 ||
            assignments.EnumerateArray().Any(item =>
                item.ValueKind != JsonValueKind.Object ||
                !ExactFields(item, "excelColumn", "cadBlock", "cadParameter", "value",
                    "cadValueKind", "cadUnits")) ||
            !value.TryGetProperty("requestedFields", out var requested) ||
            requested.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null) ||
            !value.TryGetProperty("x", out var x) ||
            x.ValueKind != JsonValueKind.Number ||
            !value.TryGetProperty("y", out var y) ||
            y.ValueKind != JsonValueKind.Number)
        {
            return ToolArgumentValidation.Invalid(
                "invalid_arguments",
                "标准件插入需要已发布预览、原始参数和二维插入坐标。");
        }

        StandardPartInsertArguments? decoded;
        try
        {
            // This can still throw when a field's JSON type does not match the record, such as a
            // number where a string is expected, because the first pass checks only field names.
            decoded = JsonSerializer.Deserialize<StandardPartInsertArguments>(
                value, GeometryArguments.Options);
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_arguments", "标准件插入参数格式无效。");
        }

        var parsed = decoded?.Preview;
        // VersionId must be 32 hex digits without hyphens ("N" format). Length may be null but is
        // capped at 120 characters when present. Enum.IsDefined rejects numeric kinds with no
        // named member. Coordinates must be finite and within ±1e9, so 1000000001 fails.
        if (parsed is null ||
            string.IsNullOrWhiteSpace(parsed.Name) || parsed.Name.Length > 120 ||
            !Guid.TryParseExact(parsed.VersionId, "N", out _) ||
            string.IsNullOrWhiteSpace(parsed.Specification) ||
            parsed.Specification.Length > 120 ||
            parsed.Length?.Length > 120 ||
            parsed.Assignments is null ||
            parsed.Assignments.Length is < 1 or > 32 ||
            parsed.Assignments.Any(item =>
                item is null || !Safe(item.ExcelColumn) || !Safe(item.CadBlock) ||
                !Safe(item.CadParameter) || !Safe(item.Value) || !Safe(item.CadUnits) ||
                !Enum.IsDefined(item.CadValueKind)) ||
            decoded!.RequestedFields?.Count > 16 ||
            decoded.RequestedFields?.Any(item => !Safe(item.Key) || !Safe(item.Value)) ==
                true ||
            !double.IsFinite(decoded.X) || !double.IsFinite(decoded.Y) ||
            Math.Abs(decoded.X) > 1_000_000_000 ||
            Math.Abs(decoded.Y) > 1_000_000_000)
        {
            return ToolArgumentValidation.Invalid("invalid_arguments", "标准件预览、参数或坐标无效。");
        }
        // Assigning only here keeps callers from receiving a partly checked value.
        arguments = decoded;
        return ToolArgumentValidation.Validated();
    }

    /// <summary>
    /// string.IsNullOrWhiteSpace returns true for null, so a null value fails. A value of 121
    /// characters, or one containing a tab or newline, also fails.
    /// </summary>
    private static bool Safe(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 120 &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Field order does not matter, but names are compared case-sensitively, so "Name" fails where
    /// "name" is expected.
    /// </summary>
    private static bool ExactFields(JsonElement value, params string[] expected) =>
        value.EnumerateObject().Count() == expected.Length &&
        value.EnumerateObject().All(property => expected.Contains(
            property.Name, StringComparer.Ordinal));
}
