/*
 * Turns a parsed parameter workbook and an inspected template into an approved schema, either
 * automatically from a high-confidence draft or from a confirmed manual choice for every workbook
 * column. Both paths first re-hash the staged copies, so approval fails if either file changed.
 * The manual path checks each column's chosen template parameter for existence, writability,
 * uniqueness and value compatibility. It derives the input control and required flag from the
 * column's actual values.
 */
using System.Globalization;

namespace RenvaTro.Domain;

// 审核阶段结束后才是可审计的领域事实。
public sealed record StandardPartApprovedSchema(
    string Name,
    string PartType,
    string StandardCode,
    string SpecificationColumn,
    StandardPartSpecificationType SpecificationType,
    StandardPartFieldDraft[] Fields,
    StandardPartApprovalMode ApprovalMode,
    string TemplateSha256,
    string WorkbookSha256);

// 显式审核，而不是在这里执行副作用。确认参数来自模板。
public static class StandardPartSchemaReview
{
    /// <summary>
    /// Accepts the draft unchanged, and only when every key field was resolved with high
    /// confidence.
    /// </summary>
    public static StandardPartApprovedSchema ApproveExact(string name, StandardPartWorkbookProfile workbook,
        TemplateInspection template, StandardPartImportStage stage)
    {
        VerifyStage(stage);
        var draft = StandardPartSchema.Draft(name, workbook, template);
        // A draft with any pending field is rejected rather than partly filled, so the caller must
        // fall back to Review.
        if (!draft.HighConfidence || draft.PartType is null || draft.StandardCode is null ||
            draft.SpecificationColumn is null)
        {
            throw new InvalidOperationException("草稿存在待确认字段，不能自动采纳。");
        }

        return new StandardPartApprovedSchema(draft.Name, draft.PartType, draft.StandardCode,
            draft.SpecificationColumn, draft.SpecificationType, draft.Fields,
            StandardPartApprovalMode.AcceptExactOnly, stage.TemplateSha256, stage.WorkbookSha256);
    }

