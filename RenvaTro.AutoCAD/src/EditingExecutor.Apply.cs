/*
 * The edit half of EditingExecutor: ApplyCore carries out move, copy, rotate, mirror, scale and
 * delete on the whole stored selection, and trim, extend, chamfer and fillet on the lines the
 * request names by handle. Every check runs before the first write: the drawing preconditions,
 * the arguments, that each selected object still exists and is editable, and the domain geometry
 * plan. With preflight set it stops there, so Preflight fails exactly where Execute would and
 * writes nothing. All work happens in the caller's transaction, which is never committed here.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public static partial class EditingExecutor
{
    static ToolExecutionResult ApplyCore(Database database, Transaction transaction, string tool, EditingArguments arguments, EditingSelection selection, bool preflight)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
        var validation = EditingTools.Validate(tool, arguments);
        if (!validation.Valid) throw new CadOperationException(validation.ErrorCode!, validation.Message);
        if (selection.Token != arguments.SelectionId) throw new CadOperationException("selection_expired", "选择标识不匹配。");
        if (selection.Ids.Length is 0 or > EditingTools.MaximumObjects)
            throw new CadOperationException("invalid_selection", "请选择 1 至 256 个对象。");
        // The whole group is refused when any one object is gone or may not be edited.
        var entities = selection.Ids.Select(id =>
        {
            if (id.IsErased || !id.IsValid) throw new CadOperationException("selection_changed", "所选对象已被删除，请重新读取选择。");
            var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
            var reason = entity is null ? "unsupported_entity" : Ineligibility(database, transaction, entity);
            if (reason is not null) throw new CadOperationException(reason, $"对象 {id.Handle} 不可修改（{reason}），整组未执行。");
            return entity!;
        }).ToArray();

        // Trim, extend, chamfer and fillet work on two selected lines named by handle.
        Line Named(string handle)
        {
            var entity = entities.FirstOrDefault(e => string.Equals(e.Handle.ToString(), handle, StringComparison.OrdinalIgnoreCase))
                ?? throw new CadOperationException("handle_not_selected", $"句柄 {handle} 不在本次选择中，请重新读取选择。");
            return entity as Line ?? throw new CadOperationException("unsupported_entity", $"句柄 {handle} 不是直线；修剪、延伸、倒角和圆角只支持直线。");
        }
        CadPoint P(Point3d point) => new(point.X, point.Y);
        T Plan<T>(Func<T> plan)
        {
            try { return plan(); }
            catch (ArgumentException exception) { throw new CadOperationException("invalid_edit_geometry", exception.Message + "尚未修改。"); }
        }

        switch (arguments)
        {
            case MoveArguments move:
            {
                var matrix = Matrix3d.Displacement(Point(move.Destination) - Point(move.Base));
                return tool == "edit.copy"
                    ? Transform(database, transaction, entities, matrix, true, preflight, "复制")
                    : Transform(database, transaction, entities, matrix, false, preflight, "移动");
            }
            case RotateArguments rotate:
                return Transform(database, transaction, entities,
                    Matrix3d.Rotation(rotate.Degrees * Math.PI / 180, Vector3d.ZAxis, Point(rotate.Center)), false, preflight, "旋转");
            case ScaleArguments scale:
                return Transform(database, transaction, entities,
                    Matrix3d.Scaling(scale.Factor, Point(scale.Center)), false, preflight, "缩放");
            case MirrorArguments mirror:
            {
                // Mirroring in the plane through the axis line and Z keeps the XY plane and each normal.
                var axis = Point(mirror.AxisEnd) - Point(mirror.AxisStart);
                return Transform(database, transaction, entities,
                    Matrix3d.Mirroring(new Plane(Point(mirror.AxisStart), axis.CrossProduct(Vector3d.ZAxis))), mirror.KeepOriginal, preflight, "镜像");
            }
            case DeleteArguments:
                if (preflight) return ToolExecutionResult.Completed("预检通过。");
                foreach (var entity in entities) { entity.UpgradeOpen(); entity.Erase(); }
                return ToolExecutionResult.Completed($"已删除 {entities.Length} 个对象。");
            case TrimArguments trim:
            {
                var target = Named(trim.TargetHandle); var boundary = Named(trim.BoundaryHandle);
                var result = Plan(() => LineTrimGeometry.Plan(P(target.StartPoint), P(target.EndPoint), P(boundary.StartPoint), P(boundary.EndPoint), trim.KeepStart));
                if (preflight) return ToolExecutionResult.Completed("预检通过。");
                target.UpgradeOpen(); target.StartPoint = Point(result.Start); target.EndPoint = Point(result.End);
                return ToolExecutionResult.Completed($"已将直线 {target.Handle} 修剪到边界 {boundary.Handle}。", target.Handle.ToString());
            }
            case ExtendArguments extend:
            {
                var target = Named(extend.TargetHandle); var boundary = Named(extend.BoundaryHandle);
                var result = Plan(() => LineExtendGeometry.Plan(P(target.StartPoint), P(target.EndPoint), P(boundary.StartPoint), P(boundary.EndPoint), extend.ExtendStart));
                if (preflight) return ToolExecutionResult.Completed("预检通过。");
                target.UpgradeOpen(); target.StartPoint = Point(result.Start); target.EndPoint = Point(result.End);
                return ToolExecutionResult.Completed($"已将直线 {target.Handle} 延伸到边界 {boundary.Handle}。", target.Handle.ToString());
            }
            case CornerArguments corner:
            {
                var fillet = tool == "edit.fillet";
                var first = Named(corner.FirstHandle); var second = Named(corner.SecondHandle);
                var result = Plan(() => CornerEditGeometry.Plan(P(first.StartPoint), P(first.EndPoint), P(second.StartPoint), P(second.EndPoint), corner.Size, fillet));
                if (preflight) return ToolExecutionResult.Completed("预检通过。");
                first.UpgradeOpen(); first.StartPoint = Point(result.FirstStart); first.EndPoint = Point(result.FirstEnd);
                second.UpgradeOpen(); second.StartPoint = Point(result.SecondStart); second.EndPoint = Point(result.SecondEnd);
                // The connector takes the first line's layer and look, as CAD's own corner edits do.
                using Curve connector = result.ArcCenter is { } center
                    ? new Arc(Point(center), corner.Size, result.ArcStartAngle, result.ArcEndAngle)
                    : (Curve)new Line(Point(result.ConnectorStart), Point(result.ConnectorEnd));
                connector.SetDatabaseDefaults(database);
                connector.LayerId = first.LayerId; connector.Color = first.Color; connector.Linetype = first.Linetype;
                connector.LineWeight = first.LineWeight; connector.LinetypeScale = first.LinetypeScale;
                var id = AppendToModel(database, transaction, connector);
                return ToolExecutionResult.Completed(
                    $"已{(fillet ? "圆角" : "倒角")} {corner.Size.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} mm：直线 {first.Handle} 与 {second.Handle}。", id.Handle.ToString());
            }
            default:
                throw new CadOperationException("invalid_arguments", "工具与修改参数类型不一致。");
        }
    }

    /// <summary>
    /// Moves the entities in place, or with copy set leaves them and adds transformed copies that
    /// keep each original's layer and look.
    /// </summary>
    static ToolExecutionResult Transform(Database database, Transaction transaction, Entity[] entities, Matrix3d matrix, bool copy, bool preflight, string verb)
    {
        if (preflight) return ToolExecutionResult.Completed("预检通过。");
        var handles = new List<string>();
        foreach (var entity in entities)
        {
            if (copy)
            {
                using var duplicate = entity.GetTransformedCopy(matrix);
                handles.Add(AppendToModel(database, transaction, duplicate).Handle.ToString());
            }
            else
            {
                entity.UpgradeOpen();
                entity.TransformBy(matrix);
                handles.Add(entity.Handle.ToString());
            }
        }
        return ToolExecutionResult.Completed($"已{verb} {entities.Length} 个对象。", handles[0]);
    }

    static ObjectId AppendToModel(Database database, Transaction transaction, Entity entity)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var id = model.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
        return id;
    }
}
