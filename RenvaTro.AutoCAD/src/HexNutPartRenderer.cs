/*
 * Adds the entities for a hex nut's front and right views to a block definition; an end view, or a
 * part that is not a nut, throws before anything is drawn. Geometry comes from
 * BuiltInHexNuts.PreviewGeometry. Lines and circles go on the outline layer, arcs on the thin or
 * outline layer depending on their flag, and center lines on the center-line layer. Add applies
 * the styling that HexNutNativeAudit later requires, including a 0.2 linetype scale on the
 * center-line layer.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal sealed class HexNutPartRenderer : IBuiltInPartRenderer
{
    internal HexNutPartRenderer(string familyId)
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
        // Add owns each entity it receives and disposes it after the transaction has registered
        // it. The layer is set after SetDatabaseDefaults so that the defaults do not overwrite it.
        void Add(Entity entity, ObjectId layerId)
        {
            using (entity)
            {
                entity.SetDatabaseDefaults(database);
                entity.LayerId = layerId;
                BuiltInPartExecutor.ByLayer(entity, database);
                entity.LinetypeScale = layerId == centerLayerId ? 0.2 : 1;
                definition.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
            }
        }
        if (endView || part is not BuiltInHexNutPart specification)
        {
            throw new CadOperationException("part_type_mismatch", "六角螺母只支持正视图和右视图。");
        }
        var geometry = BuiltInHexNuts.PreviewGeometry(specification);
        // Lines and Circles are used without a null guard, unlike Arcs and CenterLines.
        foreach (var line in geometry.Lines)
        {
            Add(new Line(
                    new Point3d(line.Start.X, line.Start.Y, 0),
                    new Point3d(line.End.X, line.End.Y, 0)),
                outlineLayerId);
        }
        foreach (var circle in geometry.Circles)
        {
            Add(new Circle(
                    new Point3d(circle.Center.X, circle.Center.Y, 0),
                    Vector3d.ZAxis,
                    circle.Radius),
                outlineLayerId);
        }
        foreach (var arc in geometry.Arcs ?? [])
        {
            Add(new Arc(
                    new Point3d(arc.Center.X, arc.Center.Y, 0), Vector3d.ZAxis,
                    arc.Radius, arc.StartAngle, arc.EndAngle),
                arc.Thin ? thinLayerId : outlineLayerId);
        }
        foreach (var line in geometry.CenterLines ?? [])
        {
            Add(new Line(
                    new Point3d(line.Start.X, line.Start.Y, 0),
                    new Point3d(line.End.X, line.End.Y, 0)),
                centerLayerId);
        }
    }
}
