/*
 * Draws one round nut's standard views into a block definition from the geometry BuiltInRoundNuts
 * builds for the part. Each entity gets database defaults, then its layer, then ByLayer styling
 * and a linetype scale for that layer before it is appended and registered with the transaction.
 * The layer and scale choices follow the rules RoundNutNativeAudit checks later.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal sealed class RoundNutPartRenderer : IBuiltInPartRenderer
{
    public string FamilyId => "round-nut-gb812";

    public void Draw(Database database, Transaction transaction, BlockTableRecord definition, BuiltInPart part,
        ObjectId outlineLayerId, ObjectId thinLayerId, ObjectId centerLayerId, bool endView = false)
    {
        // End views and any part that is not a round nut are rejected before anything is drawn.
        if (endView || part is not BuiltInRoundNutPart round)
            throw new CadOperationException("part_type_mismatch", "GB/T 812 圆螺母只支持标准三视图规格。");
        ExampleGeometry geometry = BuiltInRoundNuts.Geometry(round);
        ObjectId hiddenLayerId = GbLayerExecutor.EnsureForStandardPart(database, transaction, "4虚线层");

        void Add(Entity entity, ObjectId layer)
        {
            using (entity)
            {
                // Defaults are applied first so they cannot overwrite the layer and scale set
                // after them.
                entity.SetDatabaseDefaults(database);
                entity.LayerId = layer;
                BuiltInPartExecutor.ByLayer(entity, database);
                entity.LinetypeScale = layer == centerLayerId ? 0.2
                    : layer == hiddenLayerId ? 0.05 : 1.0;
                definition.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
            }
        }

        void Line(ExampleSegment segment, ObjectId layer) => Add(new Line(
            new Point3d(segment.Start.X, segment.Start.Y, 0),
            new Point3d(segment.End.X, segment.End.Y, 0)), layer);
        foreach (var segment in geometry.Lines)
            Line(segment, outlineLayerId);

        // Arcs, centre lines and hidden lines may be null and then draw nothing; lines and circles
        // must be present.
        foreach (var arc in geometry.Arcs ?? [])
            Add(new Arc(new Point3d(arc.Center.X, arc.Center.Y, 0),
                Vector3d.ZAxis, arc.Radius, arc.StartAngle, arc.EndAngle), outlineLayerId);

        foreach (var circle in geometry.Circles)
            Add(new Circle(new Point3d(circle.Center.X, circle.Center.Y, 0),
                Vector3d.ZAxis, circle.Radius), outlineLayerId);

        foreach (var segment in geometry.CenterLines ?? [])
            Line(segment, centerLayerId);

        foreach (var segment in geometry.HiddenLines ?? [])
            Line(segment, hiddenLayerId);
    }
}
