/*
 * Turns a short plate, block or flange request into a normalized specification sentence, or
 * returns null when the text falls outside what the patterns cover. Each entry point first checks
 * length and keywords. It then cuts recognized fragments out of a working copy with Cut, so later
 * patterns only see what remains. Every default it fills in also adds a note. All regex calls
 * share one set of options and a 100 ms timeout, so a slow match throws RegexMatchTimeoutException
 * instead of returning null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>新手一句话补全：把"板上两个孔""外径160 内孔60"这种缺参数的句子补成可出草图的规格。</summary>
public static class BeginnerSentence
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string Num = @"\d+(?:\.\d+)?";
    private const string Rough = "大概|大约|大致|左右|差不多|上下|约";
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Text is the rewritten request. Notes holds one entry per assumed value, in the order the
    /// defaults were applied, and is empty when nothing was assumed.
    /// </summary>
    public sealed record Completed(string Text, IReadOnlyList<string> Notes);

    /// <summary>含数字和孔位的薄板/垫块；一句孔位和孔的数量分属两个问题，都先在这里收下再送一次。</summary>
    public static Completed? Plate(string text)
    {
        // Null or empty text fails the pattern test, so it returns null like any other rejected
        // input.
        if (text is not { Length: > 0 and <= 200 }
            || !Has(text, "板|(?:垫|挡|压|调整|定位|支撑)块|垫铁")
            || Has(text, "腹板|钣金|折弯|法兰|修改|改成|改为|已有|现有|三维|3D|装配|焊接|螺栓|螺母|明细|球标|配件|标准件|[LUＬ]\\s*[形型]|轴|齿"))
        {
            return null;
        }
        var s = Regex.Replace(text, @"(\d)\s*(?:乘以?|\*)\s*(\d)", "$1×$2", Options, Limit);
        var notes = new List<string>();
        var parts = new List<string>();
        // s：孔位
        var hole = Cut(ref s, @"(?:打|开|钻|带|有)?\s*(?<n>\d+|[一二两三四六八])\s*(?:个|×|x|X)\s*(?:[ØΦφ⌀]\s*(?<d>\d+(?:\.\d+)?))?\s*(?:的)?(?:通孔|光孔|孔)(?!距)(?:\s*[,，]?\s*\(?\s*(?:孔距|间距|中心距)\s*(?<a>\d+(?:\.\d+)?)(?:\s*[×xX]\s*(?<b>\d+(?:\.\d+)?))?\s*\)?)?");
        if (hole is not null)
        {
            var n = Count(hole.Groups["n"].Value) ?? 0;
            // A count that Count can't read becomes 0. Like 3 ("三个孔"), it rejects the whole
            // request.
            if (n is not (1 or 2 or 4))
            {
                return null;
            }
            var d = hole.Groups["d"].Success ? V(hole.Groups["d"]) : 9;
            if (!hole.Groups["d"].Success)
            {
                notes.Add("孔径未给，按 Ø9 画（M8 螺栓过孔，GB/T 5277 中等装配）");
            }
            // The spacing is copied verbatim; "孔距60×40" becomes "（孔距60×40）".
            var a = hole.Groups["a"].Success ? "（孔距" + hole.Groups["a"].Value + (hole.Groups["b"].Success ? "×" + hole.Groups["b"].Value : "") + "）" : "";
            parts.Add($"{n}×Ø{N(d)}孔{a}");
        }
        // 尺寸：没给就补。只给了一个边就按常见长宽比补另一个，并写明哪条是补的。
        if (!Has(s, @"\d+(?:\.\d+)?\s*[×xX]\s*\d+(?:\.\d+)?"))
        {
            var len = Cut(ref s, $@"(?:长|长度)\s*(?:为|是)?\s*(?:{Rough})?\s*(?<v>\d+(?:\.\d+)?)|(?<v>\d+(?:\.\d+)?)\s*(?:mm|毫米)?\s*长");
            var wid = Cut(ref s, $@"(?:宽|宽度)\s*(?:为|是)?\s*(?:{Rough})?\s*(?<v>\d+(?:\.\d+)?)|(?<v>\d+(?:\.\d+)?)\s*(?:mm|毫米)?\s*宽");
            double length, wide;
            if (len is not null && wid is not null)
            {
                length = V(len.Groups["v"]);
                wide = V(wid.Groups["v"]);
            }
            else if (len is not null || wid is not null)
            {
                length = V((len ?? wid)!.Groups["v"]);
                // The other side is 0.6 of the given side, rounded to tens with banker's rounding
                // and at least 10. For example, 150 gives 90, 125 gives 80 (7.5 rounds to 8), and
                // 12 gives 10.
                wide = Math.Max(10, Math.Round(length * 0.6 / 10) * 10);
                notes.Add($"只给了 {N(length)}，另一边按 {N(wide)} 画（约 0.6 倍）");
            }
            else
            {
                // Num is tested on s after the hole was cut, so only digits outside the hole
                // clause count here.
                if (Has(s, Num))
                {
                    return null; // 只给了一个裸数字，不知道它是哪条边，交回助手去问
                }
                // This uses the original text because the block word may already sit inside a cut
                // fragment.
                var block = Has(text, "块|垫铁");
                (length, wide) = block ? (80, 50) : (200, 120);
                notes.Add($"未给尺寸，按 {N(length)}×{N(wide)} 画");
            }
            // Inserting at index 0 puts the size clause ahead of the hole clause.
            parts.Insert(0, "尺寸" + N(length) + "×" + N(wide));
        }
        s = Regex.Replace(s, Rough, "", Options, Limit);
        s = Regex.Replace(s, @"板子|(?<![腹钣底盖垫钢铁铝平安装连接支撑固定矩形])板(?![件子材厚])", "板件", Options, Limit);
        // 垫块/挡块/压块/支撑块：名称紧跟在块字之后，不能夹进"名称"这两个字。
        var blockWord = Regex.Match(s, @"(?:垫|挡|压|调整|定位|支撑)块|垫铁", Options, Limit);
        if (blockWord.Success)
        {
            // Only the first block word is rewritten; "垫块" becomes "板件，名称垫块".
            s = s[..blockWord.Index] + "板件，名称" + blockWord.Value + s[(blockWord.Index + blockWord.Length)..];
        }
        return new Completed(Joined(s, parts), notes);
    }

    /// <summary>带中心孔、法兰，孔位可能写在外径前面。</summary>
    public static Completed? Flange(string text)
    {
        if (text is not { Length: > 0 and <= 200 }
            || !Has(text, "法兰")
            || Has(text, "修改|改成|改为|已有|现有|三维|3D|装配|螺栓(?!孔)|螺母|垫片|密封|焊接|对焊|平焊|标准|轮毂|凸台|凸缘|颈"))
        {
            return null;
        }
        // Rough words are removed everywhere first so they can't sit between a keyword and its
        // number.
        var s = Regex.Replace(text, Rough, "", Options, Limit);
        var notes = new List<string>();
        var od = Cut(ref s, @"外径\s*(?:为|是)?\s*[ØΦφ⌀]?\s*(?<v>\d+(?:\.\d+)?)");
        var th = Cut(ref s, @"(?:厚度|厚)\s*(?:为|是)?\s*(?<v>\d+(?:\.\d+)?)");
        // An optional tolerance code such as H7 is captured and appended to the bore clause.
        var id = Cut(ref s, @"(?:内径|内孔|中心孔|中间孔|中间的孔|孔径)\s*(?:为|是)?\s*[ØΦφ⌀]?\s*(?<v>\d+(?:\.\d+)?)\s*(?<fit>[A-Za-z]{1,2}\d{1,2})?");
        var bolt = Cut(ref s, @"(?<n>\d+|[一二两三四六八])\s*(?:个|×|x|X)\s*(?:[ØΦφ⌀]\s*(?<d>\d+(?:\.\d+)?))?\s*(?:的)?(?:螺栓孔|通孔|光孔|孔)");
        var pcd = Cut(ref s, @"(?:均布于|均匀分布于|分布圆|孔中心圆|中心圆|节圆)\s*(?:直径)?\s*(?:为|是)?\s*[ØΦφ⌀]?\s*(?<v>\d+(?:\.\d+)?)");
        var mat = Cut(ref s, @"(?:材料|材质)\s*(?:为|是|：|:)?\s*(?<v>[A-Za-z]+\d*[A-Za-z0-9\-]*)");
        var num = Cut(ref s, @"(?:图号|图样代号|代号)\s*(?:为|是|：|:)?\s*(?<v>[A-Za-z0-9][A-Za-z0-9\-_.]*)");
        // After stripping filler words and punctuation, any leftover character means part of the
        // request went unparsed.
        if (Regex.Replace(s, @"请|帮我|帮忙|画出|绘制|画|设计|做|一个|一块|一只|个|的|和|带|有|法兰盘?|零件图?|[\s，,；;。.、：:()（）！!]", "", Options, Limit).Length > 0)
        {
            return null; // 余下还有没听懂的词，不揣测
        }
        var d1 = od is not null ? V(od.Groups["v"]) : 160;
        if (od is null) notes.Add("未给外径，按 Ø160 画");
        // The default bore is 0.375 of the OD, rounded to fives: OD 160 gives 60.
        var d2 = id is not null ? V(id.Groups["v"]) : Math.Round(d1 * 0.375 / 5) * 5;
        if (id is null) notes.Add("未给内孔，按 Ø" + N(d2) + " 画（约外径的 0.375）");
        if (d2 >= d1 - 10) return null;
        // OD 160 gives round(17.6) = 18; small flanges never go below 12.
        var t = th is not null ? V(th.Groups["v"]) : Math.Max(12, Math.Round(d1 * 0.11));
        if (th is null) notes.Add("未给厚度，按 " + N(t) + " 画（约外径的 0.11）");
        var clauses = new List<string> { "法兰：凸缘Ø" + N(d1) + "×" + N(t), "内孔Ø" + N(d2) + (id is not null && id.Groups["fit"].Success ? id.Groups["fit"].Value : "") };
        var n = bolt is not null ? Count(bolt.Groups["n"].Value) ?? 0 : 4;
        if (n is < 2 or > 24) return null;
        if (bolt is null) notes.Add("未给螺栓孔，按 4 个均布画");
        // The default bolt-hole size steps with OD: 11 up to 100, 14 up to 200, and 18 above that.
        var bd = bolt is not null && bolt.Groups["d"].Success ? V(bolt.Groups["d"]) : (d1 <= 100 ? 11 : d1 <= 200 ? 14 : 18);
        if (bolt is null || !bolt.Groups["d"].Success)
        {
            notes.Add("螺栓孔径未给，按 Ø" + N(bd) + " 画（GB/T 5277 中等装配）");
        }
        // These bounds on the bolt-circle diameter leave 3 mm of radial wall to both the bore and
        // the rim. For OD 160, bore 60 and Ø14 holes, the range is 80 to 140.
        var lo = d2 + bd + 6;
        var hi = d1 - bd - 6;
        if (lo > hi + 1e-9)
        {
            // This is the largest hole for which lo equals hi. OD 60 with bore 40 gives 4, which
            // is below 5, so the request is rejected.
            var maxBd = Math.Floor((d1 - d2 - 12) / 2);
            if (maxBd < 5) return null;
            notes.Add($"Ø{N(bd)} 孔在内孔 Ø{N(d2)} 和外径 Ø{N(d1)} 之间放不下，孔径改为 Ø{N(maxBd)}");
            bd = maxBd;
            lo = d2 + bd + 6;
            hi = d1 - bd - 6;
        }
        // The default circle is the range midpoint rounded to fives, (80+140)/2 = 110. If that
        // rounding leaves the range, the plain midpoint is used.
        var defaultPcd = Math.Round((lo + hi) / 2 / 5) * 5;
        if (defaultPcd < lo - 1e-9 || defaultPcd > hi + 1e-9)
        {
            defaultPcd = Math.Round((lo + hi) / 2);
        }
        double pitchCircle;
        if (pcd is not null)
        {
            pitchCircle = V(pcd.Groups["v"]);
            if (pitchCircle < lo - 1e-9 || pitchCircle > hi + 1e-9)
            {
                notes.Add($"分布圆 Ø{N(pitchCircle)} 上的 Ø{N(bd)} 孔{(pitchCircle > hi ? "超出外径 Ø" + N(d1) : "碰到内孔 Ø" + N(d2))}，放不下，分布圆改为 Ø{N(defaultPcd)}");
                pitchCircle = defaultPcd;
            }
        }
        else
        {
            pitchCircle = defaultPcd;
            notes.Add("分布圆未给，按 Ø" + N(pitchCircle) + " 画（内孔与外径之间居中）");
        }
        clauses.Add($"{n}×Ø{N(bd)}孔均布于Ø{N(pitchCircle)}");
        if (num is not null) clauses.Add("图号" + num.Groups["v"].Value);
        if (mat is not null) clauses.Add("材料" + mat.Groups["v"].Value);
        // Clauses are joined with full-width commas, and the sentence ends with 。.
        return new Completed(string.Join("，", clauses) + "。", notes);
    }

    /// <summary>
    /// Formats up to three decimals with no trailing zeros, using the invariant culture.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static double V(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture);
    private static bool Has(string text, string pattern) => Regex.IsMatch(text, pattern, Options, Limit);

    /// <summary>
    /// Chinese numerals are read only for words the patterns can capture; digit strings are parsed
    /// as integers.
    /// </summary>
    private static int? Count(string word) => word switch
    {
        "一" => 1,
        "两" or "二" => 2,
        "三" => 3,
        "四" => 4,
        "六" => 6,
        "八" => 8,
        _ => int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null
    };

    /// <summary>把命中的片段抽掉（换成逗号，免得"孔距60"粘在别的词后头），返回命中。</summary>
    private static Match? Cut(ref string text, string pattern)
    {
        // Only the first match is used. It is replaced by a comma so that its neighbours don't
        // fuse into one token.
        var m = Regex.Match(text, pattern, Options, Limit);
        if (!m.Success) return null;
        text = text[..m.Index] + "，" + text[(m.Index + m.Length)..];
        return m;
    }

    private static string Joined(string text, IEnumerable<string> clauses)
    {
        // Leading and trailing separators are trimmed, and an empty remainder is dropped from the
        // join.
        var stripped = Regex.Replace(text, @"^[\s，,；;。、]+|[\s，,；;。、]+$", "", Options, Limit);
        return string.Join("，", new[] { stripped }.Concat(clauses).Where(c => c.Length > 0));
    }
}
