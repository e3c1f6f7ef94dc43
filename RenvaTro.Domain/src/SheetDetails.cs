/*
 * Prepares the second, non-interactive stage that adds dimensions and bolts to an existing flange
 * sheet. Decode parses the JSON payload into SheetDetailArguments and rejects duplicate fields. It
 * requires exactly one of the two stages and a 32-hex-digit receipt id, then passes the plan to
 * SheetDrawingTools.Validate. Validate checks the scale and text height against the frame, the
 * part's size on paper, and whether the catalog bolt fits. Canonical fills in the effective
 * scales, WithSection adds a section view to thick flanges, and Notes places the diameter callouts
 * outside the rim.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>非交互第二阶段：在第一阶段零件图上追加尺寸与螺栓，不重建图框或标题栏。</summary>
public sealed record SheetAnnotationOptions(double? Scale = null, double TextHeight = 3.5);
/// <summary>
/// Both fields must be present in the JSON; Validate accepts only the exact, case-sensitive view
/// "end".
/// </summary>
public sealed record SheetBoltOptions(
    [property: JsonRequired] string PartId,
    [property: JsonRequired] string View);

public static class SheetDetails
{
    /// <summary>
    /// A dimension scale wins over the frame scale, and the default is 1; with Dimensions.Scale
    /// null and Frame.Scale 5 the result is 5.
    /// </summary>
    public static double Scale(SheetDrawingArguments p) => p.Dimensions?.Scale ?? p.Frame?.Scale ?? 1;

    /// <summary>
    /// Scale(p) reads the original p, so an unset dimension scale takes the frame's. Asking for
    /// dimensions also forces the pitch circle on.
    /// </summary>
    public static SheetDrawingArguments Canonical(SheetDrawingArguments p)
    {
        return p with
        {
            Flange = p.Flange is null
                ? null
                : p.Flange with { PitchCircle = p.Flange.PitchCircle || p.Dimensions is not null },
            Dimensions = p.Dimensions is null
                ? null
                : p.Dimensions with { Scale = Scale(p) },
            Views = p.Views is null
                ? null
                : p.Views with { Scale = SheetViews.Scale(p) },
        };
    }

    /// <summary>
    /// Only a flange with a positive thickness gets a section view; otherwise p comes back
    /// unchanged.
    /// </summary>
    public static SheetDrawingArguments WithSection(SheetDrawingArguments p)
    {
        if (p.Flange?.Thickness is null or <= 0)
        {
            return p;
        }

        var views = p.Views ?? new SheetViewOptions();
        // Keeps a non-empty existing section name; otherwise uses "A", or "B" when the directional
        // view already holds "A".
        var name = views.Section?.Name is { Length: > 0 } existing
            ? existing
            : views.Directional?.Name == "A" ? "B" : "A";
        // Avoids a name clash by renaming the directional view. With a section named "B" and a
        // directional view named "B", the directional view becomes "C".
        if (views.Directional is { } directional && directional.Name == name)
        {
            views = views with
            {
                Directional = directional with { Name = name == "B" ? "C" : "B" },
            };
        }

        return p with
        {
            Views = views with { Section = new SheetSectionView(name) },
        };
    }

    /// <summary>
    /// Returns the first failing check. Every failure message gets the same not-yet-drawn suffix.
    /// </summary>
    public static ToolArgumentValidation Validate(SheetDrawingArguments p)
    {
        ToolArgumentValidation Fail(string code, string text) =>
            ToolArgumentValidation.Invalid(code, $"{text}；尚未绘图。");
        if (p.Dimensions is { } dims)
        {
            var proposedScale = Scale(p);
            // The scale must lie in 1..10000, the text height in (0, 100], and a frame scale must
            // match within 1e-8; frame 2 with dimensions 2.5 fails.
            if (!double.IsFinite(proposedScale) || proposedScale < 1 || proposedScale > 10000 ||
                !double.IsFinite(dims.TextHeight) || dims.TextHeight <= 0 || dims.TextHeight > 100 ||
                p.Frame is not null && Math.Abs(p.Frame.Scale - proposedScale) > 1e-8)
            {
                return Fail("invalid_sheet_dimensions", "标注外观比例须与图框一致，纸面字高须为0至100mm之间的正数");
            }

            // The outer diameter on paper must be at least four text heights. For 200 at scale 5
            // that is 40 ≥ 14 (text 3.5); at scale 20 it is 10 and fails.
            if (p.Flange is { } measuredFlange &&
                measuredFlange.OuterDiameter / proposedScale < dims.TextHeight * 4)
            {
                return Fail("sheet_layout_conflict", "当前零件在纸面过小，无法清晰放置主要尺寸，请调小图纸比例或标注字高");
            }
        }

        if (p.Bolts is not { } bolts)
        {
            return ToolArgumentValidation.Validated();
        }

        if (string.IsNullOrWhiteSpace(bolts.PartId))
        {
            return Fail("missing_sheet_parameters",
                "请明确螺栓长度并选择目录规格，不能仅用M12代替完整规格");
        }

        // 目录直接给出头部形状/对边：不挑"能赴约就凑合"的公称直径相近件冒充（规格必须名副其实）
        if (BuiltInStandardParts.Find(bolts.PartId) is not BuiltInHexBoltPart bolt)
        {
            return Fail("missing_sheet_parameters",
                "所选螺栓规格不在内置目录中，尚未绘图。请给出目录内存在的完整规格（M直径×长度），不会用近似规格替代");
        }

        // Only the head end view is laid out; any other string fails here.
        if (bolts.View != "end")
        {
            return Fail("unsupported_bolt_view", "孔位布置目前支持螺栓头端视示意（view=end），尚未贯通侧视装配关系");
        }

        if (p.Flange is not { } sheetFlange)
        {
            return Fail("invalid_sheet", "螺栓布置缺少法兰");
        }

        // A bolt whose diameter equals the hole diameter is still accepted.
        if (bolt.Diameter > sheetFlange.HoleDiameter)
        {
            return Fail("bolt_hole_conflict", "螺栓公称直径大于通孔直径");
        }

        // Circumradius of the hex head is across-flats / √3; an across-flats of 18 gives about
        // 10.39.
        var circumradius = bolt.HeadAcrossFlats / Math.Sqrt(3);
        // The head must stay between bore and rim. With pitch 150, inner 80, outer 200 and r
        // 10.39, the checks are 64.6 > 40 and 85.4 < 100.
        var boltClearOfFlange =
            sheetFlange.PitchDiameter / 2 - circumradius > sheetFlange.InnerDiameter / 2 &&
            sheetFlange.PitchDiameter / 2 + circumradius < sheetFlange.OuterDiameter / 2;
        // Adjacent holes are a chord PCD·sin(π/n) apart, which must exceed two circumradii; 4
        // holes on 150 give 106.1 > 20.8. A single hole skips this check.
        var boltsClearOfEachOther = sheetFlange.HoleCount <= 1 ||
            sheetFlange.PitchDiameter * Math.Sin(Math.PI / sheetFlange.HoleCount) > circumradius * 2;
        if (!boltClearOfFlange || !boltsClearOfEachOther)
        {
            return Fail("bolt_layout_conflict", "螺栓头与内外轮廓或相邻螺栓头重叠，请调整孔位、规格或法兰尺寸");
        }

        return ToolArgumentValidation.Validated();
    }

    public static IReadOnlyList<SheetDiameterNote> Notes(SheetDrawingArguments p)
    {
        var f = p.Flange ?? throw new ArgumentException("缺少法兰");
        var center = f.Center;
        var outer = f.OuterDiameter / 2;
        var scale = Scale(p);
        static CadPoint Out(CadPoint center, double r, double scale, double degrees)
        {
            var radians = degrees * Math.PI / 180;
            // The eight-unit paper offset is multiplied by the scale to turn it into model units.
            var length = r + 8 * scale;
            return new CadPoint(center.X + length * Math.Cos(radians), center.Y + length * Math.Sin(radians));
        }

        var boltIndex = f.HoleCount + 2;
        // The hole-count note's placement angle follows FirstHoleDegrees + 45°, while its target
        // stays fixed at 45°.
        var notes = new[]
        {
            new SheetDiameterNote(2, (f.FirstHoleDegrees + 45) * Math.PI / 180, Out(center, outer, scale, 45), f.HoleCount + "×<> 均布"),
            new SheetDiameterNote(boltIndex, -Math.PI / 4, Out(center, outer, scale, -45), "<> 分布圆"),
        };
        // Without a section view, two notes with empty text at 135° and 225° go in front; with a
        // section view only the hole and pitch-circle notes are returned.
        if (p.Views?.Section is null)
        {
            var innerClass = new SheetDiameterNote(0, Math.PI * 3 / 4, Out(center, outer, scale, 135), "");
            var boltClass = new SheetDiameterNote(1, Math.PI * 5 / 4, Out(center, outer, scale, 225), "");
            return [innerClass, boltClass, .. notes];
        }
        return notes;
    }

    public static ToolArgumentValidation Decode(JsonElement? payload, out SheetDetailArguments? arguments)
    {
        arguments = null;
        try
        {
            // A missing payload or any duplicated field is rejected before deserialization.
            if (payload is not { } json || ToolCatalog.HasDuplicateFields(json))
            {
                throw new JsonException();
            }

            arguments = JsonSerializer.Deserialize<SheetDetailArguments>(json, GeometryArguments.Options)
                ?? throw new JsonException();
            // Dimensions == Bolts rejects both true and both false, so each call runs exactly one
            // stage.
            if (arguments.Plan is null || arguments.Dimensions == arguments.Bolts ||
                !Guid.TryParseExact(arguments.FlangeReceiptId, "N", out _))
            {
                throw new JsonException();
            }
            if (arguments.ViewsReceiptId is not null &&
                !Guid.TryParseExact(arguments.ViewsReceiptId, "N", out _))
            {
                throw new JsonException();
            }
            // The chosen stage must have its matching section in the plan.
            if (arguments.Dimensions && arguments.Plan.Dimensions is null ||
                arguments.Bolts && arguments.Plan.Bolts is null)
            {
                throw new JsonException();
            }
            return SheetDrawingTools.Validate(arguments.Plan);
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_sheet_detail", "内部标注或螺栓阶段参数不正确，尚未执行。");
        }
    }
}
