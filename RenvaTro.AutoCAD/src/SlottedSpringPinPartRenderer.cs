/*
 * Fills a block definition with a spring pin's three-view geometry from
 * BuiltInSlottedSpringPins.Geometry. Outline lines and arcs, centre lines and hidden lines each go
 * on their own layer, with exactly the styling that SlottedSpringPinNativeAudit later checks.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>生成 GB/T 879.1 弹性销的三视图。</summary>
internal sealed class SlottedSpringPinPartRenderer:IBuiltInPartRenderer{public string FamilyId=>"spring-pin-gb879-1";
 public void Draw(Database db,Transaction tx,BlockTableRecord definition,BuiltInPart part,ObjectId outline,ObjectId thin,ObjectId center,bool endView=false){
  if(endView||part is not BuiltInSlottedSpringPinPart p)throw new CadOperationException("part_type_mismatch","弹性销只支持源目录标准三视图。");
  ExampleGeometry g=BuiltInSlottedSpringPins.Geometry(p);
  // The hidden layer is not among the layer ids passed in, so it is ensured here before any hidden
  // line is added.
  var hidden=GbLayerExecutor.EnsureForStandardPart(db,tx,"4虚线层");
  // Each entity takes database defaults first, so the layer, ByLayer styling and linetype scale
  // set afterwards are the values kept. The scale is 0.2 on the centre layer, 0.05 on the hidden
  // layer and 1 otherwise.
  void Add(Entity m,ObjectId layer){using(m){m.SetDatabaseDefaults(db);m.LayerId=layer;BuiltInPartExecutor.ByLayer(m,db);m.LinetypeScale=layer==center?0.2:layer==hidden?0.05:1;definition.AppendEntity(m);tx.AddNewlyCreatedDBObject(m,true);}}
  foreach(var s in g.Lines)Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),outline);
  // Arcs lie in the XY plane with a +Z normal, which the audit requires.
  foreach(var a in g.Arcs??Array.Empty<ExampleArc>())Add(new Arc(new Point3d(a.Center.X,a.Center.Y,0),Vector3d.ZAxis,a.Radius,a.StartAngle,a.EndAngle),outline);
  foreach(var s in g.CenterLines??Array.Empty<ExampleSegment>())Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),center);
  foreach(var s in g.HiddenLines??Array.Empty<ExampleSegment>())Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),hidden);
}}
