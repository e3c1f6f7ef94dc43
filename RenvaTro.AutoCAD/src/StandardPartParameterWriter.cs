/*
 * Writes reviewed parameter values into a dynamic block reference in two phases. First, every
 * assignment for the source block is checked against the live property: the name must be unique
 * and writable, the value kind and units must match, and the value must be compatible and
 * convertible. Each assignment that passes is staged. Only when all of them pass are the values
 * written. Each property is then read back and compared, so a value the host rejects or changes
 * becomes an exception. KindOf and Matches supply the kind check and the read-back comparison.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>在目标文档写入已审核 CAD 参数，写入后逐项读回校验。</summary>
internal static class StandardPartParameterWriter
{
    public static void Apply(BlockReference reference, string sourceBlockName, IReadOnlyList<StandardPartParameterAssignment> assignments)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(assignments);
        if (!reference.IsDynamicBlock) throw new InvalidOperationException("目标块不是动态块，拒绝参数写入。");
        if (string.IsNullOrWhiteSpace(sourceBlockName)) throw new ArgumentException("源块名不能为空。", nameof(sourceBlockName));
        // Assignments are filtered by exact ordinal block name, so assignments for other blocks
        // are ignored rather than rejected.
        var scoped = assignments.Where(item => item.CadBlock == sourceBlockName).ToArray();
        if (scoped.Length == 0) throw new InvalidOperationException("该模板块没有审核后的参数赋值。");
        // Two assignments to the same parameter give, for example, 1 distinct name out of 2
        // entries, which throws before anything is written.
        if (scoped.Select(item => item.CadParameter).Distinct(StringComparer.Ordinal).Count() != scoped.Length)
            throw new InvalidOperationException("同一 CAD 参数被重复赋值。");
        var properties = reference.DynamicBlockReferencePropertyCollection.Cast<DynamicBlockReferenceProperty>().ToArray();
        var staged = new List<(DynamicBlockReferenceProperty Property, object Value)>();
        foreach (var assignment in scoped)
        {
            // Names are compared ordinally, and zero matches or more than one match both throw.
            var matched = properties.Where(property => property.PropertyName == assignment.CadParameter).ToArray();
            if (matched.Length != 1 || matched[0].ReadOnly)
                throw new InvalidOperationException($"CAD 参数『{assignment.CadParameter}』缺失、重复或只读。");
            var property = matched[0];
            var kind = KindOf(property.Value);
            if (kind != assignment.CadValueKind || !string.Equals(property.UnitsType.ToString(), assignment.CadUnits, StringComparison.Ordinal))
                throw new InvalidOperationException($"CAD 参数『{assignment.CadParameter}』的类型或单位已变化。");
            // The candidate is rebuilt from the live property, so IsCompatible judges the value
            // against the current allowed values rather than those recorded at inspection.
            var candidate = new TemplateParameterCandidate(sourceBlockName, property.PropertyName, Convert.ToString(property.Value, CultureInfo.InvariantCulture) ?? "", false, kind, property.UnitsType.ToString(),
                property.GetAllowedValues().Cast<object>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture) ?? "").ToArray());
            if (!StandardPartCadValue.IsCompatible(candidate, assignment.Value) || !StandardPartCadValue.TryConvert(kind, assignment.Value, out var converted) || converted is null)
                throw new InvalidOperationException($"CAD 参数『{assignment.CadParameter}』的值不兼容。");
            staged.Add((property, converted));
        }
        // Because writing starts only after every assignment is validated, a validation failure
        // leaves the block untouched. A failed read-back can still leave earlier values written.
        foreach (var item in staged) item.Property.Value = item.Value;
        foreach (var item in staged)
            if (!Matches(item.Value, item.Property.Value)) throw new InvalidOperationException($"CAD 参数『{item.Property.PropertyName}』写入后读回不一致。");
    }

    private static StandardPartCadValueKind KindOf(object value) => value switch
    {
        string => StandardPartCadValueKind.String,
        double => StandardPartCadValueKind.Double,
        short => StandardPartCadValueKind.Int16,
        int => StandardPartCadValueKind.Int32,
        bool => StandardPartCadValueKind.Boolean,
        _ => StandardPartCadValueKind.Unknown
    };
    /// <summary>
    /// Doubles compare with a relative tolerance: an expected value of 250 allows a difference up
    /// to 2.5e-7, and below magnitude 1 the tolerance is an absolute 1e-9. A non-finite read-back
    /// never matches. Other kinds use Equals, so a boxed short never equals a boxed int.
    /// </summary>
    private static bool Matches(object expected, object actual) => expected is double a && actual is double b
        ? double.IsFinite(b) && Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Abs(a))
        : Equals(expected, actual);
}
