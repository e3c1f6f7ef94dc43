/*
 * Audits a two-view drawing of a catalogued machine screw, and turns free request text into
 * catalogue families, candidate parts and user-facing problem messages. The audit derives every
 * expected segment, arc and circle from the part's dimensions. The axis is y = 0, the head top
 * sits at x = -k, and the end view is placed to the right of the shank tip. Each drawn entity can
 * satisfy only one requirement, and any entity left over fails the audit. Planning matches
 * standard codes first, falls back to head and drive words, then narrows by an M diameter × length
 * pair.
 */
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static class MachineScrewFeatureAudit
{
    private const string Outline = "1轮廓实线层";
    private const string Thin = "2细线层";
    private const string CenterLayer = "3中心线层";

    /// <summary>
    /// Returns a failed result at the first invalid dimension or missing feature, carrying the
    /// number of entities matched so far. The main view puts the bearing face at x = 0 for pan
    /// heads; countersunk heads end their cone at x = 0. Arcs and the end-view circle are consumed
    /// as they are derived, but straight lines are only queued in required and matched at the end.
    /// </summary>
    public static FeatureAuditResult Check(BuiltInMachineScrewPart part, IReadOnlyList<PlateObservedEdge> edges, IReadOnlyList<FeatureCircle> circles)
    {
        // Indexes into edges and circles already consumed by a match; the final completeness check
        // compares these set sizes with the input counts.
        var usedEdges = new HashSet<int>();
        var usedCircles = new HashSet<int>();
        var count = 0;
        var name = part.StandardCode + " " + part.Specification;
        var pan = part.Head == MachineScrewHead.Pan;
        var slot = part.Drive == MachineScrewDrive.Slot;
        var diameter = part.Diameter;
        var pitch = part.Pitch;
        var length = part.Length;
        var headHeight = part.HeadHeight;
        var headDiameter = part.HeadDiameter;
        if (diameter <= 0 || pitch <= 0 || length <= 0 || headHeight <= 0 ||
            !(headDiameter > diameter))
        {
            return F("源尺寸d/P/l/dk/k关系无效");
        }

        // Minor radius is d/2 − 5/8·H with H = √3/2·P; for d = 4, P = 0.7 that is H ≈ 0.606, minor
        // ≈ 1.621 and chamfer ≈ 0.379, drawn at 45° so its axial and radial sizes match.
        var sharpHeight = Math.Sqrt(3) / 2 * pitch;
        var minor = diameter / 2 - (5.0 / 8.0) * sharpHeight;
        var major = diameter / 2;
        var chamfer = major - minor;
        // Countersunk nominal length includes the head, so the tip sits at l − k; pan head length
        // is measured from the bearing face at x = 0.
        var threadEnd = pan ? length : length - headHeight;
        // Short screws up to FullThreadMaxLength are threaded to within ThreadAllowance of the
        // bearing face; longer ones keep ThreadLengthMin of thread back from the tip.
        var threadStart = length <= part.FullThreadMaxLength
            ? part.ThreadAllowance : threadEnd - part.ThreadLengthMin;
        if (minor <= 0 || threadEnd <= chamfer || threadStart <= 0 ||
            threadStart >= threadEnd - chamfer)
        {
            return F("螺纹长度b或末端a与公称长度不协调");
        }

        var headR = headDiameter / 2;
        var head = -headHeight;
        var slotHalf = part.SlotWidth / 2;
        var required = new List<(CadPoint A, CadPoint B, string Layer, string Feature)>();
        // Upper and lower halves are mirror images, so each contour line is queued once with y and
        // once with −y.
        foreach (var (y, side) in new[] { (1.0, "上"), (-1.0, "下") })
        {
            Required(0, y * major, threadEnd - chamfer, y * major,
                $"螺杆{side}侧大径Ø{diameter:0.###}轮廓线");
            Required(threadEnd - chamfer, y * major, threadEnd, y * minor, $"螺纹末端{side}侧45°倒角");
            Required(threadStart, y * minor, threadEnd, y * minor, $"{side}侧螺纹小径细实线", Thin);
        }
        Required(threadEnd, minor, threadEnd, -minor, "螺杆末端面");
        Required(threadStart, major, threadStart, -major, "螺纹终止线");

        if (pan)
        {
            // Bearing-face segments run from the head radius down to the shank radius, so the part
            // under the head is not drawn.
            foreach (var sign in new[] { 1.0, -1.0 })
            {
                Required(0, sign * headR, 0, sign * major, "盘头支承面");
            }

            if (!slot)
            {
                if (part.HeadRadius <= headR)
                {
                    return F("球面头顶半径rf不大于头半径");
                }

                // The spherical top's centre lies on the axis, rf to the right of the head top, so
                // the sphere touches the top at x = −k.
                var center = new CadPoint(head + part.HeadRadius, 0);
                // x is where the sphere meets the head cylinder of radius dk/2; it must stay left
                // of the bearing face or the cylinder would have no length.
                var x = center.X - Math.Sqrt(part.HeadRadius * part.HeadRadius - headR * headR);
                if (x >= 0)
                {
                    return F("球面头顶与支承面不相容");
                }

                foreach (var sign in new[] { 1.0, -1.0 })
                {
                    Required(x, sign * headR, 0, sign * headR, $"盘头圆柱面Ø{headDiameter:0.###}");
                }

                // The arc spans ±asin(dk/2 / rf) about the axis, so its sweep is twice that angle.
                var sweep = Math.Asin(headR / part.HeadRadius);
                // Arc needs start and end in the given order, unlike Line, which accepts either
                // direction.
                if (!Arc(center, part.HeadRadius, new(x, headR), new(x, -headR), 2 * sweep))
                {
                    return F($"盘头球面rf{part.HeadRadius:0.###}");
                }
            }
            else
            {
                if (part.HeadRadius <= 0 || part.HeadRadius >= headHeight)
                {
                    return F("顶边圆角rf无效");
                }

                var slope = BuiltInMachineScrews.PanSlotSideTaperDegrees * Math.PI / 180;
                var tangent = (-Math.Cos(slope), -Math.Sin(slope));
                var normal = (Math.Sin(slope), -Math.Cos(slope));
                // d is the distance from the bearing corner (0, dk/2) along the 5° side line. It
                // is chosen so that stepping rf along the inward normal lands the fillet centre
                // exactly at x = −k + rf, which the following check confirms.
                var d = (headHeight - part.HeadRadius + part.HeadRadius * Math.Sin(slope)) /
                    Math.Cos(slope);
                var lower = new CadPoint(d * tangent.Item1, headR + d * tangent.Item2);
                var upper = new CadPoint(
                    lower.X + part.HeadRadius * normal.Item1,
                    lower.Y + part.HeadRadius * normal.Item2);
                // The fillet centre's y is where the flat top begins, so it must lie outside the
                // slot half-width; the side line must also end before the bearing face.
                if (Math.Abs(upper.X - (head + part.HeadRadius)) > 1e-9 ||
                    upper.Y <= slotHalf || lower.X >= 0 || part.SlotDepth >= headHeight)
                {
                    return F("开槽盘头rf圆角、斜度与槽宽不相容");
                }

                // The fillet runs from the side-line tangent point to the top-face tangent point,
                // turning through 90° − 5°.
                var upperCorner = new CadPoint(head, upper.Y);
                var sweep = Math.PI / 2 - slope;
                foreach (var sign in new[] { 1.0, -1.0 })
                {
                    Required(lower.X, sign * lower.Y, 0, sign * headR, $"盘头侧面{slope / Math.PI * 180:0}°斜度轮廓");
                    Required(head, sign * upper.Y, head, sign * slotHalf, "盘头平顶面");
                }
                if (!Arc(upper, part.HeadRadius, lower, upperCorner, sweep))
                {
                    return F($"上侧顶边圆角rf{part.HeadRadius:0.###}");
                }

                // The lower fillet is the mirror of the upper one with its endpoints swapped, so
                // both are expected to be drawn in the same rotational sense.
                if (!Arc(new CadPoint(upper.X, -upper.Y), part.HeadRadius,
                    new CadPoint(head, -upper.Y), new CadPoint(lower.X, -lower.Y), sweep))
                {
                    return F($"下侧顶边圆角rf{part.HeadRadius:0.###}");
                }
            }
        }
        else
        {
            // A 90° cone advances axially as much as it widens, so it starts dk/2 − d/2 left of x
            // = 0; beyond −k it would pass the head top.
            var countersunkFace = -(headR - major);
            if (countersunkFace < head - 1e-9)
            {
                return F("实际头径dk超出90°沉头锥面范围");
            }

            // Any axial room left between the cone and the head top is drawn as a cylindrical band
            // of diameter dk.
            var hasCylinder = countersunkFace - head > 1e-9;
            foreach (var sign in new[] { 1.0, -1.0 })
            {
                Required(countersunkFace, sign * headR, 0, sign * major, "90°沉头锥面");
                if (hasCylinder)
                {
                    Required(head, sign * headR, countersunkFace, sign * headR,
                        $"沉头圆柱带Ø{headDiameter:0.###}");
                }
            }

            if (hasCylinder)
            {
                // When the slot reaches past the band boundary, that boundary line is interrupted
                // by the slot and expected as two pieces.
                if (slot && head + part.SlotDepth > countersunkFace + 1e-9)
                {
                    Required(countersunkFace, headR, countersunkFace, slotHalf, "沉头锥面与圆柱带分界线（上）");
                    Required(countersunkFace, -slotHalf, countersunkFace, -headR, "沉头锥面与圆柱带分界线（下）");
                }
                else
                {
                    Required(countersunkFace, headR, countersunkFace, -headR, "沉头锥面与圆柱带分界线");
                }
            }

            if (!slot)
            {
                Required(head, headR, head, -headR, "沉头头顶面");
            }
            else
            {
                foreach (var sign in new[] { 1.0, -1.0 })
                {
                    Required(head, sign * headR, head, sign * slotHalf, "沉头头顶面");
                }
            }
        }

        // Slot validation runs after the head geometry, so head failures are reported first.
        if (slot)
        {
            if (slotHalf <= 0 || part.SlotDepth <= 0 || part.SlotDepth >= headHeight || slotHalf >= major)
            {
                return F("槽宽n或槽深t无效");
            }

            foreach (var sign in new[] { 1.0, -1.0 })
            {
                Required(head, sign * slotHalf, head + part.SlotDepth, sign * slotHalf,
                    $"一字槽侧面（槽宽n{part.SlotWidth:0.###}）");
            }
            Required(head + part.SlotDepth, slotHalf, head + part.SlotDepth, -slotHalf,
                $"一字槽槽底（槽深t{part.SlotDepth:0.###}）");
        }

        // The end view is centred on the axis, 12 units plus the head radius beyond the shank tip.
        var endCentre = new CadPoint(threadEnd + headR + BuiltInMachineScrews.EndViewGap, 0);
        // Only the first unused full circle of head radius at that centre on the outline layer
        // counts; −1 means none.
        var endIndex = Enumerable.Range(0, circles.Count).FirstOrDefault(i => FullCircle(i), -1);
        if (endIndex < 0)
        {
            return F($"头部端视图外圆Ø{headDiameter:0.###}");
        }
        usedCircles.Add(endIndex);
        count++;

        if (slot)
        {
            // Slot edges in the end view run at 45°. Each midpoint is offset n/2 perpendicular to
            // the diagonal, and the half-length √(r² − (n/2)²) puts both ends on the head circle.
            var diagonalX = Math.Sqrt(0.5);
            var chord = Math.Sqrt(headR * headR - slotHalf * slotHalf);
            foreach (var sign in new[] { 1.0, -1.0 })
            {
                var mid = new CadPoint(endCentre.X - sign * slotHalf * diagonalX, sign * slotHalf * diagonalX);
                Required(mid.X - chord * diagonalX, mid.Y - chord * diagonalX,
                    mid.X + chord * diagonalX, mid.Y + chord * diagonalX, "端视图45°一字槽");
            }
        }
        else
        {
            // The cross symbol is two axis-parallel strokes of total length m through the end-view
            // centre.
            var reference = part.RecessSize / 2;
            if (reference <= 0 || reference >= headR)
            {
                return F("十字槽参考尺寸m无效");
            }

            Required(endCentre.X - reference, 0, endCentre.X + reference, 0,
                $"端视图十字槽符号（m{part.RecessSize:0.###}，横）");
            Required(endCentre.X, -reference, endCentre.X, reference,
                $"端视图十字槽符号（m{part.RecessSize:0.###}，竖）");
        }

        // Centrelines overhang the outline by dk/4, but never less than 1; dk = 8 gives a margin
        // of 2.
        var centrelineMargin = Math.Max(1.0, headDiameter / 4);
        Required(head - centrelineMargin, 0, threadEnd + centrelineMargin, 0,
            "主视图轴线中心线", CenterLayer);
        Required(endCentre.X - headR - centrelineMargin, 0,
            endCentre.X + headR + centrelineMargin, 0, "端视图水平中心线", CenterLayer);
        Required(endCentre.X, -headR - centrelineMargin, endCentre.X,
            headR + centrelineMargin, "端视图竖直中心线", CenterLayer);

        // Lines are matched in queue order, and each takes the first unused edge that fits, so the
        // reported failure is the first queued feature left unmatched.
        foreach (var item in required)
        {
            if (!Line(item.A, item.B, item.Layer))
            {
                return F(item.Feature);
            }
        }

        // Every drawn edge and circle must have been claimed, so extra or duplicate entities fail
        // even when all required features exist.
        if (usedEdges.Count != edges.Count || usedCircles.Count != circles.Count)
        {
            return F("存在未声明的轮廓、圆弧、圆或中心线实体");
        }

        return new FeatureAuditResult(true,
            $"{name}两视图通过实体核验：d{diameter:0.###}/P{pitch:0.###}/l{length:0.###}/dk{headDiameter:0.###}/k{headHeight:0.###}；" +
            (length <= part.FullThreadMaxLength ? "全螺纹" : $"螺纹长度b≥{part.ThreadLengthMin:0.###}") +
            (slot
                ? $"；一字槽n{part.SlotWidth:0.###}×t{part.SlotDepth:0.###}"
                : $"；十字槽以m{part.RecessSize:0.###}符号表示") +
            "；头下圆角省略。", count);

        // Reads count when called, so a failure reports how many entities had matched before it.
        FeatureAuditResult F(string item) => new(false, name + "两视图缺少或错误：" + item + "；本次事务未提交。", count);
        void Required(double x1, double y1, double x2, double y2, string feature, string layer = Outline) =>
            required.Add((new(x1, y1), new(x2, y2), layer, feature));
        // Edges with a centre are arcs and never satisfy a straight requirement.
        bool Line(CadPoint a, CadPoint b, string layer)
        {
            for (var i = 0; i < edges.Count; i++)
            {
                if (usedEdges.Contains(i) || edges[i].Center.HasValue || edges[i].Layer != layer)
                {
                    continue;
                }
                if ((Close(a, edges[i].Start) && Close(b, edges[i].End)) ||
                    (Close(a, edges[i].End) && Close(b, edges[i].Start)))
                {
                    usedEdges.Add(i); count++; return true;
                }
            }
            return false;
        }
        // An arc must match centre, radius, sweep and both endpoints within 1e-6, and it must be
        // on the outline layer.
        bool Arc(CadPoint c, double radius, CadPoint a, CadPoint b, double sweep)
        {
            for (var i = 0; i < edges.Count; i++)
            {
                if (!usedEdges.Contains(i) && edges[i].Center is { } found && edges[i].Layer == Outline &&
                    Close(found, c) && Math.Abs(edges[i].Radius - radius) < 1e-6 &&
                    Close(edges[i].Start, a) && Close(edges[i].End, b) &&
                    Math.Abs(edges[i].Sweep - sweep) < 1e-6)
                {
                    usedEdges.Add(i); count++; return true;
                }
            }
            return false;
        }
        bool FullCircle(int i) => circles[i].FullCircle && circles[i].Layer == Outline &&
            Close(circles[i].Center, endCentre) && Math.Abs(circles[i].Radius - headR) < 1e-6;
    }

    /// <summary>
    /// Per-axis tolerance of 1e-6 in drawing units, shared by all point comparisons.
    /// </summary>
    internal static bool Close(CadPoint a, CadPoint b) =>
        Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
}

