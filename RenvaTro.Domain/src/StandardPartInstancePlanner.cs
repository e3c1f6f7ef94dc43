/*
 * Checks that a published standard part's template and workbook still match their recorded hashes,
 * then loads the workbook and confirms its columns and specification type agree with the published
 * schema. Rows are narrowed first by specification and then by each requested column. If the
 * length column was not requested, the length nearest five times the nominal diameter is chosen
 * and the result is flagged as an assumption. Exactly one row must remain; its non-ignored cells
 * become CAD parameter assignments, and every rejection is returned as a coded Fail result rather
 * than thrown.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>Selects one exact row from the immutable workbook in a published standard-part version.</summary>
public static class StandardPartInstancePlanner
{
    /// <summary>
    /// Header names treated as the length column; more than one present in a workbook is rejected.
    /// </summary>
    static readonly HashSet<string> LengthHeaders = new([ "长度", "公称长度", "螺杆长度", "L" ], StringComparer.OrdinalIgnoreCase);
    /// <summary>Plans from the exact workbook hash, never the mutable library folder.</summary>
    public static StandardPartPlanResult Plan(StandardPartAsset asset, string specification, IReadOnlyDictionary<string, string>? requestedFields = null)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (string.IsNullOrWhiteSpace(specification)) return Fail("invalid_request", "需要明确标准件规格。");
        // Hashes are recomputed on every call, so a file edited after publishing fails here even
        // though the path is unchanged.
        if (!File.Exists(asset.TemplatePath) || !File.Exists(asset.WorkbookPath) || !string.Equals(StandardPartAssetKey.HashFile(asset.TemplatePath), asset.Version.TemplateSha256, StringComparison.Ordinal) || !string.Equals(StandardPartAssetKey.HashFile(asset.WorkbookPath), asset.Version.WorkbookSha256, StringComparison.Ordinal))
            return Fail("asset_changed", "标准件资产已变化，请重新读取库。");
        const long maximumWorkbookBytes = 64L * 1024 * 1024;
        // The size cap is checked before File.ReadAllBytes loads the whole workbook into memory.
        if (new FileInfo(asset.WorkbookPath).Length > maximumWorkbookBytes) return Fail("asset_invalid", "已发布参数表超过读取上限。");
        StandardPartWorkbookProfile workbook;
        try { workbook = StandardPartWorkbook.Inspect(File.ReadAllBytes(asset.WorkbookPath)); }
        catch (InvalidDataException) { return Fail("asset_invalid", "已发布参数表无法读取。"); }
        var schema = asset.Version.Schema;
        // Headers must equal the schema columns in the same order, which lets a schema field's
        // position index directly into a row when building the assignments.
        if (schema.Fields.Length != workbook.Headers.Length || !schema.Fields.Select(static field => field.ExcelColumn).SequenceEqual(workbook.Headers, StringComparer.Ordinal))
            return Fail("asset_invalid", "参数表列与已发布 Schema 不一致。");
        int specificationIndex = Array.IndexOf(workbook.Headers, schema.SpecificationColumn);
        if (specificationIndex < 0 || StandardPartWorkbook.InferSpecificationType(workbook.Rows.Select(row => row[specificationIndex])) != schema.SpecificationType)
            return Fail("asset_invalid", "规格列与已发布 Schema 不一致。");
        int[] lengthIndexes = workbook.Headers.Select(static (header, index) => (header, index)).Where(item => LengthHeaders.Contains(item.header)).Select(item => item.index).ToArray();
        if (lengthIndexes.Length > 1) return Fail("asset_invalid", "长度列不唯一，无法确定默认值。");
        int? lengthIndex = lengthIndexes.Length == 1 ? lengthIndexes[0] : null;
        IReadOnlyDictionary<string, string> explicitFields = requestedFields ?? new Dictionary<string, string>();
        // Contains runs first, so Single only ever looks up a known header. The specification
        // column is refused because it is matched separately.
        if (explicitFields.Keys.Any(key => !workbook.Headers.Contains(key, StringComparer.Ordinal) || schema.Fields.Single(field => field.ExcelColumn == key).Ignored || key == schema.SpecificationColumn))
            return Fail("invalid_request", "请求包含未知、忽略或重复指定的参数列。");
        string[][] matches = workbook.Rows.Where(row => EqualSpecification(row[specificationIndex], specification.Trim(), schema.SpecificationType)).ToArray();
        if (matches.Length == 0) return Fail("specification_not_found", "参数表没有该规格。");
        foreach (var (column, value) in explicitFields)
        {
            int index = Array.IndexOf(workbook.Headers, column);
            // Each requested column narrows the rows further, so all requests must hold. The
            // length column compares by number, so "40" matches "40.0"; other columns compare
            // trimmed text, ignoring case.
            matches = matches.Where(row => index == lengthIndex ? SamePositiveNumber(row[index], value) : string.Equals(row[index].Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        if (matches.Length == 0) return Fail("parameter_not_found", "该规格没有符合请求参数的表格行。");
        bool assumption = false;
        if (lengthIndex is int length && !explicitFields.ContainsKey(workbook.Headers[length]))
        {
            if (!TryNominalDiameter(specification.Trim(), schema.SpecificationType, out double nominalDiameter)) return Fail("need_length", "无法由规格计算公称直径，请明确长度。");
            // An unparsable or non-positive length becomes NaN, so a single bad row stops the
            // default choice.
            double[] available = matches.Select(row => double.TryParse(row[length].Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value) && value > 0 ? value : double.NaN).ToArray();
            if (available.Any(double.IsNaN)) return Fail("need_length", "参数表长度列含非正数或非数字，请明确长度。");
            double target = nominalDiameter * 5;
            // Ties go to the shorter length: for M8 the target is 40, and with 35 and 45 available
            // both are 5 away, so 35 is chosen.
            double chosen = available.OrderBy(value => Math.Abs(value - target)).ThenBy(value => value).First();
            // Every row with the chosen length stays, so duplicates reach the ambiguity check
            // below.
            matches = matches.Where((_, index) => available[index] == chosen).ToArray();
            assumption = true;
        }
        if (matches.Length != 1) return Fail("ambiguous_parameters", "该规格对应多行，请明确其它参数。");
        string[] selected = matches[0];
        var assignments = schema.Fields.Select(static (field, index) => (field, index)).Where(item => !item.field.Ignored)
            .Select(item => new StandardPartParameterAssignment(item.field.ExcelColumn, item.field.CadBlock, item.field.CadParameter, selected[item.index].Trim(), item.field.CadValueKind, item.field.CadUnits)).ToArray();
        // A null code marks success. The length is reported only when the workbook has a length
        // column.
        return new StandardPartPlanResult(null, "参数已按已发布表格确定。", new StandardPartInstancePlan(asset.Version.Name, asset.Version.VersionId, selected[specificationIndex].Trim(), lengthIndex is int actualLength ? selected[actualLength].Trim() : null, assumption, assignments));
    }

    static bool EqualSpecification(string actual, string requested, StandardPartSpecificationType type)
    {
        // Upper-casing before replacing 'X' makes "m8x40" and "M8×40" compare equal.
        string Normalize(string text) => text.Trim().ToUpperInvariant().Replace('X', '×');
        return type == StandardPartSpecificationType.Numeric ? SamePositiveNumber(actual, requested) : string.Equals(Normalize(actual), Normalize(requested), StringComparison.Ordinal);
    }

    /// <summary>
    /// Both values must parse as positive numbers; AllowDecimalPoint accepts no sign, so "-5" fails
    /// to parse and zero fails the &gt; 0 test.
    /// </summary>
    static bool SamePositiveNumber(string first, string second) => double.TryParse(first.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double left) && double.TryParse(second.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double right) && left > 0 && right > 0 && left == right;
    static bool TryNominalDiameter(string specification, StandardPartSpecificationType type, out double diameter)
    {
        // For threads, "M10x1.25" yields 10. A failed match gives an empty group, which fails to
        // parse. Other types parse the whole specification as the diameter.
        string nominal = type == StandardPartSpecificationType.Thread ? Regex.Match(specification, @"^M(\d+(?:\.\d+)?)(?:[x×]\d+(?:\.\d+)?)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Groups[1].Value : specification;
        return double.TryParse(nominal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out diameter) && diameter > 0;
    }
    static StandardPartPlanResult Fail(string code, string message) => new(code, message, null);
}
