/*
 * Turns a spoken edit request for an already built revolved part or holed plate into fixed-form
 * parameter sentences. Rewrite splits the request into clauses and deserializes the part's JSON
 * parameters for each clause. It hands each clause to Revolve or Plate according to the part kind.
 * Those pick one segment or hole group and one dimension, apply the change that
 * PartSentenceEdit.Op returns to the current value, and give back one sentence. Clauses that can't
 * be resolved pass through verbatim, readings the user should see are appended to the shared notes
 * list, and the whole result is null unless at least one clause was understood.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>两类已建好的参数化零件的划线尺寸：回转体→某一段的直径/长度，带孔钢板→板长宽板厚/四角圆角/某组孔的直径</summary>
/// <remarks>改写只出现在图上那个零件的关键词里（只动这个零件的那套参数，图纸别的地方不动）；说不准哪段就不改——看起来像改了，其实按错了，比拦住更糟</remarks>
public static class ModelPartEditWords
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Every regex here runs with this 100 ms timeout; a match that runs longer throws
    /// RegexMatchTimeoutException instead of returning.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    /// <summary>把口语改写成内置参数列表能进去的话；不该动这个零件／认不出要改哪个位置就得 null）</summary>
    public static string? Rewrite(ParametricPartSnapshot part, string words, List<string> notes)
    {
        if (PartSentenceEdit.IsPart(part) || !PartSentenceEdit.LooksLikeEdit(words)) return null;
        // Trailing full stops and exclamation marks are trimmed, then the request splits on
        // commas, semicolons, the enumeration comma, a spaced 和, 并且 or 然后, so “第一段长度加5，第二段直径改为20”
        // becomes two clauses handled one by one.
        var clauses = Regex.Split(words.Trim().TrimEnd('。', '.', '！', '!'), @"[，,；;、]|\s+和\s*|并且|然后", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit)
                           .Where(c => c.Trim().Length > 0).ToArray();
        var parts = new List<string>();
        var changed = false;
        foreach (var clause in clauses)
        {
            string? sentence = null;
            // Parameters are deserialized anew for each clause, so every clause is measured
            // against the built part, not against an earlier clause's result; malformed JSON or an
            // unknown kind leaves sentence null, which keeps the clause as typed.
            try { sentence = part.Kind == "revolve" && JsonSerializer.Deserialize<RevolveDrawingArguments>(part.Parameters, GeometryArguments.Options) is { } r ? Revolve(r, clause, notes)
                                : part.Kind == "plate" && JsonSerializer.Deserialize<PlateDrawingArguments>(part.Parameters, GeometryArguments.Options) is { } p ? Plate(p, clause, notes) : null; }
            catch (JsonException) { sentence = null; }
            // An empty string means a location was named with no change; it is noted and counts as
            // handled, yet adds nothing to the output.
            if (sentence == "") notes.Add("“" + clause.Trim() + "”没说改什么，这部分没改");
            if (sentence is null) parts.Add(clause.Trim());
            else { if (sentence.Length > 0) parts.Add(sentence); changed = true; }
        }
        // Null unless some clause was understood; unresolved clauses still ride along in the
        // joined text.
        return changed && parts.Count > 0 ? string.Join("，", parts) : null;
    }

    /// <summary>回转体：有几段、改哪一段</summary>
    /// <remarks>“最左边这一段”“最粗的那段”“第二段”——从左往右数，最粗、最细按外径比。
    /// 说不出哪一段就返回 null</remarks>
    private static string? Revolve(RevolveDrawingArguments p, string clause, List<string> notes)
    {
        // Every group is optional, so the pattern matches almost any clause: loc is an ordinal
        // such as 第3段 or a position word, field is the dimension, and rest is the change wording
        // handed to Op.
        var m = Regex.Match(clause, @"^\s*(?:把|将)?\s*(?<loc>第\s*(?<k>\d+|[一二三四五六七八九十])\s*段|(?:最?左边?|左端|最?右边?|右端|最粗|最细|中间)(?:的)?(?:那|这)?(?:一)?\s*段?)?\s*(?:的)?\s*(?<field>外径|直径|内径|内孔|孔径|长度|段长|长)?(?:的)?(?<rest>.*)$",
                          RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
        if (!m.Success) return null;
        var segs = p.Segments;
        if (segs.Length == 0) return null;
        var loc = m.Groups["loc"].Value;
        if (loc.Length > 0 && !m.Groups["field"].Success && m.Groups["rest"].Value.Trim().Length == 0) return ""; // 只说“右边”什么都没说改
        int? i;
        // With no location only a one-segment part resolves. Ordinals must fall in 1..Length, so
        // 第二段 gives index 1 but null on a one-segment part. Left and right mean the first and last
        // segment, thickest and thinnest compare outer diameter D with ties going to the earliest,
        // and 中间 works only for an odd count: 5 segments give index 2, 4 give null.
        if (loc.Length == 0) i = segs.Length == 1 ? 0 : null;
        else if (m.Groups["k"].Success) i = Chinese(m.Groups["k"].Value) is { } n && n >= 1 && n <= segs.Length ? n - 1 : null;
        else if (loc.Contains('左')) i = 0;
        else if (loc.Contains('右')) i = segs.Length - 1;
        else if (loc.Contains("最粗")) i = Array.IndexOf(segs, segs.MaxBy(x => x.D));
        else if (loc.Contains("最细")) i = Array.IndexOf(segs, segs.MinBy(x => x.D));
        else i = loc.Contains("中间") && segs.Length % 2 == 1 ? segs.Length / 2 : null;
        if (i is not { } ix) return null;
        if (loc.Length == 0 && !m.Groups["field"].Success) return null; // 连“改哪段”“改什么”都没说
        // Without a named field, rest containing 长 or 短 chooses length; anything else edits the
        // outer diameter.
        var field = m.Groups["field"].Success ? m.Groups["field"].Value
                  : Regex.IsMatch(m.Groups["rest"].Value, "长|短", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit) ? "长度" : "外径";
        var (name, cur, kind) = field switch
        {
            "外径" or "直径" => ("外径", segs[ix].D, "diameter"),
            "内径" or "内孔" or "孔径" => ("内径", segs[ix].Bore, "diameter"),
            _ => ("长度", segs[ix].L, "length"),
        };
        // A current value of zero or less, such as a segment with no bore, blocks the edit, as do
        // no result from Op and a new value that is infinite, NaN or not positive.
        if (cur <= 0 || PartSentenceEdit.Op(m.Groups["rest"].Value, kind) is not var (op, unit) ||
            op(cur) is var next && (!double.IsFinite(next) || next <= 0)) return null;
        var said = clause.Trim();
        var tag = loc.Length > 0 ? $"（“{loc}”是第{ix + 1}段）" : "";
        // A note is written when Op reports a unit, when the segment came from a position word
        // rather than a number, or when the wording is relative, so the user sees which segment
        // and which old and new values were used.
        if (unit.Length > 0 || (loc.Length > 0 && !m.Groups["k"].Success) || Regex.IsMatch(said, "加|减|多|少|倍|半", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit))
            notes.Add($"“{said}”按第{ix + 1}段{name} {(name == "长度" ? "" : "Ø")}{N(cur)}→{(name == "长度" ? "" : "Ø")}{N(next)}改{tag}{unit}");
        return $"第{ix + 1}段{name}改为{N(next)}";
    }

    /// <summary>带孔钢板：板长宽板厚、四角圆角、孔径</summary>
    /// <remarks>不指明哪组孔就改最大的那组，并在说明里写明</remarks>
    private static string? Plate(PlateDrawingArguments p, string clause, List<string> notes)
    {
        var said = clause.Trim();
        // Plate-wide dimensions are tried first; only when no field word leads the clause does it
        // fall through to the hole edit.
        var m = Regex.Match(clause, @"^\s*(?:把|将)?\s*(?<field>板长|长度|长|板宽|宽度|宽|板厚|厚度|厚|四角圆角|圆角|四角)(?:的)?(?<rest>.*)$",
                          RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
        if (m.Success)
        {
            var f = m.Groups["field"].Value;
            // The checks run in the order 长, 宽, 厚, so 板长 maps to W, 板宽 to H, 板厚 to T, and 圆角 or 四角
            // to the corner radius R; each passes its own kind string to Op.
            var (cur, kind, name) = f.Contains('长') ? (p.W, "length", "长") : f.Contains('宽') ? (p.H, "length", "宽")
                                  : f.Contains('厚') ? (p.T, "diameter", "板厚") : (p.R, "half", "圆角R");
            if (cur <= 0 || PartSentenceEdit.Op(m.Groups["rest"].Value, kind) is not var (op, unit) ||
                op(cur) is var next && (!double.IsFinite(next) || next <= 0)) return null;
            if (unit.Length > 0 || Regex.IsMatch(said, "加|减|多|少|倍|半", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit))
                notes.Add($"“{said}”按{name} {N(cur)}→{N(next)}改{unit}");
            // The length and width sentences restate the other side's current value, so only one
            // of W and H changes.
            return name switch
            {
                "长" => $"长（参数W，横向）改为{N(next)}，宽（参数H）保持{N(p.H)}不变",
                "宽" => $"宽（参数H，竖向）改为{N(next)}，长（参数W）保持{N(p.W)}不变",
                "板厚" => "板厚（参数T）改为" + N(next),
                _ => "四角圆角（参数R）改为" + N(next),
            };
        }
        // Every part of this pattern is optional, so it matches any clause; the real gate is the 孔
        // check and a non-empty hole list.
        var h = Regex.Match(clause, @"^\s*(?:把|将)?\s*(?:这个孔|这些孔|这组孔|那个孔)?(?:的)?\s*(?:孔径|孔直径|直径|孔)?(?<rest>.*)$",
                          RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
        if (!h.Success || !Regex.IsMatch(clause, "孔", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit) || p.Holes is not { Length: > 0 } holes)
            return null;
        // A single group is taken directly; otherwise the group with the largest D is taken, the
        // earliest on a tie.
        var ix = holes.Length == 1 ? 0 : Array.IndexOf(holes, holes.MaxBy(x => x.D));
        // Threaded groups pass the kind thread to Op and are labelled M, others Ø.
        var thread = holes[ix].Kind == "thread";
        if (PartSentenceEdit.Op(h.Groups["rest"].Value, thread ? "thread" : "diameter") is not var (op2, unit2)) return null;
        var cur2 = holes[ix].D;
        if (op2(cur2) is var next2 && (!double.IsFinite(next2) || next2 <= 0)) return null;
        var label = (thread ? "M" + N(cur2) + " 螺纹孔" : "Ø" + N(cur2) + " 孔");
        if (holes.Length > 1) notes.Add($"图上有 {holes.Length} 组孔，没指明哪组，按最大的 {label}（第{ix + 1}组）改");
        // Unlike the other two editors, 多 and 少 alone don't trigger a note here.
        if (unit2.Length > 0 || Regex.IsMatch(said, "加|减|倍|半", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit))
            notes.Add($"“{said}”按{label} → {(thread ? "M" : "Ø")}{N(next2)}改{unit2}");
        return $"第{ix + 1}组孔（{label}）直径改为{N(next2)}";
    }

    /// <summary>
    /// Only single characters 一 to 十 or digit strings reach here, as the loc pattern allows; digits
    /// too large for int give null.
    /// </summary>
    private static int? Chinese(string k) => k switch
    {
        "一" => 1, "二" => 2, "三" => 3, "四" => 4, "五" => 5, "六" => 6, "七" => 7, "八" => 8, "九" => 9, "十" => 10,
        _ => int.TryParse(k, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null,
    };

    /// <summary>
    /// Up to three decimals, trailing zeros dropped, dot separator: 12.5000 gives 12.5 and 3.14159
    /// gives 3.142.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