public static class MachineScrewPlanning
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Group 1 is the standard number, which cannot be followed by a digit or dot, so 6789 or
    /// 819.12 do not match; group 2 is an optional four-digit edition suffix after an ASCII or
    /// full-width dash.
    /// </summary>
    private const string CodePattern = @"GB\s*[/／]?\s*T\s*(818|819\s*\.\s*1|67|68)(?![\d.])(?:\s*[-—－]\s*(\d{4}))?";
    /// <summary>
    /// The lookbehind excludes a head word preceded by 半, which names a different head form.
    /// </summary>
    private const string HeadWords = @"(?<!半)(?:盘头|沉头)";
    /// <summary>
    /// True for a head word followed by a screw word, a drive word followed by a head word, or any
    /// catalogued standard code.
    /// </summary>
    public static bool Recognizes(string text) =>
        Regex.IsMatch(text, HeadWords + @"\s*(?:螺钉|螺丝)|(?:十字槽|十字|开槽|一字槽|一字)\s*(?<!半)(?:盘头|沉头)|" + CodePattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
    /// <summary>
    /// Whitespace is removed first, so a spaced 819 . 1 still maps to its family; unknown numbers
    /// give null.
    /// </summary>
    private static string? CodeFamily(string code) => Regex.Replace(code, @"\s", "") switch
    {
        "818" => "pan-head-cross-screw-gb818",
        "819.1" => "countersunk-cross-screw-gb819-1",
        "67" => "pan-head-slotted-screw-gb67",
        "68" => "countersunk-slotted-screw-gb68",
        _ => null
    };
    /// <summary>
    /// A head or drive constraint applies only when exactly one of its two word groups appears;
    /// both or neither leaves that attribute open, so plain text yields all four families. Each
    /// family's first part stands for its head and drive.
    /// </summary>
    private static string[] WordFamilies(string text)
    {
        var pan = Regex.IsMatch(text, @"盘头", Options, Timeout);
        var countersunk = Regex.IsMatch(text, @"(?<!半)沉头", Options, Timeout);
        var cross = Regex.IsMatch(text, @"十字", Options, Timeout);
        var slot = Regex.IsMatch(text, @"开槽|一字", Options, Timeout);
        return BuiltInMachineScrews.Families
            .Select(f => (BuiltInMachineScrewPart)f.Parts[0])
            .Where(p => ((pan == countersunk) || (pan ? p.Head == MachineScrewHead.Pan : p.Head == MachineScrewHead.Countersunk)) &&
                ((cross == slot) || (cross ? p.Drive == MachineScrewDrive.CrossRecess : p.Drive == MachineScrewDrive.Slot)))
            .Select(p => p.FamilyId).ToArray();
    }
    /// <summary>
    /// Standard codes take priority; head and drive words are consulted only when no code is
    /// present.
    /// </summary>
    public static IReadOnlyList<string> Families(string text)
    {
        var codes = Regex.Matches(text, CodePattern, Options, Timeout).Cast<Match>()
            .Select(m => CodeFamily(m.Groups[1].Value)).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        return codes.Length > 0 ? codes : WordFamilies(text);
    }
    /// <summary>
    /// Takes M diameter × length pairs written with ×, x or *. A letter or digit just before M
    /// blocks a match, and a third dimension after the pair rejects it. Duplicates collapse, and
    /// parsing is culture-invariant.
    /// </summary>
    private static (double Diameter, double Length)[] Sizes(string text) =>
        Regex.Matches(text, @"(?<![A-Za-z0-9])M\s*(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)(?![\d.]|\s*[×x*]\s*\d)", Options, Timeout).Cast<Match>()
            .Select(m => (double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture))).Distinct().ToArray();
    /// <summary>
    /// Sizes are compared with exact double equality against catalogue values; with no size in the
    /// text, every part of the matched families is returned.
    /// </summary>
    public static IReadOnlyList<BuiltInPart> Candidates(string text)
    {
        var families = Families(text).ToHashSet(StringComparer.Ordinal);
        var sizes = Sizes(text);
        return BuiltInMachineScrews.Items.OfType<BuiltInMachineScrewPart>()
            .Where(p => families.Contains(p.FamilyId) && (sizes.Length == 0 || sizes.Any(s => s.Diameter == p.Diameter && s.Length == p.Length)))
            .Cast<BuiltInPart>().ToArray();
    }
    /// <summary>
    /// Checks run in a fixed order and the first failing rule's message is returned; null means the
    /// text is acceptable.
    /// </summary>
    public static string? Problem(string text, bool requireSize = false)
    {
        foreach (Match match in Regex.Matches(text,
            CodePattern, Options, Timeout))
        {
            if (match.Groups[2].Success && match.Groups[2].Value != "2016")
            {
                return "当前螺钉目录仅接入GB/T 818、819.1、67、68的2016版，不能用其它版本（" +
                    match.Value + "）替代。";
            }
        }
        if (Regex.IsMatch(text, @"GB\s*[/／]?\s*T\s*819\s*\.\s*[2-9]", Options, Timeout))
        {
            return "十字槽沉头螺钉目录只接入GB/T 819.1-2016（钢4.8级），不能代替GB/T 819的其它部分。";
        }
        var codeFamilies = Families(text);
        // Each code's family must be compatible with the head and drive words, which is always the
        // case when no such words appear.
        if (Regex.IsMatch(text, CodePattern, Options, Timeout) &&
            !codeFamilies.All(f => WordFamilies(text).Contains(f, StringComparer.Ordinal)))
        {
            return "标准号与螺钉头型或槽型描述不一致：GB/T 818为十字槽盘头、819.1为十字槽沉头、67为开槽盘头、68为开槽沉头；请确认后再插入。";
        }
        var sizes = Sizes(text);
        if (sizes.Length > 1)
        {
            return "一次只能插入一个明确的螺钉规格，请逐个指定M直径×公称长度。";
        }
        // Several families are tolerated only while no single size is given and none is required.
        if (codeFamilies.Count > 1 && (requireSize || sizes.Length == 1))
        {
            return "请明确螺钉型式：十字槽盘头（GB/T 818）、十字槽沉头（GB/T 819.1）、开槽盘头（GB/T 67）或开槽沉头（GB/T 68）；不同头型的尺寸不能互换。";
        }
        // An unknown size in a single family lists the catalogued lengths for the same diameter
        // instead of substituting a near size.
        if (codeFamilies.Count == 1)
        {
            var family = BuiltInMachineScrews.Family(codeFamilies[0]);
            foreach (var size in sizes)
            {
                if (!family.Parts.OfType<BuiltInMachineScrewPart>().Any(p =>
                    p.Diameter == size.Diameter && p.Length == size.Length))
                {
                    var options = string.Join("、", family.Parts.OfType<BuiltInMachineScrewPart>()
                        .Where(p => p.Diameter == size.Diameter)
                        .Select(p => p.Length.ToString("0.###",
                            System.Globalization.CultureInfo.InvariantCulture)));
                    return $"{family.StandardCode}目录中没有M{size.Diameter:0.###}×{size.Length:0.###}，不自动替换相近规格。" +
                        (options.Length > 0 ? $"M{size.Diameter:0.###}可选公称长度：{options}。" : "请从已录入的M1.6～M10规格中选择。");
                }
            }
        }
        // With requireSize, the request must contain exactly one size pair.
        return requireSize && sizes.Length != 1 ? "请明确螺钉的M直径和公称长度（例如M4×12）；沉头螺钉的公称长度含头部。" : null;
    }
    /// <summary>
    /// Appends the unique candidate's ID and specification, a shared multi-candidate guide, or
    /// nothing when no part matches.
    /// </summary>
    public static string Guide(string text)
    {
        var candidates = Candidates(text);
        return "螺钉严格按标准号（GB/T 818/819.1/67/68-2016）、头型、槽型和M直径×公称长度匹配源表规格，绘制主视图加头部端视图，不标尺寸；十字槽在端视图以m长度十字符号表示，开槽盘头按5°侧面斜度和rf顶边圆角绘制，头下圆角省略。" +
            (candidates.Count == 1 ? $"唯一可选ID：{candidates[0].Id}={BuiltInStandardParts.FindFamily(candidates[0].FamilyId).StandardCode} {candidates[0].Specification}。" :
                candidates.Count > 0 ? StandardPartPlanning.CandidateGuide(candidates) : "");
    }
}
