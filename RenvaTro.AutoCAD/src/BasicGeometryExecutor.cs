/*
 * Draws rectangles, polylines, arcs and bulged paths into model space within the caller's
 * transaction, which is never committed here. Each public method checks its arguments, builds an
 * entity in the XY plane at elevation 0 and passes it to Append. Append applies the drawing
 * preconditions and the layer policy, refuses locked layers and adds the entity to model space.
 * Path additionally rereads the stored polyline and audits it, throwing CadOperationException when
 * it does not match the request.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public static class BasicGeometryExecutor
{
    internal static ObjectId Append(
        Database database,
        Transaction transaction,
        Entity entity,
        string? layer = null,
        string? purpose = null)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);

        // An invalid policy result becomes a CadOperationException that carries the policy's own
        // error code and message.
        LayerSelection selection = DrawingLayerPolicy.Resolve(layer, purpose);
        if (!selection.Valid)
        {
            throw new CadOperationException(selection.ErrorCode!, selection.Message!);
        }

        // When the policy names no layer, the entity goes on the current layer, which must still
        // pass the lock check below.
        ObjectId entityLayerId = database.Clayer;
        if (selection.Layer is not null)
        {
            entityLayerId = GbLayerExecutor.EnsureForDrawing(
                database,
                transaction,
                selection.Layer);
        }

        var layerRecord = (LayerTableRecord)transaction.GetObject(entityLayerId, OpenMode.ForRead);
        if (layerRecord.IsLocked)
        {
            throw new CadOperationException("layer_locked", "目标图层已锁定，不能绘图。");
        }

        // Database defaults are applied first because they set the layer and lineweight; the two
        // assignments after them override those defaults.
        entity.SetDatabaseDefaults(database);
        entity.LayerId = entityLayerId;
        entity.LineWeight = LineWeight.ByLayer;
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(
            table[BlockTableRecord.ModelSpace],
            OpenMode.ForWrite);
        ObjectId id = model.AppendEntity(entity);
        // Passing true hands the new entity to the transaction, so it is committed or discarded
        // along with the caller's other edits.
        transaction.AddNewlyCreatedDBObject(entity, true);
        return id;
    }

    public static ObjectId Rectangle(Database database, Transaction transaction, DrawRectangleArguments arguments)
    {
        ToolArgumentValidation validation = DrawRectangleTool.Validate(arguments);
        if (!validation.Valid)
        {
            throw new ArgumentException(validation.Message, nameof(arguments));
        }

        // The corners are built axis-aligned from two opposite points, so (0,0) and (10,5) give
        // (0,0), (10,0), (10,5), (0,5), closed.
        CadPoint p1 = arguments.First;
        CadPoint p2 = arguments.Opposite;
        using Polyline polyline = CreatePolyline(
            new[]
            {
                p1,
                new CadPoint(p2.X, p1.Y),
                p2,
                new CadPoint(p1.X, p2.Y)
            },
            closed: true);

        return Append(database, transaction, polyline, arguments.Layer, arguments.Purpose);
    }

    public static ObjectId Polyline(Database database, Transaction transaction, DrawPolylineArguments arguments)
    {
        ToolArgumentValidation validation = DrawPolylineTool.Validate(arguments);
        if (!validation.Valid)
        {
            throw new ArgumentException(validation.Message, nameof(arguments));
        }

        using Polyline polyline = CreatePolyline(arguments.Points, arguments.Closed);
        return Append(database, transaction, polyline, arguments.Layer, arguments.Purpose);
    }

    public static ObjectId Path(Database database, Transaction transaction, DrawPathArguments arguments)
    {
        // Build supplies the vertices and one bulge per vertex, read by the same index, so Bulges
        // must be at least as long as Vertices.
        PathGeometry geometry = DrawPathTool.Build(arguments);
        var polyline = new Polyline(geometry.Vertices.Length);
        polyline.Normal = Vector3d.ZAxis;
        polyline.Elevation = 0;
        polyline.Closed = arguments.Closed;
        using Polyline path = polyline;
        for (int i = 0; i < geometry.Vertices.Length; i++)
        {
            path.AddVertexAt(
                i,
                new Point2d(geometry.Vertices[i].X, geometry.Vertices[i].Y),
                geometry.Bulges[i],
                0,
                0);
        }

        ObjectId id = Append(database, transaction, path, arguments.Layer, arguments.Purpose);
        // The check runs on the object as stored after Append, so it tests what was actually
        // written rather than the input.
        VerifyPath(transaction, arguments, id);
        return id;
    }

    internal static void VerifyPath(Transaction transaction, DrawPathArguments arguments, ObjectId id)
    {
        if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not Polyline path)
        {
            throw new CadOperationException("path_segment_missing", "连续轮廓对象缺失；本次事务未提交。");
        }

        // The path must lie in the XY plane, with its normal within 1e-8 of +Z and its elevation
        // within 1e-8 of 0.
        if ((path.Normal - Vector3d.ZAxis).Length > 1e-8 || Math.Abs(path.Elevation) > 1e-8)
        {
            throw new CadOperationException("path_segment_missing", "连续轮廓不在声明的XY平面；本次事务未提交。");
        }

        // Vertices and bulges are read back in order and audited against the request, together
        // with the closed flag and the final layer name.
        CadPoint[] points = Enumerable.Range(0, path.NumberOfVertices)
            .Select(i => path.GetPoint2dAt(i))
            .Select(p => new CadPoint(p.X, p.Y))
            .ToArray();
        double[] bulges = Enumerable.Range(0, path.NumberOfVertices)
            .Select(path.GetBulgeAt)
            .ToArray();
        FeatureAuditResult audit = PathSegmentAudit.Check(
            arguments,
            points,
            bulges,
            path.Closed,
            path.Layer);
        if (!audit.Success)
        {
            throw new CadOperationException("path_segment_missing", audit.Message);
        }
    }

    private static Polyline CreatePolyline(CadPoint[] points, bool closed)
    {
        var polyline = new Polyline(points.Length)
        {
            Normal = Vector3d.ZAxis,
            Elevation = 0,
            Closed = closed
        };

        try
        {
            for (int i = 0; i < points.Length; i++)
            {
                // A bulge of 0 and zero widths give straight segments of no width.
                polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            }

            return polyline;
        }
        catch
        {
            // The polyline is not yet owned by any database, so it is disposed here before the
            // exception is rethrown.
            polyline.Dispose();
            throw;
        }
    }

    public static ObjectId Arc(Database database, Transaction transaction, DrawArcArguments arguments)
    {
        ToolArgumentValidation validation = DrawArcTool.Validate(arguments);
        if (!validation.Valid)
        {
            throw new ArgumentException(validation.Message, nameof(arguments));
        }

        // Angles are given in degrees and converted to radians, so 90 becomes π/2. AutoCAD draws
        // the arc counterclockwise about +Z from the start angle to the end angle, centred at Z 0.
        using var arc = new Arc(
            new Point3d(arguments.Center.X, arguments.Center.Y, 0),
            Vector3d.ZAxis,
            arguments.Radius,
            arguments.StartDegrees * Math.PI / 180.0,
            arguments.EndDegrees * Math.PI / 180.0);

        return Append(database, transaction, arc, arguments.Layer, arguments.Purpose);
    }
}
