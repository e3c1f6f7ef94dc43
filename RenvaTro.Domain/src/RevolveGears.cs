/*
 * Derives the data table a turned part's drawing carries for its gear: diameters from module,
 * teeth, helix and shift, the span count and base tangent length, and graded accuracy tolerances
 * when a numeric grade is set. Rim picks the widest segment as the gear rim, and Problem and Table
 * both take that segment's length as face width. Problem checks the gear alone and against the
 * part's other features, returning the first message or null. Rows fixes row content and order,
 * and Table turns the rows into frame lines and centred labels in a box hanging from a given
 * top-right corner.
 */
using System.Globalization;

namespace RenvaTro.Domain;

public static class RevolveGears
{
    public const string Standard = "GB/T 10095.1-2022";
    /// <summary>
    /// Column widths and row height are in drawing units before Table multiplies them by its scale
    /// s, so the columns total 30 + 12 + 28 = 70.
    /// </summary>
    public const double NameWidth = 10 * 3.0;
    public const double SymbolWidth = 4 * 3.0;
    public const double ValueWidth = 28;
    public const double RowHeight = 8;

    /// <summary>
    /// Micrometres holds the rounded tolerance, Signed makes Rows prefix it with ±, and Source
    /// names the formula it came from.
    /// </summary>
    public sealed record GearTolerance(string Name, string Symbol, double Micrometres, bool Signed, string Source);

    /// <summary>Helix angle in radians.</summary>
    public static double Beta(RevolveGear g) => g.Helix * Math.PI / 180;

    /// <summary>Whether the gear has a measurable helix angle.</summary>
    public static bool Helical(RevolveGear g) => g.Helix > 1e-9;

    /// <summary>Pitch diameter.</summary>
    public static double Pitch(RevolveGear g) => g.Module * g.Teeth / Math.Cos(Beta(g));

    /// <summary>Tip diameter (ha* = 1).</summary>
    public static double Tip(RevolveGear g) => Pitch(g) + 2 * g.Module * (1 + g.Shift);

    /// <summary>Root diameter (ha* + c* = 1.25).</summary>
    public static double Root(RevolveGear g) => Pitch(g) - 2 * g.Module * (1.25 - g.Shift);

    public static int Rim(RevolveDrawingArguments p)
    {
        // Returns -1 without a gear or segments; otherwise it returns the index of the largest
        // outer diameter, and the first one wins ties because a later one must exceed it by more
        // than 1e-9.
        if (p.Gear is null || p.Segments.Length == 0)
        {
            return -1;
        }

        var best = 0;
        for (var index = 1; index < p.Segments.Length; index++)
        {
            if (p.Segments[index].D > p.Segments[best].D + 1e-9)
            {
                best = index;
            }
        }

        return best;
    }

    /// <summary>Degrees to the %%d DMS spelling, kept exact by whole seconds.</summary>
    public static string Degrees(double degrees)
    {
        // Splitting whole seconds gives, for 15.5, 55800 s and the text 15%%d30'. For 20 it gives
        // 20%%d, because the minute part is left out when minutes and seconds are both zero.
        var seconds = (long)Math.Round(degrees * 3600, MidpointRounding.AwayFromZero);
        var whole = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        var rest = seconds % 60;
        return whole.ToString(CultureInfo.InvariantCulture) + "%%d"
            + (minutes == 0 && rest == 0 ? "" : minutes.ToString(CultureInfo.InvariantCulture) + "'" + (rest == 0 ? "" : rest.ToString(CultureInfo.InvariantCulture) + "\""));
    }

