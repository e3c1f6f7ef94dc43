/*
 * Draws the one circle of a draw.circle request into model space within the caller's transaction,
 * in the XY plane at elevation 0, after the domain tool has checked the arguments again.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public static class DrawCircleExecutor
{
    public static ObjectId Append(Database database, Transaction transaction, DrawCircleArguments arguments)
    {
        ToolArgumentValidation validation = DrawCircleTool.Validate(arguments);
        if (!validation.Valid)
            throw new ArgumentException(validation.Message, nameof(arguments));

        using var circle = new Circle(
            new Point3d(arguments.Center.X, arguments.Center.Y, 0), Vector3d.ZAxis, arguments.Radius);
        return BasicGeometryExecutor.Append(database, transaction, circle, arguments.Layer, arguments.Purpose);
    }
}
