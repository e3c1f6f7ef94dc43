/*
 * Checks the view block of a sheet drawing request against the task's flange, then turns it into
 * view definitions and the line set of the directional view. Validate must pass before
 * Definitions, DirectionCenter or DirectionGeometry run, because those dereference Views, Flange
 * and Thickness with the null-forgiving operator. Definitions is the single source of view
 * placement: Validate rebuilds it for the pairwise overlap test, and DirectionGeometry takes the
 * direction entry from it. Decode parses raw JSON and passes the decoded plan to
 * SheetDrawingTools.Validate.
 */
using System.Text.Json;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// 将主视图、向视图、剖视图和局部放大图与本任务法兰关联，按第一角投影校验名称、比例和位置，
/// 并生成视图定义与向视图几何。
/// </summary>
public static class SheetViews
{
    /// <summary>
    /// Takes the first scale present in the view, frame or dimension block, in that order, and
    /// falls back to 1. For example, Views null and Frame.Scale 2 give 2.
    /// </summary>
    public static double Scale(SheetDrawingArguments p)
    {
        return p.Views?.Scale ?? p.Frame?.Scale ?? p.Dimensions?.Scale ?? 1;
    }

    public static ToolArgumentValidation Validate(SheetDrawingArguments p)
    {
        ToolArgumentValidation Fail(string text) =>
            ToolArgumentValidation.Invalid("invalid_sheet_views", text + "；尚未绘图。");
        bool Position(CadPoint? x) => !x.HasValue || x.Value.IsFinite && Math.Abs(x.Value.X) <= 100000000 &&
            Math.Abs(x.Value.Y) <= 100000000;
        var raw = p.Views;
        if (raw is null) return ToolArgumentValidation.Validated();
        var f = p.Flange;
        if (f is null || f.Thickness is not > 0) return Fail("视图关联需要本任务法兰及正厚度");
        if (raw.Projection != "first") return Fail("本阶段支持第一角投影视图布局，请使用projection=first");
        // The annotation scale must lie in 1..10000. When a frame exists, the scale must also
        // equal the frame's scale within 1e-8, so a differing view scale is rejected.
        if (!double.IsFinite(Scale(p)) || Scale(p) < 1 || Scale(p) > 10000 || p.Frame is not null &&
            Math.Abs(p.Frame.Scale - Scale(p)) > 1e-8) return Fail("视图注释比例须与图框一致");
        if (!Name(raw.MainName) || !Name(raw.TopName) || !double.IsFinite(raw.TextHeight) ||
            raw.TextHeight is <= 0 or > 10)
            return Fail("视图名称须为1至16字，纸面字高须为0至10mm之间的正数");
        if (raw.Directional is { } d && (!Name(d.Name) || d.Name.Length > 4 ||
            !double.IsFinite(d.AngleDegrees) || Math.Abs(d.AngleDegrees) > 360 ||
            d.Center is { } o && (!o.IsFinite || Math.Abs(o.X) > 100000000 || Math.Abs(o.Y) > 100000000)))
            return Fail("向视代号须为1至4字，方向角须为有限的-360至360度，位置须为有限坐标且不超过一亿毫米");
        // Compares the directional code plus the suffix 向视图 with the other titles, because that is
        // the title Definitions gives the directional view.
        if (raw.MainName == raw.TopName || raw.Directional is { } nameDirection &&
            (nameDirection.Name + "向视图" == raw.MainName || nameDirection.Name + "向视图" == raw.TopName))
            return Fail("视图名称不能重复");
        if (raw.Section is { } s && (!Name(s.Name) || s.Name.Length > 4 ||
            !double.IsFinite(s.CutAngleDegrees) || Math.Abs(s.CutAngleDegrees) > 360 || !Position(s.Center)))
            return Fail("剖视代号须为1至4字，剖切角度须为-360至360度，位置须为有效坐标");
        if (raw.Section is { } sectionName && raw.Directional?.Name == sectionName.Name)
            return Fail("向视与剖视请使用不同的代号，以免符号混淆");
        // N is the denominator of 1:N and must stay below the sheet scale, so the detail is
        // enlarged. The crop radius must enclose the chosen hole and stay within the flange, and
        // radius·scale/N is capped at 1e8.
        if (raw.Detail is { } z && (!Name(z.Name) || z.Name.Length > 4 || z.HoleIndex < 1 || z.HoleIndex > f.HoleCount ||
            !Position(z.Center) || !double.IsFinite(z.Scale) || z.Scale < 0.1 || z.Scale >= Scale(p) ||
            !double.IsFinite(SheetDerivedViews.Radius(p)) ||
            SheetDerivedViews.Radius(p) <= f.HoleDiameter / 2 || SheetDerivedViews.Radius(p) > f.OuterDiameter / 2 ||
            SheetDerivedViews.Radius(p) * Scale(p) / z.Scale > 100000000))
            return Fail("局部放大须明确1至孔数范围的holeIndex，范围半径大于孔半径且不超过法兰半径；比例N须为0.1至原图比例之间的正数（1:N），必须比原图大");
        // The directional view is tested as an axis-aligned box, outer diameter wide and thickness
        // tall. It is compared with the circular view box at the flange center and with the side
        // view box at SideCenter. The comparisons are strict, so touching edges pass.
        if (raw.Directional is not null)
        {
            var center = DirectionCenter(p);
            var half = f.OuterDiameter / 2;
            var t = f.Thickness!.Value;
            bool Overlap(double x, double y, double width, double height) =>
                center.X + half > x - width / 2 && center.X - half < x + width / 2 &&
                center.Y + t / 2 > y - height / 2 && center.Y - t / 2 < y + height / 2;
            var side = SheetDrawingTools.SideCenter(f).Value;
            if (Overlap(f.Center.X, f.Center.Y, f.OuterDiameter, f.OuterDiameter) ||
                Overlap(side.X, side.Y, t, f.OuterDiameter))
                return Fail("向视图与圆形视图或剖视图重叠，请调整向视图中心");
        }
        var defs = Definitions(p);
        // Catches name clashes that Definitions introduces, such as a detail code equal to the
        // main title or to a section title like A-A.
        if (defs.Select(x => x.Name).Distinct().Count() != defs.Length) return Fail("视图名称不能重复");
        // Compares each pair's center distance with half the summed box extents. A 100×100 main
        // view at (0,0) and a 10×100 section at (60,0) give 60 against 55, so they do not overlap.
        for (var i = 0; i < defs.Length; i++)
        for (var j = i + 1; j < defs.Length; j++)
        {
            var a = defs[i];
            var c = defs[j];
            var ba = Box(a, f);
            var bc = Box(c, f);
            if (Math.Abs(a.Center.X - c.Center.X) < (ba.Item1 + bc.Item1) / 2 &&
                Math.Abs(a.Center.Y - c.Center.Y) < (ba.Item2 + bc.Item2) / 2)
                return Fail($"{a.Name}与{c.Name}重叠，请调整视图中心");
        }
        return ToolArgumentValidation.Validated();
    }

