/*
 * Converts trimmed parameter text into a value of the declared kind, and uses that conversion to
 * test a value against a parameter's allowed list. Numeric and boolean values therefore match by
 * value: for a double, "1.0" matches an allowed "1". Strings match case-insensitively. A separate
 * check hides the built-in sample asset by its exact name, standard code and part type.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>Canonical standard-part parameter types. They bound reader errors before DWG insertion.</summary>
public static class StandardPartCadValue
{
    /// <summary>
    /// Returns false, with converted left null, for null input, unknown kinds or text that fails to
    /// parse. Numbers use the invariant culture, so "3,5" fails as a double, and "40000" fails as
    /// Int16 because it overflows.
    /// </summary>
    public static bool TryConvert(StandardPartCadValueKind kind, string? value, out object? converted)
    {
        converted = null;
        if (value is null) return false;
        var v = value.Trim();
        switch (kind)
        {
            case StandardPartCadValueKind.String:
                converted = v;
                return true;
            case StandardPartCadValueKind.Double:
                // Infinity and NaN parse but are rejected, so only finite doubles are accepted.
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var d) && double.IsFinite(d)) { converted = d; return true; }
                return false;
            case StandardPartCadValueKind.Int16:
                if (short.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var i16)) { converted = i16; return true; }
                return false;
            case StandardPartCadValueKind.Int32:
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var i32)) { converted = i32; return true; }
                return false;
            case StandardPartCadValueKind.Boolean:
                // "1" and "0" are accepted before bool.TryParse, which otherwise takes only true
                // or false in any letter case.
                if (v is "1" or "0") { converted = v == "1"; return true; }
                if (bool.TryParse(v, out var b)) { converted = b; return true; }
                return false;
            default:
                return false;
        }
    }

    public static bool IsCompatible(TemplateParameterCandidate parameter, string? value)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        if (!TryConvert(parameter.ValueKind, value, out _)) return false;
        // TryConvert has already returned false for null, so the dereference holds. A missing or
        // empty allowed list lets any convertible value pass.
        var converted = value!.Trim();
        var allowed = parameter.AllowedValues;
        return allowed is null
            || allowed.Length == 0
            || allowed.Any(item => Equivalent(parameter.ValueKind, item, converted));
    }

    /// <summary>
    /// Compares typed values when both sides convert, so for Int32 "007" equals "7". An allowed
    /// entry that fails to convert falls back to a trimmed, case-insensitive text comparison.
    /// </summary>
    private static bool Equivalent(StandardPartCadValueKind kind, string left, string right) =>
        kind is not StandardPartCadValueKind.String
        && TryConvert(kind, left, out var a)
        && TryConvert(kind, right, out var b)
            ? Equals(a, b)
            : string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Distinguishes the built-in sample asset from real, usable part assets.</summary>
public static class StandardPartCatalogVisibility
{
    public static bool IsUsableLibraryAsset(StandardPartAsset asset)
    {
        // The asset is hidden only when all three fields match; differing in any one makes it
        // usable.
        return asset.Version.Name != "样例圆" || asset.Version.Schema.StandardCode != "GB-CS-001"
            || asset.Version.Schema.PartType != "圆";
    }
}
