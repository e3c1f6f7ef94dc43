/*
 * Dimensions the stored user selection for dim.selected inside the caller's transaction. Plan
 * turns each selected line, circle, arc and polyline into the domain's dimension sources and lets
 * SelectedDimensionPlanner choose the dimensions and the skips; Preflight runs only that, so every
 * deterministic error is raised before a write. Execute then draws linear dimensions through
 * DimensionExecutor.Linear, radius and diameter dimensions (a same-size group as "n×<>", marked 均布
 * when evenly spaced) and an angle between two lines, and reports the batch as a
 * DimensionBatchResult.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>给已选对象批量标注尺寸：线性、半径/直径、两直线夹角。</summary>
public static class SelectedDimensionExecutor
{
    public static void Preflight(Document document, Transaction tx, SelectedDimensionArguments arguments)
    {
        Plan(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));
    }

    public static ToolExecutionResult Execute(Document document, Transaction tx, SelectedDimensionArguments arguments)
    {
        var db = document.Database;
        var (count, layout) = Plan(db, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));
        var handles = new List<string>();
        foreach (var spec in layout.Dimensions)
        {
            var id = spec switch
            {
                LinearDimensionSpec linear => DimensionExecutor.Linear(db, tx, linear.Arguments),
                RadialDimensionSpec round => Round(db, tx, round, arguments),
                AngularDimensionSpec angle => Angle(db, tx, angle, arguments),
                _ => throw new InvalidOperationException("未知尺寸类型。")
            };
            handles.Add(id.Handle.ToString());
        }
        var skipped = layout.Skipped.Select(s => new DimensionSkippedObject(s.Handle, s.Reason)).ToArray();
        var message = $"已为 {count} 个对象标注 {handles.Count} 个尺寸" + (skipped.Length == 0 ? "。" :
            $"；跳过 {skipped.Length} 个（{string.Join("；", skipped.Take(5).Select(s => s.Handle + "：" + s.Reason))}{(skipped.Length > 5 ? "…" : "")}）。");
        return ToolExecutionResult.Completed(message, handles[0],
            JsonSerializer.SerializeToElement(new DimensionBatchResult(count, handles.ToArray(), skipped)));
    }

    /// <summary>
    /// Checks the token, the drawing, the annotation layers and the geometry, in that order, and
    /// returns the number of selected objects with the planned dimensions. Nothing is written.
    /// </summary>
    private static (int Count, DimensionLayout Layout) Plan(Database db, Transaction tx,
        SelectedDimensionArguments arguments, EditingSelection selection)
    {
        if (selection.Token != arguments.SelectionId) throw new CadOperationException("selection_expired", "选择标识不匹配。");
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        // DimensionExecutor needs both layers, and Append refuses a locked annotation layer.
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!layers.Has("6文字层") || !layers.Has("7标注层"))
            throw new CadOperationException("layer_missing", "请先初始化 GB 图层或 GB 标注样式。");
        if (((LayerTableRecord)tx.GetObject(layers["7标注层"], OpenMode.ForRead)).IsLocked)
            throw new CadOperationException("layer_locked", "7标注层已锁定，尚未标注。");
        var sources = selection.Ids.Select(id => id.IsErased || !id.IsValid
            ? throw new CadOperationException("selection_changed", "所选对象已被删除，请重新读取选择。")
            : Source(tx, id)).ToArray();
        DimensionLayout layout;
        try { layout = SelectedDimensionPlanner.Prepare(sources, arguments); }
        catch (ArgumentException exception) { throw new CadOperationException("invalid_dimension", exception.Message); }
        if (layout.Dimensions.Length == 0)
            throw new CadOperationException("no_dimension", "所选对象没有可标注的尺寸：" +
                string.Join("；", layout.Skipped.Take(5).Select(s => s.Reason)) + "。尚未修改。");
        return (sources.Length, layout);
    }

    private static CadPoint P(Point3d point) => new(point.X, point.Y);
    private static CadPoint P(Point2d point) => new(point.X, point.Y);
    private static Point3d W(CadPoint point) => new(point.X, point.Y, 0);

    /// <summary>Angle halfway along a counter-clockwise sweep from start to end.</summary>
    private static double MidAngle(double start, double end) => start + ((end - start) % Math.Tau + Math.Tau) % Math.Tau / 2;

    private static DimensionSource Source(Transaction tx, ObjectId id)
    {
        var handle = id.Handle.ToString();
        switch (tx.GetObject(id, OpenMode.ForRead))
        {
            case Line line: return new DimensionLine(handle, P(line.StartPoint), P(line.EndPoint));
            case Circle circle: return new DimensionCircle(handle, P(circle.Center), circle.Radius);
            case Arc arc: return new DimensionArc(handle, P(arc.Center), arc.Radius, MidAngle(arc.StartAngle, arc.EndAngle));
            case Polyline polyline:
            {
                var n = polyline.NumberOfVertices;
                var bulges = Enumerable.Range(0, n).Select(polyline.GetBulgeAt).ToArray();
                // Native arc data for each bulged segment; the last vertex only has one when closed.
                var arcs = Enumerable.Range(0, n).Select(i =>
                {
                    if (bulges[i] == 0 || (i == n - 1 && !polyline.Closed)) return null;
                    var segment = polyline.GetArcSegment2dAt(i);
                    double a = Math.Atan2(segment.StartPoint.Y - segment.Center.Y, segment.StartPoint.X - segment.Center.X);
                    double b = Math.Atan2(segment.EndPoint.Y - segment.Center.Y, segment.EndPoint.X - segment.Center.X);
                    return new DimensionArc(handle, P(segment.Center), segment.Radius, segment.IsClockWise ? MidAngle(b, a) : MidAngle(a, b));
                }).ToArray();
                return new DimensionPolyline(handle, Enumerable.Range(0, n).Select(i => P(polyline.GetPoint2dAt(i))).ToArray(),
                    bulges, polyline.Closed, arcs!);
            }
            case var other:
                return new DimensionUnsupported(handle, $"{other.GetType().Name} 不能批量标注尺寸。");
        }
    }

    private static ObjectId Round(Database db, Transaction tx, RadialDimensionSpec spec, SelectedDimensionArguments arguments)
    {
        var style = DimensionExecutor.EnsureStyle(db, tx);
        var center = W(spec.Center);
        var radius = new Vector3d(Math.Cos(spec.Angle), Math.Sin(spec.Angle), 0) * spec.Radius;
        using Dimension dimension = spec.Diameter
            ? new DiametricDimension(center + radius, center - radius, 7 * arguments.Scale, "", style)
            : new RadialDimension(center, center + radius, 7 * arguments.Scale, "", style);
        var text = spec.Count > 1 ? $"{spec.Count}×<>" + (spec.Uniform ? " 均布" : "") : "";
        return DimensionExecutor.Append(db, tx, dimension, style, arguments.Scale, arguments.TextHeight, text);
    }

    private static ObjectId Angle(Database db, Transaction tx, AngularDimensionSpec spec, SelectedDimensionArguments arguments)
    {
        var style = DimensionExecutor.EnsureStyle(db, tx, true);
        using var dimension = new LineAngularDimension2(W(spec.First.Start), W(spec.First.End),
            W(spec.Second.Start), W(spec.Second.End), W(spec.ArcPoint), "", style);
        return DimensionExecutor.Append(db, tx, dimension, style, arguments.Scale, arguments.TextHeight);
    }
}
