/*
 * Reads dimension requirements out of the user-role chat messages with regular expressions and
 * stores them in a dictionary keyed by path strings such as "segments[1].l", "keyways[0].from",
 * "boltCircle.pcd" or "holes.edgex". ReadRevolve and ReadPlate build an instance one message at a
 * time, tagging each value with that message's index so a later message replaces an earlier value
 * while a clash inside one message keeps the first value. Settle then reconciles related values,
 * adjusting or dropping some and recording a note for each. Conflict reports contradictions that
 * still block drawing, Problem compares a deserialized drawing plan against the given values,
 * Guide serializes them for the assistant, and Bind writes them into a JSON plan before drawing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// Instances come only from ReadRevolve or ReadPlate; the private fields are filled while messages
/// are read and during Settle, and the public members only read them afterwards.
/// </summary>
public sealed class ParametricDimensionIntent
{
    /// <summary>
    /// Path to given value; Set replaces an entry from an earlier message, and Settle or
    /// ReadPlateFeatures may remove entries entirely.
    /// </summary>
    private readonly Dictionary<string, GivenPartDimension> _given = new(StringComparer.Ordinal);
    /// <summary>
    /// Blocking messages keyed by path (or "keywayForm"); Conflict returns the first one, and a
    /// later message that sets the same path again removes it.
    /// </summary>
    private readonly Dictionary<string, string> _conflicts = new(StringComparer.Ordinal);
    /// <summary>
    /// Human-readable notes for every value Settle adjusted or Set pinned; duplicates of the same
    /// note text are not added twice.
    /// </summary>
    private readonly List<string> _notes = [];
    /// <summary>
    /// Optional minus, digits, optional fraction; no exponent, and ".5" is read only as "5", so
    /// every captured group parses through Read.
    /// </summary>
    private const string Number = @"-?\d+(?:\.\d+)?";
    /// <summary>
    /// Optional mm suffix, consumed so a list such as "20mm、30mm、50mm" stays a single match instead
    /// of stopping after the first unit.
    /// </summary>
    private const string Unit = @"(?:\s*(?:mm|毫米))?";
    /// <summary>
    /// Number of values in the last length list and diameter list; a list of 3 lengths sets the
    /// length count to 3. SegmentCount prefers the length count.
    /// </summary>
    private int? _lengthCount;
    private int? _diameterCount;
    private string? _keywayForm;
    /// <summary>
    /// Index of the message that set _keywayForm; starting at -1 ensures the first form ever read
    /// is never treated as a same-message clash.
    /// </summary>
    private int _keywayFormMessage = -1;
    /// <summary>
    /// Replaced whenever a message names any hole diameter, so only the latest such message's
    /// diameters are required of a plate plan.
    /// </summary>
    private double[] _plateRequiredDiameters = [];
    /// <summary>
    /// Once true it stays true, and every later ReadPlateFeatures call removes all holes.* values
    /// again.
    /// </summary>
    private bool _complexPlateHoles;

    public IReadOnlyList<string> Notes => _notes;
    public IReadOnlyCollection<GivenPartDimension> Given => _given.Values;
    /// <summary>
    /// Segments implied by the lists or by ReadSegmentClauses; null when the text gave neither.
    /// </summary>
    public int? SegmentCount => _lengthCount ?? _diameterCount;

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: recorded conflicts, length/diameter
    /// count mismatch, keyway position, axial holes, plate hole relation, then the length sum.
    /// </summary>
    public string? Conflict
    {
        get
        {
            if (_conflicts.Count > 0) return _conflicts.Values.First();
            if (_lengthCount is { } lengths && _diameterCount is { } diameters && lengths != diameters)
                return "给定段长与段径的数量不一致，请确认各段对应关系；尚未绘图。";
            if (KeywayPositionConflict() is { } position) return position;
            if (AxialHoleConflict() is { } axial) return axial;
            if (PlateRelationConflict() is { } plate) return plate;
            // Only applies when every segment length is known. Example: lengths 20, 30, 50 sum to
            // 100; with a total of 120 the message offers to keep the segment lengths with total
            // 100.
            if (SegmentCount is { } given && Value("totalLength") is { } total && Enumerable.Range(0, given).All(i => Value($"segments[{i}].l") is not null))
            {
                var sum = Enumerable.Range(0, given).Sum(i => Value($"segments[{i}].l")!.Value);
                if (Math.Abs(sum - total) > 1e-7) return $"给定各段长度合计{N(sum)}mm，但总长为{N(total)}mm。可回复“保留段长，总长按{N(sum)}”，或明确要调整哪一段及其长度；尚未绘图。";
            }
            return null;
        }
    }

    /// <summary>
    /// Runs SettleRelations first so segment counts are aligned before the sum check. On a mismatch
    /// the segment lengths win: lengths 20, 30, 50 with a total of 110 remove totalLength and note
    /// a total of 100.
    /// </summary>
    private void Settle()
    {
        SettleRelations();
        if (SegmentCount is { } given && Value("totalLength") is { } total &&
            Enumerable.Range(0, given).All(i => Value($"segments[{i}].l") is not null))
        {
            var computed = Enumerable.Range(0, given).Sum(i => Value($"segments[{i}].l")!.Value);
            if (Math.Abs(computed - total) > 1e-7)
            {
                _given.Remove("totalLength");
                _notes.Add($"各段长度合计{N(computed)}mm，与给出的总长{N(total)}mm不一致，按各段长度画（总长{N(computed)}mm）");
            }
        }
    }

    /// <summary>
    /// Each block repairs one relation between given values in place and adds a note, so Conflict
    /// later sees the adjusted values rather than the raw text.
    /// </summary>
    private void SettleRelations()
    {
        // Keeps the entry's label and message index and changes only Value; every caller has just
        // read the path through Value, so the indexer finds the entry.
        void Put(string path, double value) => _given[path] = _given[path] with { Value = value };

        // A bore larger than the outer diameter is swapped; an equal bore becomes 60% of the outer
        // rounded down to a 0.5 step, e.g. outer 25 gives 15 and outer 33 gives floor(39.6)/2 =
        // 19.5.
        if (Value("singleOuter") is { } oa && Value("singleBore") is { } ob && ob >= oa)
        {
            if (ob > oa)
            {
                Put("singleOuter", ob);
                Put("singleBore", oa);
                _notes.Add($"外径Ø{N(oa)}小于内径Ø{N(ob)}，已对调（外径Ø{N(ob)}、内径Ø{N(oa)}）");
            }
            else
            {
                var corrected = Math.Floor(oa * 0.6 * 2) / 2;
                Put("singleBore", corrected);
                _notes.Add($"内径等于外径Ø{N(oa)}，内径按Ø{N(corrected)}画");
            }
        }
        // Lengths decide the segment count. With 3 lengths and 5 diameters, segments[3].d and
        // segments[4].d are removed; with fewer diameters nothing is removed and only the note is
        // added. The diameter count is then set equal to the length count.
        if (_lengthCount is { } lengthCount && _diameterCount is { } diameterCount && lengthCount != diameterCount)
        {
            for (var i = lengthCount; i < diameterCount; i++) _given.Remove($"segments[{i}].d");
            _notes.Add(diameterCount > lengthCount
                ? $"给了{lengthCount}段长度、{diameterCount}个直径，按{lengthCount}段画，多出的直径不用"
                : $"给了{lengthCount}段长度、只有{diameterCount}个直径，按{lengthCount}段画，缺的直径按相邻段取");
            _diameterCount = lengthCount;
        }
        // Keeps the start and slot length and drops the global end. Example: start 40, end 90,
        // length 45 removes the end and the note gives the end as 85.
        if (Value("keywayGlobalStart") is { } kwStart && Value("keywayGlobalEnd") is { } kwEnd &&
            Value("keyways[0].l") is { } kwLength && Math.Abs(kwEnd - kwStart - kwLength) > 1e-7)
        {
            _given.Remove("keywayGlobalEnd");
            _notes.Add($"键槽起点{N(kwStart)}、终点{N(kwEnd)}与槽长{N(kwLength)}不一致，按起点和槽长画（终点{N(kwStart + kwLength)}）");
        }
        // Triggers when the local keyway start is negative, the length is not positive, or the
        // slot runs past its segment's length.
        if (Value("keyways[0].segment") is { } kwSegment && Value("keyways[0].from") is { } kwFrom &&
            Value("keyways[0].l") is { } kwWidth && Value($"segments[{(int)kwSegment}].l") is { } kwSegLength &&
            (kwFrom < 0 || kwWidth <= 0 || kwFrom + kwWidth > kwSegLength + 1e-7))
        {
            // Default fit: length capped at the segment length, start clamped so the slot ends
            // inside the segment; segment 60, start 40, length 50 gives start 10, length 50.
            var fittedWidth = Math.Min(kwWidth, kwSegLength);
            var fittedFrom = Math.Clamp(kwFrom, 0, Math.Max(0, kwSegLength - fittedWidth));
            // A start inside the segment plus an oversized end-to-end span is a local feature that
            // hangs beyond 自身右端: shorten it, keeping the requested reference.
            if (kwFrom >= 0 && kwFrom < kwSegLength && kwSegLength - kwFrom >= kwSegLength / 2)
            {
                fittedFrom = kwFrom;
                fittedWidth = kwSegLength - kwFrom;
            }
            Put("keyways[0].from", fittedFrom);
            Put("keyways[0].l", fittedWidth);
            // Global start, end and locating dimension are removed so they cannot contradict the
            // fitted local start and length.
            _given.Remove("keywayGlobalStart");
            _given.Remove("keywayGlobalEnd");
            _given.Remove("keywayGlobalDimension");
            _notes.Add($"键槽起点{N(kwFrom)}加槽长{N(kwWidth)}超出第{kwSegment + 1}段长度{N(kwSegLength)}，按起点{N(fittedFrom)}、槽长{N(fittedWidth)}画");
        }

        // Runs only with known outer and bore diameters, outer larger than bore, and a full bolt
        // circle of at least two holes.
        if ((Value("segments[0].d") ?? Value("singleOuter")) is { } od &&
            (Value("segments[0].bore") ?? Value("singleBore")) is { } id && od > id &&
            Value("boltCircle.pcd") is { } pcd && Value("boltCircle.d") is { } hole &&
            Value("boltCircle.n") is { } holes && holes >= 2)
        {
            // The largest hole that fits is the smallest of three limits: outer minus twice the
            // chamfer minus the circle diameter, circle minus bore, and the chord between
            // neighbouring holes, circle × sin(π/n).
            double Clearance(double circle)
            {
                var clearance = Math.Min(Math.Min(od - 2 * (Value("chamfer") ?? 0) - circle, circle - id),
                    circle * Math.Sin(Math.PI / holes));
                return clearance;
            }

            // Example: outer 100, bore 40, chamfer 1, circle 70, 6 holes gives min(28, 30, 35) =
            // 28.
            var available = Clearance(pcd);
            if (available <= 0)
            {
                // A circle outside the solid ring is moved to the middle of the ring rounded to
                // 0.1: (100 − 2 + 40) / 2 = 69, after which the limit is computed again.
                var fittedPcd = Math.Round((od - 2 * (Value("chamfer") ?? 0) + id) / 2, 1);
                Put("boltCircle.pcd", fittedPcd);
                _notes.Add($"分布圆Ø{N(pcd)}不在端面实体环带内，按Ø{N(fittedPcd)}画");
                available = Clearance(fittedPcd);
            }
            if (available > 0 && hole >= available - 1e-7)
            {
                // A hole at or above the limit becomes 80% of it rounded down to a 0.5 step: limit
                // 28 gives floor(44.8)/2 = 22; a result of 0 leaves the hole unchanged.
                var corrected = Math.Floor(available * 0.8 * 2) / 2;
                if (corrected > 0)
                {
                    Put("boltCircle.d", corrected);
                    _notes.Add($"轴向孔Ø{N(hole)}放不下（须小于{N(available)}），按Ø{N(corrected)}画");
                }
            }
        }
        // For each axis, outer size minus two edge distances must equal the hole pitch; width 120
        // with edge 10 implies pitch 100, so a given pitch of 90 is removed and the edge distance
        // wins.
        foreach (var (pitch, size, axis) in new[] { ("x", "w", "横向"), ("y", "h", "纵向") })
        {
            if (Value(size) is { } outer && Value($"holes.edge{pitch}") is { } edge && Value($"holes.pitch{pitch}") is { } center &&
                Math.Abs(outer - 2 * edge - center) > 1e-7)
            {
                _given.Remove($"holes.pitch{pitch}");
                _notes.Add($"{axis}外形{N(outer)}、边距{N(edge)}与孔距{N(center)}不一致，按边距画（孔距{N(outer - 2 * edge)}）");
            }
        }
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped and invariant culture: 12.50 prints "12.5",
    /// 3.14159 prints "3.142".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null when the path was never set or was removed.
    /// </summary>
    private double? Value(string path) => _given.TryGetValue(path, out var v) ? v.Value : null;
    /// <summary>
    /// Same message and a different value: the first value stays and a note is added. A later
    /// message replaces the value and clears any conflict recorded for the path. The same value
    /// from the same message is simply rewritten.
    /// </summary>
    private void Set(string path, double value, string label, int message)
    {
        if (_given.TryGetValue(path, out var existing) && existing.MessageIndex == message && Math.Abs(existing.Value - value) > 1e-7)
        {
            // A within-message conflict is noted once and the value is pinned, so no later inference
            // (totalLength, adjacent-dimension relations) ever re-opens or errors on it.
            var note = $"同一条需求对{label}给出了{N(existing.Value)}和{N(value)}两个值，按先给出的 {N(existing.Value)} 画";
            if (!_notes.Contains(note)) _notes.Add(note);
            return;
        }
        if (existing is not null && existing.MessageIndex != message) _conflicts.Remove(path);
        _given[path] = new GivenPartDimension(path, value, label, message);
    }

    /// <summary>
    /// Every pattern runs with a 100 ms timeout; a slow match throws RegexMatchTimeoutException
    /// while the results are enumerated.
    /// </summary>
    private static MatchCollection Matches(string text, string pattern) => Regex.Matches(
        text,
        pattern,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    // Quoted text is observed evidence, never a requirement position (中文“引号”与英文 "来回").
    private static string Text(PlanningMessage message)
        => Regex.Replace(message.Content, @"""[^""]*""|“[^”]*”|「[^」]*」", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Inputs always come from groups built on the Number pattern, so the invariant parse does not
    /// meet thousands separators or exponents.
    /// </summary>
    private static double Read(string value) => double.Parse(PartSentence.AsciiDigits(value), CultureInfo.InvariantCulture);

    /// <summary>
    /// 米 or m multiplies by 1000 and 厘米 or cm by 10; mm, 毫米, and an empty or absent unit group all
    /// give 1, so "0.5cm" is read as 5.
    /// </summary>
    private static double UnitFactor(string? unit) => unit?.ToLowerInvariant() is "米" or "m" ? 1000.0 :
        unit?.ToLowerInvariant() is "厘米" or "cm" ? 10.0 : 1.0;

    /// <summary>
    /// Decides what a number belongs to by looking back at most 80 characters, cut at the last
    /// clause break; the last keyword found there decides. With nothing found the scope is "body".
    /// </summary>
    private static string Scope(string text, int index)
    {
        var start = Math.Max(0, index - 80);
        var before = text[start..index];
        var lastClause = before.LastIndexOfAny(['；', ';', '。', '\n']);
        if (lastClause >= 0) before = before[(lastClause + 1)..];
        var scope = "body";
        foreach (Match mention in Matches(before, @"分布圆|均布|PCD|孔组|键槽|槽|孔|倒角|圆角|螺纹|阶梯轴|轴套|衬套|套筒|端盖|板件|安装板|基体|零件|工件|轴|板|第[一二三四五六七八九十\d]+段"))
            scope = mention.Value.Contains('槽') ? "keyway" : mention.Value is "分布圆" or "PCD" or "均布" or "孔组" or "倒角" or "圆角" or "螺纹" or "孔" ? "feature" : "body";
        return scope;
    }

    /// <summary>
    /// Message indexes count user messages only. Within each message the readers run in a fixed
    /// order, because Set keeps the first value when one message gives two; the keyway reference is
    /// resolved and Settle runs only after all messages are read.
    /// </summary>
    public static ParametricDimensionIntent ReadRevolve(IReadOnlyList<PlanningMessage> messages)
    {
        var intent = new ParametricDimensionIntent();
        var messageIndex = 0;
        foreach (var message in messages.Where(m => m.Role == "user"))
        {
            var text = Text(message);
            var index = messageIndex++;
            // A labelled value or list. Two to 24 values become per-segment lengths or diameters
            // ("径" selects d) and set the matching count; longer lists are ignored. A single value
            // becomes singleOuter or totalLength only when the message mentions no segment at all.
            foreach (Match match in Matches(text, @"(?<label>各段长度|分段长度|段长|长度|各段外径|各段直径|外径|直径)\s*(?:分别(?:为)?|改为|改成|取|为|是|[:：=])?\s*(?<values>" + Number + Unit + @"(?:\s*[/／、,，]\s*" + Number + Unit + ")*)"))
            {
                // Values after a feature or keyway keyword in the same clause are not taken as
                // body dimensions.
                if (Scope(text, match.Index) == "body")
                {
                    var values = Matches(match.Groups["values"].Value, Number).Select(m => Read(m.Value)).ToArray();
                    var label = match.Groups["label"].Value;
                    if (values.Length > 1)
                    {
                        if (values.Length <= 24)
                        {
                            var path = label.Contains('径') ? "d" : "l";
                            if (path == "l") intent._lengthCount = values.Length; else intent._diameterCount = values.Length;
                            for (var i = 0; i < values.Length; i++) intent.Set($"segments[{i}].{path}", values[i], $"第{i + 1}段{(path == "l" ? "长度" : "直径")}", index);
                        }
                    }
                    else if (label is "外径" or "直径" && !Regex.IsMatch(text, @"第[一二三四五六七八九十\d]+段|(?:三|两|二|四|五|\d+)段", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                        intent.Set("singleOuter", values[0], "外径", index);
                    else if (label == "长度" && !Regex.IsMatch(text, @"(?:三|两|二|四|五|\d+)段|第[一二三四五六七八九十\d]+段", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                        intent.Set("totalLength", values[0], "整体长度", index);
                }
            }
            // Explicit total-length wording; a second different total in the same message is noted
            // and the first one is kept.
            foreach (Match match in Matches(text, @"(?<label>轴向总长|整体长度|零件总长|总长度|总长|全长)\s*(?:按|为|是|改为|取|[:：=])?\s*(?<value>" + Number + ")"))
                if (Scope(text, match.Index) == "body") intent.Set("totalLength", Read(match.Groups["value"].Value), "总长", index);
            // Group "part" is a single Chinese numeral or digits; "zero" holds the one-based
            // number, and unknown characters give IndexOf −1 + 1 = 0, which the range check
            // rejects along with values above 24. "第2段长度 40" sets segments[1].l.
            foreach (Match match in Matches(text, @"第(?<part>[一二三四五六七八九\d]+)段\s*(?:的)?(?<label>长度|长|外径|直径)\s*(?:改为|改成|为|是|[:：=])?\s*(?<value>" + Number + ")"))
            {
                var part = match.Groups["part"].Value;
                var zero = int.TryParse(part, out var parsed) ? parsed : "一二三四五六七八九".IndexOf(part, StringComparison.Ordinal) + 1;
                if (zero is >= 1 and <= 24)
                {
                    var path = match.Groups["label"].Value.Contains('径') ? "d" : "l";
                    intent.Set($"segments[{zero - 1}].{path}", Read(match.Groups["value"].Value), $"第{zero}段{match.Groups["label"].Value}", index);
                }
            }
            // The lookbehind skips 内径 after rim, groove or web words, and a bore is read here only
            // when the message names no segment; per-segment bores come from ReadSegmentClauses.
            foreach (Match match in Matches(text, @"(?<!轮缘|环槽|腹板|凹槽|齿圈)内径\s*(?:改为|改成|为|[:：=])?\s*[ØΦφ⌀]?\s*(?<value>" + Number + ")"))
                if (Scope(text, match.Index) == "body" && !Regex.IsMatch(text, @"第[一二三四五六七八九十\d]+段|(?:三|两|二|四|五|\d+)段"))
                    intent.Set("singleBore", Read(match.Groups["value"].Value), "内径", index);
            // A C chamfer counts when it is in body scope or immediately follows 两端.
            foreach (Match match in Matches(text, @"倒角\s*[CcＣｃ]\s*(?<value>" + Number + ")"))
                if (Scope(text, match.Index) == "body" || Regex.IsMatch(text[..match.Index], @"两端\s*$"))
                    intent.Set("chamfer", Read(match.Groups["value"].Value), "端部倒角", index);
            // A message without 键槽 is still read when an earlier message already set keyway
            // values, so a follow-up such as "槽宽改为 8" updates them.
            if (text.Contains("键槽", StringComparison.Ordinal) || intent.Given.Any(g => g.Path.StartsWith("keyways[0].", StringComparison.Ordinal)))
            {
                // Labels starting with 槽 are always read; bare 宽 or 深 only when the look-back
                // scope is not "feature". 长 maps to l, 宽 to w, everything else to depth.
                if (!MultipleKeyways(text) && !HubKeyway(text))
                    foreach (Match match in Matches(text, @"(?<label>槽总长度|槽总长|槽长度|槽长|槽宽|槽深|宽|深)\s*(?:改为|改成|为|[:：=])?\s*(?<value>" + Number + ")"))
                        if (match.Groups["label"].Value.StartsWith("槽", StringComparison.Ordinal) || Scope(text, match.Index) != "feature")
                        {
                            var path = match.Groups["label"].Value.Contains('长') ? "l" : match.Groups["label"].Value.Contains('宽') ? "w" : "depth";
                            intent.Set($"keyways[0].{path}", Read(match.Groups["value"].Value), match.Groups["label"].Value, index);
                        }
            }
            // Runs after the list readers so ReadSegmentClauses can infer a count only when no
            // list gave one.
            intent.ReadSegmentClauses(text, index);
            // One through-bore for every segment; needs the segment count, so it applies only once
            // lengths, diameters or segment markers have fixed it.
            if (intent.SegmentCount is { } allSegments)
                foreach (Match match in Matches(text, @"直径\s*(?<v>" + Number + @")\s*(?:mm|毫米)?的轴向贯通孔[，,]\s*贯穿(?:全部|所有)(?:[一二三四五六七八九十\d]+段|轴段)"))
                    for (var zero = 0; zero < allSegments; zero++) intent.Set($"segments[{zero}].bore", Read(match.Groups["v"].Value), "贯穿各轴段的轴向孔径", index);
            // An end-chamfer phrase within 16 characters of the end wording overrides nothing from
            // the same message, because Set keeps the first value.
            foreach (Match match in Matches(text, @"最左端和最右端[^。；\r\n]{0,16}(?:做|倒)\s*[CcＣｃ](?<v>" + Number + ")"))
                intent.Set("chamfer", Read(match.Groups["v"].Value), "端部倒角", index);
            // Reads after the segment data of this message so middle and last segment references
            // can use SegmentCount.
            intent.ReadSingleKeyway(text, index);
            intent.ReadAxialHoleGroup(text, index);
            // An explicit preserve-lengths instruction makes the total length the per-segment sum.
            if (Regex.IsMatch(text, @"保留(?:各)?段长", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) &&
                intent.SegmentCount is { } total && Enumerable.Range(0, total).All(i => intent.Value($"segments[{i}].l") is not null))
                intent._given["totalLength"] = new GivenPartDimension("totalLength",
                    Enumerable.Range(0, total).Sum(i => intent.Value($"segments[{i}].l")!.Value),
                    "按段长合计的总长", index);
        }
        // Needs every segment length before the keyway segment, which is why it waits until all
        // messages are read.
        intent.ResolveKeywayReference();
        // The locating dimension is recorded only when some user message says "槽左端定位" with the
        // same number as the global start, and it uses that start's message index.
        if (intent.Value("keywayGlobalStart") is { } keywayStart)
        {
            foreach (var cylindrical in messages.Where(m => m.Role == "user"))
                if (Matches(Text(cylindrical), @"槽左端定位\s*(?<v>-?\d+(?:\.\d+)?)").Any(match => Math.Abs(Read(match.Groups["v"].Value) - keywayStart) < 1e-7))
                    intent.Set("keywayGlobalDimension", keywayStart, "整轴左端基准的槽定位尺寸", intent._given["keywayGlobalStart"].MessageIndex);
        }
        // Runs once, after every message, so adjustments use the final set of values.
        intent.Settle();
        return intent;
    }

    /// <summary>
    /// Same per-message loop as ReadRevolve, reading plate size, thickness, corner radius and
    /// chamfer, and hole features.
    /// </summary>
    public static ParametricDimensionIntent ReadPlate(IReadOnlyList<PlanningMessage> messages)
    {
        var intent = new ParametricDimensionIntent();
        var messageIndex = 0;
        foreach (var message in messages.Where(m => m.Role == "user"))
        {
            var text = Text(message);
            var index = messageIndex++;
            // An a×b×c triple in body scope sets w, h and t in that order: "120×80×6" gives width
            // 120, height 80, thickness 6.
            foreach (Match match in Matches(text, @"(?<a>" + Number + @")\s*[×x*]\s*(?<b>" + Number + @")\s*[×x*]\s*(?<c>" + Number + ")"))
                if (Scope(text, match.Index) == "body")
                    foreach (var (path, group, label) in new[] { ("w", "a", "板长"), ("h", "b", "板宽"), ("t", "c", "板厚") })
                        intent.Set(path, Read(match.Groups[group].Value), label, index);

            // When a body-scope 高 is given, 高 is the Y height and 宽 joins 长 on X; otherwise 宽 is the Y height.
            var isZHeight = Matches(text, @"(?<![臂边口缝])高(?:度)?\s*(?:为|是|[:：=])?\s*-?\d+(?:\.\d+)?").Any(m => Scope(text, m.Index) == "body");

            // First character of the label selects the path: 长 gives w, 宽 gives w when a body 高
            // exists and h otherwise, 高 gives h only in that case, and any other label gives t.
            // Example: "长200 宽100 高50" sets w 200, notes the 100 as a same-message clash, and sets
            // h 50.
            foreach (Match match in Matches(text, @"(?<![臂边口缝])(?<label>长度|宽度|厚度|高度|长|宽|厚|高)\s*(?:为|是|[:：=])?\s*(?<value>" + Number + @")\s*(?<unit>厘米|cm|毫米|mm|米|m(?![A-Za-z]))?"))
                if (Scope(text, match.Index) == "body" && match.Groups["label"].Value[0] switch { '长' => "w", '宽' => isZHeight ? "w" : "h", '高' => isZHeight ? "h" : null, _ => "t" } is { } dimension)
                    intent.Set(dimension, Read(match.Groups["value"].Value) * UnitFactor(match.Groups["unit"].Value), $"板件{match.Groups["label"].Value}", index);
            // A corner radius is read only in body scope.
            foreach (Match match in Matches(text, @"(?:四角(?:圆角)?|圆角)\s*[RＲ]\s*(?<value>" + Number + ")"))
                if (Scope(text, match.Index) == "body") intent.Set("r", Read(match.Groups["value"].Value), "四角圆角半径", index);
            // Clauses containing a negation word are dropped before the chamfer readers, so
            // "不要倒角C2" sets nothing.
            var featureClause = string.Join('；', Regex.Split(text, @"[，,；;。\n]").Where(clause => !Matches(clause, @"不要|不用|无需|不需要|取消|不加|不做").Any()));
            // Cutting a×b from the corners becomes a chamfer only when both legs are equal; 5×5
            // gives c = 5, while 5×8 is ignored.
            foreach (Match match in Matches(featureClause, @"四角(?:各|均|全部)?(?:切去|切除)\s*(?<a>" + Number + @")\s*[×x*]\s*(?<b>" + Number + ")"))
                if (Math.Abs(Read(match.Groups["a"].Value) - Read(match.Groups["b"].Value)) < 1e-7) intent.Set("c", Read(match.Groups["a"].Value), "四角45度等距倒角", index);
            foreach (Match match in Matches(featureClause, @"四角(?:各|均)?(?:倒角|倒)?\s*[CcＣ]\s*(?<c>" + Number + ")"))
                intent.Set("c", Read(match.Groups["c"].Value), "四角45度等距倒角", index);
            // Called for every message, so the sticky complex-holes flag and the required-diameter
            // list follow the latest message.
            intent.ReadPlateFeatures(text, index);
        }
        intent.Settle();
        return intent;
    }

    // Returns a one-sentence reason when a model plan contradicts the parsed user numbers.
    public string? Problem(RevolveDrawingArguments part)
    {
        // Text contradictions are reported before the plan is looked at at all.
        if (Conflict is { } conflict) return conflict;
        // The plan must have exactly the given segment count before any per-segment comparison.
        if (SegmentCount is { } segmentCount && part.Segments.Length != segmentCount)
            return $"助手方案的轴段数量为{part.Segments.Length}，需求给定{segmentCount}段；尚未绘图。";
        foreach (var given in Given)
        {
            // Paths without a mapping leave actual null and pass. The total is compared with the
            // sum of plan lengths, and singleOuter and singleBore only against one-segment plans.
            var actual = given.Path switch
            {
                "totalLength" => part.Segments.Sum(s => s.L),
                "singleOuter" when part.Segments.Length == 1 => part.Segments[0].D,
                "singleBore" when part.Segments.Length == 1 => part.Segments[0].Bore,
                "chamfer" => part.Chamfer,
                _ => null as double?
            };
            // Per-segment paths compare with the indexed plan segment; an index past the plan's
            // segments is reported as a missing segment.
            if (Regex.Match(given.Path, @"^segments\[(\d+)\]\.(l|d|bore)$") is { Success: true } path)
            {
                var index = int.Parse(path.Groups[1].Value, CultureInfo.InvariantCulture);
                if (index >= part.Segments.Length) return $"助手方案缺少{given.Label}所属的第{index + 1}段；尚未绘图。";
                actual = path.Groups[2].Value switch { "l" => part.Segments[index].L, "d" => part.Segments[index].D, _ => part.Segments[index].Bore };
            }

            // Any bolt-circle value needs a bolt circle in the plan; a missing first-hole angle
            // has its own message, and every other bolt path falls through to the hole diameter D.
            if (given.Path.StartsWith("boltCircle.", StringComparison.Ordinal))
            {
                if (part.BoltCircle is not { } bolt) return "助手方案遗漏用户指定的左端轴向孔组；尚未绘图。";
                if (given.Path == "boltCircle.firstHoleDegrees" && bolt.FirstHoleDegrees is null)
                    return $"助手方案遗漏首孔角度 {N(given.Value)}°";
                actual = given.Path switch
                {
                    "boltCircle.pcd" => bolt.Pcd,
                    "boltCircle.n" => bolt.N,
                    "boltCircle.firstHoleDegrees" => bolt.FirstHoleDegrees,
                    _ => bolt.D
                };
            }
            // A locating dimension from the part's left end needs exactly one keyway with
            // LocateFromPartLeft set.
            if (given.Path == "keywayGlobalDimension" &&
                (part.Keyways is not { Length: 1 } reference || reference[0] is not { LocateFromPartLeft: true }))
                return $"助手方案缺少从整轴左端量起的 {N(given.Value)} mm 键槽定位尺寸";
            // Any given keyway value requires exactly one keyway in the plan.
            if (given.Path.StartsWith("keyways[0].", StringComparison.Ordinal))
            {
                if (part.Keyways is not { Length: 1 }) return "助手方案未保留需求中唯一键槽及其给定尺寸；尚未绘图。";
                actual = given.Path switch { "keyways[0].l" => part.Keyways[0].L, "keyways[0].w" => part.Keyways[0].W, "keyways[0].depth" => part.Keyways[0].Depth, "keyways[0].segment" => part.Keyways[0].Segment, "keyways[0].from" => part.Keyways[0].From, _ => null as double? };
            }
            // Converts the plan's local keyway position to the part's left end: segments 30 and
            // 40, keyway in segment 1 with From 5 and L 20 gives start 35 and end 55.
            if (given.Path is "keywayGlobalStart" or "keywayGlobalEnd" && part.Keyways is [var keyway])
                actual = part.Segments.Take(keyway.Segment).Sum(s => s.L) + keyway.From + (given.Path == "keywayGlobalEnd" ? keyway.L : 0);
            // Segment numbers are reported one-based.
            if (given.Path == "keyways[0].segment" && actual is { } location && location != given.Value)
                return $"助手把键槽放在第{location + 1d}段，需求为第{given.Value + 1d}段，须保留所属位置。";
            // All other values must match within 1e-7.
            if (actual is { } value && Math.Abs(value - given.Value) > 1e-7)
                return $"助手方案的{given.Label}为{N(value)}mm，需求为{N(given.Value)}mm，须保留给定值。";
        }
        // The keyway form is checked only after every numeric value has passed.
        return KeywayFormProblem(part);
    }

    public string? Problem(PlateDrawingArguments part)
    {
        // Same order as the revolve check: text contradictions first, then each value, then hole
        // features.
        if (Conflict is { } conflict) return conflict;
        foreach (var given in Given)
        {
            // A zero thickness is accepted when PlateDrawingTools.FaceOnlyFeatures accepts the
            // plan.
            if (given.Path == "t" && part.T == 0 && PlateDrawingTools.FaceOnlyFeatures(part)) continue;
            // A radius given for the corners is also satisfied by any profile segment with that
            // radius.
            if (given.Path == "r" && part.Profile?.Segments.Any(s => s.Radius is { } radius && Math.Abs(radius - given.Value) < 1e-7) == true) continue;
            // Paths without a mapping, such as holes.*, compare with themselves here and are
            // checked in PlateFeaturesProblem.
            var actual = given.Path switch
            {
                "w" => part.W, "h" => part.H, "t" => part.T, "r" => part.R, "c" => part.C, _ => given.Value
            };
            if (Math.Abs(actual - given.Value) > 1e-7)
                return $"助手方案的{given.Label}为{N(actual)}mm，需求为{N(given.Value)}mm，须保留给定值。";
        }
        return PlateFeaturesProblem(part);
    }

    /// <summary>
    /// Empty when no values were read, even if a keyway form is known; otherwise a header followed
    /// by a JSON object of path to value, e.g. {"segments[0].l":20,"keyways[0].type":"open"}.
    /// </summary>
    public string Guide => _given.Count == 0 ? "" :
        "\n本地已识别的给定依据（长度mm、数量个、segment从0编号），按所属字段保留，不把槽长或第一段长度当总长：" +
        JsonSerializer.Serialize(Given.ToDictionary(g => g.Path, g => (object)g.Value).Concat(
            _keywayForm is null ? Array.Empty<KeyValuePair<string, object>>() : [new KeyValuePair<string, object>("keyways[0].type", _keywayForm)]).ToDictionary(p => p.Key, p => p.Value));

    public static string Bind(string json, IReadOnlyList<PlanningMessage> messages)
        => Bind(json, messages, out _);

    /// <summary>
    /// Returns the input text unchanged unless it parses as an object with a "steps" array;
    /// otherwise the matching step arguments are changed in place and the whole document is
    /// serialized again.
    /// </summary>
    public static string Bind(string json, IReadOnlyList<PlanningMessage> messages, out string? bindingNotice)
    {
        bindingNotice = null;
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(json); }
        catch (JsonException) { return json; }
        if (parsed is not JsonObject value || value["steps"] is not JsonArray steps) return json;
        foreach (var step in steps.OfType<JsonObject>())
        {
            // Plate steps get name and BOM flags first, then the four-hole layout.
            if (step["toolId"]?.GetValue<string>() == "drawing.plate.create")
            { BindPlateName(step, messages); BindPlateFeatures(step, messages); continue; }
            // Only revolve steps whose arguments hold a "segments" array are bound.
            if (step["toolId"]?.GetValue<string>() != "drawing.revolve.create" || step["arguments"] is not JsonObject arguments || arguments["segments"] is not JsonArray segments) continue;
            // The requirement is parsed again for each revolve step from the same messages.
            var intent = ReadRevolve(messages);
            // Plans from contradictory requirements are left as they are.
            if (intent.Conflict is not null) continue;
            // Model-listed segment clauses cannot be bound when their count disagrees with the
            // user's explicit count (示例: 用户 3 段 vs 模型分段短语列了 5) — that would append
            // extra steps and either fail validation (whole transaction lost) or draw hallucinated
            // geometry. Leave that staging uncommitted for a turn-error re-stage instead.
            if (intent.SegmentCount is { } listedSegments && listedSegments != segments.Count) continue;
            // Bind only the provably complete field set as one unit; arguments that do not
            // deserialize as a revolve drawing are left untouched.
            try { if (JsonSerializer.Deserialize<RevolveDrawingArguments>(RevolvePlanningContract.NormalizeArguments(JsonSerializer.SerializeToElement(arguments)), GeometryArguments.Options) is null) throw new JsonException(); }
            catch (JsonException) { continue; }
            // Copy taken before binding so a changed keyway can be detected and reported in the
            // notice.
            var originalKeyways = arguments["keyways"]?.DeepClone();
            // Each given value is written only where the plan already has a slot for it;
            // per-segment values past the plan's segment count are skipped.
            foreach (var given in intent.Given)
            {
                if (Regex.Match(given.Path, @"^segments\[(\d+)\]\.(l|d|bore)$") is { Success: true } path)
                {
                    var i = int.Parse(path.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (i < segments.Count && segments[i] is JsonObject segment) { segment[path.Groups[2].Value] = given.Value; continue; }
                }
                // Keyway fields are named by dropping the 11-character "keyways[0]." prefix, so
                // "keyways[0].from" writes "from"; the segment is stored as an integer.
                if (given.Path == "chamfer") arguments["chamfer"] = given.Value;
                else if (given.Path.StartsWith("keyways[0].", StringComparison.Ordinal) &&
                    arguments["keyways"] is JsonArray keyways && keyways.Count == 1 && keyways[0] is JsonObject keyway)
                    keyway[given.Path[11..]] = given.Path == "keyways[0].segment" ? JsonValue.Create((int)given.Value) : JsonValue.Create(given.Value);
                else if (segments.Count == 1 && segments[0] is JsonObject single) switch (given.Path)
                    {
                        // totalLength, singleOuter and singleBore are written only into a plan
                        // with exactly one segment.
                        case "totalLength": single["l"] = given.Value; break;
                        case "singleOuter": single["d"] = given.Value; break;
                        case "singleBore": single["bore"] = given.Value; break;
                    }
            }
            // Rebuilds the bolt circle from the given circle, count and hole; the first-hole angle
            // comes from the requirement or the old circle, and the with expression copies
            // Counterbore, CounterboreDepth, Thread and Depth from the old circle, or null without
            // one.
            if (intent.Value("boltCircle.pcd") is { } pcd && intent.Value("boltCircle.n") is { } n && intent.Value("boltCircle.d") is { } hole)
            {
                var existingBolt = arguments["boltCircle"]?.Deserialize<RevolveBoltCircle>(GeometryArguments.Options);
                var boltSpec = new RevolveBoltCircle(pcd, (int)n, hole,
                    intent.Value("boltCircle.firstHoleDegrees") ?? existingBolt?.FirstHoleDegrees, null, null, null, null)
                    with
                {
                    Counterbore = existingBolt?.Counterbore,
                    CounterboreDepth = existingBolt?.CounterboreDepth,
                    Thread = existingBolt?.Thread,
                    Depth = existingBolt?.Depth
                };
                arguments["boltCircle"] = JsonSerializer.SerializeToNode(boltSpec, GeometryArguments.Options);
            }
            // Applies a given first-hole angle to an existing bolt circle even when the circle,
            // count and hole were not all given.
            if (intent.Value("boltCircle.firstHoleDegrees") is { } firstHole &&
                arguments["boltCircle"] as JsonObject is { } boltCircle)
                boltCircle["firstHoleDegrees"] = firstHole;
            // Marks the single keyway as located from the part's left end when the text confirmed
            // that dimension.
            if (intent.Value("keywayGlobalDimension") is not null &&
                arguments["keyways"] is JsonArray globalKeyways && globalKeyways.Count == 1 &&
                globalKeyways[0] is JsonObject globalKeyway)
                globalKeyway["locateFromPartLeft"] = true;
            // Writes the requested open or closed form into the single keyway.
            if (intent._keywayForm is { } keywayForm && arguments["keyways"] is JsonArray typedKeyways && typedKeyways.Count == 1 && typedKeyways[0] is JsonObject typed) typed["type"] = keywayForm;
            // A notice is produced only when binding changed the keyways; it reports the segment
            // one-based, and a later revolve step overwrites the notice of an earlier one.
            if (!JsonNode.DeepEquals(originalKeyways, arguments["keyways"]) && arguments["keyways"] is JsonArray boundKeyways && boundKeyways.Count == 1 &&
                JsonSerializer.Deserialize<RevolveKeyway>(boundKeyways[0]!, GeometryArguments.Options) is { } boundKeyway)
                bindingNotice = $"已按原始需求核对第{boundKeyway.Segment + 1}段键槽：段内起点{N(boundKeyway.From)}mm、端到端总长{N(boundKeyway.L)}mm（包含端部圆弧）、槽宽{N(boundKeyway.W)}mm、槽深{N(boundKeyway.Depth)}mm。";
        }
        return value.ToJsonString();
    }
    /// <summary>
    /// Any count word or per-segment keyway phrasing marks more than one keyway, so single-keyway
    /// reading is skipped for that message.
    /// </summary>
    private static bool MultipleKeyways(string text) => Matches(text,
        @"两个|两处|2个|2处|另一个|第二个|多个|多处|(?:各段|每段|各轴段|每个轴段|各处|每处)(?:均|各|都)?(?:有|设有|开有|加工)?(?:一个)?(?:封闭|开口|圆头|直)*键槽").Count > 0;
    /// <summary>
    /// Each 第N段 marker opens a clause that ends at the next marker or the first 。；; or newline
    /// after it; commas do not end it, so "第一段长度20，外径30" keeps both values in segment 0.
    /// </summary>
    private void ReadSegmentClauses(string text, int message)
    {
        var markers = Matches(text, @"第(?<part>[一二三四五六七八九\d]+)段");
        for (var m = 0; m < markers.Count; m++)
        {
            // Markers beyond 24 segments or with unknown numerals are skipped.
            if (Ordinal(markers[m].Groups["part"].Value) is not { } zero) continue;
            var start = markers[m].Index + markers[m].Length;
            var end = m + 1 < markers.Count ? markers[m + 1].Index : text.Length;
            var delimiter = text.IndexOfAny(['。', '；', ';', '\n'], start);
            if (delimiter >= 0) end = Math.Min(end, delimiter);
            var clause = text[start..end];
            // Inner words (内孔) of a per-segment clause belong to that segment only.
            foreach (Match match in Matches(clause, @"(?<!整体)(?<!零件)(?<![总全槽孔])(?<label>内孔|内径|外径|直径|长度|长)\s*(?:改为|改成|为|[:：=])?\s*[ØΦφ⌀]?\s*(?<value>" + Number + ")"))
                if (Matches(clause[..match.Index], @"键槽|槽|螺栓孔|通孔|均布|孔组|分布圆").Count <= 0)
            {
                var label = match.Groups["label"].Value;
                // Labels starting with 内 set bore, other 径 labels set d, and the rest set l. The
                // lookbehinds skip total, part-wide, slot and hole wording, and matches after a
                // keyway or hole word in the clause are ignored.
                var path = label.StartsWith('内') ? "bore" : label.Contains('径') ? "d" : "l";
                Set($"segments[{zero}].{path}", Read(match.Groups["value"].Value), $"第{zero + 1}段{label}", message);
            }
        }
        // Without a list, a count is inferred only from distinct markers forming 0, 1, …, k−1 with
        // k ≥ 2 that each have a length or diameter: markers one to three give 3, markers one and
        // three give nothing.
        if (SegmentCount is null)
        {
            var markerSegments = markers.Select(m => Ordinal(m.Groups["part"].Value)).OfType<int>().Distinct().Order().ToArray();
            if (markerSegments.Length >= 2 && markerSegments.SequenceEqual(Enumerable.Range(0, markerSegments.Length)) &&
                markerSegments.All(i => Value($"segments[{i}].d") is not null || Value($"segments[{i}].l") is not null))
                _lengthCount = _diameterCount = markerSegments.Length;
        }
    }

    /// <summary>
    /// Reads the left-end axial hole group and its first-hole angle.
    /// </summary>
    private void ReadAxialHoleGroup(string text, int message)
    {
        // A message consisting only of "孔径 12" or "分布圆 80" edits an existing group; ^ and $ anchor
        // the whole message.
        if (Value("boltCircle.pcd") is not null)
        {
            foreach (var (label, path, description) in new[] { ("孔径", "d", "左端轴向通孔直径"), ("分布圆", "pcd", "左端轴向孔分布圆直径") })
            foreach (Match match in Matches(text, @"^\s*(?:把|将)?" + label + @"\s*(?:改为|改成|为|取|[:：=])?\s*[ØΦφ⌀]?\s*(?<v>" + Number + @")\s*(?:mm|毫米)?\s*[。！!]?\s*$"))
                Set($"boltCircle.{path}", Read(match.Groups["v"].Value), description, message);
        }
        // Flange end orientation: a top-view 首孔 bearing 90° puts the first hole dead-up.
        foreach (Match match in Matches(text, @"首孔(?:位于|在)(?:端视图(?:的)?)?正上方")) { _ = match;
            Set("boltCircle.firstHoleDegrees", 90, "首孔角度", message); }
        foreach (Match match in Matches(text, @"首孔(?:角度|起始角)\s*(?:为|[:：=])?\s*(?<v>" + Number + @")\s*(?:°|度)"))
            Set("boltCircle.firstHoleDegrees", Read(match.Groups["v"].Value), "首孔角度", message);
        // A new group is read only when the message mentions the left end face or states that the
        // first segment is the flange segment.
        if (!text.Contains("左端面", StringComparison.Ordinal) && !Matches(text, @"第一段为法兰段").Any()) return;
        var circles = Matches(text, @"(?:分布圆|PCD)\s*[ØΦφ⌀]?\s*(?<v>" + Number + @")|直径\s*(?<v>" + Number + @")\s*(?:mm|毫米)?的分布圆")
            .Select(match => Read(match.Groups["v"].Value)).Distinct().ToArray();
        var quantities = Matches(text, @"(?:均布|等分)\s*(?<v>\d+)\s*个");
        // Requires exactly one distinct circle value and exactly one count; otherwise nothing is
        // set.
        if (circles.Length != 1 || quantities.Count != 1) return;
        // Exactly one flange hole size is taken as the axial through-hole diameter.
        var holes = Matches(text, @"(?:个\s*(?:直径|[ØΦφ⌀])\s*(?<v>" + Number +
            @")\s*(?:mm|毫米)?\s*(?:轴向)?(?:通孔|孔)|孔径\s*[ØΦφ⌀]?\s*(?<v>" + Number + @"))");
        // Exactly one hole-size match is required. Example: "左端面均布6个直径10mm通孔，分布圆Ø80" sets circle
        // 80, count 6 and hole 10.
        if (holes.Count != 1) return;
        Set("boltCircle.pcd", circles[0], "左端轴向孔分布圆直径", message);
        Set("boltCircle.n", Read(quantities[0].Groups["v"].Value), "左端轴向孔数量", message);
        Set("boltCircle.d", Read(holes[0].Groups["v"].Value), "左端轴向通孔直径", message);
    }

    /// <summary>
    /// Uses the same three limits as SettleRelations and returns null when any input is missing or
    /// fewer than two holes are given.
    /// </summary>
    private string? AxialHoleConflict()
    {
        if ((Value("segments[0].d") ?? Value("singleOuter")) is not { } outer || (Value("segments[0].bore") ?? Value("singleBore")) is not { } inner ||
            Value("boltCircle.pcd") is not { } pcd || Value("boltCircle.d") is not { } hole || Value("boltCircle.n") is not { } holes || holes < 2) return null;
        var lobes = Value("boltCircle.n")!.Value;
        var available = Math.Min(Math.Min(outer - 2 * (Value("chamfer") ?? 0) - pcd, pcd - inner),
            pcd * Math.Sin(Math.PI / lobes));
        // The hole must be smaller than the limit by more than 1e-7; a limit of 0 or less gets the
        // ring message, otherwise the message gives the limit.
        if (available > 0 && hole < available - 1e-7) return null;
        return available <= 0
            ? "给定分布圆不在端面可用实体环带内。请调整分布圆或外径、内径，留出孔径和材料余量；尚未绘图。"
            : $"给定外径{N(outer)}、内径{N(inner)}及分布圆{N(pcd)}mm，轴向孔径须小于{N(available)}mm，当前为{N(hole)}mm。可减小孔径，或明确调整分布圆、外径或内径；尚未绘图。";
    }
    /// <summary>
    /// Two checks: a global start and end whose span differs from the slot length, and a local slot
    /// that does not fit inside its segment.
    /// </summary>
    private string? KeywayPositionConflict()
    {
        if (Value("keywayGlobalStart") is { } start && Value("keywayGlobalEnd") is { } end &&
            Value("keyways[0].l") is { } length && Math.Abs(end - start - length) > 1e-7)
            return $"键槽距整轴左端的起点{N(start)}mm、终点{N(end)}mm对应总长{N(end - start)}mm，与给定槽总长{N(length)}mm不一致；尚未绘图。";
        if (Value("keyways[0].segment") is not { } segment || Value("keyways[0].from") is not { } from ||
            Value("keyways[0].l") is not { } width || Value($"segments[{(int)segment}].l") is not { } segmentLength) return null;
        // Fits when the start is at least 0, the length positive, and start plus length within the
        // segment length; missing values return null.
        return from is >= 0 && width > 0 && from + width <= segmentLength + 1e-7 ? null :
            $"键槽起点{N(from)}mm加槽长{N(width)}mm超出第{segment + 1}段长度{N(segmentLength)}mm。可调整槽长、起点或该段长度，请明确采用的尺寸；尚未绘图。";
    }

    /// <summary>
    /// Converts a global keyway start into a start inside the keyway's segment. Example: lengths 30
    /// and 40 and the keyway in index 2 with global start 80 give From 10.
    /// </summary>
    private void ResolveKeywayReference()
    {
        if (Value("keyways[0].segment") is not { } segment || Value("keywayGlobalStart") is not { } start) return;
        var index = (int)segment;
        // Any unknown earlier segment length leaves the global start unconverted.
        if (!Enumerable.Range(0, index).All(i => Value($"segments[{i}].l") is not null)) return;
        var offset = Enumerable.Range(0, index).Sum(i => Value($"segments[{i}].l")!.Value);
        var given = _given["keywayGlobalStart"];
        // Set with the global start's message index, so a different local start given in that same
        // message is kept and noted.
        Set("keyways[0].from", start - offset, "键槽距所属段左端的起点（由整轴左端基准换算）", given.MessageIndex);
    }
    /// <summary>
    /// Returns a zero-based segment index: "3" and "三" both give 2. NumberStyles.None rejects signs
    /// and spaces; an unknown character gives −1 + 1 − 1 = −1, and anything outside 0..23 gives
    /// null.
    /// </summary>
    private static int? Ordinal(string text)
    {
        var zero = (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : "一二三四五六七八九".IndexOf(text, StringComparison.Ordinal) + 1) - 1;
        return zero is >= 0 and < 24 ? zero : null;
    }

    /// <summary>
    /// Matches a keyway in a bore or hub; ReadRevolve skips all keyway reading for such messages.
    /// </summary>
    internal static bool HubKeyway(string text) => Regex.IsMatch(text,
        @"内孔[^，,；;。和及与、]{0,12}键槽|孔[^，,；;。]{0,8}带键槽|毂槽|轮毂[^，,；;。]{0,8}键槽|轮坯",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Reads the single keyway's segment, form and position, but only from a message that names 键槽
    /// and is neither a multi-keyway nor a hub keyway request.
    /// </summary>
    private void ReadSingleKeyway(string text, int message)
    {
        if (!text.Contains("键槽", StringComparison.Ordinal) || MultipleKeyways(text) || HubKeyway(text)) return;
        var clauseStart = text.IndexOf("键槽", StringComparison.Ordinal);
        // The segment is taken from the sentence before the first 键槽, using the last segment
        // reference in it.
        var clause = text[..clauseStart];
        var sentenceStart = clause.LastIndexOfAny(['。', '；', ';', '\n']);
        if (sentenceStart >= 0) clause = clause[(sentenceStart + 1)..];
        var segments = Matches(clause, @"第(?<part>[一二三四五六七八九\d]+)段|中间段|末段|最后一段");
        if (segments.Count > 0)
        {
            var match = segments[^1];
            // 中间段 needs an odd segment count (5 gives index 2, an even count gives null); 末段 and
            // 最后一段 give SegmentCount − 1, or null while the count is unknown.
            var zero = match.Groups["part"].Success ? Ordinal(match.Groups["part"].Value) :
                match.Value == "中间段" ? (SegmentCount is { } ordinal && ordinal % 2 == 1 ? ordinal / 2 : null) :
                SegmentCount - 1;
            if (zero is { } index) Set("keyways[0].segment", index, "键槽所属轴段（从0编号）", message);
        }
        foreach (Match match in Matches(text, @"(?<form>开口|封闭)(?:圆头)?(?:直)?键槽"))
        {
            var form = match.Groups["form"].Value == "开口" ? "open" : "closed";
            // Both forms in one message record a conflict; a form from a later message clears that
            // conflict and replaces the form.
            if (_keywayForm is not null && _keywayForm != form && _keywayFormMessage == message) _conflicts["keywayForm"] = "同一条需求同时指定开口和封闭键槽，请确认槽型；尚未绘图。";
            else if (_keywayFormMessage != message) _conflicts.Remove("keywayForm");
            _keywayForm = form; _keywayFormMessage = message;
        }
        // Positions measured from the part's left end are stored apart from the segment-local
        // start; ResolveKeywayReference converts them later.
        foreach (Match match in Matches(text, @"(?:键槽|槽)(?<edge>左端|右端)距(?:整个(?:零件|工件|轴)|零件|工件|轴)(?:的)?左端(?:面)?\s*(?<value>" + Number + ")"))
            Set(match.Groups["edge"].Value == "左端" ? "keywayGlobalStart" : "keywayGlobalEnd", Read(match.Groups["value"].Value), $"键槽{match.Groups["edge"].Value}距整轴左端的位置", message);
        foreach (Match match in Matches(text, @"槽左端距(?<reference>第[一二三四五六七八九\d]+段|中间段|该段|本段)左端(?:面)?\s*(?<value>" + Number + ")"))
        {
            var reference = match.Groups["reference"].Value;
            // 该段 and 本段 refer to the segment already set; the local start is stored only when the
            // referenced segment is the keyway's segment.
            int? zero = reference is "该段" or "本段" ? Value("keyways[0].segment") is { } current ? (int)current : null :
                reference == "中间段" ? (SegmentCount is { } even && even % 2 == 1 ? even / 2 : null) :
                Ordinal(reference[1..^1]);
            if (zero is { } index && Value("keyways[0].segment") == index)
                Set("keyways[0].from", Read(match.Groups["value"].Value), "键槽距所属段左端的起点", message);
        }
        // A combined "第N段从左端起 x 处开…键槽" sets segment and start together.
        foreach (Match match in Matches(text, @"第(?<part>[一二三四五六七八九\d]+)段从(?:该段)?左端(?:面)?起\s*(?<value>" + Number + @")\s*(?:mm|毫米)?(?:处)?(?:开|有|设)[^。；;]{0,32}键槽"))
            if (Ordinal(match.Groups["part"].Value) is { } index)
            {
                Set("keyways[0].segment", index, "键槽所属轴段（从0编号）", message);
                Set("keyways[0].from", Read(match.Groups["value"].Value), "键槽距所属段左端的起点", message);
            }
        // A slot reaching the left end face starts at offset 0 of segment 0.
        if (Matches(text, @"通到(?:零件|轴的|轴)?左端面").Count > 0)
        {
            Set("keyways[0].segment", 0, "键槽所属轴段（从0编号）", message);
            Set("keyways[0].from", 0, "键槽距所属段左端的起点", message);
        }
    }
    /// <summary>
    /// When the plan gives no type, a keyway starting at the left end of the first segment or
    /// ending exactly at the right end of the last segment counts as open, any other as closed.
    /// </summary>
    private string? KeywayFormProblem(RevolveDrawingArguments part)
    {
        if (_keywayForm is null) return null;
        if (part.Keyways is not { Length: 1 } keyways) return "助手方案未保留需求中唯一键槽；尚未绘图。";
        var keyway = part.Keyways[0];
        var actual = keyway.Type ?? (keyway.Segment == 0 && keyway.From == 0 || keyway.Segment == part.Segments.Length - 1 && Math.Abs(keyway.From + keyway.L - part.Segments[^1].L) < 1e-7 ?
            "open" : "closed");
        return actual == _keywayForm ? null : "助手方案的键槽开口/封闭类型与原始要求不一致，须保留给定槽型。";
    }

    /// <summary>
    /// Collects plate hole diameters and, for a simple four-corner layout, the hole count,
    /// diameter, edge distances and pitches.
    /// </summary>
    private void ReadPlateFeatures(string text, int message)
    {
        var holes = Matches(text, @"(?:(?:[ØΦφ⌀]|直径)\s*(?<d>" + Number +
            @")\s*(?:mm|毫米)?\s*(?:通孔|孔)|(?:中心孔|孔径)\s*(?:改为|改成|为|[:：=])?\s*[ØΦφ⌀]?\s*(?<d>" + Number + "))")
            .Select(m => Read(m.Groups["d"].Value)).Distinct().ToArray();
        // Distinct diameters, so "Ø10孔" twice counts as one required diameter.
        if (holes.Length > 0) _plateRequiredDiameters = holes;
        // Another feature named beside the holes (middle or side holes, 另有…) leaves the hole layout unbound.
        var requested = string.Join('，', Regex.Split(text, @"[，,；;。\n]").Where(clause => !Matches(clause, @"不要|不加|不得|无需|不增加").Any()));
        // Clauses with a negation word are ignored before looking for extra features such as
        // another, central or side hole.
        var hasExtraBodyFeature = Matches(requested, @"另|还有|再加|中部|中央|中心孔|中间[^。；;]{0,10}孔|(?:加|增加)(?:一|1)个|侧边[^。；;]{0,6}孔").Count > 0;
        if (hasExtraBodyFeature || holes.Length > 1) _complexPlateHoles = true;
        if (_complexPlateHoles)
        {
            // The key list is copied with ToArray before removal because the dictionary cannot
            // change during enumeration; matching conflicts are cleared too.
            foreach (var key in _given.Keys.Where(k => k.StartsWith("holes.", StringComparison.Ordinal)).ToArray())
            {
                _given.Remove(key);
                _conflicts.Remove(key);
            }
            return;
        }
        // Four holes are set only when one per corner is named, at most one diameter appears, and
        // no extra feature is requested.
        var allFourCorners = Matches(text, @"四角各(?:有)?(?:一|1)个").Count > 0 && holes.Length <= 1 && !hasExtraBodyFeature;
        if (allFourCorners) Set("holes.count", 4, "四角通孔数量", message);
        if (holes.Length == 1 && !hasExtraBodyFeature) Set("holes.d", holes[0], "通孔直径", message);
        if (allFourCorners || Value("holes.count") == 4)
        {
            // One edge distance sets both the x and y edges: "四角各一个Ø10通孔，离边15" gives count 4,
            // diameter 10 and edges 15.
            foreach (Match match in Matches(text, @"(?:离边\s*|孔中心距相邻(?:的)?两(?:条)?(?:名义)?(?:外形)?边(?:均)?(?:为)?\s*)(?<edge>-?\d+(?:\.\d+)?)"))
                foreach (var axis in new[] { "x", "y" })
                    Set($"holes.edge{axis}", Read(match.Groups["edge"].Value), "孔中心距相邻名义边的边距", message);
            foreach (Match match in Matches(text, @"(?<axis>横向|纵向)孔距\s*(?:为|[:：=])?\s*(?<pitch>-?\d+(?:\.\d+)?)"))
                Set(match.Groups["axis"].Value == "横向" ? "holes.pitchx" : "holes.pitchy", Read(match.Groups["pitch"].Value), match.Groups["axis"].Value + "孔距", message);
        }
    }

    /// <summary>
    /// Same relation Settle repairs, width minus two edges equals pitch, reported as a blocking
    /// message; 120, 10 and 90 report an implied pitch of 100.
    /// </summary>
    private string? PlateRelationConflict()
    {
        foreach (var (pitch, size, axis) in new[] { ("x", "w", "横向"), ("y", "h", "纵向") })
            if (Value(size) is { } outer && Value($"holes.edge{pitch}") is { } edge && Value($"holes.pitch{pitch}") is { } center &&
                Math.Abs(outer - 2 * edge - center) > 1e-7)
                return $"{axis}外形{N(outer)}mm、两侧边距各{N(edge)}mm对应孔距{N(outer - 2 * edge)}mm，与给定孔距{N(center)}mm不一致。请确认保留边距还是孔距，并明确要调整的尺寸；尚未绘图。";
        return null;
    }

    /// <summary>
    /// Thread groups are removed before PlateDrawingTools.Holes is applied, and each hole's
    /// diameter is its Radius × 2.
    /// </summary>
    private string? PlateFeaturesProblem(PlateDrawingArguments part)
    {
        var actualHoles = PlateDrawingTools.Holes(part with { Holes = part.Holes?.Where(g => g.Kind != "thread").ToArray() });
        // Every diameter named by the latest message must appear among the plan's holes.
        foreach (var required in _plateRequiredDiameters)
            if (!actualHoles.Any(h => Math.Abs(h.Radius * 2 - required) < 1e-7)) return $"助手方案遗漏给定 Ø{N(required)} 通孔；尚未绘图。";
        // Count and diameter checks come before layout; every hole must have the given diameter.
        if (Value("holes.count") is { } count && actualHoles.Length != count) return $"助手方案的通孔数量为{actualHoles.Length}，需求为{N(count)}。";
        if (Value("holes.d") is { } diameter && (actualHoles.Length == 0 || actualHoles.Any(h => Math.Abs(h.Radius * 2 - diameter) > 1e-7)))
            return $"助手方案的通孔直径与给定 Ø{N(diameter)} 不一致。";
        // The layout is checked only when four holes are given and the plan has exactly four.
        if (Value("holes.count") != 4 || actualHoles.Length != 4) return null;
        foreach (var (axis, size) in new[] { ("x", part.W), ("y", part.H) })
        {
            var values = actualHoles.Select(h => axis == "x" ? h.Center.X : h.Center.Y).ToArray();
            // The pitch is the span of hole centres along the axis, max minus min.
            if (Value($"holes.pitch{axis}") is { } pitch && Math.Abs(values.Max() - values.Min() - pitch) > 1e-7)
                return $"助手方案的{(axis == "x" ? "横向" : "纵向")}孔距与给定{N(pitch)}mm不一致。";
            // Every centre must sit at the edge distance or at size minus it, with exactly two at
            // the edge distance: width 120 and edge 15 require x values 15, 15, 105 and 105.
            if (Value($"holes.edge{axis}") is { } edge && (values.Any(c => Math.Abs(c - edge) > 1e-7 && Math.Abs(c - (size - edge)) > 1e-7) ||
                values.Count(c => Math.Abs(c - edge) < 1e-7) != 2)) return $"助手方案的孔中心到名义外形边距离与给定{N(edge)}mm不一致。";
        }
        // With both edges given, each of the four corner points must have a hole centred on it.
        if (Value("holes.edgex") is { } x && Value("holes.edgey") is { } y)
            foreach (var point in new[] { new CadPoint(x, y), new CadPoint(part.W - x, y), new CadPoint(x, part.H - y), new CadPoint(part.W - x, part.H - y) })
                if (!actualHoles.Any(h => Math.Abs(h.Center.X - point.X) < 1e-7 && Math.Abs(h.Center.Y - point.Y) < 1e-7)) return "助手方案的四角孔布局与给定边距不一致。";
        return null;
    }

    /// <summary>
    /// The bom flag is set when any non-negated clause across all user messages asks for a parts
    /// list or balloons and removed otherwise; balloons also set their own flag.
    /// </summary>
    private static void BindPlateName(JsonObject step, IReadOnlyList<PlanningMessage> messages)
    {
        if (step["arguments"] is not JsonObject arguments) return;

        // The model detects intent only; the requirement text decides the exact attribute choices.
        var requirement = string.Join("\n", messages.Where(m => m.Role == "user").Select(m => m.Content));
        var requested = string.Join("，",
            Regex.Split(requirement, @"[，,；;。\n]").Where(clause => !Regex.IsMatch(clause, "不要|不用|无需|不需要|不加|取消|省略")));
        var balloons = Regex.IsMatch(requested, @"球标|件号|序号标注");
        if (balloons || Regex.IsMatch(requested, @"明细|BOM|零件清单|材料表", RegexOptions.IgnoreCase)) arguments["bom"] = true; else arguments.Remove("bom");
        if (balloons) arguments["balloons"] = true; else arguments.Remove("balloons");

        // An existing name is kept; otherwise the newest user message naming a plate type supplies
        // it.
        if (arguments.ContainsKey("name")) return;
        foreach (var message in messages.Where(m => m.Role == "user").Reverse())
        {
            // Example: "画一块L形安装板" yields "L形安装板"; whitespace is removed and names longer than 24
            // characters are skipped.
            var marker = Regex.Match(message.Content,
                @"(?:画|绘制|设计|创建|生成)?\s*(?:一|1)?\s*[个块张件]?\s*(?<name>(?:[A-Za-zＬＵ]\s*[形型])?[\u4e00-\u9fa5]{0,4}?(?:安装板|连接板|底板|盖板|垫板|平板|矩形板|异形板))",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            if (!marker.Success) continue;
            var bound = Regex.Replace(marker.Groups["name"].Value, @"\s+", "");
            if (bound.Length is > 0 and <= 24)
            {
                arguments["name"] = bound;
                return;
            }
        }
    }

    /// <summary>
    /// Replaces the plan's holes with one 2×2 bottom-left group, only when the plan and the
    /// requirement both describe exactly four corner holes.
    /// </summary>
    private static void BindPlateFeatures(JsonObject step, IReadOnlyList<PlanningMessage> messages)
    {
        if (step["arguments"] is not JsonObject arguments) return;
        PlateDrawingArguments drawing;
        // Arguments that do not deserialize, or deserialize to null, leave the step unchanged.
        try { drawing = JsonSerializer.Deserialize<PlateDrawingArguments>(JsonSerializer.SerializeToElement(arguments), GeometryArguments.Options) ?? throw new JsonException(); }
        catch (JsonException) { return; }
        // Only bind the authenticated base rectangle. An arbitrary outer outline or another local
        // label has no provable numeric edge semantics from the requirement text alone.
        if (drawing.Profile is not null || drawing.Holes?.Any(g => g?.Datum != "bottomLeft") == true) return;
        // Complete the staged family as one unit only; never bind a partial/degraded first hole.
        if (drawing.Holes is null || drawing.Holes.Length > 256 || drawing.Holes.Any(g => g is null || g.Nx < 1 || g.Ny < 1 ||
            g.Nx > 256 || g.Ny > 256) || drawing.Holes.Sum(g => (long)g.Nx * g.Ny) != 4) return;
        var intent = ReadPlate(messages);
        // Binding needs no conflict, four holes, width, height, diameter and both edges.
        if (intent.Conflict is not null || intent.Value("holes.count") != 4 || intent.Value("w") is not { } w ||
            intent.Value("h") is not { } h || intent.Value("holes.d") is not { } d || intent.Value("holes.edgex") is not { } x ||
            intent.Value("holes.edgey") is not { } y) return;
        // Passes x, y, d, a 2 by 2 count, spacings w − 2x and h − 2y, the bottomLeft datum and
        // "through"; w 120, h 80, x 15, y 10 give spacings 90 and 60.
        arguments["holes"] = JsonSerializer.SerializeToNode(new[] { new PlateHoleGroup(x, y, d, 2, 2, w - 2 * x, h - 2 * y, "bottomLeft", null, null, null, null, "through", null, null, null, null) }, GeometryArguments.Options);
    }
}
