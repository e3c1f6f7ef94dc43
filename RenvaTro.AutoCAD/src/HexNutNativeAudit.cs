/*
 * Checks a nut block reference inside an open transaction and throws CadOperationException at the
 * first mismatch, so the caller never commits a bad result. Verify works outward to inward. It
 * checks the reference and its placement, then the block units and standard layers, then every
 * entity's layer, style and planarity. After that it turns lines, circles and arcs into domain
 * shapes for BuiltInHexNutFeatureAudit.Check. Last, it compares the stored identity record with
 * the catalog part. VerifySaved rebuilds a part from a saved identity record's dimension snapshot
 * and runs Verify without the definition or insertion constraints.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class HexNutNativeAudit
{
    internal static FeatureAuditResult Verify(
        Database db,
        Transaction tx,
        ObjectId id,
        BuiltInHexNutPart part,
        ObjectId? createdDefinition = null,
        CadPoint? insertion = null)
    {
        // Fail never returns normally, so each check below can assume every earlier check passed.
        void Fail(string text)
        {
            throw new CadOperationException(
                "builtin_feature_missing",
                $"{part.StandardCode} {part.Specification}实体核验失败：{text}；本次事务未提交。");
        }
        if (id.IsErased)
        {
            Fail("本任务块参照缺失");
        }
        // An object that is not a BlockReference becomes null and throws here with a message that
        // has no part details.
        var reference = tx.GetObject(id, OpenMode.ForRead) as BlockReference
            ?? throw new CadOperationException(
                "builtin_feature_missing",
                $"螺母实体核验失败：本任务块参照缺失；本次事务未提交。");
        // A definition or insertion point is only enforced when the caller passes one; VerifySaved
        // passes neither.
        if (createdDefinition is { } definition && reference.BlockTableRecord != definition)
        {
            Fail("使用了本任务以外的块定义");
        }
        if (insertion is { } point
            && reference.Position.DistanceTo(new Point3d(point.X, point.Y, 0)) > 1e-7)
        {
            Fail("插入坐标不一致");
        }
        // Z and the scale factors must be exactly 0 and 1, while the normal and rotation allow a
        // 1e-7 tolerance.
        if (reference.Position.Z != 0 ||
            (reference.Normal - Vector3d.ZAxis).Length > 1e-7 ||
            Math.Abs(reference.Rotation) > 1e-7 ||
            reference.ScaleFactors.X != 1 || reference.ScaleFactors.Y != 1 || reference.ScaleFactors.Z != 1)
        {
            Fail("三视图方向或比例不一致");
        }
        if (reference.Layer != "1轮廓实线层")
        {
            Fail("块参照未在轮廓层");
        }
        var blockDefinition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        if (blockDefinition.Units != UnitsValue.Millimeters)
        {
            Fail("块定义单位不是毫米");
        }
        GbLayerExecutor.VerifyForStandardPart(db, tx, "1轮廓实线层");
        GbLayerExecutor.VerifyForStandardPart(db, tx, "2细线层");
        GbLayerExecutor.VerifyForStandardPart(db, tx, "3中心线层");
        var entities = blockDefinition.Cast<ObjectId>()
            .Where(entityId => !entityId.IsErased)
            .Select(entityId => (Entity)tx.GetObject(entityId, OpenMode.ForRead))
            .ToArray();
        // The reference itself goes through the style checks as well, so it also needs color 256
        // (ByLayer) and a linetype scale of 1.0 on the outline layer. Entities on the center-line
        // layer need 0.2, which matches the scale HexNutPartRenderer sets.
        foreach (var entity in entities.Prepend(reference))
        {
            var expectedLinetypeScale = entity.Layer == "3中心线层" ? 0.2 : 1.0;
            if (entity.Layer is not ("1轮廓实线层" or "2细线层" or "3中心线层")
                || !entity.Visible
                || entity.ColorIndex != 256
                || entity.LineWeight != LineWeight.ByLayer
                || entity.Linetype != "ByLayer"
                || Math.Abs(entity.LinetypeScale - expectedLinetypeScale) > 1e-8
                || !entity.Transparency.IsByLayer)
            {
                Fail("图元样式或图层不符合视图用途");
            }
            if (entity is Line line
                && (line.StartPoint.Z != 0 || line.EndPoint.Z != 0 || line.Thickness != 0))
            {
                Fail("视图直线偏离XY平面");
            }
            if (entity is Circle circle
                && (circle.Center.Z != 0 || (circle.Normal - Vector3d.ZAxis).Length > 1e-7 || circle.Thickness != 0))
            {
                Fail("螺纹/倒角圆偏离XY平面");
            }
            if (entity is Arc arc
                && (arc.Center.Z != 0 || (arc.Normal - Vector3d.ZAxis).Length > 1e-7 || arc.Thickness != 0))
            {
                Fail("螺纹圆弧偏离XY平面");
            }
        }
        // Dropping Z is lossless here because the loop above already required Z = 0 for lines,
        // circles and arcs.
        var lines = entities.OfType<Line>().Select(line => new PlateObservedEdge(
            new CadPoint(line.StartPoint.X, line.StartPoint.Y),
            new CadPoint(line.EndPoint.X, line.EndPoint.Y),
            line.Layer)).ToArray();
        var circles = entities.OfType<Circle>().Select(circle => new FeatureCircle(
            new CadPoint(circle.Center.X, circle.Center.Y),
            circle.Radius,
            circle.Layer,
            true)).ToArray();
        // Sweep is normalised into [0, 2π). Example: start 5.5 rad and end 0.5 rad give -5.0, and
        // adding 2π gives about 1.283 rad.
        var arcs = entities.OfType<Arc>().Select(arc =>
        {
            var sweep = arc.EndAngle - arc.StartAngle;
            while (sweep < 0) sweep += Math.Tau;
            while (sweep >= Math.Tau) sweep -= Math.Tau;
            return new FeatureArc(
                new CadPoint(arc.Center.X, arc.Center.Y),
                arc.Radius,
                arc.StartAngle,
                sweep,
                arc.Layer);
        }).ToArray();
        // Line, Circle and Arc are separate types, so any other entity, such as text or a
        // polyline, leaves the total short and fails here.
        if (lines.Length + circles.Length + arcs.Length != entities.Length)
        {
            Fail("存在未声明实体类型");
        }
        var result = BuiltInHexNutFeatureAudit.Check(part, lines, circles, arcs);
        if (!result.Success)
        {
            Fail(result.Message);
        }
        // Every identity field must match exactly, and SequenceEqual compares the dimensions in
        // order, so the same values in a different order still fail.
        var identity = BuiltInPartIdentityNative.Read(reference, tx);
        if (identity is null || identity.Version != 13 ||
            identity.CatalogId != part.Id || identity.FamilyId != part.FamilyId ||
            identity.StandardCode != part.StandardCode ||
            identity.View != "standard_two_view" ||
            identity.DrawingConvention != "first-angle-nut-elevation-and-right-end-v4" ||
            !identity.Dimensions.SequenceEqual(part.Dimensions))
        {
            Fail("来源身份、尺寸快照或第一角正视剖视/右视约定不一致");
        }
        return result;
    }

    internal static FeatureAuditResult VerifySaved(
        Database db,
        Transaction tx,
        ObjectId id)
    {
        // A direct cast means a non-BlockReference throws InvalidCastException rather than
        // CadOperationException.
        var reference = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
        var identity = BuiltInPartIdentityNative.Read(reference, tx)
            ?? throw new CadOperationException("builtin_feature_missing", "缺少螺母身份记录。");
        // An unknown version, view, convention or family gets its own error code, which sets
        // unsupported records apart from failed ones.
        if (identity.Version != 13
            || identity.View != "standard_two_view"
            || identity.DrawingConvention != "first-angle-nut-elevation-and-right-end-v4"
            || BuiltInHexNuts.Families.All(family => family.Id != identity.FamilyId))
        {
            throw new CadOperationException("builtin_audit_unsupported", "该保存螺母没有支持的三视图记录。");
        }
        // Single throws if a label is missing or appears more than once in the snapshot.
        double Dimension(string label)
        {
            return identity.Dimensions.Single(dimension => dimension.Label == label).Millimeters;
        }
        var part = new BuiltInHexNutPart(
            identity.CatalogId,
            identity.Specification,
            identity.StandardCode,
            Dimension("螺纹大径"),
            Dimension("螺距"),
            Dimension("对边公称"),
            Dimension("对边最小"),
            Dimension("对角最小"),
            Dimension("高度上限"),
            Dimension("高度下限"),
            Dimension("扳拧高度下限"),
            Dimension("支承面直径下限"),
            Dimension("倒角直径下限"),
            Dimension("倒角直径上限"),
            0,
            "saved-dimension-snapshot",
            "saved");
        // The identity comparison in Verify now checks the record against a part built from that
        // same record, so the real test is the geometry audit.
        return Verify(db, tx, id, part);
    }
}
