/*
 * Reads a drawn bearing block reference back inside the open transaction and throws at the first
 * mismatch with the catalogue part. The checks start with the reference itself (definition,
 * insertion point, orientation, scale, layer), then the block's units and the required layers.
 * Every entity in the definition must then be a flat line, a flat circle or an in-plane rotated
 * dimension whose style properties are all ByLayer. The collected geometry goes to
 * DeepGrooveBearingFeatureAudit.Check, and last, the identity stored on the reference must match
 * the part and its dimension snapshot exactly.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RenvaTro.AutoCAD;

/// <summary>Strict read-back inspection of a GB/T 276 deep-groove bearing part
/// drawn as a block reference.</summary>
internal static class DeepGrooveBearingNativeAudit
{
    internal static RenvaTro.Domain.FeatureAuditResult Verify(
        Database db, Transaction tx, ObjectId id, RenvaTro.Domain.BuiltInDeepGrooveBearingPart part,
        ObjectId? definitionId = null, RenvaTro.Domain.CadPoint? insertion = null)
    {
        // Fail always throws, so an erased id or a non-block object ends the audit here.
        if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not BlockReference br)
        {
            Fail("本任务块参照缺失");
            return null!;
        }
        // These two checks run only when the caller supplies the optional values. The insertion
        // point may drift by at most 1e-7.
        if (definitionId is { } expected && br.BlockTableRecord != expected)
            Fail("块参照不是本任务创建的定义");
        if (insertion is { } origin && br.Position.DistanceTo(new Point3d(origin.X, origin.Y, 0)) > 1e-7)
            Fail("插入点错误");
        // Exact comparisons: any elevation, rotation or non-unit scale fails.
        if (br.Position.Z != 0 || br.Rotation != 0 || br.ScaleFactors.X != 1 || br.ScaleFactors.Y != 1 || br.ScaleFactors.Z != 1)
            Fail("观察方向或比例错误");
        if (br.Layer != "1轮廓实线层") Fail("块参照图层错误");
        var definition = (BlockTableRecord)tx.GetObject(br.BlockTableRecord, OpenMode.ForRead);
        if (definition.Units != UnitsValue.Millimeters) Fail("单位不是毫米");
        foreach (var layerName in new[] { "1轮廓实线层", "2细线层", "3中心线层", "5剖面线层", "6文字层", "7标注层" })
            GbLayerExecutor.VerifyForStandardPart(db, tx, layerName);

        var edges = new List<RenvaTro.Domain.PlateObservedEdge>();
        var circles = new List<RenvaTro.Domain.FeatureCircle>();
        var dimensions = new List<RenvaTro.Domain.BearingObservedDimension>();
        foreach (ObjectId entityId in definition)
        {
            if (entityId.IsErased) continue;
            var entity = (Entity)tx.GetObject(entityId, OpenMode.ForRead);
            // Centre lines must carry a linetype scale of 0.2 and everything else 1.0, within
            // 1e-8.
            double visualScale = entity.Layer == "3中心线层" ? 0.2 : 1.0;
            if (!entity.Visible || entity.ColorIndex != 256 || entity.LineWeight != LineWeight.ByLayer
                || entity.Linetype != "ByLayer" || Math.Abs(entity.LinetypeScale - visualScale) > 1e-8
                || !entity.Transparency.IsByLayer)
                Fail("图层或线型属性错误");

            switch (entity)
            {
                // An entity that fails its type's guard falls through to default and fails. For
                // example, a line with a nonzero Z fails as an undeclared entity.
                case Line line
                    when line.StartPoint.Z == 0 && line.EndPoint.Z == 0 && line.Thickness == 0:
                    edges.Add(new RenvaTro.Domain.PlateObservedEdge(
                        new RenvaTro.Domain.CadPoint(line.StartPoint.X, line.StartPoint.Y),
                        new RenvaTro.Domain.CadPoint(line.EndPoint.X, line.EndPoint.Y), line.Layer));
                    break;
                case Circle circle
                    when circle.Center.Z == 0 && (circle.Normal - Vector3d.ZAxis).Length < 1e-7
                        && circle.Thickness == 0:
                    circles.Add(new RenvaTro.Domain.FeatureCircle(
                        new RenvaTro.Domain.CadPoint(circle.Center.X, circle.Center.Y),
                        circle.Radius, circle.Layer, true));
                    break;
                case RotatedDimension dimension
                    when (dimension.Normal - Vector3d.ZAxis).Length < 1e-7:
                    bool vertical = Math.Abs(Math.Abs(Math.Sin(dimension.Rotation)) - 1) < 1e-9;
                    string purpose = Math.Abs(Math.Sin(dimension.Rotation)) < 1e-9 ? "B"
                        : vertical && dimension.XLine1Point.X < 0 ? "d"
                        : vertical ? "D" : "?";
                    dimensions.Add(new RenvaTro.Domain.BearingObservedDimension(
                        purpose, dimension.Measurement,
                        new RenvaTro.Domain.CadPoint(dimension.XLine1Point.X, dimension.XLine1Point.Y),
                        new RenvaTro.Domain.CadPoint(dimension.XLine2Point.X, dimension.XLine2Point.Y),
                        new RenvaTro.Domain.CadPoint(dimension.DimLinePoint.X, dimension.DimLinePoint.Y),
                        dimension.DimensionText, dimension.Layer));
                    break;
                default:
                    Fail("发现未声明的CAD实体或非XY投影视图");
                    break;
            }
        }

        // Geometry and dimensions are judged only by the domain check, and its message becomes the
        // failure detail.
        var result = RenvaTro.Domain.DeepGrooveBearingFeatureAudit.Check(part, edges, circles, dimensions);
        if (!result.Success) Fail(result.Message);
        var identity = BuiltInPartIdentityNative.Read(br, tx);
        // The dimension snapshot must equal the part's dimensions element by element and in order.
        if (identity is null || identity.Version != 19
            || identity.CatalogId != part.Id || identity.FamilyId != part.FamilyId
            || identity.StandardCode != "GB/T 276-2013"
            || identity.View != "standard_section"
            || identity.DrawingConvention != "deep-groove-bearing-gbt4459-section-v1"
            || !identity.Dimensions.SequenceEqual(part.Dimensions))
            Fail("目录规格身份或尺寸快照不一致");
        return result;

        // Every failure throws CadOperationException with the code "builtin_feature_missing", so
        // only the first problem is reported.
        void Fail(string detail) =>
            throw new CadOperationException("builtin_feature_missing",
                $"GB/T 276深沟球轴承{part.BearingCode}实体核验失败：{detail}；本次事务未提交。");
    }
}
