/*
 * Rewrites a drafted plan so that each drawing.revolve.create step carries only settings the
 * user's own messages support, before the arguments are validated. NormalizeArguments first lifts
 * a stray views.endView to the top level. Bind then checks that the step still deserializes to
 * RevolveDrawingArguments and applies a fixed sequence of corrections to one shared arguments
 * object. Many of these corrections append a note to the shared assumptions array, each keeping it
 * under six entries, while KeepRequestedPaper rebuilds it capped at sixteen. KeepRequestedPaper
 * trial-runs the layout to decide whether a user scale must go, and JsonProblem wraps a JSON error
 * in a bounded message.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>把用户原话里能确定、而模型却容易漏掉或写错的意图绑定到回转体草案。</summary>
public static class RevolvePlanningContract
{
    /// <summary>对视向做规范化：把误放进 views 的 endView 提到图样级。</summary>
    /// <remarks>
    /// “左端视图”与“剖切位置”都是图样意图，不是视图ID，也不是一次事务内的临时名称。
    /// 若准备层把它们写成 views.endView，直接丢弃该字段会让模型或管线再次自创错误 ID；
    /// 因此这里只做无歧义的结构提升，真正的图样/视图语义仍由回转体工具做引用检查。
    /// </remarks>
    public static JsonElement NormalizeArguments(JsonElement raw)
    {
        // Works on a mutable copy; a root that is not an object, such as an array or a number, has
        // nothing to lift and comes back unchanged.
        if (JsonNode.Parse(raw.GetRawText()) is not JsonObject root)
        {
            return raw;
        }

        // Key lookup ignores case, so "Views" is found too; the actual spelling is kept for
        // indexing.
        var viewKey = root.Select(p => p.Key).FirstOrDefault(k => k.Equals("views", StringComparison.OrdinalIgnoreCase));
        if (viewKey == null || root[viewKey] is not JsonObject views)
        {
            return raw;
        }

        // Only an endView nested inside views triggers a rewrite; in every other case the original
        // element is returned as it was, not re-serialized.
        var misplaced = views.Select(p => p.Key).FirstOrDefault(k => k.Equals("endView", StringComparison.OrdinalIgnoreCase));
        if (misplaced == null)
        {
            return raw;
        }

        var topLevel = root.Select(p => p.Key).FirstOrDefault(k => k.Equals("endView", StringComparison.OrdinalIgnoreCase));
        // Both levels may carry endView only if they are structurally equal; top-level "left" with
        // nested "right" throws with path $.views.endView, while equal values just drop the nested
        // copy.
        if (topLevel != null && !JsonNode.DeepEquals(root[topLevel], views[misplaced]))
        {
            throw new JsonException("endView 与 views.endView 冲突，不能猜测观察方向。", "$.views.endView", null, null);
        }

        if (topLevel == null)
        {
            // A JsonNode can have only one parent and the nested value is still attached to views
            // here, so a deep clone is attached instead.
            root["endView"] = views[misplaced]?.DeepClone();
        }

        views.Remove(misplaced);
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>把已知用户约束绑定到回转体草案；修改发生在参数验证之前。</summary>
    public static string Bind(string json, IReadOnlyList<PlanningMessage> messages)
    {
        // Text that is not an object holding a steps array passes through verbatim, so Bind never
        // fails on shapes it does not handle.
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { return json; }
        if (node is not JsonObject request || request["steps"] is not JsonArray steps)
        {
            return json;
        }

        // Only user-role messages are joined, with newlines between them, so every pattern below
        // sees the whole conversation's user text at once.
        var text = string.Join('\n', messages.Where(m => m.Role == "user").Select(m => m.Content));
        // Case-insensitive and culture-invariant with a 100 ms limit; a match that overruns throws
        // RegexMatchTimeoutException instead of returning false.
        bool Requested(string pattern) => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        foreach (var step in steps.OfType<JsonObject>())
        {
            // Steps for other tools, or steps without an arguments object, are left untouched.
            if (step["toolId"]?.GetValue<string>() != "drawing.revolve.create" || step["arguments"] is not JsonObject jsonArguments)
            {
                continue;
            }

            JsonElement normalized;
            try
            {
                // The deserialized value is only a gate and is discarded; a null result is treated
                // like malformed JSON, and so is the endView conflict thrown by
                // NormalizeArguments.
                normalized = NormalizeArguments(JsonSerializer.SerializeToElement(jsonArguments));
                if (JsonSerializer.Deserialize<RevolveDrawingArguments>(normalized, GeometryArguments.Options) == null) throw new JsonException();
            }
            catch (JsonException)
            {
                // 能力层负责把原始模型坏 JSON 显示为参数错误；这里不抢跑生成，也不吞掉第二次校验。
                continue;
            }
            // A fresh mutable object built from the normalized element replaces the step's
            // arguments, so every later edit in this loop lands on this copy.
            var arguments = JsonNode.Parse(normalized.GetRawText())!.AsObject();

            // Any mention of a section, a cross-section, a label such as A—A, a viewing direction,
            // or even a refusal of a section counts, because such text shows the user cares about
            // the views.
            bool hasCrossSection = Requested("全剖|纵剖|轴向剖视|横断面|横截面|剖切位置|剖切.*(?:距|位置)|[A-Z]\\s*[—-]\\s*[A-Z]|向[左右]观察|不要.*断面|不画.*断面|取消.*断面");
            // The draft's views are dropped only for an auto-arrange request with no section
            // wording, which leaves view choice to the drawing tool.
            if (Requested("自动安排|必要视图|自行安排") && !hasCrossSection) arguments.Remove("views");
            step["arguments"] = arguments;

            // 轮毂与轮缘两段同轴时，按用户给出的轮毂长与轮缘宽拆成真实段：轮缘居中，
            // 较长的轮毂在两侧各留一半，内孔贯通。
            if (arguments["segments"] is JsonArray parts && parts.Count == 2
                && parts.All(n => n is JsonObject) && arguments["keyways"] == null && arguments["datums"] == null
                && arguments["geometric"] == null && arguments["boltCircle"] == null)
            {
                // The hub length is the first "轮毂…长N" inside one clause, and the rim width comes
                // from "轮缘…宽N" or "齿宽N"; for "轮毂长60，轮缘宽20" this gives 60 and 20.
                var left = Regex.Match(text, "轮毂[^，,；;。\\n]*?长\\s*(?<v>\\d+(?:\\.\\d+)?)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                var right = Regex.Match(text, "(?:轮缘[^，,；;。\\n]*?|齿)宽\\s*(?<v>\\d+(?:\\.\\d+)?)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                if (left.Success && right.Success)
                {
                    double leftLength = double.Parse(left.Groups["v"].Value, CultureInfo.InvariantCulture);
                    double rightLength = double.Parse(right.Groups["v"].Value, CultureInfo.InvariantCulture);
                    var first = (JsonObject)parts[0]!;
                    var second = (JsonObject)parts[1]!;
                    // The segment with the larger d is the rim; when both diameters are equal, the
                    // first segment is the hub.
                    var (hub, rim) = NumberOf(first["d"]) > NumberOf(second["d"]) ? (second, first) : (first, second);
                    // The split happens only when the hub is at least as long as the rim, the
                    // draft lengths already equal the user's numbers within 1e-6, and the hub has
                    // a bore; otherwise the draft stays.
                    if (leftLength >= rightLength - 1e-9 && Math.Abs(NumberOf(hub["l"]) - leftLength) < 1e-6
                        && Math.Abs(NumberOf(rim["l"]) - rightLength) < 1e-6 && NumberOf(hub["bore"]) > 0)
                    {
                        // Each piece is a deep clone so that it can be attached to the new array
                        // independently of its source.
                        JsonObject Piece(JsonObject source, double length)
                        {
                            var piece = (JsonObject)source.DeepClone();
                            piece["l"] = length;
                            return piece;
                        }

                        // The rim piece takes the hub's five bore fields and loses any it had of
                        // its own, so the bore runs straight through.
                        var center = Piece(rim, rightLength);
                        foreach (var bore in new[] { "bore", "boreFit", "boreUpper", "boreLower", "boreRa" })
                        {
                            center.Remove(bore);
                            var inherited = hub[bore];
                            if (inherited != null) center[bore] = inherited.DeepClone();
                        }

                        var split = new JsonArray();
                        int inserted = 0;
                        // With hub 60 and rim 20, each side piece is (60−20)/2 = 20, giving [hub
                        // 20, rim 20, hub 20] with the rim at index 1; equal lengths leave only
                        // the rim at index 0.
                        if (leftLength > rightLength + 1e-9)
                        {
                            double bearing = (leftLength - rightLength) / 2;
                            split.Add(Piece(hub, bearing));
                            split.Add(center);
                            split.Add(Piece(hub, bearing));
                            inserted = 1;
                        }
                        else split.Add(center);
                        arguments["segments"] = split;

                        // Every recess is re-pointed at the rim piece, because the indices of the
                        // old two-segment list no longer apply.
                        foreach (var recess in (arguments["recesses"] as JsonArray)?.OfType<JsonObject>() ?? [])
                            recess["segment"] = inserted;

                        // A missing assumptions array is created and attached; the note is added
                        // only while fewer than six entries exist.
                        var assumptions = arguments["assumptions"] as JsonArray ?? new JsonArray();
                        if (arguments["assumptions"] == null) arguments["assumptions"] = assumptions;
                        if (assumptions.Count < 6) assumptions.Add($"轮毂（长{leftLength:0.###}）与轮缘（宽{rightLength:0.###}）同轴居中，内孔贯通");
                    }
                }
            }

            // 含否定词的分句不算请求；其余分句点名球标/件号时同时出明细表，
            // 点名明细/BOM 时只出明细表，否则两者都去掉。
            string requestedText = string.Join("，", Regex.Split(text, "[，,；;。\\n]").Where(c => !Regex.IsMatch(c, "不要|不用|无需|不需要|不加|取消|省略")));
            // Clauses containing a negation are dropped before this test, so "不要球标，加明细表" yields no
            // balloons but a parts list.
            bool requestedBalloons = Regex.IsMatch(requestedText, "球标|件号|序号标注");
            // Balloons imply a parts list; whatever the draft said about bom and balloons is
            // always overwritten or removed here.
            if (requestedBalloons || Regex.IsMatch(requestedText, "明细|BOM|零件清单|材料表", RegexOptions.IgnoreCase)) arguments["bom"] = true;
            else arguments.Remove("bom");
            if (requestedBalloons) arguments["balloons"] = true;
            else arguments.Remove("balloons");

            // 用户未给任何键槽定位（距端面、开口/闭口等）时，键槽按闭口槽居中于所在段；
            // 已给定位时保持草案原样。槽须落在段内。
            if (!Requested("距.{0,12}(?:端|左|右|起|肩)|起点|起始|开口|闭口|封闭|半开|通到|通至|贯通|敞开|端面")
                && arguments["keyways"] is JsonArray keyways && arguments["segments"] is JsonArray keywaySegments)
                foreach (var keyway in keyways.OfType<JsonObject>())
                    if (keyway["segment"] is JsonValue dv && dv.TryGetValue<int>(out var si) && si >= 0 && si < keywaySegments.Count
                        && keyway["l"] is JsonValue lv && lv.TryGetValue<double>(out var keywayLength) && keywayLength > 0
                        && keywaySegments[si] is JsonObject se && se["l"] is JsonValue sl && sl.TryGetValue<double>(out var segmentLength) && keywayLength <= segmentLength)
                    {
                        double gap = Math.Round((segmentLength - keywayLength) / 2, 3);   // 到任一端面的等距——与哪端调用无关
                        // Centring replaces any draft location: a 50 mm segment with a 30 mm
                        // keyway gets from = 10, and locateFromPartLeft is removed so the offset
                        // is read within the segment.
                        keyway["from"] = gap;
                        keyway.Remove("locateFromPartLeft");
                        // Only the value "open" is cleared; any other type value is kept.
                        if (keyway["type"] is JsonValue tv && tv.TryGetValue<string>(out var t) && t == "open") keyway.Remove("type");
                        var assumptions = arguments["assumptions"] as JsonArray ?? new JsonArray();
                        if (arguments["assumptions"] == null) arguments["assumptions"] = assumptions;
                        // Earlier keyway notes other than centring notes are removed first so the
                        // centring notes are not contradicted; the snapshot taken with ToArray lets
                        // items be removed while iterating.
                        foreach (var stale in assumptions.Where(n => n is JsonValue jv && jv.TryGetValue<string>(out var assumption) && assumption.Contains("键槽") && !assumption.StartsWith("键槽未给位置，按闭口槽居中", StringComparison.Ordinal)).ToArray()) assumptions.Remove(stale);
                        if (assumptions.Count < 6) assumptions.Add($"键槽未给位置，按闭口槽居中于第{si + 1}段（距该段左端{gap:0.###}mm）");
                    }

            // 粗糙度字段若只写了数字，这里只补单一“Ra”前缀；任何其他写法仍交给参数校验，不作猜测。
            void Ra(JsonObject owner, string field)
            {
                // A numeric string such as " 3.2 " becomes "Ra 3.2" and a JSON number 0.80 becomes
                // "Ra 0.8"; text that is already prefixed or worded differently is left as it is.
                if (owner[field] is JsonValue jv && jv.TryGetValue<string>(out var value) && value != null && Regex.IsMatch(value.Trim(), "^\\d+(?:\\.\\d+)?$")) owner[field] = "Ra " + value.Trim();
                else if (owner[field] is JsonValue nv && nv.TryGetValue<double>(out var number)) owner[field] = "Ra " + number.ToString("0.###", CultureInfo.InvariantCulture);
            }

            // Top-level roughness first; the same treatment of the per-segment fields happens
            // further down.
            Ra(arguments, "roughness");

            // 螺栓孔分布圆的螺纹写法按螺纹规格规范化，并以其公称大径作为孔径。
            if (arguments["boltCircle"] is JsonObject boltCircle && boltCircle["thread"] is JsonValue threadValue && threadValue.TryGetValue<string>(out var threadText))
            {
                // The thread text is replaced only when RevolveHoles.Thread recognizes it; its
                // Text goes into thread and its Major becomes the hole diameter d.
                var thread = RevolveHoles.Thread(threadText);
                if (thread != null)
                {
                    boltCircle["thread"] = thread.Text;
                    boltCircle["d"] = thread.Major;
                }
            }

            // 只有一个不在两端的带孔段连续区、且它所在的同外径区恰好连到零件一端时，
            // 重排该同外径区：带孔段移到相连的零件端面一侧，无孔段放在另一侧，使内孔从端面开口。
            if (arguments["segments"] is JsonArray cavityParts && cavityParts.All(n => n is JsonObject) && arguments["keyways"] == null && arguments["datums"] == null && arguments["geometric"] == null && arguments["recesses"] == null)
            {
                int cavityCount = cavityParts.Count;
                JsonNode SegmentAt(int position) => cavityParts[position]!.DeepClone();
                // Runs are maximal stretches of consecutive segments with a bore; bores [0,0,12,0]
                // give the single run (2,2).
                var runs = new List<(int Start, int End)>();
                for (int i = 0; i < cavityCount; i++)
                    if (NumberAt(cavityParts[i], "bore") > 0 && !(i > 0 && NumberAt(cavityParts[i - 1], "bore") > 0))
                    {
                        int end = i;
                        while (end + 1 < cavityCount && NumberAt(cavityParts[end + 1], "bore") > 0) end++;
                        runs.Add((i, end));
                    }

                // Exactly one run must lie strictly inside the part; a run touching either end
                // already opens at a face, and two or more runs are ambiguous.
                var candidates = runs.Where(r => r.Start > 0 && r.End < cavityCount - 1).ToArray();
                if (candidates.Length == 1)
                {
                    var (start, end) = candidates[0];
                    double coreD = NumberAt(cavityParts[start], "d");
                    var core = Enumerable.Range(start, end - start + 1);
                    // All segments in the run must share one outer diameter; the block is then
                    // widened across neighbours with the same d.
                    if (core.All(position => Math.Abs(NumberAt(cavityParts[position], "d") - coreD) < 1e-9))
                    {
                        int contiguous = start;
                        while (contiguous > 0 && Math.Abs(NumberAt(cavityParts[contiguous - 1], "d") - coreD) < 1e-9) contiguous--;
                        int contiguousEnd = end;
                        while (contiguousEnd < cavityCount - 1 && Math.Abs(NumberAt(cavityParts[contiguousEnd + 1], "d") - coreD) < 1e-9) contiguousEnd++;
                        // reachesLast means the same-diameter block reaches the last segment and
                        // reachesFirst that it reaches the first; a block touching both ends or
                        // neither is left alone.
                        bool reachesLast = contiguousEnd == cavityCount - 1;
                        bool reachesFirst = contiguous == 0;

                        if (reachesLast != reachesFirst)
                        {
                            // Clones are taken because these nodes are reassigned into the same
                            // array; the Where filters keep the relative order inside each group.
                            var moved = Enumerable.Range(contiguous, contiguousEnd - contiguous + 1).Select(SegmentAt).ToArray();
                            var solidSegments = moved.Where(n => NumberAt(n, "bore") <= 0);
                            var boredSegments = moved.Where(n => NumberAt(n, "bore") > 0);
                            // With d [40,30,30,30] and bores [0,0,12,0], the block 1..3 reaches
                            // the last segment, so positions 1..3 become segments 1, 3, 2 and the
                            // bore ends at the right face.
                            var ordered = (reachesLast ? solidSegments.Concat(boredSegments) : boredSegments.Concat(solidSegments)).ToArray();
                            for (int i = 0; i < ordered.Length; i++) cavityParts[contiguous + i] = ordered[i];

                            var assumptions = arguments["assumptions"] as JsonArray ?? [];
                            if (arguments["assumptions"] == null) arguments["assumptions"] = assumptions;
                            if (assumptions.Count < 6) assumptions.Add("内腔从零件端面开口（程序调整了同径各段的先后）");
                        }
                    }
                }
            }

            // 用户未给齿顶圆/外径时，最大外径段按模数、齿数、变位和螺旋角算出的齿顶圆直径取值。
            if (arguments["gear"] is JsonObject gear && arguments["segments"] is JsonArray gearParts
                && gearParts.Count > 0 && !Regex.IsMatch(text, "齿顶圆|外径"))
                if (gear["module"] is JsonValue mv && mv.TryGetValue<double>(out var module) && gear["teeth"] is JsonValue tv2 && tv2.TryGetValue<int>(out var teeth))
                {
                    // A missing shift counts as 0, and a helix outside (0, 45] degrees is treated
                    // as a spur gear.
                    double shift = gear["shift"] is JsonValue sv && sv.TryGetValue<double>(out var s) ? s : 0;
                    double helix = gear["helix"] is JsonValue hv && hv.TryGetValue<double>(out var h) && h > 0 && h <= 45 ? h : 0;
                    // Tip diameter is m·z/cosβ + 2m(1+x); for m = 2, z = 20 and a spur gear
                    // without shift this gives 40 + 4 = 44.
                    double tipDiameter = module * teeth / Math.Cos(helix * Math.PI / 180) + 2 * module * (1 + shift);
                    // The segment with the largest d is taken as the toothed one; a segment
                    // without a numeric d ranks as 0, and ties keep the first.
                    var toothed = gearParts.OfType<JsonObject>().OrderByDescending(segment => segment["d"] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0).FirstOrDefault();
                    // It is written only when the segment has a numeric d that differs from the
                    // computed value by more than 1e-6, so an already correct draft gets no note.
                    if (toothed?["d"] is JsonValue toothedDiameter && toothedDiameter.TryGetValue<double>(out var existing) && Math.Abs(existing - tipDiameter) > 1e-6)
                    {
                        toothed["d"] = tipDiameter;
                        var assumptions = arguments["assumptions"] as JsonArray ?? [];
                        if (arguments["assumptions"] == null) arguments["assumptions"] = assumptions;
                        if (assumptions.Count < 6) assumptions.Add(helix > 0 ? $"齿顶圆按 mn·z/cosβ+2mn(1+x) 取Ø{tipDiameter:0.###}" : $"齿顶圆按 m(z+2+2x) 取Ø{tipDiameter:0.###}");
                    }
                }

            // The whole step is skipped when the user named a rim inner, recess outer or web outer
            // diameter.
            if (arguments["recesses"] is JsonArray recesses && arguments["segments"] is JsonArray recessSegments && !Regex.IsMatch(text, "轮缘内径|环槽外径|腹板外径"))
                foreach (var recess in recesses.OfType<JsonObject>())
                    if (recess["segment"] is JsonValue index && index.TryGetValue<int>(out var i) && i >= 0 && i < recessSegments.Count
                        && recessSegments[i] is JsonObject owner && owner["d"] is JsonValue ownerDiameter && ownerDiameter.TryGetValue<double>(out var ownerD)
                        && recess["outer"] is JsonValue outerValue && outerValue.TryGetValue<double>(out var outer) && outer >= ownerD - 1e-9)
                    {
                        // 环槽外径不小于所在段外径时，按轮缘厚约 0.1D（至少 5mm）取轮缘内径；
                        // 用户明确给出轮缘内径等尺寸时不改。
                        double inner = ownerD - 2 * Math.Max(5, Math.Round(0.1 * ownerD));
                        // Rim thickness is max(5, round(0.1·D)): D = 200 gives 20 and an outer
                        // diameter of 160, while D = 40 gives 5 and 30.
                        recess["outer"] = inner;
                        var assumptions = arguments["assumptions"] as JsonArray ?? [];
                        if (arguments["assumptions"] == null) arguments["assumptions"] = assumptions;
                        // The note is added only once, however many recesses were corrected.
                        if (assumptions.Count < 6 && !assumptions.Any(n => n is JsonValue jv && jv.TryGetValue<string>(out var assumption) && assumption.Contains("轮缘内径")))
                            assumptions.Add($"轮缘内径未给，按轮缘厚约0.1D取Ø{inner:0.###}");
                    }

            // 用户原话给出的内孔键槽宽/深优先；仍有缺项时按第一段内孔直径查标准键槽表补齐，查不到则保持原样。
            if (arguments["boreKeyway"] is JsonObject bk)
            {
                // Both values come from the first clause that names a keyway followed by "宽N" or
                // "深N".
                var width = Regex.Match(text, "键槽[^，,；;。\\n]*?宽\\s*(?<v>\\d+(?:\\.\\d+)?)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                var depth = Regex.Match(text, "键槽[^，,；;。\\n]*?深\\s*(?<v>\\d+(?:\\.\\d+)?)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                // User numbers always overwrite the draft's w and t2.
                if (width.Success) bk["w"] = double.Parse(width.Groups["v"].Value, CultureInfo.InvariantCulture);
                if (depth.Success) bk["t2"] = double.Parse(depth.Groups["v"].Value, CultureInfo.InvariantCulture);
                // A table lookup happens only when a field is still missing, using the bore of the
                // first segment.
                if ((bk["w"] == null || bk["t2"] == null) && arguments["segments"] is JsonArray bkSegments && bkSegments.FirstOrDefault() is JsonObject firstSegment && firstSegment["bore"] is JsonValue boreValue && boreValue.TryGetValue<double>(out var boreD))
                {
                    // A null lookup result leaves w and t2 as they are.
                    var standard = RevolveBoreKeys.Standard(boreD);
                    if (standard != null)
                    {
                        // Only missing fields are filled, so a user-given width stays while the
                        // depth comes from the table.
                        if (bk["w"] == null) bk["w"] = standard.Value.W;
                        if (bk["t2"] == null) bk["t2"] = standard.Value.T2;
                        var assumptions = arguments["assumptions"] as JsonArray ?? [];
                        if (arguments["assumptions"] == null) arguments["assumptions"] = assumptions;
                        if (assumptions.Count < 6) assumptions.Add($"内孔键槽未给尺寸，按GB/T 1095（孔径Ø{boreD:0.###}）取槽宽{standard.Value.W:0.###}、毂槽深t2={standard.Value.T2:0.###}");
                    }
                }
            }

            // 各段外圆与内孔的粗糙度字段同样只补 Ra 前缀。
            if (arguments["segments"] is JsonArray parts0) foreach (var p in parts0.OfType<JsonObject>()) { Ra(p, "ra"); Ra(p, "boreRa"); }
            // 形位公差的标注要素按公差种类纠正：同轴度指向轴线，跳动/圆度/圆柱度指向外圆，
            // 端面跳动指向用户唯一提到的那一端面。
            if (arguments["geometric"] is JsonArray tolerances) foreach (var tolerance in tolerances.OfType<JsonObject>()) if (tolerance["spec"] is JsonValue specValue && specValue.TryGetValue<string>(out var spec))
                {
                    // A spec that cannot be parsed, or a tolerance without an integer segment, is
                    // skipped; a missing feature is read as "outer".
                    var parsed = GeometricTolerance.Parse(spec, out _);
                    if (parsed == null || tolerance["segment"] is not JsonValue indexValue || !indexValue.TryGetValue<int>(out var index)) continue;
                    string feature = tolerance["feature"] is JsonValue featureValue && featureValue.TryGetValue<string>(out var explicitFeature) ? explicitFeature : "outer";
                    string? inferred = null;
                    // Coaxiality drawn on the outer surface moves to the axis, and runout,
                    // circularity or cylindricity drawn on the axis moves to the outer surface.
                    if (parsed.Kind == "coaxiality" && feature == "outer") inferred = "axis";
                    else if ((parsed.Kind == "runout" || parsed.Kind == "totalRunout" || parsed.Kind == "circularity" || parsed.Kind == "cylindricity") && feature == "axis") inferred = "outer";
                    else if ((parsed.Kind == "runout" || parsed.Kind == "totalRunout") && feature == "outer" && spec.Contains("端面", StringComparison.Ordinal))
                    {
                        // Face runout is pinned to a face only when the user text names exactly
                        // one of 左端面 or 右端面; both or neither leave the feature unchanged.
                        var sides = Regex.Matches(text, "(?<side>左|右)端面").Select(m => m.Groups["side"].Value).Distinct().ToArray();
                        if (sides.Length == 1) inferred = sides[0] == "左" ? "left" : "right";
                    }
                    if (inferred == null) continue;
                    tolerance["feature"] = inferred;
                    var assumptions = arguments["assumptions"] as JsonArray ?? [];
                    if (arguments["assumptions"] == null) arguments["assumptions"] = assumptions;
                    // The side values map to their labels, and any other value falls to the right
                    // face.
                    string where = inferred switch { "axis" => "外圆轴线", "outer" => "外圆表面", "left" => "左端面", _ => "右端面" };
                    if (assumptions.Count < 6) assumptions.Add($"第{index + 1}段{GeometricTolerance.Name(parsed.Kind)}按{where}标注");
                }

            // 标准件 id 不在内置表中时，仅把用户提到该 id 的原始分句作为全部证据交给构件目录裁决；
            // 唯一命中才替换，0 个或多个候选时保持原样。
            if (arguments["parts"] is JsonArray partsList) foreach (var part in partsList.OfType<JsonObject>())
                    if (part["id"] is JsonValue idValue && idValue.TryGetValue<string>(out var partId) && !string.IsNullOrWhiteSpace(partId) && BuiltInStandardParts.Find(partId) == null)
                    {
                        // Evidence is only the clauses that contain the trimmed id, matched
                        // ignoring case; each clause becomes a separate user message.
                        var evidence = Regex.Split(text, "[，,；;。\\n]").Where(c => c.Contains(partId.Trim(), StringComparison.OrdinalIgnoreCase)).Select(c => new PlanningMessage("user", c)).ToArray();
                        // The id is replaced only when exactly one candidate is found; none or
                        // several leave the draft id.
                        if (evidence.Length > 0) { var matched = StandardPartPlanning.Candidates(evidence); if (matched.Count == 1) part["id"] = matched[0].Id; }
                    }

            // 这些字段只承载已由正则确认的意图。不能用“缺少意图”补证据。
            if (!Requested("左端视图|右端视图|从[左右]端|端视方向|endView")) arguments.Remove("endView");
            // endConstraint survives only if the user spoke of both ends being equal or symmetric,
            // or named the field itself.
            if (!Requested("两端.{0,20}(?:同径|相同|等长|对称|一致)|保持.{0,8}对称|endConstraint")) arguments.Remove("endConstraint");
            // Every case variant of DWG_CODE is removed unless the user mentioned a drawing
            // number; a quoted number further down can add it back.
            if (!Requested("图号|代号|编号|DWG_CODE") && arguments["title"] is JsonObject planTitle)
                foreach (var key in planTitle.Select(p => p.Key).Where(k => k.Equals("DWG_CODE", StringComparison.OrdinalIgnoreCase)).ToArray()) planTitle.Remove(key);

            // 只绑定明确、短的国标图幅说法。
            var paperRequest = Regex.Match(text, "(?:使用|采用|建立)\\s*(?<paper>A[0-4])\\s*(?<direction>横向|纵向)\\s*图框");
            // Only a verb followed by paper, orientation and 图框 counts, such as "使用A3横向图框"; scale
            // is dropped only for a "prefer 1:1 … won't fit" remark.
            if (paperRequest.Success)
            {
                arguments["paper"] = paperRequest.Groups["paper"].Value;
                arguments["orientation"] = paperRequest.Groups["direction"].Value == "横向" ? "landscape" : "portrait";
                arguments["frame"] = true;
                if (Requested("优先\\s*1\\s*[:：]\\s*1[^。\\r\\n]*放不下")) arguments.Remove("scale");
            }
            // Only the last user message is read, and it runs after the pattern above, so its
            // paper, orientation and frame win; scale and origin are cleared for automatic
            // fitting.
            var sheetRequest = RevolveSheetTask.ReadShortRequest(messages.LastOrDefault(m => m.Role == "user")?.Content);
            if (sheetRequest != null)
            {
                arguments["paper"] = sheetRequest.Paper;
                if (sheetRequest.Orientation != null) arguments["orientation"] = sheetRequest.Orientation;
                arguments["frame"] = true;
                arguments["dimensions"] = true;
                arguments.Remove("scale");
                arguments.Remove("origin");
            }
            // 用户明确点名图幅却漏了“使用”（如“宽幅A3 横向图框”）时保留用户图幅。
            var boundPaper = Regex.Match(text, "(?<![A-Za-z0-9])(?<paper>A[0-4])\\s*(?<direction>横向|纵向)?\\s*(?:图框|图幅)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // This fallback runs only when neither earlier pattern bound a paper; the lookbehind
            // keeps it from matching A3 inside a longer token.
            if (paperRequest.Success == false && sheetRequest == null && boundPaper.Success)
                KeepRequestedPaper(arguments, boundPaper.Groups["paper"].Value, boundPaper.Groups["direction"].Value switch { "横向" => "landscape", "纵向" => "portrait", _ => null }, RequestedScale(text));

            // A views object is created when absent, so the axial exterior setting always has a
            // home.
            if (Requested("轴向外形主视图")) ((arguments["views"] as JsonObject) ?? (JsonObject)(arguments["views"] = new JsonObject()))["axial"] = "exterior";
            // This runs after the endView pruning, so an explicit left-end request always ends as
            // "left".
            if (Requested("从零件左端观察|(?:生成|绘制|画)左端视图")) arguments["endView"] = "left";
            // "距零件左端80mm的位置生成A-A横断面" gives position 80 and name A; the back-reference requires the
            // same letter twice, so A-B does not match.
            var rightTo = Regex.Match(text, "距(?:整个)?零件左端\\s*(?<position>\\d+(?:\\.\\d+)?)\\s*(?:mm|毫米)?的位置生成\\s*(?<name>[A-Z])[-—]\\k<name>\\s*横断面");
            if (rightTo.Success)
            {
                var views = (arguments["views"] as JsonObject) ?? (JsonObject)(arguments["views"] = new JsonObject());
                var cross = new RevolveCrossSection(double.Parse(rightTo.Groups["position"].Value, CultureInfo.InvariantCulture), rightTo.Groups["name"].Value, "right", false);
                // The cross-section is serialized with the shared options and replaces any section
                // the draft had.
                views["crossSection"] = JsonSerializer.SerializeToNode(cross, GeometryArguments.Options);
            }

            // 图样名称、图号和“技术要求仅写”后的编号条目按原话写入；技术要求标记为只写这些条目。
            var name = Regex.Match(text, "图样名称\\s*[:：]?\\s*[“「\"](?<v>[^”」\"\\r\\n]+)[”」\"]");
            // The name is taken between Chinese, corner or straight quotes and must stay on one
            // line.
            if (name.Success) arguments["name"] = name.Groups["v"].Value;
            var code = Regex.Match(text, "(?:图号|图样代号)\\s*[:：]?\\s*[“「\"](?<v>[^”」\"\\r\\n]+)[”」\"]");
            // Case variants of DWG_CODE are removed first so that exactly one code key remains.
            if (code.Success)
            {
                var title = (arguments["title"] as JsonObject) ?? (JsonObject)(arguments["title"] = new JsonObject());
                foreach (var key in title.Select(p => p.Key).Where(k => k.Equals("DWG_CODE", StringComparison.OrdinalIgnoreCase)).ToArray()) title.Remove(key);
                title["DWG_CODE"] = code.Groups["v"].Value;
            }
            // The heading must be followed by a line break and then consecutive numbered lines;
            // "技术要求仅写：\n1. 去毛刺\n2、锐边倒钝" yields two notes, while notes on the heading line do not
            // match.
            var notesOnly = Regex.Match(text, "技术要求仅写\\s*[:：]?[^\\S\\r\\n]*\\r?\\n(?<notes>(?:[^\\S\\r\\n]*\\d+[.、][^\\r\\n]+(?:\\r?\\n|$))+)");
            if (notesOnly.Success)
            {
                var lines = Regex.Matches(notesOnly.Groups["notes"].Value, "^\\s*\\d+[.、]\\s*(?<line>[^\\r\\n]+)", RegexOptions.Multiline).Select(line => line.Groups["line"].Value.Trim()).ToArray();
                arguments["tech"] = JsonSerializer.SerializeToNode(lines, GeometryArguments.Options);
                // The flag tells the drawing tool to write only these notes.
                arguments["exactTechnicalRequirements"] = true;
            }

            // 仅对“不得自行添加材料”这条显式约束去掉材料字段；泛化的“需要材料”请求不触发移除。
            if (Requested("不得自行添加材料"))
            {
                // Material is removed both at top level and from the title block, matching title
                // keys by any case.
                arguments.Remove("material");
                if (arguments["title"] is JsonObject noMaterialTitle) foreach (var key in noMaterialTitle.Select(p => p.Key).Where(k => k.Equals("MATERIAL", StringComparison.OrdinalIgnoreCase) || k.Equals("material", StringComparison.OrdinalIgnoreCase)).ToArray()) noMaterialTitle.Remove(key);
            }
        }

        // The whole request is serialized again, including steps that were skipped.
        return request.ToJsonString();
    }

    /// <summary>
    /// Returns the denominator: "1:2" gives 2, enlargements 2:1, 5:1 and 10:1 give 0.5, 0.2 and
    /// 0.1, and anything else gives null.
    /// </summary>
    private static double? RequestedScale(string text)
    {
        // The lookbehind stops "11:5" from reading as 1:5, and only denominators from 1 to 10000
        // count.
        var ratio = Regex.Match(text, "(?<![\\d.:：])1\\s*[:：]\\s*(?<n>\\d+(?:\\.\\d+)?)(?![\\d.])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (ratio.Success && double.TryParse(ratio.Groups["n"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale is >= 1 and <= 10000) return scale;
        var reciprocal = Regex.Match(text, "(?<![\\d.:：])(?<n>2|5|10)\\s*[:：]\\s*1(?![\\d.])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        return reciprocal.Success ? 1 / double.Parse(reciprocal.Groups["n"].Value, CultureInfo.InvariantCulture) : null;
    }

    // 保留用户点名的图幅；用户给出的比例若使视图和尺寸放不下，则去掉比例交由程序在该图幅内自动选择，
    // 而不是让整张合法图幅被反复拒绝。
    private static void KeepRequestedPaper(JsonObject arguments, string paper, string? orientation, double? scale)
    {
        // Fit lays out the current arguments; only the specific "won't fit" message counts as
        // overflow, other argument, JSON or invalid-operation errors give "other", and any other
        // exception propagates.
        string Fit()
        {
            try
            {
                RevolveDrawingTools.Layout(JsonSerializer.Deserialize<RevolveDrawingArguments>(JsonSerializer.SerializeToElement(arguments), GeometryArguments.Options)!);
                return "fits";
            }
            catch (ArgumentException error) when (error.Message.StartsWith("指定图幅和比例放不下", StringComparison.Ordinal))
            {
                return "overflow";
            }
            catch (Exception error) when (error is ArgumentException or JsonException or InvalidOperationException) { return "other"; }
        }

        // The draft paper is recorded before it is overwritten, so the change can be noted.
        string? original = arguments["paper"] is JsonValue value && value.TryGetValue<string>(out var existing) ? existing : null;
        arguments["paper"] = paper;
        if (orientation != null) arguments["orientation"] = orientation;
        arguments["frame"] = true;
        if (scale.HasValue) arguments["scale"] = scale.Value;
        bool droppedScale = false;
        // Scale is removed only on overflow; when layout fails for another reason the scale is
        // kept for validation to report.
        if (arguments["scale"] != null && Fit() == "overflow") { arguments.Remove("scale"); droppedScale = true; }
        bool changedPaper = original != null && !original.Equals(paper, StringComparison.OrdinalIgnoreCase);
        // Assumptions are left untouched when nothing visible changed.
        if (!droppedScale && !changedPaper) return;

        var assumptions = arguments["assumptions"] as JsonArray;
        // Earlier notes about paper, frame, scale or A0–A4 are dropped so they cannot contradict
        // the new one.
        var lines = assumptions?.Select(item => item is JsonValue value && value.TryGetValue<string>(out var line) ? line : null)
            .Where(line => line != null && !Regex.IsMatch(line!, "图幅|图框|比例|A[0-4]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))).Cast<string>().ToList() ?? [];
        lines.Add(droppedScale
            ? $"保持用户指定的{paper}图幅；指定比例放不下全部视图和尺寸，比例由程序在{paper}内自动选择"
            : "保持用户指定的" + paper + "图幅");
        // The array is rebuilt from new values and capped at sixteen entries.
        arguments["assumptions"] = new JsonArray(lines.Take(16).Select(line => JsonValue.Create(line)).ToArray());
    }

    // JsonException.Path 与原始 Message 都可能来自模型 JSON，字段名和文本里可含图纸
    // 可见命令/控制符。此处用固定模板重新包装，并限制长度，绝不可直接裸露模型字符串。
    public static string JsonProblem(JsonException error)
    {
        // A path longer than 120 characters, or one containing control characters, is replaced
        // with "$".
        var field = error.Path ?? "$";
        if (field.Length > 120 || field.Any(char.IsControl)) field = "$";
        // Only the text before the first " Path:" marker is kept, line breaks are flattened, and
        // the result is cut to 260 characters.
        var detail = error.Message.Split(" Path:", StringSplitOptions.None)[0].Replace('\r', ' ').Replace('\n', ' ');
        if (detail.Length > 260) detail = detail.Substring(0, 260);
        return $"回转体方案字段 {field} 不符合参数格式：{detail}；尚未绘图。";
    }

    /// <summary>
    /// A missing node or a non-numeric value reads as 0, so callers treat a missing bore as no
    /// bore.
    /// </summary>
    internal static double NumberOf(JsonNode? node) => node is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0;
    /// <summary>
    /// Same rule for a named property: a missing node, a missing property or a non-numeric value
    /// all give 0.
    /// </summary>
    internal static double NumberAt(JsonNode? node, string name) => node?[name] is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0;
}
