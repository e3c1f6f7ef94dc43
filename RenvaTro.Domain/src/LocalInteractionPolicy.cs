/*
 * A picked tool runs at once if its id is in the fixed drawing list below. Any other id runs at
 * once only if a ToolCatalog definition with that id has MutatesDrawing false.
 */
namespace RenvaTro.Domain;

/// <summary>
/// 决定哪些工具选中后立即执行：下列绘图工具，以及所有不修改图纸的工具。
/// </summary>
public static class LocalInteractionPolicy
{
    public static bool ExecuteImmediately(string toolId) =>
        toolId is "drawing.plate.create" or "drawing.sheet.create" or "drawing.profile.create"
            or "drawing.revolve.create" or "drawing.bend.create"
            or "drawing.assembly.bolted" or "standard.builtin.insert"
            or "draw.line" or "draw.text" or "draw.circle" or "draw.spline"
            or "draw.rectangle" or "draw.polyline" or "draw.arc" or "example.flange.create"
            or "frame.geometry.create" or "draw.point" or "draw.mtext" or "draw.xline" or "draw.ellipse"
            || ToolCatalog.Definitions.Any(t => t.Id == toolId && !t.MutatesDrawing);
}
