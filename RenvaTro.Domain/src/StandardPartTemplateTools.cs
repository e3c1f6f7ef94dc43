/*
 * Builds and checks the single-argument payload for inspecting a staged template copy. Encode
 * serializes a path with the shared geometry options. Decode accepts a payload only if the JSON
 * holds exactly one string field named path. That path must point at a template.dwg inside a
 * GUID-named folder directly under the staging root in local application data. On success, Decode
 * returns the normalized path through the out parameter.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>UI 维护的标准件 DWG 模板探查。</summary>
public static class StandardPartTemplateTools {
    public const string InspectId = "standard.template.inspect";

    public static JsonElement Encode(string path) => JsonSerializer.SerializeToElement(new TemplateInspectArguments(path), GeometryArguments.Options);

    public static ToolArgumentValidation Decode(JsonElement? payload, out TemplateInspectArguments? arguments) {
        arguments = null;
        if (payload is not { ValueKind: JsonValueKind.Object } value || ToolCatalog.HasDuplicateFields(value))
            return Invalid("模板探查需要唯一的路径参数。");
        if (value.EnumerateObject().Count() != 1 || !value.TryGetProperty("path", out var pathValue) || pathValue.ValueKind != JsonValueKind.String)
            return Invalid("模板探查只接受 path 字段。");
        var path = pathValue.GetString();
        string fullPath;
        try {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return Invalid("模板副本路径必须为绝对路径。", "invalid_path");
            // Relative paths are refused first. GetFullPath then resolves "." and ".." segments,
            // so the folder checks below see the final location.
            fullPath = Path.GetFullPath(path);
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) {
            return Invalid("模板副本路径无效。", "invalid_path");
        }
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "StandardParts", ".staging");
        var folder = Path.GetDirectoryName(fullPath);
        // An accepted path is the local application data folder, then
        // RenvaTro\StandardParts\.staging, then a folder named with 32 hex digits in GUID "N" form,
        // then template.dwg. These comparisons ignore case.
        if (!string.Equals(Path.GetFileName(fullPath), "template.dwg", StringComparison.OrdinalIgnoreCase) || folder == null ||
            !Guid.TryParseExact(Path.GetFileName(folder), "N", out _) || !string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            return Invalid("只能探查本产品隔离区中的 DWG 副本。", "invalid_path");
        arguments = new TemplateInspectArguments(fullPath);
        return ToolArgumentValidation.Validated();
    }

    /// <summary>
    /// The error code defaults to invalid_arguments; path failures pass invalid_path instead.
    /// </summary>
    private static ToolArgumentValidation Invalid(string message, string code = "invalid_arguments") => ToolArgumentValidation.Invalid(code, message);
}

/// <summary>此记录只携带已解码的本地模板副本路径。</summary>
public sealed record TemplateInspectArguments([property: JsonRequired] string Path);
