/*
 * Lays out a flange drawing plan on a standard sheet without changing the part's dimensions.
 * Repair reads a JSON plan and merges its drawing.sheet.create steps into one argument set. It
 * then decodes that set and tries Arrange, which walks standard scales and paper sizes and uses
 * Place to search the inner frame for a flange centre. Envelope measures how much room the flange,
 * its views, dimension notes and balloons need. Beside moves a frame clear of an existing region,
 * and DefaultedSizes reports flange sizes the user's text never mentioned.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>法兰图纸的自动排布：由小到大试标准比例与图幅，取第一个能画下的，再按新比例校准视图、
/// 标注与详图的比例。法兰随图框整体一起搬，尺寸永不改变。</summary>
public static class SheetAutoLayout
{
    /// <summary>依次试用的标准比例。</summary>
    static readonly double[] SheetScales = { 1, 2, 5, 10, 20, 50 };

    public const string Notice = "法兰图纸的图幅、比例和视图位置已按图框自动排布，零件尺寸未改变。";

    /// <summary>
    /// Returns the input string unchanged, with changed left false, whenever anything cannot be
    /// read or nothing needs repair. Otherwise it returns a new plan holding a single combined
    /// sheet step and sets changed to true.
    /// </summary>
    public static string Repair(string planJson, out bool changed, bool keepFrame = false)
    {
        changed = false;
        JsonNode? root;
        try
        {
            // Input that is not JSON, or nests deeper than 32 levels, ends here and goes back
            // untouched.
            root = JsonNode.Parse(planJson, documentOptions: new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException) { return planJson; }

        if (root is not JsonObject plan || plan["steps"] is not JsonArray steps) return planJson;
        var sheets = steps.OfType<JsonObject>().Where(step => step["toolId"] is JsonValue toolValue
            && toolValue.TryGetValue<string>(out var toolId)
            && toolId == "drawing.sheet.create").ToArray();
        // A plan with no sheet step, or with any top-level property besides steps, is left alone
        // so no unknown data is dropped.
        if (sheets.Length == 0 || plan.Any(property => property.Key != "steps")) return planJson;

        JsonElement merged;
        try
        {
            // A lone step is used as it stands; several steps must first be normalised and
            // composed into one complete specification.
            if (steps.Count == 1)
            {
                if (sheets[0]["arguments"] is not JsonObject model) return planJson;
                merged = JsonSerializer.SerializeToElement(model);
            }
            else
            {
                // 规划可拆成修改和重排两步；把同名工具并成一份完整规格后再统一配置。
                var target = plan.ToJsonString();
                using var before = JsonDocument.Parse(target, new JsonDocumentOptions { MaxDepth = 32 });
                using var normalized = JsonDocument.Parse(DrawingPlanReferences.Normalize(before.RootElement),
                    new JsonDocumentOptions { MaxDepth = 32 });
                var composition = normalized.RootElement;
                // Composition that fails, or that succeeds but still reports an error, abandons
                // the repair.
                if (!SheetPlanComposition.TryCompose(composition.GetProperty("steps"),
                        out var absorbed, out var error) || error is not null)
                    return planJson;
                // Clone is needed because both parsed documents are disposed when this block ends,
                // and an uncloned element would point into freed memory.
                merged = absorbed.Clone();
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException
            or InvalidOperationException or KeyNotFoundException) { return planJson; }

        ToolArgumentValidation validation;
        SheetDrawingArguments? arguments;
        try
        {
            validation = SheetDrawingTools.Decode("drawing.sheet.create", merged, out arguments, out _);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or
            InvalidOperationException) { return planJson; }

        // Only valid arguments, or ones failing just for layout conflict or bad views, are worth
        // rearranging; any other error returns the original.
        if (arguments is null
            || !validation.Valid && validation.ErrorCode is not "sheet_layout_conflict"
                and not "invalid_sheet_views") return planJson;
        // Arrange is tried first. The uncentred Place on the current frame is a fallback used only
        // for a layout conflict.
        var repaired = Arrange(arguments, keepFrame) ?? (validation.ErrorCode == "sheet_layout_conflict"
            ? Place(arguments) : null);
        if (repaired is null) return planJson;
        // A valid single-step plan whose frame and flange come back equal needs no rewrite, so the
        // original text is kept.
        if (validation.Valid && steps.Count == 1 && repaired.Frame == arguments.Frame
            && repaired.Flange == arguments.Flange) return planJson;

        var repairedStep = new JsonObject
        {
            ["toolId"] = "drawing.sheet.create",
            ["arguments"] = JsonNode.Parse(SheetDrawingTools.Encode(repaired).GetRawText())
        };
        // The rewritten plan always holds exactly one step, replacing every step the input had.
        var result = new JsonObject { ["steps"] = new JsonArray(repairedStep) };
        changed = true;
        return result.ToJsonString();
    }

    /// <summary>
    /// Writes at most three decimals with a dot separator and no trailing zeros, e.g. 100 → "100",
    /// 12.5 → "12.5", 0.12345 → "0.123".
    /// </summary>
    static string FormatNumber(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>找出用户没给出、按常用值自动补上的尺寸，供翻译结果说明。</summary>
    public static string? DefaultedSizes(string planJson, string userText)
    {
        // If several sheet steps carry a flange, the last one read is the one reported; a read
        // failure yields null.
        SheetDrawingArguments? args = null;
        try
        {
            using var document = JsonDocument.Parse(planJson, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            if (!root.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array) return null;
            foreach (var step in steps.EnumerateArray())
                if (step.TryGetProperty("toolId", out var tool) && tool.ValueKind == JsonValueKind.String
                    && tool.GetString() == "drawing.sheet.create"
                    && step.TryGetProperty("arguments", out var arguments)
                    && arguments.TryGetProperty("flange", out root))
                    args = JsonSerializer.Deserialize<SheetDrawingArguments>(arguments, GeometryArguments.Options);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException) { return null; }
        if (args?.Flange is not { } flange) return null;

        var text = userText ?? "";
        // Treats a size as given only when it appears as a whole number token. For 100, "Ø100 mm"
        // matches, but "1000" and "100.5" do not, because a digit or dot may not touch either
        // side.
        bool Given(double v) => Regex.IsMatch(text, "(?<![\\d.])" + Regex.Escape(FormatNumber(v)) + "(?![\\d.])");
        var defaulted = new List<string>();
        if (!Given(flange.OuterDiameter)) defaulted.Add($"外径Ø{FormatNumber(flange.OuterDiameter)}");
        if (!Given(flange.InnerDiameter)) defaulted.Add($"内径Ø{FormatNumber(flange.InnerDiameter)}");
        // Hole count and hole diameter are reported together when either one is missing from the
        // text.
        if (!Given(flange.HoleDiameter) || !Given(flange.HoleCount))
            defaulted.Add($"{flange.HoleCount}×Ø{FormatNumber(flange.HoleDiameter)} 孔");
        if (!Given(flange.PitchDiameter)) defaulted.Add($"分布圆Ø{FormatNumber(flange.PitchDiameter)}");
        // Thickness is optional, so it is checked only when the flange has one.
        if (flange.Thickness is { } thickness && !Given(thickness)) defaulted.Add($"厚 {FormatNumber(thickness)}");
        return defaulted.Count == 0 ? null : $"未给出的尺寸按常用值画：{string.Join("、", defaulted)}";
    }

    /// <summary>
    /// Returns the first layout that fits, or null. With keepFrame only the current frame is tried;
    /// otherwise candidates run scale by scale from 1 up to 50, trying every AutoFrame sheet at
    /// each scale, and frames that fail FrameTools.Validate are dropped.
    /// </summary>
    public static SheetDrawingArguments? Arrange(SheetDrawingArguments plan, bool keepFrame = false)
    {
        var frame = plan.Frame;
        if (frame is null || plan.Flange is null) return null;

        // 由小到大试标准比例与图幅，第一个画得下的就用。
        var frames = keepFrame
            ? (IEnumerable<FrameOptions>)new[] { frame }
            : SheetScales.SelectMany(s => AutoFrame.Sheets.Select(sheet => frame with
            {
                Paper = sheet.Paper,
                Orientation = sheet.Orientation,
                Scale = s
            })).Where(f => FrameTools.Validate(f).Valid).ToArray();
        // The old scale is read before any candidate is built, so each candidate's detail scale is
        // set against the original plan.
        var oldScale = SheetViews.Scale(plan);
        foreach (var candidate in frames)
            if (Place(Rescaled(plan, candidate, oldScale), true) is { } arranged) return arranged;
        return null;
    }

    /// <summary>图框换了比例后，视图与尺寸标注里写定的比例改为新比例，详图比例按同样倍数缩放。</summary>
    static SheetDrawingArguments Rescaled(SheetDrawingArguments plan, FrameOptions frame, double old)
    {
        var scale = frame.Scale;
        // The detail view keeps its ratio to the sheet scale; going from 2 to 5 multiplies it by
        // 2.5. A non-positive or non-finite old scale leaves it as is.
        var detail = old > 0 && double.IsFinite(old) ? scale / old : 1;
        var dimensions = plan.Dimensions;
        var views = plan.Views;
        // Only dimension and view scales that were already set take the new value; null ones stay
        // null.
        var result = plan with
        {
            Frame = frame,
            Dimensions = dimensions is null ? null : dimensions with { Scale = dimensions.Scale is null ? null : scale },
            Views = views is null ? null : views with
            {
                Scale = views.Scale is null ? null : scale,
                Detail = views.Detail is { } d ? d with { Scale = d.Scale * detail } : null
            }
        };
        return result;
    }

    /// <summary>
    /// Searches the plan's own frame from the top-left, without centring.
    /// </summary>
    public static SheetDrawingArguments? Place(SheetDrawingArguments plan)
    {
        return Place(plan, centred: false);
    }

    /// <summary>图框与给定范围重叠时，把图框搬到范围右侧（相隔 50·比例）；能重新排布就重排，
    /// 否则法兰、视图和注记随图框一起平移。</summary>
    public static SheetDrawingArguments? Beside(SheetDrawingArguments plan,
        double minX, double minY, double maxX, double maxY)
    {
        // With no frame, or any non-finite bound, the plan comes back untouched.
        if (plan.Frame is not { } frame || !new[] { minX, minY, maxX, maxY }.All(double.IsFinite)) return plan;
        var layout = FrameTools.Layout(frame);
        var scale = frame.Scale;
        var left = frame.Origin.X;
        var bottom = frame.Origin.Y;
        var right = left + layout.Width * scale;
        var top = bottom + layout.Height * scale;
        // A frame that only touches the range at an edge counts as clear and is not moved.
        if (right <= minX || left >= maxX || top <= minY || bottom >= maxY) return plan;

        // Puts the frame's left edge 50·scale right of the range; with maxX 500, scale 2 and left
        // 0, dx is 600 and the new left edge is 600.
        var dx = Math.Round(maxX + 50 * scale - left, 3);
        CadPoint pt(CadPoint p) => new(p.X + dx, p.Y);
        var moved = plan with { Frame = frame with { Origin = new CadPoint(frame.Origin.X + dx, frame.Origin.Y) } };
        if (plan.Flange is null) return moved;

        // 搬到右侧后先试着重新排布。
        if (Arrange(moved, true) is { } larger) return larger;
        var by = moved with
        {
            Flange = plan.Flange with { Center = pt(plan.Flange.Center) },
            Views = plan.Views is { } views ? views with
            {
                Directional = views.Directional is { } directional
                    ? directional with { Center = directional.Center is { } directionalCenter ? pt(directionalCenter) : null } : null,
                Section = views.Section is { } section
                    ? section with { Center = section.Center is { } sectionCenter ? pt(sectionCenter) : null } : null,
                Detail = views.Detail is { } detail
                    ? detail with { Center = detail.Center is { } detailCenter ? pt(detailCenter) : null } : null
            } : null,
            // 技术要求和气泡随图框一起平移。
            Information = plan.Information is { } information ? information with
            {
                TechnicalPosition = information.TechnicalPosition is { } technicalCenter ? pt(technicalCenter) : null,
                Items = information.Items?.Select(item => item with
                {
                    BalloonPosition = item.BalloonPosition is { } balloonSource ? pt(balloonSource) : null
                }).ToArray()
            } : null
        };
        return by;
    }

    static SheetDrawingArguments? Place(SheetDrawingArguments plan, bool centred)
    {
        // A missing frame or flange, or a scale that is zero, negative or not finite, cannot be
        // placed and yields null.
        if (plan.Frame is not { } frame || plan.Flange is null) return null;
        var scale = frame.Scale;
        if (!double.IsFinite(scale) || scale <= 0) return null;

        var l = FrameTools.Layout(frame);
        // Inner frame corners come from the layout in sheet units, times the scale, offset by the
        // frame origin.
        var left = frame.Origin.X + l.InnerFirst.X * scale;
        var right = frame.Origin.X + l.InnerOpposite.X * scale;
        var bottom = frame.Origin.Y + l.InnerFirst.Y * scale;
        var top = frame.Origin.Y + l.InnerOpposite.Y * scale;

        // Every position is cleared and the flange sits at the origin, so the envelope is relative
        // to the flange centre. The returned candidate keeps these cleared positions except for
        // the flange centre.
        var empty = plan with
        {
            Flange = plan.Flange with { Center = new CadPoint(0, 0), SideTopY = null },
            Views = plan.Views is { } empties ? empties with
            {
                Directional = empties.Directional is { } directional ? directional with { Center = null } : null,
                Section = empties.Section is { } section ? section with { Center = null } : null,
                Detail = empties.Detail is { } detail ? detail with { Center = null } : null
            } : null,
            Information = plan.Information is { } note ? note with
            {
                TechnicalPosition = null,
                Items = note.Items?.Select(item => item with { BalloonPosition = null }).ToArray()
            } : null
        };
        var probe = empty;
        (double x0, double y0, double x1, double y1) size;
        try { size = Envelope(probe, scale); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return null; }

        var margin = 10 * scale;
        var items = plan.Information?.Items?.Length ?? 0;
        // Bottom-right keep-out height grows with the item count: at scale 2 with 3 items it is
        // (56 + 10 + 8·4)·2 + 20 = 216 above the inner bottom.
        var bottomLimit = bottom + (56 + (items > 0 ? 10 + 8 * (items + 1) : 0)) * scale + margin;
        // The keep-out also reaches 180·scale, plus the margin, in from the inner right edge.
        var rightLimit = right - 180 * scale - margin;
        double step = 10 * scale;

        // 按步长从左上角逐格搜索法兰中心，避开右下角的标题栏区域。
        var candidates = new List<(double X, double Y)>();
        // The grid runs row by row from the top-left corner, stepping 10·scale, keeping the whole
        // envelope inside the margins.
        for (var gy = top - margin - size.y1; gy + size.y0 >= bottom + margin; gy -= step)
            for (var cx = left + margin - size.x0; cx + size.x1 <= right - margin; cx += step)
            {
                // Cells are skipped only when the envelope reaches into both the right and bottom
                // keep-out bands at once.
                if (cx + size.x1 > rightLimit && gy + size.y0 < bottomLimit) continue;
                candidates.Add((cx, gy));
            }
        if (centred)
        {
            var usableWidth = right - left - 2 * margin;
            var usableHeight = top - bottom - 2 * margin;
            // A centred layout whose envelope is larger than the usable area fails at once, so
            // Arrange moves on to the next frame.
            if (size.x1 - size.x0 > usableWidth || size.y1 - size.y0 > usableHeight) return null;
            double idealX = (left + right) / 2 - (size.x0 + size.x1) / 2;
            double idealY = (bottom + top) / 2 - (size.y0 + size.y1) / 2;
            candidates = candidates.OrderBy(p => (p.X - idealX) * (p.X - idealX) + (p.Y - idealY) * (p.Y - idealY)).ToList();
            // The ideal centre, snapped to the step, is tried before the grid points, which follow
            // nearest first.
            candidates.Insert(0, (Math.Round(idealX / step) * step, Math.Round(idealY / step) * step));
        }
        foreach (var c in candidates)
        {
            var (cx, gy) = c;
            // The snapped ideal point does not come from the grid, so the keep-out and margin
            // checks are repeated for every candidate.
            if (cx + size.x1 > rightLimit && gy + size.y0 < bottomLimit) continue;
            if (cx + size.x0 < left + margin || cx + size.x1 > right - margin
                || gy + size.y0 < bottom + margin || gy + size.y1 > top - margin) continue;

            var candidate = probe with { Flange = probe.Flange with { Center = new CadPoint(Math.Round(cx, 3), Math.Round(gy, 3)) } };
            // The first candidate passing full validation is returned, so candidate order decides
            // the result.
            if (SheetDrawingTools.Validate(candidate).Valid) return candidate;
        }
        return null;
    }

    /// <summary>法兰加全部视图、标注、详图与引线的安全包络（含标注延伸线等少量余量）。</summary>
    static (double x0, double y0, double x1, double y1) Envelope(SheetDrawingArguments p, double s)
    {
        // Measured on the result of SheetDetails.WithSection rather than on p itself.
        p = SheetDetails.WithSection(p);
        var flange = p.Flange!;
        // Starts from the flange disc plus padding; an outer diameter of 200 at scale 2 gives a
        // box from -130 to 130 on both axes.
        var o = flange.OuterDiameter / 2;
        var pad = 15 * s; // 延伸线等的绘制余量。
        var minX = -o - pad;
        var maxX = o + pad;
        var minY = -o - pad;
        var maxY = o + pad;
        void add(double x0, double y0, double x1, double y1)
        {
            minX = Math.Min(minX, x0);
            minY = Math.Min(minY, y0);
            maxX = Math.Max(maxX, x1);
            maxY = Math.Max(maxY, y1);
        }
        // Views are measured only when the flange has a positive thickness, because side and
        // section sizes depend on it.
        if (p.Views is not null && flange.Thickness is > 0)
        {
            foreach (var view in SheetViews.Definitions(p))
            {
                var (width, height) = view.Kind switch
                {
                    "axial" => (flange.OuterDiameter, flange.OuterDiameter),
                    "detail" => (2 * view.CropRadius * view.Magnification, 2 * view.CropRadius * view.Magnification),
                    "section" => (flange.Thickness.Value, flange.OuterDiameter),
                    _ => (flange.OuterDiameter, flange.Thickness.Value)
                };
                // The section view gets an extra 15·scale on its left when dimensions are drawn.
                var gap = view.Kind == "section" && p.Dimensions is not null ? 15 * s : 0;
                add(view.Center.X - width / 2 - pad - gap, view.Center.Y - height / 2 - pad,
                    view.Center.X + width / 2 + pad, view.Center.Y + height / 2 + pad);
            }
        }
        if (p.Dimensions is not null)
            foreach (var note in SheetDetails.Notes(p))
            {
                var height = p.Dimensions.TextHeight * SheetDetails.Scale(p);
                // Estimated text width: 0.7 of a text height per character plus one height per
                // character of the outer diameter. For 4 characters, height 7 and diameter 200,
                // that is 19.6 + 21 = 40.6, which add splits evenly on both sides of the note.
                var half = note.Text.Length * height * 0.7 + flange.OuterDiameter.ToString(CultureInfo.InvariantCulture).Length * height;
                add(note.Position.X - half / 2, note.Position.Y - height,
                    note.Position.X + half / 2, note.Position.Y + height);
            }
        if (p.Information is { Balloons: true })
        {
            // 为气泡及其引线预留零件上方的区域。
            add(-o - 15 * s, 0, o + 43 * s, o + 35 * s);
        }
        // Called from Place, these bounds are offsets from the flange centre, since the probe puts
        // the flange at the origin.
        return (minX, minY, maxX, maxY);
    }
}