    /// <summary>
    /// Builds the approved schema from a per-column choice, rejecting the whole input on the first
    /// invalid column.
    /// </summary>
    public static StandardPartApprovedSchema Review(string name, StandardPartWorkbookProfile workbook,
        TemplateInspection template, StandardPartReviewInput input, bool explicitlyConfirmed,
        StandardPartImportStage stage)
    {
        // Confirmation is checked before the stage is hashed, so unconfirmed calls fail without
        // reading either file.
        if (!explicitlyConfirmed)
        {
            throw new InvalidOperationException("低置信 Schema 需要明确人工确认。");
        }

        VerifyStage(stage);
        // Every row must be as wide as the header row, because later steps index rows by header
        // position.
        if (string.IsNullOrWhiteSpace(name) || workbook.Headers is null || workbook.Rows is null ||
            template.Parameters is null || input is null || input.Fields is null || workbook.Headers.Length == 0 ||
            workbook.Rows.Length == 0 ||
            workbook.Rows.Any(row => row.Length != workbook.Headers.Length))
        {
            throw new ArgumentException("Schema 审核输入不完整。");
        }
        if (!SafeText(input.PartType) || !SafeText(input.StandardCode))
        {
            throw new ArgumentException("零件类型和标准代号必须明确填写。");
        }

        // The specification column must match a header exactly, including case.
        int specificationColumn = Array.FindIndex(workbook.Headers,
            header => string.Equals(header, input.SpecificationColumn, StringComparison.Ordinal));
        if (specificationColumn < 0)
        {
            throw new ArgumentException("规格列必须来自参数表。");
        }
        // The type is inferred from the column's values, not from the user's input.
        StandardPartSpecificationType specification = StandardPartWorkbook.InferSpecificationType(
            workbook.Rows.Select(row => row[specificationColumn]));
        if (specification == StandardPartSpecificationType.Unknown)
        {
            throw new ArgumentException("规格列实际取值无法可靠判定类型，请先修正参数表。");
        }

        // Together these checks require exactly one choice per header, so the Single lookup below
        // cannot find zero or two.
        if (input.Fields.Length != workbook.Headers.Length ||
            input.Fields.Any(choice => choice is null) ||
            input.Fields.Select(choice => choice.ExcelColumn).Distinct(StringComparer.Ordinal).Count() !=
                workbook.Headers.Length ||
            input.Fields.Any(choice => !workbook.Headers.Contains(choice.ExcelColumn, StringComparer.Ordinal)))
        {
            throw new ArgumentException("每个 Excel 列必须恰好审核一次。");
        }
        var mapped = new HashSet<(string Block, string Parameter)>();
        var fields = new List<StandardPartFieldDraft>();
        foreach ((string header, int index) in workbook.Headers.Select((header, index) => (header, index)))
        {
            StandardPartFieldChoice choice = input.Fields.Single(item => item.ExcelColumn == header);
            // Values are trimmed and deduplicated ignoring case, so "M6" and "m6 " give one entry.
            string[] values = workbook.Rows.Select(row => row[index].Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // A column is required only if no row leaves it blank.
            bool required = workbook.Rows.All(row => !string.IsNullOrWhiteSpace(row[index]));
            // A column becomes Number only if every distinct value parses as an invariant-culture
            // float; one blank value or "1,5" makes it Text.
            StandardPartInputControl control = index == specificationColumn ? StandardPartInputControl.GroupSelect :
                values.All(value => double.TryParse(value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out _)) ? StandardPartInputControl.NumberInput :
                StandardPartInputControl.TextInput;
            if (choice.Ignore)
            {
                // An ignored column keeps its values but carries no template target.
                if (index == specificationColumn || choice.CadBlock is not null || choice.CadParameter is not null)
                {
                    throw new ArgumentException("规格列不能忽略；忽略列不得指定 CAD 参数。");
                }

                fields.Add(new StandardPartFieldDraft(header, null, null, StandardPartMappingConfidence.Reviewed,
                    control, required, values, true, StandardPartCadValueKind.Unknown, "NoUnits", null));
                continue;
            }
            if (string.IsNullOrWhiteSpace(choice.CadBlock) || string.IsNullOrWhiteSpace(choice.CadParameter))
            {
                throw new ArgumentException($"Excel 列『{header}』尚未选择 CAD 参数。");
            }
            // Only writable parameters count, matched by block and property name with exact case.
            TemplateParameterCandidate[] matches = template.Parameters.Where(parameter =>
                !parameter.ReadOnly &&
                string.Equals(parameter.BlockName, choice.CadBlock, StringComparison.Ordinal) &&
                string.Equals(parameter.PropertyName, choice.CadParameter, StringComparison.Ordinal)).ToArray();
            // The set add runs only after a unique match and rejects a second column mapped to the
            // same block and parameter.
            if (matches.Length != 1 || !mapped.Add((choice.CadBlock, choice.CadParameter)))
            {
                throw new ArgumentException($"Excel 列『{header}』所选 CAD 参数不存在、只读或不唯一。");
            }
            // Every distinct value must suit the matched parameter, so one bad row rejects the
            // column.
            if (values.Any(value => !StandardPartCadValue.IsCompatible(matches[0], value)))
            {
                throw new ArgumentException($"Excel 列『{header}』的值与 CAD 参数类型或允许值不兼容。");
            }
            // Value kind, units and allowed values are copied from the template parameter, with a
            // missing allowed list stored as empty.
            fields.Add(new StandardPartFieldDraft(header, choice.CadBlock, choice.CadParameter,
                StandardPartMappingConfidence.Reviewed, control, required, values, false,
                matches[0].ValueKind, matches[0].Units, matches[0].AllowedValues ?? []));
        }

        // The specification column name is taken from the workbook header, not from the input.
        return new StandardPartApprovedSchema(name.Trim(), input.PartType.Trim(), input.StandardCode.Trim(),
            workbook.Headers[specificationColumn], specification, fields.ToArray(),
            StandardPartApprovalMode.ExplicitReview, stage.TemplateSha256, stage.WorkbookSha256);
    }

    /// <summary>
    /// Re-hashes both staged copies and compares them with the recorded hashes by exact ordinal
    /// match, so a changed file forces a new analysis.
    /// </summary>
    private static void VerifyStage(StandardPartImportStage stage)
    {
        ArgumentNullException.ThrowIfNull(stage);
        if (!string.Equals(StandardPartAssetKey.HashFile(stage.TemplateCopy), stage.TemplateSha256, StringComparison.Ordinal) ||
            !string.Equals(StandardPartAssetKey.HashFile(stage.WorkbookCopy), stage.WorkbookSha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("隔离副本已变化，请重新分析并审核。");
        }
    }

    /// <summary>
    /// Control characters anywhere fail, even a trailing newline that trimming would remove; the
    /// 120-character limit applies after trimming.
    /// </summary>
    private static bool SafeText(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= 120 && !value.Any(char.IsControl);
}
