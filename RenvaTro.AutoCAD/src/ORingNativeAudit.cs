/*
 * Checks a placed O-ring block reference and its block definition against the catalogue part
 * before the transaction commits. The reference must be the expected one, sit at the expected
 * point with no rotation or scaling, and use a definition in millimetres. Every entity must be
 * ByLayer on one of three allowed layers and lie flat in XY. Lines, circles and arcs are turned
 * into observed edges and circles for BuiltInORingFeatureAudit.Check, then the embedded identity
 * is compared field by field. Every mismatch goes through Fail, which throws, so a returned result
 * means all checks passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD
{
    internal static class ORingNativeAudit
    {
        internal static FeatureAuditResult Verify(
            Database db,
            Transaction tx,
            ObjectId id,
            BuiltInORingPart p,
            ObjectId? createdDefinition = null,
            CadPoint? insertion = null)
        {
            // The reference is opened here only to test its type; the unchecked cast on the next
            // line relies on this test having thrown for a missing or erased reference.
            if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) as BlockReference == null)
                Fail("本任务块参照缺失");
            var b = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
            // The reference must point at a given definition only when the caller passes the one
            // it just created.
            if (createdDefinition.HasValue && b.BlockTableRecord != createdDefinition.Value)
                Fail("借用了其他块定义");
            if (insertion.HasValue) {
                var expected = insertion.Value;
                // Only the XY distance is compared, with a tolerance of 1e-7 drawing units; Z is
                // required to be exactly 0 below.
                if (b.Position.DistanceTo(new Point3d(expected.X, expected.Y, 0)) > .0000001) Fail("插入点不一致");
            }
            // These are exact comparisons, so any rotation or non-unit scale fails, however small.
            if (b.Position.Z != 0 || b.Rotation != 0 || b.ScaleFactors.X != 1 || b.ScaleFactors.Y != 1 || b.ScaleFactors.Z != 1)
                Fail("视图方向或比例不一致");
            var definition = (BlockTableRecord)tx.GetObject(b.BlockTableRecord, OpenMode.ForRead);
            if (definition.Units != UnitsValue.Millimeters) Fail("单位不是毫米");
            var entities = definition.Cast<ObjectId>().Where(x => !x.IsErased)
                .Select(x => (Entity)tx.GetObject(x, OpenMode.ForRead)).ToArray();
            // The reference is prepended so it must meet the same style rules as the entities
            // inside its definition.
            foreach (var entity in entities.Prepend(b))
            {
                // The linetype scale must be 0.2 on "3中心线层" and 1 on the other layers, within
                // 1e-8; for example, a centre line with scale 0.25 fails.
                if (!entity.Visible || entity.ColorIndex != 256 || entity.LineWeight != LineWeight.ByLayer ||
                    entity.Linetype != "ByLayer" ||
                    Math.Abs(entity.LinetypeScale - (entity.Layer == "3中心线层" ? .2 : 1)) > 1e-8 ||
                    !entity.Transparency.IsByLayer ||
                    entity.Layer is not "1轮廓实线层" and not "3中心线层" and not "5剖面线层")
                    Fail("图层样式不符合GB图层配置");
            }
            if (b.Layer != "1轮廓实线层") Fail("块参照不在轮廓实线层");
            // This checks the layer records in the database for all three layers, whether or not
            // any entity uses them.
            foreach (var l in new[] { "1轮廓实线层", "3中心线层", "5剖面线层" })
                GbLayerExecutor.VerifyForStandardPart(db, tx, l);
            var edges = new List<PlateObservedEdge>();
            var circles = new List<FeatureCircle>();
            // Only lines, circles and arcs with Z 0, a +Z normal and zero thickness are accepted;
            // any other entity, or one off the XY plane, fails.
            foreach (var e in entities) switch (e) {
                    case Line l when l.StartPoint.Z == 0 && l.EndPoint.Z == 0 && l.Thickness == 0:
                        edges.Add(new PlateObservedEdge(new CadPoint(l.StartPoint.X, l.StartPoint.Y), new CadPoint(l.EndPoint.X, l.EndPoint.Y), l.Layer));
                        break;
                    case Circle c when c.Center.Z == 0 && (c.Normal - Vector3d.ZAxis).Length < 1e-7 && c.Thickness == 0:
                        circles.Add(new FeatureCircle(new CadPoint(c.Center.X, c.Center.Y), c.Radius, c.Layer, true));
                        break;
                    case Arc a when a.Center.Z == 0 && (a.Normal - Vector3d.ZAxis).Length < 1e-7 && a.Thickness == 0:
                        // Arcs become edges that carry centre, radius and sweep angle, so they are
                        // checked with the straight edges; full circles go to their own list.
                        edges.Add(new PlateObservedEdge(new CadPoint(a.StartPoint.X, a.StartPoint.Y), new CadPoint(a.EndPoint.X, a.EndPoint.Y), a.Layer, new CadPoint(a.Center.X, a.Center.Y), a.Radius, a.TotalAngle));
                        break;
                    default: Fail("存在未声明或偏离XY平面的实体"); break;
                }
            var audit = BuiltInORingFeatureAudit.Check(p, edges, circles);
            if (!audit.Success) Fail(audit.Message);
            var identity = BuiltInPartIdentityNative.Read(b, tx);
            // The identity must exist and have version 5, the part's id and family, this standard
            // code, view and convention, and dimensions equal to the part's in the same order.
            if (identity is null || identity.Version != 5 || identity.CatalogId != p.Id ||
                identity.FamilyId != p.FamilyId || identity.StandardCode != "GB/T 3452.1-2005" ||
                identity.View != "standard_three_view" || identity.DrawingConvention != "oring-three-orthographic-v2" ||
                !identity.Dimensions.SequenceEqual(p.Dimensions))
                Fail("内嵌标准身份或尺寸快照不一致");
            return audit;
        }

        /// <summary>
        /// This always throws, so execution never continues past a call; the message adds the
        /// reason to a fixed prefix and states that the transaction was not committed.
        /// </summary>
        internal static void Fail(string s) => throw new CadOperationException("builtin_feature_missing", "O形圈实体核验失败：" + s + "；本次事务未提交。");
    }
}