    /// <summary>The parameter list, with the standard's name on its own row.</summary>
    public static IReadOnlyList<(string Name, string Symbol, string Value)> Rows(RevolveGear g, double faceWidth = 0)
    {
        // Row order is fixed: profile, module, teeth and pressure angle, then helix and hand for
        // helical gears only, then coefficients, span and tangent length. Helical gears switch
        // names and symbols to the normal-plane forms.
        var (span, tangent) = BaseTangent(g);
        var helical = Helical(g);
        var rows = new List<(string, string, string)>
        {
            ("齿廓", "", "渐开线"),
            (helical ? "法向模数" : "模数", helical ? "mn" : "m", Number(g.Module)),
            ("齿数", "z", g.Teeth.ToString(CultureInfo.InvariantCulture)),
            (helical ? "法向压力角" : "压力角", helical ? "αn" : "α", Number(g.PressureAngle) + "%%d"),
        };
        if (helical)
        {
            rows.Add(("螺旋角", "β", Degrees(g.Helix)));
            rows.Add(("旋向", "", g.Hand == "right" ? "右旋" : "左旋"));
        }

        rows.AddRange(new[]
        {
            ("齿顶高系数", "ha*", "1"),
            ("顶隙系数", "c*", "0.25"),
            ("变位系数", helical ? "xn" : "x", Number(g.Shift)),
            ("跨齿数", "k", span.ToString(CultureInfo.InvariantCulture)),
            ("公法线长度", helical ? "Wn" : "W", tangent.ToString("0.###", CultureInfo.InvariantCulture)),
        });
        // The free-text accuracy row appears only without a numeric grade, because a grade prints
        // the standard row and the tolerance list instead.
        if (g.Grade is null && !string.IsNullOrWhiteSpace(g.Accuracy))
        {
            rows.Add(("精度等级", "", g.Accuracy!.Trim()));
        }

        if (g.MateTeeth is { } mate)
        {
            rows.Add(("配对齿轮齿数", "z2", mate.ToString(CultureInfo.InvariantCulture)));
        }

        if (g.CenterDistance is { } center)
        {
            rows.Add(("中心距", "a", Number(center)));
        }

        if (g.Grade is { } grade)
        {
            // An empty name and symbol make this a spanning row, which Table centres across the
            // full width.
            rows.Add(("", "", $"{Standard}, 等级 {grade}"));
            foreach (var tolerance in Tolerances(g, faceWidth))
            {
                // Values are kept in micrometres and printed in millimetres, so 15 becomes 0.015.
                rows.Add((tolerance.Name, tolerance.Symbol, (tolerance.Signed ? "±" : "") + (tolerance.Micrometres / 1000).ToString("0.####", CultureInfo.InvariantCulture)));
            }
        }

        return rows;
    }

    /// <summary>ISO 1328-1 measured tolerances: micrometres and whether the value is two-sided.</summary>
    public static IReadOnlyList<GearTolerance> Tolerances(RevolveGear g, double faceWidth)
    {
        if (g.Grade is not { } grade)
        {
            return Array.Empty<GearTolerance>();
        }

        var pitch = Pitch(g);
        var module = g.Module;
        // Each value is a grade-5 formula scaled by √2 per grade step: grade 5 gives factor 1,
        // grade 7 gives 2 and grade 3 gives 0.5.
        var factor = Math.Pow(Math.Sqrt(2), grade - 5);
        var p = (0.001 * pitch + 0.4 * module + 5) * factor;
        var cumulative = (0.002 * pitch + 0.55 * Math.Sqrt(pitch) + 0.7 * module + SymbolWidth) * factor;
        var inclination = (0.4 * module + 0.001 * pitch + 4) * factor;
        var shapeF = (0.55 * module + 5) * factor;
        // The total profile and helix tolerances combine their shape and slope parts as a root sum
        // of squares.
        var totalF = Math.Sqrt(inclination * inclination + shapeF * shapeF);
        var slope = (0.05 * Math.Sqrt(pitch) + 0.35 * Math.Sqrt(faceWidth) + 4) * factor;
        var shape = (0.07 * Math.Sqrt(pitch) + 0.45 * Math.Sqrt(faceWidth) + 4) * factor;
        var helixF = Math.Sqrt(slope * slope + shape * shape);
        var list = new List<GearTolerance>
        {
            new("齿距累积总公差", "Fp", Round(cumulative), false, "公式(6)"),
            new("单个齿距公差", "fp", Round(p), false, "公式(5)"),
            new("齿廓总公差", "Fα", Round(totalF), false, "公式(9)"),
        };
        // The shape and inclination rows are listed only for grades up to 6; coarser grades keep
        // just the totals, pitch and runout.
        if (grade <= 6)
        {
            list.Add(new GearTolerance("齿廓形状公差", "ffα", Round(shapeF), false, "公式(8)"));
            list.Add(new GearTolerance("齿廓倾斜公差", "fHα", Round(inclination), true, "公式(7)"));
        }

        list.Add(new GearTolerance("螺旋线总公差", "Fβ", Round(helixF), false, "公式(12)"));
        if (grade <= 6)
        {
            list.Add(new GearTolerance("螺旋线形状公差", "ffβ", Round(shape), false, "公式(11)"));
            list.Add(new GearTolerance("螺旋线倾斜公差", "fHβ", Round(slope), true, "公式(10)"));
        }

        // Runout is taken as 0.9 of the cumulative pitch value before that value is rounded.
        list.Add(new GearTolerance("径向跳动公差", "Fr", Round(0.9 * cumulative), false, "附录E 公式(E.1)"));
        return list;
    }

