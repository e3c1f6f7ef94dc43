/*
 * Sorts balloons that point at parts-list rows by their polar angle around the centre of their
 * bounding box, starting from a top-band balloon. It passes that row order to the list-based
 * Renumber, which writes 1..N into every row's Sequence and lists the changes. Message then turns
 * those counts into the reply; balloons with an unknown RowId are ignored throughout.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// 序号按视图位置排序：按球标中心绕包围盒中心的极角排，从顶排起点为 1，顺时针或逆时针编号，
/// 同步回写明细表。没有对应明细行的序号不参与排序。
public static class BalloonOrdering
{
    /// 按位置重排：按球标中心相对包围盒中心的极角 θ=atan2(Δx, Δy)（北=0、顺时针增大；逆时针时取反向）sweep，
    /// 起点为 1，后续按极角单调递增编 1..N；极角相同时按到中心的距离排。
    /// 起点取顶排（Y 最大、带宽为 Y 范围的 2%，至少 2）中：顺时针取最左者，逆时针取最右者。
    public static BomDataDocument Renumber(
        BomDataDocument bom,
        IReadOnlyList<BalloonPlace> balloons,
        bool clockwise,
        out int ordered)
    {
        var rows = bom.Rows.Select(r => r.InternalId).ToHashSet();
        var placed = balloons.Where(b => rows.Contains(b.RowId)).ToArray();
        ordered = 0;
        if (placed.Length == 0) return bom;

        var minX = placed.Min(p => p.Position.X);
        var maxX = placed.Max(p => p.Position.X);
        var minY = placed.Min(p => p.Position.Y);
        var maxY = placed.Max(p => p.Position.Y);
        var cx = (minX + maxX) / 2;
        var cy = (minY + maxY) / 2;

        // 顶排 = Y 坐标落在最大 Y 往下 2%（至少 2）范围内的球标，起点从中选
        const double bandRatio = 0.02;
        // The band depth is 2% of the Y span but at least 2. A span of 100 keeps Y ≥ maxY−2, and a
        // span of 500 keeps Y ≥ maxY−10.
        var bandBottom = maxY - Math.Max(2, (maxY - minY) * bandRatio);
        var topBand = placed.Where(p => p.Position.Y >= bandBottom).ToArray();
        // Clockwise starts at the band's leftmost balloon and counterclockwise at its rightmost.
        var first = clockwise
            ? topBand.MinBy(p => p.Position.X)!
            : topBand.MaxBy(p => p.Position.X)!;
        var start = Theta(first.Position, cx, cy, clockwise);
        // Adding 4π keeps the difference non-negative before the modulo: with start π/2 and θ π/4
        // the key is 7π/4, so that balloon sorts last. The start balloon gets −1, so it leads even
        // if another balloon shares its angle. Other equal keys fall back to squared distance from
        // the centre.
        var order = placed
            .OrderBy(p => p == first ? -1.0 : (Theta(p.Position, cx, cy, clockwise) - start + 4 * Math.PI) % (2 * Math.PI))
            .ThenBy(p => Math.Pow(p.Position.X - cx, 2) + Math.Pow(p.Position.Y - cy, 2))
            .Select(p => p.RowId)
            .Distinct()
            .ToList();
        ordered = order.Count;

        return Renumber(bom, order, out _);
    }

    /// 按给定行顺序重排序号（1、2、3…；原序号为字母也一并换号），同步改明细表。
    /// order 中不属本表的行会被剔除，未列出的行按显示顺序接在后面。
    public static BomDataDocument Renumber(BomDataDocument bom, IReadOnlyList<Guid> order, out IReadOnlyList<string> changes)
    {
        var known = bom.Rows.Select(r => r.InternalId).ToHashSet();
        // Unknown and repeated ids are dropped, and unlisted rows follow in display order.
        var ids = order.Where(known.Contains).Distinct().ToList();
        var rest = BomData.DisplayOrder(bom).Select(r => r.InternalId).Where(id => !ids.Contains(id));
        var all = ids.Concat(rest).Select((id, i) => (id, label: (i + 1).ToString(CultureInfo.InvariantCulture)))
            .ToDictionary(x => x.id, x => x.label);

        // Only rows whose number changes are reported, sorted by new number. Each entry shows the
        // name, or 第N行 when the name is blank, then old→new.
        changes = bom.Rows.Where(r => r.Sequence != all[r.InternalId])
            .OrderBy(r => int.TryParse(all[r.InternalId], out var n) ? n : 0)
            .Select(r => $"{(string.IsNullOrWhiteSpace(r.Name) ? "第" + r.Sequence + "行" : r.Name)} {r.Sequence}→{all[r.InternalId]}")
            .ToArray();

        return bom with { Rows = bom.Rows.Select(r => r with { Sequence = all[r.InternalId] }).ToArray() };
    }

    /// 相对中心 (cx, cy) 的极角 atan2(Δx, Δy)，取值 0..2π（北=0、顺时针增大）；逆时针时取反向角。
    private static double Theta(CadPoint p, double cx, double cy, bool clockwise)
    {
        // The arguments are swapped so north is 0 and east is π/2. West gives −π/2, which is
        // lifted to 3π/2, and counterclockwise mirrors east to 3π/2.
        var a = Math.Atan2(p.X - cx, p.Y - cy);
        if (a < 0) a += 2 * Math.PI;
        return clockwise ? a : (2 * Math.PI - a) % (2 * Math.PI);
    }

    /// <summary>重排后的提示语。</summary>
    public static string Message(int moved, int total, IReadOnlyList<string> changes, bool clockwise, int unplaced = 0)
    {
        if (total == 0) return "图上没有关联明细行的序号，未整理。";
        var dir = clockwise ? "顺时针" : "逆时针";
        var head = moved > 0 ? $"已把 {moved} 个序号排到视图四周对齐，" : "序号位置已对齐，";
        var body = changes.Count == 0 ? "编号已是" + dir + "顺序，无需改号。"
            : $"按{dir}重新编号：{string.Join("，", changes)}；明细表已同步。";
        var tail = unplaced > 0 ? $"另有 {unplaced} 个序号四周放不下，留在原处。" : "";
        return head + body + tail;
    }
}
