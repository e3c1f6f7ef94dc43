/*
 * Rebuilds a plan from only those steps that pass ToolPlanFactory.Prepare on their own, reporting
 * dropped steps and path repairs through notes. Salvage walks the steps in order, and any step
 * whose tool is in Programmed or needs a selection aborts the whole salvage with null. A rejected
 * draw.path step gets up to two FixPath repairs, the first keeping its closing and the second
 * forcing it open. The kept steps are checked again together by ToolPlanFactory.Parse. Notes are
 * appended only once that final check succeeds, so a null result leaves notes untouched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// 方案补漏：保住能单独通过检查的那部分步，其余步记入说明；
/// 一步都保不住时返回 null。
/// </summary>
public static class PlanSalvage
{
    /// <summary>方案里出现这些工具的步时不做补漏。</summary>
    private static readonly HashSet<string> Programmed = new(["drawing.plate.create", "drawing.revolve.create", "drawing.profile.create", "drawing.bend.create", "drawing.sheet.create", "drawing.part.update", "standard.builtin.insert", "standard.builtin.row", "standard.part.insert", "frame.geometry.create"], StringComparer.Ordinal);

    public static PlanPreparation? Salvage(CadStatus target, string planJson, CadSelectionSnapshot selection, int maximumSteps, List<string> notes)
    {
        JsonObject root;
        try
        {
            if (JsonNode.Parse(planJson) is not JsonObject { } parsed)
            {
                return null;
            }
            root = parsed;
        }
        catch (JsonException)
        {
            return null;
        }
        // Here steps sit directly under the root of planJson.
        if (root["steps"] is not JsonArray steps || steps.Count == 0)
        {
            return null;
        }
        var kept = new JsonArray();
        var skipped = new List<string>();
        var repairs = 0;
        for (var index = 0; index < steps.Count; index++)
        {
            // A step that is not an object, has a non-string toolId or lacks arguments is skipped;
            // messages count steps from 1, so the third step reports as step 3.
            if (steps[index] is not JsonObject step ||
                step["toolId"] is not JsonValue toolNode ||
                !toolNode.TryGetValue<string>(out var toolId) ||
                step["arguments"] is not { } argumentNode)
            {
                skipped.Add($"第{index + 1}步格式无效，未画");
                continue;
            }
            // 这些步无法单独照画，整份放弃补漏。
            if (Programmed.Contains(toolId) || ToolPlanFactory.RequiresSelection(toolId))
            {
                return null;
            }
            JsonElement arguments;
            PlanPreparation prepared;
            try
            {
                arguments = JsonSerializer.SerializeToElement(argumentNode);
                if (toolId == "draw.path")
                {
                    // Exceptions of the listed types raised here or by serialization mark only
                    // this step as unreadable.
                    arguments = DrawPathVertices.Expand(arguments);
                }
            }
            catch (Exception error) when (error is ArgumentException or JsonException or InvalidOperationException)
            {
                skipped.Add($"第{index + 1}步（{Name(toolId)}）参数无法读取，未画");
                continue;
            }
            prepared = ToolPlanFactory.Prepare(target, toolId, arguments, selection);
            // 路径没通过检查时先按原闭合方式修一次，再按不闭合修一次。
            if (!prepared.Ready && toolId == "draw.path")
            {
                // Only the first repair that Prepare accepts is used, and repairs counts repaired
                // steps, not individual segment fixes.
                foreach (var openAll in new[] { false, true })
                {
                    if (FixPath(arguments, openAll) is { } repaired)
                    {
                        var again = ToolPlanFactory.Prepare(target, toolId, repaired, selection);
                        if (again.Ready)
                        {
                            arguments = repaired;
                            prepared = again;
                            repairs++;
                            break;
                        }
                    }
                }
            }
            if (prepared.Ready)
            {
                // The kept step carries only toolId and the possibly repaired arguments; any other
                // fields of the original step are dropped.
                kept.Add(new JsonObject
                {
                    ["toolId"] = toolId,
                    ["arguments"] = JsonNode.Parse(arguments.GetRawText())
                });
            }
            else
            {
                skipped.Add($"第{index + 1}步（{Name(toolId)}）未画：{Short(prepared.Message)}");
            }
        }
        if (kept.Count == 0)
        {
            return null;
        }
        var recovered = new JsonObject
        {
            ["steps"] = kept
        };
        // The combined check applies limits that span steps, such as maximumSteps; if it fails,
        // nothing is salvaged.
        var plan = ToolPlanFactory.Parse(target, recovered.ToJsonString(), selection, maximumSteps);
        if (!plan.Ready)
        {
            return null;
        }
        if (root.ContainsKey("design"))
        {
            notes.Add("视图之间的对齐关系未能核验，已按方案中的图形照画，请检查");
        }
        if (repairs > 0)
        {
            notes.Add($"{repairs} 处轮廓有小问题（未闭合、零长段或圆弧半径不足），已自动修正");
        }
        // Skipped-step messages follow the summary notes, in step order.
        notes.AddRange(skipped);
        return plan with
        {
            Message = "方案未完全通过检查，已修正后照画。"
        };
    }

    /// <summary>
    /// Falls back to the raw id when the catalog has no matching tool.
    /// </summary>
    private static string Name(string id) => ToolCatalog.Definitions.FirstOrDefault(tool => tool.Id == id)?.Name ?? id;

    /// <summary>
    /// The longer phrase with a leading semicolon is removed first so no stray semicolon is left
    /// behind; Trim then strips semicolons, full stops and spaces from both ends.
    /// </summary>
    private static string Short(string message) =>
        message.Replace("；尚未绘图。", "").Replace("尚未绘图。", "").Replace("；尚未绘图", "").Trim('；', '。', ' ');

    /// <summary>
    /// 修正后的参数节点。open=true 时把 closed 和 closeWithLine 都置为 false；
    /// 零长度的段删掉，半径无效或不足以连接两端的圆弧退化为直线段。
    /// 原本闭合的轮廓首尾不重合时用直线补齐。无法修正时返回 null。
    /// </summary>
    public static JsonElement? FixPath(JsonElement arguments, bool open)
    {
        try
        {
            // FixPath works on a copy parsed from the raw text, so the caller's element is never
            // changed.
            if (JsonNode.Parse(arguments.GetRawText()) is not JsonObject root ||
                root["segments"] is not JsonArray source ||
                root["start"] is not JsonObject startNode)
            {
                return null;
            }
            var segments = new JsonArray();
            // x and y follow the pen by summing each kept segment's dx and dy; a missing start
            // gives NaN, the gap test below is then false and closeWithLine becomes false.
            var x = Coordinate(startNode["x"]);
            var y = Coordinate(startNode["y"]);
            var startX = x;
            var startY = y;
            foreach (var element in source.OfType<JsonObject>().ToArray())
            {
                var dx = Coordinate(element["dx"]);
                var dy = Coordinate(element["dy"]);
                // One non-numeric offset makes the whole repair fail.
                if (!double.IsFinite(dx) || !double.IsFinite(dy))
                {
                    return null;
                }
                var length = Math.Sqrt((dx * dx) + (dy * dy));
                // A segment shorter than 0.000001 is dropped and does not move the pen.
                if (length < 0.000001)
                {
                    continue;
                }
                var segment = (JsonObject)element.DeepClone();
                var radius = Coordinate(segment["radius"]);
                // The radius is dropped when it is not finite or positive, or when the chord is
                // longer than the diameter: with dx=10, dy=0, radius 4 gives 10 > 8 and the
                // segment becomes a line, while radius 5 keeps the arc. Radii over 1e8 times the
                // chord are dropped too.
                if (segment.ContainsKey("radius") && (!double.IsFinite(radius) || radius <= 0 || length > 2 * radius || length / (2 * radius) < 0.00000001))
                {
                    segment.Remove("radius");
                }
                // Straight segments lose their arc flags so no clockwise or largeArc remains
                // without a radius.
                if (!segment.ContainsKey("radius"))
                {
                    segment.Remove("clockwise");
                    segment.Remove("largeArc");
                }
                segments.Add(segment);
                x += dx;
                y += dy;
            }
            // A path made only of zero-length segments cannot be repaired.
            if (segments.Count == 0)
            {
                return null;
            }
            root["segments"] = segments;
            // Only a literal boolean true counts as closed.
            var wasClosed = root["closed"] is JsonValue closedValue && closedValue.TryGetValue<bool>(out var closed) && closed;
            if (open)
            {
                root["closed"] = false;
                root["closeWithLine"] = false;
            }
            else if (wasClosed)
            {
                // For example, starting at (0,0) with segments (10,0), (0,10) and (-10,-9.5), the
                // pen ends at (0,0.5), the gap is 0.5, and a closing line is added; an open path
                // that is not forced open keeps its closeWithLine as it was.
                var gap = Math.Sqrt((x - startX) * (x - startX) + (y - startY) * (y - startY));
                root["closeWithLine"] = gap > 0.0000001;
            }
            return JsonSerializer.SerializeToElement(root);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    internal static double Coordinate(JsonNode? node)
    {
        // Missing, null or non-numeric values all become NaN, and callers test for that with
        // double.IsFinite.
        if (node is not JsonValue value || !value.TryGetValue<double>(out var number))
        {
            return double.NaN;
        }
        return number;
    }
}