    /// <summary>µm rounded to whole micrometres above 10, to half micrometres from 5, to tenths below.</summary>
    public static double Round(double micrometres)
        => micrometres > 10 ? Math.Round(micrometres, MidpointRounding.AwayFromZero)
            : micrometres >= 5 ? Math.Round(micrometres * 2, MidpointRounding.AwayFromZero) / 2 : Math.Round(micrometres, 1, MidpointRounding.AwayFromZero);

    /// <summary>Grades and gear sizes outside the standard's tolerance formula range.</summary>
    public static string? GradeRangeProblem(RevolveGear g, double faceWidth)
    {
        if (g.Grade is not { } grade)
        {
            return null;
        }

        // The grade is checked first so that it gets its own message. The size limits after it are
        // wider than the module and teeth limits Problem applies earlier.
        if (grade is < 1 or > 11)
        {
            return "齿面公差等级须为 1~11 级（GB/T 10095.1-2022）";
        }

        var pitch = Pitch(g);
        if (g.Teeth is < 5 or > 1000 || pitch < 5 || pitch > 15000 || g.Module < 0.5 || g.Module > 70 || faceWidth < 4 || faceWidth > 1200 || g.Helix > 45)
        {
            return "齿轮超出 GB/T 10095.1-2022 公差公式的适用范围（5≤z≤1000，5≤d≤15000，0.5≤mn≤70，4≤b≤1200，β≤45°），公差值须由供需双方协商";
        }

        return null;
    }

    /// <summary>The span count and base tangent length (W) rounded to three decimals.</summary>
    public static (int Span, double Tangent) BaseTangent(RevolveGear g)
    {
        // Spur example with m 2, z 20, α 20° and x 0: the apparent angle equals α and the quotient
        // is 20. The count is 20·α/π + 0.5 ≈ 2.72, so k is 3, and W = 2·cos20°·(2.5π + 20·inv20°)
        // ≈ 15.321.
        var alpha = g.PressureAngle * Math.PI / 180;
        var involute = Math.Tan(alpha) - alpha;
        var apparentAngle = Math.Atan(Math.Tan(alpha) / Math.Cos(Beta(g)));
        var apparentInvolute = Math.Tan(apparentAngle) - apparentAngle;
        double z = g.Teeth, shift = g.Shift;
        var quotient = z * apparentInvolute / involute;
        var count = quotient / Math.PI * (Math.Sqrt(Math.Pow(1 + 2 * shift / quotient, 2) - Math.Pow(Math.Cos(alpha), 2)) / Math.Cos(alpha) - 2 * shift * Math.Tan(alpha) / quotient - involute) + 0.5;
        // Rounding is half away from zero, and at least two teeth are always spanned.
        var span = Math.Max(2, (int)Math.Round(count, MidpointRounding.AwayFromZero));
        // The shift adds 2·x·m·sinα, so a positive shift lengthens W.
        var tangent = g.Module * Math.Cos(alpha) * (Math.PI * (span - 0.5) + z * apparentInvolute) + 2 * shift * g.Module * Math.Sin(alpha);
        return (span, Math.Round(tangent, 3));
    }

