/*
 * Checks and prepares flange drawing sheets. Decode turns a tool's JSON arguments into a sheet
 * plan or an inspect request. Validate then checks the plan in a fixed order: frame, title,
 * information, flange values, detail and view checks, and finally whether the flange's bounding
 * box fits the frame. Geometry validates a flange by itself and returns its circles and centre
 * lines. SideGap and SideCenter place the side view, and both the fit check and drawing code rely
 * on that placement.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public static class SheetDrawingTools
{
    /// <summary>
    /// Decode compares tool ids by exact string. The create id gets extra missing-field checks, the
    /// inspect id gets probe parsing, and every other id is read as a plain sheet plan.
    /// </summary>
    public const string CreateId = "drawing.sheet.create";
    public const string ProbeId = "drawing.sheet.inspect";
    public const string DetailId = "drawing.sheet.detail";
    public const string CapabilitiesId = "drawing.sheet.capabilities";
    public const string InformationId = "drawing.sheet.information";
    public const string ViewsId = "drawing.sheet.views";
    /// <summary>
    /// Maps the required flange JSON keys to the labels used in messages. The lookup ignores case,
    /// matching how Decode looks up property names.
    /// </summary>
    private static readonly Dictionary<string, string> RequiredFlange = new(StringComparer.OrdinalIgnoreCase)
    {
        ["center"] = "中心坐标", ["outerDiameter"] = "外径", ["innerDiameter"] = "内径", ["holeCount"] = "孔数",
        ["holeDiameter"] = "孔径", ["pitchDiameter"] = "分布圆直径"
    };

    /// <summary>
    /// The gap is never below 20 and otherwise is 20% of the outer diameter: for example 200 gives
    /// 40 and 80 gives 20.
    /// </summary>
    public static double SideGap(ParametricFlange f) => Math.Max(20, f.OuterDiameter * .2);
    /// <summary>
    /// Places the side view to the left of the main view, at the same Y. For example, centre X 0,
    /// outer diameter 200 and thickness 20 give 0 - 100 - 40 - 10 = -150. Returns null when no
    /// thickness is given.
    /// </summary>
    public static CadPoint? SideCenter(ParametricFlange f) => f.Thickness is { } t ? new(f.Center.X - f.OuterDiameter / 2 - SideGap(f) - t / 2, f.Center.Y) : null;

    /// <summary>
    /// Uses the shared geometry serializer options so encoded values use the same naming as the
    /// incoming arguments.
    /// </summary>
    public static JsonElement Encode<T>(T value) => JsonSerializer.SerializeToElement(value, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(string id, JsonElement? payload, out SheetDrawingArguments? plan, out SheetProbeArguments? probe)
    {
        plan = null; probe = null;
        try
        {
            // A missing payload or a repeated field is thrown as a JsonException, so both end in
            // the generic invalid_sheet result below.
            if (payload is not { } json || ToolCatalog.HasDuplicateFields(json)) throw new JsonException();
            // These raw-JSON checks run before deserialization. A missing cut angle, hole index,
            // bolt partId or flange field then gets its own code and message instead of a generic
            // type error.
            if (id == CreateId && json.ValueKind == JsonValueKind.Object)
            {
                var views = json.EnumerateObject().FirstOrDefault(p => p.Name.Equals("views", StringComparison.OrdinalIgnoreCase)).Value;
                if (views.ValueKind == JsonValueKind.Object)
                    {
                        var section = views.EnumerateObject().FirstOrDefault(p => p.Name.Equals("section", StringComparison.OrdinalIgnoreCase)).Value;
                        var detail = views.EnumerateObject().FirstOrDefault(p => p.Name.Equals("detail", StringComparison.OrdinalIgnoreCase)).Value;
                        if (section.ValueKind == JsonValueKind.Object && !section.EnumerateObject().Any(p => p.Name.Equals("cutAngleDegrees", StringComparison.OrdinalIgnoreCase)))
                            return ToolArgumentValidation.Invalid("missing_cut_direction", "请明确过轴线剖切方向：cutAngleDegrees从主视+X逆时针计角，0度沿X，90度沿Y；尚未绘图。");
                        if (detail.ValueKind == JsonValueKind.Object && !detail.EnumerateObject().Any(p => p.Name.Equals("holeIndex", StringComparison.OrdinalIgnoreCase)))
                            return ToolArgumentValidation.Invalid("missing_detail_target", "局部放大请明确目标通孔序号holeIndex，从首孔开始按均布顺序计为1至孔数；尚未绘图。");
                    }
                var bolts = json.EnumerateObject().FirstOrDefault(p => p.Name.Equals("bolts", StringComparison.OrdinalIgnoreCase)).Value;
                if (bolts.ValueKind == JsonValueKind.Object && !bolts.EnumerateObject().Any(p => p.Name.Equals("partId", StringComparison.OrdinalIgnoreCase)))
                    return ToolArgumentValidation.Invalid("missing_sheet_parameters", "请明确螺栓的M直径和长度并选择目录规格，尚未绘图。");
                var fj = json.EnumerateObject().FirstOrDefault(p => p.Name.Equals("flange", StringComparison.OrdinalIgnoreCase)).Value;
                if (fj.ValueKind == JsonValueKind.Object)
                {
                    var names = fj.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Collects the label of every missing required key, so a single reply lists
                    // all of them.
                    string[] missing = RequiredFlange.Where(p => !names.Contains(p.Key)).Select(p => p.Value).ToArray();
                    if (missing.Length > 0) return ToolArgumentValidation.Invalid("missing_flange_parameters", "请补充法兰的" + string.Join("、", missing) + "；尚未绘图。");
                }
            }
            if (id == ProbeId)
            {
                probe = JsonSerializer.Deserialize<SheetProbeArguments>(json, GeometryArguments.Options) ?? throw new JsonException();
                // Exactly one of Plan or ReceiptId must be present. A receipt id must be a
                // 32-digit GUID with no hyphens ("N" format).
                if ((probe.Plan is null) == (probe.ReceiptId is null) || probe.ReceiptId is not null && !Guid.TryParseExact(probe.ReceiptId, "N", out _)) throw new JsonException();
                // A receipt-only probe has nothing more to check. A probe with a plan goes through
                // the full sheet validation.
                return probe.Plan is null ? ToolArgumentValidation.Validated() : Validate(probe.Plan);
            }
            plan = JsonSerializer.Deserialize<SheetDrawingArguments>(json, GeometryArguments.Options) ?? throw new JsonException();
            return Validate(plan);
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            // For a type error, the last segment of the JSON path picks the field label. For
            // example, $.flange.outerDiameter yields the outer-diameter label. ArgumentException
            // messages from deeper validators are passed through unchanged.
            string message = error is JsonException { Path: { } path } && RequiredFlange.TryGetValue(path.Split('.').LastOrDefault() ?? "", out string? label) ? "法兰" + label + "的参数类型不正确，请核对后重试；尚未绘图。" : "图纸参数类型错误或包含未知字段，请核对后重试；尚未绘图。";
            return ToolArgumentValidation.Invalid("invalid_sheet", error is ArgumentException ? error.Message : message);
        }
    }

    public static ToolArgumentValidation Validate(SheetDrawingArguments plan)
    {
        ToolArgumentValidation Fail(string text) => ToolArgumentValidation.Invalid("invalid_sheet", text);
        if (plan.Frame is null && plan.Flange is null) return Fail("请提供图框或法兰参数。");
        if ((plan.Dimensions is not null || plan.Bolts is not null) && plan.Flange is null) return Fail("标注和螺栓布置必须引用本任务的法兰。");
        var f = plan.Frame;
        if (f is not null)
        {
            ToolArgumentValidation fv = FrameTools.Validate(f); if (!fv.Valid) return fv;
            // Title fields are allowed only when the frame uses the draft title block.
            if (plan.Title?.Count > 0 && !f.DraftTitle) return Fail("填写标题字段时必须启用草案标题栏。");
        }
        if (plan.Title is { Count: > 0 })
        {
            if (plan.Frame is null) return Fail("标题字段必须与本次新建图框一起提交。");
            // Applies the title to an empty block only as a trial, so an unknown or bad field
            // shows up as an ArgumentException. The result is discarded.
            try { TitleBlockData.Apply(TitleBlockData.Empty(), Encode(plan.Title), plan.Frame.Additional); }
            catch (ArgumentException error) { return Fail(error.Message); }
        }
        ToolArgumentValidation info = SheetInformation.Validate(plan); if (!info.Valid) return info;
        if (plan.Views is not null && plan.Flange is null) return ToolArgumentValidation.Invalid("invalid_sheet_views", "视图关联需要本任务法兰参数；尚未绘图。");
        var g = plan.Flange;
        if (g is null) return ToolArgumentValidation.Validated();
        if (!g.Center.IsFinite || Math.Abs(g.Center.X) > 1e8 || Math.Abs(g.Center.Y) > 1e8 || new[] { g.OuterDiameter, g.InnerDiameter, g.HoleDiameter, g.PitchDiameter, g.FirstHoleDegrees }.Any(x => !double.IsFinite(x)) || g.OuterDiameter <= 0 || g.OuterDiameter > 1e7 || g.InnerDiameter <= 0 || g.InnerDiameter >= g.OuterDiameter || g.HoleDiameter <= 0 || g.HoleCount is < 1 or > 512 || Math.Abs(g.FirstHoleDegrees) > 360)
            return Fail("法兰须有有限坐标、有效内外径、正孔径和1至512个孔；内径须小于外径。");
        // Compared as diameters, which is the same as comparing radii. For example, inner 100,
        // pitch 160, hole 18 and outer 200 give 142 > 100 and 178 < 200, so the holes lie inside
        // the ring.
        if (g.PitchDiameter - g.HoleDiameter <= g.InnerDiameter || g.PitchDiameter + g.HoleDiameter >= g.OuterDiameter) return Fail("通孔必须完整位于内外圆之间，请调整分布圆直径或孔径。");
        // Adjacent hole centres are pitch × sin(π/n) apart. With pitch 160 and 8 holes this is
        // about 61.2, which must exceed the hole diameter.
        if (g.HoleCount > 1 && g.PitchDiameter * Math.Sin(Math.PI / g.HoleCount) <= g.HoleDiameter) return Fail("相邻通孔相交，请调整孔数、孔径或分布圆直径。");
        if (g.Thickness is { } tv && (!double.IsFinite(tv) || tv <= 0 || tv > 1e7)) return Fail("厚度须为有限正数。");
        ToolArgumentValidation detail = SheetDetails.Validate(plan); if (!detail.Valid) return detail;
        ToolArgumentValidation views = SheetViews.Validate(plan); if (!views.Valid) return views;
        // Without a frame there is nothing to fit, so the layout checks below are skipped.
        if (f is null) return ToolArgumentValidation.Validated();
        FrameLayout layout = FrameTools.Layout(f);
        double scale = f.Scale;
        CadPoint o = f.Origin;
        // The starting box covers the outer circle plus the 5-unit centre-line overrun that
        // Geometry draws.
        double extent = g.OuterDiameter / 2 + 5, minX = g.Center.X - extent, maxX = g.Center.X + extent, minY = g.Center.Y - extent, maxY = g.Center.Y + extent;
        if (SideCenter(g) is { } side)
        {
            double r = g.OuterDiameter / 2, thickness = g.Thickness!.Value;
            // Margins are given in paper units times the frame scale. Dimensions need more room
            // left of and below the side view than the bare outline does.
            double inclusion = plan.Dimensions is null ? 3 * scale : 28 * scale;
            minX = Math.Min(minX, side.X - thickness / 2 - inclusion);
            minY = Math.Min(minY, side.Y - r - (plan.Dimensions is null ? 3 * scale : 16 * scale));
            maxY = Math.Max(maxY, side.Y + r + 14 * scale);
            minY = Math.Min(minY, g.Center.Y - r - 14 * scale);
        }
        if (plan.Dimensions is not null)
            foreach (SheetDiameterNote note in SheetDetails.Notes(SheetDetails.WithSection(plan)))
            {
                double text = plan.Dimensions.TextHeight * SheetDetails.Scale(plan);
                // Note width is only estimated: 0.7 of the text height per character, plus one
                // full text height per character of the printed outer diameter.
                double width = note.Text.Length * text * .7 + g.OuterDiameter.ToString(CultureInfo.InvariantCulture).Length * text;
                minX = Math.Min(minX, note.Position.X - width / 2); maxX = Math.Max(maxX, note.Position.X + width / 2);
                minY = Math.Min(minY, note.Position.Y - text); maxY = Math.Max(maxY, note.Position.Y + text);
            }
        // Turns the frame's inner corners into model coordinates, using the frame origin and
        // scale.
        double innerMinX = o.X + layout.InnerFirst.X * scale, innerMaxX = o.X + layout.InnerOpposite.X * scale;
        double innerMinY = o.Y + layout.InnerFirst.Y * scale, innerMaxY = o.Y + layout.InnerOpposite.Y * scale;
        // Part sizes are never scaled to fit. A box that leaves the inner area is rejected.
        if (minX < innerMinX || maxX > innerMaxX || minY < innerMinY || maxY > innerMaxY)
            return ToolArgumentValidation.Invalid("sheet_layout_conflict", $"法兰视图超出图框可用范围（模型范围X={innerMinX}至{innerMaxX}、Y={innerMinY}至{innerMaxY}）；请调整中心、侧视位置或图框原点。零件尺寸不会按比例缩放。");
        // Only the bounding box is tested. It conflicts when it reaches both the rightmost 180 and
        // the bottom 56 paper units, where the title block sits.
        if (f.DraftTitle && maxX > innerMaxX - 180 * scale && minY < innerMinY + 56 * scale) return ToolArgumentValidation.Invalid("sheet_layout_conflict", "法兰视图与标题栏区域重叠，请调整位置。");
        return ToolArgumentValidation.Validated();
    }

    public static FlangeGeometry Geometry(ParametricFlange f)
    {
        // Validates the flange alone with no frame, so only the flange value checks apply and a
        // failure becomes an ArgumentException.
        ToolArgumentValidation valid = Validate(new(null, null, f, null, null, null, null));
        if (!valid.Valid) throw new ArgumentException(valid.Message);
        // The circle order is outer, inner, then the holes, then the optional pitch circle. The
        // centre-line loop below depends on this order through Skip(2).Take(HoleCount).
        List<ExampleCircle> circles = [new(f.Center, f.OuterDiameter / 2), new(f.Center, f.InnerDiameter / 2)];
        for (int i = 0; i < f.HoleCount; i++)
        {
            // Holes are spaced evenly, counterclockwise in degrees from the first hole. For
            // example, a first hole at 0 with 4 holes gives 0, 90, 180 and 270.
            double angle = (f.FirstHoleDegrees + 360.0 * i / f.HoleCount) * Math.PI / 180;
            circles.Add(new(new(f.Center.X + f.PitchDiameter / 2 * Math.Cos(angle), f.Center.Y + f.PitchDiameter / 2 * Math.Sin(angle)), f.HoleDiameter / 2));
        }
        if (f.PitchCircle) circles.Add(new(f.Center, f.PitchDiameter / 2));
        List<FlangeSegment> lines = [];
        void L(double x, double y, double x2, double y2, string layer) => lines.Add(new(new(x, y), new(x2, y2), layer));
        double major = f.OuterDiameter / 2; var c = f.Center;
        L(c.X - major - 5, c.Y, c.X + major + 5, c.Y, "3中心线层"); L(c.X, c.Y - major - 5, c.X, c.Y + major + 5, "3中心线层");
        foreach (ExampleCircle hole in circles.Skip(2).Take(f.HoleCount))
        {
            // Hole centre lines extend 2 units beyond the hole radius. The main cross extends 5
            // units beyond the outer radius.
            CadPoint p = hole.Center; double r = f.HoleDiameter / 2 + 2;
            L(p.X - r, p.Y, p.X + r, p.Y, "3中心线层"); L(p.X, p.Y - r, p.X, p.Y + r, "3中心线层");
        }
        return new(circles.ToArray(), lines.ToArray());
    }
}

/// <summary>
/// Source and Row must both appear in the JSON, otherwise deserialization throws.
/// </summary>
public sealed record SheetItem([property: JsonRequired] string Source, [property: JsonRequired] BomRowDraft Row, CadPoint? BalloonPosition = null);
/// <summary>
/// Omitted options take these defaults: no items, no balloons, a technical-requirements width of 80
/// and a text height of 3.5.
/// </summary>
public sealed record SheetInformationOptions(SheetItem[]? Items = null, bool Balloons = false, string[]? TechnicalRequirements = null, CadPoint? TechnicalPosition = null, double TechnicalWidth = 80, double TextHeight = 3.5);
