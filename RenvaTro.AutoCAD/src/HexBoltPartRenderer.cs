/*
 * Adds the entities for a hex bolt to a block definition, inside a transaction that the caller
 * opens and commits. Draw first makes sure the part is a hex bolt, then builds one of two views.
 * The end view is a hexagon head with a circle inside it, plus two center lines for ids ending in
 * "-v2". Any other view copies lines, arcs, circles and center lines from a precomputed geometry
 * source, which is chosen by that same "-v2" suffix. Each entity gets database defaults, a layer
 * and ByLayer styling, then is appended to the definition and registered with the transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal sealed class HexBoltPartRenderer : IBuiltInPartRenderer
{
    /// <summary>
    /// The family id defaults to "hex-head-bolt", so another value lets this same renderer serve a
    /// different family id.
    /// </summary>
    public HexBoltPartRenderer(string familyId = "hex-head-bolt")
    {
        FamilyId = familyId;
    }

    public string FamilyId { get; }

    public void Draw(
        Database database,
        Transaction transaction,
        BlockTableRecord definition,
        BuiltInPart part,
        ObjectId outlineLayerId,
        ObjectId thinLayerId,
        ObjectId centerLayerId,
        bool endView = false)
    {
        // SetDatabaseDefaults assigns the current layer, so LayerId must be set after it or the
        // layer would be lost; thin picks the thin layer, otherwise the outline layer.
        void AddLine(double x1, double y1, double x2, double y2, bool thin = false)
        {
            using var line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
            line.SetDatabaseDefaults(database);
            line.LayerId = thin ? thinLayerId : outlineLayerId;
            BuiltInPartExecutor.ByLayer(line, database);
            definition.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }
        void AddCenterLine(CadPoint start, CadPoint end)
        {
            using var line = new Line(new Point3d(start.X, start.Y, 0), new Point3d(end.X, end.Y, 0));
            line.SetDatabaseDefaults(database);
            line.LayerId = centerLayerId;
            BuiltInPartExecutor.ByLayer(line, database);
            definition.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }
        // The type check runs before anything is appended, so a mismatched part leaves the
        // definition untouched.
        if (part is not BuiltInHexBoltPart specification)
        {
            throw new CadOperationException("part_type_mismatch", "螺栓系列规格类型与绘图器不一致。");
        }
        // Geometry stays null for the end view; the null-forgiving use further down depends on the
        // end-view branch always returning first.
        var geometry = endView
            ? null
            : part.Id.EndsWith("-v2", StringComparison.Ordinal)
                ? BuiltInBoltGeometry.PairedPreview(specification)
                : WelcomeExamples.BoltGeometry(specification);
        if (endView)
        {
            var vertices = BuiltInBoltViews.HeadVertices(specification);
            // The modulo closes the hexagon: when i is 5, vertex 5 is joined back to vertex 0,
            // which needs HeadVertices to supply at least six points.
            for (var i = 0; i < 6; i++)
            {
                var a = vertices[i];
                var b = vertices[(i + 1) % 6];
                AddLine(a.X, a.Y, b.X, b.Y);
            }
            using var flat = new Circle(Point3d.Origin, Vector3d.ZAxis, specification.HeadAcrossFlats / 2d);
            flat.SetDatabaseDefaults(database);
            flat.LayerId = outlineLayerId;
            BuiltInPartExecutor.ByLayer(flat, database);
            definition.AppendEntity(flat);
            transaction.AddNewlyCreatedDBObject(flat, true);
            if (part.Id.EndsWith("-v2", StringComparison.Ordinal))
            {
                // Across-flats divided by √3 is half the across-corners width of a regular
                // hexagon, and then at least 2 more is added. Example: across-flats 13 and
                // diameter 8 give 13/1.732 ≈ 7.51, plus max(2, 2) = 2, so the lines run from about
                // -9.51 to 9.51 on each axis.
                var extent = specification.HeadAcrossFlats / Math.Sqrt(3) + Math.Max(2, specification.Diameter / 4);
                AddCenterLine(new CadPoint(-extent, 0), new CadPoint(extent, 0));
                AddCenterLine(new CadPoint(0, -extent), new CadPoint(0, extent));
            }
            return;
        }
        foreach (var line in geometry!.Lines)
        {
            AddLine(line.Start.X, line.Start.Y, line.End.X, line.End.Y, line.Thin);
        }
        // Arcs, Circles and CenterLines may be null and are treated as empty, but Lines is used
        // without that guard.
        foreach (var arc in geometry.Arcs ?? [])
        {
            using var native = new Arc(
                new Point3d(arc.Center.X, arc.Center.Y, 0d),
                Vector3d.ZAxis,
                arc.Radius,
                arc.StartAngle,
                arc.EndAngle);
            native.SetDatabaseDefaults(database);
            // Arcs and circles always go on the outline layer; only lines can use the thin layer.
            native.LayerId = outlineLayerId;
            BuiltInPartExecutor.ByLayer(native, database);
            definition.AppendEntity(native);
            transaction.AddNewlyCreatedDBObject(native, true);
        }
        foreach (var circle in geometry.Circles ?? [])
        {
            using var native = new Circle(new Point3d(circle.Center.X, circle.Center.Y, 0d), Vector3d.ZAxis, circle.Radius);
            native.SetDatabaseDefaults(database);
            native.LayerId = outlineLayerId;
            BuiltInPartExecutor.ByLayer(native, database);
            definition.AppendEntity(native);
            transaction.AddNewlyCreatedDBObject(native, true);
        }
        foreach (var line in geometry.CenterLines ?? [])
        {
            AddCenterLine(line.Start, line.End);
        }
    }
}
