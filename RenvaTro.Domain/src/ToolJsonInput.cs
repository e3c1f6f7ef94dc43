/*
 * Strict JSON for the /tool command: no comments, no trailing commas, a bounded depth, and no
 * property name repeated inside one object, since a repeated name would leave it open which value
 * the tool sees. ErrorMessage turns a parse failure into the user-facing line with its position.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

public static class ToolJsonInput
{
    private static readonly JsonDocumentOptions Options = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 32,
    };

    /// <summary>The caller owns and disposes the returned document.</summary>
    public static JsonDocument Parse(string text)
    {
        var document = JsonDocument.Parse(text, Options);
        if (ToolCatalog.HasDuplicateFields(document.RootElement))
        {
            document.Dispose();
            throw new JsonException("参数包含重复字段。");
        }
        return document;
    }

    public static string ErrorMessage(JsonException error) =>
        error.LineNumber is { } line
            ? $"/tool 参数不是有效 JSON（第 {line + 1} 行第 {(error.BytePositionInLine ?? 0) + 1} 个字节附近）。输入 /help 查看示例。"
            : $"/tool 参数无效：{error.Message} 输入 /help 查看示例。";
}
