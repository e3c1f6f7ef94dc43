/*
 * Sorts free text into definite template creation, text that needs semantic review, or neither, by
 * plain substring checks against fixed word lists, and extracts a name only for definite creation.
 * Classify trims the input and then calls ExtractName. ExtractName prefers an explicitly labelled
 * name and falls back to a GB-style standard code.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public sealed record StandardPartRequestDecision(
    bool DefiniteCreation,
    bool NeedsSemanticReview,
    string? Name);

/// <summary>
/// Separates a definite request to create a reusable standard-part template/library from
/// ordinary text; optional hints never authorize execution by themselves.
/// </summary>
public static partial class StandardPartRequest
{
    private static readonly string[] CreationVerbs =
    [
        "创建", "建立", "生成", "新建", "新增", "导入", "上传", "登记", "注册", "添加", "定义",
    ];

    private static readonly string[] LibraryNouns =
        ["标准件库", "标准库", "母版库", "标准件", "母版", "模板"];

    private static readonly string[] ReviewClues =
        ["库", "母版", "表格", "模板", "图纸", "建档", "入库"];

    public static StandardPartRequestDecision Classify(string input, bool hasAttachments = false)
    {
        // Null input counts as empty; empty input is never definite creation but still asks for
        // review when attachments are present.
        var normalized = input?.Trim() ?? "";
        if (normalized.Length == 0)
        {
            return new StandardPartRequestDecision(false, hasAttachments, null);
        }

        // A creation verb and a library noun must both appear somewhere in the text, in any order.
        var createsAsset = CreationVerbs.Any(normalized.Contains)
            && LibraryNouns.Any(normalized.Contains);
        // Review excludes definite creation, so at most one flag is true; attachments alone force
        // review.
        var needsReview = !createsAsset
            && (hasAttachments || ReviewClues.Any(normalized.Contains));
        return new StandardPartRequestDecision(
            createsAsset,
            needsReview,
            createsAsset ? ExtractName(normalized) : null);
    }

    public static string? ExtractName(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // A labelled name wins over a standard code when both appear.
        var named = ExplicitNamePattern().Match(input);
        if (named.Success)
        {
            return named.Groups[1].Value.Trim();
        }

        var standard = StandardCodePattern().Match(input);
        return standard.Success ? standard.Value.Trim() : null;
    }

    /// <summary>
    /// The capture may carry a space-separated trailing number, so "GB/T 5782" after a label is
    /// kept whole.
    /// </summary>
    [GeneratedRegex(
        @"(?:标准名|名称|名为|叫|代号|编号|命名(?:为)?)(?:为)?\s*[：:]?\s*([A-Za-z0-9_\-./\u4e00-\u9fff]+(?:\s+\d+(?:\.\d+)?)?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExplicitNamePattern();

    [GeneratedRegex(
        @"(?<![A-Za-z0-9_])(?:GB/T|GBT|GB)\s*\d+(?:\.\d+)?(?:-\d{4})?(?![A-Za-z0-9_])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StandardCodePattern();
}