    public static double TableWidth => NameWidth + SymbolWidth + ValueWidth;

    /// <summary>The single-gear constraints the standard presupposes.</summary>
    public static string? Problem(RevolveDrawingArguments p)
    {
        // The checks run in a fixed order and the first failure returns its message, so null means
        // every check passed; a part without a gear always passes.
        var g = p.Gear;
        if (g is null)
        {
            return null;
        }

        if (!double.IsFinite(g.Module) || g.Module <= 0 || g.Module > 50)
        {
            return "齿轮模数须大于0且不超过50";
        }

        if (g.Teeth is < 6 or > 500)
        {
            return "齿轮齿数须在6至500之间";
        }

        if (!double.IsFinite(g.PressureAngle) || g.PressureAngle is < 10 or > 30)
        {
            return "齿轮压力角须在10°至30°之间（常用20°）";
        }

        if (!double.IsFinite(g.Shift) || g.Shift is < -1 or > 1)
        {
            return "齿轮变位系数须在−1至1之间";
        }

        if (!double.IsFinite(g.Helix) || g.Helix is < 0 or > 45)
        {
            return "齿轮螺旋角须在0°至45°之间";
        }

        if (Helical(g) && g.Hand is not ("left" or "right"))
        {
            return "斜齿轮须注明旋向（left 左旋或 right 右旋）";
        }

        // The face width for the range check is the rim segment's length L, the same value Table
        // passes to Rows.
        if (g.Grade is not null && GradeRangeProblem(g, p.Segments[Rim(p)].L) is { } rangeProblem)
        {
            return rangeProblem;
        }

        if (g.Accuracy is { } accuracy && (string.IsNullOrWhiteSpace(accuracy) || accuracy.Length > 24 || accuracy.Any(char.IsControl)))
        {
            return "齿轮精度等级文字无效";
        }

        if (Root(g) <= 0)
        {
            return "齿根圆直径须为正，请核对模数、齿数和变位系数";
        }

        var rim = Rim(p);
        var diameter = p.Segments[rim].D;
        // The widest segment must itself be the tip circle, within 1e-6, so the outline and the
        // gear data cannot disagree.
        if (Math.Abs(diameter - Tip(g)) > 1e-6)
        {
            return $"齿顶圆直径应为 {(Helical(g) ? "mn·z/cosβ+2mn(1+x)" : "m(z+2+2x)")}=Ø{Number(Tip(g))}，与最大外径Ø{Number(diameter)}不一致；请核对齿顶圆、模数和齿数";
        }

        var rootRadius = Root(g) / 2;
        // Obstacles are radii that must stay below the root radius: the rim's bore, the
        // neighbouring segments, recess pocket tops on the rim, and a bore key floor. For m 2, z
        // 20 spur the root is Ø35, so a neighbour of Ø35 fails.
        var obstacles = new List<double> { p.Segments[rim].Bore / 2 };
        if (rim > 0)
        {
            obstacles.Add(p.Segments[rim - 1].D / 2);
        }

        if (rim < p.Segments.Length - 1)
        {
            obstacles.Add(p.Segments[rim + 1].D / 2);
        }

        obstacles.AddRange(RevolveRecesses.Pockets(p).Where(pocket => pocket.Segment == rim).Select(pocket => pocket.High));
        if (RevolveBoreKeys.Resolve(p) is { } key)
        {
            obstacles.Add(key.Floor);
        }

        if (obstacles.Max() >= rootRadius - 1e-9)
        {
            return $"齿根圆Ø{Number(Root(g))}须大于轮缘内的轮毂、环槽和内孔（最大Ø{Number(obstacles.Max() * 2)}），轮齿下要留有实体";
        }

        // A chamfer matters only when the rim is an end segment, and it must be smaller than the
        // radial tooth depth. For the same gear that depth is 22 − 17.5 = 4.5, so a 4.5 chamfer is
        // rejected.
        if (p.Chamfer > 0 && (rim == 0 || rim == p.Segments.Length - 1) && p.Chamfer >= Tip(g) / 2 - rootRadius)
        {
            return "端部倒角超过齿高";
        }

        if (p.Keyways?.Any(k => k.Segment == rim) == true)
        {
            return "齿轮轮缘段不能开外圆键槽";
        }

        if (p.BoltCircle is not null)
        {
            return "带齿轮参数的零件暂不支持端面孔组";
        }

        return null;
    }

