/*
 * Recognises a single-sentence follow-up that asks for the earlier shaft on an A0 to A4 sheet with
 * an optional orientation, checks that the conversation fully specified the shaft, and turns the
 * stored specification into a create plan with the new sheet settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed record RevolveSheetRequest(string Paper, string? Orientation);

// Short follow-up requests that redraw the previously specified shaft on another sheet.
public static class RevolveSheetTask
{
    public static RevolveSheetRequest? ReadShortRequest(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The pattern must span the whole text; on a timeout Regex.Match throws
        // RegexMatchTimeoutException instead of returning a failed match.
        var match = Regex.Match(text,
            @"^\s*(?:请)?(?:按(?:上次|此前)(?:确认|给出|给)?的(?:轴类|五段轴)?规格[，,]\s*)?(?:把|将)(?:这根轴|这根五段轴|上次的轴)(?:出成|画成|绘制成)\s*(?<paper>A[0-4])\s*(?<direction>横向|纵向)?\s*(?:加工图|工程图|图)[。！!]?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!match.Success) return null;
        var orientation = match.Groups["direction"].Value switch
        {
            "横向" => "landscape",
            "纵向" => "portrait",
            _ => null,
        };
        // IgnoreCase lets a lowercase paper size match, so it is normalised, turning "a3" into
        // "A3".
        return new RevolveSheetRequest(match.Groups["paper"].Value.ToUpperInvariant(), orientation);
    }

    public static bool HasCompleteSource(IReadOnlyList<PlanningMessage> messages)
    {
        // Only one to three messages qualify, all from the user and each at most 4096 characters.
        if (messages.Count is < 1 or > 3 || messages.Any(m => m.Role != "user" || m.Content.Length > 4096)) return false;
        if (PlanningToolRouting.Select(messages, 0, null).Name != "参数化回转体") return false;
        var intent = ParametricDimensionIntent.ReadRevolve(messages);
        // The source is complete only with no conflict and with both l and d given for every
        // segment index.
        return intent.Conflict is null && intent.SegmentCount is { } count
            && Enumerable.Range(0, count).All(i =>
                intent.Given.Any(g => g.Path == $"segments[{i}].l") && intent.Given.Any(g => g.Path == $"segments[{i}].d"));
    }

    public static PlanPreparation Prepare(CadStatus target, RevolveSheetRequest request, JsonElement specification)
    {
        // A specification that cannot be decoded yields a preparation with an error code and
        // message and no plan.
        if (!RevolveDrawingTools.Decode(specification, out var source).Valid || source is null)
            return new PlanPreparation(null, "shaft_specification_invalid", "上次出图的轴类规格无法读取，请提供完整规格。尚未绘图。");
        // Orientation falls back to the source's, then to landscape; Origin and Scale are cleared,
        // and Frame and Dimensions are turned on.
        var sheet = source with
        {
            Paper = request.Paper,
            Orientation = request.Orientation ?? source.Orientation ?? "landscape",
            Origin = null,
            Scale = null,
            Frame = true,
            Dimensions = true,
        };
        return ToolPlanFactory.Prepare(target, "drawing.revolve.create", RevolveDrawingTools.Encode(sheet), null);
    }
}
