/*
 * Looks up shaft design values from fixed standard tables. Each value is returned in a RuleValue
 * together with a source string built from the citation constants at the top. Most range tables go
 * through the private Step helper, which walks the rows in ascending order and returns the first
 * row whose upper bound covers the size, throwing once the size passes the last row. Key seats
 * instead match a two-sided interval. Catalogue arrays (extensions, centre holes, edge series,
 * preferred diameters) are public and searched by small helpers. Sizes are in millimetres, except
 * BearingSeatGeometry, which returns metres; tolerance lookups convert the µm table entries to mm.
 */
namespace RenvaTro.Domain;

/// <summary>
/// 轴结构设计的规则常数与标准表，集中管一处（曾经散在 Sizing / Callouts / Composer 里，
/// 配合和粗糙度数值各抄一遍，改一处漏几处）。
///
/// 每个数值都记清"出处"：以后有人接手核一遍或有人质疑，知道这份规则是不是"有据可查"。
/// 出处口径：GB/T 标准号 + 经验；表值在这里抄一遍，算法只读这份。
/// </summary>
public static class ShaftDesignRules
{
    /// <summary>
    /// Citation prefixes: every lookup appends a table or clause name to one of these, so editing a
    /// constant changes every source string built from it.
    /// </summary>
    public const string Gb275 = "GB/T 275-2015";
    public const string Gb5868 = "GB/T 5868-2025";
    public const string Gb6403_4 = "GB/T 6403.4-2008";
    public const string Gb6403_5 = "GB/T 6403.5-2008";
    public const string Gb1095 = "GB/T 1095-2003";
    public const string Gb1184 = "GB/T 1184-1996";
    public const string Practice = "经验";

    /// <summary>
    /// 轴伸直径表：手册《机械制图（机械类专业）》表1-19（第8版 1-34，第7版 P25）。
    /// 注意：这份表是"轴伸（轴端）直径"，来源不是 GB/T 145-2001 —— GB/T 145 只有中心孔有关内容。
    /// </summary>
    public const string Manual19 = "手册 表1-19（参考数据，非 GB/T 145 内容）";

    /// <summary>
    /// 圆锥轴伸目录：GB/T 1569-2005表1。
    /// 注意：L3（9.45/14.05/18.05/22.35/27.35）是锥体小端到键槽末端的距离，不是轴伸长度。
    /// </summary>
    public const string Gb1569 = "GB/T 1569-2005";

    /// <summary>45钢 A0 = 112。</summary>
    public const double A0Steel45 = 112.0;

    /// <summary>直径 ≥ d 的第一个轴伸；没有则为 null。</summary>
    public static Extension ExtensionAtLeast(double d) =>
        Extensions.FirstOrDefault(e => e.D >= d - 1e-9);

    /// <summary>
    /// Pairs the catalogue row with a source string and a flag that is true only when d matches the
    /// row diameter within 1e-9. Returns null above the largest entry, 120 mm. Example: d = 33
    /// gives the 35 mm k6 row with exact false, and d = 35 gives the same row with exact true.
    /// </summary>
    public static (RuleValue<Extension> value, bool exact)? ExtensionFor(double d)
    {
        var ext = ExtensionAtLeast(d);
        return ext is null ? null : (new RuleValue<Extension>(ext, $"{Gb1569} 表1"), Math.Abs(ext.D - d) < 1e-9);
    }
    /// <summary>
    /// 段式规则表：取第一行 size ≤ upTo 的值；超出末行则抛出。
    /// </summary>
    private static T Step<T>(double size, (double upTo, T val)[] table, string what)
    {
        // Rows must be in ascending upTo order, because the first covering row wins. Bounds are
        // inclusive with a 1e-9 slack, so 18.0 against a row (18.0, "h5") returns "h5", while 18.5
        // falls to the next row. A size below the first bound, including a negative one, takes the
        // first row.
        foreach (var (upTo, val) in table)
            if (size <= upTo + 1e-9)
                return val;
        // Reached when size exceeds every bound, and also for NaN, because NaN fails every
        // comparison.
        throw new ArgumentOutOfRangeException(nameof(size), $"{what}：{size} mm 超出规则表范围");
    }

    /// <summary>GB/T 275 表4：ω 列载荷类型的判定阈值（分界是"大约"，这里用该表自己的口径）。</summary>
    public static ShaftLoad LoadFromRatio(double prOverCr) =>
        prOverCr <= 0.06 ? ShaftLoad.Light : prOverCr <= 0.12 ? ShaftLoad.Normal : ShaftLoad.Heavy;

