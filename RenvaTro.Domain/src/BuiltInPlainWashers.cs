/*
 * Builds a washer catalog from the bundled standard table rows and checks parts against them. It
 * also produces drawing geometry for a face view or a hatched cross-section. Rows are parsed once
 * into `SourceRows`, and everything else is derived from that list: the public `Rows`, the catalog
 * parts in `Items`, the family, and table matching. `Geometry` reads only the part's own
 * dimensions, and its chamfer is drawn only when both the chamfer depth and the chamfer angle are
 * positive.
 */
using System.Globalization;
namespace RenvaTro.Domain;

public sealed record WasherTableRow(double Size, double InnerMin, double InnerMax,
 double OuterMin, double OuterMax, double ThicknessNominal, double ThicknessMin, double ThicknessMax);

public sealed record BuiltInPlainWasherPart(string Id, string Specification,
    double NominalSize, double InnerDiameter, double OuterDiameter, double Thickness,
    string CatalogFamilyId, string SourceStandardCode, string SourceDocument,
    double? ChamferDepth = null, double? ChamferAngleDegrees = null) : BuiltInPart(Id, CatalogFamilyId, Specification, SourceDocument)
{
    public string StandardCode => SourceStandardCode;
    /// <summary>
    /// The two chamfer entries are listed only when both nullable chamfer values are set. If only
    /// one of them is set, the part shows just the four base dimensions.
    /// </summary>
    public override IReadOnlyList<BuiltInPartDimension> Dimensions =>
        ChamferDepth is { } depth && ChamferAngleDegrees is { } angle
            ? [
                new("公称规格", NominalSize), new("内径", InnerDiameter), new("外径", OuterDiameter), new("厚度", Thickness),
                new("倒角深度", depth), new("倒角角度", angle, "°")]
            : [
                new("公称规格", NominalSize), new("内径", InnerDiameter), new("外径", OuterDiameter), new("厚度", Thickness)];
}

