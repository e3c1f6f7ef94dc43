/*
 * Draws a socket head screw's three views into a block definition from
 * BuiltInSocketHeadScrews.Geometry. Lines and circles go on the outline layer, hidden lines on the
 * thin layer and centre lines on the centre layer.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>生成 GB/T 70.1 内六角圆柱头螺钉的第一角三视图。</summary>
internal sealed class SocketHeadScrewPartRenderer:IBuiltInPartRenderer{public string FamilyId=>"socket-head-cap-screw-gb70-1";
 public void Draw(Database db,Transaction tx,BlockTableRecord definition,BuiltInPart part,ObjectId outline,ObjectId thin,ObjectId center,bool endView=false)
 {if(endView||part is not BuiltInSocketHeadScrewPart p)throw new CadOperationException("part_type_mismatch","内六角圆柱头螺钉只支持目录规格和第一角三视图。");ExampleGeometry g=BuiltInSocketHeadScrews.Geometry(p);
  foreach(var s in g.Lines)Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),outline,1);foreach(var c in g.Circles)Add(new Circle(new Point3d(c.Center.X,c.Center.Y,0),Vector3d.ZAxis,c.Radius),outline,1);
  // Centre lines get linetype scale 0.2 and every other entity gets 1, the values
  // SocketHeadScrewNativeAudit expects.
  foreach(var s in g.HiddenLines??Array.Empty<ExampleSegment>())Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),thin,1);foreach(var s in g.CenterLines??Array.Empty<ExampleSegment>())Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),center,0.2);
  // Defaults are applied first, so the layer, ByLayer styling and scale set after them are the
  // values kept. The wrapper is disposed once the definition and the transaction hold the entity.
  void Add(Entity e,ObjectId layer,double scale=1){using(e){e.SetDatabaseDefaults(db);e.LayerId=layer;BuiltInPartExecutor.ByLayer(e,db);e.LinetypeScale=scale;definition.AppendEntity(e);tx.AddNewlyCreatedDBObject(e,true);}}}
}