    public static CadPoint DirectionCenter(SheetDrawingArguments p)
    {
        var f = p.Flange;
        var o = p.Views!.Directional!;
        // By default the view is placed below the circular view by its radius, the side gap, 8
        // times the scale and half the thickness. Center (0,0), diameter 200, side gap 20, scale 2
        // and thickness 10 give Y = -141.
        return o.Center ?? new CadPoint(f.Center.X,
            f.Center.Y - f.OuterDiameter / 2 - SheetDrawingTools.SideGap(f) - 8 * Scale(p) - f.Thickness!.Value / 2);
    }

    public static SheetViewDefinition[] Definitions(SheetDrawingArguments p)
    {
        var f = p.Flange;
        var v = p.Views!;
        var s = Scale(p);
        var list = new List<SheetViewDefinition>
        {new("main", v.MainName, "axial", f.Center, 0, s, new CadPoint(1, 0), 0, default, 0, 1, "", "")};
        if (v.Directional is { } d)
        {
            var angle = d.AngleDegrees * Math.PI / 180;
            // The view's horizontal axis is (-sin a, cos a), so 0° gives (0,1) and 90° gives
            // (-1,0). DirectionGeometry projects hole centers onto this axis.
            list.Add(new SheetViewDefinition("direction", d.Name + "向视图", "radial", DirectionCenter(p),
                d.AngleDegrees, s, new CadPoint(-Math.Sin(angle), Math.Cos(angle)), 1, default, 0, 1,
                "", ""));
        }
        if (v.Section is { } ss)
        {
            list.Add(new SheetViewDefinition("section", ss.Name + "-" + ss.Name, "section",
                SheetDerivedViews.SectionCenter(p), 90, s, new CadPoint(1, 0), 1, default, 0, 1,
                "", "axis"));
        }
        if (v.Detail is { } z)
        {
            // Magnification is the sheet scale divided by N, so a 1:5 sheet with a 1:2 detail
            // enlarges by 2.5. Box uses this to size the detail.
            list.Add(new SheetViewDefinition("detail", z.Name, "detail", SheetDerivedViews.DetailCenter(p),
                0, s, new CadPoint(1, 0), 0, SheetDerivedViews.SourceCenter(p), SheetDerivedViews.Radius(p),
                s / z.Scale, SheetDerivedViews.Ratio(z.Scale), "hole:" + z.HoleIndex));
        }
        return list.ToArray();
    }

