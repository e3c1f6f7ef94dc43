/*
 * Holds one fastener entry whose five size slots A to E get their labels only when Dimensions is
 * read, chosen by Kind.
 */
namespace RenvaTro.Domain;

/// <summary>
/// StandardCode and Kind stay on this record and are not passed to BuiltInPart.
/// </summary>
public sealed record BuiltInRemainingSourcePart(
    string Id,
    string FamilyId,
    string StandardCode,
    string Kind,
    string Specification,
    double A,
    double B,
    double C,
    double D,
    double E,
    string SourceUrl) : BuiltInPart(Id, FamilyId, Specification, SourceUrl)
{
    /// <summary>
    /// Kind is matched as an exact string, and any other value gets the stud labels. A retaining
    /// ring lists five sizes when E &gt; 0, four when only D &gt; 0, and three otherwise, so zero
    /// means an absent size. For example, D = 2 and E = 0 gives four sizes. The list is rebuilt on
    /// every read.
    /// </summary>
    public override IReadOnlyList<BuiltInPartDimension> Dimensions => Kind switch
    {
        "set-screw" => [new("螺纹公称直径", A), new("公称长度", B), new("槽宽", C), new("槽深", D), new("螺距", E)],
        "cotter" => [new("销公称直径", A), new("公称长度", B), new("头部宽度上限", C), new("端部尺寸上限", D), new("头部宽度近似值", E)],
        "spring-washer" => [new("内径下限", A), new("线径", B), new("自由高度上限", C), new("开口尺寸上限", D), new("配用螺纹规格", E)],
        "tab-washer" => [new("内孔直径", A), new("外径参考", B), new("舌片宽度", C), new("舌片高度", D), new("厚度", E)],
        "retaining-ring" => E > 0
            ? [new("配合直径", A), new("挡圈厚度上限", B), new("自由直径参考", C), new("钳孔尺寸下限", D), new("自由直径d3上限", E)]
            : D > 0 ? [new("配合直径", A), new("挡圈厚度上限", B), new("自由直径参考", C), new("钳孔尺寸下限", D)] : [new("配合直径", A), new("挡圈厚度上限", B), new("自由直径参考", C)],
        _ => [new("螺纹公称直径", A), new("公称长度", B), new("旋入端长度", C), new("螺纹长度参考", D), new("杆径上限", E)],
    };
}
