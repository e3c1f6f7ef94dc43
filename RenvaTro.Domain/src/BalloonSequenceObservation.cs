namespace RenvaTro.Domain;

/// CAD 里观测到的一个序号标签文本（对应明细行的 InternalId 与序号）。
public sealed record BalloonSequenceObservation(Guid? InternalId, string Sequence);

/// 把画面序号标签的文本同步回明细表的结果。
public sealed record BalloonSequenceSyncResult(
    BomDataDocument Bom,      // 已更新的明细表
    int MatchedRows,          // 找到关联的行数
    int UpdatedRows,          // 序号发生变化的行数
    int ConflictRows,         // 冲突的行数
    int NonNumericCount,      // 非数字的标签数
    int OrphanCount);         // 无法关联到明细行的标签数
