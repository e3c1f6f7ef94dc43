/*
 * Records holding template inspection results and draft spreadsheet-to-CAD field mappings; they
 * carry data only.
 */
namespace RenvaTro.Domain;

public sealed record TemplateParameterCandidate(
    string BlockName,
    string PropertyName,
    string Value,
    bool ReadOnly,
    StandardPartCadValueKind ValueKind = StandardPartCadValueKind.Unknown,
    string Units = "NoUnits",
    string[]? AllowedValues = null);

public sealed record TemplateInspection(
    int ModelBlockReferences,
    TemplateParameterCandidate[] Parameters);

/// <summary>
/// Pairs one spreadsheet column with one block parameter; the CAD kind and units defaults match
/// those of TemplateParameterCandidate.
/// </summary>
public sealed record StandardPartFieldDraft(
    string ExcelColumn,
    string CadBlock,
    string CadParameter,
    StandardPartMappingConfidence Confidence,
    StandardPartInputControl InputControl,
    bool Required,
    string[]? Values,
    bool Ignored = false,
    StandardPartCadValueKind CadValueKind = StandardPartCadValueKind.Unknown,
    string CadUnits = "NoUnits",
    string[]? CadAllowedValues = null);
