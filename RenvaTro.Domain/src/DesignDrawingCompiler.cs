/*
 * Compiles a model-proposed drawing design into an ordered list of planned tool steps. The design
 * JSON is read with strict options and checked against size and name limits. Expression fields are
 * replaced with numbers computed from the shared parameters. Equality relations can be solved for
 * one parameter at a time, and values are written back into the plan. Finally, the view geometry
 * is moved into the frame, and part rows and notes are laid out around it. The layout helpers
 * share one frame area: view bounds, reserved part bands and the note box each become regions the
 * later placements must avoid.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTro.Domain;

/// <summary>将模型给出的参数、关系和视图编译为现有经过验证的绘图计划。</summary>
public static class DesignDrawingCompiler
{
    /// <summary>
    /// Unknown members are rejected and numbers must be real JSON numbers, so a misspelled field or
    /// a quoted number fails deserialization instead of being silently dropped; nesting is capped
    /// at 32 levels.
    /// </summary>
    private static readonly JsonSerializerOptions DesignJson = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        MaxDepth = 32
    };

    public const string ConceptDefaults = "\n用户只要求画某个物体，未要求制造级工程图、按实物复刻或特定标准精度时，可先采用合理的二维概念方案，未给的非标准概念尺寸自行确定并明确说明；不要因没有该物体专用工具而拒绝。给定尺寸和指定用途优先；不能将自选概念尺寸当作制造依据。简单圆/线等明确基础命令缺关键数值仍询问，不擅自生成无关设计。";

    /// <summary>
    /// Describes the plan.drawing JSON shape that this class parses: parameters, relations, views
    /// with named objects, checks and contours. Like the other constants, it starts with a newline
    /// so it can be joined onto other text.
    /// </summary>
    public const string Guide = "\n设计优先协议 plan.drawing：通用概念设计/组合轮廓/多视图使用" +
        "plan={drawing:{parameters:{w:{value:100,source:user,label:宽度,minimum:0.001},h:{value:50,source:design,label:高度,minimum:0.001}}," +
        "relations:[{name:尺寸关系,left:w,right:2*h,relation:equal,adjust:[h,w]}],views:[{name:正视,objects:[{name:外轮廓,toolId:draw.rectangle,arguments:{first:{x:0,y:0},opposite:{x:{expr:w},y:{expr:h}},purpose:outline}}]}]," +
        "checks:[{measure:width,first:外轮廓,parameter:w},{measure:height,first:外轮廓,parameter:h}],assumptions:[观察方向与几何简化说明，尺寸在parameters中统一报告，不重复写进文字]}}。示例只是字段格式，不能照抄尺寸或尺寸关系。" +
        "先自主设计合理轮廓和观察方向，parameters共享所有视图尺寸；source=user只能是用户明确给定值，source=design是用户授权自定值，不改用户尺寸。非标准概念的未给非关键尺寸可合理选择并说明；真正关键缺参集中询问。" +
        "用户尺寸不合理时仍返回包含冲突关系的drawing，由程序生成建议，不只拒绝。relations声明实际尺寸关系equal/less/greater，adjust是可供建议调整的参数名称，绝不能通过删除关系掩盖冲突。用户指定的尺寸关系都应覆盖；正长度设置minimum>0。" +
        "arguments中数字可用{expr:表达式}引用共享参数，支持常数、参数名、+-*/及括号，不支持函数/脚本；不要在文字字段使用expr。有倒圆拐角的外轮廓必须用draw.path顶点式，segments里不能写fillet：" +
        "{vertices:[{x:0,y:0},{x:120,y:0},{x:120,y:30},{x:30,y:30,fillet:5},{x:30,y:80},{x:0,y:80}],closed:true,purpose:outline}。按轮廓顺序列出拐角的绝对坐标，最后不再重复起点；需要倒圆的拐角写fillet=半径，切点、圆弧方向与闭合由程序计算；不要同时写start/segments。开放轮廓的首尾点不能有fillet。先按孔位和臂宽确定各臂在哪一侧，再写顶点。" +
        "圆孔需要十字中心线时，在draw.circle的arguments写centerLines:true，由程序按标准画两条中心线（超出圆周约3mm），不要再为该孔单独写中心线draw.line。" +
        "每个图形有全局唯一name，只在所属views.objects中声明一次，由程序生成稳定的操作名称、顺序和视图归属，禁止输出步骤数字或steps/design。frame可填frame.geometry.create的参数；环境和图框由程序先编排，不能把gb.*或frame.*放进objects。" +
        "contours=[{name:轮廓,edges:[{object:图形名,reverse:false}],closed:true,smooth:false}]按连接次序描述开放线弧；中心/隐藏线无需实体轮廓，单个闭合图元无需重复声明。" +
        "checks只用图形名称，width/height/diameter/length对应parameter减factor*subtractParameter；alignedX/alignedY/concentric/touch的second为图形名。须声明关键尺寸和必要连接/对齐关系。" +
        "不得宣称已自动验证设计意图或制造可行性；程序仍用已有解析几何作最终保护。二维有限中心线优先draw.line，Defpoints构造线不得当实体轮廓；精确复合轮廓暂不使用样条。已知法兰图纸工作流及简单独立命令仍使用原steps协议，不套用法兰或任何物体模板。";

    /// <summary>
    /// Describes the optional parts and notes members that AppendComposite lays out; they carry no
    /// coordinates because placement is computed from the frame's free area.
    /// </summary>
    public const string CompositeGuide = "\n组合设计：plan.drawing可附加parts与notes，由程序按图框可用区排版，禁止写任何图面坐标。" +
        "parts:[{name:配件,items:[{id:本轮可选ID,count:2}],place:{view:所依附视图名,relation:below|above|left|right,gap:纸面毫米}}]，同一行并排的配件放进同一组，id只能用本轮可选ID；" +
        "notes:{title:技术要求,lines:[逐条文字，不写序号]}。标准件和技术要求不要再写进views或steps。本版本组合设计暂不生成尺寸标注；用户要求标注时在message中说明。";

    public static bool Contains(string planJson)
    {
        // Malformed JSON throws from Parse rather than returning false; only a top-level object
        // with a "drawing" member counts.
        using var document = JsonDocument.Parse(planJson, new JsonDocumentOptions
        { MaxDepth = 32 });
        return document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("drawing", out _);
    }

    /// <summary>
    /// Compiles plan.drawing into steps plus a design block. A relation that only design-chosen
    /// sizes break is settled by solving for one of them; one that needs a user size changed comes
    /// back as design_dimension_conflict with up to three single-size choices and the drawing to
    /// apply them to. Any other failure returns no plan, with the cause in InternalDetail.
    /// </summary>
    public static DesignCompilation Compile(string planJson)
    {
        try
        {
            using var document = JsonDocument.Parse(planJson, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("drawing", out var drawing) || ToolCatalog.HasDuplicateFields(root))
                return Fail("design_invalid", "设计方案缺少drawing或含重复字段", null);
            var proposal = JsonSerializer.Deserialize<DrawingProposal>(NumericRelationSides(drawing), DesignJson)
                ?? throw new ArgumentException("设计方案为空");
            Validate(proposal);
            var parameters = proposal.Parameters;
            var values = parameters.ToDictionary(p => p.Key, p => p.Value.Value, StringComparer.Ordinal);
            string Label(string name) => parameters[name].Label ?? name;
            if (parameters.FirstOrDefault(p => !InRange(p.Value, p.Value.Value)) is { Key: { } outside })
                return Fail("design_dimension_range", $"尺寸{Label(outside)}={Number(values[outside])}超出其允许范围", null);
            var relations = proposal.Relations ?? [];
            var notes = new List<string>();
            for (int r = 0; r < relations.Length; r++)
            {
                var relation = relations[r];
                if (Satisfied(relation, values)) continue;
                // A value holds when it is in range and keeps this and every earlier relation true.
                bool Holds(string name, double value)
                {
                    if (!InRange(parameters[name], value)) return false;
                    var trial = new Dictionary<string, double>(values, StringComparer.Ordinal) { [name] = value };
                    return relations.Take(r + 1).All(item => Satisfied(item, trial));
                }
                var solutions = Candidates(relation, parameters)
                    .Select(name => (Name: name, Value: Solve(relation, name, values)))
                    .Where(item => item.Value is { } value && Holds(item.Name, value))
                    .Select(item => (item.Name, Value: item.Value!.Value)).ToArray();
                if (solutions.FirstOrDefault(item => parameters[item.Name].Source == "design") is { Name: { } chosen } automatic)
                {
                    notes.Add($"{Label(chosen)}由{Number(values[chosen])}调整为{Number(automatic.Value)}，以满足“{relation.Name}”");
                    values[chosen] = automatic.Value;
                    continue;
                }
                var sides = $"{relation.Left} {RelationName(relation.Relation)} {relation.Right}（当前{Number(DesignExpression.Value(relation.Left, values))}与{Number(DesignExpression.Value(relation.Right, values))}）";
                if (solutions.Length == 0)
                    return Fail("design_relation_unsatisfied", $"尺寸关系“{relation.Name}”不成立：{sides}，且改动单个可调尺寸无法满足；请调整给定尺寸", null);
                var choices = solutions.Take(3).Select(item => new DesignChoice($"{Label(item.Name)}改为{Number(item.Value)}", item.Name, item.Value)).ToArray();
                var question = $"给定尺寸有矛盾：“{relation.Name}”不成立，{sides}。可选做法：" +
                    string.Join("；", choices.Select((choice, i) => $"方案{i + 1}：{choice.Description}")) + "。请回复方案编号。";
                return new DesignCompilation(null!, question, "design_dimension_conflict", WithValues(root, values), choices,
                    $"尺寸关系{relation.Name}不成立", notes.Count > 0, Given());
            }

            var steps = new List<PlannedTool> { new("gb.layers.setup", JsonSerializer.SerializeToElement(new { })) };
            if (proposal.Frame is { ValueKind: JsonValueKind.Object } frame)
                steps.Add(new PlannedTool("frame.geometry.create", Resolve(frame, values)));
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            var views = new List<DrawingView>();
            foreach (var view in proposal.Views)
            {
                var numbers = new List<int>();
                foreach (var item in view.Objects)
                {
                    if (item.ToolId.StartsWith("gb.", StringComparison.Ordinal) || item.ToolId.StartsWith("frame.", StringComparison.Ordinal))
                        throw new ArgumentException($"图形“{item.Name}”不能是环境或图框操作，环境和图框由程序编排");
                    var arguments = Resolve(item.Arguments, values);
                    steps.Add(new PlannedTool(item.ToolId, item.ToolId == "draw.path" ? DrawPathVertices.Expand(arguments) : arguments));
                    if (!index.TryAdd(item.Name, steps.Count)) throw new ArgumentException($"图形名称“{item.Name}”重复");
                    numbers.Add(steps.Count);
                }
                views.Add(new DrawingView(view.Name, numbers.ToArray()));
            }
            int Step(string name) => index.TryGetValue(name, out var number) ? number : throw new ArgumentException($"引用了不存在的图形“{name}”");
            var contours = proposal.Contours?.Select(c => new DrawingContour(c.Name, c.Edges.Select(e => new DrawingEdgeReference(Step(e.Object), e.Reverse)).ToArray(), c.Closed, c.Smooth)).ToArray();
            var checks = proposal.Checks?.Select(c => new DrawingCheck(c.Measure, Step(c.First), c.Second is null ? null : Step(c.Second), c.Parameter, c.SubtractParameter, c.Factor)).ToArray();
            ArrangeViews(steps, views);
            AppendComposite(proposal, steps, views);

            var plan = new JsonObject
            {
                ["steps"] = new JsonArray(steps.Select(s => (JsonNode?)new JsonObject { ["toolId"] = s.ToolId, ["arguments"] = JsonNode.Parse(s.Arguments.GetRawText()) }).ToArray()),
                ["design"] = JsonSerializer.SerializeToNode(new DrawingDesign(values, views.ToArray(), contours, checks, proposal.MinimumViewGap), GeometryArguments.Options),
            };
            var message = "设计尺寸：" + string.Join("、", values.Select(v => $"{Label(v.Key)} {Number(v.Value)}")) + "。" +
                (notes.Count > 0 ? "已按尺寸关系调整：" + string.Join("；", notes) + "。" : "") +
                (proposal.Assumptions is { Length: > 0 } assumptions ? "说明：" + string.Join("；", assumptions) + "。" : "");
            return new DesignCompilation(plan.ToJsonString(), message, null!, WithValues(root, values), null, null, notes.Count > 0, Given());

            IReadOnlyDictionary<string, double> Given() => parameters.Where(p => p.Value.Source == "user")
                .ToDictionary(p => p.Key, p => p.Value.Value, StringComparer.Ordinal);
        }
        catch (JsonException error) { return Fail("design_invalid", "设计方案字段类型不正确、缺少参数或视图，或含未知字段", error.Message); }
        catch (ArgumentException error) { return Fail("design_compile_failed", error.Message, error.Message); }

        static DesignCompilation Fail(string code, string message, string? detail) =>
            new(null!, "设计编排未通过：" + message.TrimEnd('。') + "。尚未绘图。", code, InternalDetail: detail ?? message);
    }

    private static void ArrangeViews(List<PlannedTool> steps, IReadOnlyList<DrawingView> views)
    {
        // Without a decodable frame step there is no region to fit into, so the steps are left
        // untouched.
        var frame = steps.FirstOrDefault(s => s.ToolId == "frame.geometry.create");
        if (frame is null ||
            !FrameTools.Decode(frame.ToolId, frame.Arguments, out var options, out _).Valid || options is null)
            return;
        // View step numbers are 1-based indexes into steps; out-of-range and repeated indexes are
        // dropped so each step is shifted at most once.
        var indexes = views.SelectMany(v => v.Steps).Where(i => i >= 1 && i <= steps.Count).Distinct().ToArray();
        if (indexes.Length == 0) return;
        var current = GenericGeometryReview.Bounds(indexes.Select(i => steps[i - 1]));
        if (!current.Valid) return;
        var area = CompositeLayout.For(options);
        // Geometry that already sits inside the region and clear of every avoided box is never
        // moved.
        if (Fits(current)) return;
        var scale = area.Scale;
        var region = area.Region;
        var width = current.Right - current.Left;
        var height = current.Top - current.Bottom;
        // The title offset is the fixed 22 scaled by the frame's scale.
        var titleTop = region.Top - 22 * scale;
        // Three target top-left corners are tried in order: near the left edge, horizontally
        // centred, and fully centred. For a region from x 0 to 400 and a 100-wide drawing, the
        // centred left edge is (0 + 400 - 100) / 2 = 150. The first candidate that fits wins; if
        // none fits, nothing moves.
        foreach (var t in new[] {
            (region.Left + 10 * scale, titleTop),
            ((region.Left + region.Right - width) / 2, titleTop),
            ((region.Left + region.Right - width) / 2, (region.Bottom + region.Top + height) / 2) })
        {
            // The translation maps the current top-left corner onto the candidate, so the shifted
            // box keeps its width and height.
            var dx = t.Item1 - current.Left;
            var dy = t.Item2 - current.Top;
            if (!Fits(new LayoutBox(current.Left + dx, current.Bottom + dy, current.Right + dx, current.Top + dy)))
                continue;
            foreach (var i in indexes)
                steps[i - 1] = steps[i - 1] with { Arguments = Shift(steps[i - 1].Arguments, dx, dy) };
            return;
        }

        bool Fits(LayoutBox box) => area.Region.Contains(box) && !area.Avoid.Any(a => a.Overlaps(box));
    }

    private static JsonElement Shift(JsonElement data, double dx, double dy)
    {
        // Works on a mutable node copy because JsonElement is read-only; the shifted tree is
        // serialized back into a new element.
        JsonNode node = JsonNode.Parse(data.GetRawText())!;
        Move(node);
        return JsonSerializer.SerializeToElement(node);

        void Move(JsonNode node)
        {
            if (node is JsonObject o)
            {
                // Only an object whose sole two members are numeric x and y is treated as a point
                // and translated. Anything else is searched recursively, so points nested at any
                // depth inside arguments are moved.
                if (o.Count == 2 && o["x"] is JsonValue xv && o["y"] is JsonValue yv &&
                    xv.TryGetValue<double>(out var x) && yv.TryGetValue<double>(out var y))
                {
                    o["x"] = x + dx; o["y"] = y + dy;
                    return;
                }
                // Keys are copied into an array first so that the loop does not enumerate the
                // object while its members are being replaced.
                foreach (var key in o.Select(p => p.Key).ToArray()) Move(o[key]!);
            }
            else if (node is JsonArray a)
                for (var i = 0; i < a.Count; i++) Move(a[i]!);
        }
    }
    private static void AppendComposite(DrawingProposal proposal,
        List<PlannedTool> steps, IReadOnlyList<DrawingView> views)
    {
        // Does nothing when there are neither parts nor notes. Otherwise, an invalid frame is an
        // error here, unlike in ArrangeViews.
        if ((proposal.Parts?.Length ?? 0) == 0 && proposal.Notes is null) return;
        FrameOptions? options = null;
        var frame = steps.FirstOrDefault(s => s.ToolId == "frame.geometry.create");
        if (frame is not null)
        {
            var check = FrameTools.Decode(frame.ToolId, frame.Arguments, out options, out _);
            if (!check.Valid) throw new ArgumentException(check.Message);
        }
        // A null options is passed through when the plan has no frame step, so CompositeLayout decides
        // the area in that case.
        var area = CompositeLayout.For(options);
        var byView = new Dictionary<string, LayoutBox>(StringComparer.Ordinal);
        foreach (var view in views.Where(v => v.Steps.Length > 0))
        {
            // Text, points and construction lines are left out of a view's bounds so that only the
            // drawn shapes set where parts attach.
            var nodes = view.Steps.Where(i => i >= 1 && i <= steps.Count).Select(i => steps[i - 1])
                .Where(s => s.ToolId is not ("draw.text" or "draw.mtext" or "draw.point" or "draw.xline")).ToArray();
            if (nodes.Length > 0) byView[view.Name] = GenericGeometryReview.Bounds(nodes);
        }
        var rows = new List<(PartRowArguments Data, LayoutBox Box)>();
        foreach (var group in proposal.Parts ?? [])
        {
            if (!byView.TryGetValue(group.Place.View, out var anchor))
                throw new ArgumentException($"标准件组“{group.Name}”引用了不存在的视图“{group.Place.View}”");
            var data = new PartRowArguments(group.Items.Select(i => new PartRowItem(i.Id, i.Count)).ToArray(),
                area.Region, anchor, group.Place.Relation,
                group.Place.Gap * area.Scale, 8 * area.Scale, null);
            rows.Add((data, Reserved(anchor, data, area)));
        }
        // Notes must avoid the frame's own exclusions, every view box and every reserved part
        // band.
        var avoid = area.Avoid.Concat(byView.Values).Concat(rows.Select(r => r.Box)).ToList();
        TextArguments? notes = null;
        var source = proposal.Notes;
        if (source is not null)
            notes = CompositeLayout.PlaceNotes(source.Title, source.Lines, source.TextHeight, area, avoid)
                ?? throw new ArgumentException("技术要求在图框内找不到不与视图、配件或标题栏重叠的空白位置；可加大图幅或减少文字");
        var lines = notes?.Content.Split('\n') ?? [];
        // The note box is estimated rather than measured: its height is line count × text height ×
        // 1.7 and its width is longest line length × text height. For 3 lines at height 3.5, that
        // is 17.85 tall.
        var noteBox = notes is null ? null : new LayoutBox(notes.Position.X, notes.Position.Y - lines.Length * notes.Height * 1.7,
            notes.Position.X + lines.Max(l => l.Length) * notes.Height, notes.Position.Y);
        var earlierRows = new List<LayoutBox>();
        foreach (var row in rows)
        {
            // Each row is given the final obstacle list, with views, the note box and the bands of
            // the rows before it.
            var data = row.Data with
            {
                Avoid = area.Avoid.Concat(byView.Values).Concat(noteBox is null ? [] : [noteBox]).Concat(earlierRows).ToArray()
            };
            earlierRows.Add(row.Box);
            // Encoding and then decoding runs the row through the tool's own validation, and the
            // normalized data is what gets emitted.
            var check = StandardPartRowTool.Decode(StandardPartRowTool.Encode(data), out data);
            if (!check.Valid) throw new ArgumentException(check.Message);
            steps.Add(new PlannedTool("standard.builtin.row", StandardPartRowTool.Encode(data)));
        }
        // Rows and notes are appended after all existing steps, so they come last in the plan.
        if (notes is not null)
            steps.Add(new PlannedTool("draw.mtext", JsonSerializer.SerializeToElement(notes, GeometryArguments.Options)));
    }

    private static LayoutBox Reserved(LayoutBox anchor, PartRowArguments row, CompositeLayout.Area area)
    {
        // Reserves a band next to the anchor view. Above and below, the band is up to 60 scaled
        // units tall and runs from the anchor's left edge to the region's right edge. Left and
        // right, it is up to 80 scaled units wide and spans the region bottom to the anchor top.
        // Example: an anchor bottom of 100 with gap 5 and scale 1 reserves y from 35 to 95,
        // clipped at the region bottom. Any relation other than below, above or right falls to the
        // left case.
        return row.Relation switch
        {
            "below" => new(anchor.Left, Math.Max(area.Region.Bottom, anchor.Bottom - row.Gap - 60 * area.Scale),
                area.Region.Right, anchor.Bottom - row.Gap),
            "above" => new(anchor.Left, anchor.Top + row.Gap, area.Region.Right,
                Math.Min(area.Region.Top, anchor.Top + row.Gap + 60 * area.Scale)),
            "right" => new(anchor.Right + row.Gap, area.Region.Bottom,
                Math.Min(area.Region.Right, anchor.Right + row.Gap + 80 * area.Scale), anchor.Top),
            _ => new(Math.Max(area.Region.Left, anchor.Left - row.Gap - 80 * area.Scale),
                area.Region.Bottom, anchor.Left - row.Gap, anchor.Top)
        };
    }

    /// <summary>
    /// Prefers the internal detail when one exists and falls back to the user-facing message
    /// otherwise.
    /// </summary>
    public static string Diagnostic(DesignCompilation result) =>
        result.InternalDetail ?? result.Message;

    private static void Validate(DrawingProposal p)
    {
        // Parameter names must start with a letter or underscore and contain only letters, digits
        // and underscores. There must be 1 to 64 parameters, and each value must be finite and
        // within ±1e12. When Maximum is absent, the lifted comparison Minimum > Maximum is false,
        // so only the minimum's finiteness is checked.
        if (p.Parameters is null || p.Parameters.Count is > 64 or 0 ||
            p.Parameters.Any(v => !ValidName(v.Key) || !(char.IsLetter(v.Key[0]) || v.Key[0] == '_') ||
                v.Key.Any(c => !char.IsLetterOrDigit(c) && c != '_') || v.Value is null ||
                (v.Value.Source is not ("user" or "design")) || !double.IsFinite(v.Value.Value) ||
                Math.Abs(v.Value.Value) > 1e12 ||
                (v.Value.Minimum is { } lo && (!double.IsFinite(lo) || v.Value.Minimum > v.Value.Maximum)) ||
                (v.Value.Maximum is { } hi && !double.IsFinite(hi)) ||
                (v.Value.Label is not null && !ValidName(v.Value.Label))))
            throw new ArgumentException("共享尺寸、来源或范围无效");
        // View names must be unique by ordinal comparison, and every object needs a name, a tool
        // id and an arguments object.
        if (p.Views is null || p.Views.Length is > 16 or 0 ||
            p.Views.Any(v => v is null || !ValidName(v.Name) || v.Objects is null || v.Objects.Length == 0 ||
                v.Objects.Any(o => o is null || !ValidName(o.Name) || string.IsNullOrWhiteSpace(o.ToolId) ||
                    o.Arguments.ValueKind != JsonValueKind.Object)) ||
            p.Views.Select(v => v.Name).Distinct(StringComparer.Ordinal).Count() != p.Views.Length)
            throw new ArgumentException("设计视图或图形名称无效");
        // The object total is summed as long so that the 1024 cap cannot overflow.
        if (p.Views.Sum(v => (long)v.Objects.Length) > 1024 ||
            (p.Relations?.Length ?? 0) > 64 ||
            (p.Checks?.Length ?? 0) > 256 ||
            (p.Contours?.Length ?? 0) > 256 ||
            (p.Assumptions?.Length ?? 0) > 16 ||
            (p.Assumptions?.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 256) ?? false))
            throw new ArgumentException("设计结构超出可处理范围");
        foreach (var r in p.Relations ?? [])
        {
            // Adjust may only name declared parameters; a null Adjust list is allowed and later
            // means all parameters.
            if (r is null || !ValidName(r.Name) || r.Relation is not ("equal" or "less" or "greater") ||
                (r.Adjust?.Any(n => !p.Parameters.ContainsKey(n)) ?? false))
                throw new ArgumentException("尺寸关系或可调整参数无效");
        }
        foreach (var c in p.Contours ?? [])
        {
            if (c is null || !ValidName(c.Name) || c.Edges is null || c.Edges.Length is > 1024 or 0 ||
                c.Edges.Any(e => e is null || !ValidName(e.Object)))
                throw new ArgumentException("轮廓定义无效");
        }
        if (p.Checks?.Any(c => c is null || !ValidName(c.First) ||
            (c.Second is not null && !ValidName(c.Second))) ?? false)
            throw new ArgumentException("设计检查对象无效");
        // At most 3 part groups are allowed, each with 1 to 6 catalog ids, 1 to 10 of each, and a
        // gap from 0 to 200.
        if ((p.Parts?.Length ?? 0) > 3 || (p.Parts?.Any(g => g is null || !ValidName(g.Name) ||
            g.Items is null || g.Items.Length is 0 or > 6 || g.Items.Any(i => i is null ||
                string.IsNullOrWhiteSpace(i.Id) || i.Count is < 1 or > 10) || g.Place is null ||
            !ValidName(g.Place.View) || !double.IsFinite(g.Place.Gap) || g.Place.Gap is < 0 or > 200) ?? false))
            throw new ArgumentException("标准件组格式无效：最多3组，每组须有名称、1至6种目录ID、每种1至10件及所依附视图");
        var notes = p.Notes;
        if (notes is not null && (notes.Lines is null || notes.Lines.Length is 0 or > 20 ||
            notes.Lines.Any(l => string.IsNullOrWhiteSpace(l) || l.Length > 180 || l.Any(char.IsControl)) ||
            !ValidName(notes.Title) || !double.IsFinite(notes.TextHeight) || notes.TextHeight <= 0 ||
            notes.TextHeight > 10))
            throw new ArgumentException("技术要求格式无效：须为1至20条、每条不超过180字的文字");
    }

    /// <summary>
    /// A bound is only honoured if it is finite. A value passes when it is finite, within ±1e12,
    /// and not below Minimum or above Maximum where those are set.
    /// </summary>
    private static bool InRange(DesignParameter p, double value) =>
        double.IsFinite(value) && Math.Abs(value) <= 1e12 &&
        (p.Minimum is not { } lo || double.IsFinite(lo) && value >= lo) &&
        (p.Maximum is not { } hi || double.IsFinite(hi) && value <= hi);

    /// <summary>
    /// Compares left minus right with a 1e-6 tolerance. With w=100 and h=50, "w" against "2*h"
    /// gives a difference of 0, so equal holds. Less and greater are strict beyond the tolerance,
    /// so exactly equal sides fail both.
    /// </summary>
    private static bool Satisfied(DesignRelation r, Dictionary<string, double> values)
    {
        var difference = DesignExpression.Value(r.Left, values) - DesignExpression.Value(r.Right, values);
        return r.Relation switch
        {
            "equal" => Math.Abs(difference) <= 1e-6,
            "less" => difference < -1e-6,
            "greater" => difference > 1e-6,
            _ => false
        };
    }

    /// <summary>
    /// A null Adjust list offers every parameter, and duplicate names are removed.
    /// </summary>
    private static IEnumerable<string> Candidates(DesignRelation r, Dictionary<string, DesignParameter> parameters) =>
        (r.Adjust ?? [.. parameters.Keys]).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Only equality relations are solved. Each side is read as coefficient × variable + constant,
    /// and coefficient × x + constant is solved across both sides. For "w" = "2*h" with w=100
    /// solving for h: left (0, 100), right (2, 0), so h = -(100 - 0) / (0 - 2) = 50.
    /// </summary>
    private static double? Solve(DesignRelation r, string variable, Dictionary<string, double> values)
    {
        if (r.Relation != "equal")
            return null;
        try
        {
            var left = DesignExpression.Read(r.Left, values, variable);
            var right = DesignExpression.Read(r.Right, values, variable);
            var denominator = left.Coefficient - right.Coefficient;
            // A zero coefficient difference means the variable cancels out, so no single value
            // exists.
            return Math.Abs(denominator) < 1e-12
                ? null : -(left.Constant - right.Constant) / denominator;
        }
        catch (ArgumentException)
        {
            // Any ArgumentException from reading either side yields no solution rather than an
            // error.
            return null;
        }
    }

    /// <summary>
    /// Uses invariant culture with at most six decimals and no trailing zeros: 2.5000001 becomes
    /// "2.5" and 1.0/3 becomes "0.333333".
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);

    private static string WithValues(JsonElement root, Dictionary<string, double> values)
    {
        var node = JsonNode.Parse(root.GetRawText())!;
        // Every key in values must already exist under drawing.parameters; only the value member
        // is overwritten, and source and bounds are kept.
        foreach (var item in values)
            node["drawing"]!["parameters"]![item.Key]!["value"] = item.Value;
        return node.ToJsonString();
    }

    public static string ApplyChoice(string planJson, DesignChoice choice)
    {
        var node = JsonNode.Parse(planJson)!;
        var parameter = node["drawing"]?["parameters"]?[choice.Parameter];
        if (parameter is null)
            throw new ArgumentException("尺寸建议已经失效");
        // The chosen value is marked as user-given, so later runs treat it as the user's own
        // dimension.
        parameter["value"] = choice.Value;
        parameter["source"] = "user";
        return node.ToJsonString();
    }

    private static string RelationName(string relation) => relation switch
    {
        "less" => "左侧小于右侧",
        "greater" => "左侧大于右侧",
        _ => "两侧相等"
    };

    private static string NumericRelationSides(JsonElement data)
    {
        var node = JsonNode.Parse(data.GetRawText());
        // Relation sides are expression text; a bare numeric side such as left:100 is rewritten as
        // the string "100" so that it fits the text field under strict number handling.
        if (node?["relations"] is JsonArray relations)
            foreach (var relation in relations.OfType<JsonObject>())
                foreach (var side in new[] { "left", "right" })
                    if (relation[side] is JsonValue value &&
                        value.GetValueKind() == JsonValueKind.Number)
                        relation[side] = value.ToJsonString();
        return node?.ToJsonString() ?? "null";
    }

    private static JsonElement Resolve(JsonElement data, Dictionary<string, double> values)
    {
        var node = JsonNode.Parse(data.GetRawText());
        return JsonSerializer.SerializeToElement(Replace(node));

        JsonNode? Replace(JsonNode? node)
        {
            if (node is JsonObject o)
            {
                // An object with an expr member must contain nothing else and must hold a string;
                // it is replaced by the number that expression evaluates to with the current
                // parameter values.
                if (o.ContainsKey("expr"))
                {
                    if (o.Count != 1 || o["expr"] is not JsonValue v || !v.TryGetValue<string>(out var e))
                        throw new ArgumentException("设计计算字段无效");
                    return JsonValue.Create(DesignExpression.Value(e, values));
                }
                // Children are deep-cloned before reassignment because a node that still has a
                // parent cannot be attached again.
                foreach (var key in o.Select(p => p.Key).ToArray()) o[key] = Replace(o[key]?.DeepClone());
            }
            else if (node is JsonArray a)
                for (var i = 0; i < a.Count; i++) a[i] = Replace(a[i]?.DeepClone());
            return node;
        }
    }

    /// <summary>
    /// Names must be non-blank, at most 64 characters long, and free of control characters.
    /// </summary>
    internal static bool ValidName(string? name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 64 && !name.Any(char.IsControl);
}
