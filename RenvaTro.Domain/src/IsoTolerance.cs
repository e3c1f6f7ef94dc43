/*
 * Looks up ISO limits-and-fits deviations for a tolerance class at a nominal size and formats them
 * as signed text. Limits splits the class into a letter and a grade. Grade gives the band width in
 * μm from the IT table, and StepIndex gives the size column. One deviation is then taken from that
 * letter's table, and the width is added or subtracted to get the other. All tables are in μm,
 * with columns in segment order, and are turned into mm only inside IsoLimits.
 */
namespace RenvaTro.Domain;

/// <summary>公差带在某公称尺寸下的上下偏差（mm）。</summary>
public sealed record IsoLimits(string Class, double Size, double Upper, double Lower)
{
    /// <summary>
    /// Upper comes first, so an H7 hole at 25 mm gives "+0.021/0".
    /// </summary>
    public string Text => $"{Sign(Upper)}/{Sign(Lower)}";

    /// <summary>
    /// Zero prints as a bare "0". Other values get three to six decimals and a sign: either plus or
    /// the Unicode minus rather than a hyphen. So 0.0105 prints "+0.0105" and -0.02 prints
    /// "−0.020".
    /// </summary>
    private static string Sign(double v) => v == 0 ? "0" :
        $"{(v > 0 ? "+" : "−")}{Math.Abs(v).ToString("0.000###",
            System.Globalization.CultureInfo.InvariantCulture)}";
}

/// <summary>
/// ISO 286-1 / GB/T 1800.1 标准公差与极限偏差。
///
/// 本类只产出 <b>确定性数据</b>：基孔制 H、基轴制 h、孔 D、孔 N、
/// 轴 f、过渡配合 k/m/n、过盈配合 r、轴 j 与 js。
///
/// 偏差按标准公差等级（IT）+ 基本偏差位置两层选：IT 定带宽，
/// 基本偏差定带在零线的哪一侧，另一侧偏差 = 基本偏差 ± IT。
/// </summary>
public static class IsoTolerance
{
    public const string Source = "ISO 286-1:2010 / GB/T 1800.1-2020";

    /// <summary>孔、轴共用的尺寸分段上界（mm）。</summary>
    private static readonly double[] Steps =
        { 3, 6, 10, 18, 30, 50, 80, 120, 180, 250, 315, 400, 500 };

    /// <summary>IT5～IT11 标准公差值（μm）。列序同 <see cref="Steps"/>。</summary>
    private static readonly Dictionary<int, int[]> It = new()
    {
        [5]  = new[] { 4, 5, 6, 8, 9, 11, 13, 15, 18, 20, 23, 25, 27 },
        [6]  = new[] { 6, 8, 9, 11, 13, 16, 19, 22, 25, 29, 32, 36, 40 },
        [7]  = new[] { 10, 12, 15, 18, 21, 25, 30, 35, 40, 46, 52, 57, 63 },
        [8]  = new[] { 14, 18, 22, 27, 33, 39, 46, 54, 63, 72, 81, 89, 97 },
        [9]  = new[] { 25, 30, 36, 43, 52, 62, 74, 87, 100, 115, 130, 140, 155 },
        [10] = new[] { 40, 48, 58, 70, 84, 100, 120, 140, 160, 185, 210, 230, 250 },
        [11] = new[] { 60, 75, 90, 110, 130, 160, 190, 220, 250, 290, 320, 360, 400 },
    };

    // 轴 f（上偏差，μm）。
    private static readonly int[] F = { -6, -10, -13, -16, -20, -25, -30, -36, -43, -50, -56, -62, -68 };

    // 轴 k/m/n（下偏差，μm）。
    private static readonly int[] K = { 0, 1, 1, 1, 2, 2, 2, 3, 3, 4, 4, 4, 5 };
    private static readonly int[] M = { 2, 4, 6, 7, 8, 9, 11, 13, 15, 17, 20, 21, 23 };
    private static readonly int[] Nn = { 4, 8, 10, 12, 15, 17, 20, 23, 27, 31, 34, 37, 40 };

    /// <summary>轴 j（仅 j5、j6 用到，下偏差，μm）。</summary>
    private static readonly int[] J = { -2, -2, -2, -3, -4, -5, -7, -9, -11, -13, -16, -18, -20 };

    /// <summary>孔 D（下偏差，μm）。</summary>
    private static readonly int[] Dd = { 20, 30, 40, 50, 65, 80, 100, 120, 145, 170, 190, 210, 230 };