    /// <summary>
    /// GB/T 275 表3（深沟球轴承 向心轴承和角接触向心轴承 轴颈公差带）。
    /// 载荷类型分三种：轻、正常、重载。表3只摘了 轻载/正常 两行，重载行没有录入。
    /// 2.6 条注：表没列旋转精度要求较高时取上一行（IT5）；我们的目录统一采用 IT6——
    /// 这算的是"较高的配合要求"，属于 ISO 286 配合选择（经验/专项），和表3的 GB 数值并列，来源会报出来。
    /// </summary>
    public static (RuleValue<string> value, string? note) BearingShaftClass(ShaftLoad load, double bore)
    {
        // Each load type has its own bore table. Heavy has no table and throws, so a LoadFromRatio
        // result above 0.12 cannot be passed here.
        var table = load switch
        {
            ShaftLoad.Light => new[] { (18.0, "h5"), (100.0, "j6"), (200.0, "k6") },
            ShaftLoad.Normal => new[] { (18.0, "j5"), (100.0, "k5"), (140.0, "m5"), (200.0, "m6"), (280.0, "n6") },
            _ => throw new NotSupportedException("重载的轴承配合（GB/T 275 表3 重载行）还没有录入规则表，请先按正常载荷设计或手动给出公差带"),
        };
        // A bore above 200 mm throws from Step, because both tables end at or before 280 mm. The
        // Light table ends at 200 mm.
        var grade = Step(bore, table, "GB/T 275 表3");
        // Any IT5 grade is raised to IT6 by swapping its last character. Example: Normal load with
        // a 40 mm bore gives "k5" from the table, and this returns "k6"; Light load with a 50 mm
        // bore gives "j6", which is left unchanged.
        var withRuleMeaning = grade.EndsWith('5') ? grade[..^1] + "6" : grade;

        // The suffix and the note appear only when the grade was raised. For the k5 to k6 example
        // the note offers k5; for an unchanged grade the note is null.
        var source = $"{Gb275} 表3" + (withRuleMeaning == grade ? "" : "（IT5 按 2.6 条注取 IT6）");
        var note = withRuleMeaning == grade ? null : $"按 {Gb275} 表3 也可取 {grade}（IT5，需要更高精度时）";
        return (new RuleValue<string>(withRuleMeaning, source), note);
    }

    /// <summary>
    /// GB/T 275 表7（安装轴承的各直径综合值）的 ds、Ds，mm→m。
    /// </summary>
    public static (RuleValue<double> ds, RuleValue<double> Ds) BearingSeatGeometry(double bore)
    {
        // Example: a 40 mm bore matches the 50 mm row, giving ds = 4 and Ds = 12 in mm. A bore
        // above 400 mm throws.
        var row = Step(bore, new[]
        {
            (6.0, (ds: 2.5, Ds: 5.0)), (10.0, (ds: 2.5, Ds: 6.0)), (18.0, (ds: 3.0, Ds: 8.0)),
            (30.0, (ds: 4.0, Ds: 10.0)), (50.0, (ds: 4.0, Ds: 12.0)), (80.0, (ds: 5.0, Ds: 15.0)),
            (120.0, (ds: 6.0, Ds: 15.0)), (180.0, (ds: 8.0, Ds: 20.0)), (250.0, (ds: 10.0, Ds: 20.0)),
            (315.0, (ds: 12.0, Ds: 25.0)), (400.0, (ds: 13.0, Ds: 25.0)),
        }, "GB/T 275 表7");
        // Both values are divided by 1000, so the 40 mm example returns 0.004 m and 0.012 m. This
        // is the only lookup here that returns metres.
        return (new RuleValue<double>(row.ds / 1000, $"{Gb275} 表7"), new RuleValue<double>(row.Ds / 1000, $"{Gb275} 表7"));
    }

    /// <summary>
    /// GB/T 275 表8（安装轴承的外壳孔与轴径的表面粗糙度）轴的部位 Ra，µm。
    /// ground 为真取磨削栏，否则取车削栏。
    /// </summary>
    public static RuleValue<double> MatingRa(double d, int itGrade, bool ground)
    {
        // Each tuple is (ground, turned) Ra. Example: d = 60 at IT6 gives (0.8, 1.6). Above 500
        // mm, IT6 uses the same pair as the 80–500 mm band.
        var (ground_, normal) = itGrade switch
        {
            5 => d <= 80 ? (0.4, 0.8) : d <= 500 ? (0.8, 1.6) : (1.6, 3.2),
            6 => d <= 80 ? (0.8, 1.6) : d <= 500 ? (1.6, 3.2) : (1.6, 3.2),
            7 => d <= 500 ? (1.6, 3.2) : (3.2, 6.3),
            _ => throw new ArgumentOutOfRangeException(nameof(itGrade), "GB/T 275 表8 只列 IT5~IT7"),
        };
        // Only the ground flag picks the column; IT grades outside 5 to 7 have already thrown
        // above.
        return new RuleValue<double>(ground ? ground_ : normal, $"{Gb275} 表8");
    }

