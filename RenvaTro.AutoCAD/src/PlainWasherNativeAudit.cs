/*
 * Re-reads a washer block reference and its definition inside the open transaction, and throws on
 * any mismatch with the requested part, so the caller's transaction is never committed with a
 * wrong block. Verify checks the reference's placement, the block's units, each entity's style and
 * flatness, and the required layers. It then passes the flattened lines and circles to the domain
 * geometry check and compares the identity record stored on the reference. VerifySaved rebuilds
 * the part from that stored record alone and runs the same Verify, so an existing block can be
 * rechecked without the original request.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>强制校验实际写入 AutoCAD 图元，而不只相信内存规划。</summary>
internal static class PlainWasherNativeAudit
{
    /// <summary>
    /// Returns the domain audit result only after every check passes; every failure throws through
    /// Fail. createdDefinition and insertion add extra checks only when they are supplied.
    /// </summary>
    internal static FeatureAuditResult Verify(
        Database db,
        Transaction tx,
        ObjectId id,
        Domain.BuiltInPlainWasherPart original,
        bool faceOnly,
        ObjectId? createdDefinition = null,
        Domain.CadPoint? insertion = null)
    {
        // Fail always throws, so nothing after a failed check runs; the ! operators below only
        // quiet nullable flow analysis, which cannot see that.
        void Fail(string message) => throw new CadOperationException("builtin_feature_missing", "平垫圈实体核验未通过：" + message + "；本次事务未提交。");
        // The erased test comes before the open, and the cast on the next line relies on this type
        // test.
        if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not BlockReference) Fail("本任务块参照缺失");
        var instance = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
        // When the caller created a definition, the reference must point at that exact record and
        // not at some other block.
        if (createdDefinition is { } expected && instance!.BlockTableRecord != expected) Fail("借用了非本任务块定义");
        if (insertion is { } expectedInsertion && instance!.Position.DistanceTo(new(expectedInsertion.X, expectedInsertion.Y, 0)) > 1e-7) Fail("插入点不一致");
        // Exact comparisons: any rotation or any scale other than exactly 1 on an axis fails, even
        // tiny drift.
        if (instance!.Position.Z != 0 || (instance.Normal - Vector3d.ZAxis).Length > 1e-7 || instance.Rotation != 0 || instance.ScaleFactors.X != 1 || instance.ScaleFactors.Y != 1 || instance.ScaleFactors.Z != 1) Fail("观察方向或比例错误");
        var block = (BlockTableRecord)tx.GetObject(instance.BlockTableRecord, OpenMode.ForRead);
        if (block.Units != UnitsValue.Millimeters) Fail("单位不是毫米");
        // Erased members are skipped; every other member is opened read-only and must be an
        // Entity.
        var entities = block.Cast<ObjectId>().Where(i => !i.IsErased).Select(i => (Entity)tx.GetObject(i, OpenMode.ForRead)).ToArray();
        // The reference is prepended so the style and flatness rules also apply to it.
        var all = entities.Prepend(instance).ToArray();
        foreach (var entity in all)
        {
            // The scales must match what the renderer writes: for example, a line on 3中心线层 needs
            // 0.2, one on 4虚线层 needs 0.05, and one on any other layer needs 1.
            var expectedScale = entity.Layer == "3中心线层" ? 0.2 : entity.Layer == "4虚线层" ? 0.05 : 1;
            if (!entity.Visible || entity.ColorIndex != 256 || (int)entity.LineWeight != -1 || entity.Linetype != "ByLayer" || Math.Abs(entity.LinetypeScale - expectedScale) > 1e-8 || !entity.Transparency.IsByLayer) Fail("图元样式没有按用途图层继承或小尺寸线型比例错误");
            if (entity is Line line && (line.StartPoint.Z != 0 || line.EndPoint.Z != 0 || line.Thickness != 0)) Fail("直线偏离XY平面");
            if (entity is Circle circle && (circle.Center.Z != 0 || (circle.Normal - Vector3d.ZAxis).Length > 1e-7 || circle.Thickness != 0)) Fail("圆偏离XY平面");
        }
        if (instance!.Layer != "1轮廓实线层") Fail("块参照未在轮廓层");
        var requiredLayers = new List<string> { "1轮廓实线层", "3中心线层" };
        // The section layer is required only for the three-view drawing, and the hidden layer only
        // for a face view with chamfer depth > 0.
        if (!faceOnly) requiredLayers.Add("5剖面线层");
        else if (original.ChamferDepth is > 0) requiredLayers.Add("4虚线层");
        foreach (string layer in requiredLayers) GbLayerExecutor.VerifyForStandardPart(db, tx, layer);
        var lines = entities.OfType<Line>().Select(l => new Domain.PlateObservedEdge(new(l.StartPoint.X, l.StartPoint.Y), new(l.EndPoint.X, l.EndPoint.Y), l.Layer)).ToArray();
        var circles = entities.OfType<Circle>().Select(c => new Domain.FeatureCircle(new(c.Center.X, c.Center.Y), c.Radius, c.Layer)).ToArray();
        // Any entity that is neither a Line nor a Circle makes the counts differ: for example, 5
        // lines and 2 circles among 8 entities fails.
        if (lines.Length + circles.Length != entities.Length) Fail("未声明实体类型");
        var result = Domain.PlainWasherFeatureAudit.Check(original, faceOnly, lines, circles);
        if (!result.Success) Fail(result.Message);
        var saved = BuiltInPartIdentityNative.Read(instance, tx);
        string expectedView = faceOnly ? "washer_face" : "washer_three_view";
        string expectedConvention = faceOnly ? "plain-washer-face-edge-v1" : "plain-washer-section-v2";
        // A chamfer depth > 0 requires version 10 and the chamfered convention whatever the view;
        // otherwise it requires version 2 and the view's own convention.
        int expectedVersion = original.ChamferDepth is > 0 ? 10 : 2;
        // SequenceEqual compares dimensions in order, so the same values in a different order
        // fail.
        if (saved is null || saved.Version != expectedVersion || saved.CatalogId != original.Id || saved.FamilyId != original.FamilyId || saved.StandardCode != original.StandardCode || saved.View != expectedView || saved.DrawingConvention != (expectedVersion == 10 ? "chamfered-washer-section-v2" : expectedConvention) || !saved.Dimensions.SequenceEqual(original.Dimensions)) Fail("保存身份、标准来源、三视图约定或原始尺寸不一致");
        return result;
    }

    internal static FeatureAuditResult VerifySaved(Database db, Transaction tx, ObjectId id)
    {
        // The cast throws if id is not a block reference; a missing identity record throws the
        // domain error.
        var record = BuiltInPartIdentityNative.Read((BlockReference)tx.GetObject(id, OpenMode.ForRead), tx) ?? throw new CadOperationException("builtin_feature_missing", "缺少平垫圈身份。");
        // Single throws if a label is missing or repeated.
        double Dim(string name) => record.Dimensions.Single(d => d.Label == name).Millimeters;
        bool chamfered = record.FamilyId == "chamfered-washer-gb97-2-a";
        // Accepted only when the family exists, and the version and convention match the
        // chamfered/plain rule used in Verify.
        if (!Domain.BuiltInPlainWashers.Families.Any(f => f.Id == record.FamilyId) || record.Version != (chamfered ? 10 : 2) || record.View is not ("washer_face" or "washer_three_view") || record.DrawingConvention != (chamfered ? "chamfered-washer-section-v2" : record.View == "washer_three_view" ? "plain-washer-section-v2" : "plain-washer-face-edge-v1")) throw new CadOperationException("builtin_audit_unsupported", "不是已支持的平垫圈视图记录。");
        if (Domain.BuiltInPlainWashers.Families.Single(f => f.Id == record.FamilyId).StandardCode != record.StandardCode) throw new CadOperationException("builtin_audit_unsupported", "保存的平垫圈标准号与系列不一致。");
        // The chamfer values are optional and stay null when their labels are absent.
        double? depth = record.Dimensions.FirstOrDefault(d => d.Label == "倒角深度")?.Millimeters;
        double? angle = record.Dimensions.FirstOrDefault(d => d.Label == "倒角角度")?.Millimeters;
        // No createdDefinition or insertion is passed, so those two checks are skipped, and
        // faceOnly comes from the saved view.
        return Verify(db, tx, id, new Domain.BuiltInPlainWasherPart(record.CatalogId, record.Specification, Dim("公称规格"), Dim("内径"), Dim("外径"), Dim("厚度"), record.FamilyId, record.StandardCode, "saved-dimension-snapshot", depth, angle), record.View == "washer_face");
    }
}
