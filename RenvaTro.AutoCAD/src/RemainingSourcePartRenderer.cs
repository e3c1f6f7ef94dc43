/*
 * Appends a catalogued fastener's source geometry to a block definition as 2D entities at Z = 0.
 * Outlines, circles and arcs go on the outline layer and centre lines on the center layer, which
 * gets linetype scale 0.2, the value RemainingSourcePartNativeAudit requires.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>
/// Draws catalogue standard parts in three views from their source geometry.
/// </summary>
internal sealed class RemainingSourcePartRenderer : IBuiltInPartRenderer
{
    private readonly string familyId;
    public RemainingSourcePartRenderer(string familyId){this.familyId=familyId;}
    public string FamilyId=>familyId;
    public void Draw(Database db,Transaction tx,BlockTableRecord definition,BuiltInPart part,
        ObjectId outline,ObjectId thin,ObjectId center,bool endView=false)
    {
        // Styling goes through BuiltInPartExecutor.ByLayer after the layer is set, and each entity
        // is disposed once appended and registered with the transaction.
        void Add(Entity n,ObjectId layer){using(n){n.SetDatabaseDefaults(db);n.LayerId=layer;
            BuiltInPartExecutor.ByLayer(n,db);n.LinetypeScale=layer==center?.2:1;
            definition.AppendEntity(n);tx.AddNewlyCreatedDBObject(n,true);}}
        // End views and non-catalogue parts are rejected.
        if(endView||part is not BuiltInRemainingSourcePart source)
            throw new CadOperationException("part_type_mismatch","该标准件只支持目录中的三视图参数规格。");
        ExampleGeometry g=BuiltInRemainingSourceParts.Geometry(source);
        foreach(var s in g.Lines)
            Add(new Line(new(s.Start.X,s.Start.Y,0),new(s.End.X,s.End.Y,0)),outline);
        foreach(var c in g.Circles)
            Add(new Circle(new(c.Center.X,c.Center.Y,0),Vector3d.ZAxis,c.Radius),outline);
        // Arcs and centre lines may be null and are then skipped.
        foreach(var a in g.Arcs??[])
            Add(new Arc(new(a.Center.X,a.Center.Y,0),Vector3d.ZAxis,a.Radius,a.StartAngle,a.EndAngle),outline);
        foreach(var s in g.CenterLines??[])
            Add(new Line(new(s.Start.X,s.Start.Y,0),new(s.End.X,s.End.Y,0)),center);
    }
}
