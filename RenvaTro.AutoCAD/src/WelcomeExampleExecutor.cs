/*
 * Draws the sample flange from shared geometry into the given transaction. It writes straight
 * segments as lines and holes as circles on the z = 0 plane, and returns the first line's ID.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class WelcomeExampleExecutor
{
    public static ObjectId DrawFlange(Database database, Transaction transaction)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
        var geometry = WelcomeExamples.FlangeGeometry();
        ObjectId first = ObjectId.Null;
        foreach (var segment in geometry.Lines)
        {
            using var line = new Line(
                new Point3d(segment.Start.X, segment.Start.Y, 0),
                new Point3d(segment.End.X, segment.End.Y, 0));
            var id = BasicGeometryExecutor.Append(database, transaction, line);
            // Thin segments get the 0.13 mm line weight; the line is already appended, and the
            // change is kept by the same transaction.
            if (segment.Thin) line.LineWeight = LineWeight.LineWeight013;

            if (first.IsNull) first = id;
        }
        foreach (var circle in geometry.Circles)
        {
            using var entity = new Circle(new Point3d(circle.Center.X, circle.Center.Y, 0), Vector3d.ZAxis, circle.Radius);
            BasicGeometryExecutor.Append(database, transaction, entity);
        }
        // Returns ObjectId.Null when the geometry has no lines.
        return first;
    }
}
