/*
 * Fills a block definition with an O-ring drawing inside the caller's transaction. Geometry from
 * BuiltInORings.Geometry is drawn as circles, lines, arcs and centre lines. Each entity gets
 * ByLayer styling on a caller-supplied layer or on the hatch layer before it is appended, which
 * gives the layers and linetype scales that ORingNativeAudit later requires.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD
{
    internal sealed class ORingPartRenderer : IBuiltInPartRenderer
    {
        public string FamilyId => "oring-gb3452-1-g";
        public void Draw(Database db, Transaction tx, BlockTableRecord definition, BuiltInPart part, ObjectId outline, ObjectId thin, ObjectId center, bool endView = false)
        {
            // End views and non-O-ring parts are rejected before any entity is added.
            if (endView || part is not BuiltInORingPart S) throw new CadOperationException("part_type_mismatch", "O形圈只支持三视图规格。");
            var L = BuiltInORings.Geometry(S);
            // The hatch layer is ensured only when some line is thin; otherwise it stays null, and
            // no entity uses it.
            var hatch = L.Lines.Any(l => l.Thin) ? GbLayerExecutor.EnsureForStandardPart(db, tx, "5剖面线层") : ObjectId.Null;
            // Each entity is disposed after being appended and registered with the transaction;
            // its linetype scale is 0.2 on the centre layer and 1 on the others.
            void Add(Entity p, ObjectId layer) { using (p) {
                p.SetDatabaseDefaults(db); p.LayerId = layer; BuiltInPartExecutor.ByLayer(p, db);
                p.LinetypeScale = layer == center ? 0.2 : 1;
                definition.AppendEntity(p); tx.AddNewlyCreatedDBObject(p, true);
            } }
            foreach (var c in L.Circles) Add(new Circle(new Point3d(c.Center.X, c.Center.Y, 0), Vector3d.ZAxis, c.Radius), outline);
            foreach (var l in L.Lines) Add(new Line(new Point3d(l.Start.X, l.Start.Y, 0), new Point3d(l.End.X, l.End.Y, 0)), l.Thin ? hatch : outline);
            // Arcs and centre lines may be null in the geometry and are then skipped.
            foreach (var a in L.Arcs ?? Array.Empty<ExampleArc>()) Add(new Arc(new Point3d(a.Center.X, a.Center.Y, 0), Vector3d.ZAxis, a.Radius, a.StartAngle, a.EndAngle), outline);
            foreach (var l in L.CenterLines ?? Array.Empty<ExampleSegment>()) Add(new Line(new Point3d(l.Start.X, l.Start.Y, 0), new Point3d(l.End.X, l.End.Y, 0)), center);
        }
    }
}