public static class BuiltInPlainWashers
{
    public const string FamilyId = "plain-washer-grade-a", LegacyConvention = "plain-washer-face-edge-v1";
    public const string Convention = "plain-washer-section-v2";
    public const string DocumentUrl = "https://qiniuyun.jumiweb.com/UpLoad/8mEmTtkzsE2pTMwSIn60Wg--/Files/202101/20210127162946467135.pdf";
    public const string DocumentSha256 = "48F67A83AE1BF5B84665561AC77F062409D7443FA45CF30644D0B4862C0F8D68";
    public const string RegistryUrl = "https://std.samr.gov.cn/gb/search/gbDetailed?id=71F772D79124D3A7E05397BE0A0AB82A";
    public const string DimensionScope = "已对照GB/T 97.1-2002第3章表1全部19行优选尺寸（副本PDF第5页），采用内径公称最小值、外径公称最大值及公称厚度绘制；尺寸及公差范围可追溯。此处提供几何选型，不替用户指定材料、硬度、表面处理或判断连接适用性；表2非优选尺寸未收录。";
    private static IReadOnlyList<(WasherTableRow Row, int SourceRowNumber)> LoadSourceRows()
    {
        // `Single` throws unless exactly one bundled table has a file name with this prefix, so a
        // missing or duplicated table stops the static initialisation.
        var table = StandardPartSourceData.Tables.Single(t => t.FileName.StartsWith("GB_T_97.1-", StringComparison.Ordinal));
        // A missing field throws `InvalidDataException` naming the file and the field. Text that
        // is not a number makes `double.Parse` throw. Invariant culture keeps the decimal point
        // fixed regardless of the machine's locale.
        double Number(StandardPartSourceRow row, string field) => double.Parse(
            row.Get(field) ?? throw new InvalidDataException(table.FileName + " 缺少 " + field + "。"),
            CultureInfo.InvariantCulture);
        return Array.AsReadOnly(table.Rows.Select(row => (new WasherTableRow(
            Number(row, "size"), Number(row, "inner_d_min"), Number(row, "inner_d_max"),
            Number(row, "outer_d_min"), Number(row, "outer_d_max"), Number(row, "thickness_nominal"),
            Number(row, "thickness_min"), Number(row, "thickness_max")), row.SourceRowNumber)).ToArray());
    }
    /// <summary>
    /// Static property initialisers run in textual order. This list must therefore be declared
    /// before `Rows`, `Items` and the other properties that read it.
    /// </summary>
    private static IReadOnlyList<(WasherTableRow Row, int SourceRowNumber)> SourceRows { get; } = LoadSourceRows();
    public static IReadOnlyList<WasherTableRow> Rows { get; } = Array.AsReadOnly(SourceRows.Select(x => x.Row).ToArray());
    private static IReadOnlyList<BuiltInPart> LoadItems()
    {
        return Array.AsReadOnly(SourceRows.Select(x =>
        {
            var r = x.Row;
            // A part takes the minimum inner diameter, the maximum outer diameter and the nominal
            // thickness, which are the same columns that `MatchesTable` compares. For example,
            // size 1.6 gives the id `plain-washer-a-1.6-v1`. The source document ends with the CSV
            // row number.
            return (BuiltInPart)new BuiltInPlainWasherPart(
                FormattableString.Invariant($"plain-washer-a-{r.Size:0.###}-v1"),
                FormattableString.Invariant($"{r.Size:0.###}（配M{r.Size:0.###}）"),
                r.Size, r.InnerMin, r.OuterMax, r.ThicknessNominal,
                FamilyId, "GB/T 97.1-2002", $"standard-data:GB_T_97.1-2002_平垫圈A级.csv#{x.SourceRowNumber}");
        }).ToArray());
    }
    public static IReadOnlyList<BuiltInPart> Items { get; } = LoadItems();
    /// <summary>
    /// Table parts come first, followed by the parts from `BuiltInPlainWasherDataExtensions`.
    /// `Items` alone holds only the table parts.
    /// </summary>
    public static IReadOnlyList<BuiltInPart> AllItems { get; } = Array.AsReadOnly(Items.Concat(BuiltInPlainWasherDataExtensions.Items).ToArray());
    public static BuiltInPartFamily Family { get; } = new(FamilyId, "垫圈", "平垫圈 A级 · 板面与厚度视图", "GB/T 97.1-2002",
        "已对照GB/T 97.1-2002第3章表1全部19行优选尺寸（副本PDF第5页），采用内径公称最小值、外径公称最大值及公称厚度绘制；尺寸及公差范围可追溯。此处提供几何选型，不替用户指定材料、硬度、表面处理或判断连接适用性；表2非优选尺寸未收录。硬度有200HV与300HV等适用条件，未替用户指定；图样没有自动选材料、硬度或装配间隙。",
        Items);
    public static IReadOnlyList<BuiltInPartFamily> Families { get; } = Array.AsReadOnly<BuiltInPartFamily>([Family, .. BuiltInPlainWasherDataExtensions.Families]);
    /// <summary>
    /// Parts of this family are checked against the table. Any other family is handed to the
    /// extension data's own matcher.
    /// </summary>
    public static bool MatchesCatalog(BuiltInPlainWasherPart p) => p.FamilyId == FamilyId ? MatchesTable(p) : BuiltInPlainWasherDataExtensions.Matches(p);
    /// <summary>
    /// Exact double equality works here because catalog parts carry the same parsed values. Values
    /// that were computed or rounded elsewhere will not match.
    /// </summary>
    public static bool MatchesTable(BuiltInPlainWasherPart p) => SourceRows.Any(x =>
        x.Row.Size == p.NominalSize && x.Row.InnerMin == p.InnerDiameter &&
        x.Row.OuterMax == p.OuterDiameter && x.Row.ThicknessNominal == p.Thickness);
    public static string Summary(BuiltInPlainWasherPart p)
    {
        // `SingleOrDefault` throws if two rows share a size. No matching size, or any differing
        // dimension, returns the review message.
        var r = Rows.SingleOrDefault(r => r.Size == p.NominalSize);
        return r is null || !MatchesTable(p)
            ? "目录几何值与已录入表1不一致，需复核。"
            : FormattableString.Invariant($"表1尺寸核对（2026-10-27）：内径{r.InnerMin}～{r.InnerMax}、外径{r.OuterMin}～{r.OuterMax}、厚度{r.ThicknessMin}～{r.ThicknessMax} mm。公称规格{r.Size}是配用螺纹大径，不是垫圈内径。\n硬度、材料和表面处理未指定，不据此判断装配适用性。");
    }
    public static ExampleGeometry Geometry(BuiltInPlainWasherPart p, bool faceOnly = false)
    {
        // For example, an outer diameter of 20 gives outer radius 10, margin max(2, 2.5) = 2.5,
        // and crosshair half-length 12.5. The margin is never less than 2.
        double outer = p.OuterDiameter / 2, inner = p.InnerDiameter / 2, margin = Math.Max(2, p.OuterDiameter / 8), extent = outer + margin;
        var chamfered = p.ChamferDepth is >0 && p.ChamferAngleDegrees is >0;
        // 倒角宽度 = 倒角深度 × tan α。
        double chamferWidth = chamfered ? p.ChamferDepth!.Value * Math.Tan(p.ChamferAngleDegrees!.Value * Math.PI / 180) : 0;
        // When chamfered, the outer circle moves in and the inner circle moves out by the chamfer
        // width. The true edges then go into `chamferCircles`. For example, depth 0.5 at 45° gives
        // width 0.5.
        var reliefCircles = chamfered ?
            new[] { new ExampleCircle(new CadPoint(0, 0), outer - chamferWidth), new ExampleCircle(new CadPoint(0, 0), inner + chamferWidth) } :
            new[] { new ExampleCircle(new CadPoint(0, 0), outer), new ExampleCircle(new CadPoint(0, 0), inner) };
        var chamferCircles = chamfered
            ? new[] { new ExampleCircle(new CadPoint(0, 0), outer), new ExampleCircle(new CadPoint(0, 0), inner) }
            : Array.Empty<ExampleCircle>();
        var planeCrosshair = new List<ExampleSegment> { new(new CadPoint(-extent, 0), new CadPoint(extent, 0)), new(new CadPoint(0, -extent), new CadPoint(0, extent)) };
        // The face view returns only the circles and the crosshair, and skips all section work.
        if (faceOnly) return new ExampleGeometry([], reliefCircles, null, planeCrosshair.ToArray(), null, chamferCircles);
        double outerUp = p.Thickness / 2, outerLow = -p.Thickness / 2, height = p.Thickness;
        var segments = new List<ExampleSegment>();
        var profileTexts = new List<ExampleSegment>();
        // The chamfered outline has six points: the top corners are cut by the chamfer width
        // horizontally and the chamfer depth vertically. Without a chamfer it is a plain rectangle
        // of the outer diameter by the thickness.
        var frame = chamfered ? new[] {
            new CadPoint(-outer, outerLow), new CadPoint(outer, outerLow), new CadPoint(outer, outerUp - p.ChamferDepth!.Value),
            new CadPoint(outer - chamferWidth, outerUp), new CadPoint(-outer + chamferWidth, outerUp), new CadPoint(-outer, outerUp - p.ChamferDepth!.Value)
        } : [new CadPoint(-outer, outerLow), new CadPoint(outer, outerLow), new CadPoint(outer, outerUp), new CadPoint(-outer, outerUp)];
        // The modulo closes the polygon by joining the last point back to the first.
        for (var i = 0; i < frame.Length; i++) segments.Add(new ExampleSegment(frame[i], frame[(i + 1) % frame.Length]));
        // 内孔轮廓：孔壁的两条竖线。
        segments.Add(new ExampleSegment(new CadPoint(-inner, outerLow), new CadPoint(-inner, outerUp)));
        segments.Add(new ExampleSegment(new CadPoint(inner, outerLow), new CadPoint(inner, outerUp)));
        // 孔两侧实体截面的剖面线。
        var end = chamfered ? new[] {
            new CadPoint(inner, outerLow), new CadPoint(outer, outerLow), new CadPoint(outer, outerUp - p.ChamferDepth!.Value),
            new CadPoint(outer - chamferWidth, outerUp), new CadPoint(inner, outerUp)
        } : [new CadPoint(inner, outerLow), new CadPoint(outer, outerLow), new CadPoint(outer, outerUp), new CadPoint(inner, outerUp)];
        var leftEnd = chamfered ? new[] {
            new CadPoint(-outer, outerLow), new CadPoint(-inner, outerLow), new CadPoint(-inner, outerUp),
            new CadPoint(-outer + chamferWidth, outerUp), new CadPoint(-outer, outerUp - p.ChamferDepth!.Value)
        } : [new CadPoint(-outer, outerLow), new CadPoint(-inner, outerLow), new CadPoint(-inner, outerUp), new CadPoint(-outer, outerUp)];
        // Half the thickness, clamped to the range 0.25 to 2. For example, thickness 3 gives 1.5,
        // and thickness 0.3 gives 0.25.
        var spacing = Math.Min(2, Math.Max(.25, height / 2));
        // Hatch segments are marked thin so they differ from the outline.
        segments.AddRange(BuiltInHexNuts.SectionHatchSegments(end, spacing).Select(s => s with { Thin = true }));
        segments.AddRange(BuiltInHexNuts.SectionHatchSegments(leftEnd, spacing).Select(s => s with { Thin = true }));
        // The vertical axis runs past the top and bottom faces by the same margin used in the face
        // view.
        var sectionAxes = new List<ExampleSegment> { new(new CadPoint(0, outerUp + margin), new CadPoint(0, outerLow - margin)) };
        return new ExampleGeometry(segments.ToArray(), [], null, sectionAxes.ToArray(), profileTexts.ToArray(), null);
    }
}
