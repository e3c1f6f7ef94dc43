/*
 * Reads Chinese chat requests about bearing sleeves and end caps and answers with a PlanningReply
 * that either plans new drawings or updates one already drawn. Wants and WantsChange classify the
 * user text with the regex phrase tables below. Reply turns a new request into part kinds, a
 * bearing code, lengths and diameters; it fills gaps from a matched shaft or from defaults and
 * records every guess as a hint. Redesign finds one stored sleeve or cap, applies only the values
 * the text changes and rebuilds it. Sizing is delegated to BearingParts, and both paths append to
 * the caller's notes and optional basis lists and return their tool calls as JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 把对话里轴承处的零件（套筒、闷盖、透盖）落成图纸。
///
/// 尺寸的经验规则归 <see cref="BearingParts" />；本类只做三件事——认词、
/// 把句里的条件读成零件输入、把结果落成绘图调用。条件没说清就补一个并说出口
/// （如未给轴承按 6207），绝不把默认值当作输出里已知的数。
/// </summary>
public static class BearingPartRequest
{
    public const string ScopeName = "轴承套筒端盖设计";

    /// <summary>
    /// Captures a plain decimal into group v, which Num reads. No sign or separator is accepted, so
    /// "12.5" matches whole and "-3" yields only 3.
    /// </summary>
    private const string Number = @"(?<v>\d+(?:\.\d+)?)";
    private const string Is = @"\s*(?:为|=|:|：|是|取)?\s*";

    /// <summary>零件词：套筒、闷盖、透盖、端盖、轴承盖。</summary>
    private const string PartWords = @"套筒|闷盖|透盖|端盖|轴承盖";

    /// <summary>
    /// 套筒/端盖的长度：要写“长”“长度”或“套筒长”，且长度词前不是“段/毂/伸/距”——
    /// 轴段的长、轮毂长、伸出长、距离都不是零件长。
    /// </summary>
    private const string SleeveLengthWords = @"(?<![段毂伸距])(?:套筒)?长(?:度)?\s*(?:为|=|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)";

    /// <summary>
    /// 端盖插入段的长度：明写“插入段”“插入深度”“止口”，或记号 m=&lt;n&gt;（m 前不紧挨字母）。
    /// </summary>
    private const string InsertWords = @"(?:插入段|插入深度|止口)(?:长度?|深度?)?\s*(?:为|=|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)|(?<![A-Za-z])m\s*[=＝:：]\s*(?<v>\d+(?:\.\d+)?)";

    /// <summary>
    /// 穿轴处轴径：要写“轴径”或“轴的直径”（可带“穿轴处/密封处/密封段”）。裸写“直径”不认——
    /// 它读着也像端盖外径。
    /// </summary>
    private const string ShaftDiameterWords = @"(?:穿轴处?|密封处?|密封段)?(?:轴径|轴的?直径)\s*(?:为|=|:|：|是|取)?\s*(?<v>\d+(?:\.\d+)?)";

    /// <summary>
    /// 要零件跟着某根轴走的说法：“给/为/替/按……轴/它”、“这/该/此/那根轴”、
    /// “配（一个）套筒/端盖”。“轴承”“轴径”“轴孔”里的“轴”不算一根轴。
    /// </summary>
    private const string ShaftWords = @"(?:给|为|替|按)[^，,。；;]{0,10}?(?:轴(?![承径孔])|它)|(?:这|该|此|那)根?轴(?![承径孔])|配(?:套|个|一个|上|一套)?\s*(?:套筒|闷盖|透盖|端盖|轴承盖)";

    /// <summary>修改已画零件时的范围名。</summary>
    public const string RedesignScope = "轴承套筒端盖重设计";

    /// <summary>要换成一个新值时的说法：“改成 8”“轴径调到 30”“加大到 50”。</summary>
    private const string Change = @"\s*(?:改为|改成|改到|换成|换为|调为|调整为|设为|加大到|减小到|加长到|缩短到|为|=|:|：|是|改|取)?\s*";

    /// <summary>改值的动词或叫法（出现它们即“改”，轴承号/尺寸本身不含这些字）。</summary>
    private const string ChangeWords = @"改|换|调|设为|加大|减小|加长|缩短";

    /// <summary>类型切换的叫法：把原有的“闷盖”改（换）成透盖——“改成/换成/做成/改”+“透盖”。</summary>
    private const string SwitchWords = @"(?:改成|改为|换成|换为|做成|改)\s*(?<to>闷盖|透盖)";

    /// <summary>修改时的套筒长：长度词后可跟改值的说法。</summary>
    private const string SleeveLengthChangeWords = @"(?<![段毂伸距])(?:套筒)?长(?:度)?" + Change + Number;

    /// <summary>修改时的插入段长：插入段词后可跟改值的说法。</summary>
    private const string InsertChangeWords = @"(?:插入段|插入深度|止口)(?:长度?|深度?)?" + Change + Number;

    /// <summary>修改时的穿轴处轴径：轴径词后可跟改值的说法。</summary>
    private const string ShaftDiameterChangeWords = @"(?:穿轴处?|密封处?)?(?:轴径|轴的?直径)" + Change + Number;

    /// <summary>
    /// Both helpers bound each regex run to 100 ms and ignore case, so "3d" and "M=6" match like
    /// their upper-case forms.
    /// </summary>
    private static bool Match(string text, string pattern) =>
        Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    private static Match Find(string text, string pattern) =>
        Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Parses with the invariant culture so the dot is always the decimal point. The patterns admit
    /// only digits and one dot, so captured text always parses.
    /// </summary>
    private static double Num(Match m) => double.Parse(m.Groups["v"].Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats with at most three decimals and no trailing zeros: 30 gives "30" and 12.50 gives
    /// "12.5".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// 这一句是要零件设计的请求：套筒/闷盖/透盖/端盖叫法、6 系轴承号、轴径或要轴，
    /// 二者之一才算是“设计零件”而不是问问题或做别的。
    /// </summary>
    public static bool Wants(string text)
    {
        // Null, empty and over-600-character text is rejected before any regex runs.
        if (text is not { Length: > 0 and <= 600 })
            return false;
        // A design verb must come within 16 non-punctuation characters before a part word, as in
        // "设计一个轴承套筒". A bare part word is not enough.
        bool named = Match(text, @"(?:设计|画|绘制|做|配)[^，,。；;]{0,16}?(?:" + PartWords + ")");
        if (!named)
            return false;
        // 端盖兜底：同句有轴径，或只说“设计一个端盖”，也算零件设计请求。
        return (Match(text, @"(?<![\d.A-Za-z])(?<b>6[0-4]\d{2})(?![\d.])")
            || UsesShaft(text)
            || (Match(text, @"闷盖|透盖|端盖|轴承盖")
                && (Find(text, ShaftDiameterWords).Success
                    || Match(text, @"^\s*(?:请|帮我)?\s*设计\s*(?:一个|一件)?\s*(?:轴承)?(?:闷盖|透盖|端盖|轴承盖)\s*[。.]?\s*$"))))
            && !Match(text, @"修改|改成|改为|三维|3D|圆锥滚子|角接触|嵌入式");
    }

    /// <summary>
    /// Joins all user messages, so a condition given in an earlier turn still counts.
    /// </summary>
    public static bool Wants(IReadOnlyList<PlanningMessage> messages) => Wants(UserText(messages));

    /// <summary>这句话里要的是不是让零件跟着某根轴走（配轴/按轴）——要就必须带着那根轴设计。</summary>
    public static bool UsesShaft(string? text) => text is { Length: > 0 } && Match(text, ShaftWords);

    public static bool UsesShaft(IReadOnlyList<PlanningMessage> messages) => UsesShaft(UserText(messages));

    /// <summary>
    /// Messages are joined with a full-width comma, so the patterns' clause-limited spans, which
    /// stop at ，, never run across two messages.
    /// </summary>
    private static string UserText(IReadOnlyList<PlanningMessage> messages) =>
        string.Join("，", messages.Where(m => m.Role == "user").Select(m => m.Content));

    /// <summary>
    /// Any kind other than Sleeve and Closed maps to 透盖.
    /// </summary>
    private static string Word(PartKind k) => k switch
    {
        PartKind.Sleeve => "套筒",
        PartKind.Closed => "闷盖",
        _ => "透盖",
    };

    /// <summary>
    /// 句里点名了哪几个零件：“套筒”=套筒、“闷盖”=闷盖、“透盖”=透盖；只说“端盖/轴承盖”
    /// 而没点名闷盖或透盖时按闷盖。
    /// </summary>
    private static (PartKind[] Kinds, string? Note) Kinds(IReadOnlyList<PlanningMessage> messages)
    {
        string text = UserText(messages);
        var kinds = new List<PartKind>();
        if (Match(text, @"套筒")) kinds.Add(PartKind.Sleeve);
        if (Match(text, @"闷盖")) kinds.Add(PartKind.Closed);
        if (Match(text, @"透盖")) kinds.Add(PartKind.Through);
        // A generic cap word adds Closed only when neither 闷盖 nor 透盖 was named; a sleeve does not
        // count in that test. Example: "设计套筒和端盖" yields Sleeve and Closed plus the note, while
        // "闷盖和端盖" yields Closed alone with no note.
        if (Match(text, @"端盖|轴承盖") && !kinds.Any(k => k != PartKind.Sleeve))
        {
            kinds.Add(PartKind.Closed);
            return (kinds.ToArray(), "端盖未说闷盖还是透盖，按闷盖（不穿轴）画；要透盖可以说“改成透盖，轴径 30”");
        }
        // With no part word at all, the result is a single sleeve and a note saying so.
        return kinds.Count > 0 ? (kinds.ToArray(), null) : (new[] { PartKind.Sleeve }, "未说是套筒还是端盖，按套筒画");
    }

    /// <summary>
    /// 62 系深沟球轴承（GB/T 276）里孔径不小于给定值的最小一个；above 时取孔径大于给定值的
    /// 最小一个——透盖穿轴处轴径要走 above，内径等于穿轴径时轴穿不过轴承。
    /// </summary>
    internal static string? Bearing62(double diameter, bool above = false) => BuiltInDeepGrooveBearings.Items
        .OfType<BuiltInDeepGrooveBearingPart>()
        .Where(b => b.BearingCode is { Length: 4 } code && code.StartsWith("62", StringComparison.Ordinal)
                    && (above ? b.BoreDiameter > diameter + 1e-9 : b.BoreDiameter >= diameter - 1e-9))
        .OrderBy(b => b.BoreDiameter)
        .FirstOrDefault()?.BearingCode;

    /// <summary>
    /// 不大于轴承内径 − 5 的最大优先轴径——透盖穿轴处实际轴径的经验取值；没有则取内径 − 5。
    /// </summary>
    internal static double SealBelow(double bore) => ShaftDesignRules.PreferredDiameters
        .Where(v => v <= bore - 5 + 1e-9).DefaultIfEmpty(bore - 5).Max();

    /// <summary>
    /// Rebuilds every stored program-designed shaft from its design record and picks one. It
    /// prefers a single shaft named in the text, by full name or by the name minus 减速器 when at
    /// least two characters remain. Next come a single selected shaft, then the only shaft, then
    /// the last one with a note. Returns all nulls when no shaft rebuilds.
    /// </summary>
    private static (ShaftDesign? Shaft, string? Name, string? Note) Shaft(string text, IReadOnlyList<ParametricPartSnapshot> parts)
    {
        (ParametricPartSnapshot Part, ShaftDesign Shaft)[] shafts = (parts ?? Array.Empty<ParametricPartSnapshot>())
            .Where(ShaftDesignRequest.IsShaft)
            .Select(p =>
            {
                // Records that fail to parse, or whose stored input is rejected, are dropped
                // instead of failing the request. Their default tuples have a null Part and are
                // filtered out next.
                try
                {
                    var input = ShaftDesignRequest.Stored(JsonSerializer.Deserialize<RevolveDrawingArguments>(p.Parameters, GeometryArguments.Options)?.Design, out _);
                    return input is null ? default((ParametricPartSnapshot Part, ShaftDesign Shaft)) : (Part: p, Shaft: ShaftDesigner.Design(input));
                }
                catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
                {
                    return default((ParametricPartSnapshot Part, ShaftDesign Shaft));
                }
            })
            .Where(s => s.Part is not null)
            .ToArray();
        if (shafts.Length == 0)
            return (null, null, null);
        (ParametricPartSnapshot Part, ShaftDesign Shaft)[] named = shafts.Where(s => text.Contains(s.Part.Name, StringComparison.Ordinal)
            || ((s.Part.Name.Replace("减速器", "") is { Length: >= 2 } stem) && text.Contains(stem, StringComparison.Ordinal))).ToArray();
        (ParametricPartSnapshot Part, ShaftDesign Shaft)[] picked = shafts.Where(s => s.Part.Selected).ToArray();
        (ParametricPartSnapshot Part, ShaftDesign Shaft) chosen = named.Length == 1 ? named[0] : picked.Length == 1 ? picked[0] : shafts.Length == 1 ? shafts[0] : default;
        // Ambiguous case: several shafts are named or selected, or several shafts exist and none
        // is singled out.
        if (chosen.Part is null)
        {
            // Takes the last entry in parts order, which the note calls the last drawn.
            chosen = shafts[^1];
            return (chosen.Shaft, chosen.Part.Name, $"图里有几根程序设计的轴，按最后画的“{chosen.Part.Name}”配；要配别的可以先选中它，或说出名字");
        }
        return (chosen.Shaft, chosen.Part.Name, null);
    }

    /// <summary>
    /// 轴上挨着齿轮位的每个轴承位留给套筒的长度：轴承位长减轴承宽，再减 2（齿轮轮毂比齿轮位长 2）；
    /// 只收大于 0 的，前半根记为“左”，后半根记为“右”。
    /// </summary>
    public static IReadOnlyList<(string Side, double Room)> SleeveRooms(ShaftDesign shaft)
    {
        IReadOnlyList<ShaftSegmentDesign> segs = shaft.Segments;
        var rooms = new List<(string Side, double Room)>();
        for (int i = 0; i < segs.Count; i++)
        {
            if (segs[i].Role != ShaftSegmentRole.BearingSeat) continue;
            // Room is the seat length beyond the bearing width. A seat of 30 with a bearing 17
            // wide leaves 13.
            double room = segs[i].L - shaft.Bearing.Width;
            // Only seats next to a gear seat get a sleeve. A room of 2 or less leaves nothing
            // after the hub allowance and is skipped, so the 13 above is recorded as 11.
            bool gearSide = (i + 1 < segs.Count && segs[i + 1].Role == ShaftSegmentRole.GearSeat)
                            || (i > 0 && segs[i - 1].Role == ShaftSegmentRole.GearSeat);
            // Side comes from index position. With 7 segments, indices 0 to 2 are left and 3 to 6
            // are right.
            if (gearSide && room > 2 + 1e-9)
                rooms.Add((i < segs.Count / 2 ? "左" : "右", room - 2));
        }
        return rooms;
    }

    /// <param name="basis">设计依据：每条注记（项目、取值、来源）写进来；为 null 时不收集。</param>
    public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages, IReadOnlyList<ParametricPartSnapshot> parts, List<string> notes, List<string>? basis = null)
    {
        // All conditions come from the joined user text. Hints gather every assumption and are
        // copied into notes only after all parts are built, so a refusal leaves notes untouched.
        string text = UserText(messages);
        var hints = new List<string>();

        (PartKind[] kinds, string? kindNote) = Kinds(messages);
        if (kindNote is not null) hints.Add(kindNote);

        // 轴：句里要配轴时，找之前画的那根减速器轴
        Match code = Find(text, @"(?<![\d.A-Za-z])(?<b>6[0-4]\d{2})(?![\d.])");
        ShaftDesign? shaft = null;
        string? shaftName = null;
        // Shaft lookup runs only when the text asks for a fit to a shaft. A matched shaft's
        // bearing then overrides any code in the text.
        if (UsesShaft(text))
        {
            (ShaftDesign? found, string? foundName, string? shaftNote) = Shaft(text, parts);
            if (shaftNote is not null)
                hints.Add(shaftNote);
            shaft = found;
            shaftName = foundName;
            // The no-shaft hint is skipped when a bearing code was given, since a code is then
            // available.
            if (shaft is null && !code.Success)
                hints.Add("图里没有程序设计的减速器轴，按单独零件设计");
        }
        // Bearing priority: the shaft record first, then a code in the text, then the derivation
        // below.
        string? name = shaft?.Input.Bearing ?? (code.Success ? code.Groups["b"].Value : null);
        if (name is null)
        {
            // When only through caps are requested, Bearing62 must find a bore strictly above the
            // stated diameter, because the seal shaft has to pass through the bearing. Example: 轴径
            // 35 with only a 透盖 picks the smallest 62 bearing whose bore exceeds 35.
            bool through = kinds.Contains(PartKind.Through) && !kinds.Contains(PartKind.Sleeve);
            Match diameter = Find(text, ShaftDiameterWords);
            // Falls back to 6207 when no diameter is given or no 62 bearing is large enough.
            name = (diameter.Success ? Bearing62(Num(diameter), through) : null) ?? "6207";
            hints.Add(diameter.Success ? $"未给轴承型号，按轴径 Ø{N(Num(diameter))} 选 {name}（GB/T 276）" : $"未给轴承型号，按常用的 {name} 设计");
        }
        if (shaft is not null && code.Success && code.Groups["b"].Value != shaft.Input.Bearing)
            hints.Add($"按“{shaftName}”的轴承 {shaft.Input.Bearing} 设计（句中的 {code.Groups["b"].Value} 未采用）");

        // Each part yields one Result. The try forms the loop body, so the catch can name the
        // failing kind k; the first failure refuses the whole request and nothing is drawn.
        var results = new List<BearingParts.Result>();
        foreach (PartKind k in kinds)
        try
        {
            if (k == PartKind.Sleeve)
            {
                // An explicit length always wins over anything derived from the shaft.
                Match length = Find(text, SleeveLengthWords);
                double sleeve;
                if (length.Success)
                    sleeve = Num(length);
                else
                {
                    // Without a shaft there are no rooms, so the bearing-width fallback applies.
                    IReadOnlyList<(string Side, double Room)> rooms = shaft is not null ? SleeveRooms(shaft) : Array.Empty<(string, double)>();
                    // Side filter: only 左 keeps left rooms and only 右 keeps right rooms; both or
                    // neither keep all of them.
                    string? side = Match(text, @"左") && !Match(text, @"右") ? "左" : Match(text, @"右") && !Match(text, @"左") ? "右" : null;
                    (string Side, double Room)[] onSide = rooms.Where(r => side is null || r.Side == side).ToArray();
                    if (onSide.Length == 0)
                    {
                        sleeve = ShaftDesigner.FindBearing(name).Width;
                        hints.Add($"未给套筒长度，按轴承宽度取 {N(sleeve)}（经验，可说“套筒长 xx”修改）");
                    }
                    else if (onSide.Select(r => r.Room).Distinct().Count() > 1)
                    {
                        // Differing rooms give one sleeve per side. The extra sides are added
                        // here, and the first side's sleeve is added after them by the common Add
                        // below.
                        foreach ((string Side, double Room) extra in onSide.Skip(1))
                            results.Add(BearingParts.Sleeve(new(name, extra.Room, null)));
                        sleeve = onSide[0].Room;
                        hints.Add("两侧套筒长度不同，左右各画一个：" + string.Join("，", onSide.Select(r => r.Side + "套筒 " + N(r.Room))));
                    }
                    else
                    {
                        // Equal rooms, on one side or both, give a single sleeve.
                        sleeve = onSide[0].Room;
                        hints.Add($"套筒长按“{shaftName}”取 {N(sleeve)}（轴承位加长量 − 2，齿轮轮毂比齿轮位长 2）" + (onSide.Length > 1 ? "，两侧相同" : ""));
                    }
                }
                results.Add(BearingParts.Sleeve(new(name, sleeve, null)));
            }
            else
            {
                // A missing insert length is passed as null, which leaves the value to
                // BearingParts.Cap.
                Match insert = Find(text, InsertWords);
                double? shaftDiameter = null;
                // Only through caps carry a shaft diameter. Closed caps keep null and skip the
                // conflict check.
                if (k == PartKind.Through)
                {
                    Match dia = Find(text, ShaftDiameterWords);
                    if (dia.Success)
                        shaftDiameter = Num(dia);
                    else if (shaft?.Segments.FirstOrDefault(s => s.Role == ShaftSegmentRole.Seal) is { } seal)
                    {
                        // The matched shaft's seal segment is the next source after the text.
                        shaftDiameter = seal.D;
                        hints.Add($"穿轴处轴径按“{shaftName}”的密封段取 Ø{N(seal.D)}");
                    }
                    else
                    {
                        shaftDiameter = SealBelow(ShaftDesigner.FindBearing(name).BoreDiameter);
                        hints.Add($"透盖穿轴处轴径未给，按比轴承内径小一档取 Ø{N(shaftDiameter.Value)}（经验，可说“轴径 xx”修改）");
                    }
                }
                // A diameter at or above the bearing bore (within 1e-9) cannot pass through the
                // bearing, so the bearing wins and SealBelow replaces it. Example: 轴径 40 with a
                // bore of 35 becomes the largest preferred diameter not above 30.
                if (shaftDiameter is { } sealDia && sealDia >= ShaftDesigner.FindBearing(name).BoreDiameter - 1e-9)
                {
                    double downShifted = SealBelow(ShaftDesigner.FindBearing(name).BoreDiameter);
                    hints.Add($"有矛盾：轴径 Ø{N(sealDia)} 不小于轴承 {name} 内径 Ø{N(ShaftDesigner.FindBearing(name).BoreDiameter)}，轴穿不过轴承；按轴承定，穿轴处轴径改按 Ø{N(downShifted)} 画");
                    shaftDiameter = downShifted;
                }
                results.Add(BearingParts.Cap(new(name, k == PartKind.Through, shaftDiameter, insert.Success ? Num(insert) : null)));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return new PlanningReply(PlanningReplyKind.Refusal, $"{Word(k)}：{ex.Message}。尚未绘图。");
        }

        (string paper, double? scale, string orientation) = ShaftDesignRequest.ReadSheet(text);
        // Notes receive this method's own hints first, then each result's hints without
        // duplicates.
        notes.AddRange(hints);
        notes.AddRange(results.SelectMany(r => r.Hints).Distinct());
        bool many = results.Count > 1;
        // With several parts, each basis line is prefixed by its drawing name. Full-width
        // semicolons inside a note become commas.
        var summaries = results.SelectMany(r => r.Notes.Select(n => (many ? r.Drawing.Name + " " : "") + $"{n.Item}：{n.Value}（{n.Source}）".Replace('；', '，'))).ToArray();
        basis?.AddRange(summaries);
        // Emits one drawing.revolve.create step per result, each with the paper, scale and
        // orientation read from the text.
        string calls = JsonSerializer.Serialize(new
        {
            steps = results.Select(r => new
            {
                toolId = "drawing.revolve.create",
                arguments = RevolveDrawingTools.Encode(r.Drawing with { Paper = paper, Scale = scale, Orientation = orientation }),
            }).ToArray(),
        });
        // The first line joins all part summaries, and each basis note follows as a bullet.
        string content = string.Join("\n", new[] { "已按规则设计：" + string.Join("；", results.Select(r => r.Summary)) + "。" }.Concat(summaries.Select(i => "· " + i)));
        // Content is cut to 2000 characters; the calls are never truncated.
        return new PlanningReply(PlanningReplyKind.Plan, content.Length > 2000 ? content[..2000] : content, calls);
    }

    // ------------------------------------------------------------ 修改已画的零件

    /// <summary>零件的种类只能由存储的设计记录判定——名字可以改，记录不能。</summary>
    public static bool IsPart(ParametricPartSnapshot part) => part.Kind == "revolve"
                                                              && part.Parameters.TryGetProperty("design", out var design)
                                                              && design.ValueKind == JsonValueKind.Object
                                                              && design.TryGetProperty("kind", out var k)
                                                              && k.ValueKind == JsonValueKind.String
                                                              && k.GetString() is "gearbox-sleeve" or "bearing-cap-flange";

    /// <summary>
    /// 这一句是要改已画的套筒/端盖：有改值的动词，且有轴承号、套筒长、插入段长、轴径或
    /// 闷盖/透盖切换之一。<paramref name="named"/> 时句里还要点名零件。
    /// </summary>
    public static bool WantsChange(string? text, bool named = true)
    {
        // Null, empty and over-300-character text is not a change request.
        if (text is not { Length: >= 1 and <= 300 })
            return false;
        if (Match(text, @"^\s*(?:请|帮我)?\s*(?:画|绘制|新建|创建|生成|设计|给)"))
            return false; // 以画/设计/给开头的是新设计请求，不是修改
        // The text needs a change word and, when named is true, a part word. It must not mention a
        // numbered shaft segment, frame, scale or title block, and it needs a value pattern or a
        // kind switch. Example: "把套筒长改成 15" passes through SleeveLengthChangeWords.
        return Match(text, ChangeWords)
            && (!named || Match(text, PartWords))
            && !Match(text, @"第\s*[0-9一二三四五六七八九十]+\s*段|图框|比例尺|标题栏")
            && (Match(text, @"(?<![\d.A-Za-z])(?<b>6[0-4]\d{2})(?![\d.])")
                || Find(text, SleeveLengthChangeWords).Success
                || Find(text, InsertChangeWords).Success
                || Find(text, ShaftDiameterChangeWords).Success
                || Match(text, SwitchWords));
    }

    /// <summary>
    /// 用户的某一句是要改已画的零件。图里有轴（或没给零件表）时句里必须点名零件；
    /// 图里有别的非套筒/端盖零件而句里带轴承号时也必须点名。
    /// </summary>
    public static bool WantsChange(IReadOnlyList<PlanningMessage> messages, IReadOnlyList<ParametricPartSnapshot>? parts)
    {
        // A part name is required when a shaft is drawn or there is no parts list. It is also
        // required when other non-sleeve, non-cap parts exist and the message has no bearing code.
        // Each user message is tested on its own.
        bool shaft = parts is null || parts.Any(ShaftDesignRequest.IsShaft);
        bool others = parts is not null && parts.Any(p => !IsPart(p));
        return messages.Where(m => m.Role == "user")
            .Any(m => WantsChange(m.Content, shaft || (others && !Match(m.Content, @"(?<![\d.A-Za-z])(?<b>6[0-4]\d{2})(?![\d.])"))));
    }

    /// <summary>
    /// Modifies exactly one stored sleeve or cap: finds the target, rereads its stored input,
    /// applies only the values the text changes, rebuilds through BearingParts and returns a single
    /// drawing.part.update step. Every failure returns a refusal before the change headline reaches
    /// notes.
    /// </summary>
    public static PlanningReply Redesign(IReadOnlyList<PlanningMessage> messages,
        IReadOnlyList<ParametricPartSnapshot> parts, List<string> notes, List<string>? basis = null)
    {
        string text = UserText(messages);
        // Only parts whose design record marks them as a sleeve or a flange cap can be targets.
        ParametricPartSnapshot[] targets = parts.Where(IsPart).ToArray();
        // Switch phrases are blanked out first, so the new kind in "改成透盖" is not taken as naming
        // an existing 透盖.
        string naming = Regex.Replace(text, SwitchWords, "，", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        ParametricPartSnapshot[] mentioned = targets.Where(p => naming.Contains(p.Name, StringComparison.Ordinal)).ToArray();
        // When no name appears in the text, parts are matched by stored kind word, and 端盖/轴承盖
        // selects a cap of either kind.
        if (mentioned.Length == 0)
            mentioned = targets.Where(p => Match(naming, StoredWord(p)) || (StoredWord(p) != "套筒" && Match(naming, @"端盖|轴承盖"))).ToArray();
        ParametricPartSnapshot[] picked = targets.Where(p => p.Selected).ToArray();
        // The target is one mentioned part, or among several mentioned the single selected one.
        // With none mentioned, it is the single selected target or else the only target. Otherwise
        // it stays null.
        ParametricPartSnapshot? target = mentioned.Length == 1 ? mentioned[0]
            : mentioned.Length > 1 && mentioned.Count(p => p.Selected) == 1 ? mentioned.Single(p => p.Selected)
            : mentioned.Length == 0 && picked.Length == 1 ? picked[0]
            : mentioned.Length == 0 && targets.Length == 1 ? targets[0]
            : null;
        // Candidates for the fallbacks are put in PartChoice.LeftToRight order, taken from the
        // mentioned parts when several were named.
        ParametricPartSnapshot[] ordered = PartChoice.LeftToRight(mentioned.Length > 1 ? mentioned : targets);
        // If still undecided, the last user message goes to PartChoice.Pick, but only when that
        // message is not itself a change request.
        if (target is null && messages.LastOrDefault(m => m.Role == "user")?.Content is { } prior && !WantsChange(prior, false))
            target = PartChoice.Pick(prior, ordered);
        static string Bearing(Match m) => m.Groups["b"].Value;
        // Nothing on the drawing can be edited this way.
        if (target is null && targets.Length == 0)
            return new PlanningReply(PlanningReplyKind.Refusal, "图里没有程序设计的套筒或端盖，无法按设计条件修改。尚未改图。");
        if (target is null)
        {
            ParametricPartSnapshot[] order = mentioned.Length > 1 ? mentioned : targets;
            // The last candidate wins with a note, and that note stays in notes even if a refusal
            // follows.
            target = order[^1];
            notes.Add($"图里有几个程序设计的套筒/端盖，按最后画的“{target.Name}”修改；要改别的可以先选中它，或说出名字");
        }
        if (!target.Editable)
            return new PlanningReply(PlanningReplyKind.Refusal, $"{target.Reason ?? "这个零件的状态不能安全修改"}，原图未修改。");
        PartDesign design;
        try
        {
            // A null design becomes a JsonException, so null and malformed records get the same
            // refusal.
            design = JsonSerializer.Deserialize<RevolveDrawingArguments>(target.Parameters, GeometryArguments.Options)?.Design
                     ?? throw new JsonException();
        }
        catch (JsonException)
        {
            return new PlanningReply(PlanningReplyKind.Refusal, "这个零件的记录读不出来，原图未修改。");
        }

        var changes = new List<string>();
        // Collects every bearing code in the text; the last one is taken as the new bearing.
        MatchCollection bearings = Regex.Matches(text, @"(?<![\d.A-Za-z])(?<b>6[0-4]\d{2})(?![\d.])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        BearingParts.Result result;
        try
        {
            // The kind string decides the input type. Anything other than a sleeve is read as an
            // end-cap input, which IsPart limits to the flange cap.
            if (design.Kind == "gearbox-sleeve")
            {
                var input = JsonSerializer.Deserialize<SleeveInput>(design.Input, GeometryArguments.Options)!;
                var next = input;
                // A code equal to the stored bearing is not a change.
                if (bearings.Count > 0 && Bearing(bearings[^1]) is var sleeveBearing && sleeveBearing != input.Bearing)
                {
                    changes.Add($"轴承 {input.Bearing}→{sleeveBearing}");
                    next = next with { Bearing = sleeveBearing };
                }
                var length = Find(text, SleeveLengthChangeWords);
                // Lengths are compared exactly, so restating the same value adds no change entry.
                if (length.Success && Num(length) != input.Length)
                {
                    changes.Add($"套筒长 {N(input.Length)}→{N(Num(length))}");
                    next = next with { Length = Num(length) };
                }
                result = BearingParts.Sleeve(next);
                // The rebuilt record stores the new input, serialized with the same options.
                design = new(design.Kind, JsonSerializer.SerializeToElement(next, GeometryArguments.Options), null);
            }
            else
            {
                var input = JsonSerializer.Deserialize<EndCapInput>(design.Input, GeometryArguments.Options)!;
                var next = input;
                if (bearings.Count > 0 && Bearing(bearings[^1]) is var capBearing && capBearing != input.Bearing)
                {
                    changes.Add($"轴承 {input.Bearing}→{capBearing}");
                    next = next with { Bearing = capBearing };
                }
                Match kind = Find(text, SwitchWords);
                // Switches only when the requested kind differs from the stored one. Through to
                // closed clears the shaft diameter; closed to through keeps any existing value,
                // and a missing one is defaulted below.
                if (kind.Success && (kind.Groups["to"].Value == "透盖") != input.Through)
                {
                    changes.Add(input.Through ? "透盖→闷盖" : "闷盖→透盖");
                    next = next with { Through = !input.Through, ShaftDiameter = input.Through ? null : next.ShaftDiameter };
                }
                Match insert = Find(text, InsertChangeWords);
                if (insert.Success && Num(insert) != input.M)
                {
                    changes.Add($"插入段长 {(input.M is { } pm ? N(pm) : "默认")}→{N(Num(insert))}");
                    next = next with { M = Num(insert) };
                }
                // The shaft diameter is read only when the resulting cap is a through cap; on a
                // closed cap it is ignored.
                if (next.Through)
                {
                    Match shaft = Find(text, ShaftDiameterChangeWords);
                    if (shaft.Success && Num(shaft) != input.ShaftDiameter)
                    {
                        changes.Add($"穿轴处轴径 {(input.ShaftDiameter is { } pd ? $"Ø{N(pd)}" : "无")}→Ø{N(Num(shaft))}");
                        next = next with { ShaftDiameter = Num(shaft) };
                    }
                }
                // The conflict check runs before the default, so a stated diameter that fails it
                // is replaced and reported. Example: Ø35 against a bore of 35 gives SealBelow(35).
                if (next.Through && next.ShaftDiameter is { } conflict && conflict >= ShaftDesigner.FindBearing(next.Bearing).BoreDiameter - 1e-9)
                {
                    double corrected = SealBelow(ShaftDesigner.FindBearing(next.Bearing).BoreDiameter);
                    next = next with { ShaftDiameter = corrected };
                    notes.Add($"有矛盾：穿轴处轴径 Ø{N(conflict)} 不小于轴承 {next.Bearing} 内径 Ø{N(ShaftDesigner.FindBearing(next.Bearing).BoreDiameter)}，轴穿不过轴承；按轴承定，轴径改按 Ø{N(corrected)} 画");
                }
                // Reached for a through cap that still has no diameter, for example right after a
                // closed-to-through switch.
                if (next.Through && next.ShaftDiameter is null)
                {
                    double defaulted = SealBelow(ShaftDesigner.FindBearing(next.Bearing).BoreDiameter);
                    next = next with { ShaftDiameter = defaulted };
                    notes.Add($"改成透盖未给穿轴处轴径，按比轴承内径小一档取 Ø{N(defaulted)}（经验，可说“轴径 xx”修改）");
                }
                result = BearingParts.Cap(next);
                design = new(design.Kind, JsonSerializer.SerializeToElement(next, GeometryArguments.Options), null);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or JsonException)
        {
            // Any failure here leaves the drawing unchanged, with no headline in notes.
            return new PlanningReply(PlanningReplyKind.Refusal, $"{ex.Message}。原图未修改。");
        }
        // A bearing code that matches the stored one gets its own refusal wording. Automatic
        // corrections do not count as changes.
        if (changes.Count == 0 && bearings.Count > 0)
            return new PlanningReply(PlanningReplyKind.Refusal, $"“{target.Name}”的轴承已经是 {Bearing(bearings[^1])}，没有要改的。原图未修改。");
        if (changes.Count == 0)
            return new PlanningReply(PlanningReplyKind.Refusal, $"没看出“{target.Name}”要改哪个设计条件（轴承、套筒长、插入段长、轴径、闷盖/透盖）。原图未修改。");

        // The headline goes first in notes, ahead of any target-choice or correction notes already
        // added.
        notes.Insert(0, "已按新条件重新设计：" + string.Join("，", changes));
        notes.AddRange(result.Hints);
        basis?.AddRange(result.Notes.Select(n => $"{n.Item}：{n.Value}（{n.Source}）".Replace('；', '，')).ToArray());
        string calls = JsonSerializer.Serialize(new
        {
            steps = new[]
            {
                new
                {
                    // The single update step carries the snapshot's id, revision and state token
                    // along with the rebuilt design.
                    toolId = "drawing.part.update",
                    arguments = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
                    {
                        ["targetId"] = target.Id,
                        ["expectedRevision"] = target.Revision,
                        ["stateToken"] = target.StateToken,
                        ["design"] = design,
                    }, GeometryArguments.Options),
                },
            },
        });
        return new PlanningReply(PlanningReplyKind.Plan,
            $"按新条件重新设计“{target.Name}”：{string.Join("，", changes)}。\n{result.Summary}",
            calls);
    }

    /// <summary>已画零件按存储的设计记录叫什么：套筒、透盖或闷盖。</summary>
    internal static string StoredWord(ParametricPartSnapshot p)
    {
        // GetProperty throws when design or kind is missing, so callers pass only parts accepted
        // by IsPart.
        JsonElement design = p.Parameters.GetProperty("design");
        if (design.GetProperty("kind").GetString() == "gearbox-sleeve")
            return "套筒";
        // A cap counts as 透盖 only when input.through is JSON true. A missing, false or non-object
        // input reads as 闷盖.
        return design.TryGetProperty("input", out JsonElement input) && input.ValueKind == JsonValueKind.Object
               && input.TryGetProperty("through", out JsonElement through) && through.ValueKind == JsonValueKind.True
            ? "透盖" : "闷盖";
    }

    /// <summary>轴承号匹配里 b 组的轴承号。</summary>
    internal static string BearingCode(Match m) => m.Groups["b"].Value;

    /// <summary>
    /// Order matters only through Kinds, which adds sleeve, then closed, then through; that fixes
    /// the order in which parts are designed and drawn.
    /// </summary>
    private enum PartKind
    {
        Sleeve = 0,
        Closed = 1,
        Through = 2,
    }
}
