/*
 * Draws a catalog straight pin into a block definition. Lines and circles go on the outline layer
 * and centre lines on the centre-line layer, each styled ByLayer with linetype scale 0.2 on the
 * centre-line layer, which StraightPinNativeAudit later requires.
 */
using Autodesk.AutoCAD.DatabaseServices;using Autodesk.AutoCAD.Geometry;using RenvaTro.Domain;
namespace RenvaTro.AutoCAD;
internal sealed class StraightPinPartRenderer(string familyId):IBuiltInPartRenderer{ public string FamilyId{get;}=familyId;
 public void Draw(Database db,Transaction tx,BlockTableRecord definition,BuiltInPart part,ObjectId outline,ObjectId thin,ObjectId center,bool endView=false){
  // The using disposes the wrapper only after the entity has been appended and registered with the
  // transaction.
  void Add(Entity l,ObjectId layer){using Entity owned=l;l.SetDatabaseDefaults(db);l.LayerId=layer;BuiltInPartExecutor.ByLayer(l,db);l.LinetypeScale=layer==center?.2:1;definition.AppendEntity(l);tx.AddNewlyCreatedDBObject(l,true);}
  // End-view requests and non-pin parts are rejected before anything is drawn.
  if(endView||part is not BuiltInStraightPinPart p)throw new CadOperationException("part_type_mismatch","销只支持目录中的标准三视图规格。");
  var g=BuiltInStraightPins.Geometry(p);
  foreach(var s in g.Lines)Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),outline);
  foreach(var c in g.Circles)Add(new Circle(new Point3d(c.Center.X,c.Center.Y,0),Vector3d.ZAxis,c.Radius),outline);
  // A null CenterLines draws no centre lines.
  foreach(var s in g.CenterLines??[])Add(new Line(new Point3d(s.Start.X,s.Start.Y,0),new Point3d(s.End.X,s.End.Y,0)),center);
 }}
