/*
 * Finds and checks the size of an internal keyway cut into a turned part's through bore. Standard
 * looks up the width w and hub depth t2 from the bore diameter in a table. Resolve keeps any size
 * the user gave and fills the rest from the table. Problem runs the checks in a fixed order and
 * stops at the first failure: a uniform bore, no bolt circle, positive sizes, a table hit, width
 * against bore, wall left below the smallest outer diameter, then clearance to face recesses.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>内孔键槽（GB/T 1095）的查表与校验。只查一张孔径→槽宽w / 毂槽深t2表，
/// 并校验槽底与最小外径、端面环槽之间的余量。</summary>
public static class RevolveBoreKeys
{
    /// <summary>GB/T 1095：孔径 ∈ (Low, High]，得槽宽w与毂槽深t2。毂槽深决定键槽的槽底位置。</summary>
    private static readonly (double Low, double High, double W, double T2)[] Table =
    [
        (6, 8, 2, 1.0), (8, 10, 3, 1.4), (10, 12, 4, 1.8), (12, 17, 5, 2.3),
        (17, 22, 6, 2.8), (22, 30, 8, 3.3), (30, 38, 10, 3.3), (38, 44, 12, 3.3),
        (44, 50, 14, 3.8), (50, 58, 16, 4.3), (58, 65, 18, 4.4), (65, 75, 20, 4.9),
        (75, 85, 22, 5.4), (85, 95, 25, 5.4), (95, 110, 28, 6.4), (110, 130, 32, 7.4),
        (130, 150, 36, 8.4), (150, 170, 40, 9.4), (170, 200, 45, 10.4), (200, 230, 50, 11.4),
    ];

    /// <summary>按孔径查表得槽宽w与毂槽深t2；孔径超出表范围时返回null。</summary>
    public static (double W, double T2)? Standard(double bore)
    {
        // Each range covers (Low, High]. A bore of 30 gives w 8 and t2 3.3, while 30.5 gives 10
        // and 3.3. A bore of 6 or less, or above 230, matches no range.
        foreach (var cell in Table)
            if (bore > cell.Low + 1e-9 && bore <= cell.High + 1e-9) return (cell.W, cell.T2);
        return null;
    }

    /// <summary>最终槽尺寸。用户给出宽和深则照用；否则按孔径查表补全未给出的项。</summary>
    public static Key Resolve(RevolveDrawingArguments p)
    {
        var spec = p.BoreKeyway;
        if (spec is null || p.Segments.Length == 0) return null!;
        var bore = p.Segments[0].Bore;
        if (spec.W is { } w && spec.T2 is { } t2) return new Key(bore, w, t2, false);
        if (Standard(bore) is not { } look) return null!;
        // A partial spec is filled from the table, so a user W of 9 on bore 30 gives Key(30, 9,
        // 3.3, true).
        return new Key(bore, spec.W ?? look.W, spec.T2 ?? look.T2, true);
    }

    /// <summary>校验内孔键槽；返回错误说明，无问题时返回null。</summary>
    public static string? Problem(RevolveDrawingArguments p)
    {
        var spec = p.BoreKeyway;
        if (spec is null) return null;
        var bore = p.Segments[0].Bore;
        if (p.Segments.Any(s => s.Bore <= 0 || Math.Abs(s.Bore - bore) > 1e-9))
            return "内孔键槽要求贯通各段的等径内孔";
        if (p.BoltCircle is not null)
            return "带端面孔组的零件暂不支持内孔键槽";
        foreach (var v in new[] { spec.W, spec.T2 })
            if (v is { } value && (!double.IsFinite(value) || value <= 0))
                return "内孔键槽的槽宽w和毂槽深t2须为正数";
        // The spec is non-null here, so a null result can only mean the table lookup missed.
        var key = Resolve(p);
        if (key is null) return $"孔径Ø{N(bore)}超出GB/T 1095表（Ø6至Ø230），请给出内孔键槽的槽宽w和毂槽深t2";
        if (key.W >= bore - 1e-9) return $"内孔键槽宽{N(key.W)}须小于孔径Ø{N(bore)}";
        var minOuter = p.Segments.Min(s => s.D);
        // Bore 30 with t2 3.3 puts the floor at 18.3. Against a smallest D of 40 the limit is 20 −
        // 1 = 19, which passes; a D of 38 gives 18, which fails.
        if (key.Floor >= minOuter / 2.0 - 1 - 1e-9)
            return $"内孔键槽槽底（d+t2={N(bore + key.T2)}）离最小外径Ø{N(minOuter)}太近，壁厚不足1mm";
        foreach (var pocket in RevolveRecesses.Pockets(p))
            if (pocket.Low <= key.Floor + 1e-9)
                return $"端面环槽内径Ø{N(pocket.Low * 2)}须大于内孔键槽的d+t2（{N(bore + key.T2)}）";
        return null;
    }

    /// <summary>
    /// The invariant culture keeps the decimal point as '.', and the format drops trailing zeros,
    /// so 3.30 prints as 3.3.
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>键槽尺寸。FromTable为真表示尺寸经查表得出。</summary>
    public sealed record Key(double Bore, double W, double T2, bool FromTable)
    {
        /// <summary>内孔半径。</summary>
        public double Radius => Bore / 2;
        /// <summary>槽宽的一半。</summary>
        public double Half => W / 2;
        /// <summary>槽底到轴心的距离：内孔半径加毂槽深t2。</summary>
        public double Floor => Bore / 2 + T2;
        /// <summary>槽侧边与内孔圆交点到轴心沿槽深方向的距离。</summary>
        public double Edge => Math.Sqrt(Bore * Bore / 4 - W * W / 4);
    }
}
