/*
 * Checks a placed machine-screw block reference against its catalogue part, and draws that part
 * into a block definition. Verify works inside the caller's transaction. It checks the reference's
 * placement, the definition's units, the required layers and each entity's display properties. It
 * then collects the flat lines, arcs and circles for MachineScrewFeatureAudit.Check, and finally
 * compares the stored identity snapshot with the part. Every failed check throws through the local
 * Fail helper, so the first mismatch ends the audit. Draw writes entities on the same layers and
 * linetype scales that Verify later demands.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;
using System.Linq;
namespace RenvaTro.AutoCAD;
internal static class MachineScrewNativeAudit
{
    /// <summary>
    /// Returns the feature audit result only when every check passes. A given definitionId or
    /// insertion narrows the check to the block this task created and its exact insertion point.
    /// </summary>
    internal static FeatureAuditResult? Verify(Database db, Transaction tx, ObjectId id, BuiltInMachineScrewPart part, ObjectId? definitionId = null, CadPoint? insertion = null)
    { void Fail(string detail) => throw new CadOperationException("builtin_feature_missing", $"{part.StandardCode}螺钉{part.Specification}实体核验失败：{detail}；本次事务未提交。");
        if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not BlockReference reference) { Fail("本任务块参照缺失"); return null; }
        if (definitionId is { } expectedDefinition && reference.BlockTableRecord != expectedDefinition) Fail("块参照不是本任务创建的定义");
        // The insertion point is compared in XY with Z taken as 0, to within 1e-7.
        if (insertion is { } point && reference.Position.DistanceTo(new Point3d(point.X,point.Y,0))>1e-7) Fail("插入点错误");
        // These are exact comparisons, so the reference must be unrotated, unit-scaled and in the
        // Z=0 plane for definition coordinates to equal drawn ones.
        if (reference.Position.Z!=0 || reference.Rotation!=0 || reference.ScaleFactors.X!=1 || reference.ScaleFactors.Y!=1 || reference.ScaleFactors.Z!=1) Fail("观察方向或比例错误");
        if (reference.Layer!="1轮廓实线层") Fail("块参照图层错误");
        var definition=(BlockTableRecord)tx.GetObject(reference.BlockTableRecord,OpenMode.ForRead); if(definition.Units!=UnitsValue.Millimeters)Fail("单位不是毫米");
        foreach(var required in new[]{"1轮廓实线层","2细线层","3中心线层"}) GbLayerExecutor.VerifyForStandardPart(db,tx,required);
        var edges=new System.Collections.Generic.List<PlateObservedEdge>(); var circles=new System.Collections.Generic.List<FeatureCircle>();
        // Centre-line entities must carry linetype scale 0.2 and all others 1, the values Draw
        // sets.
        foreach(ObjectId objectId in definition) { if(objectId.IsErased)continue; var entity=(Entity)tx.GetObject(objectId,OpenMode.ForRead); var linetypeScale=entity.Layer=="3中心线层" ? .2 : 1;
            if(!entity.Visible || entity.ColorIndex!=256 || entity.LineWeight!=LineWeight.ByLayer || entity.Linetype!="ByLayer" || Math.Abs(entity.LinetypeScale-linetypeScale)>1e-8 || entity.Transparency.IsByLayer==false || entity.Layer is not ("1轮廓实线层" or "2细线层" or "3中心线层")) Fail("图层或线型属性错误");
            // Only flat XY entities are accepted: Z of 0 and zero thickness, plus a normal within
            // 1e-7 of +Z for arcs and circles. Anything else, such as a line with nonzero Z, falls
            // to the final Fail.
            if(entity is Line line && line.StartPoint.Z==0 && line.EndPoint.Z==0 && line.Thickness==0) edges.Add(new PlateObservedEdge(new CadPoint(line.StartPoint.X,line.StartPoint.Y),new CadPoint(line.EndPoint.X,line.EndPoint.Y),entity.Layer));
            else if(entity is Arc arc && arc.Center.Z==0 && (arc.Normal-Vector3d.ZAxis).Length<1e-7 && arc.Thickness==0) edges.Add(new PlateObservedEdge(new CadPoint(arc.StartPoint.X,arc.StartPoint.Y),new CadPoint(arc.EndPoint.X,arc.EndPoint.Y),entity.Layer,new CadPoint(arc.Center.X,arc.Center.Y),arc.Radius,arc.TotalAngle));
            else if(entity is Circle circle && circle.Center.Z==0 && (circle.Normal-Vector3d.ZAxis).Length<1e-7 && circle.Thickness==0) circles.Add(new FeatureCircle(new CadPoint(circle.Center.X,circle.Center.Y),circle.Radius,entity.Layer,true));
            else Fail("发现未声明的CAD实体或非XY投影视图"); }
        var result=MachineScrewFeatureAudit.Check(part,edges,circles);if(!result.Success)Fail(result.Message);
        var identity=BuiltInPartIdentityNative.Read(reference,tx);
        // The dimension snapshot must equal the part's dimensions element by element, in the same
        // order.
        if(identity is null || identity.Version!=20 || identity.CatalogId!=part.Id || identity.FamilyId!=part.FamilyId || identity.StandardCode!=part.StandardCode || identity.View!="standard_two_view"
            || identity.DrawingConvention!="machine-screw-two-view-v1" || !identity.Dimensions.SequenceEqual(part.Dimensions)) Fail("目录规格身份或尺寸快照不一致");
        return result;
}
}
/// <summary>
/// The family id is fixed at construction, and Draw rejects parts from any other family.
/// </summary>
internal sealed class MachineScrewPartRenderer(string familyId):IBuiltInPartRenderer
{ public string FamilyId=>familyId;
 /// <summary>
 /// Each entity gets database defaults, then its layer, ByLayer properties and linetype scale,
 /// before it is appended and registered with the transaction.
 /// </summary>
 public void Draw(Database db,Transaction tx,BlockTableRecord definition,BuiltInPart part,ObjectId outline,ObjectId thin,ObjectId center,bool endView=false)
 { void Add(Entity entity,ObjectId layer){using(entity){entity.SetDatabaseDefaults(db);entity.LayerId=layer;BuiltInPartExecutor.ByLayer(entity,db);entity.LinetypeScale=layer==center?0.2:1;definition.AppendEntity(entity);tx.AddNewlyCreatedDBObject(entity,true);}}
   if(endView || part is not BuiltInMachineScrewPart screw || screw.FamilyId!=familyId) throw new CadOperationException("part_type_mismatch","螺钉只支持目录中的标准两视图。");
   var geometry=BuiltInMachineScrews.Geometry(screw);
   foreach(var line in geometry.Lines)Add(new Line(new Point3d(line.Start.X,line.Start.Y,0),new Point3d(line.End.X,line.End.Y,0)),line.Thin?thin:outline);
   // Arcs and CenterLines may be null and are then skipped. Circles always go on the outline
   // layer.
   foreach(var arc in geometry.Arcs??[])Add(new Arc(new Point3d(arc.Center.X,arc.Center.Y,0),Vector3d.ZAxis,arc.Radius,arc.StartAngle,arc.EndAngle),arc.Thin?thin:outline);
   foreach(var circle in geometry.Circles)Add(new Circle(new Point3d(circle.Center.X,circle.Center.Y,0),Vector3d.ZAxis,circle.Radius),outline);
   foreach(var line in geometry.CenterLines??[])Add(new Line(new Point3d(line.Start.X,line.Start.Y,0),new Point3d(line.End.X,line.End.Y,0)),center); }
}
