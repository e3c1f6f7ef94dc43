/*
 * Checks that a block reference just inserted for a round nut, or one already saved, matches its
 * part spec before anything is committed. Verify runs a fixed sequence of checks, and the first
 * mismatch throws through Fail. It checks the placement and the block definition, then the style
 * and flatness of every entity. Lines, arcs and circles are then converted into domain edges and
 * circles for BuiltInRoundNutFeatureAudit.Check, and the stored identity must match the part.
 * VerifySaved rebuilds the part from the identity's dimension snapshot and reruns Verify without
 * the creation-time checks.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class RoundNutNativeAudit
{
    /// <summary>
    /// Written into the identity record elsewhere; both Verify and VerifySaved require the stored
    /// DrawingConvention to equal this exact text.
    /// </summary>
    internal const string Convention = "first-angle-round-nut-v1";

    internal static FeatureAuditResult Verify(Database db, Transaction tx, ObjectId id, BuiltInRoundNutPart part,
        ObjectId? createdDefinition = null, CadPoint? insertion = null)
    {
        // Fail always throws, so every check below stops at the first mismatch and the caller's
        // transaction is left uncommitted.
        void Fail(string text) => throw new CadOperationException(
            "builtin_feature_missing", $"GB/T 812 {part.Specification}实体核验失败：{text}；本次事务未提交。");
        if (id.IsErased) Fail("本次插入块参照缺失");
        var reference = tx.GetObject(id, OpenMode.ForRead) as BlockReference
            ?? throw new CadOperationException("builtin_feature_missing", "GB/T 812 实体核验失败：本次插入块参照缺失；本次事务未提交。");
        // Skipped when no definition id is passed, as from VerifySaved, so a saved block is not
        // tied to the definition made in one session.
        if (createdDefinition.HasValue && reference.BlockTableRecord != createdDefinition.Value)
            Fail("块参照不是本次创建的");
        if (insertion is { } expected && reference.Position.DistanceTo(
                new Point3d(expected.X, expected.Y, 0)) > 1e-7)
            Fail("插入坐标不一致");
        // The reference must sit flat on Z=0 with a +Z normal, no rotation and unit scale on all
        // axes; otherwise the drawn views would not show the part at true size.
        if (reference.Position.Z != 0 || (reference.Normal - Vector3d.ZAxis).Length > 1e-7
            || Math.Abs(reference.Rotation) > 1e-7 || reference.ScaleFactors.X != 1
            || reference.ScaleFactors.Y != 1 || reference.ScaleFactors.Z != 1)
            Fail("三视图观察方向或比例错误");
        if (reference.Layer != "1轮廓实线层") Fail("块参照不在轮廓层");
        var definition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        if (definition.Units != UnitsValue.Millimeters) Fail("块单位不是毫米");
        foreach (var layer in new[] { "1轮廓实线层", "3中心线层", "4虚线层" })
            GbLayerExecutor.VerifyForStandardPart(db, tx, layer);

        Entity[] entities = definition.Cast<ObjectId>()
            .Where(entityId => !entityId.IsErased)
            .Select(entityId => (Entity)tx.GetObject(entityId, OpenMode.ForRead))
            .ToArray();
        // The reference itself is included, so it must also use ByLayer styling, and its outline
        // layer requires linetype scale 1.
        foreach (var entity in entities.Prepend(reference))
        {
            var expectedScale = entity.Layer == "3中心线层" ? 0.2
                : entity.Layer == "4虚线层" ? 0.05 : 1;
            if (!entity.Visible || entity.ColorIndex != 256 || entity.LineWeight != LineWeight.ByLayer
                || entity.Linetype != "ByLayer"
                || Math.Abs(entity.LinetypeScale - expectedScale) > 1e-8
                || !entity.Transparency.IsByLayer)
                Fail("实体图层或线型样式错误");
            if (entity is Line line && (line.StartPoint.Z != 0 || line.EndPoint.Z != 0 || line.Thickness != 0))
                Fail("直线不在XY视图平面");
            if (entity is Arc arc && ((arc.Normal - Vector3d.ZAxis).Length > 1e-7
                                      || arc.Center.Z != 0 || arc.Thickness != 0))
                Fail("槽口圆弧不在XY视图平面");
            if (entity is Circle circle && ((circle.Normal - Vector3d.ZAxis).Length > 1e-7
                                            || circle.Center.Z != 0 || circle.Thickness != 0))
                Fail("内孔圆不在XY视图平面");
        }

        // Arc sweep is normalised into [0, 2π): start 6.0 and end 0.5 give (0.5 − 6.0 + 2π) % 2π ≈
        // 0.783 rad.
        PlateObservedEdge[] edges = entities.Select(entity => entity switch
        {
            Line line => new PlateObservedEdge(
                new CadPoint(line.StartPoint.X, line.StartPoint.Y), new CadPoint(line.EndPoint.X, line.EndPoint.Y),
                line.Layer),
            Arc arc => new PlateObservedEdge(
                new CadPoint(arc.StartPoint.X, arc.StartPoint.Y), new CadPoint(arc.EndPoint.X, arc.EndPoint.Y),
                arc.Layer, new CadPoint(arc.Center.X, arc.Center.Y), arc.Radius,
                (arc.EndAngle - arc.StartAngle + Math.Tau) % Math.Tau),
            _ => null!
        }).OfType<PlateObservedEdge>().ToArray();
        FeatureCircle[] circles = entities.OfType<Circle>().Select(
            circle => new FeatureCircle(new CadPoint(
                    circle.Center.X, circle.Center.Y), circle.Radius, circle.Layer, true))
            .ToArray();
        // Only lines and arcs become edges and only circles become circles, so any other entity
        // type makes this count fall short.
        if (edges.Length + circles.Length != entities.Length) Fail("存在未声明实体类型");
        FeatureAuditResult result = BuiltInRoundNutFeatureAudit.Check(part, edges, circles);
        if (!result.Success) Fail(result.Message);
        var identity = BuiltInPartIdentityNative.Read(reference, tx);
        // The dimension snapshot must equal part.Dimensions in the same order, not just hold the
        // same values.
        if (identity is null || identity.Version != 4 || identity.CatalogId != part.Id
            || identity.FamilyId != part.FamilyId || identity.StandardCode != "GB/T 812-1988"
            || identity.View != "standard_three_view" || identity.DrawingConvention != Convention
            || !identity.Dimensions.SequenceEqual(part.Dimensions))
            Fail("来源身份、尺寸快照或三视图约定错误");
        return result;
    }

    internal static FeatureAuditResult VerifySaved(Database db, Transaction tx, ObjectId id)
    {
        var reference = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
        var identity = BuiltInPartIdentityNative.Read(reference, tx)
            ?? throw new CadOperationException("builtin_feature_missing", "缺少圆螺母身份记录。");
        // Single throws if a label is missing or appears more than once in the snapshot.
        double D(string label) => identity.Dimensions.Single(
            dimension => dimension.Label == label).Millimeters;
        if (identity.Version != 4 || identity.FamilyId != "round-nut-gb812"
            || identity.StandardCode != "GB/T 812-1988" || identity.View != "standard_three_view"
            || identity.DrawingConvention != Convention)
            throw new CadOperationException("builtin_audit_unsupported",
                "保存块没有支持的圆螺母三视图记录。");
        // The catalog id and specification come from the identity itself, so Verify's catalog id
        // check against this part always matches.
        var part = new BuiltInRoundNutPart(identity.CatalogId, identity.Specification,
            D("螺纹大径"), D("螺距"), D("外径"), D("内径"), D("高度"),
            D("槽宽下限"), D("槽宽上限"), D("槽深下限"), D("槽深上限"), D("倒角C"), D("倒角C1"),
            0, "saved-dimension-snapshot", "saved-dimension-snapshot");
        return Verify(db, tx, id, part);
    }
}
