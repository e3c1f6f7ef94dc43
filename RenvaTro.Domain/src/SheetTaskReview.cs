/*
 * Decides which requested drawing features a plan leaves out, and which sheet parameters it leaves
 * unset. MissingRequested splits user messages into clauses, marks wanted features with the
 * Features table, then checks them against decoded sheet arguments, revolve arguments or a coarse
 * flange heuristic. MissingParameters reads the raw plan JSON, first composing multi-step plans
 * into one sheet step, and ParameterQuestion numbers its result into a single prompt.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RenvaTro.Domain;

/// <summary>
/// Checks requested drawing features against the final full-sheet arguments and turns unknown
/// drawing parameters into one consolidated user question.
/// </summary>
public static class SheetTaskReview
{
    /// <summary>
    /// Name is what gets reported, Pattern is matched per clause, and Present tests decoded sheet
    /// arguments.
    /// </summary>
    private sealed record Feature(string Name, string Pattern, Func<SheetDrawingArguments, bool> Present);

    /// <summary>
    /// The 100 ms timeout makes a slow match throw RegexMatchTimeoutException rather than hang.
    /// </summary>
    private static bool Match(string text, string pattern) =>
        Regex.IsMatch(text, pattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Order matters: MissingRequested refers to entries 4, 8, 9 and 10 by position.
    /// </summary>
    private static readonly Feature[] Features =
    {
        new("尺寸标注", @"标注.{0,30}(?:尺寸|外径|内径|厚度|孔径)|(?:尺寸|外径|内径|厚度|孔径).{0,12}标注", p => p.Dimensions is not null),
        new("向视图", @"向视图", p => p.Views?.Directional is not null),
        new("剖视图", @"全剖视|剖视图|(?:画|绘制|生成|创建).{0,12}[A-Z][—-][A-Z]", p => p.Views?.Section is not null),
        new("局部放大图", @"局部放大|放大图", p => p.Views?.Detail is not null),
        new("孔位螺栓", @"(?:画|绘制|布置|插入|安装).{0,40}螺栓|螺栓.{0,20}(?:装在|布置|插入|端视)", p => p.Bolts is not null),
        new("明细表", @"明细表|(?<![A-Za-z])BOM(?![A-Za-z])", p => p.Information?.Items is { Length: > 0 }),
        new("关联球标", @"球标", p => p.Information is { Balloons: true, Items: { Length: > 0 } }),
        new("技术要求", @"技术要求", p => p.Information?.TechnicalRequirements is { Length: > 0 }),
        new("标题栏填写", @"标题栏(?:里)?(?:填写|里填|中填|填|：|:)", p => p.Title is { Count: > 0 }),
        new("图框", @"(?:新建|建立|建好|创建|包含|启用).{0,8}图框|图框原点|A[0-4].{0,6}(?:横|纵)", p => p.Frame is not null),
        new("标题栏", @"启用.{0,8}标题栏|带.{0,8}标题栏", p => p.Frame?.DraftTitle == true),
        new("关联视图", @"第一角|主视与俯视|主视图和俯视图", p => p.Views is not null)
    };

    public static IReadOnlyList<string> MissingRequested(IReadOnlyList<PlanningMessage> messages, ToolPlan plan)
    {
        SheetDrawingArguments? args = null;
        // Only a single sheet step that fails to decode returns empty; any other shape leaves args
        // null and takes the fallback path below.
        if (plan.Steps.Count == 1 && plan.Step.ToolId == "drawing.sheet.create"
            && SheetDrawingTools.Decode(plan.Step.ToolId, plan.Step.Arguments, out args, out _).Valid == false)
            return Array.Empty<string>();
        var wanted = new bool[Features.Length];
        var userText = messages.Where(m => m.Role == "user").ToArray();
        foreach (var message in userText)
        {
            // Quoted text is removed first, so quoted names cannot trigger a feature; the rest is
            // split into clauses on ASCII and full-width commas, semicolons, periods and line
            // breaks.
            var clauses = Regex.Split(Regex.Replace(message.Content, @"""[^""]*""|“[^”]*”|「[^」]*」", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), @"[，,；;。\r\n]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            for (var i = 0; i < Features.Length; i++)
            {
                // Clauses that begin like title-block field entries are ignored except for entry
                // 8. For entries 9 and 10, clauses about an existing frame are ignored.
                var applicable = clauses.Where(c => (i == 8 || !Match(c.Trim(), @"^图样名称|^图样代号|^单位名称|^标题栏(?:[:：]|填写|里填)"))
                    && (i is not (9 or 10) || !Match(c, @"已有|现有|保留"))).ToArray();
                // Messages are read in order, so a later short negated clause (under 28
                // characters) clears an earlier request. For example, "不画螺栓" matches the bolt
                // pattern and a negation, so wanted[4] becomes false. A bolt negation that
                // mentions a section, side, assembly or detail view is not treated as a clear.
                if (applicable.Any(c => Match(c, Features[i].Pattern) && !Match(c, @"不画|不要|不用|不需要|不新建|不建|无需|不含|不做|取消|去掉|不表示|不能|不支持")))
                    wanted[i] = true;
                else if (applicable.Any(c => Match(c, Features[i].Pattern) && Match(c, @"不画|不要|不用|不需要|无需|取消|去掉") && c.Trim().Length < 28 && (i != 4 || !Match(c, @"剖视|侧面|装配|放大"))))
                    wanted[i] = false;
            }
        }
        if (args is null)
        {
            var all = string.Join("\n", messages.Where(m => m.Role == "user").Select(m => m.Content));
            // The routed template name selects between the revolve check and the flange heuristic.
            var template = PlanningToolRouting.Select(messages, 0, null).Name;
            if (template is "参数化回转体" or "减速器轴设计" or "轴承套筒端盖设计")
            {
                // Under a revolve template, anything other than one valid revolve step is reported
                // as a single missing workflow.
                if (plan.Steps.Count != 1 || plan.Step.ToolId != "drawing.revolve.create" || RevolveDrawingTools.Decode(plan.Step.Arguments, out var shaft).Valid == false || shaft is null)
                    return new[] { "回转体参数化图纸工作流" };
                // Each wanted feature is mapped to a revolve argument. Features with no mapping
                // fall to false, so they always count as missing.
                return Features.Where((feature, index) => wanted[index] && !(feature.Name switch
                {
                    "尺寸标注" => shaft.Dimensions,
                    "剖视图" => RevolveViews.IsSection(shaft) || RevolveViews.Sections(shaft).Any(),
                    "技术要求" => shaft.Tech is { Length: > 0 },
                    "标题栏填写" => shaft.Frame && shaft.Title is { Count: > 0 },
                    "标题栏" => shaft.Frame,
                    "图框" => shaft.Frame,
                    "明细表" => shaft.Bom || shaft.Balloons,
                    "关联球标" => shaft.Balloons,
                    "孔位螺栓" => shaft.Parts is { Length: > 0 },
                    _ => false
                })).Select(f => f.Name).ToArray();
            }
            // At least three wanted features plus mentions of a flange and of a frame or title
            // block are needed before the plan is reported as lacking the full sheet workflow.
            if (wanted.Count(v => v) < 3 || !Match(all, "法兰") || !Match(all, "图框|标题栏")) return Array.Empty<string>();
            return new[] { "完整关联图纸工作流（不能用独立几何替代）" };
        }
        return Features.Where((feature, index) => wanted[index] && !feature.Present(args)).Select(f => f.Name).ToArray();
    }

    public static IReadOnlyList<string> MissingParameters(string planJson)
    {
        // Key lookup ignores case and takes the first match. A missing key or non-object input
        // yields a default element whose kind is Undefined.
        JsonElement Get(JsonElement obj, string key) => obj.ValueKind == JsonValueKind.Object
            ? obj.EnumerateObject().FirstOrDefault(v => v.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Value : default;
        bool Absent(JsonElement obj, string key) => Get(obj, key).ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        using var document = JsonDocument.Parse(planJson, new() { MaxDepth = 32 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // Multi-step plans that compose cleanly are re-checked as one sheet step; if composition
        // fails, the step-count check below returns empty.
        if (steps.GetArrayLength() > 1 && SheetPlanComposition.TryCompose(steps, out var composed, out var composeError) && composeError is null) return MissingParameters(JsonSerializer.Serialize(new { steps = new[] { new { toolId = "drawing.sheet.create", arguments = composed } } }));
        if (steps.GetArrayLength() != 1) return Array.Empty<string>();
        var step = steps[0];
        if (step.ValueKind != JsonValueKind.Object
            || !step.TryGetProperty("toolId", out var toolProperty) || toolProperty.ValueKind != JsonValueKind.String || toolProperty.GetString() != "drawing.sheet.create"
            || !step.TryGetProperty("arguments", out var args) || args.ValueKind != JsonValueKind.Object
            || ToolCatalog.HasDuplicateFields(args)) return Array.Empty<string>();
        var missing = new List<string>();
        var flange = Get(args, "flange");
        var views = Get(args, "views");
        var bolts = Get(args, "bolts");
        if (flange.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in new[]
            {
                ("center", "法兰中心"), ("outerDiameter", "外径"), ("innerDiameter", "内径"), ("holeCount", "孔数"),
                ("holeDiameter", "通孔直径"), ("pitchDiameter", "分布圆直径")
            })
                if (Absent(flange, item.Item1)) missing.Add(item.Item2);
            // Thickness is only required once views exist or sideTopY is set.
            if ((views.ValueKind == JsonValueKind.Object || !Absent(flange, "sideTopY")) && Absent(flange, "thickness")) missing.Add("法兰厚度（多视图需要）");
        }
        // Bolts count as unspecified when partId is absent, null or whitespace.
        if (bolts.ValueKind == JsonValueKind.Object && (Absent(bolts, "partId") || Get(bolts, "partId") is { ValueKind: JsonValueKind.String } id && string.IsNullOrWhiteSpace(id.GetString())))
            missing.Add("螺栓长度与目录规格");
        // When views is not an object, Get returns Undefined, so both view checks are skipped.
        var section = Get(views, "section");
        var detail = Get(views, "detail");
        if (section.ValueKind == JsonValueKind.Object && Absent(section, "cutAngleDegrees")) missing.Add("过轴线剖切方向（从+X逆时针计角）");
        if (detail.ValueKind == JsonValueKind.Object && Absent(detail, "holeIndex")) missing.Add("局部放大的目标孔序号");
        return missing;
    }

    /// <summary>
    /// Items are numbered from 1; an empty list still yields the header and footer lines.
    /// </summary>
    public static string ParameterQuestion(IReadOnlyList<string> missing) =>
        "请一次补充以下信息：\n" + string.Join("\n", missing.Select((m, i) => $"{i + 1}. {m}")) + "\n已提供的参数会保留；尚未绘图。";
}