    /// <summary>GB/T 275 表8 端面的 Ra：3.2。</summary>
    public static RuleValue<double> ShoulderFaceRa => new(3.2, $"{Gb275} 表8 端面");

    /// <summary>
    /// GB/T 5868 表1：按轴承倒角尺寸 rs.min 查轴肩最大圆角半径。
    /// </summary>
    public static RuleValue<double> MaxShoulderFillet(double rsMin) => new(
        Step(rsMin, new[] { (0.3, 0.3), (0.6, 0.6), (1.0, 1.0), (1.1, 1.1), (1.5, 1.5), (2.0, 2.0), (2.1, 2.0), (3.0, 2.5), (4.0, 3.0) }, "GB/T 5868 表1"),
        $"{Gb5868} 表1");

    /// <summary>GB/T 5868-2025 表2 的 h（mm）：标准公式 a = rs + h，所以 h = a.min − rs.min。</summary>
    public static RuleValue<double> MinShoulderHeight(double rsMin) => new(
        Step(rsMin, new[] { (0.3, 1.2), (0.6, 2.5), (1.0, 3.0), (1.1, 3.5), (1.5, 4.5), (2.0, 5.0), (2.1, 6.0), (3.0, 7.0), (4.0, 9.0) }, "GB/T 5868 表2"),
        $"{Gb5868} 表2");

    /// <summary>GB/T 6403.4 表B.1 倒角 C。</summary>
    public static RuleValue<double> EdgeForDiameter(double d) => new(
        Step(d, new[] { (3.0, 0.2), (6.0, 0.4), (10.0, 0.6), (18.0, 0.8), (30.0, 1.0), (50.0, 1.6), (80.0, 2.0),
            (120.0, 2.5), (180.0, 3.0), (250.0, 4.0), (320.0, 5.0), (400.0, 6.0), (500.0, 8.0) }, "GB/T 6403.4 表B.1"),
        $"{Gb6403_4} 表B.1");

    /// <summary>标准倒角尺寸系列（mm）。</summary>
    public static readonly double[] EdgeSeries =
        { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.8, 1.0, 1.2, 1.6, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 16.0, 20.0, 25.0, 32.0, 40.0, 50.0 };

    /// <summary>≤ limit 的最大标准倒角档；没有则取最小档。</summary>
    public static double EdgeAtMost(double limit) =>
        EdgeSeries.Where(v => v <= limit + 1e-9).DefaultIfEmpty(EdgeSeries[0]).Max();

    /// <summary>GB/T 6403.5 表1：按直径分档的砂轮越程槽（≤10 / 50 / 100 / >100）。</summary>
    public static RuleValue<(double d3, double b1, double r)> GrindingUndercut(double d) => new(
        Step(d, new[] { (10.0, (d3: 0.6, b1: 0.1, r: 0.2)), (50.0, (d3: 2.0, b1: 0.3, r: 0.8)), (100.0, (d3: 4.0, b1: 0.6, r: 1.6)), (double.MaxValue, (d3: 8.0, b1: 1.2, r: 3.0)) }, "GB/T 6403.5 表1"),
        $"{Gb6403_5} 表1");

    /// <summary>键槽截面与槽深（GB/T 1095-2003 表1）。</summary>
    public static RuleValue<KeySeat> KeySeatFor(double shaft)
    {
        // Intervals are open at low and closed at high, so a shaft of exactly 30 mm falls in the
        // 22–30 row (b = 8), and a shaft of exactly 6 mm matches no row and throws.
        foreach (var (low, high, seat) in Keys)
            if (shaft > low + 1e-9 && shaft <= high + 1e-9)
                return new RuleValue<KeySeat>(seat, $"{Gb1095} 表1（键宽按轴径为经验，旧版推荐）");
        throw new ArgumentOutOfRangeException(nameof(shaft), $"轴径 {shaft} 超出 GB/T 1095 推荐表（6~200 mm）");
    }

