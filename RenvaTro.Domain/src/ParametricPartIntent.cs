/*
 * Reads the latest Chinese request to change end diameters on a revolved part and checks it
 * against one planned update step. Text picks the instruction and folds in a one-word answer.
 * Clarification asks which end when 端部 is ambiguous. ConstraintProblem rejects dropping a saved
 * end constraint unless the text allows it. Bind rewrites the plan's revolve patch so the diameter
 * goes through Ends. All three read the same text, so a reply of 左端, 右端 or 两端 to the question
 * steers the next Bind.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>如实表达结构化工具尚无法授权的不对称端部编辑</summary>
public static class ParametricPartIntent
{
    /// <summary>
    /// Captures the end scope, an optional current diameter and the new value; "左端外径Ø30改为32" gives
    /// scope 左端, old 30 and value 32.
    /// </summary>
    const string EndPattern = @"(?<scope>左右两端|两端|左端部?|右端部?|端部)(?:的)?\s*(?:外径|直径|轴径)\s*[ØΦφ⌀]?(?<old>\d+(?:\.\d+)?)?\s*(?:毫米|mm)?\s*(?:都|均|同时|全部)?\s*(?:改为|改成|改到|调整为|调整到|改|设为|变为|变成)\s*[ØΦφ⌀]?(?<value>\d+(?:\.\d+)?)";

    static string Text(IReadOnlyList<PlanningMessage> messages)
    {
        var users = messages.Where(message => message.Role == "user").ToArray();
        // The instruction is the last user message recognised as an update request, or an empty
        // string when there is none.
        var instruction = users.LastOrDefault(message => ParametricPartTools.IsUpdateRequest(message.Content))?.Content ?? "";
        var reply = users.LastOrDefault()?.Content.Trim();
        // Only an exact one-word reply counts, and it replaces just the first 端部; "端部直径改为40"
        // followed by the reply "右端" becomes "右端直径改为40".
        if (reply is "左端" or "右端" or "两端")
            return new Regex("端部", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Replace(instruction, reply, 1);
        return instruction;
    }

    public static string? Clarification(ParametricPartSnapshot part, IReadOnlyList<PlanningMessage> messages)
    {
        if (part.Kind != "revolve") return null;
        var match = Regex.Match(Text(messages), EndPattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // Asks only for a bare 端部 without a current diameter; when the old diameter is given, Bind
        // picks the ends whose diameter matches it.
        if (!match.Success || match.Groups["scope"].Value != "端部" || match.Groups["old"].Success)
            return null;
        var arguments = JsonSerializer.Deserialize<RevolveDrawingArguments>(part.Parameters, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // Ends that are equal within 1e-7 leave nothing to ask, since either choice gives the same
        // result.
        if (Math.Abs(arguments.Segments[0].D - arguments.Segments[^1].D) <= 1e-7) return null;
        return $"左右端外径分别为 Ø{arguments.Segments[0].D:0.###} 和 Ø{arguments.Segments[^1].D:0.###}。这次修改左端、右端还是两端？可直接回复“左端”“右端”或“两端”，原图未修改。";
    }

    public static string? ConstraintProblem(ParametricPartSnapshot part, ParametricPartUpdate update, IReadOnlyList<PlanningMessage> messages)
    {
        if (part.Kind != "revolve" || update.Revolve is not { } patch) return null;
        var existing = JsonSerializer.Deserialize<RevolveDrawingArguments>(part.Parameters, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.EndConstraint;
        if (existing is null) return null;
        // By precedence this is flagged when removal is requested or when the new constraint turns
        // off any flag the saved one had. A patch that carries no EndConstraint is not flagged.
        var edits = patch.RemoveEndConstraint || patch.EndConstraint is { } next &&
            ((existing.Diameter && !next.Diameter) || (existing.Length && !next.Length) || (existing.Bore && !next.Bore));
        // Any one of these words anywhere in the instruction counts as permission to release the
        // constraint.
        if (!edits || Regex.IsMatch(Text(messages), "解除|取消|不再|独立修改|不保持", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            return null;
        return "本次没有授权解除已保存的端部约束，不能为了执行修改而静默取消对称关系";
    }

    public static string? Bind(string planJson, IReadOnlyList<ParametricPartSnapshot> parts, IReadOnlyList<PlanningMessage> messages)
    {
        // Every early exit returns the plan unchanged instead of throwing, so unexpected input
        // passes through to later validation.
        if (parts is null || parts.Count != 1 || parts[0].Kind != "revolve") return planJson;
        var text = Text(messages);
        var match = Regex.Match(text, EndPattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!match.Success) return planJson;
        // 多个方向都像端部编辑时不推断宽容范围；原始语句会通过校验并交给用户选择
        if (Regex.Matches(text, EndPattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Count > 1)
            return planJson;
        JsonObject? root;
        try { root = JsonNode.Parse(planJson)?.AsObject(); }
        catch (JsonException) { return planJson; }
        // Only a plan with exactly one step, and that step a part update with object arguments, is
        // rewritten.
        if (root?["steps"] is not JsonArray { Count: 1 } steps || steps[0] is not JsonObject step || step["toolId"]?.ToString() != "drawing.part.update" || step["arguments"] is not JsonObject arguments)
            return planJson;
        // The decoded update must be valid, target this same part, and carry a revolve patch.
        if (!ParametricPartTools.Decode(JsonSerializer.SerializeToElement(arguments), out var update).Valid || update.TargetId != parts[0].Id || update.Revolve is null)
            return planJson;
        var part = JsonSerializer.Deserialize<RevolveDrawingArguments>(parts[0].Parameters, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var scope = match.Groups["scope"].Value;
        // 两端, 左右两端 and a bare 端部 all resolve to both the first and the last segment.
        var indices = scope.StartsWith("左端", StringComparison.Ordinal) ? new[] { 0 } : scope.StartsWith("右端", StringComparison.Ordinal) ? new[] { part.Segments.Length - 1 } : new[] { 0, part.Segments.Length - 1 };
        // “端部”在模型中指当前两端组成的整体。把旧直径与宽松
        // 结构化过滤同时交给语言判断；若原本两端已经不同，则没有可
        // 安全绑定的唯一目标
        if (scope == "端部" && match.Groups["old"].Success)
        {
            var old = double.Parse(match.Groups["old"].Value, CultureInfo.InvariantCulture);
            // With ends Ø20 and Ø25, "端部直径20改为22" keeps only index 0. Distinct collapses the two
            // indices when the part has a single segment.
            indices = indices.Where(index => Math.Abs(part.Segments[index].D - old) < 1e-7).Distinct().ToArray();
        }
        // Differing ends without a stated old diameter is the case Clarification asks about, so it
        // is not guessed here.
        if (scope == "端部" && !match.Groups["old"].Success && Math.Abs(part.Segments[0].D - part.Segments[^1].D) > 1e-7)
            return planJson;
        if (indices.Length == 0) return planJson;
        var value = double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture);
        var drawing = update.Revolve;
        var segments = (drawing.Segments ?? Array.Empty<RevolveSegmentPatch>()).ToList();
        // Ends is overwritten below with the diameter alone, so its length and bore are first
        // moved into per-segment patches.
        if (drawing.Ends is { L: not null } or { Bore: not null })
        {
            // 结构化工具只有两个采用方向的语义，不能用 Both 顺带扩大
            // 到中间段。把 both 拆成受约束的两次单端补丁，中间段保持原状
            var indexes = drawing.Ends.Scope switch
            {
                "left" => new[] { 0 },
                "right" => new[] { part.Segments.Length - 1 },
                _ => new[] { 0, part.Segments.Length - 1 }
            };
            foreach (var index in indexes.Distinct())
                segments.Add(new(index, drawing.Ends.L, null, drawing.Ends.Bore));
        }
        // Two different lengths or two different bores for the same segment cannot be merged, so
        // the plan is left as it was.
        if (segments.GroupBy(segment => segment.Index).Any(group =>
                group.Where(item => item.L is not null).Select(item => item.L).Distinct().Count() > 1 ||
                group.Where(item => item.Bore is not null).Select(item => item.Bore).Distinct().Count() > 1))
            return planJson;
        // End diameters are cleared because Ends now carries them. Empty patches are dropped, and
        // the rest merge per index with the last non-null value of each field winning.
        var compacted = segments.Select(segment => segment.Index == 0 || segment.Index == part.Segments.Length - 1 ? segment with { D = null } : segment)
            .Where(segment => segment.L is not null || segment.D is not null || segment.Bore is not null)
            .GroupBy(segment => segment.Index)
            .Select(group => new RevolveSegmentPatch(
                group.Key,
                group.LastOrDefault(item => item.L is not null)?.L,
                group.LastOrDefault(item => item.D is not null)?.D,
                group.LastOrDefault(item => item.Bore is not null)?.Bore))
            .ToArray();
        var scopeName = indices.Length > 1 ? "both" : indices[0] == 0 ? "left" : "right";
        var ends = new RevolveEndChange(scopeName, value);
        // 对称绑定只消耗明确要求保持两端一致的语义；“左右端厚度”等文本
        // 并不授权附加直径约束，后者应先交给宽容范围校验触发澄清
        var symmetric = text.Contains("保持对称", StringComparison.Ordinal) ||
            text.Contains("保持两端直径相同", StringComparison.Ordinal);
        // EndConstraint comes from the model's own patch unless one of the explicit symmetry
        // phrases is present.
        var updated = update with
        {
            Revolve = drawing with
            {
                Segments = compacted is { Length: > 0 } ? compacted : null,
                Ends = ends,
                EndConstraint = symmetric ? new(true) : drawing.EndConstraint
            }
        };
        // Web serializer options give camelCase names; only the step's arguments node is replaced
        // in the parsed plan.
        step["arguments"] = JsonNode.Parse(JsonSerializer.Serialize(updated, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return root.ToJsonString();
    }
}
