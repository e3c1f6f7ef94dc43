/*
 * Checks a straight pin block reference inserted in a drawing against its catalog part, and throws
 * on the first mismatch. It checks, in order: the reference and its block definition, then
 * placement, then millimetre units, then the layer styling of the reference and of every entity
 * still in the definition, then the layer records themselves. Next it passes the entities, as 2D
 * lines and circles, to StraightPinFeatureAudit.Check. Last, it checks the stored identity record.
 * If everything passes, it returns the geometry check result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;
using Ad = Autodesk.AutoCAD.DatabaseServices;
namespace RenvaTro.AutoCAD;
internal static class StraightPinNativeAudit{ internal static FeatureAuditResult Verify(Database db,Transaction tx,ObjectId id,BuiltInStraightPinPart p,ObjectId? createdDefinition=null,CadPoint? insertion=null) {
    // F always throws, so every F call below aborts the check at that point; the message starts
    // with the part's standard code.
    void F(string s)=>throw new CadOperationException("builtin_feature_missing",p.StandardCode+"销实体核验失败："+s+"；本次事务未提交。");
    // The type test runs before the cast on the next line, so that cast cannot fail.
    if(id.IsErased||tx.GetObject(id,OpenMode.ForRead) is not BlockReference)F("本任务块参照缺失");
    var reference=(BlockReference)tx.GetObject(id,OpenMode.ForRead);
    if(createdDefinition is {} created&&reference.BlockTableRecord!=created)F("借用了其他块定义");
    // The expected point is placed at Z 0, and a distance greater than 1e-7 counts as wrong.
    if(insertion is {} at&&reference.Position.DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(at.X,at.Y,0))>1e-7)F("插入点错误");
    if(!(reference.Position.Z==0&&reference.Rotation==0&&reference.ScaleFactors.X==1&&reference.ScaleFactors.Y==1&&reference.ScaleFactors.Z==1))F("观察方向或比例错误");
    var bt=(BlockTableRecord)tx.GetObject(reference.BlockTableRecord,OpenMode.ForRead);if(bt.Units!=UnitsValue.Millimeters)F("单位不是毫米");
    var entities=bt.Cast<ObjectId>().Where(x=>!x.IsErased).Select(x=>(Entity)tx.GetObject(x,OpenMode.ForRead)).ToArray();
    if(reference.Layer!="1轮廓实线层")F("块参照图层不正确");
    // Entities on the centre-line layer must have a linetype scale of 0.2 and all others 1.0,
    // within 1e-8; StraightPinPartRenderer assigns exactly these values.
    foreach(var e in entities.Prepend(reference)){var expected=e.Layer=="3中心线层"?.2:1.0;if(!e.Visible||e.ColorIndex!=256||e.LineWeight!=LineWeight.ByLayer||e.Linetype!="ByLayer"||Math.Abs(e.LinetypeScale-expected)>1e-8||!e.Transparency.IsByLayer||e.Layer is not ("1轮廓实线层" or "3中心线层"))F("实体图层样式不符合标准件图层约定");}
    foreach(var layer in new[]{"1轮廓实线层","3中心线层"})GbLayerExecutor.VerifyForStandardPart(db,tx,layer);
    var lines=new List<PlateObservedEdge>();var circles=new List<FeatureCircle>();
    // Lines must lie at Z 0 with zero thickness, otherwise the check fails.
    foreach(var e in entities){if(e is Ad.Line l){if(l.StartPoint.Z!=0||l.EndPoint.Z!=0||l.Thickness!=0)F("实体类型或观察平面不符合");lines.Add(new(new(l.StartPoint.X,l.StartPoint.Y),new(l.EndPoint.X,l.EndPoint.Y),l.Layer));continue;}
     // Circles must sit at Z 0, with a normal within 1e-7 of the Z axis and zero thickness; any
     // other entity type fails.
     if(e is Circle c&&c.Center.Z==0&&(c.Normal-Autodesk.AutoCAD.Geometry.Vector3d.ZAxis).Length<1e-7&&c.Thickness==0){circles.Add(new(new(c.Center.X,c.Center.Y),c.Radius,c.Layer,true));continue;}F("实体类型或观察平面不符合");}
    var result=StraightPinFeatureAudit.Check(p,lines,circles);if(!result.Success)F(result.Message);
    // The stored identity must be version 6 and match the catalog id, family, standard code, view
    // and convention, and the dimensions must be equal in the same order.
    var identity=BuiltInPartIdentityNative.Read(reference,tx);if(identity is null||identity.Version!=6||identity.CatalogId!=p.Id||identity.FamilyId!=p.FamilyId||identity.StandardCode!=p.StandardCode||identity.View!="standard_three_view"||identity.DrawingConvention!="axial-pin-three-view-v1"||!identity.Dimensions.SequenceEqual(p.Dimensions))F("标准来源或尺寸快照不一致");
    return result; } }
