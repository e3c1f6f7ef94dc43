/*
 * Builds traceability records for catalogue parts. Find resolves an id through the built-in part
 * lookup and, for hex bolts and grade-A plain washers, pairs the part with a shared
 * standard-metadata record and a review status. Bolt evidence carries only registry metadata,
 * while washer evidence adds a dimension-table record and a status computed from the washer's
 * table match.
 */
namespace RenvaTro.Domain;

public sealed record StandardMetadataEvidence(string Code, string Title, string RegistryUrl, DateOnly PublishedOn, DateOnly EffectiveOn, DateOnly CheckedOn, string Replaces, string VerificationScope);
public sealed record CatalogPartEvidence(string CatalogRevision, string PartId, string ProductSourceUrl, StandardMetadataEvidence Standard, string GeometryReviewStatus, string Applicability, BoltProductReview? ProductReview = null, StandardDimensionTableEvidence? DimensionTable = null);

public sealed record StandardDimensionTableEvidence(string DocumentUrl, string Sha256, string Locator, DateOnly CheckedOn, string Scope);

public static class StandardCatalogEvidence
{
    /// <summary>
    /// This revision is applied only to bolt ids that end in "-v2", compared ordinally; every other
    /// bolt id is labelled with the v1 revision.
    /// </summary>
    public const string CatalogRevision = "builtin-hex-bolt-v2";

    public static CatalogPartEvidence? Find(string id)
    {
        // A bolt match returns here, so the lookup below runs again only for ids that are not
        // bolts; ids of any other part type fall through to null.
        if (BuiltInStandardParts.Find(id) is BuiltInHexBoltPart bolt)
            return new CatalogPartEvidence(
                bolt.Id.EndsWith("-v2", StringComparison.Ordinal) ? CatalogRevision : "builtin-hex-bolt-v1",
                bolt.Id,
                bolt.SourceUrl,
                HexBolt,
                "catalog_dimensions_recorded",
                "已录入标准件目录。");
        // Washers from any other family get no evidence. For grade-A washers the review status
        // comes from BuiltInPlainWashers.MatchesTable rather than being fixed, so a table mismatch
        // is reported instead of hidden.
        if (BuiltInStandardParts.Find(id) is BuiltInPlainWasherPart washer && washer.FamilyId == "plain-washer-grade-a")
            return new CatalogPartEvidence(
                "builtin-plain-washer-a-v1",
                washer.Id,
                washer.SourceUrl,
                PlainWasher,
                BuiltInPlainWashers.MatchesTable(washer) ? "selected_standard_dimensions_checked" : "dimension_table_mismatch",
                "已对照GB/T 97.1-2002第3章表1全部19行优选尺寸（副本PDF第5页），采用内径公称最小值、外径公称最大值及公称厚度绘制；尺寸及公差范围可追溯。此处提供几何选型，不替用户指定材料、硬度、表面处理或判断连接适用性；表2非优选尺寸未收录。",
                DimensionTable: new("https://qiniuyun.jumiweb.com/UpLoad/8mEmTtkzsE2pTMwSIn60Wg--/Files/202101/20210127162946467135.pdf",
                    "48F67A83AE1BF5B84665561AC77F062409D7443FA45CF30644D0B4862C0F8D68",
                    "第3章、图1、表1；PDF第5页", new DateOnly(2026, 10, 27),
                    "已对照GB/T 97.1-2002第3章表1全部19行优选尺寸（副本PDF第5页），采用内径公称最小值、外径公称最大值及公称厚度绘制；尺寸及公差范围可追溯。此处提供几何选型，不替用户指定材料、硬度、表面处理或判断连接适用性；表2非优选尺寸未收录。"));
        return null;
    }
    /// <summary>
    /// The property is get-only with an initializer, so every bolt result references this same
    /// instance.
    /// </summary>
    public static StandardMetadataEvidence HexBolt { get; } = new("GB/T 5782-2025", "紧固件 六角头螺栓",
        "https://std.samr.gov.cn/gb/search/gbDetailed?id=42BA7D06A32DE936E06397BE0A0ACDC9",
        new DateOnly(2025, 10, 31), new DateOnly(2026, 2, 1), new DateOnly(2026, 10, 26),
        "GB/T 5782-2016", "仅核实官方登记的编号、名称、日期及替代关系；未据此核实尺寸表、材料或性能等级。");

    public static StandardMetadataEvidence PlainWasher { get; } = new("GB/T 97.1-2002", "平垫圈 A级",
        "https://std.samr.gov.cn/gb/search/gbDetailed?id=71F772D79124D3A7E05397BE0A0AB82A",
        new DateOnly(2002, 12, 5), new DateOnly(2003, 6, 1), new DateOnly(2026, 10, 27),
        "GB/T 97.1-1985", "官方登记核实版本及状态；几何尺寸另见所选表1行核对记录，不据此认证材料、硬度或制造合规。");
}
