/*
 * Parses profile specs written loosely on drawings, finds them in three embedded CSV tables
 * (angles, channels, square tubes) or builds a flat bar from range checks, and explains misses in
 * Chinese with nearby valid sizes. Every spec first passes through Clean, which folds
 * compatibility characters, drops family words and marks, and turns each separator into ×. The
 * kind-specific regex or ChannelModel then extracts the numbers. Find needs an exact match within
 * 1e-9, while Closest calls Find first and, on a miss, parses again and picks the entry with the
 * smallest summed relative distance. The three tables load once in the static initializer and are
 * checked against fixed entry counts, so bad or missing data makes the whole type fail on first
 * use.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// The structural-profile section catalog: equal angles, flat bars, square structural tubes and
/// channels.
///
/// The angle, channel and square-tube numbers ship as CSV files embedded under <c>ProfileData/</c>;
/// flat bars are built from their spec within the accepted width and thickness range.
/// </summary>
public static class ProfileSections
{
    /// <summary>
    /// Family codes used as the switch keys in Find and Closest and stored as the kind on every
    /// ProfileSection built here.
    /// </summary>
    public const string Angle = "angle";
    public const string Flat = "flat";
    public const string SquareTube = "sqtube";
    public const string Channel = "channel";

    /// <summary>
    /// Inclusive bounds that Find checks for flat bars and Closest clamps into. Thickness must also
    /// stay strictly below width.
    /// </summary>
    public const double MinFlatWidth = 10;
    public const double MaxFlatWidth = 200;
    public const double MinFlatThickness = 3;
    public const double MaxFlatThickness = 60;

    /// <summary>
    /// Put before a CSV file name to form its manifest resource name, e.g.
    /// RenvaTro.Domain.ProfileData.profile-channel.csv.
    /// </summary>
    private const string ResourcePrefix = "RenvaTro.Domain.ProfileData.";

    /// <summary>
    /// Must match the whole cleaned text: an optional L or ∠ (any case), the width, an optional
    /// second leg, and the thickness. So 50×5, l50×50×5 and ∠50×5 all give group 1 = 50 and group 3
    /// = 5.
    /// </summary>
    private static readonly Regex AngleSpec =
        new(@"^(?:L|∠)?(\d+(?:\.\d+)?)(?:×(\d+(?:\.\d+)?))?×(\d+(?:\.\d+)?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same shape as AngleSpec but with no prefix, since Clean has already removed □. A two-number
    /// form such as 40×3 reads as width 40, wall 3.
    /// </summary>
    private static readonly Regex TubeSpec =
        new(@"^(\d+(?:\.\d+)?)(?:×(\d+(?:\.\d+)?))?×(\d+(?:\.\d+)?)$",
            RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly two numbers, width then thickness. Clean strips the leading hyphen of the -40×6 form
    /// before this runs.
    /// </summary>
    private static readonly Regex FlatSpec =
        new(@"^(\d+(?:\.\d+)?)×(\d+(?:\.\d+)?)$", RegexOptions.CultureInvariant);

    // 型号 with the decorations a drawing puts around it
    private static readonly Regex ChannelModel =
        new(@"[\[\]【】#号\s]|槽钢|型|C(?=\d)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Removed by Clean in array order by plain replacement. Each longer word comes before the
    /// shorter word it contains, so 等边角钢 goes whole instead of leaving 等边 behind once 角钢 is
    /// removed.
    /// </summary>
    private static readonly string[] Words =
        { "等边角钢", "角钢", "方形空心型钢", "方形管", "方钢管", "方管", "方通",
          "扁钢", "扁铁", "规格", "型号" };

    /// <summary>Profile family codes: 角钢 / 扁钢 / 方管 / 槽钢, in the toolkit's names.</summary>
    public static IReadOnlyList<string> Kinds { get; } = [Angle, Flat, SquareTube, Channel];

    /// <summary>Equal angles from the bundled equal-angle table.</summary>
    public static IReadOnlyList<ProfileSection> Angles { get; } = LoadAngles();

    /// <summary>Channels from the bundled channel table.</summary>
    public static IReadOnlyList<ProfileSection> Channels { get; } = LoadChannels();

    /// <summary>Square tubes from the bundled square-tube table.</summary>
    public static IReadOnlyList<ProfileSection> SquareTubes { get; } = LoadSquareTubes();

    /// <summary>The Chinese form catalog names get spoken as in a dialogue or a drawing note.</summary>
    public static string KindLabel(string kind) => kind switch
    {
        Angle => "等边角钢",
        Flat => "扁钢",
        SquareTube => "方管",
        Channel => "槽钢",
        _ => kind,
    };

    /// <summary>A Chinese or English name for a kind, or <c>null</c> when it is not one of ours.</summary>
    public static string? NormalizeKind(string kind)
    {
        // Spaces, underscores and hyphens are removed and the case is folded before matching, so
        // Equal-Angle and equal_angle both become equalangle. Null or an unknown name yields null.
        var normalized = (kind ?? "").Trim().Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
        return normalized switch
        {
            "angle" or "equalangle" or "角钢" or "等边角钢" or "等边角" or "l" => Angle,
            "扁钢" or "扁铁" or "flat" or "flatbar" => Flat,
            "squaretube" or "方管" or "方通" or "方形管" or "方钢管" or "sqtube" or "square" or "方形空心型钢" => SquareTube,
            "槽钢" or "channel" or "槽" => Channel,
            _ => null,
        };
    }

    /// <summary>
    /// Looks a spec up in the catalog. <paramref name="spec"/> is the model the drawing names –
    /// <c>L50×5</c>, <c>□40×40×3</c>, <c>14a</c>, <c>40×6</c>, or the same without its prefix /
    /// hyphen / size marks. A miss carries the reason, including the nearest valid specs.
    /// </summary>
    public static ProfileSectionLookup Find(string kind, string spec)
    {
        // Every branch parses the cleaned text, but the error messages quote the caller's original
        // spec so users see what they wrote.
        var text = Clean(spec);
        // The switch needs the exact constant codes. A kind that has not gone through
        // NormalizeKind, such as Angle with a capital, lands in the default branch.
        switch (kind)
        {
            case Angle:
            {
                var match = AngleSpec.Match(text);
                if (!match.Success)
                    return Bad($"无法识别等边角钢规格“{spec}”，应写成 L50×5（边宽×厚）。");
                var width = Num(match.Groups[1].Value);
                var wall = Num(match.Groups[3].Value);
                // The middle number is optional, but if present it must equal the width. L50×50×5
                // passes, while L50×40×5 is rejected before any table lookup.
                if (match.Groups[2].Success && Math.Abs(Num(match.Groups[2].Value) - width) > 1e-9)
                    return Bad($"“{spec}”两边宽不相等，只支持等边角钢。");
                // A hit needs both width and thickness to match within 1e-9. On a miss, Nearest
                // ranks every angle by summed relative distance, so an entry 50×5 scores
                // |50−52|/52 ≈ 0.038 against L52×5.
                var section = Angles.FirstOrDefault(s => Same(s.Width, width) && Same(s.WebThickness, wall));
                return section is not null
                    ? new ProfileSectionLookup(section, "")
                    : Bad($"等边角钢表里没有 L{Fmt(width)}×{Fmt(wall)}。{Nearest(Angles, s => Dist(s.Width, width) + Dist(s.WebThickness, wall))}");
            }
            case SquareTube:
            {
                var match = TubeSpec.Match(text);
                if (!match.Success)
                    return Bad($"无法识别方管规格“{spec}”，应写成 40×40×3（边长×边长×壁厚）。");
                var width = Num(match.Groups[1].Value);
                var wall = Num(match.Groups[3].Value);
                // Same equal-sides rule as for angles: 40×30×3 is rejected here.
                if (match.Groups[2].Success && Math.Abs(Num(match.Groups[2].Value) - width) > 1e-9)
                    return Bad($"“{spec}”两边长不相等，只支持正方形方管。");
                var section = SquareTubes.FirstOrDefault(s => Same(s.Width, width) && Same(s.WebThickness, wall));
                return section is not null
                    ? new ProfileSectionLookup(section, "")
                    : Bad($"方管表（GB/T 6728）里没有 {Fmt(width)}×{Fmt(width)}×{Fmt(wall)}。{Nearest(SquareTubes, s => Dist(s.Width, width) + Dist(s.WebThickness, wall))}");
            }
            case Channel:
            {
                // Channel models are compared as text, not numbers. Brackets, #, 号, 型, 槽钢,
                // whitespace and an uppercase C before a digit are removed and the rest is
                // lower-cased, so [14A and 槽钢14a号 both become 14a and must equal a table spec
                // exactly.
                var model = ChannelModel.Replace(text, "").ToLowerInvariant();
                var section = Channels.FirstOrDefault(s =>
                    string.Equals(s.Spec, model, StringComparison.Ordinal));
                if (section is not null) return new ProfileSectionLookup(section, "");
                // The leading number drives the suggestions. For 14c, the first choice is every
                // spec starting with the characters 14.
                var lead = Regex.Match(model, @"^\d+(\.\d+)?");
                var nearby = lead.Success
                    ? Channels.Where(s => s.Spec.StartsWith(lead.Value, StringComparison.Ordinal))
                        .Select(s => s.Spec).ToArray()
                    : Array.Empty<string>();
                // The five specs with the closest leading number are offered, ranked by relative
                // difference, only when no spec shares that prefix. A model with no leading digits
                // gets the generic example text instead.
                if (nearby.Length == 0 && lead.Success)
                {
                    var n = Num(lead.Value);
                    nearby = Channels
                        .OrderBy(s => Dist(Num(Regex.Match(s.Spec, @"^\d+(\.\d+)?").Value), n))
                        .Take(5).Select(s => s.Spec).Distinct().ToArray();
                }
                return Bad($"槽钢表里没有型号“{spec}”。" +
                    (nearby.Length > 0 ? $"可选：{string.Join("、", nearby)}。" : "型号如 10、12.6、14a。"));
            }
            case Flat:
            {
                var match = FlatSpec.Match(text);
                if (!match.Success) return Bad($"无法识别扁钢规格“{spec}”，应写成 40×6（宽×厚）。");
                // Flat bars have no table. Any width from 10 to 200 and thickness from 3 to 60 is
                // built directly, so 40×6 gives Spec 40×6 and Label -40×6.
                double width = Num(match.Groups[1].Value), thickness = Num(match.Groups[2].Value);
                if (width < MinFlatWidth || width > MaxFlatWidth)
                    return Bad($"扁钢宽度应在 {MinFlatWidth}–{MaxFlatWidth} mm，收到 {Fmt(width)}。");
                if (thickness < MinFlatThickness || thickness > MaxFlatThickness)
                    return Bad($"扁钢厚度应在 {MinFlatThickness}–{MaxFlatThickness} mm，收到 {Fmt(thickness)}。");
                // Because of the check order, 8×6 fails on width, while 20×20 passes both ranges
                // and fails only here.
                if (thickness >= width) return Bad($"扁钢厚度应小于宽度，收到 {Fmt(width)}×{Fmt(thickness)}。");
                return new ProfileSectionLookup(new ProfileSection(
                    Flat, $"{Fmt(width)}×{Fmt(thickness)}", $"-{Fmt(width)}×{Fmt(thickness)}",
                    width, thickness, thickness, thickness, 0, 0), "");
            }
            default:
                return Bad($"未知型材类别“{kind}”。");
        }
    }

    /// <summary>
    /// The catalog's section for <paramref name="spec"/>, falling back to the nearest table entry
    /// when the size is off-table. Nearest is by relative difference in width plus thickness, first
    /// in table order on a tie; a flat bar is clamped into the accepted width and thickness range.
    /// <c>null</c> when it cannot be repaired.
    /// </summary>
    public static ProfileSection? Closest(string kind, string spec)
    {
        // A catalog hit is returned as it is. Everything below runs only for misses, including
        // input that Find rejected for unequal sides.
        var found = Find(kind, spec);
        if (found.Section is not null) return found.Section;
        var text = Clean(spec);
        switch (kind)
        {
            case Angle:
            {
                var match = AngleSpec.Match(text);
                if (!match.Success) return null;
                var width = Num(match.Groups[1].Value);
                var wall = Num(match.Groups[3].Value);
                // MinBy keeps the first entry in table order when scores tie. The second leg is
                // not read here, so an unequal-leg spec snaps by its first width and its
                // thickness.
                return Angles.MinBy(s => Dist(s.Width, width) + Dist(s.WebThickness, wall));
            }
            case SquareTube:
            {
                var match = TubeSpec.Match(text);
                if (!match.Success) return null;
                var width = Num(match.Groups[1].Value);
                var wall = Num(match.Groups[3].Value);
                return SquareTubes.MinBy(s => Dist(s.Width, width) + Dist(s.WebThickness, wall));
            }
            case Channel:
            {
                // Only the leading number of the stripped model counts. For 14c, every spec whose
                // leading number is 14 scores 0, and MinBy returns the first of them in table
                // order.
                var lead = Regex.Match(ChannelModel.Replace(text, "").ToLowerInvariant(), @"^\d+(\.\d+)?");
                if (!lead.Success) return null;
                var n = Num(lead.Value);
                return Channels.MinBy(s => Dist(Num(Regex.Match(s.Spec, @"^\d+(\.\d+)?").Value), n));
            }
            case Flat:
            {
                var match = FlatSpec.Match(text);
                if (!match.Success) return null;
                // Clamping keeps the result valid. 250×70 becomes 200×60, and 12×20 keeps width 12
                // with thickness capped at width − 1 = 11, so thickness < width always holds when
                // Find checks again.
                var width = Math.Clamp(Num(match.Groups[1].Value), MinFlatWidth, MaxFlatWidth);
                var thickness = Math.Clamp(Num(match.Groups[2].Value), MinFlatThickness,
                    Math.Min(MaxFlatThickness, width - 1));
                // Going back through Find builds the section the same way a direct hit does, so
                // its spec, label and fields match.
                return Find(Flat, $"{Fmt(width)}×{Fmt(thickness)}").Section;
            }
            default:
                return null;
        }
    }

    /// <summary>Outer corner radius for a wall thickness: 2t up to 6 mm, 2.5t up to 10 mm, 3t beyond.</summary>
    public static double SquareTubeOuterRadius(double t) => t <= 6 ? 2 * t : t <= 10 ? 2.5 * t : 3 * t;

    // 「规格 40×40」 / 「□ 40×40×3」 / 「[ 14a」 -> comparable bare model
    private static string Clean(string spec)
    {
        // FormKC folds compatibility forms such as full-width digits and letters to ASCII, so ４０×６
        // reads as 40×6. Null becomes empty and then fails every pattern.
        var text = (spec ?? "").Normalize(NormalizationForm.FormKC).Trim();
        foreach (var word in Words)
            text = text.Replace(word, "", StringComparison.Ordinal);
        // Every separator variant becomes ×, the only one the regexes accept, and this also
        // replaces any x or X anywhere in the text. □, spaces and tabs are dropped, so □ 40 × 40 ×
        // 3 becomes 40×40×3.
        text = text.Replace('x', '×').Replace('X', '×').Replace('*', '×')
            .Replace('✕', '×').Replace('✖', '×').Replace('╳', '×')
            .Replace("□", "").Replace(" ", "").Replace("\t", "");
        // A single leading hyphen, ASCII or full-width, is the flat-bar mark in -40×6 and is
        // removed. Only one hyphen is removed.
        if (text.StartsWith('-') || text.StartsWith('－'))
            text = text[1..];
        return text;
    }

    /// <summary>
    /// A miss carries a null section and a non-empty message, while every hit in Find is built with
    /// an empty message.
    /// </summary>
    private static ProfileSectionLookup Bad(string message) => new(null, message);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, in invariant culture: 5.0 gives 5, 12.6
    /// stays 12.6.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses with invariant culture, so a comma-decimal locale does not change how the
    /// regex-matched digits are read.
    /// </summary>
    private static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    private static bool Same(double a, double b) => Math.Abs(a - b) < 1e-9;
    /// <summary>
    /// Relative difference measured against b, the requested value, with a 1e-9 floor so a zero
    /// request does not divide by zero. A table width of 45 against a request of 50 gives 5/50 =
    /// 0.1.
    /// </summary>
    private static double Dist(double a, double b) => Math.Abs(a - b) / Math.Max(Math.Abs(b), 1e-9);

    private static string Nearest(IReadOnlyList<ProfileSection> list, Func<ProfileSection, double> distance)
    {
        // OrderBy is stable, so ties keep table order. At most five labels are joined with 、, and
        // an empty list gives no suggestion text.
        var near = list.OrderBy(distance).Take(5).Select(s => s.Label).ToArray();
        return near.Length > 0 ? $"最接近的规格：{string.Join("、", near)}。" : "";
    }

    // CSV cell -> positive number, or a diagnostic that names the file and line
    private static double Cell(string[] row, int index, string file)
    {
        // row[^1] is the file line number that Rows appends, so the message names the CSV line,
        // and index + 1 makes the column 1-based. Unparsable, infinite, NaN, zero or negative
        // cells all throw.
        if (!double.TryParse(row[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value) || value <= 0)
            throw new InvalidDataException($"{file} 第 {row[^1]} 行第 {index + 1} 列不是正数。");
        return value;
    }

    private static IReadOnlyList<ProfileSection> LoadAngles()
    {
        // Each angle row is width, thickness and inner radius r. Spec and Label share the same L-form, and
        // both width slots take the leg size.
        var table = Rows("profile-equal-angle.csv")
            .Select(r =>
            {
                var b = Cell(r, 0, "profile-equal-angle.csv");
                var d = Cell(r, 1, "profile-equal-angle.csv");
                var area = Cell(r, 2, "profile-equal-angle.csv");
                return new ProfileSection(Angle, $"L{Fmt(b)}×{Fmt(d)}", $"L{Fmt(b)}×{Fmt(d)}", b, b, d, d, area, d / 3);
            })
            .ToArray();
        // Fixed totals of entries, distinct specs and distinct widths guard the embedded table. A
        // mismatch throws from the static initializer, so later use of ProfileSections fails with
        // TypeInitializationException.
        if (table.Length != 115 || table.Select(s => s.Spec).Distinct().Count() != 115
                                || table.Select(s => s.Width).Distinct().Count() != 24)
            throw new InvalidDataException("等边角钢规格表条目数不一致。");
        return Array.AsReadOnly(table);
    }

    private static IReadOnlyList<ProfileSection> LoadChannels()
    {
        var table = Rows("profile-channel.csv")
            .Select(r =>
            {
                double height = Cell(r, 1, "profile-channel.csv"), width = Cell(r, 2, "profile-channel.csv"),
                    web = Cell(r, 3, "profile-channel.csv"), flangeThickness = Cell(r, 4, "profile-channel.csv"),
                    area = Cell(r, 5, "profile-channel.csv");
                // Column 0 is the model text, lower-cased to match the lower-cased input in Find.
                // Label adds a [ prefix.
                var spec = r[0].ToLowerInvariant();
                return new ProfileSection(Channel, spec, "[" + spec, width, height, web, flangeThickness, area,
                    flangeThickness / 2);
            })
            .ToArray();
        // Integrity check on the channel count and on the uniqueness of models, which exact lookup
        // depends on.
        if (table.Length != 41 || table.Select(s => s.Spec).Distinct().Count() != 41)
            throw new InvalidDataException("槽钢规格表条目数不一致。");
        return Array.AsReadOnly(table);
    }

    private static IReadOnlyList<ProfileSection> LoadSquareTubes()
    {
        var table = Rows("profile-square-tube.csv")
            .Select(r =>
            {
                var b = Cell(r, 0, "profile-square-tube.csv");
                var t = Cell(r, 1, "profile-square-tube.csv");
                // The radius comes from SquareTubeOuterRadius: t = 3 gives 6, and t = 8 gives 20.
                // Label adds □, while Spec keeps the bare b×b×t form.
                var outer = SquareTubeOuterRadius(t);
                return new ProfileSection(SquareTube, $"{Fmt(b)}×{Fmt(b)}×{Fmt(t)}",
                    $"□{Fmt(b)}×{Fmt(b)}×{Fmt(t)}", b, b, t, t, outer - t, outer);
            })
            .ToArray();
        // Same integrity check as the angle table, using the square-tube totals.
        if (table.Length != 338 || table.Select(s => s.Spec).Distinct().Count() != 338
                                || table.Select(s => s.Width).Distinct().Count() != 37)
            throw new InvalidDataException("方管规格表条目数不一致。");
        return Array.AsReadOnly(table);
    }

    // Embedded CSV -> the body rows, as arrays tagged with their file line number
    private static IEnumerable<string[]> Rows(string name)
    {
        // Because Rows is an iterator, a missing resource throws only when enumeration starts,
        // which is at the ToArray in each loader.
        using var stream = typeof(ProfileSections).Assembly.GetManifestResourceStream(ResourcePrefix + name)
                           ?? throw new InvalidDataException("缺少型材数据资源 " + name + "。");
        // UTF-8 with byte-order-mark detection, so a BOM is not read into the header.
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        reader.ReadLine(); // header
        var line = 1;
        string? row;
        while ((row = reader.ReadLine()) is not null)
        {
            ++line;
            if (string.IsNullOrWhiteSpace(row)) continue;
            // Cells are split on every comma and trimmed, so a cell cannot hold a comma. The line
            // number is added as the last element for Cell's messages.
            yield return row.Split(',').Select(c => c.Trim())
                .Append(line.ToString(CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
