/*
 * Resolves each attachment path to a full path, skips repeats, classifies it by extension and
 * reports any problem as an error text on its result instead of throwing, keeping input order.
 */
namespace RenvaTro.Domain;

public sealed record AttachmentPath(string OriginalPath, string? FullPath, AttachmentKind? Kind, string? Error)
{
    public bool Valid => Error is null;
}

public static class AttachmentPaths
{
    public static IReadOnlyList<AttachmentPath> Validate(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var results = new List<AttachmentPath>();
        // Keyed on the resolved full path and ignoring case, so a relative and an absolute
        // spelling of one file count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            var original = path ?? "";
            string full;
            try
            {
                if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("empty path");
                full = Path.GetFullPath(path);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                results.Add(new AttachmentPath(original, null, null, "文件路径无效"));
                continue;
            }
            // Later duplicates get no entry at all; invalid paths never enter the set, so each one
            // is reported.
            if (!seen.Add(full)) continue;
            var kind = Path.GetExtension(full).ToLowerInvariant() switch
            {
                ".dwg" => (AttachmentKind?)AttachmentKind.Dwg,
                ".dxf" => AttachmentKind.Dxf,
                ".xlsx" => AttachmentKind.Xlsx,
                ".xls" => AttachmentKind.Xls,
                _ => null
            };
            // Type is checked before existence, so a missing .txt file reports the type error.
            results.Add(new AttachmentPath(original, full, kind, !kind.HasValue ? "不支持的文件类型" : !File.Exists(full) ? "文件不存在" : null));
        }
        return results;
    }
}
