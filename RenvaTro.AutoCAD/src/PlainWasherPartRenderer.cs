/*
 * Draws one washer view into a block definition. The domain geometry supplies circles and lines,
 * and each is appended on the layer for its role. Every entity gets ByLayer style and the linetype
 * scale that the native audit later requires.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RenvaTro.AutoCAD;

/// <summary>平垫圈单一渲染器，族（含倒角差异）由稳定规格 ID 选择。</summary>
internal sealed class PlainWasherPartRenderer(string familyId) : IBuiltInPartRenderer
{
    public string FamilyId { get; } = familyId;
    public void Draw(Database db, Transaction tx, BlockTableRecord definition, Domain.BuiltInPart part, ObjectId outline, ObjectId thin, ObjectId center, bool endView = false)
    {
        if (part is not Domain.BuiltInPlainWasherPart washer) throw new CadOperationException("part_type_mismatch", "平垫圈规格类型不匹配。");
        var geometry = Domain.BuiltInPlainWashers.Geometry(washer, endView);
        // The hidden layer is ensured only when hidden geometry exists; otherwise it stays Null,
        // and nothing is added to it.
        ObjectId hidden = (geometry.HiddenCircles ?? []).Any() || (geometry.HiddenLines ?? []).Any() ? GbLayerExecutor.EnsureForStandardPart(db, tx, "4虚线层") : ObjectId.Null;
        ObjectId fill = geometry.Lines.Any(l => l.Thin) ? GbLayerExecutor.EnsureForStandardPart(db, tx, "5剖面线层") : ObjectId.Null;
        // Defaults are applied before the layer, ByLayer style and scale, so they cannot overwrite
        // them. Scales are 0.2 on the centre layer, 0.05 on the hidden layer and 1 elsewhere. The
        // using block disposes the wrapper after the transaction takes the new entity.
        void Add(Entity e, ObjectId layer) { using (e) { e.SetDatabaseDefaults(db); e.LayerId = layer; BuiltInPartExecutor.ByLayer(e, db); e.LinetypeScale = layer == center ? 0.2 : layer == hidden ? 0.05 : 1; definition.AppendEntity(e); tx.AddNewlyCreatedDBObject(e, true); } }
        foreach (var c in geometry.Circles) Add(new Circle(new(c.Center.X, c.Center.Y, 0), Vector3d.ZAxis, c.Radius), outline);
        foreach (var c in geometry.HiddenCircles ?? []) Add(new Circle(new(c.Center.X, c.Center.Y, 0), Vector3d.ZAxis, c.Radius), hidden);
        // Lines flagged Thin go to the section layer, and all others go to the outline layer.
        foreach (var l in geometry.Lines) Add(new Line(new(l.Start.X, l.Start.Y, 0), new(l.End.X, l.End.Y, 0)), l.Thin ? fill : outline);
        foreach (var l in geometry.CenterLines ?? []) Add(new Line(new(l.Start.X, l.Start.Y, 0), new(l.End.X, l.End.Y, 0)), center);
        foreach (var l in geometry.HiddenLines ?? []) Add(new Line(new(l.Start.X, l.Start.Y, 0), new(l.End.X, l.End.Y, 0)), hidden);
    }
}