    public static SheetViewGeometry DirectionGeometry(SheetDrawingArguments p)
    {
        var f = p.Flange;
        // Single throws when there is no direction view, so a Directional block is required.
        var view = Definitions(p).Single(v => v.Id == "direction");
        var c = view.Center;
        var half = f.OuterDiameter / 2;
        var thickness = f.Thickness!.Value;
        var lines = new List<FlangeSegment>();
        void L(double x, double y, double x2, double y2, string layer) =>
            lines.Add(new FlangeSegment(new CadPoint(x, y), new CadPoint(x2, y2), layer));

        var top = c.Y + thickness / 2;
        var bottom = c.Y - thickness / 2;
        L(c.X - half, top, c.X + half, top, "1轮廓实线层");
        L(c.X - half, bottom, c.X + half, bottom, "1轮廓实线层");
        L(c.X - half, top, c.X - half, bottom, "1轮廓实线层");
        L(c.X + half, top, c.X + half, bottom, "1轮廓实线层");
        var horizontal = view.Horizontal;
        var projections = new List<double> { -f.InnerDiameter / 2, f.InnerDiameter / 2 };
        // Skips the first two circles of the flange geometry and treats the next HoleCount circles
        // as the holes.
        foreach (var h in SheetDrawingTools.Geometry(f).Circles.Skip(2).Take(f.HoleCount))
        {
            var projection = (h.Center.X - f.Center.X) * horizontal.X +
                (h.Center.Y - f.Center.Y) * horizontal.Y;
            projections.Add(projection - h.Radius);
            projections.Add(projection + h.Radius);
        }

        // Offsets that are equal after rounding to 8 decimals draw one line. With axis (1,0),
        // radius-5 holes at (50,0) and (50,30) both give 45 and 55, and each line is drawn once.
        foreach (var x in projections.DistinctBy(x => Math.Round(x, 8)))
        {
            L(c.X + x, top, c.X + x, bottom, "4虚线层");
        }
        L(c.X, top + 3, c.X, bottom - 3, "3中心线层");
        L(c.X - half - 5, c.Y, c.X + half + 5, c.Y, "3中心线层");
        return new SheetViewGeometry(view, lines.ToArray(), new CadPoint(c.X, bottom - 8 * view.Scale));
    }

    public static ToolArgumentValidation Decode(JsonElement? payload, out SheetViewsArguments? args)
    {
        args = null;
        try
        {
            // Every rejection here is raised as JsonException so that callers get one generic
            // message. This covers a null payload, duplicate fields, a null result, missing Views,
            // or a receipt id that is not an N-format Guid. Other exception types propagate.
            var element = payload ?? throw new JsonException();
            if (ToolCatalog.HasDuplicateFields(element)) throw new JsonException();
            args = element.Deserialize<SheetViewsArguments>(GeometryArguments.Options) ?? throw new JsonException();
            if (args.Plan?.Views is null || !Guid.TryParseExact(args.FlangeReceiptId, "N", out _))
                throw new JsonException();
            return SheetDrawingTools.Validate(args.Plan);
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_sheet_views", "内部视图关联参数不正确，尚未绘图。");
        }
    }

    /// <summary>
    /// Requires 1 to 16 UTF-16 characters that are not all whitespace, with no control characters
    /// and without the sequence %&lt;.
    /// </summary>
    internal static bool Name(string? name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 16 &&
        !name.Any(char.IsControl) && !name.Contains("%<");

    /// <summary>
    /// Returns a view's footprint as width and height. The default arm covers the directional view,
    /// sized outer diameter by thickness.
    /// </summary>
    private static (double, double) Box(SheetViewDefinition d, ParametricFlange f) => d.Kind switch
    {
        "axial" => (f.OuterDiameter, f.OuterDiameter),
        "detail" => (2 * d.CropRadius * d.Magnification, 2 * d.CropRadius * d.Magnification),
        "section" => (f.Thickness!.Value, f.OuterDiameter),
        _ => (f.OuterDiameter, f.Thickness!.Value),
    };
}
