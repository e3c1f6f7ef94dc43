/*
 * Verifies, inside an open transaction, that a bolt block reference and its definition match a
 * requested hex bolt specification. It throws CadOperationException at the first mismatch, so the
 * caller's transaction is not committed. Verify first checks the reference's placement and scale,
 * then each entity's by-layer styling and flatness. It then turns lines, arcs and circles into
 * edges and circles for BuiltInBoltFeatureAudit.Check and compares the stored part identity with
 * the input. VerifySaved rebuilds that input from the identity stored on an existing reference and
 * runs Verify on it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class BuiltInBoltNativeAudit
{
    /// <summary>
    /// Returns the feature audit result only when every check passes. createdDefinition and
    /// insertion are checked only when supplied, and endView with requireThreeViews selects the
    /// drawing convention the identity must record.
    /// </summary>
    internal static FeatureAuditResult Verify(
        Database db,
        Transaction tx,
        ObjectId referenceId,
        BuiltInHexBoltPart input,
        bool endView,
        ObjectId? createdDefinition = null,
        CadPoint? insertion = null,
        bool requireThreeViews = true)
    {
        // Fail always throws, so each check ends the audit at the first problem found.
        void Fail(string message) => throw new CadOperationException("builtin_feature_missing", "标准件实体核验未通过：" + message + "；本次事务未提交。");
        if (referenceId.IsErased || tx.GetObject(referenceId, OpenMode.ForRead) is not BlockReference) Fail("本任务块参照缺失");
        // Read again as a BlockReference, since the preceding check has already thrown if it is
        // erased or of another type.
        var b = (BlockReference)tx.GetObject(referenceId, OpenMode.ForRead);
        if (createdDefinition is { } definitionId && b.BlockTableRecord != definitionId) Fail("参照借用了非本任务创建的块定义");
        if (insertion is { } at && b.Position.DistanceTo(new Point3d(at.X, at.Y, 0)) > 0.0000001) Fail("插入坐标与原请求不一致");
        // The reference must sit in the XY plane at Z zero, unrotated, with exact unit scale, so
        // definition coordinates equal drawing coordinates apart from the position offset.
        if ((b.Normal - Vector3d.ZAxis).Length > 0.0000001 || Math.Abs(b.Position.Z) > 0.0000001 || Math.Abs(b.Rotation) > 0.0000001 ||
            b.ScaleFactors.X != 1 || b.ScaleFactors.Y != 1 || b.ScaleFactors.Z != 1) Fail("视图方向或比例不一致");
        var definition = (BlockTableRecord)tx.GetObject(b.BlockTableRecord, OpenMode.ForRead);
        if (definition.Units != UnitsValue.Millimeters) Fail("块定义不是毫米");
        // Erased entries and non-entity objects are skipped, and the reference itself is prepended
        // below so it must also inherit its style from its layer.
        var entities = definition.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tx.GetObject(id, OpenMode.ForRead)).OfType<Entity>().ToArray();
        foreach (var e in entities.Prepend(b))
        {
            if (!e.Visible || e.ColorIndex != 256 || e.LineWeight != LineWeight.ByLayer || !e.Transparency.IsByLayer || !string.Equals(e.Linetype, "ByLayer", StringComparison.OrdinalIgnoreCase) || Math.Abs(e.LinetypeScale - 1) > 0.0000001) Fail("图元未按GB图层继承颜色、线型、线宽或不可见");
            if (e is Line flat && (Math.Abs(flat.StartPoint.Z) > 0.0000001 || Math.Abs(flat.EndPoint.Z) > 0.0000001 || flat.Thickness != 0)) Fail("直线偏离XY平面");
            if (e is Arc sketch && ((sketch.Normal - Vector3d.ZAxis).Length > 0.0000001 || sketch.Center.Z != 0 || sketch.Thickness != 0)) Fail("圆弧偏离XY平面");
            if (e is Circle round && ((round.Normal - Vector3d.ZAxis).Length > 0.0000001 || round.Center.Z != 0 || round.Thickness != 0)) Fail("圆偏离XY平面");
        }
        if (b.Layer != "1轮廓实线层") Fail("块参照不在轮廓层");
        // Catalogue ids ending in -v2 also require the centre-line layer to pass the standard-part
        // layer check.
        foreach (var layer in new[] { "1轮廓实线层", "2细线层" }.Concat(input.Id.EndsWith("-v2", StringComparison.Ordinal) ? new[] { "3中心线层" } : Array.Empty<string>())) GbLayerExecutor.VerifyForStandardPart(db, tx, layer);
        var edges = entities.Select(e => e switch
        {
            Line line => new PlateObservedEdge(new CadPoint(line.StartPoint.X, line.StartPoint.Y), new CadPoint(line.EndPoint.X, line.EndPoint.Y), line.Layer, null, 0, 0),
            Arc a => new PlateObservedEdge(new CadPoint(a.StartPoint.X, a.StartPoint.Y), new CadPoint(a.EndPoint.X, a.EndPoint.Y), a.Layer, new CadPoint(a.Center.X, a.Center.Y), a.Radius, (a.EndAngle - a.StartAngle + Math.Tau) % Math.Tau),
            _ => null
        }).OfType<PlateObservedEdge>().ToArray();
        var circles = entities.OfType<Circle>().Select(c => new FeatureCircle(new CadPoint(c.Center.X, c.Center.Y), c.Radius, c.Layer, true)).ToArray();
        // Only lines, arcs and circles become audit input, so any other entity type makes the
        // counts differ.
        if (edges.Length + circles.Length != entities.Length) Fail("本实例包含未声明图元类型");
        var identity = BuiltInPartIdentityNative.Read(b, tx);
        // A missing identity counts as not three-view here but still fails the identity comparison
        // below.
        var threeView = identity?.DrawingConvention == "hex-bolt-first-angle-three-view-v3";
        var result = BuiltInBoltFeatureAudit.Check(input, endView, edges, circles, requireThreeViews, threeView);
        if (!result.Success) Fail(result.Message);
        var family = BuiltInStandardParts.FindFamily(input.FamilyId);
        if (identity is null || identity.CatalogId != input.Id || identity.FamilyId != input.FamilyId || identity.StandardCode != family?.StandardCode ||
            !identity.Dimensions.SequenceEqual(input.Dimensions)) Fail("身份标准号、尺寸与本次原始规格不一致");
        // End views, and calls that do not require multiple views, expect the v2 convention.
        // Otherwise a stored v3 convention is accepted and anything else must be v4; for example,
        // endView false, requireThreeViews true and a stored v4 give v4.
        var expectedConvention = endView || !requireThreeViews ? "hex-bolt-three-face-2d-v2" : identity!.DrawingConvention == "hex-bolt-first-angle-three-view-v3" ? "hex-bolt-first-angle-three-view-v3" : "hex-bolt-first-angle-two-view-v4";
        // Version, view name and convention are enforced only for -v2 catalogue ids.
        if (input.Id.EndsWith("-v2", StringComparison.Ordinal) && (identity!.Version != 2 || identity.View != (endView ? "head_end" : "side") || identity.DrawingConvention != expectedConvention)) Fail("视图及绘图版本记录不一致");
        return result;
    }

    internal static FeatureAuditResult VerifySaved(Database db, Transaction tx, ObjectId id)
    {
        // The cast throws if id is not a block reference, and a missing identity is reported as a
        // missing feature.
        var identity = BuiltInPartIdentityNative.Read((BlockReference)tx.GetObject(id, OpenMode.ForRead), tx) ?? throw new CadOperationException("builtin_feature_missing", "没有标准件身份记录。");
        // Single throws when a label is absent or repeated, so each required dimension must appear
        // exactly once.
        double D(string label) => identity.Dimensions.Single(d => d.Label == label).Millimeters;
        if (identity.Version != 2 || (identity.DrawingConvention is not ("hex-bolt-first-angle-two-view-v4" or "hex-bolt-first-angle-three-view-v3" or "hex-bolt-three-face-2d-v2")) ||
            BuiltInStandardParts.FindFamily(identity.FamilyId) == null || identity.StandardCode != BuiltInStandardParts.FindFamily(identity.FamilyId)!.StandardCode)
            throw new CadOperationException("builtin_audit_unsupported", "该历史绘图版本未声明可核验的视图，不能宣称已通过当前图形完整性核验。");
        double? pitch = identity.Dimensions.SingleOrDefault(d => d.Label == "螺距")?.Millimeters;
        // Head height is accepted under either label, and pitch stays null when not stored.
        var input = new BuiltInHexBoltPart(identity.CatalogId, identity.Specification, D("公称直径"), D("长度"), D("头部对边"), identity.Dimensions.Single(d => d.Label is "头高" or "头高示意").Millimeters,
            D("螺纹长度"), "saved-dimension-snapshot", identity.FamilyId, identity.StandardCode, pitch);
        var endView = identity.View == "head_end";
        // The or-pattern binds to DrawingConvention, so a head-end view passes false and therefore
        // expects the v2 convention.
        var twoView = !endView && identity.DrawingConvention is "hex-bolt-first-angle-two-view-v4" or "hex-bolt-first-angle-three-view-v3";
        return Verify(db, tx, id, input, endView, requireThreeViews: twoView);
    }
}
