/*
 * Checks and converts the arguments of four annotation tools. Each Decode overload rejects a
 * missing payload or one with duplicate fields, deserializes it into its record, requires a
 * SelectionId in Guid form, then runs one content check: ToleranceNotation.Suffix, the datum
 * letter rule, GeometricTolerance.Parse or RoughnessSymbol.Normalize. ToleranceNotation turns
 * tolerance text into a suffix, and Apply writes that suffix after the <> marker in dimension
 * text, replacing any suffix an earlier call left there.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static class ToleranceNotation
{
    /// <summary>
    /// Match timeout shared by every pattern here, so a pathological input throws instead of
    /// hanging.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Returns the suffix, or null with a usage message in error. Forms are tried in order: a band
    /// code such as H7 is returned as typed; ±v with 0 &lt; v ≤ 5 becomes %%p plus v; two limits
    /// separated by a slash or whitespace need upper &gt; lower and both within ±5. For example
    /// "+0.02 -0.01" gives {\H0.7x;\S+0.02^-0.01;}, while "+0.1/-0.1" collapses to %%p0.1.
    /// </summary>
    public static string? Suffix(string? input, out string? error)
    {
        error = null;
        // Full-width plus and minus and the em dash become ASCII first, then +- and +/- become ±,
        // so "+-0.05" is read as the symmetric form.
        var s = (input ?? "").Trim().Replace('＋', '+').Replace('－', '-').Replace('—', '-').Replace("+-", "±").Replace("+/-", "±");
        if (Regex.IsMatch(s, @"^[A-Za-z]{1,2}\d{1,2}$", RegexOptions.CultureInvariant, Limit))
            return s;
        var symmetric = Regex.Match(s, @"^±\s*(?<v>\d+(?:\.\d+)?)$", RegexOptions.CultureInvariant, Limit);
        if (symmetric.Success)
        {
            var value = double.Parse(symmetric.Groups["v"].Value, CultureInfo.InvariantCulture);
            // A value of 0 or above 5 falls through to the limit pattern, which cannot match a ±
            // string, so it ends in the error.
            if (value is > 0 and <= 5) return "%%p" + value.ToString("0.####", CultureInfo.InvariantCulture);
        }
        var limits = Regex.Match(s, @"^(?<u>[+-]?\d+(?:\.\d+)?)\s*(?:/|\s)\s*(?<l>[+-]?\d+(?:\.\d+)?)$", RegexOptions.CultureInvariant, Limit);
        if (limits.Success)
        {
            var upper = double.Parse(limits.Groups["u"].Value, CultureInfo.InvariantCulture);
            var lower = double.Parse(limits.Groups["l"].Value, CultureInfo.InvariantCulture);
            // Equal and opposite limits are written in the shorter %%p form.
            if (upper > lower && Math.Abs(upper) <= 5 && Math.Abs(lower) <= 5)
                return upper == -lower
                    ? "%%p" + upper.ToString("0.####", CultureInfo.InvariantCulture)
                    : "{\\H0.7x;\\S" + D(upper) + "^" + D(lower) + ";}";
        }
        error = "公差写成 H7（公差带代号）、±0.1（对称偏差）或 +0.02 -0.01（上偏差 下偏差，上偏差须大于下偏差）";
        return null;
    }

    /// <summary>
    /// Recognises any suffix Suffix can produce, anchored at the start of the text after &lt;&gt;.
    /// </summary>
    private static readonly Regex Previous = new Regex(
        @"^(?:[A-Za-z]{1,2}\d{1,2}|%%[pP]\d+(?:\.\d+)?|\{\\H0\.7x;\\S[^}]*\})",
        RegexOptions.CultureInvariant, Limit);

    /// <summary>
    /// Signed limit text: 0.02 gives +0.02, -0.01 stays -0.01, and zero carries no sign, so limits
    /// 0 and -0.01 stack as 0^-0.01.
    /// </summary>
    private static string D(double v) => v == 0 ? "0" : (v > 0 ? "+" : "") + v.ToString("0.####", CultureInfo.InvariantCulture);

    // 替换上一次追加的公差（后缀可能是码也可能是偏差，所以匹配两种形式）。
    public static string? Apply(string? current, string suffix)
    {
        // Empty text becomes <> plus the suffix; text without <> returns null, leaving nowhere to
        // place it. Otherwise what Previous matches right after the first <> is cut and the new
        // suffix takes its place, e.g. "<>H7 typ" with %%p0.1 gives "<>%%p0.1 typ".
        var s = current ?? "";
        if (s.Length == 0) return "<>" + suffix;
        int i = s.IndexOf("<>", StringComparison.Ordinal);
        if (i < 0) return null;
        var rest = s[(i + 2)..];
        // A failed match has length 0, so text with no earlier suffix is kept whole.
        rest = rest[Previous.Match(rest).Length..];
        return s[..(i + 2)] + suffix + rest;
    }
}

/// <summary>
/// JsonRequired makes deserialization throw JsonException when a field is absent, which Decode
/// reports as a type error.
/// </summary>
public sealed record DimensionToleranceArguments(
    [property: JsonRequired] string SelectionId,
    [property: JsonRequired] string Tolerance);

public sealed record SelectedRoughnessArguments(
    [property: JsonRequired] string SelectionId,
    [property: JsonRequired] string Value);

/// <summary>
/// Letter may be omitted; Decode then skips the letter check.
/// </summary>
public sealed record SelectedDatumArguments(
    [property: JsonRequired] string SelectionId,
    string? Letter = null);

public sealed record SelectedGeometricArguments(
    [property: JsonRequired] string SelectionId,
    [property: JsonRequired] string Spec);

public static class AnnotationTools
{
    public const string ToleranceId = "dim.tolerance";
    public const string RoughnessId = "annot.roughness";
    public const string DatumId = "annot.datum";
    public const string GeometricId = "annot.gtol";
    public const string Guide = "已选尺寸加公差用dim.tolerance，tolerance写H7、±0.1或\"+0.02 -0.01\"；已选直线边加粗糙度用annot.roughness，value写\"Ra 3.2\"；已选一条直线边作基准用annot.datum，letter写A（未指定可省略）；已选直线边或尺寸加形位公差用annot.gtol，spec写\"平行度 0.02 A\"、\"位置度 0.1 A B\"或\"平面度 0.05\"，引用的基准须已在图中标出。位置、箭头和外侧由程序判断，不写坐标。";

    /// <summary>
    /// True only for the four tool ids above.
    /// </summary>
    public static bool Contains(string? id) => id is ToleranceId or RoughnessId or DatumId or GeometricId;

    /// <summary>
    /// Serializes by the runtime type, so the record's own properties are written even when passed
    /// as object, with the same options Decode reads with.
    /// </summary>
    public static JsonElement Encode(object arguments) => JsonSerializer.SerializeToElement(arguments, arguments.GetType(), GeometryArguments.Options);

    /// <summary>
    /// Once deserialization succeeds, arguments stays set even when the result is invalid, so
    /// callers must check the result first. The computed suffix is used only to validate and is
    /// discarded.
    /// </summary>
    public static ToolArgumentValidation Decode(JsonElement? payload, out DimensionToleranceArguments? arguments)
    {
        arguments = null;
        // A null payload or one with a repeated field is refused before any deserializing.
        if (payload is not { } value || ToolCatalog.HasDuplicateFields(value))
            return ToolArgumentValidation.Invalid("invalid_arguments", "公差参数缺失或重复。");
        try { arguments = JsonSerializer.Deserialize<DimensionToleranceArguments>(value, GeometryArguments.Options); }
        catch (JsonException) { return ToolArgumentValidation.Invalid("invalid_arguments", "公差参数类型错误或包含未知字段。"); }
        // SelectionId must be 32 hex digits without hyphens, the Guid "N" form; anything else is
        // treated as no selection.
        if (arguments is null || !Guid.TryParseExact(arguments.SelectionId, "N", out _))
            return ToolArgumentValidation.Invalid("selection_required", "请先在 CAD 中选择尺寸。");
        return ToleranceNotation.Suffix(arguments.Tolerance, out var error) is null
            ? ToolArgumentValidation.Invalid("invalid_tolerance", error + "；尚未修改。")
            : ToolArgumentValidation.Validated();
    }

    public static ToolArgumentValidation Decode(JsonElement? payload, out SelectedDatumArguments? arguments)
    {
        arguments = null;
        if (payload is not { } value || ToolCatalog.HasDuplicateFields(value))
            return ToolArgumentValidation.Invalid("invalid_arguments", "基准参数缺失或重复。");
        try { arguments = JsonSerializer.Deserialize<SelectedDatumArguments>(value, GeometryArguments.Options); }
        catch (JsonException) { return ToolArgumentValidation.Invalid("invalid_arguments", "基准参数类型错误或包含未知字段。"); }
        if (arguments is null || !Guid.TryParseExact(arguments.SelectionId, "N", out _))
            return ToolArgumentValidation.Invalid("selection_required", "请先在 CAD 中选择作为基准的直线边。");
        // The message lists the excluded letters by splitting the string into characters joined
        // with 、.
        return arguments.Letter is null || GeometricTolerance.ValidLetter(arguments.Letter)
            ? ToolArgumentValidation.Validated()
            : ToolArgumentValidation.Invalid("invalid_datum",
                $"基准字母须为单个大写字母，且不用 {string.Join("、", "EFIJLMOPR".ToCharArray())}；尚未修改。");
    }

    public static ToolArgumentValidation Decode(JsonElement? payload, out SelectedGeometricArguments? arguments)
    {
        arguments = null;
        if (payload is not { } value || ToolCatalog.HasDuplicateFields(value))
            return ToolArgumentValidation.Invalid("invalid_arguments", "形位公差参数缺失或重复。");
        try { arguments = JsonSerializer.Deserialize<SelectedGeometricArguments>(value, GeometryArguments.Options); }
        catch (JsonException) { return ToolArgumentValidation.Invalid("invalid_arguments", "形位公差参数类型错误或包含未知字段。"); }
        if (arguments is null || !Guid.TryParseExact(arguments.SelectionId, "N", out _))
            return ToolArgumentValidation.Invalid("selection_required", "请先在 CAD 中选择要标注的直线边或尺寸。");
        // Validation is only whether Parse yields a result; its error text is passed on.
        return GeometricTolerance.Parse(arguments.Spec, out var error) is not null
            ? ToolArgumentValidation.Validated()
            : ToolArgumentValidation.Invalid("invalid_geometric_tolerance", error + "；尚未修改。");
    }

    public static ToolArgumentValidation Decode(JsonElement? payload, out SelectedRoughnessArguments? arguments)
    {
        arguments = null;
        if (payload is not { } value || ToolCatalog.HasDuplicateFields(value))
            return ToolArgumentValidation.Invalid("invalid_arguments", "粗糙度参数缺失或重复。");
        try { arguments = JsonSerializer.Deserialize<SelectedRoughnessArguments>(value, GeometryArguments.Options); }
        catch (JsonException) { return ToolArgumentValidation.Invalid("invalid_arguments", "粗糙度参数类型错误或包含未知字段。"); }
        if (arguments is null || !Guid.TryParseExact(arguments.SelectionId, "N", out _))
            return ToolArgumentValidation.Invalid("selection_required", "请先在 CAD 中选择要标注的直线边。");
        // The normalized value is discarded; only null versus non-null matters here.
        return RoughnessSymbol.Normalize(arguments.Value) is not null
            ? ToolArgumentValidation.Validated()
            : ToolArgumentValidation.Invalid("invalid_roughness", "粗糙度写成 Ra 3.2 或 Rz 12.5；尚未修改。");
    }
}
