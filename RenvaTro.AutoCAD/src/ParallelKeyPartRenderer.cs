/*
 * Converts catalog geometry for a parallel key into AutoCAD entities appended to the caller's
 * block definition inside the caller's transaction, flattening every 2D point to z = 0.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;
using System;

namespace RenvaTro.AutoCAD;

/// GB/T 1096 parallel key.
/// 按目录几何绘制：轮廓线与圆弧用轮廓层，中心线用中心线层。
internal sealed class ParallelKeyPartRenderer : IBuiltInPartRenderer
{
    public string FamilyId => "parallel-key-gb1096";

    public void Draw(Database db, Transaction tx, BlockTableRecord definition, BuiltInPart part, ObjectId outline, ObjectId thin, ObjectId center, bool endView = false)
    {
        void Add(Entity l, ObjectId layer)
        {
            using (l)
            {
                // Database defaults are applied before the layer, so the current-layer default
                // cannot replace the given layer.
                l.SetDatabaseDefaults(db);
                l.LayerId = layer;
                BuiltInPartExecutor.ByLayer(l, db);
                // Compares layer ids, so if center and outline are the same id, outline entities
                // also get 0.2.
                l.LinetypeScale = layer == center ? .2 : 1;
                definition.AppendEntity(l);
                tx.AddNewlyCreatedDBObject(l, true);
            }
        }

        // This check runs before the type test, so any end-view request fails, even for a key
        // part.
        if (endView) throw new CadOperationException("part_type_mismatch", "平键只支持目录中的标准三视图。");
        if (part is not BuiltInParallelKeyPart p) throw new CadOperationException("part_type_mismatch", "平键只支持目录中的标准三视图。");
        var geom = BuiltInParallelKeys.Geometry(p);
        foreach (var l in geom.Lines) Add(new Line(new Point3d(l.Start.X, l.Start.Y, 0), new Point3d(l.End.X, l.End.Y, 0)), outline);
        // Missing arc or center-line collections draw nothing.
        foreach (var a in geom.Arcs ?? Array.Empty<ExampleArc>()) Add(new Arc(new Point3d(a.Center.X, a.Center.Y, 0), Vector3d.ZAxis, a.Radius, a.StartAngle, a.EndAngle), outline);
        foreach (var l in geom.CenterLines ?? Array.Empty<ExampleSegment>()) Add(new Line(new Point3d(l.Start.X, l.Start.Y, 0), new Point3d(l.End.X, l.End.Y, 0)), center);
    }
}
