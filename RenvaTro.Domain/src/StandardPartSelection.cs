/*
 * Lists hex-head bolt sizes, finds one bolt by diameter and length, and turns every part of the
 * built-in families into a selection row with three formatted dimensions and a specification text,
 * which the query then filters by family and text. The bolt helpers use built-in parts with
 * FamilyId "hex-head-bolt" unless the caller passes its own sequence. Query builds all rows for
 * the chosen families first and filters them afterwards. The source-table records group
 * named-field rows into sections and flatten them on request.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace RenvaTro.Domain;

public static class StandardPartSelection
{
    /// <summary>
    /// Duplicate diameters collapse and the result is ascending; an empty sequence gives an empty
    /// array.
    /// </summary>
    public static IReadOnlyList<double> BoltDiameters(IEnumerable<BuiltInHexBoltPart>? parts = null) =>
        (parts ?? BuiltInStandardParts.Items.OfType<BuiltInHexBoltPart>().Where(p => p.FamilyId == "hex-head-bolt")).Select(p => p.Diameter).Distinct().Order().ToArray();

    /// <summary>
    /// Diameter is compared by exact double equality, so pass a value exactly as stored, such as
    /// one returned by BoltDiameters.
    /// </summary>
    public static IReadOnlyList<double> BoltLengths(double diameter, IEnumerable<BuiltInHexBoltPart>? parts = null) =>
        (parts ?? BuiltInStandardParts.Items.OfType<BuiltInHexBoltPart>().Where(p => p.FamilyId == "hex-head-bolt")).Where(p => p.Diameter == diameter).Select(p => p.Length).Distinct().Order().ToArray();

    /// <summary>
    /// Returns null when nothing matches; SingleOrDefault throws InvalidOperationException if two
    /// parts share the same diameter and length.
    /// </summary>
    public static BuiltInHexBoltPart? Bolt(double diameter, double length, IEnumerable<BuiltInHexBoltPart>? parts = null) =>
        (parts ?? BuiltInStandardParts.Items.OfType<BuiltInHexBoltPart>().Where(p => p.FamilyId == "hex-head-bolt")).SingleOrDefault(p => p.Diameter == diameter && p.Length == length);

    public static IReadOnlyList<StandardPartSelectionRow> Query(string? query = null, string? familyId = null)
    {
        // A null separator splits on any whitespace; a null or blank query gives no terms, and All
        // over no terms is true, so every row then passes the text check.
        var terms = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // True for a query ending in a metric size such as "M8" or "m8 x 30"; the lookbehind
        // rejects a size inside a longer token like "AM8", and the 100 ms timeout makes a slow
        // match throw instead of hang.
        var plainBoltSearch = Regex.IsMatch(query ?? "", @"(?<![A-Za-z0-9])M\s*\d+(?:\.\d+)?(?:\s*[×x*]\s*\d+(?:\.\d+)?)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // The default arm throws, so a part type without a projection in any selected family
        // aborts the whole query.
        return BuiltInStandardParts.Families
            .Where(f => familyId is null || f.Id == familyId)
            .SelectMany(f => f.Parts.Select(p => p switch
            {
                BuiltInPlainWasherPart w => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "标准表尺寸", D(w.InnerDiameter), D(w.OuterDiameter), D(w.Thickness), $"垫圈 {f.StandardCode} {D(w.NominalSize)}"),
                BuiltInHexBoltPart b => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入规格", D(b.Diameter), D(b.Length), D(b.HeadAcrossFlats), $"{f.StandardCode} {b.Specification}"),
                BuiltInSocketHeadScrewPart c => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "标准表规格", D(c.Diameter), D(c.Length), D(c.SocketAcrossFlats), $"内六角圆柱头螺钉 {f.StandardCode} {c.Specification}"),
                BuiltInHexNutPart n => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入规格", D(n.Diameter), D(n.Pitch), D(n.AcrossFlats), $"六角螺母 {f.StandardCode} {n.Specification}"),
                BuiltInRoundNutPart n => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入规格", D(n.Diameter), D(n.Pitch), D(n.OuterDiameter), $"圆螺母 {f.StandardCode} {n.Specification}"),
                BuiltInORingPart o => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入规格", D(o.InsideDiameter), D(o.SectionDiameter), D(o.OutsideDiameter), $"O形圈 {f.StandardCode} {o.Specification}"),
                BuiltInStraightPinPart p1 => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入规格", D(p1.Diameter), D(p1.Length), D(p1.EndDiameter), $"{f.Name} {f.StandardCode} {p1.Specification}"),
                BuiltInParallelKeyPart k => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入规格", D(k.Width), D(k.Height), D(k.Length), $"平键 {k.Type}型 {k.Specification}"),
                BuiltInDeepGrooveBearingPart b => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入外形尺寸", D(b.BoreDiameter), D(b.OutsideDiameter), D(b.Width), $"深沟球轴承 {b.BearingCode} d{D(b.BoreDiameter)}×D{D(b.OutsideDiameter)}×B{D(b.Width)}"),
                BuiltInSlottedSpringPinPart d => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "已录入规格", D(d.NominalDiameter), D(d.Length), D(d.OutsideDiameterMax), $"弹性圆柱销 {f.StandardCode} {d.Specification}"),
                BuiltInMachineScrewPart s => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "标准表规格", D(s.Diameter), D(s.Length), D(s.HeadDiameter), $"螺钉 {f.StandardCode} {s.Specification}"),
                BuiltInRemainingSourcePart r => new StandardPartSelectionRow(p, f.StandardCode, f.Name, "源表规格", D(r.A), D(r.B), D(r.C), $"{f.Name} {f.StandardCode} {r.Specification}"),
                _ => throw new InvalidOperationException("Standard selector has no supported catalog projection"),
            }))
            .Where(r =>
            {
                // True when a family is chosen, the query is blank, or it names a standard or
                // family word; only otherwise do the narrowing checks below apply.
                var exact = familyId is not null || string.IsNullOrWhiteSpace(query) || MatchesStandardOrFamily(query ?? "");
                if (!exact && r.Part is BuiltInRemainingSourcePart) return false;
                // Free-text searches hide source-table rows and bolts tied to another catalogue
                // family; a plain size search such as "M10x40" keeps only base hex-head bolts.
                if (!exact && r.Part is BuiltInHexBoltPart catalogBolt0 && catalogBolt0.CatalogFamilyId is not null) return false;
                if (!exact && plainBoltSearch && r.Part is not BuiltInHexBoltPart { FamilyId: "hex-head-bolt", CatalogFamilyId: null }) return false;
                var searchable = $"{r.Standard} {r.Name} {r.Specification} {r.Status} {r.Id}";
                // A row passes if every term appears in its text, or if the whole query,
                // normalized, appears in the normalized text: "M10 × 40" becomes "M10x40" and
                // matches a specification "M10×40".
                return terms.All(t => searchable.Contains(t, StringComparison.OrdinalIgnoreCase)) ||
                    Norm(searchable).Contains(Norm(query ?? ""), StringComparison.OrdinalIgnoreCase);
            })
            .ToArray();
    }
    /// <summary>
    /// Plain substring checks; the Chinese words use the default ordinal comparison.
    /// </summary>
    static bool MatchesStandardOrFamily(string query) =>
        query.Contains("GB/T", StringComparison.OrdinalIgnoreCase) || query.Contains("GB T", StringComparison.OrdinalIgnoreCase) ||
        query.Contains("标准") || query.Contains("开口销") || query.Contains("紧定螺钉") || query.Contains("垫圈") || query.Contains("挡圈") || query.Contains("双头螺柱");
    /// <summary>
    /// Up to three decimals, invariant culture, trailing zeros dropped: 8.0 gives "8", 12.5 gives
    /// "12.5", 1.23456 gives "1.235".
    /// </summary>
    internal static string D(double n) => n.ToString("0.###", CultureInfo.InvariantCulture);
    internal static string Norm(string value) => string.Concat(value.Where(c => !char.IsWhiteSpace(c))).Replace('×', 'x').Replace('*', 'x');
}

public sealed record StandardPartSourceRow(string SectionName, int SourceRowNumber, IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>
    /// A missing column gives null instead of throwing.
    /// </summary>
    public string? Get(string name) => Fields.TryGetValue(name, out var value) ? value : null;
}

public sealed record StandardPartSourceSection(string Name, IReadOnlyList<string> Columns, IReadOnlyList<StandardPartSourceRow> Rows);

public sealed record StandardPartSourceTable(string FileName, string StandardCode, string Name, string Category, IReadOnlyList<StandardPartSourceSection> Sections)
{
    /// <summary>
    /// Columns come from the first section only; with no sections the list is empty.
    /// </summary>
    public IReadOnlyList<string> Columns => Sections.FirstOrDefault()?.Columns ?? [];
    /// <summary>
    /// Builds a new array on every access, with rows in section order.
    /// </summary>
    public IReadOnlyList<StandardPartSourceRow> Rows => Array.AsReadOnly(Sections.SelectMany(s => s.Rows).ToArray());
}
