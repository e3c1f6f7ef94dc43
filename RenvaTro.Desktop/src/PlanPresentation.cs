/*
 * Turns a planned tool step into a one-line Chinese summary for the user. Steps from known drawing
 * tools are decoded into typed shapes and summarised from their fields. Any other tool, or one
 * whose decode fails, falls back to its catalog name, plus a row count and its recognised
 * arguments formatted by Value. Labels decides which argument names appear and how they are
 * worded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Desktop;

internal static class PlanPresentation
{
    /// <summary>
    /// The specific decoders are tried first, and an invalid decode falls through to the generic
    /// path. For example, W=200, H=100, T=10 with no profile and R=5 gives
    /// "生成…：200×100×10，圆角R5，…；双视图与尺寸。".
    /// </summary>
    internal static string Step(PlannedTool step)
    {
        if (step.ToolId == "drawing.plate.create" && PlateDrawingTools.Decode(step.Arguments, out var plate).Valid)
        {
            // When T is zero or less, the third dimension is omitted and the plate-face view
            // replaces the two views.
            return $"生成{plate.Name}：{plate.W}×{plate.H}"
                + $"{(plate.T > 0 ? $"×{plate.T}" : "")}，"
                + $"{(plate.Profile is not null ? "自定义外形" : $"圆角R{plate.R}")}，"
                + $"{PlateDrawingTools.FeatureSummary(plate)}"
                + $"{(plate.Parts is { Length: > 0 } parts ? $"，{parts.Sum(i => i.Count)}件配件" : "")}"
                + $"；{(plate.T > 0 ? "双视图" : "板面视图")}与尺寸。";
        }

        if (step.ToolId == "drawing.revolve.create" && RevolveDrawingTools.Decode(step.Arguments, out var revolve).Valid)
        {
            // The total length is the sum of every segment's L, so three segments of 20, 50 and 30
            // report 总长100.
            return $"生成{revolve.Name}：总长{revolve.Segments.Sum(s => s.L)}，{revolve.Segments.Length}段；轴向与左端视图。";
        }

        if (step.ToolId == "drawing.bend.create" && BendDrawingTools.Decode(step.Arguments, out var bend).Valid
            && bend is not null)
        {
            var shape = bend;
            // This relies on a valid decode having set Width and Thickness, because .Value on an
            // empty nullable throws.
            return $"生成{BendLayouts.DrawingTitle(shape)}："
                + $"{string.Join("×", shape.Legs.Select(BendDrawingTools.Fmt))}，宽{BendDrawingTools.Fmt(shape.Width!.Value)}，"
                + $"板厚{BendDrawingTools.Fmt(shape.Thickness!.Value)}"
                + $"{(shape.Holes is { Length: > 0 } holes ? $"，孔{holes.Sum(h => h.N)}个" : "")}";
        }

        if (step.ToolId == "drawing.profile.create" && ProfileDrawingTools.Decode(step.Arguments, out var profile).Valid
            && profile is not null)
        {
            var shape = profile;
            var view = ProfileDrawingTools.Section(shape);
            return $"生成{ProfileLayouts.DrawingTitle(shape, view)}：长{ProfileGeometry.Fmt(shape.Length)}";
        }

        if (step.ToolId == "example.flange.create")
        {
            return "绘制带孔法兰：外径100、内径60、厚20，4×Ø10孔，分布圆Ø80；俯视与侧视。";
        }

        // Single requires the tool id to appear exactly once in ToolCatalog.Definitions and throws
        // otherwise.
        var label = ToolCatalog.Definitions.Single(t => t.Id == step.ToolId).Name;
        if (step.ToolId == "standard.builtin.insert" && BuiltInStandardParts.Decode(step.Arguments, out var part).Valid)
        {
            var builtIn = BuiltInStandardParts.Find(part.Id);
            label = "插入" + BuiltInStandardParts.FindFamily(builtIn.FamilyId).Category + " " + builtIn.Specification;
        }
        // Arguments that are not a JSON object yield only the label, with no argument list.
        if (step.Arguments.ValueKind != JsonValueKind.Object) return label;
        if (step.Arguments.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            label += $"（{rows.GetArrayLength()} 行）";
        // Arguments keep their JSON property order, and null values and names missing from Labels
        // are skipped.
        var values = step.Arguments.EnumerateObject()
            .Where(p => Labels.ContainsKey(p.Name) && p.Value.ValueKind is not JsonValueKind.Null)
            .Select(p => $"{Labels[p.Name]}：{Value(p.Value)}");
        return label + " · " + string.Join("；", values);
    }

    /// <summary>
    /// Formats values recursively, so a list of points renders each one as "(x, y)". Arrays show at
    /// most 12 items, so 15 points give 12 joined by arrows followed by " …". Other objects and
    /// kinds become "已指定".
    /// </summary>
    private static string Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object when value.TryGetProperty("x", out var x) && value.TryGetProperty("y", out var y) => $"({x}, {y})",
        JsonValueKind.Array => string.Join(" → ", value.EnumerateArray().Take(12).Select(Value)) + (value.GetArrayLength() > 12 ? " …" : ""),
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.True => "是",
        JsonValueKind.False => "否",
        JsonValueKind.Number => value.ToString(),
        _ => "已指定",
    };

    /// <summary>
    /// The comparer ignores case, so "StartAngle" and "startangle" both map to 起始角度.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["start"] = "起点", ["end"] = "终点", ["center"] = "圆心", ["radius"] = "半径", ["width"] = "宽",
        ["height"] = "高", ["origin"] = "原点", ["x"] = "X", ["y"] = "Y", ["layer"] = "图层",
        ["position"] = "位置", ["points"] = "顶点", ["closed"] = "闭合", ["startAngle"] = "起始角度",
        ["endAngle"] = "终止角度", ["paper"] = "图幅", ["scale"] = "比例", ["base"] = "基点",
        ["destination"] = "目标点", ["angleDegrees"] = "角度", ["factor"] = "缩放倍数", ["text"] = "文字",
        ["textHeight"] = "字高", ["distance"] = "距离", ["mode"] = "方式", ["eraseSource"] = "删除原对象",
        ["orientation"] = "方向", ["binding"] = "装订边", ["divisions"] = "分区", ["centerMarks"] = "中心标记",
        ["draftTitle"] = "标题栏草案", ["additional"] = "附加栏",
    };
}
