/*
 * Computes the padded bounding box of a datum symbol (triangle, stem and square frame) stacked
 * outward from its foot along the given normal, with every size scaled by s.
 */
namespace RenvaTro.Domain;

/// <summary>
/// 基准符号：基准三角 + 引线 + 方框。
/// </summary>
public static class DatumSymbol
{
    /// <summary>方框边长</summary>
    public const double Side = 7.0;
    /// <summary>基准三角的边长</summary>
    public const double Triangle = 4.0;
    /// <summary>三角与方框之间引线的默认长度</summary>
    public const double Stem = 5.0;

    /// <summary>
    /// 整个基准符号占的外包框，四边各留 s 的余量。
    /// foot 为三角底边中点，normal 为符号伸出的方向。
    /// </summary>
    public static LayoutBox Box(CadPoint foot, CadPoint normal, double s, double stem = Stem)
    {
        var length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
        // A zero-length normal falls back to (0,1) rather than dividing by zero.
        var n = length > 0 ? new CadPoint(normal.X / length, normal.Y / length) : new(0, 1);
        // t lies along the line: it is n rotated a quarter turn.
        var t = new CadPoint(-n.Y, n.X);
        // along 沿法向（远离直线），across 沿直线
        CadPoint P(double along, double across) =>
            new(foot.X + n.X * along + t.X * across, foot.Y + n.Y * along + t.Y * across);
        // With s=1 and the default stem, the symbol is 3.464+5+7≈15.46 tall and has a half-width
        // of 3.5.
        var top = (Triangle * Math.Sqrt(3) / 2.0 + stem + Side) * s;
        var w = Side / 2.0 * s;
        // 返回整支符号的边界（不是三角形顶点）
        var c = new[] { P(0, -w), P(0, w), P(top, -w), P(top, w) };
        return new LayoutBox(c.Min(p => p.X) - s, c.Min(p => p.Y) - s,
                             c.Max(p => p.X) + s, c.Max(p => p.Y) + s);
    }
}