    /// <summary>The standard's table as lines and labels above the title block; null without a gear.</summary>
    public static RevolveGearTable? Table(RevolveDrawingArguments p, double right, double top, double s)
    {
        if (p.Gear is not { } g)
        {
            return null;
        }

        // Rows are laid downward from top, so the height grows with the row count; 12 rows at s =
        // 1 give a 70 by 96 box.
        var rows = Rows(g, p.Segments[Rim(p)].L);
        double width = TableWidth * s, height = rows.Count * RowHeight * s;
        var left = right - width;
        var bottom = top - height;
        var lines = new List<FrameLine>
        {
            new(new CadPoint(left, bottom), new CadPoint(right, bottom), "1轮廓实线层"),
            new(new CadPoint(right, bottom), new CadPoint(right, top), "1轮廓实线层"),
            new(new CadPoint(right, top), new CadPoint(left, top), "1轮廓实线层"),
            new(new CadPoint(left, top), new CadPoint(left, bottom), "1轮廓实线层"),
        };
        // Separators start at index 1 because the frame already draws the top edge.
        for (var index = 1; index < rows.Count; index++)
        {
            lines.Add(new FrameLine(new CadPoint(left, top - index * RowHeight * s), new CadPoint(right, top - index * RowHeight * s), "2细线层"));
        }

        for (var index = 0; index < rows.Count; index++)
        {
            // Spanning rows get no column dividers, so their text crosses all three columns.
            if (Span(rows[index]))
            {
                continue;
            }

            foreach (double x in new[] { left + NameWidth * s, left + (NameWidth + SymbolWidth) * s })
            {
                lines.Add(new FrameLine(new CadPoint(x, top - (index + 1) * RowHeight * s), new CadPoint(x, top - index * RowHeight * s), "2细线层"));
            }
        }

        var labels = new List<RevolveLabel>();
        for (var index = 0; index < rows.Count; index++)
        {
            // Each label sits at the centre of its cell: y at mid-row, x at the middle of the
            // name, symbol or value column.
            var y = top - (index + 0.5) * RowHeight * s;
            if (Span(rows[index]))
            {
                labels.Add(new RevolveLabel(rows[index].Item3, new CadPoint(left + width / 2, y), 5));
                continue;
            }

            labels.Add(new RevolveLabel(rows[index].Item1, new CadPoint(left + NameWidth * s / 2, y), 5));
            // Rows with an empty symbol, such as the profile and hand rows, get no symbol label.
            if (rows[index].Item2.Length > 0)
            {
                labels.Add(new RevolveLabel(rows[index].Item2, new CadPoint(left + (NameWidth + SymbolWidth / 2) * s, y), 5));
            }

            labels.Add(new RevolveLabel(rows[index].Item3, new CadPoint(left + (NameWidth + SymbolWidth + ValueWidth / 2) * s, y), 5));
        }

        return new RevolveGearTable(new LayoutBox(left, bottom, right, top), lines.ToArray(), labels.ToArray());
    }

    /// <summary>
    /// In Rows, only the standard's heading row has both name and symbol empty.
    /// </summary>
    private static bool Span((string Name, string Symbol, string Value) row) => row.Name.Length == 0 && row.Symbol.Length == 0;

    /// <summary>
    /// Shows up to three decimals with trailing zeros dropped, and uses invariant culture so the
    /// decimal point never becomes a comma.
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
