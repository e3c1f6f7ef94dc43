/*
 * Checks a placed parallel key block against its catalogue part before commit, in the same order
 * as the O-ring check. It covers the reference and definition, placement with no rotation or
 * scaling, millimetre units, ByLayer styling on two allowed layers, and flat lines and arcs only.
 * It then runs ParallelKeyFeatureAudit.Check on the observed edges and compares the embedded
 * identity. Fail throws, so reaching the return means every check passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD
{
    internal static class ParallelKeyNativeAudit
    {
        internal static FeatureAuditResult Verify(Database db, Transaction tx, ObjectId id, BuiltInParallelKeyPart p, ObjectId? createdDefinition = null, CadPoint? insertion = null)
        {
            // The unchecked cast on the next line relies on this test having thrown for a missing,
            // erased or non-reference object.
            if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) as BlockReference == null) Fail("本任务块参照缺失");
            var b = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
            if (createdDefinition.HasValue && b.BlockTableRecord != createdDefinition.Value)
                Fail("借用了非本任务块定义");
            if (insertion.HasValue)
            {
                var expected = insertion.Value;
                // The XY distance tolerance is 1e-7; Z must be exactly 0 on the next check.
                if (b.Position.DistanceTo(new Point3d(expected.X, expected.Y, 0)) > .0000001)
                    Fail("插入位置错误");
            }
            if (b.Position.Z != 0 || b.Rotation != 0 || b.ScaleFactors.X != 1 || b.ScaleFactors.Y != 1 || b.ScaleFactors.Z != 1) Fail("视图或比例不正确");
            var definition = (BlockTableRecord)tx.GetObject(b.BlockTableRecord, OpenMode.ForRead);
            if (definition.Units != UnitsValue.Millimeters) Fail("单位不是毫米");
            var entities = definition.Cast<ObjectId>().Where(x => !x.IsErased).Select(x => (Entity)tx.GetObject(x, OpenMode.ForRead)).ToArray();
            if (b.Layer != "1轮廓实线层") Fail("块参照图层错误");
            // Only "1轮廓实线层" and "3中心线层" are allowed here, so an entity on "5剖面线层" fails.
            // Centre-layer entities need linetype scale 0.2 and all others need 1, within 1e-8.
            foreach (var e in entities.Prepend(b)) if (!e.Visible || e.ColorIndex != 256 || e.LineWeight != LineWeight.ByLayer || e.Linetype != "ByLayer" || Math.Abs(e.LinetypeScale - (e.Layer == "3中心线层" ? .2 : 1)) > 1e-8 || !e.Transparency.IsByLayer || e.Layer is not "1轮廓实线层" and not "3中心线层") Fail("实体图层样式不符合标准件图层约定");
            foreach (var l in new[] { "1轮廓实线层", "3中心线层" }) GbLayerExecutor.VerifyForStandardPart(db, tx, l);
            var edges = new List<PlateObservedEdge>();
            // Only lines and arcs are collected; a circle reaches the default case and fails.
            foreach (var e in entities) switch (e)
                {
                    case Line l when l.StartPoint.Z == 0 && l.EndPoint.Z == 0 && l.Thickness == 0: edges.Add(new PlateObservedEdge(new CadPoint(l.StartPoint.X, l.StartPoint.Y), new CadPoint(l.EndPoint.X, l.EndPoint.Y), l.Layer)); break;
                    // Arcs keep centre, radius and sweep angle so the feature check can compare
                    // curved edges.
                    case Arc a when a.Center.Z == 0 && (a.Normal - Vector3d.ZAxis).Length < 1e-7 && a.Thickness == 0: edges.Add(new PlateObservedEdge(new CadPoint(a.StartPoint.X, a.StartPoint.Y), new CadPoint(a.EndPoint.X, a.EndPoint.Y), a.Layer, new CadPoint(a.Center.X, a.Center.Y), a.Radius, a.TotalAngle)); break;
                    default: Fail("未声明实体或非XY平面图元"); break;
                }
            var audit = ParallelKeyFeatureAudit.Check(p, edges);
            if (!audit.Success) Fail(audit.Message);
            var identity = BuiltInPartIdentityNative.Read(b, tx);
            // This requires identity version 7, the GB/T 1096-2003 code, this view and convention,
            // and dimensions matching the part's in order.
            if (identity is null || identity.Version != 7 || identity.CatalogId != p.Id || identity.FamilyId != p.FamilyId || identity.StandardCode != "GB/T 1096-2003" || identity.View != "standard_three_view" || identity.DrawingConvention != "parallel-key-three-view-v1" || !identity.Dimensions.SequenceEqual(p.Dimensions)) Fail("标准身份与尺寸快照不一致");
            return audit;
        }
        /// <summary>
        /// This always throws, so execution never continues after a failed check.
        /// </summary>
        internal static void Fail(string s) => throw new CadOperationException("builtin_feature_missing", "GB/T 1096平键实体核验失败：" + s + "；本次事务未提交。");
    }
}
