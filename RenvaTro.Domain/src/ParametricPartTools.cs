/*
 * Turns a change request into new recorded parameters for a part that is already on the drawing.
 * IsUpdateRequest decides whether text asks for a change rather than a new drawing, and
 * ResolveTarget picks the part. Apply checks the snapshot's id, revision and state token, then
 * branches on part kind and on whether the update carries a redesign, a field patch or a sheet
 * change. Each branch merges over the recorded parameters, refits paper and scale through FitSheet
 * when asked or when the kept scale overflows, tries a repair when validation fails, and either
 * returns the encoded parameters or throws ArgumentException without touching the snapshot.
 * Changes compares the recorded JSON with the returned JSON to list what actually moved.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

// Editing of parametric parts already on the drawing: the instruction, the state check,
// the patch merge and the sheet refit are kept together.
namespace RenvaTro.Domain;

/// <summary>
/// Holds no state beyond constants, so every method works only on its arguments.
/// </summary>
public static class ParametricPartTools
{
    public const string ReadId = "drawing.part.read";
    /// <summary>
    /// The step name the Guide text tells the model to output, once per change.
    /// </summary>
    public const string UpdateId = "drawing.part.update";

    /// <summary>
    /// Instruction text sent with the part context. It asks for a single update step and for
    /// targetId, expectedRevision and stateToken copied unchanged from one clear target, which are
    /// the same three values Apply compares. It asks that only the fields the user named be filled,
    /// and it lists per kind which fields exist and which arrays replace wholesale. Scale is
    /// written as the denominator, so 1:2 is 2 and 2:1 is 0.5. Keep it in step with the patch
    /// records and the Apply branches.
    /// </summary>
    public const string Guide =
        "已有参数化零件修改：只输出一个drawing.part.update步骤，不新建图、不调用基础编辑。"
        + "上下文parametricParts包含真实零件id、kind、revision、stateToken和原参数。"
        + "targetId/expectedRevision/stateToken必须原样取自同一个明确目标；多个同名对象且无法确定时询问，不默认最后一张。"
        + "仅填写用户要求改变的patch字段，未填字段原样保留。plate支持w/h/t/r/c/holes/name/material/tech/title/profile/removeProfile；profile是闭合凸轮廓，未要求改变段类型时保留原直线的radius=null，不得把新的圆弧半径填到直线；修改时w/h须匹配真实外形，孔组datum基准保留会自动重算；removeProfile=true恢复矩形，不能与profile同时提供；revolve.segments是局部轴段修改列表，index从0开始，每项只填要改的l/d/bore，不替换其它轴段；支持chamfer、boltCircle、removeBoltCircle、keyways、endView、名称材料技术要求标题。数组holes/keyways/tech是整体替换，空数组清空；改板长宽时孔坐标不会自动改变，用户要求保持孔边距须同时调整对应孔组。原点保持；默认保持图框和比例，用户要求自动适配图幅或允许调整排版时plate.autoFit=true重新选图幅比例（仍检查其它零件避让）；只改比例或重新选图幅比例（板件、回转体）用sheet：sheet.scale=比例数（1:2填2，2:1填0.5）、sheet.paper=A0~A4、sheet.orientation=landscape/portrait，只填用户提到的；sheet.autoFit=true重新选择；程序在一个事务内原位更新视图、尺寸与剖面线并独立核验。editable=false不能修改，解释reason并请用户选择处理方式。bend（钣金折弯件）和profile（型材）的补丁与新建表单字段相同（bend：legs/directions/width/thickness/innerRadius/holes/name/material/tech；profile：kind/spec/length/name/material/tech），只填要改的字段，legs、holes等数组整体替换（改某一段长度时给出全部段长）。不编造尺寸，不更改无关参数。";

    /// <summary>
    /// Formats with at most three decimals in the invariant culture, so a note reads 12.5 or 3.142
    /// whatever the machine locale.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// True only when the text is not a BOM row request, does not open with a drawing verb
    /// (optionally after 请 or 帮我), and contains a change verb or 改 followed by a number. For
    /// example, "帮我画一块板" fails the second test while "外径改成Ø40" passes. Each regex has a 100 ms
    /// timeout, so very long input throws RegexMatchTimeoutException instead of stalling.
    /// </summary>
    public static bool IsUpdateRequest(string text) => !BomRowRequest.Wants(text)
        && !System.Text.RegularExpressions.Regex.IsMatch(
            text,
            @"^\s*(?:请|帮我)?\s*(?:画|绘制|新建|创建|生成|设计)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100))
        && System.Text.RegularExpressions.Regex.IsMatch(
            text,
            @"修改|改成|改为|改到|改大|改小|调大|调小|调整|改一下|加长|缩短|增大|减小|补上|补充|增加|添加|保持对称|改\s*[ØΦφ]?\s*\d",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

    // A part the user names wins. Otherwise the one part they have selected, and failing
    // that the only part there is — two parts nobody named is a question, not a gamble.
    public static ParametricPartSnapshot? ResolveTarget(IReadOnlyList<ParametricPartSnapshot> parts, string input)
    {
        // Uses an ordinal substring match, so a name contained in another part's name matches
        // both: an input mentioning 齿轮轴 also matches a part named 轴.
        var namedHere = parts.Where(part => !string.IsNullOrWhiteSpace(part.Name)
            && input.Contains(part.Name, StringComparison.Ordinal)).ToArray();
        // Two or more named parts give null so the caller must ask; the selection is not consulted
        // to break the tie.
        if (namedHere.Length > 0) return namedHere.Length == 1 ? namedHere[0] : null;
        var selected = parts.Where(part => part.Selected).ToArray();
        // With nothing selected, a lone part is taken; an empty list also ends here and gives
        // null.
        if (selected.Length == 0) return parts.Count == 1 ? parts[0] : null;
        // Several selected parts are as ambiguous as several named ones.
        return selected.Length == 1 ? selected[0] : null;
    }

    /// <summary>
    /// Only a JSON object counts as a patch; an absent element, null, array or scalar gives null,
    /// which sends Apply on to the kind-mismatch error.
    /// </summary>
    private static JsonElement? Patch(JsonElement? patch) => patch is { ValueKind: JsonValueKind.Object } value ? value : null;

    // Keys are taken from what the part recorded. A patch spelled "W" must
    // replace "w", never leave the old key behind competing with the new one.
    private static JsonElement Merge(JsonElement recorded, JsonElement patch)
    {
        // Works on a parsed copy of the recorded JSON, so the snapshot's element is never altered.
        var merged = (JsonNode.Parse(recorded.GetRawText())!).AsObject();
        foreach (var property in patch.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Null) continue; // Null means "keep as-is".
            // A case-insensitive lookup against the recorded keys: patch "W" over recorded "w"
            // writes to "w", and a key with no recorded match is added under the patch's spelling.
            var key = merged.Select(p => p.Key).FirstOrDefault(
                k => k.Equals(property.Name, StringComparison.OrdinalIgnoreCase)) ?? property.Name;
            // The whole value is replaced, so arrays such as legs or holes must be sent in full.
            merged[key] = JsonNode.Parse(property.Value.GetRawText());
        }

        // Assumptions describe the old parameters and are dropped from every merged result.
        merged.Remove("assumptions");
        return JsonSerializer.SerializeToElement(merged);
    }

    /// <summary>
    /// Reads drawing.part.update arguments: an object without repeated fields, the three identity
    /// values Apply compares, at most one kind of parameter patch, and at least one change. The
    /// values themselves are checked by Apply against the recorded part.
    /// </summary>
    public static ToolArgumentValidation Decode(JsonElement? payload, out ParametricPartUpdate? update)
    {
        update = null;
        try
        {
            if (payload is not { ValueKind: JsonValueKind.Object } arguments || ToolCatalog.HasDuplicateFields(arguments)) throw new JsonException();
            var decoded = JsonSerializer.Deserialize<ParametricPartUpdate>(arguments, GeometryArguments.Options) ?? throw new JsonException();
            if (string.IsNullOrWhiteSpace(decoded.TargetId) || decoded.TargetId.Length > 128 || decoded.ExpectedRevision < 0
                || string.IsNullOrWhiteSpace(decoded.StateToken) || decoded.StateToken.Length > 256)
                return ToolArgumentValidation.Invalid("invalid_part_update", "零件修改须原样给出目标零件的targetId、expectedRevision和stateToken；原图未修改。");
            var kinds = new object?[] { decoded.Plate, decoded.Revolve, decoded.Bend, decoded.Profile }.Count(patch => patch is not null);
            if (kinds > 1)
                return ToolArgumentValidation.Invalid("invalid_part_update", "一次修改只能针对一种零件的参数；原图未修改。");
            if (kinds == 0 && decoded.Sheet is null && decoded.Design is null)
                return ToolArgumentValidation.Invalid("invalid_part_update", "零件修改没有给出要改的参数；原图未修改。");
            update = decoded;
            return ToolArgumentValidation.Validated();
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_part_update", "零件修改参数类型不正确、缺少目标标识或含未知字段；原图未修改。");
        }
    }

    /// <summary>
    /// Without a notes list, the refit and repair notes are discarded.
    /// </summary>
    public static JsonElement Apply(ParametricPartSnapshot target, ParametricPartUpdate update) => Apply(target, update, null);

    /// <summary>
    /// Overflow is detected only by the 超出图框 wording in the layout notes, so the check depends on
    /// that exact text.
    /// </summary>
    private static bool Overflows(string[]? notes) =>
        notes != null && notes.Any(note => note.Contains("超出图框", StringComparison.Ordinal));

    // Already-recorded keys keep their place; new keys come after, in patch order, and the patched value wins.
    private static Dictionary<string, string>? MergeTitle(Dictionary<string, string>? old, Dictionary<string, string>? patch)
    {
        // A null patch returns the old dictionary itself. For example, old {图号:A1, 比例:1:2} with
        // patch {比例:1:5, 校核:X} gives {图号:A1, 比例:1:5, 校核:X}.
        if (patch is null) return old;
        // Grouping by key and taking the last pair is what lets the patch value replace the old
        // one.
        return (old ?? new Dictionary<string, string>()).Concat(patch)
            .GroupBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// These three give FitSheet its revolve frame, overflow and sheet-setting delegates; each
    /// frame or overflow call runs Layout again.
    /// </summary>
    private static FrameOptions RevolveFrame(RevolveDrawingArguments a) => RevolveDrawingTools.Layout(a).Frame;
    private static bool RevolveOverflows(RevolveDrawingArguments a) => Overflows(RevolveDrawingTools.Layout(a).Notes);
    private static RevolveDrawingArguments WithRevolveSheet(RevolveDrawingArguments a, string? paper, double? scale, string? orientation) => a with { Paper = paper, Scale = scale, Orientation = orientation };

    // An explicit scale is kept and the paper grows to fit; an explicit paper or orientation keeps
    // the recorded scale when it fits and otherwise lets the layout choose one; autoFit chooses afresh.
    private static T FitSheet<T>(T part, SheetFitPatch sheet, string? paper, Func<T, FrameOptions> frame,
        Func<T, bool> overflows, Func<T, string?, double?, string?, T> withSheet, List<string>? notes)
    {
        // Produces the paper plus 横向 for landscape or 纵向 for anything else, e.g. "A3横向", for notes
        // only.
        string Sheet(FrameOptions f) => f.Paper + (f.Orientation == "landscape" ? "横向" : "纵向");

        if (sheet.AutoFit)
        {
            // The scale is checked before any layout, so an invalid scale fails even under
            // autoFit.
            if (sheet.Scale is { } wanted && !DrawingScale.Valid(wanted))
                throw new ArgumentException("比例请用国标比例，如 1:1、1:2、1:5 或 2:1、5:1");
            var fitted = withSheet(part, sheet.Paper, sheet.Scale, sheet.Orientation);
            // Nothing was pinned, so the layout chose freely; the result is returned with no
            // overflow check and no note.
            if (sheet.Paper == null && sheet.Scale is null && sheet.Orientation == null) return fitted;
            // Something was pinned and the layout could not fit around it. The message names which
            // pinned values caused this, and nothing is returned.
            if (overflows(fitted))
            {
                string message;
                if (sheet.Paper != null && sheet.Scale is { } both)
                    message = $"按 {sheet.Paper} {DrawingScale.Text(both)} 放不下，原图未修改；可以只写比例（程序选图幅）或只写图幅（程序选比例）";
                else if (sheet.Scale is { } only)
                    message = "按 " + DrawingScale.Text(only) + " 出图，A0 也放不下，原图未修改；请换更小的比例";
                else if (sheet.Paper != null)
                    message = sheet.Paper + " 图幅放不下，原图未修改；请换更大的图幅";
                else
                    message = "按所写方向放不下，原图未修改；请换另一方向或写明图幅";
                throw new ArgumentException(message);
            }
            // Reads back the paper, orientation and scale the layout settled on, so the note
            // reports them.
            var chosen = frame(fitted);
            // When paper, orientation and scale were all written, auto had nothing to choose, and
            // the note says so.
            notes?.Add(sheet.Paper != null && sheet.Scale is not null && sheet.Orientation != null
                ? "图幅、方向和比例都已写定，“自动”不起作用，已按所写出图"
                : "已重新选为 " + Sheet(chosen) + " " + DrawingScale.Text(chosen.Scale));
            return fitted;
        }

        // Without autoFit, the current frame supplies the fallbacks.
        var current = frame(part);
        // The paper argument is the recorded paper the caller passes in, not the requested one.
        var nextPaper = sheet.Paper ?? paper;
        // A new paper without an orientation clears the orientation so the layout picks one for
        // that sheet; otherwise the recorded orientation stays.
        var nextOrientation = sheet.Orientation ?? (sheet.Paper != null ? null : current?.Orientation);
        // An explicit scale is first tried on the written or recorded paper. For example, 1:2
        // (scale 2) on a recorded A3: if that overflows and no paper or orientation was written,
        // the scale is retried with both free, and the sheet the layout picks, say A2, is then
        // pinned in the result.
        if (sheet.Scale is { } scale)
        {
            if (!DrawingScale.Valid(scale))
                throw new ArgumentException("比例请用国标比例，如 1:1、1:2、1:5 或 2:1、5:1");
            var asWritten = withSheet(part, nextPaper, scale, nextOrientation);
            if (!overflows(asWritten)) return asWritten;
            // A paper or orientation the user wrote is never overridden; the request is refused
            // instead.
            if (sheet.Paper != null || sheet.Orientation != null)
                throw new ArgumentException($"按 {nextPaper} {DrawingScale.Text(scale)} 放不下，原图未修改；可以只写比例（程序选图幅）或只写图幅（程序选比例）");
            var anyPaper = withSheet(part, null, scale, null);
            if (overflows(anyPaper))
                throw new ArgumentException("按 " + DrawingScale.Text(scale) + " 出图，A0 也放不下，原图未修改；请换更小的比例");
            var larger = frame(anyPaper);
            notes?.Add($"按 {DrawingScale.Text(scale)} 出图，原 {paper} 图幅放不下，已换为 {Sheet(larger)}");
            // Writes the chosen paper and orientation back explicitly alongside the requested
            // scale.
            return withSheet(part, larger.Paper, scale, larger.Orientation);
        }

        // No scale, paper or orientation was written, so there is nothing to refit and the part
        // comes back unchanged.
        if (sheet.Paper == null && sheet.Orientation == null) return part;
        // A paper or orientation change keeps the recorded scale when it fits. Otherwise the scale
        // is freed on that paper and the layout's choice is pinned; moving an A2 1:1 drawing to A4
        // might come back at 1:2 with a note.
        var keptScale = withSheet(part, nextPaper, current?.Scale, nextOrientation);
        if (!overflows(keptScale)) return keptScale;
        var anyScale = withSheet(part, nextPaper, null, nextOrientation);
        // If even a free scale overflows, the paper itself is too small.
        if (overflows(anyScale))
            throw new ArgumentException(nextPaper + " 图幅放不下，原图未修改；请换更大的图幅");
        var rescaled = frame(anyScale);
        notes?.Add(Sheet(rescaled) + " 按原比例放不下，已改为 " + DrawingScale.Text(rescaled.Scale));
        return withSheet(part, nextPaper, rescaled.Scale, rescaled.Orientation);
    }

    public static JsonElement Apply(ParametricPartSnapshot target, ParametricPartUpdate update, List<string>? notes)
    {
        // The snapshot's own reason is passed on when it has one.
        if (!target.Editable)
            throw new ArgumentException(target.Reason ?? "原零件状态不能安全修改");
        // All three values must match the snapshot the request was built from. A mismatch in any
        // one means the part changed after it was read, so the update is refused rather than
        // merged onto newer state.
        if (target.Id != update.TargetId
            || target.Revision != update.ExpectedRevision
            || target.StateToken != update.StateToken)
            throw new ArgumentException("零件已发生变化，请重新读取后修改");

        // For a redesign, the plate is regenerated from the design and only identity, title, frame
        // and sheet settings carry over. Material carries over only when the new design leaves it
        // null.
        if (target.Kind == "plate" && update.Design is { } pd)
        {
            var old = JsonSerializer.Deserialize<PlateDrawingArguments>(target.Parameters, GeometryArguments.Options)
                ?? throw new ArgumentException("板件记录无效");
            var fresh = PartSentenceEdit.RedrawPlate(pd);
            var next = fresh with
            {
                Name = old.Name, Material = fresh.Material ?? old.Material, Title = old.Title,
                Origin = old.Origin, Frame = old.Frame, Dimensions = old.Dimensions,
                Paper = old.Paper, Scale = old.Scale, Orientation = old.Orientation,
            };
            // If the recorded scale overflows for the redrawn plate, FitSheet gets a patch
            // carrying only that scale. This keeps the scale and grows the paper, or throws when
            // even A0 is too small.
            if (next.Frame && old.Scale is { } pKeep && Overflows(PlateDrawingTools.Layout(next).Notes)) // 不动比例，换图幅
                next = FitSheet(next, new SheetFitPatch(pKeep, false, default, default), old.Paper,
                    a => PlateDrawingTools.Layout(a).Frame, a => Overflows(PlateDrawingTools.Layout(a).Notes),
                    (a, paper, scale, orientation) => a with { Paper = paper, Scale = scale, Orientation = orientation }, notes);
            // The Encode and Decode round trip is the validity test, and it is the decoded
            // arguments that get encoded, not next.
            if (!PlateDrawingTools.Decode(PlateDrawingTools.Encode(next), out var valid).Valid)
                throw new ArgumentException("按修改后的需求画不出这块板，原图未修改");
            return PlateDrawingTools.Encode(valid);
        }

        if (target.Kind == "plate" && (update.Plate is not null || update.Sheet is not null))
        {
            // A sheet-only update uses an all-empty patch, so the merge below keeps every field.
            var patch = update.Plate ?? new PlateParameterPatch(null, null, null, null, null, null, null, null, null, null, false, false, null);
            var old = JsonSerializer.Deserialize<PlateDrawingArguments>(target.Parameters, GeometryArguments.Options)
                ?? throw new ArgumentException("板件记录无效");

            // Lock what the drawing uses. Scale and paper are recorded only after the layout
            // reads them, so an old drawing has "frame": true with no values on it.
            if (old.Frame && (old.Paper is null || old.Scale is null || old.Orientation is null))
            {
                var used = PlateDrawingTools.Layout(old).Frame;
                old = old with { Paper = used.Paper, Scale = used.Scale, Orientation = used.Orientation };
            }

            // AutoFit clears the sheet so the layout chooses paper and scale afresh.
            if (patch.AutoFit) old = old with { Paper = null, Scale = null, Orientation = null };

            // Each null patch field keeps the old value, and holes and tech replace wholesale.
            // removeProfile wins over a profile sent with it. The recorded design is dropped
            // whenever PartSentenceEdit.Text finds text in it, as in the bend branch.
            var next = old with
            {
                W = patch.W ?? old.W, H = patch.H ?? old.H, T = patch.T ?? old.T, R = patch.R ?? old.R, C = patch.C ?? old.C,
                Holes = patch.Holes ?? old.Holes, Name = patch.Name ?? old.Name, Material = patch.Material ?? old.Material,
                Tech = patch.Tech ?? old.Tech,
                Title = MergeTitle(old.Title, patch.Title),
                Profile = patch.RemoveProfile ? null : patch.Profile ?? old.Profile,
                Assumptions = null,
                Design = PartSentenceEdit.Text(old.Design) == null ? old.Design : null,
            };

            if (update.Sheet is { } ps)
                next = FitSheet(next, ps, old.Paper, a => PlateDrawingTools.Layout(a).Frame,
                    a => Overflows(PlateDrawingTools.Layout(a).Notes),
                    (a, paper, scale, orientation) => a with { Paper = paper, Scale = scale, Orientation = orientation }, notes);

            var overlaid = PlateDrawingTools.Decode(PlateDrawingTools.Encode(next), out var valid);
            // Repair is tried only when no new profile was given; an explicit profile that fails
            // is reported, not altered.
            if (!overlaid.Valid && patch.Profile is null && PartRepair.Plate(next, notes ?? new()) is { } fixedUp
                && PlateDrawingTools.Decode(PlateDrawingTools.Encode(fixedUp), out var repaired).Valid)
                return PlateDrawingTools.Encode(repaired);
            if (!overlaid.Valid)
            {
                var hint = "";
                // When the segment counts match, the error names the first segment whose
                // line-or-arc type flipped, e.g. a line at segment 2 turned into an R5 arc.
                if (old.Profile is { } op && next.Profile is { } np && op.Segments.Length == np.Segments.Length)
                    for (var si = 0; si < op.Segments.Length; si++)
                        if (op.Segments[si] is { } os && np.Segments[si] is { } ns)
                            if ((os.Radius is null) != (ns.Radius is null))
                            { hint = $" 原轮廓第{si + 1}段为{(os.Radius is null ? "直线" : "圆弧")}，新补丁却改成{(ns.Radius is null ? "直线" : $"R{ns.Radius}圆弧")}；请核对所需修改，不改变未要求更改的线弧类型。"; break; }
                throw new ArgumentException(overlaid.Message + hint);
            }
            return PlateDrawingTools.Encode(valid);
        }

        if (target.Kind == "revolve" && update.Design is { } rd)
        {
            // A redesign and per-segment edits cannot be combined in one update.
            if (update.Revolve is not null)
                throw new ArgumentException("按设计条件重设计时不能同时改单段尺寸，原图未修改");
            var old = JsonSerializer.Deserialize<RevolveDrawingArguments>(target.Parameters, GeometryArguments.Options)
                ?? throw new ArgumentException("回转体记录无效");
            if (old.Frame && (old.Paper is null || old.Scale is null || old.Orientation is null))
            {
                var used = RevolveDrawingTools.Layout(old).Frame;
                old = old with { Paper = used.Paper, Scale = used.Scale, Orientation = used.Orientation };
            }
            // Recorded overrides carry through unless the new design brings its own.
            if (rd.Overrides is null && old.Design?.Overrides is { } recordedMarks && old.Design.Kind == rd.Kind)
                rd = rd with { Overrides = recordedMarks };
            // Overrides are applied to the fresh redraw, and any adjustments they cause are added
            // to notes.
            var redrawn = DesignOverrides.Apply(rd, PartDesigns.Redraw(rd), notes);

            // A name the user gave sticks; the old design's default name moves on to the new default.
            string? formName = null;
            // Finds the old design's default name; a design with a problem or a redraw that throws
            // leaves formName null, and the old name then stays.
            if (old.Design is { } formDesign && PartDesigns.Problem(formDesign) is null)
                try { formName = PartDesigns.Redraw(formDesign).Name; } catch (ArgumentException) { }
            // If the recorded name equals that default, the new design's default takes its place.
            // For example, 阶梯轴 follows the redesign, while a user-given 输出轴 stays.
            var next = redrawn with
            {
                Name = formName is not null && old.Name == formName ? redrawn.Name : old.Name,
                Material = old.Material ?? redrawn.Material, Title = old.Title, Origin = old.Origin,
                Frame = old.Frame, Dimensions = old.Dimensions, Paper = old.Paper, Scale = old.Scale, Orientation = old.Orientation,
            };
            // An explicit sheet request wins; otherwise only an overflow at the kept scale
            // triggers the keep-scale refit.
            if (update.Sheet is { } rs)
                next = FitSheet(next, rs, old.Paper, RevolveFrame, RevolveOverflows, WithRevolveSheet, notes);
            else if (next is { Frame: true, Scale: { } rs0 } && Overflows(RevolveDrawingTools.Layout(next).Notes))
                next = FitSheet(next, new SheetFitPatch(rs0, false, default, default), old.Paper,
                    a => RevolveDrawingTools.Layout(a).Frame, a => Overflows(RevolveDrawingTools.Layout(a).Notes),
                    (a, paper, scale, orientation) => a with { Paper = paper, Scale = scale, Orientation = orientation }, notes);
            // Edge repair runs before validation, and PartRepair is tried only if the repaired
            // part still fails.
            next = RevolveEdges.Repair(next, notes);
            var ok = RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(next), out var drawn);
            if (!ok.Valid && PartRepair.Revolve(next, notes ?? new()) is { } fixedRevolve
                && RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(fixedRevolve), out var repairedRevolve).Valid)
                return RevolveDrawingTools.Encode(repairedRevolve);
            if (!ok.Valid) throw new ArgumentException(ok.Message);
            return RevolveDrawingTools.Encode(drawn);
        }
        if (target.Kind == "revolve" && (update.Revolve is not null || update.Sheet is not null))
        {
            // A sheet-only update uses an all-empty patch, so every recorded field is kept.
            var revolvePatch = update.Revolve ?? new RevolveParameterPatch(null, null, null, false, null, null, null, null, null, null, null, null, false, null);
            var baseline = JsonSerializer.Deserialize<RevolveDrawingArguments>(target.Parameters, GeometryArguments.Options)
                ?? throw new ArgumentException("回转体记录无效");
            // A missing sheet axis takes the recorded sheet, so restate it rather than refit one
            // axis at a time.
            if (baseline.Frame && (baseline.Paper is null || baseline.Scale is null || baseline.Orientation is null))
            {
                var used = RevolveDrawingTools.Layout(baseline).Frame;
                baseline = baseline with { Paper = used.Paper, Scale = used.Scale, Orientation = used.Orientation };
            }
            // Working copy of the segments. Set writes into it and records each explicit value, so
            // end ranges and per-segment edits can be checked against each other and the end
            // constraint can mirror them.
            var segments = baseline.Segments.ToArray();
            var explicitValues = new Dictionary<(int Index, string Field), double>();
            // A null value leaves the field alone. A second write to the same field must match
            // within 1e-7: segment 0 set to d=40 and an end range setting d=45 throws, while two
            // writes of 40 pass.
            void Set(int index, string field, double? value)
            {
                if (value is null) return;
                if (index < 0 || index >= segments.Length) throw new ArgumentException($"第{index + 1}轴段不存在，原图未修改");
                // 端部范围与单段修改写到同一处：同值放行，不同值报错
                if (explicitValues.TryGetValue((index, field), out var prev) && Math.Abs(prev - value.Value) > 1e-7)
                    throw new ArgumentException("端部范围与单段修改的尺寸冲突，请统一修改值");
                explicitValues[(index, field)] = value.Value;
                // Any field name other than d or l writes Bore.
                segments[index] = field switch
                {
                    "d" => segments[index] with { D = value.Value },
                    "l" => segments[index] with { L = value.Value },
                    _ => segments[index] with { Bore = value.Value },
                };
            }
            foreach (var segment in revolvePatch.Segments ?? [])
            {
                // Only the upper bound is checked here; Set rejects a negative index, but only
                // when a value is present.
                if (segment.Index >= segments.Length) throw new ArgumentException($"第{segment.Index + 1}轴段不存在，原图未修改");
                Set(segment.Index, "d", segment.D);
                Set(segment.Index, "l", segment.L);
                Set(segment.Index, "bore", segment.Bore);
            }
            if (revolvePatch.Ends is { } endPatch)
            {
                // left is the first segment, right the last, and any other scope means both.
                // Distinct stops a one-segment part being written twice; on a part with no
                // segments, a non-null end value throws.
                var ends = endPatch.Scope switch { "left" => new[] { 0 }, "right" => new[] { segments.Length - 1 }, _ => new[] { 0, segments.Length - 1 } };
                foreach (var index in ends.Distinct())
                {
                    Set(index, "d", endPatch.D);
                    Set(index, "l", endPatch.L);
                    Set(index, "bore", endPatch.Bore);
                }
            }
            // Removal wins; otherwise the patch's constraint is used, and then the recorded one.
            var patchConstraint = revolvePatch.RemoveEndConstraint ? null : revolvePatch.EndConstraint ?? baseline.EndConstraint;
            // A single segment has no opposite end to mirror.
            if (patchConstraint is { } endConstraint && segments.Length > 1)
            {
                // 只修改一端时镜像另一端，否则新对端沿用旧值会让约束静默失效。
                foreach (var field in new[] { ("d", endConstraint.Diameter), ("l", endConstraint.Length), ("bore", endConstraint.Bore) })
                    if (field.Item2)
                    {
                        // The front value is mirrored first. With three segments and a diameter
                        // constraint, setting segment 0 to d=50 also sets segment 2 to d=50. If
                        // both ends were written with different values, the mirror write hits
                        // Set's conflict error.
                        if (explicitValues.TryGetValue((0, field.Item1), out var front)) Set(segments.Length - 1, field.Item1, front);
                        else if (explicitValues.TryGetValue((segments.Length - 1, field.Item1), out var last)) Set(0, field.Item1, last);
                    }
            }

            // When no views are recorded, a default is built from whether the recorded shape is a
            // section.
            var viewDefault = baseline.Views ?? new RevolveViewDefinition(
                RevolveViews.IsSection(baseline) ? "section" : "exterior", "A", false, null, false, null);
            // An "auto" view follows the recorded shape.
            if (viewDefault.Axial == "auto") viewDefault = viewDefault with { Axial = RevolveViews.IsSection(baseline) ? "section" : "exterior" };
            var viewPatch = revolvePatch.Views;
            if (viewPatch is not null)
            {
                // removeCrossSection clears the cross section and extra sections and suppresses
                // the keyway section. A new cross section lifts the suppression, and with neither
                // the flag is kept.
                viewDefault = viewDefault with
                {
                    Axial = viewPatch.Axial ?? viewDefault.Axial,
                    SectionName = viewPatch.SectionName ?? viewDefault.SectionName,
                    Names = viewPatch.Names ?? viewDefault.Names,
                    CrossSection = viewPatch.RemoveCrossSection ? null : viewPatch.CrossSection ?? viewDefault.CrossSection,
                    AdditionalSections = viewPatch.RemoveCrossSection ? null : viewDefault.AdditionalSections,
                    SuppressKeywaySection = viewPatch.RemoveCrossSection || viewPatch.CrossSection is null && viewDefault.SuppressKeywaySection,
                };
            }
            // The recorded design is dropped whenever PartSentenceEdit.Text finds text in it, as
            // in the plate branch.
            var patched = baseline with
            {
                Segments = segments,
                Chamfer = revolvePatch.Chamfer ?? baseline.Chamfer,
                BoltCircle = revolvePatch.RemoveBoltCircle ? null : revolvePatch.BoltCircle ?? baseline.BoltCircle,
                Keyways = revolvePatch.Keyways ?? baseline.Keyways,
                EndView = revolvePatch.EndView ?? baseline.EndView,
                Name = revolvePatch.Name ?? baseline.Name, Material = revolvePatch.Material ?? baseline.Material,
                Tech = revolvePatch.Tech ?? baseline.Tech,
                Title = MergeTitle(baseline.Title, revolvePatch.Title),
                Assumptions = null,
                Views = viewDefault,
                EndConstraint = patchConstraint,
                Design = PartSentenceEdit.Text(baseline.Design) == null ? baseline.Design : null,
            };
            // The view axis follows the shape, not the change.
            if (patched.Views?.Axial == "auto") patched = patched with { Views = patched.Views with { Axial = RevolveViews.IsSection(patched) ? "section" : "exterior" } };
            if (update.Sheet is { } revolveSheet)
                patched = FitSheet(patched, revolveSheet, baseline.Paper, a => RevolveDrawingTools.Layout(a).Frame, a => Overflows(RevolveDrawingTools.Layout(a).Notes), (a, paper, scale, orientation) => a with { Paper = paper, Scale = scale, Orientation = orientation }, notes);
            var repairedSegments = patched.Segments.ToArray();
            for (var i = 0; i < repairedSegments.Length; i++)
            {
                var part = repairedSegments[i];
                // Skips segments with no bore and those whose bore is still below the outside
                // diameter; only a bore at or above d is repaired.
                if (part.Bore <= 0 || part.Bore < part.D - 1e-9) continue;
                // If only the bore was set, the outside diameter grows to ceil(1.25 × bore): bore
                // 40 over d 30 gives d 50. Otherwise the bore shrinks to floor(0.6 × d): d 25
                // under bore 30 gives bore 15.
                if (explicitValues.ContainsKey((i, "bore")) && !explicitValues.ContainsKey((i, "d")))
                {
                    var outsideDiameter = Math.Ceiling(part.Bore * 1.25);
                    notes?.Add($"第{i + 1}段内径改为Ø{N(part.Bore)}后比外径还大，外径跟着放大到Ø{N(outsideDiameter)}");
                    repairedSegments[i] = part with { D = outsideDiameter };
                }
                else
                {
                    var bore = Math.Floor(part.D * 0.6);
                    notes?.Add($"第{i + 1}段外径改为Ø{N(part.D)}后比内径还小，内径跟着缩小到Ø{N(bore)}");
                    repairedSegments[i] = part with { Bore = bore };
                }
            }
            patched = patched with { Segments = repairedSegments };
            // The before and after segments go to DesignOverrides.Record, which produces the
            // Design kept with the result.
            patched = patched with { Design = DesignOverrides.Record(patched.Design, baseline.Segments, repairedSegments) };
            // Edge repair runs before validation, and PartRepair is a second attempt only if
            // decoding fails.
            patched = RevolveEdges.Repair(patched, notes);
            var decoded = RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(patched), out var drawing);
            if (!decoded.Valid && PartRepair.Revolve(patched, notes ?? new()) is { } repairedPatched
                && RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(repairedPatched), out var retried).Valid)
                return RevolveDrawingTools.Encode(retried);
            if (!decoded.Valid) throw new ArgumentException(decoded.Message);
            return RevolveDrawingTools.Encode(drawing);
        }

        // For a redesign, the bend is regenerated from the design, and only name, title, origin
        // and sheet carry over; material carries over only when the design leaves it null.
        if (target.Kind == "bend" && update.Design is { } bd)
        {
            var old = JsonSerializer.Deserialize<BendDrawingArguments>(target.Parameters, GeometryArguments.Options)
                ?? throw new ArgumentException("钣金记录无效");
            var fresh = PartSentenceEdit.RedrawBend(bd);
            var next = fresh with
            {
                Name = old.Name, Material = fresh.Material ?? old.Material, Title = old.Title,
                Origin = old.Origin, Paper = old.Paper, Scale = old.Scale, Orientation = old.Orientation,
            };
            // safeNotes lets Repair write notes even when the caller passed none; they are then
            // discarded.
            var safeNotes = notes ?? new();
            BendDrawingArguments? drawing = null;
            // Validate's out value, not next, is what gets encoded.
            if (BendDrawingTools.Validate(next, out var direct).Valid) drawing = direct;
            else if (BendDrawingTools.Repair(next, safeNotes) is { } fixedBend
                && BendDrawingTools.Validate(fixedBend, out var retriedBend).Valid) drawing = retriedBend;
            if (drawing is null) throw new ArgumentException("按修改后的需求画不出这个钣金件，原图未修改");
            // Assumptions describe the previous form and are dropped.
            return BendDrawingTools.Encode(drawing with { Assumptions = null });
        }

        if (target.Kind == "bend" && Patch(update.Bend) is { } bend)
        {
            BendDrawingArguments? next;
            // Merge keeps the recorded key spelling. A value of the wrong JSON type makes
            // deserialization throw JsonException, which is reported as a format error.
            try { next = JsonSerializer.Deserialize<BendDrawingArguments>(Merge(target.Parameters, bend), GeometryArguments.Options); }
            catch (JsonException) { next = null; }
            if (next is null) throw new ArgumentException("钣金修改参数格式不对，原图未修改");
            var safeNotes = notes ?? new();
            BendDrawingArguments? drawing = null;
            if (BendDrawingTools.Validate(next, out var direct).Valid) drawing = direct;
            else if (BendDrawingTools.Repair(next, safeNotes) is { } fixedBend
                && BendDrawingTools.Validate(fixedBend, out var retried).Valid) drawing = retried;
            if (drawing is null) throw new ArgumentException("按修改后的尺寸画不出这个钣金件，原图未修改");
            // The patched numbers become the recorded form; a design recorded over them stops
            // leading, so a redraw cannot bring the overwritten sentence back.
            return BendDrawingTools.Encode(drawing with
            {
                Assumptions = null,
                Design = PartSentenceEdit.Text(drawing.Design) == null ? drawing.Design : null,
            });
        }

        // Same merge, validate and repair sequence as the bend patch, but without clearing the
        // design.
        if (target.Kind == "profile" && Patch(update.Profile) is { } profile)
        {
            ProfileDrawingArguments? next;
            try { next = JsonSerializer.Deserialize<ProfileDrawingArguments>(Merge(target.Parameters, profile), GeometryArguments.Options); }
            catch (JsonException) { next = null; }
            if (next is null) throw new ArgumentException("型材修改参数格式不对，原图未修改");
            var safeNotes = notes ?? new();
            ProfileDrawingArguments? drawing = null;
            // Validate's out value, not next, is what gets encoded.
            if (ProfileDrawingTools.Validate(next, out var direct).Valid) drawing = direct;
            else if (ProfileDrawingTools.Repair(next, safeNotes) is { } fixedProfile
                && ProfileDrawingTools.Validate(fixedProfile, out var retried).Valid) drawing = retried;
            if (drawing is null) throw new ArgumentException("按修改后的规格或长度画不出这根型材，原图未修改");
            return ProfileDrawingTools.Encode(drawing with { Assumptions = null });
        }

        // Reached when the update carries nothing matching the target's kind, e.g. a revolve patch
        // aimed at a plate or a bend patch that is not a JSON object.
        throw new ArgumentException("修改参数类型与目标零件不一致，原图未修改");
    }

    // The numbers that actually change, straight off the recorded parameter JSON,
    // so "改成10" can be checked against the number and not taken on faith.
    public static string Changes(ParametricPartSnapshot original, JsonElement changed)
    {
        var notes = new List<string>();
        if (original.Kind == "revolve")
        {
            // GetProperty throws KeyNotFoundException if either JSON lacks segments.
            var before = original.Parameters.GetProperty("segments");
            var after = changed.GetProperty("segments");
            if (before.GetArrayLength() != after.GetArrayLength())
                notes.Add($"段数 {before.GetArrayLength()}→{after.GetArrayLength()}");
            // Compares by position, up to the shorter array; added or removed segments show only
            // as a count change.
            for (var s = 0; s < Math.Min(before.GetArrayLength(), after.GetArrayLength()); s++)
                foreach (var (key, label) in new[] { ("d", "外径"), ("l", "段长"), ("bore", "内径") })
                {
                    // Each segment must carry numeric d, l and bore in both JSONs, or GetProperty
                    // or GetDouble throws.
                    var a = before[s].GetProperty(key).GetDouble();
                    var b = after[s].GetProperty(key).GetDouble();
                    if (Math.Abs(a - b) > 1e-7)
                        notes.Add(FormattableString.Invariant($"第{s + 1}段{label} {a:0.###}→{b:0.###} mm"));
                }
        }
        else if (original.Kind == "bend")
        {
            foreach (var (key, label) in new[] { ("legs", "各段长度"), ("thickness", "板厚"), ("width", "宽度"), ("innerRadius", "内半径"), ("directions", "折弯方向"), ("holes", "孔"), ("material", "材料"), ("name", "名称") })
            {
                // Compares raw JSON text, so arrays appear as written, e.g. legs [50,30]→[60,30],
                // and any difference in number spelling counts as a change.
                if (RawValue(original.Parameters, key) != RawValue(changed, key))
                    notes.Add($"{label} {RawValue(original.Parameters, key)}→{RawValue(changed, key)}");
            }
        }
        else if (original.Kind == "profile")
        {
            foreach (var (key, label) in new[] { ("kind", "类型"), ("spec", "规格"), ("length", "长度"), ("material", "材料"), ("name", "名称") })
            {
                // ValueText prints strings without quotes, so a spec shows as 20×20 rather than
                // "20×20".
                if (ValueText(original.Parameters, key) != ValueText(changed, key)) notes.Add($"{label} {ValueText(original.Parameters, key)}→{ValueText(changed, key)}");
            }
        }
        else
        {
            // Only these four plate fields are compared, so hole or profile edits produce no line,
            // and each must be a number in both JSONs.
            foreach (var (key, label) in new[] { ("w", "长度"), ("h", "宽度"), ("t", "厚度"), ("r", "圆角") })
            {
                var a = original.Parameters.GetProperty(key).GetDouble();
                var b = changed.GetProperty(key).GetDouble();
                if (Math.Abs(a - b) > 1e-7) notes.Add(FormattableString.Invariant($"{label} {a:0.###}→{b:0.###} mm"));
            }
        }

        // At most twelve items are joined with ；, ending in 。 and a newline; when nothing changed,
        // the result is an empty string.
        return notes.Count == 0 ? ""
            : string.Join("；", notes.Take(12)) + "。\n";
    }

    /// <summary>
    /// A missing key and an explicit null both give "", so they compare as equal.
    /// </summary>
    static string RawValue(JsonElement p, string name) =>
        p.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetRawText() : "";
    /// <summary>
    /// Same missing-or-null rule as RawValue, but the text comes from ToString, so strings lose
    /// their quotes.
    /// </summary>
    static string ValueText(JsonElement p, string name) => p.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
}
