/*
 * Re-checks a socket head screw block reference inside the open transaction, in the same order as
 * the spring-pin audit, and throws on the first mismatch. It accepts different things: entities on
 * "4虚线层" need linetype scale 1, full circles are allowed where the pin allows arcs, and the
 * identity must carry version 11 with the GB/T 70.1 conventions. Edges and circles go to
 * SocketHeadScrewFeatureAudit.Check, and that result is returned.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class SocketHeadScrewNativeAudit
{
 internal static FeatureAuditResult Verify(Database db,Transaction tx,ObjectId id,BuiltInSocketHeadScrewPart p,ObjectId? createdDefinition=null,CadPoint? insertion=null)
 {if(id.IsErased||tx.GetObject(id,OpenMode.ForRead) is not BlockReference)Fail("本任务块参照缺失");
  var r=(BlockReference)tx.GetObject(id,OpenMode.ForRead);
  if(createdDefinition is ObjectId created&&r.BlockTableRecord!=created)Fail("引用了非本任务新建块定义");
  if(insertion is CadPoint q&&r.Position.DistanceTo(new(q.X,q.Y,0))>1e-7)Fail("插入点不一致");
  if(r.Position.Z!=0||r.Rotation!=0||r.ScaleFactors.X!=1||r.ScaleFactors.Y!=1||r.ScaleFactors.Z!=1)Fail("视图方向或比例不一致");
  BlockTableRecord d=(BlockTableRecord)tx.GetObject(r.BlockTableRecord,OpenMode.ForRead);if(d.Units!=UnitsValue.Millimeters)Fail("块定义单位不是毫米");
  var entities=d.Cast<ObjectId>().Where(x=>!x.IsErased).Select(x=>(Entity)tx.GetObject(x,OpenMode.ForRead)).ToArray();
  foreach(var e in entities.Prepend(r))
   {var scale=e.Layer=="3中心线层"?0.2:1;
    if(!e.Visible||e.ColorIndex!=256||e.LineWeight!=LineWeight.ByLayer||e.Linetype!="ByLayer"||Math.Abs(e.LinetypeScale-scale)>1e-8||!e.Transparency.IsByLayer||e.Layer is not("1轮廓实线层" or "3中心线层" or "4虚线层"))Fail("图层样式不符合标准件配置");
   }
  if(r.Layer!="1轮廓实线层")Fail("块参照不在轮廓实线层");
  foreach(var layer in(string[])["1轮廓实线层","3中心线层","4虚线层"])GbLayerExecutor.VerifyForStandardPart(db,tx,layer);
  var edges=new System.Collections.Generic.List<PlateObservedEdge>();var circles=new System.Collections.Generic.List<FeatureCircle>();
  // Arcs, and any line or circle that is off the XY plane or has thickness, reach the default
  // branch and fail.
  foreach(var e in entities)switch(e){case Line l when l.StartPoint.Z==0&&l.EndPoint.Z==0&&l.Thickness==0:edges.Add(new(new(l.StartPoint.X,l.StartPoint.Y),new(l.EndPoint.X,l.EndPoint.Y),l.Layer));break;case Circle c when c.Center.Z==0&&(c.Normal-Vector3d.ZAxis).Length<1e-7&&c.Thickness==0:circles.Add(new(new(c.Center.X,c.Center.Y),c.Radius,c.Layer,true));break;default:Fail("实体类型或观察平面不符合声明视图");break;}
  var audit=SocketHeadScrewFeatureAudit.Check(p,edges,circles);if(!audit.Success)Fail(audit.Message);
  // The dimensions must match the catalogue snapshot element by element and in order.
  var i=BuiltInPartIdentityNative.Read(r,tx);if(i is null||i.Version!=11||i.CatalogId!=p.Id||i.FamilyId!=p.FamilyId||i.StandardCode!="GB/T 70.1-2008"||i.View!="standard_three_view"||i.DrawingConvention!="socket-head-screw-first-angle-three-view-v1"||!i.Dimensions.SequenceEqual(p.Dimensions))Fail("嵌入标准来源、视图约定或尺寸快照不一致");
  return audit;
  // Fail is a local function so the message can include p.Specification. It always throws, so code
  // after each call runs only when that check passed.
  void Fail(string s)=>throw new CadOperationException("builtin_feature_missing",$"GB/T 70.1 {p.Specification}实体核验失败：{s}；本次事务未提交。");
 }
}
