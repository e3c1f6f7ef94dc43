/*
 * Turns tool steps proposed by a model into a frozen ToolPlan, or into a PlanPreparation that
 * carries an error code and a message for the user. Parse reads the plan JSON and checks its size,
 * shape, field names, step count, frame order and batch permissions. It then runs each step
 * through Prepare and finally reviews any design block against the collected steps. Prepare
 * refreshes the target status, requires an idle drawing, checks the selection for tools that need
 * one, stamps the selection identifier into the arguments and validates them in the catalog.
 * ToolPlan copies the target's process, session and document identity and clones every JSON value,
 * so the plan outlives the parsed documents.
 */
using System.Text.Json;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed class ToolPlan
{
    /// <summary>
    /// Builds a one-step plan, which Parse later reads back through Step.
    /// </summary>
    internal ToolPlan(CadStatus target, PlannedTool step) : this(target, new[] { step })
    {
    }

    internal ToolPlan(
        CadStatus target,
        IEnumerable<PlannedTool> steps,
        bool geometryChecked = false,
        JsonElement? geometryDesign = null)
    {
        // Format "N" gives 32 hex digits without hyphens, the same form Prepare requires of
        // selection identifiers.
        Id = Guid.NewGuid().ToString("N");
        ProcessId = target.ProcessId;
        SessionId = target.SessionId;
        // Precondition: target.Document is non-null; Prepare only builds a plan after confirming a
        // document on the refreshed status.
        DocumentId = target.Document!.Id;
        DocumentName = target.Document.Name;
        CreatedAtUtc = DateTimeOffset.UtcNow;
        // Cloning detaches each element from its JsonDocument; Parse disposes its documents on
        // return, and without the clone the stored arguments would become unreadable.
        Steps = Array.AsReadOnly(steps.Select(step => step with { Arguments = step.Arguments.Clone() }).ToArray());
        GeometryChecked = geometryChecked;
        GeometryDesign = geometryDesign?.Clone();
    }

    public string Id { get; }
    public int ProcessId { get; }
    public string SessionId { get; }
    public string DocumentId { get; }
    public string DocumentName { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public IReadOnlyList<PlannedTool> Steps { get; }
    /// <summary>
    /// Returns the first step and throws when Steps is empty; Prepare always builds exactly one
    /// step, so Parse can collect it.
    /// </summary>
    public PlannedTool Step => Steps[0];
    public bool GeometryChecked { get; }
    public JsonElement? GeometryDesign { get; }
}

public sealed record PlanPreparation(ToolPlan? Plan, string? ErrorCode, string Message)
{
    /// <summary>
    /// Readiness depends on the plan alone; every failure built here has a null plan and a non-null
    /// code.
    /// </summary>
    public bool Ready => Plan is not null;
}

public static class ToolPlanFactory
{
    public const int MaximumBatchSteps = int.MaxValue;

    /// <summary>
    /// True only when every step is drawing.revolve.create with object arguments that hold an
    /// object named design; an empty sequence also yields true.
    /// </summary>
    public static bool DesignedParts(IEnumerable<PlannedTool> steps)
        => steps.All(step => step.ToolId == "drawing.revolve.create" && step.Arguments.ValueKind == JsonValueKind.Object &&
            step.Arguments.TryGetProperty("design", out var design) && design.ValueKind == JsonValueKind.Object);

    public static PlanPreparation Prepare(CadStatus target, string toolId, JsonElement arguments, CadSelectionSnapshot? selection = null)
    {
        PlanPreparation Fail(string code, string message) => new(null, code, message);

        // Evidence for the displayed target can only age while a preview remains on screen.  Refresh
        // that evidence independently of the asynchronous status producer instead of letting a
        // legitimate two-minute preview miss an unobserved configuration change.
        var fresh = StatusPolicy.WithFreshness(target, DateTimeOffset.UtcNow);
        // The checks use the refreshed status; a failure here stops before any argument is
        // examined.
        if (fresh.Readiness != CadReadiness.Ready || fresh.Document is null)
            return Fail("cad_not_ready", "请连接空闲 CAD 并核对图纸后准备计划。");
        // Duplicate keys are refused because it cannot be known which value the sender meant.
        if (ToolCatalog.HasDuplicateFields(arguments))
            return Fail("duplicate_arguments", "参数包含重复字段，无法确定意图。");

        if (RequiresSelection(toolId))
        {
            // The selection must belong to the refreshed document, carry an "N"-format Guid id,
            // and hold 1 to 256 objects with valid handles that are distinct ignoring case. Each
            // object must be editable unless the tool is an annotation tool, or is dim.selected
            // with reason unsupported_entity. Example: handles "2A" and "2a" count as one handle,
            // so the selection is refused.
            if (selection is null || selection.DocumentId != fresh.Document.Id ||
                !Guid.TryParseExact(selection.SelectionId, "N", out _) || selection.Objects is null ||
                selection.Objects.Length is 0 or > 256 ||
                selection.Objects.Any(item => item is null || (!item.Editable && !AnnotationTools.Contains(toolId) &&
                    (toolId != "dim.selected" || item.Reason != "unsupported_entity")) ||
                    !ExtendedDrawingTools.ValidHandle(item.Handle)) ||
                selection.Objects.Select(item => item.Handle).Distinct(StringComparer.OrdinalIgnoreCase).Count() != selection.Objects.Length)
            {
                return Fail("selection_required", "请在 CAD 中选择可处理的二维对象，并重新读取选择。");
            }
            if (arguments.ValueKind != JsonValueKind.Object) return Fail("invalid_arguments", "修改参数必须为对象。");
            // Re-parsing the raw text into a mutable JsonObject lets the id be added without
            // touching the caller's element.
            var owned = System.Text.Json.Nodes.JsonNode.Parse(arguments.GetRawText())!.AsObject();
            // The key is matched ignoring case, so "SelectionID" counts as an explicit id; when no
            // key matches, the default pair has a null Key.
            var selectionId = owned.FirstOrDefault(pair => pair.Key.Equals("selectionId", StringComparison.OrdinalIgnoreCase));
            if (selectionId.Key is not null)
            {
                // An explicit id must be a string exactly equal to the snapshot id; a numeric or
                // null value also fails.
                if (selectionId.Value is not System.Text.Json.Nodes.JsonValue value ||
                    !value.TryGetValue(out string? text) || text != selection.SelectionId)
                    return Fail("selection_expired", "输入选择标识与当前预览不一致。");
            }
            else owned["selectionId"] = selection.SelectionId;
            // The rebuilt element, not the original, is what validation sees and the plan stores.
            arguments = System.Text.Json.JsonSerializer.SerializeToElement(owned);
        }
        var validation = ToolCatalog.Validate(toolId, arguments);
        return !validation.Valid
            ? Fail(validation.ErrorCode, validation.Message)
            : new PlanPreparation(new ToolPlan(fresh, new PlannedTool(toolId, arguments)), null, "计划已准备；预览不会修改图纸。");
    }

    public static bool RequiresSelection(string toolId)
        => EditingTools.Contains(toolId) || toolId == "dim.selected" || AnnotationTools.Contains(toolId);

    public static PlanPreparation Parse(
        CadStatus target,
        string json,
        CadSelectionSnapshot? selection = null,
        int maximumSteps = 1)
    {
        // Length counts UTF-16 characters, so the cap of 16384 is checked before any parsing.
        if (json.Length > 16 * 1024)
            return new PlanPreparation(null, "plan_too_large", "绘图方案超过可接收的消息长度，尚未绘图。请将需求分组提交。");
        try
        {
            // Nesting deeper than 32 throws JsonException, which is reported below as
            // invalid_plan.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            // maximumSteps defaults to 1, so callers must raise it to accept multi-step plans.
            if (maximumSteps < 1) return new PlanPreparation(null, "invalid_plan", "绘图规划配置无效，未提交绘图。请联系维护人员。");
            if (root.ValueKind != JsonValueKind.Object)
                return new PlanPreparation(null, "invalid_plan", "模型回复的绘图方案不是有效对象，尚未绘图。请重试。");
            if (ToolCatalog.HasDuplicateFields(root))
                return new PlanPreparation(null, "invalid_plan", "模型回复包含重复字段，无法确定绘图参数。尚未绘图，请重试。");
            if (root.EnumerateObject().Any(item => item.Name is not "steps" and not "design"))
                return new PlanPreparation(null, "invalid_plan", "模型回复包含不支持的方案字段，尚未绘图。请重试。");
            // Later checks read the normalized, re-parsed copy rather than the original root.
            var normalized = DrawingPlanReferences.Normalize(root);
            using var referenceDocument = JsonDocument.Parse(normalized);
            root = referenceDocument.RootElement;
            if (!root.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array || steps.GetArrayLength() < 1)
                return new PlanPreparation(null, "invalid_plan", "模型回复未提供绘图操作，尚未绘图。请补充或重新描述需求。");
            // Example: with maximumSteps 5, a six-step plan is refused whole and nothing is partly
            // executed.
            if (steps.GetArrayLength() > maximumSteps)
                return new PlanPreparation(null, "plan_step_limit",
                    $"这次需求超过单次支持的 {maximumSteps} 个操作。尚未绘图，请分组提交；不会只执行其中一部分。");
            if (root.TryGetProperty("design", out var planDesign) && steps.EnumerateArray().Any(step =>
                step.ValueKind == JsonValueKind.Object && step.TryGetProperty("toolId", out var toolId) &&
                toolId.ValueKind == JsonValueKind.String && toolId.GetString() == "drawing.sheet.create"))
                return new PlanPreparation(null, "geometry_preflight_failed", "法兰图纸工作流使用自身视图校验，不接受通用design元数据。尚未绘图。");
            // When composition applies, the batch becomes a single drawing.sheet.create step; a
            // composition error is reported as is, and a false result falls through to per-step
            // handling.
            if (steps.GetArrayLength() > 1 && SheetPlanComposition.TryCompose(steps, out var composedSheet, out var sheetError))
                return sheetError is null ? Prepare(target, "drawing.sheet.create", composedSheet, selection) :
                    new PlanPreparation(null, "sheet_composition_failed", sheetError);
            var orderedSteps = steps.EnumerateArray().ToArray();
            var frame = orderedSteps.Select((step, index) => (step, index)).Where(pair => pair.step.ValueKind == JsonValueKind.Object &&
                pair.step.TryGetProperty("toolId", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() == "frame.geometry.create").ToArray();
            // At most one frame step is allowed, and only gb.layers.setup or gb.dimensions.setup
            // may precede it. Example: [gb.layers.setup, frame.geometry.create, line] passes;
            // [line, frame.geometry.create] is refused.
            if (frame.Length > 1 || (frame.Length == 1 && orderedSteps.Take(frame[0].index).Any(step => step.ValueKind != JsonValueKind.Object ||
                !step.TryGetProperty("toolId", out var value) || value.ValueKind != JsonValueKind.String
                || value.GetString() is not ("gb.layers.setup" or "gb.dimensions.setup"))))
                return new PlanPreparation(null, "frame_order_conflict", "图框必须在主体绘图前建立，且同一绘图批次只允许一个图框；尚未绘图。");
            var tools = new List<PlannedTool>();
            // Malformed steps map to an empty name, so every tool is judged against the full batch
            // list.
            var toolNames = orderedSteps.Select(x => x.ValueKind == JsonValueKind.Object &&
                x.TryGetProperty("toolId", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "").ToArray();
            foreach (var step in steps.EnumerateArray())
            {
                if (step.ValueKind != JsonValueKind.Object || step.EnumerateObject().Any(item => item.Name is not ("toolId" or "arguments")) ||
                    !step.TryGetProperty("toolId", out var toolId) || toolId.ValueKind != JsonValueKind.String || !step.TryGetProperty("arguments", out var arguments))
                    return new PlanPreparation(null, "invalid_plan", "步骤必须包含 toolId 和 arguments。");
                var requested = toolId.GetString()!;
                // In a batch, a tool passes when the catalog allows it beside these neighbours, or
                // when every step is a designed revolve part.
                if (steps.GetArrayLength() > 1 && !AiPlanningCatalog.AllowsBatch(requested, toolNames) && !DesignedSteps(steps))
                {
                    return new PlanPreparation(null, "batch_tool_not_allowed",
                        $"模型把操作 {requested} 放进了独立绘图批次，无法保证前后对象关联，尚未绘图。完整图纸应使用一个图纸工作流；已有对象修改请单独描述。");
                }
                // draw.path arguments are expanded first, so both validation and the stored plan
                // hold the expanded vertices. The first step that fails returns its own failure,
                // and no plan is built.
                var preparation = Prepare(
                    target,
                    requested,
                    requested == "draw.path" ? DrawPathVertices.Expand(arguments) : arguments,
                    selection);
                if (!preparation.Ready) return preparation;
                tools.Add(preparation.Plan!.Step);
            }
            // A design block is reviewed against the validated steps, and its presence also sets
            // GeometryChecked.
            var hasDesign = root.TryGetProperty("design", out var design);
            if (hasDesign)
            {
                var geometry = GenericGeometryReview.Validate(design, tools);
                if (!geometry.Valid) return new PlanPreparation(null, geometry.ErrorCode, geometry.Message);
            }
            return new PlanPreparation(new ToolPlan(target, tools, hasDesign, hasDesign ? design : null), null, "所有步骤已校验；准备本身未修改图纸。");
        }
        catch (JsonException)
        {
            return new PlanPreparation(null, "invalid_plan", "计划必须为合法 JSON，不能包含脚本或未知格式。");
        }
        catch (ArgumentException error)
        {
            // The exception message is shown to the user inside the refusal text.
            return new PlanPreparation(null, "geometry_preflight_failed", $"方案关联检查未通过：{error.Message}。尚未绘图。");
        }

        static bool DesignedSteps(JsonElement all)
        {
            // Structure is confirmed first because GetProperty throws on missing keys.
            if (!all.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Object && x.TryGetProperty("toolId", out var t) &&
                t.ValueKind == JsonValueKind.String && x.TryGetProperty("arguments", out _)))
            {
                return false;
            }
            return DesignedParts(all.EnumerateArray().Select(x => new PlannedTool(x.GetProperty("toolId").GetString()!, x.GetProperty("arguments"))));
        }
    }

    /// <summary>
    /// Two minutes, the preview length that the freshness refresh in Prepare is meant to cover.
    /// </summary>
    public static readonly TimeSpan ConfirmationWindow = TimeSpan.FromMinutes(2);
}
