/*
 * Checks the assistant's plan for a turned part against what the user wrote, lays that part out on
 * a drawing sheet, and formats tolerance text. Each Problem method scans only user-role messages
 * with regular expressions and returns the first mismatch as a feedback string, or null when
 * nothing is missing. Layout validates the arguments, then tries scales, paper sizes and
 * orientations in order until the views fit inside the frame. It keeps clear of the technical
 * note, the general roughness symbol, the gear table, the parameter table and any accessory-part
 * row. ToleranceText and its wrappers produce either a fit code, a ± value or a stacked pair of
 * deviations.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 回转体零件图工具。
/// </summary>
public static partial class RevolveDrawingTools
{
    /// <summary>
    /// 助手复述的方案漏掉了用户明确要求的螺纹孔、沉孔、键槽、齿轮或腹板时反馈。
    /// 只看用户未否定的子句（「不要」「不带」「无需」等）。
    /// 方案已带设计草稿时只查孔。
    /// </summary>
    public static string? HoleRequestProblem(RevolveDrawingArguments p, IReadOnlyList<PlanningMessage> messages)
    {
        // Splits every user message into clauses at Chinese or ASCII commas, semicolons, full
        // stops and line breaks, drops each clause holding a negation word, and rejoins the rest
        // with a full-width semicolon; so "不要沉孔" is dropped and cannot trigger the counterbore
        // check below.
        var request = string.Join("；", messages
            .Where(m => m.Role == "user")
            .SelectMany(m => Regex.Split(m.Content, "[，,；;。\\r\\n]"))
            .Where(clause => !Regex.IsMatch(clause, "不要|不带|无需|不用|不需要|取消")));
        var options = RegexOptions.CultureInvariant;
        // Every later regex in this method gets a 100 ms limit; .NET throws
        // RegexMatchTimeoutException when a match runs past it.
        var timeout = TimeSpan.FromMilliseconds(100);
        var bc = p.BoltCircle;
        // Also fires when BoltCircle itself is null, because bc?.Counterbore is then null.
        if (Regex.IsMatch(request, "沉孔|沉头孔", options, timeout) && bc?.Counterbore is null)
        {
            return "用户要求沉孔，boltCircle须填counterbore（沉孔直径）和counterboreDepth（沉孔深）";
        }
        // Two alternatives share group d: the size comes first ("M8×1.25螺纹孔", up to 12 filler
        // characters that are neither separators nor M), or the hole word comes first ("螺孔M10", up
        // to 6 filler characters); "M6螺纹孔" gives d = 6.
        var metric = Regex.Match(request, "[Mm]\\s*(?<d>\\d+(?:\\.\\d+)?)(?:\\s*[×xX*]\\s*\\d+(?:\\.\\d+)?)?[^，,；;。M]{0,12}?(?:螺纹孔|螺孔)|(?:螺纹孔|螺孔)[^，,；;。]{0,6}?[Mm]\\s*(?<d>\\d+(?:\\.\\d+)?)", options, timeout);
        if (metric.Success && RevolveHoles.Thread(bc?.Thread) is null)
        {
            return $"用户要求M{metric.Groups["d"].Value}螺纹孔，boltCircle须填thread（如M{metric.Groups["d"].Value}）并让d等于公称直径";
        }
        // Compares the parsed thread's major diameter with the requested size, so a request for M8
        // against a plan thread of M10 is reported.
        if (metric.Success && RevolveHoles.Thread(bc?.Thread) is { } th && Math.Abs(th.Major - double.Parse(metric.Groups["d"].Value, CultureInfo.InvariantCulture)) > 1e-9)
        {
            return $"用户要求M{metric.Groups["d"].Value}螺纹孔，thread写成了{th.Text}";
        }
        // Looks at the matched text plus at most the next four characters for "深" followed by a
        // digit; for "M8螺纹孔深12" the tail "深12；" qualifies. Math.Min keeps the slice inside the
        // string.
        if (metric.Success && bc?.Depth is null
            && Regex.IsMatch(metric.Value + request[(metric.Index + metric.Length)..Math.Min(request.Length, metric.Index + metric.Length + 4)], "深\\s*\\d", options, timeout))
        {
            return "用户给了螺纹深度，boltCircle须填depth（螺纹深）";
        }
        // Once a design draft is present only the hole checks above apply, and everything below is
        // skipped.
        if (p.Design is not null)
        {
            return null;
        }
        // Unlike request, this joins the raw user text with no negation filtering, and the hub,
        // rim, module and tooth numbers are read from it.
        var all = string.Join("；", messages.Where(m => m.Role == "user").Select(m => m.Content));
        var hubLength = Regex.Match(all, "轮毂[^，,；;。]*?长\\s*(?<v>\\d+(?:\\.\\d+)?)", options, timeout);
        // Rim width is taken from "轮缘…宽" or from "齿宽" followed by a number.
        var rimWidth = Regex.Match(all, "(?:轮缘[^，,；;。]*?|齿)宽\\s*(?<v>\\d+(?:\\.\\d+)?)", options, timeout);
        if (hubLength.Success && rimWidth.Success)
        {
            var hub = double.Parse(hubLength.Groups["v"].Value, CultureInfo.InvariantCulture);
            var rim = double.Parse(rimWidth.Groups["v"].Value, CultureInfo.InvariantCulture);
            // Only when the hub is longer than the rim and the segment lengths do not already add
            // up to the hub length. Example: hub 40, rim 30 gives the suggestion 5 + 30 + 5.
            if (hub > rim + 1e-9 && Math.Abs(p.Segments.Sum(s => s.L) - hub) > 1e-6)
            {
                return $"轮毂长{N(hub)}比轮缘宽{N(rim)}长，轮毂与轮缘同轴居中，零件总长应为{N(hub)}：segments写成轮毂伸出段{N((hub - rim) / 2)}、轮缘段{N(rim)}、轮毂伸出段{N((hub - rim) / 2)}，环槽开在轮缘段两侧";
            }
        }
        // In the first alternative the filler excludes 和, 及, 与 and 、, so "内孔和外圆键槽" does not count
        // as a bore keyway.
        if (Regex.IsMatch(request, "内孔[^，,；;。和及与、]{0,12}键槽|孔[^，,；;。]{0,8}带键槽|毂槽|轮毂[^，,；;。]{0,8}键槽", options, timeout) && p.BoreKeyway is null)
        {
            return "用户要求内孔（轮毂）键槽：写boreKeyway（槽宽w、毂槽深t2；未给尺寸写boreKeyway:{}，由程序按GB/T 1095取值），不要写成外圆keyways";
        }
        // Accepts forms such as "模数2", "模数 m=2" or "模数为2.5"; the tooth pattern below takes only
        // whole numbers.
        var moduleWord = Regex.Match(all, "模数\\s*(?:m\\s*)?[=:：为是]?\\s*(?<v>\\d+(?:\\.\\d+)?)", options, timeout);
        var teethWord = Regex.Match(all, "齿数\\s*(?:z\\s*)?[=:：为是]?\\s*(?<v>\\d+)", options, timeout);
        // Either value alone is enough to require a gear block.
        if ((moduleWord.Success || teethWord.Success) && p.Gear is null)
        {
            return "用户给了齿轮参数：写gear:{module:模数,teeth:齿数}，压力角未给按20，齿顶圆=模数×(齿数+2)作为最大外径";
        }
        // Module must equal the requested value within 1e-9, and the tooth count below must match
        // exactly.
        if (moduleWord.Success && p.Gear is { } gm && Math.Abs(gm.Module - double.Parse(moduleWord.Groups["v"].Value, CultureInfo.InvariantCulture)) > 1e-9)
        {
            return "齿轮模数应为" + moduleWord.Groups["v"].Value;
        }
        if (teethWord.Success && p.Gear is { } gt && gt.Teeth != int.Parse(teethWord.Groups["v"].Value, CultureInfo.InvariantCulture))
        {
            return "齿轮齿数应为" + teethWord.Groups["v"].Value;
        }
        // Fires when recesses is null or empty.
        if (Regex.IsMatch(request, "腹板", options, timeout) && (p.Recesses is not { Length: > 0 }))
        {
            return "用户描述了腹板：轮缘写成一段，腹板两侧的环形凹槽写recesses（inner轮毂外径、outer轮缘内径、depth槽深），不要把腹板单独写成一段";
        }
        // Checks run in a fixed order and the first failure wins, so the caller sees one problem
        // at a time.
        return null;
    }

    /// <summary>
    /// 助手复述的方案漏掉了用户提到的表面粗糙度、公差带代号、几何公差或基准时反馈。
    /// </summary>
    public static string? SurfaceProblem(RevolveDrawingArguments p, IReadOnlyList<PlanningMessage> messages)
    {
        // Nothing is filtered here: every user message is joined with line breaks.
        var request = string.Join("\n", messages.Where(m => m.Role == "user").Select(m => m.Content));
        var timeout = TimeSpan.FromMilliseconds(100);
        // Collects outer and bore roughness from every segment plus the top-level value, all
        // passed through RoughnessSymbol.Normalize, so mentions and plan values are compared in
        // the same form; values it maps to null are dropped.
        var roughness = p.Segments
            .SelectMany(seg => new[] { seg.Ra, seg.BoreRa })
            .Append(p.Roughness)
            .Select(RoughnessSymbol.Normalize)
            .Where(v => v is not null)
            .ToHashSet();
        // Finds Ra or Rz followed by a number in any letter case, such as "ra 1.6".
        foreach (Match mention in Regex.Matches(request, "(?:Ra|Rz)\\s*\\d+(?:\\.\\d+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, timeout))
        {
            var value = RoughnessSymbol.Normalize(mention.Value);
            if (value is not null && !roughness.Contains(value))
            {
                return "助手方案遗漏表面粗糙度 " + value + "，请写进对应段的ra/boreRa或顶层roughness";
            }
        }
        // Matches a diameter sign, a number and a one- or two-letter, one- or two-digit fit, such
        // as "Ø30k6" giving d = 30 and fit k6. The lookahead rejects "Ø20x25", and the trailing
        // lookahead stops a fit that ends inside a longer number.
        foreach (Match mention in Regex.Matches(request, "[ØΦφ⌀]\\s*(?<d>\\d+(?:\\.\\d+)?)\\s*(?<fit>(?![xX]\\d)[A-Za-z]{1,2}\\d{1,2})(?![\\d.])", RegexOptions.CultureInvariant, timeout))
        {
            var diameter = double.Parse(mention.Groups["d"].Value, CultureInfo.InvariantCulture);
            var fit = mention.Groups["fit"].Value;
            // A mention is covered when some segment has that outer diameter with the same Fit, or
            // that bore with the same BoreFit; fit text is compared case-sensitively.
            if (!p.Segments.Any(seg => Math.Abs(seg.D - diameter) < 1e-7 && seg.Fit == fit
                || Math.Abs(seg.Bore - diameter) < 1e-7 && seg.BoreFit == fit))
            {
                return $"助手方案遗漏 Ø{N(diameter)}{fit} 的公差，请写进直径为 {N(diameter)} 的段的fit（外圆）或boreFit（内孔）";
            }
        }
        // Specs that GeometricTolerance.Parse cannot read add nothing to the set, so a mention of
        // that kind is reported as missing.
        var kinds = (p.Geometric ?? [])
            .Select(g => GeometricTolerance.Parse(g.Spec, out _)?.Kind)
            .Where(k => k is not null)
            .ToHashSet();
        foreach (Match mention in GeometricTolerance.Mention.Matches(request))
        {
            var kind = GeometricTolerance.Find(mention.Value);
            if (kind is not null && !kinds.Contains(kind.Id))
            {
                return "助手方案遗漏几何公差“" + kind.Name + "”，请写进geometric";
            }
        }
        // Datum letters given in the plan; duplicates collapse in the set.
        var letters = (p.Datums ?? []).Select(datum => datum.Letter).ToHashSet();
        // Matches "基准A" or a pair such as "基准A-B" with a hyphen, em dash or en dash; the final
        // lookahead makes "基准AB" match nothing.
        foreach (Match mention in Regex.Matches(request, "基准\\s*(?<a>[A-Z])(?:\\s*[-—–]\\s*(?<b>[A-Z]))?(?![A-Za-z])", RegexOptions.CultureInvariant, timeout))
        {
            // Group b is empty when no pair was written; the length filter skips it.
            foreach (var letter in new[] { mention.Groups["a"].Value, mention.Groups["b"].Value }.Where(l => l.Length == 1))
            {
                if (!letters.Contains(letter))
                {
                    return "助手方案遗漏基准 " + letter + "，请写进datums";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// 助手复述的方案漏掉了用户明确要求的标准件时反馈。
    /// </summary>
    public static string? SheetListProblem(RevolveDrawingArguments p, IReadOnlyList<PlanningMessage> messages)
    {
        // Same clause filtering as HoleRequestProblem, with a different negation list that adds
        // "不画" and "不加".
        var request = string.Join("；", messages
            .Where(message => message.Role == "user")
            .SelectMany(message => Regex.Split(message.Content, "[，,；;。\\r\\n]"))
            .Where(clause => !Regex.IsMatch(clause, "不要|不画|无需|不用|不需要|不加|取消")));
        // Any accessory word left after filtering requires a non-empty parts list.
        if (Regex.IsMatch(request, "配件|配套|附带|随附|另附") && p.Parts is not { Length: > 0 })
        {
            return "用户要求配件示意，parts须按本轮可选标准件ID填写";
        }
        return null;
    }

    /// <summary>
    /// Reports a requested axial section or keyway cross-section that the plan's views leave out,
    /// using the same clause filtering with a shorter negation list.
    /// </summary>
    public static string? ViewRequestProblem(RevolveDrawingArguments p, IReadOnlyList<PlanningMessage> messages)
    {
        var request = string.Join("；", messages
            .Where(message => message.Role == "user")
            .SelectMany(message => Regex.Split(message.Content, "[，,；;。\\r\\n]"))
            .Where(clause => !Regex.IsMatch(clause, "不要|不画|无需|不用")));
        // Whether the plan counts as a section is decided by RevolveViews.IsSection.
        if (Regex.IsMatch(request, "轴向剖视|全剖视|纵向剖视") && !RevolveViews.IsSection(p))
        {
            return "用户要求轴向剖视，views.axial应为section，不能降为外形视图";
        }
        // The keyway word and the section word may come in either order, at most six characters
        // apart; a null Views also counts as missing.
        if (Regex.IsMatch(request, "键槽.{0,6}(?:断面|横截面)|(?:断面|横截面).{0,6}键槽")
            && p.Views?.CrossSection is null)
        {
            return "用户要求键槽断面，须提供槽内断面位置、观察方向和代号";
        }
        return null;
    }

    /// <summary>
    /// Uses a single deburring line when Tech is null, and adds the default chamfer note unless the
    /// requirements are marked exact. Duplicates are removed before numbering, and each numbered
    /// line is cut into 35-character pieces; only the first piece carries the number.
    /// </summary>
    private static string[] TechnicalLines(RevolveDrawingArguments p)
        => (p.Tech ?? ["锐边去毛刺"])
            .Concat(RevolveEdges.DefaultChamferNote(p) is { } edgeNote && !p.ExactTechnicalRequirements
                ? new[] { edgeNote }
                : [])
            .Distinct()
            .SelectMany((line, i) => Wrap($"{i + 1}. {line}", 35)).ToArray();

    /// <summary>
    /// Six units per wrapped line plus one extra line and a 6 margin, and one more row when exact
    /// requirements carry a chamfer; two wrapped lines give (2 + 1) × 6 + 6 = 24.
    /// </summary>
    private static double TechnicalHeight(RevolveDrawingArguments p)
        => (TechnicalLines(p).Length + 1) * 6 + 6
            + (p.ExactTechnicalRequirements && p.Chamfer > 0 ? 6 : 0);

    private static double TechnicalWidth(RevolveDrawingArguments p)
        => TechnicalNoteLayout.EstimateWidth(TechnicalLines(p));

    /// <summary>
    /// Cuts by character count with no word breaks; an empty string yields nothing, 80 characters
    /// with n = 35 give 35, 35 and 10, and n must be positive for the loop to advance.
    /// </summary>
    private static IEnumerable<string> Wrap(string s, int n)
    {
        for (var i = 0; i < s.Length; i += n)
        {
            yield return s[i..(i + Math.Min(n, s.Length - i))];
        }
    }

    public static RevolveLayout Layout(RevolveDrawingArguments p)
    {
        // Invalid arguments stop here with the validation message in an ArgumentException.
        ToolArgumentValidation check = Validate(p);
        if (!check.Valid)
        {
            throw new ArgumentException(check.Message);
        }
        // Views are resolved once, so every trial build below uses the same resolved arguments.
        p = RevolveViews.Resolve(p);
        if (!p.Frame)
        {
            // Without a frame no fitting is done: scale defaults to 1 and the origin to the zero
            // point.
            return Build(p, null, p.Scale ?? 1.0, p.Origin ?? default);
        }

        // 没给比例时，按不带图框的视图外廓求候选比例。
        double[] candidates = p.Scale is { } s ? ([s]) : DrawingScale.Auto(ps =>
        {
            // The trial build's extent is divided by the trial scale, so DrawingScale.Auto works
            // with the size as it would appear on paper.
            var b = Build(p, null, ps, default).Bounds;
            return ((b.Right - b.Left) / ps, (b.Top - b.Bottom) / ps);
        });
        (FrameOptions Options, double Scale, CadPoint Center, RevolveGearTable? Gears)? fallback = null;
        // Scales form the outer loop, so an earlier candidate scale on a larger sheet beats a
        // later scale on a smaller one.
        foreach (var scale in candidates)
        {
            // 没给比例时只试到 A2，比例已定时试到 A0。
            foreach (var paper in p.Paper is { } pin ? new[] { pin } : p.Scale is null ? new[] { "A4", "A3", "A2" } : new[] { "A4", "A3", "A2", "A1", "A0" })
            {
                // A pinned orientation is the only one tried; otherwise
                // FrameTools.AutoOrientations chooses them for the paper.
                foreach (var orientation in p.Orientation is { } forcedOrientation
                    ? new[] { forcedOrientation }
                    : FrameTools.AutoOrientations(paper))
                {
                    var options = new FrameOptions(paper, orientation, scale, p.Origin ?? default);
                    FrameLayout fl = FrameTools.Layout(options);
                    PlateBounds ib = Build(p, null, scale, default).Bounds;
                    // The usable area is the frame's inner border inset 6 paper mm on each side,
                    // scaled to model units and shifted by the origin; with scale 2 and an inner
                    // left edge at 25, left is origin + 62.
                    double left = options.Origin.X + (fl.InnerFirst.X + 6) * scale;
                    double right = options.Origin.X + (fl.InnerOpposite.X - 6) * scale;
                    // The views must stay 4 paper mm above the area that ViewsFloor reserves for
                    // the technical note.
                    double floor = TechnicalNoteLayout.ViewsFloor(options, scale,
                        TechnicalHeight(p), 0, TechnicalWidth(p))
                        + 4 * scale;
                    double top = options.Origin.Y + (fl.InnerOpposite.Y - 6) * scale;
                    // 通用粗糙度符号和齿轮参数表与视图留 4 mm 间隙：视图放不到它下方而能放在它左侧时收窄右边界，否则压低上边界。
                    var roughness = GeneralRoughness(p, options);
                    if (roughness is not null)
                    {
                        double notesBottom = roughness.Box.Bottom - 4 * scale;
                        double notesLeft = roughness.Box.Left - 4 * scale;
                        // The right edge is narrowed only when the views are too tall to sit below
                        // the symbol, fit the full height, and fit in the width left of the
                        // symbol; in every other case the top is lowered instead.
                        if (ib.Top - ib.Bottom > Math.Min(top, notesBottom) - floor
                            && ib.Top - ib.Bottom <= top - floor
                            && ib.Right - ib.Left <= notesLeft - left)
                        {
                            right = notesLeft;
                        }
                        else
                        {
                            top = Math.Min(top, notesBottom);
                        }
                    }
                    // The gear table is placed against the right and top already adjusted for the
                    // roughness symbol, then cleared by the same rule.
                    var gears = RevolveGears.Table(p, right, top, scale);
                    if (gears is not null)
                    {
                        double gearBottom = gears.Box.Bottom - 4 * scale;
                        double gearLeft = gears.Box.Left - 4 * scale;
                        if (ib.Top - ib.Bottom > Math.Min(top, gearBottom) - floor
                            && ib.Top - ib.Bottom <= top - floor
                            && ib.Right - ib.Left <= gearLeft - left)
                        {
                            right = gearLeft;
                        }
                        else
                        {
                            top = Math.Min(top, gearBottom);
                        }
                    }
                    // 参数表的上缘参与避让：简图下缘抬到表格上方 4 mm。
                    var table = TableBox(p, options);
                    if (table is not null)
                    {
                        floor = Math.Max(floor, table.Top + 4 * scale);
                    }
                    // The views fit when the remaining width and height are at least their extent.
                    if (right - left >= ib.Right - ib.Left
                        && top - floor >= ib.Top - ib.Bottom)
                    {
                        // Offset that centres the bounds in the free box: with left 0, right 100
                        // and bounds 10..50, x = (0 + 100 − 10 − 50) / 2 = 20, moving the views to
                        // 30..70.
                        var contentCenter = new CadPoint((left + right - ib.Left - ib.Right) / 2,
                            (floor + top - ib.Bottom - ib.Top) / 2);
                        LayoutBox noteBox = TechnicalBox(p, options, scale);
                        // Only the first combination that fits is kept, for use if no later one
                        // can also clear the keep-outs or place the parts.
                        fallback ??= (options, scale, contentCenter, gears);
                        // With no accessory parts, ClearOfKeepOuts may shift the centred views;
                        // when it finds no position, the next orientation, paper or scale is
                        // tried.
                        if (p.Parts is not { Length: > 0 })
                        {
                            var framed = CompositeLayout.ClearOfKeepOuts(options,
                                new LayoutBox(ib.Left + contentCenter.X, ib.Bottom + contentCenter.Y,
                                    ib.Right + contentCenter.X, ib.Top + contentCenter.Y),
                                contentCenter, floor, right);
                            if (framed is { } settled)
                            {
                                return Build(p, options, scale, settled) with
                                {
                                    TechnicalBox = noteBox,
                                    TableBox = table,
                                    GearTable = gears
                                };
                            }
                            continue;
                        }
                        // 配件示意和视图一起做可行性装箱：不离开图幅内容区，也不压着说明和表格。
                        var layout = CompositeLayout.For(options);
                        var partDims = PlateDrawingTools.PartEstimate(p.Parts!);
                        if (roughness is not null)
                        {
                            layout = layout with
                            {
                                Avoid = layout.Avoid.Append(roughness.Box).ToArray()
                            };
                        }
                        // The parts row must avoid the frame's keep-outs, the roughness symbol,
                        // the note, the parameter table and the gear table.
                        LayoutBox[] partKeeps = layout.Avoid.Append(noteBox)
                            .Concat(table is null ? [] : [table])
                            .Concat(gears is null ? [] : [gears.Box]).ToArray();
                        var partRequest = p.Parts!.Select(i => new PartRowItem(i.Id, i.Count)).ToArray();
                        // View positions are tried in this order: top-left corner, just below the
                        // second keep-out box with a 6 mm gap, centred, then left-aligned at
                        // centre height.
                        var centers = new List<CadPoint> { new CadPoint(left - ib.Left, top - ib.Top) };
                        if (layout.Avoid.Length > 1)
                        {
                            centers.Add(new CadPoint(left - ib.Left,
                                Math.Min(top, layout.Avoid[1].Bottom - 6 * scale) - ib.Top));
                        }
                        centers.Add(contentCenter);
                        centers.Add(new CadPoint(left - ib.Left, contentCenter.Y));
                        foreach (var center in centers)
                        {
                            LayoutBox probe = new(ib.Left + center.X, ib.Bottom + center.Y,
                                ib.Right + center.X, ib.Top + center.Y);
                            // A view position outside the content region or overlapping a keep-out
                            // is skipped before any row is attempted.
                            if (!layout.Region.Contains(probe) || partKeeps.Any(probe.Overlaps))
                            {
                                continue;
                            }
                            // For each view position the row is tried to the right first, then
                            // below, with the views themselves added as a keep-out.
                            foreach (var placement in new[] { "right", "below" })
                            {
                                var partPlan = new PartRowArguments(partRequest, layout.Region, probe, placement,
                                    10 * scale, 8 * scale, partKeeps.Append(probe).ToArray());
                                if (CompositeLayout.PlaceRow(partDims, partPlan) is null)
                                {
                                    continue;
                                }
                                // The first placement that PlaceRow accepts ends the search, and
                                // PartsRelation records which side was used.
                                return Build(p, options, scale, center) with
                                {
                                    PartsRelation = placement,
                                    TechnicalBox = noteBox,
                                    TableBox = table,
                                    GearTable = gears
                                };
                            }
                        }
                    }
                }
            }
        }
        // Reached when something fitted but clearance or part placement never succeeded; the
        // drawing uses that first fit and adds a note to adjust it by hand.
        if (fallback is { } chosen)
        {
            return Build(p, chosen.Options, chosen.Scale, chosen.Center) with
            {
                TechnicalBox = TechnicalBox(p, chosen.Options, chosen.Scale),
                TableBox = TableBox(p, chosen.Options),
                GearTable = chosen.Gears,
                Notes = new[]
                {
                    p.Parts is { Length: > 0 }
                        ? "图幅偏紧，配件示意可能和其它内容挨得较近，可按需挪动或加大图幅。"
                        : "视图离左上角代号栏较近，可按需挪动。"
                }
            };
        }
        // Nothing fitted: the last candidate scale is used on the pinned paper or A0, in the
        // pinned orientation or landscape, with the views centred in the same inner box, without
        // the roughness, gear-table or parameter-table adjustments, and a note saying they
        // overflow.
        double finalScale = candidates[^1];
        string finalPaper = p.Paper ?? "A0", finalOrientation = p.Orientation ?? "landscape";
        var finalOptions = new FrameOptions(finalPaper, finalOrientation, finalScale, p.Origin ?? default);
        FrameLayout finalFrame = FrameTools.Layout(finalOptions);
        PlateBounds finalBounds = Build(p, null, finalScale, default).Bounds;
        double finalLeft = finalOptions.Origin.X + (finalFrame.InnerFirst.X + 6) * finalScale;
        double finalRight = finalOptions.Origin.X + (finalFrame.InnerOpposite.X - 6) * finalScale;
        double finalFloor = TechnicalNoteLayout.ViewsFloor(finalOptions, finalScale,
            TechnicalHeight(p), 0, TechnicalWidth(p))
            + 4 * finalScale;
        double finalTop = finalOptions.Origin.Y + (finalFrame.InnerOpposite.Y - 6) * finalScale;
        var finalCenter = new CadPoint((finalLeft + finalRight - finalBounds.Left - finalBounds.Right) / 2,
            (finalFloor + finalTop - finalBounds.Bottom - finalBounds.Top) / 2);
        return Build(p, finalOptions, finalScale, finalCenter) with
        {
            TechnicalBox = TechnicalBox(p, finalOptions, finalScale),
            TableBox = TableBox(p, finalOptions),
            Notes = new[] { $"按{finalOptions.Paper}、{DrawingScale.Text(finalScale)}出图时视图超出图框，已照常画出，可调整比例或图幅。" }
        };
    }

    // ------------------------------------------------------------------
    // 公差文本
    // ------------------------------------------------------------------

    /// <summary>
    /// 尺寸标注的公差部分：公差带代号原样给出；上下偏差对称时写成 ±，否则写成上下堆叠的偏差。
    /// </summary>
    public static string ToleranceText(string? fit, double? upper, double? lower)
    {
        // Formats one deviation with an explicit plus sign, zero as "0" and up to four decimals:
        // 0.021 gives "+0.021", −0.013 gives "-0.013".
        static string D(double v) => v == 0 ? "0" : (v > 0 ? "+" : "") + v.ToString("0.####", CultureInfo.InvariantCulture);
        // A fit code takes precedence over any deviations and is returned unchanged.
        if (fit is not null)
        {
            return fit;
        }
        // Symmetric deviations use the %%p code for ±, so 0.02 and −0.02 give "%%p0.02". Otherwise
        // a stacked MText fraction at 0.7 height is produced, so 0.025 and 0 give
        // "{\H0.7x;\S+0.025^0;}".
        if (upper is { } up && lower is { } lo)
        {
            return up == -lo
                ? "%%p" + up.ToString("0.####", CultureInfo.InvariantCulture)
                : $"{{\\H0.7x;\\S{D(up)}^{D(lo)};}}";
        }
        // No fit and an incomplete pair of deviations give an empty string, meaning no tolerance
        // text.
        return "";
    }

    /// <summary>
    /// Outer diameter tolerance from the segment's own fit or deviations; BoreTolerance below does
    /// the same for the bore fields.
    /// </summary>
    public static string OuterTolerance(RevolveSegment seg) => ToleranceText(seg.Fit, seg.Upper, seg.Lower);

    public static string BoreTolerance(RevolveSegment seg) => ToleranceText(seg.BoreFit, seg.BoreUpper, seg.BoreLower);

    /// <summary>直径相同的各段常常共用同一个内孔公差；标注时取第一个给出的即可。</summary>
    private static string BoreTail(RevolveDrawingArguments p, double bore)
        => p.Segments.Where(s => s.Bore == bore).Select(BoreTolerance).FirstOrDefault(t => t != "") ?? "";

    // ------------------------------------------------------------------
    // 校验与换算
    // ------------------------------------------------------------------

    private static string? ToleranceProblem(string? fit, double? upper, double? lower, string what)
    {
        // A fit must be one or two letters then one or two digits, such as H7 or js6.
        if (fit is not null && !Regex.IsMatch(fit, "^[A-Za-z]{1,2}\\d{1,2}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
        {
            return what + "的公差带代号“" + fit + "”无效，应写成 k6、H7 这样的代号";
        }
        // A fit together with either deviation is rejected, so only one form can reach
        // ToleranceText.
        if (fit is not null && (upper is not null || lower is not null))
        {
            return what + "请只给公差带代号或上下偏差其中一种";
        }
        // One deviation given without the other is rejected.
        if ((upper is null) != (lower is null))
        {
            return what + "的上下偏差须成对给出";
        }
        // Deviations must be finite, with upper strictly above lower and neither beyond 5 mm in
        // size; 0.01 / −0.02 passes, 0 / 0 fails.
        if (upper is { } up && lower is { } lo && (!double.IsFinite(up) || !double.IsFinite(lo) || up <= lo || Math.Abs(up) > 5 || Math.Abs(lo) > 5))
        {
            return what + "的上偏差须大于下偏差，且绝对值不超过 5 mm";
        }
        return null;
    }

    /// <summary>
    /// Maps feature keys to readable names for messages; any other key is returned unchanged.
    /// </summary>
    private static string FeatureName(string feature) => feature switch
    {
        "outer" => "外圆表面",
        "axis" => "外圆轴线",
        "boreAxis" => "内孔轴线",
        "left" => "左端面",
        "right" => "右端面",
        _ => feature
    };
}
