/*
 * Holds the fixed welcome-screen examples and turns them into simplified preview geometry. Static
 * argument records describe each sample part for the revolve, plate, bend and bolted-joint drawing
 * tools. The preview methods call each tool's layout code with frame, dimensions and annotations
 * switched off. They then sort the resulting lines, circles and arcs by layer into ExampleGeometry
 * slots. DesignPreview instead runs the planning requests on a prompt and previews the first
 * revolve step they produce. IsDesigned, Resolve and DecodeFlange match user text or tool payloads
 * against the fixed prompts and the published flange ID.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

public static class WelcomeExamples
{
    /// <summary>
    /// Tool ID for the flange example; the payload it accepts is checked by DecodeFlange against
    /// FlangeId.
    /// </summary>
    public const string FlangeToolId = "example.flange.create";
    public const string FlangeId = "flange-100-60-4x10-v1";
    public static FrameOptions Frame { get; } = new("A3", "landscape", 1, default, true, true, true, true, false);
    /// <summary>
    /// Looked up again on every access; the cast throws at runtime if the part found under this ID
    /// is not a BuiltInHexBoltPart.
    /// </summary>
    public static BuiltInHexBoltPart Bolt => (BuiltInHexBoltPart)BuiltInStandardParts.Find("hex-bolt-m12x60-v2");
    /// <summary>
    /// Web defaults give camelCase property names in the encoded element.
    /// </summary>
    static JsonElement Encode<T>(T value) => JsonSerializer.SerializeToElement(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    public static RevolveDrawingArguments ShaftArguments { get; } = new([
        new(40, 30, 0, "k6", Ra: "Ra 0.8"), new(60, 40, 0, null, Ra: "Ra 1.6"), new(20, 50, 0),
        new(80, 40, 0, "n6", Ra: "Ra 1.6"), new(50, 30, 0, "k6", Ra: "Ra 0.8")
    ], "输出轴", "45", 1, null, [new RevolveKeyway(3, 15, 50, 12, 5, "closed")],
       ["调质处理，硬度 HBW 220～250。", "未注线性尺寸公差按 GB/T 1804-m。", "未注几何公差按 GB/T 1184-K。"], null, "A3",
       null, null, true, true, new() { ["DWG_CODE"] = "CA-002" }, "auto", null, null, null, false, null, false, false, "Ra 6.3",
       [new("A", 0, "axis"), new("B", 4, "axis")],
       [new("同轴度 Ø0.02 A-B", 3, "axis")], null, null, null, null, null, null);
    public static RevolveDrawingArguments CoverArguments { get; } = new([
        new(12, 100, 0, Ra: "Ra 6.3"),
        new(16, 62, 52, "f7", Ra: "Ra 3.2", BoreRa: "Ra 6.3")
    ], "端盖", "HT150", 1.5, new(82, 4, 9), null, [
        "铸件不得有裂纹、缩孔及砂眼等缺陷。", "未注铸造圆角 R3～R5。", "锐边倒钝，去除毛刺飞边。", "未注线性尺寸公差按 GB/T 1804-c。"
    ], null, "A3", null, null, true, true, new() { ["DWG_CODE"] = "CA-001" }, "auto", null, null, null, false, null, false, false, "Ra 12.5",
        null, null, null, null, null, null, null, null);
    public static BendDrawingArguments BracketArguments { get; } = new([40, 80, 40], ["up", "up"], 60, 3, 3, null, "U形支架", "Q235",
        null, null, null, null, null, null, new() { ["DWG_CODE"] = "CA-003" },
        [new(2, 9, 2, null, 2, 40)], null);
    public static PlateDrawingArguments PlateArguments { get; } = new(200, 120, 0, 5,
        [new(15, 15, 11, 2, 2, 170, 90, "bottomLeft", null, null, null, null, "counterbore", 18, 11, null, null),
         new(60, 60, 8, 2, 1, 80, 0, "bottomLeft", null, null, null, null, "thread", null, null, null, 1.25)],
        "安装板", "Q235", ["板厚 15。", "锐边倒钝，去除毛刺飞边。", "未注线性尺寸公差按 GB/T 1804-m。"], null, null,
        null, null, true, true, new() { ["DWG_CODE"] = "CA-004" }, null, null, 0, null, false, false, "Ra 6.3", null,
        [new("A", "bottom"), new("B", "left")],
        [new("位置度 Ø0.2 A B", null, 0)],
        [new(100, 95, 19, 11, 0, 1, 1, 0, 0)], null);
    /// <summary>
    /// Static initializers run in textual order, so Gear must stay above GearArguments, which reads
    /// it twice; moved below, GearArguments would see null.
    /// </summary>
    static readonly RevolveGear Gear = new(2.5, 79, 20, 0, null, null, null, 12, "right", 8);
    /// <summary>
    /// The segment's second value comes from RevolveGears.Tip over the shared Gear, so editing Gear
    /// keeps this segment consistent with the gear data passed at the end.
    /// </summary>
    public static RevolveDrawingArguments GearArguments { get; } = new([
        new RevolveSegment(70, RevolveGears.Tip(Gear), 57, "h11", BoreFit: "H7", Ra: "Ra 3.2", BoreRa: "Ra 1.6"),
    ], "斜齿轮", "45", 1.5, null, null,
        ["调质处理，硬度 HBW 220～250。", "未注倒角 C1。", "未注线性尺寸公差按 GB/T 1804-m。"], null, null,
        null, null, true, true, new() { ["DWG_CODE"] = "CA-006" }, "auto", null, null, null, false, null, false, false, "Ra 6.3",
        [new("A", 0, "boreAxis")], [new("圆跳动 0.022 A", 0, "outer")],
        [new RevolveRecess(0, "left", 90, 170, 25), new RevolveRecess(0, "right", 90, 170, 25)],
        new RevolveBoreKeyway(), Gear, null, null, null);
    public static RevolveDrawingArguments FlangeArguments { get; } = new([
        new(18, 160, 60, Ra: "Ra 6.3"), new(32, 100, 60, BoreFit: "H7", Ra: "Ra 3.2", BoreRa: "Ra 1.6")
    ], "法兰", "HT200", 1.5, new(130, 4, 14), null, [
        "铸件不得有裂纹、缩孔及砂眼等缺陷。", "未注铸造圆角 R3～R5。", "铸件应进行时效处理，消除内应力。", "未注线性尺寸公差按 GB/T 1804-m。"
    ], null, null, null, null, true, true, new() { ["DWG_CODE"] = "CA-005" }, "auto", null, null, null, false, null, false, false, "Ra 12.5",
        null, null, null, null, null, null, null, null);
    public static BoltedJointArguments AssemblyArguments { get; } = new(130, 20, 60, 105, 12, 50,
        70, 10, 2, "Q235", "45", "压紧装置", "CA-007");
    /// <summary>
    /// Must be initialized before Items, because Items calls Design, which reads this field during
    /// static construction.
    /// </summary>
    static readonly JsonElement NoArguments = Encode(new { });

    /// <summary>
    /// Strips the frame before layout, then splits the lines by layer. Every non-centre-line goes
    /// into the first slot and is marked thin unless it is on "1轮廓实线层". Lines on "3中心线层" go into
    /// the fourth slot, always thin.
    /// </summary>
    public static ExampleGeometry AssemblyPreview(BoltedJointArguments p)
    {
        var layout = BoltedJoint.Layout(p with { Frame = null });
        return new(layout.Lines.Where(l => l.Layer != "3中心线层").Select(l => new ExampleSegment(l.Start, l.End, l.Layer != "1轮廓实线层")).ToArray(),
            [], null,
            layout.Lines.Where(l => l.Layer == "3中心线层").Select(l => new ExampleSegment(l.Start, l.End, true)).ToArray());
    }
    /// <summary>
    /// Every example built here gets an empty tool-argument object and Designed set to true.
    /// </summary>
    static WelcomeExample Design(string id, string title, string description, string prompt) => new(id, title, description, prompt, "", NoArguments, true);
    /// <summary>
    /// Order matters: Shaft reads index 0, so the output shaft must stay first.
    /// </summary>
    public static IReadOnlyList<WelcomeExample> Items { get; } = Array.AsReadOnly<WelcomeExample>([
        Design("output-shaft", "减速器输出轴", "按国标规则设计 · 只给轴承和轮毂\n轴肩、配合、键槽断面、形位公差和技术要求自动带上。", "设计一根减速器输出轴，轴端 Ø45 接联轴器，联轴器轮毂长 84，6211 轴承，齿轮轮毂宽 70"),
        Design("through-cap", "轴承透盖", "按轴承算凸缘、止口和螺栓孔\n止口 f7、油封孔、铸件技术要求。", "设计一个 6207 透盖，轴径 35"),
        Design("gear", "腹板式斜齿轮", "与输出轴配套 · mn 2.5、z 79、β 12°\n腹板、轮毂键槽、齿轮参数表（GB/T 10095.1 8 级）。", GearPrompt),
        Design("bolted", "螺栓连接装配图", "底板 + 压板 · 2 套螺栓垫圈螺母\n全剖、标准件不剖、明细表 5 行、序号四周排列。", BoltedPrompt),
        Design("flange", "法兰", "凸缘 + 轮毂 · 4×Ø14 孔\nA-A 全剖主视图和端视图，铸件技术要求。", FlangePrompt),
        Design("plate", "安装板", "沉孔 · 螺纹孔 · 腰形孔\n基准 A/B 和沉孔位置度 Ø0.2，板面视图。", PlatePrompt),
        Design("bracket", "钣金支架", "U 形折弯 · 底面 4×Ø9 孔\n主视、俯视、展开图（含展开长度和折弯线）。", BracketPrompt),
        Design("sleeve", "轴承套筒", "按轴承定内外径\n内孔间隙配合，便于装拆；一个剖视图表达。", "画 6207 轴承的套筒，长 15")]);
    public const string GearPrompt = "绘制斜齿轮：法向模数2.5，齿数79，螺旋角12°右旋，齿宽70，内孔Ø57H7带键槽，腹板两侧凹槽Ø90～Ø170深25，精度8级；图号CA-006，材料45。";
    /// <summary>
    /// Draws fixed, unscaled preview geometry: a boss and bore circle of radius 50 and 30, and four
    /// radius-5 holes on radius 40. With angles at i·90°, i = 1 places a hole at roughly (0, 40).
    /// </summary>
    public static ExampleGeometry FlangeGeometry()
    {
        List<ExampleCircle> circles = [new(new(0, 0), 50), new(new(0, 0), 30)];
        for (var i = 0; i < 4; i++)
        {
            var a = i * Math.PI / 2;
            circles.Add(new(new(40 * Math.Cos(a), 40 * Math.Sin(a)), 5));
        }
        // 用直线轮廓画出 A-A 全剖的主视图和端视图
        var lines = new List<ExampleSegment>();
        void Seg(double x1, double y1, double x2, double y2, bool thin = false) => lines.Add(new(new(x1, y1), new(x2, y2), thin));
        // 主视图：底座
        Seg(-50, -75, 50, -75); Seg(50, -75, 50, -95); Seg(50, -95, -50, -95); Seg(-50, -95, -50, -75);
        // Each listed x gets short vertical hatch dashes inside the base. hy runs -77, -82, -87,
        // -92, and the last dash is clamped to -95 by Math.Max.
        foreach (var hx in new double[] { -45, -35, -30, -5, 5, 30, 35, 45 })
        {
            for (var hy = -77.0; hy > -95; hy -= 5) Seg(hx, hy, hx, Math.Max(hy - 3, -95), true);
        }
        // Dashed centre lines from -58 in steps of 9 with 6-long dashes. The last dash starts at
        // 50 and ends at 56, and Math.Min keeps any dash from passing 58.
        for (var x = -58.0; x < 58; x += 9) Seg(x, 0, Math.Min(x + 6, 58), 0, true);
        for (var y = -58.0; y < 58; y += 9) Seg(0, y, 0, Math.Min(y + 6, 58), true);
        return new(lines.ToArray(), circles.ToArray());
    }
    public const string BoltedPrompt = "绘制螺栓连接装配图：底板130×60×20（Q235），压板105×50×12（45），2个M10螺栓间距70，配GB/T 97.1垫圈、GB/T 6170螺母；图号CA-007，名称压紧装置。";
    public const string FlangePrompt = "绘制法兰：凸缘Ø160×18，轮毂Ø100×32，内孔Ø60H7，4×Ø14孔均布于Ø130，倒角C1.5；图号CA-005，材料HT200。";
    public const string PlatePrompt = "绘制安装板：200×120，板厚15，四角R5；4×Ø11沉孔Ø18深11（孔距170×90），2×M8螺纹孔（孔距80），腰形孔30×11（距上边25）；下边基准A、左边基准B，沉孔位置度Ø0.2 A B；图号CA-004，材料Q235。";
    public const string BracketPrompt = "绘制钣金U形支架：板厚3，宽60，三段40/80/40同向折弯，内半径3，底面4×Ø9孔（每排2个、共2排、排距40）；图号CA-003，材料Q235。";
    /// <summary>
    /// Runs every planning request whose Wants accepts the single user message, in the listed
    /// order. Wants is evaluated lazily, so later designers are only checked after earlier ones
    /// fail to yield a preview. Returns null when none produces a valid revolve step.
    /// </summary>
    public static ExampleGeometry DesignPreview(string prompt)
    {
        List<Domain.PlanningMessage> messages = [new("user", prompt)];
        (Func<bool> Wants, Func<PlanningReply> Reply)[] designers =
        [
            (() => BearingPartRequest.Wants(messages), () => BearingPartRequest.Reply(messages, null, new())),
            (() => ShaftDesignRequest.Wants(messages), () => ShaftDesignRequest.Reply(messages, new())),
            (() => GearPartRequest.Wants(messages), () => GearPartRequest.Reply(messages, new())),
            (() => FlangePartRequest.Wants(messages), () => FlangePartRequest.Reply(messages, new()))
        ];
        foreach (var design in designers.Where(designer => designer.Wants()).Select(designer => designer.Reply))
        {
            PlanningReply reply;
            // A designer that rejects the prompt with one of these exception types is skipped, and
            // the next one is tried; any other exception propagates.
            try { reply = design(); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException) { continue; }
            if (reply.Kind != PlanningReplyKind.Plan || reply.PlanJson is null) continue;
            // The document is disposed when the method returns, which is why the arguments element
            // is cloned before decoding.
            using var plan = JsonDocument.Parse(reply.PlanJson);
            foreach (var step in plan.RootElement.GetProperty("steps").EnumerateArray())
            {
                // Only the first step with the revolve tool ID that decodes as valid is previewed;
                // steps for other tools are ignored.
                if (step.GetProperty("toolId").GetString() == "drawing.revolve.create"
                    && RevolveDrawingTools.Decode(step.GetProperty("arguments").Clone(), out var revolve).Valid
                    && revolve is not null)
                    return RevolvePreview(revolve);
            }
        }
        return null;
    }
    /// <summary>
    /// Tolerances, fits and surface roughness are removed per segment as well as globally, so only
    /// geometry reaches the layout.
    /// </summary>
    public static ExampleGeometry RevolvePreview(RevolveDrawingArguments p)
    {
        // 缩略图只画轴廓（无图框、无尺寸线）
        var layout = RevolveDrawingTools.Layout(p with
        {
            Frame = false,
            Dimensions = false,
            Title = null,
            Roughness = null,
            Tech = null,
            Datums = null,
            Geometric = null,
            Segments = [.. p.Segments.Select(s => s with
            {
                Fit = null, Upper = null, Lower = null, BoreFit = null, BoreUpper = null, BoreLower = null,
                Ra = null, BoreRa = null
            })]
        });

        // Keeps only the contour and thin layers; thin is true for anything not on "1轮廓实线层".
        List<ExampleSegment> segments =layout.Lines.Where(l => l.Layer is "1轮廓实线层" or "2细线层").Select(l => new ExampleSegment(l.Start, l.End, l.Layer != "1轮廓实线层")).ToList();
        var outline =layout.OuterContour;
        // The modulo closes the contour. With n points it adds n segments, the last joining point
        // n-1 back to point 0, and an empty contour adds nothing.
        for (var i = 0; i < outline.Length; i++) segments.Add(new(outline[i], outline[(i + 1) % outline.Length]));
        // Slots are filled in this order: outline segments, solid end circles, arcs (an absent arc
        // list counts as empty), centre lines, then dashed lines and dashed circles from "4虚线层".
        return new(
            segments.ToArray(),
            [.. layout.EndCircles.Where(c => c.Layer == "1轮廓实线层").Select(c => new ExampleCircle(c.Center, c.Radius))],
            [.. (layout.Arcs ?? []).Select(a => new ExampleArc(a.Center, a.Radius, a.StartAngle, a.EndAngle, a.Layer != "1轮廓实线层"))],
            layout.Lines.Where(l => l.Layer == "3中心线层").Select(l => new ExampleSegment(l.Start, l.End, true)).ToArray(),
            layout.Lines.Where(l => l.Layer == "4虚线层").Select(l => new ExampleSegment(l.Start, l.End, true)).ToArray(),
            layout.EndCircles.Where(c => c.Layer == "4虚线层").Select(c => new ExampleCircle(c.Center, c.Radius)).ToArray());
    }
    /// <summary>
    /// Switches off every annotation, part and BOM option so the layout yields only the plate
    /// outline and holes.
    /// </summary>
    public static ExampleGeometry PlatePreview(PlateDrawingArguments p)
    {
        var layout = PlateDrawingTools.Layout(p with { Frame = false, Dimensions = false, Parts = null, Bom = false, Balloons = false, Tech = null, Title = null, Roughness = null, Datums = null, Geometric = null });
        List<ExampleSegment> lines = [];
        List<ExampleArc> arcs = [];
        // Edges with a centre are arcs; their degree angles are converted to radians, so 90
        // becomes π/2.
        foreach (var e in layout.Outline) { if (e.Center is { } c) arcs.Add(new(c, e.Radius, e.StartDegrees * Math.PI / 180, e.EndDegrees * Math.PI / 180)); else lines.Add(new(e.Start, e.End)); }
        // The edge-on band sits below the plate face. For H = 120, gap = max(30, 10) = 30, so the
        // band's top edge is at y = -30 and its height is max(T, 2).
        var gap = Math.Max(p.H * 0.25, 10);
        var thin = Math.Max(p.T, 2);
        lines.AddRange([new ExampleSegment(new(0, -gap), new(p.W, -gap)), new(new(p.W, -gap), new(p.W, -gap - thin)), new(new(p.W, -gap - thin), new(0, -gap - thin)), new(new(0, -gap - thin), new(0, -gap))]);
        // Each hole gets one thin vertical line at its X that overshoots the band by 1 on both
        // sides.
        var section = layout.Holes.SelectMany(h => new[] { new ExampleSegment(new(h.Center.X, -gap + 1), new(h.Center.X, -gap - thin - 1), true) }).ToArray();
        return new(lines.ToArray(), layout.Holes, arcs.ToArray(), section);
    }
    /// <summary>
    /// Section edges and thick edges form the solid outline, and straight edges become segments.
    /// Arcs are flagged thin when layout.Thin contains them. Circles on "4虚线层" go to the last slot,
    /// and the rest are drawn solid.
    /// </summary>
    public static ExampleGeometry BendPreview(BendDrawingArguments p)
    {
        var layout = BendLayouts.Layout(p);
        PlateEdge[] outline = [.. layout.Section.Edges, .. layout.Thick];
        ExampleSegment[] lines = [.. outline.Where(e => e.Center is null).Select(e => EdgeSegment(e, false)), .. layout.Thin.Where(e => e.Center is null).Select(e => EdgeSegment(e, true))];
        ExampleArc[] arcs = [.. outline.Concat(layout.Thin).Where(e => e.Center is not null).Select(e => new ExampleArc(e.Center!.Value, e.Radius, e.StartDegrees * Math.PI / 180, e.EndDegrees * Math.PI / 180, layout.Thin.Contains(e)))]; return new(lines, layout.Circles.Where(c => c.Layer != "4虚线层").Select(c => new ExampleCircle(c.Center, c.Radius)).ToArray(), arcs, layout.Centers.Select(e => EdgeSegment(e, true)).ToArray(), layout.Hidden.Select(e => EdgeSegment(e, true)).ToArray(), layout.Circles.Where(c => c.Layer == "4虚线层").Select(c => new ExampleCircle(c.Center, c.Radius)).ToArray());
    }
    internal static ExampleSegment EdgeSegment(PlateEdge e, bool thin) => new(e.Start, e.End, thin);

    /// <summary>
    /// IDs ending in "-v2", such as the one Bolt looks up, are drawn by BuiltInBoltGeometry. Other
    /// bolts get the hand-drawn side view below.
    /// </summary>
    public static ExampleGeometry BoltGeometry(BuiltInHexBoltPart bolt)
    {
        if (bolt.Id.EndsWith("-v2", StringComparison.Ordinal))
            return BuiltInBoltGeometry.Build(bolt);
        List<ExampleSegment> lines = [];
        void Seg(double x1, double y1, double x2, double y2, bool thin = false) => lines.Add(new(new(x1, y1), new(x2, y2), thin));
        // 轴线在正视图里是水平的：螺杆沿 X 轴，六角头底平面是 x = -h，螺杆端面是 x = L。
        var d = bolt.Diameter / 2;
        var wrench = bolt.HeadAcrossFlats / 2;
        var head = -bolt.HeadHeight;
        // Thread starts ThreadLength back from the shank end. For Length 60 and ThreadLength 30 it
        // starts at x = 30.
        var threadStart = bolt.Length - bolt.ThreadLength;
        // 六角头：矩形外形（不画六边形斜棱）
        Seg(head, -wrench, 0, -wrench);
        Seg(head, wrench, 0, wrench);
        Seg(head, -wrench, head, wrench);
        // These two pieces close the head's face at x = 0 but leave the shank's diameter open
        // where it joins.
        Seg(0, -wrench, 0, -d); Seg(0, d, 0, wrench);
        // 螺杆段（头部到倒角）
        Seg(0, -d, bolt.Length - 1, -d); Seg(0, d, bolt.Length - 1, d);
        // 螺杆端面倒角
        Seg(bolt.Length - 1, -d, bolt.Length, -d + 1); Seg(bolt.Length - 1, d, bolt.Length, d - 1);
        // The 1-unit chamfer means the end face spans d-1 on each side of the axis rather than the
        // full radius.
        Seg(bolt.Length, -d + 1, bolt.Length, d - 1);
        // 螺纹段：起点细线 + 两条牙底细线
        Seg(threadStart, -d, threadStart, d, true);
        // Root lines are inset 0.7 from the major diameter and stop at the chamfer start, Length -
        // 1.
        Seg(threadStart, -d + 0.7, bolt.Length - 1, -d + 0.7, true);
        Seg(threadStart, d - 0.7, bolt.Length - 1, d - 0.7, true);
        return new(lines.ToArray(), []);
    }
    public static WelcomeExample Shaft => Items[0];
    public const string FollowUpPrompt = "阶梯轴，三段直径30/45/30，段长50/60/50，两端倒角C1；第一段开封闭键槽，槽左端距轴左端5，槽长30、槽宽8、槽深4；A3图框，画轴向视图和左端视图";
    public static readonly string[] DrawerDesignPrompts = ["给这根轴配套筒、闷盖和透盖", "设计 6207 轴承闷盖"];
    /// <summary>
    /// Comparison trims the input and is ordinal and case-sensitive. It matches either a designed
    /// item's prompt or one of the drawer prompts.
    /// </summary>
    public static bool IsDesigned(string text) => Items.Any(i => i.Designed && i.Prompt == text.Trim()) || DrawerDesignPrompts.Contains(text.Trim());
    /// <summary>
    /// Considers only items not marked Designed. SingleOrDefault throws if two such items share the
    /// same prompt.
    /// </summary>
    public static WelcomeExample Resolve(string text)
        => Items.Where(item => !item.Designed).SingleOrDefault(item => string.Equals(item.Prompt, text.Trim(), StringComparison.Ordinal));
    public static ToolArgumentValidation DecodeFlange(JsonElement? payload)
    {
        // Accepts only a JSON object with exactly one property, exampleId, whose string value
        // equals FlangeId. An extra property, a null payload or any other value falls through to
        // Invalid.
        if (payload is {ValueKind:JsonValueKind.Object} arguments && arguments.EnumerateObject().Count()==1 && arguments.TryGetProperty("exampleId",out var id) && id.ValueKind==JsonValueKind.String && id.GetString()==FlangeId) return ToolArgumentValidation.Validated();
        return ToolArgumentValidation.Invalid("invalid_example","仅接受已发布的固定法兰示例 ID；不接受任意几何或脚本。");
    }
}
