/*
 * Builds four read-only hex nut families from bundled standard tables, one typed part per table
 * row, and draws CAD geometry from each part's dimensions. Families is filled once during type
 * initialization: each Source picks its table by file-name prefix, and ThreadDiameter and Number
 * parse every row into a BuiltInHexNutPart. Items flattens those families, so it depends on
 * Families being set first. PreviewGeometry reuses EndViewGeometry and shifts it to the right of
 * the front view. SectionHatchSegments fills any polygon with 45° hatch lines and works
 * independently of the nut data.
 */
using System.Globalization;
using System.IO;

namespace RenvaTro.Domain;

/// <summary>
/// 四类六角螺母标准源表，尺寸逐行读取为标准件行。
/// CAD视图由几何尺寸生成，不嵌入二进制图片。
/// </summary>
public static class BuiltInHexNuts
{
    /// <summary>
    /// Public family ids; each one also starts the id of every part in its family.
    /// </summary>
    public const string Type1FamilyId = "hex-nut-type1";
    public const string Type1FineFamilyId = "hex-nut-type1-fine";
    public const string ThinFamilyId = "hex-nut-thin";
    public const string Type2FamilyId = "hex-nut-type2";
    /// <summary>
    /// Prefix chooses the source table by an ordinal StartsWith on its file name, and Kind is
    /// copied onto every part built from that table.
    /// </summary>
    private sealed record Source(string Prefix, string Id, string Name, string StandardCode, string Kind);
    private static readonly Source[] Sources =
    [
        new("GB_T_6170-", Type1FamilyId, "1型六角螺母", "GB/T 6170-202x", "1型"),
        new("GB_T_6171-", Type1FineFamilyId, "1型六角螺母细牙", "GB/T 6171-202x", "1型细牙"),
        new("GB_T_6172.1-", ThinFamilyId, "六角薄螺母", "GB/T 6172.1-2016", "薄型"),
        new("GB_T_6175-", Type2FamilyId, "2型六角螺母", "GB/T 6175-2016", "2型")
    ];
    /// <summary>
    /// Static initializers run in textual order, so Sources must stay above this line and Items
    /// below it. A malformed row throws here, and the whole class then fails to initialize.
    /// </summary>
    public static IReadOnlyList<BuiltInPartFamily> Families { get; } = LoadFamilies();
    public static IReadOnlyList<BuiltInPart> Items { get; } = Array.AsReadOnly(Families.SelectMany(f => f.Parts).ToArray());
    /// <summary>
    /// Single throws unless exactly one source carries the given standard code.
    /// </summary>
    internal static string FamilyIdFor(string code) => Sources.Single(source => source.StandardCode == code).Id;
    /// <summary>
    /// Tries the field names in order and returns the first value that parses as a finite number
    /// greater than zero, so a missing, zero or negative field falls through to the next alias.
    /// </summary>
    private static double Number(StandardPartSourceRow row, params string[] names)
    {
        foreach (var name in names)
            if (double.TryParse(row.Get(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value > 0)
                return value;
        throw new InvalidDataException($"标准件源行{row.SourceRowNumber}缺少尺寸字段：{string.Join("/", names)}。");
    }
    private static double ThreadDiameter(StandardPartSourceRow row)
    {
        // The throw covers only the case where both aliases return null.
        var source = row.Get("d") ?? row.Get("thread_spec_d") ?? throw new InvalidDataException("六角螺母源表缺少螺纹规格。");
        // Keeps only the nominal diameter. For example, "M10×1.25" becomes "10×1.25" and then
        // "10". Any other leftover text makes double.Parse throw.
        var numeric = (source.StartsWith("M", StringComparison.OrdinalIgnoreCase) ? source[1..] : source);
        var separator = numeric.IndexOfAny(['×', 'x', 'X']);
        if (separator >= 0) numeric = numeric[..separator];
        return double.Parse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
    private static IReadOnlyList<BuiltInPartFamily> LoadFamilies() => Array.AsReadOnly(Sources.Select(source =>
    {
        // Single throws if no table, or more than one table, matches the prefix.
        var table = StandardPartSourceData.Tables.Single(t => t.FileName.StartsWith(source.Prefix, StringComparison.Ordinal));
        var parts = table.Rows.Select(row =>
        {
            double diameter = ThreadDiameter(row), pitch = Number(row, "p", "pitch_p");
            double across = Number(row, "s_nominal", "s_nominal_max"), acrossMin = Number(row, "s_min");
            double cornerMin = Number(row, "e_min"), height = Number(row, "m_max"), heightMin = Number(row, "m_min");
            double wrenchingMin = Number(row, "mw_min", "m_w_min"), bearingDiameter = Number(row, "dw_min", "d_w_min");
            double chamferMin = Number(row, "da_min"), chamferMax = Number(row, "da_max");
            var code = source.StandardCode;
            // Grade is optional; an empty string means the display name gets no grade suffix.
            var grade = row.Get("grade") ?? row.Get("product_grade") ?? "";
            // Example: diameter 10, pitch 1.25 and source row 7 in the type 1 family give
            // "hex-nut-type1-m10-p1p25-r7". The row number keeps ids unique even when two rows
            // share a size.
            var id = $"{source.Id}-m{diameter.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', 'p')}-p{pitch.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', 'p')}-r{row.SourceRowNumber}";
            // Example: "M10×1.25 A级" when the grade is "A", otherwise "M10×1.25".
            var displayName = $"M{diameter.ToString("0.###", CultureInfo.InvariantCulture)}×{pitch.ToString("0.###", CultureInfo.InvariantCulture)}{(grade.Length > 0 ? " " + grade + "级" : "")}";
            return new BuiltInHexNutPart(id, displayName, code, diameter, pitch, across, acrossMin, cornerMin, height, heightMin, wrenchingMin, bearingDiameter,
                chamferMin, chamferMax, row.SourceRowNumber, $"standard-data:{table.FileName}#{row.SourceRowNumber}", source.Kind);
        }).ToArray();
        return new BuiltInPartFamily(source.Id, "螺母", source.Name, source.StandardCode,
            "尺寸从对应标准源表逐行读取；CAD正视剖视与右视以typed尺寸生成并核验。", Array.AsReadOnly(parts));
    }).ToArray());
    public static ExampleGeometry EndViewGeometry(BuiltInHexNutPart nut)
    {
        var lines = new List<ExampleSegment>();
        // Corner radius is s/√3. For s = 16 this is about 9.238, so the flats lie at x = ±8.
        var circumradius = nut.AcrossFlats / Math.Sqrt(3);
        for (var i = 0; i < 6; i++)
        {
            // Vertices start at 30° and step by 60°, which puts corners at the top and bottom and
            // flats at the left and right.
            var a = Math.PI / 6 + i * Math.PI / 3; var b = a + Math.PI / 3;
            lines.Add(new(new(circumradius * Math.Cos(a), circumradius * Math.Sin(a)), new(circumradius * Math.Cos(b), circumradius * Math.Sin(b)), false));
        }
        // Pitch is capped at half the diameter. Example: d = 10, p = 1.5 gives 10 −
        // 1.082532909·1.5 ≈ 8.376.
        var minorDiameter = nut.Diameter - 1.082532909 * Math.Min(nut.Pitch, nut.Diameter / 2);
        // Circles of radius s/2 and half the minor diameter, plus an arc of radius d/2.
        return new(lines.ToArray(), [new(new(0, 0), nut.AcrossFlats / 2), new(new(0, 0), minorDiameter / 2)],
            [new(new(0, 0), nut.Diameter / 2, Math.PI * 3 / 2, Math.PI * 3, true)]);
    }
    public static ExampleGeometry PreviewGeometry(BuiltInHexNutPart nut)
    {
        // Equals the end view's corner radius, so the front view's height matches the end view.
        var y = nut.AcrossFlats / 2 / Math.Cos(Math.PI / 6);
        var h = nut.HeightMax / 2; var ri = nut.BearingDiameterMin / 2;
        // Clamped at zero when the bearing radius reaches the corner radius. Example: s = 16, dw =
        // 14.6 gives y ≈ 9.238, ri = 7.3 and chamferX ≈ 1.119.
        var chamferX = Math.Max(0, (y - ri) * Math.Tan(Math.PI / 6));
        // Leaves a gap of at least 14 between the front view's right face and the end view's flats
        // at rightX − s/2.
        var rightX = h + 14 + y;
        var profile = new[]
        {
            new CadPoint(-h + chamferX, y), new CadPoint(h - chamferX, y), new(h, ri), new(h, -ri), new(h - chamferX, -y),
            new CadPoint(-h + chamferX, -y), new(-h, -ri), new(-h, ri)
        };
        var lines = new List<ExampleSegment>();
        for (var i = 0; i < profile.Length; i++) lines.Add(new(profile[i], profile[(i + 1) % profile.Length], false));
        // The corner edges at ±y/2 match the end view's vertices at 30° and 150°.
        lines.Add(new(new(-h + chamferX, y / 2), new(h - chamferX, y / 2), false));
        lines.Add(new(new(-h + chamferX, -y / 2), new(h - chamferX, -y / 2), false));
        // Each sampled curve runs from a corner edge's end (h − chamferX, ∓y/2) to the face at x =
        // min(h, r), height ∓ri. Positive top gives points below the axis.
        var roundRadius = Math.Sqrt(Math.Pow(h - chamferX, 2) + Math.Pow(ri - y / 2, 2));
        var roundAngle = Math.Atan2(ri - y / 2, h - chamferX);
        foreach (var top in new[] { 1.0, -1.0 }) foreach (var side in new[] { 1.0, -1.0 })
        {
            CadPoint? previous = null;
            for (var step = 0; step <= 10; step++)
            {
                var angle = roundAngle * (1 - step / 10.0);
                var x = Math.Min(h, roundRadius * Math.Cos(angle));
                var point = new CadPoint(side * x, top * (roundRadius * Math.Sin(angle) - ri));
                if (previous is { } last) lines.Add(new(last, point, false));
                previous = point;
            }
        }
        // The floor keeps the divisions below finite when chamferX is zero.
        var facetRadius = Math.Max(chamferX, 1e-6);
        // Puts the arc through (h, 0). When y ≥ 2·facetRadius, it also passes through (h −
        // facetRadius, ±y/2). Example: f ≈ 1.119, y ≈ 9.238 gives centre ≈ −6.09 and radius ≈
        // 10.09.
        var arcCenterX = h - facetRadius / 2 - y * y / (8 * facetRadius);
        var arcRadius = h - arcCenterX;
        foreach (var side in new[] { 1.0, -1.0 })
        {
            CadPoint? previous = null;
            for (var step = 0; step <= 12; step++)
            {
                var localY = -y / 2 + y * step / 12.0;
                // Max(0, …) absorbs small negative rounding, and Min keeps the curve inside the
                // face.
                var x = Math.Min(h, arcCenterX + Math.Sqrt(Math.Max(0, arcRadius * arcRadius - localY * localY)));
                var point = new CadPoint(side * x, localY);
                if (previous is { } last) lines.Add(new(last, point, false));
                previous = point;
            }
        }
        var endView = EndViewGeometry(nut);
        // Only x is shifted by rightX. A null Arcs list is treated as empty.
        lines.AddRange(endView.Lines.Select(line => new ExampleSegment(new(line.Start.X + rightX, line.Start.Y), new(line.End.X + rightX, line.End.Y), false)));
        var circles = endView.Circles.Select(circle => circle with { Center = new(circle.Center.X + rightX, circle.Center.Y) }).ToArray();
        var arcs = (endView.Arcs ?? []).Select(arc => arc with { Center = new(arc.Center.X + rightX, arc.Center.Y) }).ToArray();
        // The front axis extends 2 beyond both faces. The end view's cross extends 2 beyond its
        // corner radius.
        var centerlines = new List<ExampleSegment>
        {
            new(new(-h - 2, 0), new(h + 2, 0), false),
            new(new(rightX - y - 2, 0), new(rightX + y + 2, 0), false),
            new(new(rightX, -y - 2), new(rightX, y + 2), false)
        };
        return new(lines.ToArray(), circles, arcs, centerlines.ToArray());
    }

    public static IReadOnlyList<ExampleSegment> SectionHatchSegments(IReadOnlyList<CadPoint> polygon, double spacing)
    {
        if (polygon.Count < 3 || !double.IsFinite(spacing) || spacing <= 0) throw new ArgumentOutOfRangeException(nameof(spacing));
        // Each point's intercept c = y − x places it on the 45° line y = x + c.
        var intercepts = polygon.Select(point => point.Y - point.X).ToArray();
        var minimum = intercepts.Min(); var maximum = intercepts.Max();
        var segments = new List<ExampleSegment>();
        // Hatch lines are spaced evenly and kept half a spacing inside the extreme intercepts. A
        // unit square scaled to 10 with spacing 2 gives c = −9, −7, …, 7, which is nine lines. No
        // lines are produced when the range is no wider than the spacing.
        for (var c = minimum + spacing / 2; c < maximum - spacing / 2; c += spacing)
        {
            var intersections = new List<CadPoint>();
            for (var index = 0; index < polygon.Count; index++)
            {
                var a = polygon[index]; var b = polygon[(index + 1) % polygon.Count];
                var da = a.Y - a.X - c; var db = b.Y - b.X - c;
                // A vertex lying on the line is added directly, because the sign test below misses
                // a zero.
                if (Math.Abs(da) <= 1E-8) intersections.Add(a);
                if (da * db < 0)
                {
                    // Linear interpolation along the edge. Example: for c = −9, the edge from
                    // (0,0) to (10,0) gives da = 9, db = −1, t = 0.9, so the point is (9, 0).
                    var t = da / (da - db);
                    intersections.Add(new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                }
            }
            // Rounding to 7 decimals merges repeated hits at shared vertices.
            var unique = intersections.DistinctBy(point => (Math.Round(point.X, 7), Math.Round(point.Y, 7))).ToArray();
            if (unique.Length >= 2)
            {
                // The two intersections farthest apart become the hatch line's single segment. A
                // line touching only one point adds nothing.
                var pair = unique.SelectMany(a => unique, (a, b) => (a, b)).Where(p => p.a != p.b)
                    .Select(p => (p.a, p.b, distance: Math.Pow(p.a.X - p.b.X, 2) + Math.Pow(p.a.Y - p.b.Y, 2))).OrderByDescending(p => p.distance).First();
                segments.Add(new(pair.a, pair.b, false));
            }
        }
        return segments;
    }
}