    /// <summary>
    /// Each row's seat is B, H, ShaftDepth, HubDepth. The rows share boundaries, so the half-open
    /// test above assigns each diameter to exactly one row.
    /// </summary>
    private static readonly (double low, double high, KeySeat seat)[] Keys =
    {
        (6, 8, new(2, 2, 1.2, 1.0)), (8, 10, new(3, 3, 1.8, 1.4)), (10, 12, new(4, 4, 2.5, 1.8)),
        (12, 17, new(5, 5, 3.0, 2.3)), (17, 22, new(6, 6, 3.5, 2.8)), (22, 30, new(8, 7, 4.0, 3.3)),
        (30, 38, new(10, 8, 5.0, 3.3)), (38, 44, new(12, 8, 5.0, 3.3)), (44, 50, new(14, 9, 5.5, 3.8)),
        (50, 58, new(16, 10, 6.0, 4.3)), (58, 65, new(18, 11, 7.0, 4.4)), (65, 75, new(20, 12, 7.5, 4.9)),
        (75, 85, new(22, 14, 9.0, 5.4)), (85, 95, new(25, 14, 9.0, 5.4)), (95, 110, new(28, 16, 10.0, 6.4)),
        (110, 130, new(32, 18, 11.0, 7.4)), (130, 150, new(36, 20, 12.0, 8.4)), (150, 170, new(40, 22, 13.0, 9.4)),
        (170, 200, new(45, 25, 15.0, 10.4)),
    };

    /// <summary>键长系列（mm）。</summary>
    public static readonly double[] KeyLengths =
        { 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32, 36, 40, 45, 50, 56, 63, 70, 80, 90, 100, 110, 125, 140, 160, 180, 200,
          220, 250, 280, 320, 360, 400, 450 };

    /// <summary>
    /// The positional order must match the Keys rows: width, height, then the two depths.
    /// </summary>
    public sealed record KeySeat(double B, double H, double ShaftDepth, double HubDepth);

    /// <summary>
    /// 键槽对称度公差：按键宽 b 查 GB/T 1184 表B4 的 8 级值（µm 表内，mm 返回）；
    /// GB/T 1095-2003 4.5 规定取 7~9 级，本项目取 8 级。
    /// </summary>
    public static RuleValue<double> KeywaySymmetry(double b) => new(
        Step(b, new[] { (6.0, 12), (10.0, 15), (18.0, 20), (30.0, 25), (50.0, 30) }, "GB/T 1184 对称度8级") / 1000d,
        $"{Gb1184} 表B4 8级（{Gb1095} 4.5 规定取7~9级）", Practice: true);

    /// <summary>轴槽深偏差（GB/T 1095-2003 表1）：b ≤ 6 → 0.1；6 < b ≤ 50 → 0.2；b > 50 → 0.3。</summary>
    public static RuleValue<double> ShaftDepthDeviation(double b) => new(
        b <= 6 + 1e-9 ? 0.1 : b <= 50 + 1e-9 ? 0.2 : 0.3,
        $"{Gb1095} 表1");

    /// <summary>GB/T 1184 附录 B 表B4 的圆跳动公差值（µm 表内，mm 返回），6/7 级摘录。</summary>
    public static RuleValue<double> Runout(double d, int grade)
    {
        // Example: d = 40 at grade 7 falls in the 50 mm row, giving 20 µm, which is returned as
        // 0.020 mm. Grades other than 6 or 7 throw, and d above 250 mm throws from Step.
        var value = grade switch
        {
            6 => Step(d, new[] { (10.0, 6), (18.0, 8), (30.0, 10), (50.0, 12), (120.0, 15), (250.0, 20) }, "GB/T 1184 圆跳动6级") / 1000d,
            7 => Step(d, new[] { (10.0, 10), (18.0, 12), (30.0, 15), (50.0, 20), (120.0, 25), (250.0, 30) }, "GB/T 1184 圆跳动7级") / 1000d,
            _ => throw new ArgumentOutOfRangeException(nameof(grade)),
        };
        // Both the runout and keyway-symmetry lookups set Practice to true, which sets them apart
        // from the plain table values.
        return new RuleValue<double>(value, $"{Gb1184} 表B4 {grade}级（经验定级）", Practice: true);
    }

    /// <summary>标准中心孔尺寸（GB/T 145-2001，按轴径 10~220 mm 分档）。</summary>
    public static readonly CenterHole[] CenterHoles =
    {
        new(10d, 18d, 2.0, 6.3, 1.8, 8d),
        new(18d, 30d, 2.5, 8d, 2.2, 10d),
        new(30d, 50d, 3.15, 10d, 2.8, 12d),
        new(50d, 80d, 4.0, 12.5, 3.5, 15d),
        new(80d, 120d, 6.3, 18d, 5.5, 25d, Avoided: true),
        new(120d, 180d, 6.3, 18d, 5.5, 25d),
        new(180d, 220d, 10d, 28d, 8.7, 35d, Avoided: true),
    };

