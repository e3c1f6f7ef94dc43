/*
 * Draws the one line of a draw.line request into model space within the caller's transaction.
 * The arguments are checked again by the domain tool, the line goes through BasicGeometryExecutor's
 * Append (preconditions, layer policy, lock check), and a requested colour index replaces the
 * ByLayer colour Append left on it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public static class DrawLineExecutor
{
    public static ObjectId Append(Database database, Transaction transaction, DrawLineArguments arguments)
    {
        ToolArgumentValidation validation = DrawLineTool.Validate(arguments);
        if (!validation.Valid)
            throw new ArgumentException(validation.Message, nameof(arguments));

        using var line = new Line(
            new Point3d(arguments.Start.X, arguments.Start.Y, 0),
            new Point3d(arguments.End.X, arguments.End.Y, 0));
        ObjectId id = BasicGeometryExecutor.Append(database, transaction, line, arguments.Layer, arguments.Purpose);
        if (arguments.ColorIndex is { } color) line.ColorIndex = color;
        return id;
    }
}
