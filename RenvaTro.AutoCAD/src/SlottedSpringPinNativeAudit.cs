/*
 * Re-reads a spring-pin block reference and its definition inside the open transaction and throws
 * on the first mismatch, so nothing is committed unless every check passes. The checks run in a
 * fixed order: where the reference is placed, millimetre units, each entity's style, the three
 * layer records, the geometry, and then the embedded identity. The geometry is reduced to flat
 * edges and handed to SlottedSpringPinFeatureAudit.Check, and that result is returned on success.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class SlottedSpringPinNativeAudit{
 internal static FeatureAuditResult Verify(Database db,Transaction tx,ObjectId id,BuiltInSlottedSpringPinPart p,ObjectId? createdDefinition=null,CadPoint? insertion=null){
  if(id.IsErased||tx.GetObject(id,OpenMode.ForRead) is not BlockReference) Fail("本任务块参照缺失");
  // This line is reached only when the reference exists, because Fail always throws.
  var reference=(BlockReference)tx.GetObject(id,OpenMode.ForRead);
  // Checked only when the caller passes the definition it just created; a reference to any other
  // block record is rejected.
  if(createdDefinition is ObjectId definition&&reference.BlockTableRecord!=definition) Fail("借用了非本任务块定义");
  if(insertion is CadPoint q&&reference.Position.DistanceTo(new Point3d(q.X,q.Y,0))>1e-7) Fail("插入位置错误");
  if(reference.Position.Z!=0||reference.Rotation!=0||reference.ScaleFactors.X!=1||reference.ScaleFactors.Y!=1||reference.ScaleFactors.Z!=1) Fail("投影方向或比例错误");
  BlockTableRecord rec=(BlockTableRecord)tx.GetObject(reference.BlockTableRecord,OpenMode.ForRead);
  if(rec.Units!=UnitsValue.Millimeters) Fail("单位不是毫米");
  var entities=rec.Cast<ObjectId>().Where(x=>!x.IsErased).Select(x=>(Entity)tx.GetObject(x,OpenMode.ForRead)).ToArray();
  // The reference goes through the same style checks as its entities. The expected linetype scale
  // is 0.2 on "3中心线层", 0.05 on "4虚线层" and 1 otherwise, which are the values
  // SlottedSpringPinPartRenderer sets.
  foreach(var e in entities.Prepend(reference))
   {double scale=e.Layer=="3中心线层"?0.2:e.Layer=="4虚线层"?0.05:1;
    if(!e.Visible||e.ColorIndex!=256||e.LineWeight!=LineWeight.ByLayer||e.Linetype!="ByLayer"||Math.Abs(e.LinetypeScale-scale)>1e-8||!e.Transparency.IsByLayer||e.Layer is not("1轮廓实线层" or "3中心线层" or "4虚线层")) Fail("图层、线型或线型比例不正确");
   }
  if(reference.Layer!="1轮廓实线层") Fail("块参照图层错误");
  foreach(var layer in(string[])["1轮廓实线层","3中心线层","4虚线层"])GbLayerExecutor.VerifyForStandardPart(db,tx,layer);
  var lines=new System.Collections.Generic.List<PlateObservedEdge>();
  foreach(Entity entity in entities)
   {if(entity is Line line&&line.StartPoint.Z==0&&line.EndPoint.Z==0&&line.Thickness==0){lines.Add(new PlateObservedEdge(new(line.StartPoint.X,line.StartPoint.Y),new(line.EndPoint.X,line.EndPoint.Y),line.Layer));continue;}
    else if(entity is Arc arc&&arc.Center.Z==0){if((arc.Normal-Vector3d.ZAxis).Length<1e-7&&arc.Thickness==0){lines.Add(new PlateObservedEdge(new(arc.StartPoint.X,arc.StartPoint.Y),new(arc.EndPoint.X,arc.EndPoint.Y),arc.Layer,new(arc.Center.X,arc.Center.Y),arc.Radius,arc.TotalAngle));continue;}}
    Fail("存在未声明、偏离XY平面或不支持的实体");
   }
  var audit=SlottedSpringPinFeatureAudit.Check(p,lines);
  if(!audit.Success)Fail(audit.Message);
  // The identity snapshot must have version 9, this part's catalogue and family ids, the fixed
  // standard code and view convention, and dimensions equal to the part's, element by element and
  // in order.
  var instance=BuiltInPartIdentityNative.Read(reference,tx);
  if(instance is null||instance.Version!=9||instance.CatalogId!=p.Id||instance.FamilyId!=p.FamilyId
    ||instance.StandardCode!="GB/T 879.1-2018"||instance.View!="standard_three_view"||instance.DrawingConvention!="spring-pin-c-slot-three-view-v1"
    ||!instance.Dimensions.SequenceEqual(p.Dimensions))Fail("标准身份或尺寸快照不一致");
  return audit;
 }
 internal static void Fail(string s)=>throw new CadOperationException("builtin_feature_missing","GB/T 879.1弹性销实体核验失败："+s+"；本次事务未提交。");
}