    /// <summary>
    /// Above and UpTo bound the shaft diameter range that each row covers. Avoided is set only on
    /// the 80–120 and 180–220 rows.
    /// </summary>
    public sealed record CenterHole(double Above, double UpTo, double D, double D1, double T, double EndMin, bool Avoided = false);

    /// <summary>轴伸目录：直径、公差带、长系列长度、短系列长度（无短系列记 0）。</summary>
    public static readonly Extension[] Extensions =
    {
        new(6.0, "j6", 16.0, 0.0),
        new(7.0, "j6", 16.0, 0.0),
        new(8.0, "j6", 20.0, 0.0),
        new(9.0, "j6", 20.0, 0.0),
        new(10.0, "j6", 23.0, 20.0),
        new(11.0, "j6", 23.0, 20.0),
        new(12.0, "j6", 30.0,  25.0),
        new(14.0, "j6", 30.0,  25.0),
        new(16.0, "j6", 40.0,  28.0),
        new(18.0, "j6", 40.0,  28.0),
        new(19.0, "j6", 50.0,  36.0),
        new(20.0, "j6", 50.0,  36.0),
        new(22.0, "j6", 50.0,  36.0),
        new(24.0, "j6", 60.0,  42.0),
        new(25.0, "j6", 60.0,  42.0),
        new(28.0, "j6", 60.0,  42.0),
        new(30.0, "j6", 80.0,  58.0),
        new(32.0, "k6", 80.0,  58.0),
        new(35.0, "k6", 80.0,  58.0),
        new(38.0, "k6", 80.0,  58.0),
        new(40.0, "k6", 110.0,  82.0),
        new(42.0, "k6", 110.0,  82.0),
        new(45.0, "k6", 110.0,  82.0),
        new(48.0, "k6", 110.0,  82.0),
        new(50.0, "k6", 110.0,  82.0),
        new(55.0, "m6", 110.0,  82.0),
        new(56.0, "m6", 110.0,  82.0),
        new(60.0, "m6", 140.0, 105.0),
        new(63.0, "m6", 140.0, 105.0),
        new(65.0, "m6", 140.0, 105.0),
        new(70.0, "m6", 140.0, 105.0),
        new(71.0, "m6", 140.0, 105.0),
        new(75.0, "m6", 140.0, 105.0),
        new(80.0, "m6", 170.0, 130.0),
        new(85.0, "m6", 170.0, 130.0),
        new(90.0, "m6", 170.0, 130.0),
        new(95.0, "m6", 170.0, 130.0),
        new(100.0, "m6", 210.0, 165.0),
        new(110.0, "m6", 210.0, 165.0),
        new(120.0, "m6", 210.0, 165.0),
    };

    /// <summary>
    /// The 6 to 9 mm rows have Short equal to 0. Callers choosing the short length must check for
    /// that.
    /// </summary>
    public sealed record Extension(double D, string Class, double Long, double Short);

    /// <summary>优选直径（10~200 mm）：优先数系值并上 5 mm 的整数倍，升序去重。</summary>
    public static readonly double[] PreferredDiameters =
        new[] { 10, 10.5, 11, 11.5, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 24, 25, 26, 28, 30, 32, 34, 36, 38, 40,
                42, 45, 48, 50, 53, 56, 60, 63, 67, 71, 75, 80, 85, 90, 95, 100, 105, 110, 120, 125, 130, 140, 150,
                160, 170, 180, 190, 200 }.Concat(Enumerable.Range(2, 39).Select(i => i * 5.0)).Distinct().Order().ToArray();

    /// <summary>≥ d 的最小优选直径。</summary>
    public static double PreferredAtLeast(double d)
    {
        // The array also contains every multiple of 5 from 10 to 200 (for example 35, 65 and 115),
        // merged in ascending order. So d = 33 returns 34, and d = 34.2 returns 35.
        var v = PreferredDiameters.FirstOrDefault(v => v >= d - 1e-9);
        // FirstOrDefault yields 0 when d exceeds 200, and that 0 is turned into the exception. Any
        // d at or below 10 returns 10.
        return v > 0 ? v : throw new ArgumentOutOfRangeException(nameof(d), $"直径 {d:0.##} 超出 200 mm");
    }
}