    // 轴 r（下偏差，μm），按尺寸上界分段查，只到 250 mm。
    private static readonly (double Max, int Ei)[] R =
    {
        (3, 10), (6, 15), (10, 19), (18, 23), (30, 28), (50, 34), (65, 41), (80, 43),
        (100, 51), (120, 54), (140, 63), (160, 65), (180, 68), (200, 77), (225, 80), (250, 84),
    };

    /// <summary>
    /// 公称尺寸所在的尺寸段下标，按上界判段；
    /// <=0 或 >500 都是越界（本契约只到 500mm）。
    /// </summary>
    private static int StepIndex(double size)
    {
        if (size <= 0 || size > 500)
            throw new ArgumentOutOfRangeException(nameof(size), $"公称尺寸 {size} 超出 0~500 mm");
        // Bounds are inclusive upper limits, so 30 mm lands in index 4 and 30.001 in index 5. The
        // 1e-9 slack keeps a value rounded just above a bound in the lower segment.
        for (var i = 0; i < Steps.Length; i++)
            if (size <= Steps[i] + 1e-9) return i;
        throw new ArgumentOutOfRangeException(nameof(size));
    }

    /// <summary>标准公差带带宽 IT（mm），给"IT7 = 0.018"这种场景查。</summary>
    public static double Grade(int grade, double size)
    {
        // Only IT5 to IT11 have rows, so any other grade throws here before the letter is checked.
        if (!It.TryGetValue(grade, out var row))
            throw new ArgumentOutOfRangeException(nameof(grade), $"只支持 IT5~IT11，收到 IT{grade}");
        return row[StepIndex(size)] / 1000.0;
    }

    /// <summary>
    /// 查标准公差带 <paramref name="toleranceClass"/> = 位置字母 + IT 等级
    /// （H7 / h6 / k6 / m6 / n6 / r6 / f7 / H8 / h8 / js7 …）在
    /// <paramref name="size"/> mm 下的上下偏差。
    /// 认不出的代号抛 <see cref="NotSupportedException"/>，绝不猜一个。
    /// </summary>
    public static IsoLimits Limits(string toleranceClass, double size)
    {
        // A null class becomes an empty string and fails the match. The pattern needs one or two
        // letters followed by one or two digits, and the match gives up after 100 ms.
        var m = System.Text.RegularExpressions.Regex.Match(toleranceClass ?? "",
            @"^(?<l>[A-Za-z]{1,2})(?<g>\d{1,2})$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!m.Success) throw new ArgumentException($"公差带代号“{toleranceClass}”无效");
        var letter = m.Groups["l"].Value;
        var grade = int.Parse(m.Groups["g"].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Rounding returns to whole μm after the division in Grade. An out-of-range size or grade
        // throws here, before any letter is looked at.
        var it = (int)Math.Round(Grade(grade, size) * 1000.0); // μm
        var d = StepIndex(size);

        // js/JS：上下偏差各 ±IT/2。
        if (letter is "js" or "JS") return new IsoLimits(toleranceClass, size, it / 2000.0, -it / 2000.0);

        // Each arm yields (upper, lower) in μm. For example, k6 at 25 mm uses K[4]=2 and IT6=13 to
        // give (15, 2). The j and N arms need their grade range, otherwise the default arm throws.
        var (upper, lower) = letter switch
        {
            "h" => (0, -it),
            "H" => (it, 0),
            "D" => (Dd[d] + it, Dd[d]),
            "f" => (F[d], F[d] - it),
            "k" => (K[d] + it, K[d]),
            "m" => (M[d] + it, M[d]),
            "n" => (Nn[d] + it, Nn[d]),
            "r" => RShaft(size, it),
            "j" when grade is >= 5 and <= 6 => (J[d] + it, J[d]),
            "N" when grade >= 9 => (0, -it), // 孔 N：上偏差 0、下偏差 -IT
            _ => throw new NotSupportedException($"暂不支持公差带 {toleranceClass}（{Source} 中本规则用到的才实现）"),
        };
        return new IsoLimits(toleranceClass, size, upper / 1000.0, lower / 1000.0);
    }

    private static (int Upper, int Lower) RShaft(double size, int it)
    {
        // r has its own finer bounds. So r6 at 60 mm takes ei=41 from the 65 bound, while IT6=19
        // comes from the 80 column, giving (60, 41).
        foreach (var (max, ei) in R)
            if (size <= max + 1e-9) return (ei + it, ei);
        throw new NotSupportedException($"r 偏差只实现到 250 mm，收到 {size}");
    }
}
