/*
 * Creates the auxiliary views of a flange that already has a drawing receipt: a label for the main
 * view, an optional direction view with its arrow on the main view, and section or detail views
 * drawn by the derived-view executor. Every new entity is tagged with one fresh association id
 * plus its view and role, and its handle is collected into a list. The handles are also grouped
 * into per-view bindings whose first entry is the main view. The association record is then
 * written with a fingerprint of the source entities, and the new entities' bounds are checked
 * against the frame's inner border and title block.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class SheetViewExecutor
{
    internal static string[] Draw(Database db, Transaction tx, SheetViewsArguments args)
    {
        // The receipt must exist and its source entities must still pass validation before
        // anything is drawn; both steps use the same canonical plan.
        var receipt = SheetDrawingExecutor.RequireReceipt(db, tx, args.FlangeReceiptId);
        SheetDetailExecutor.ValidateSource(db, tx, SheetDetails.Canonical(args.Plan), receipt);
        return Draw(db, tx, SheetDetails.Canonical(args.Plan), receipt.Handles);
    }
    internal static string[] Draw(Database db, Transaction tx, SheetDrawingArguments plan, string[] source)
    {
        // A source entity may belong to only one association, so overlap with any stored record is
        // refused.
        if (SheetViewContext.All(db, tx).Any(c => c.SourceHandles.Intersect(source).Any()))
            throw new CadOperationException("sheet_views_existing", "这个法兰已有视图关联，未重复创建。");
        // The id uses the 32-hex-digit form that Parse requires when reading the record back.
        var part = plan.Flange; var v = plan.Views!; var s = SheetViews.Scale(plan); var id = Guid.NewGuid().ToString("N");
        var handles = new List<string>(); var bindings = new List<SheetViewBinding>();
        var definitions = SheetViews.Definitions(plan);
        var principal = source.ToArray();
        var style = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        // Creates a centred name label tagged with the association id, adds its handle to the
        // returned list and returns the handle, so the caller can also bind it to a view.
        string Text(string name, CadPoint location, string view)
        {
            using var text = new DBText
            {
                TextString = name, Position = new Point3d(location.X, location.Y, 0),
                Height = v.TextHeight * s, WidthFactor = 0.75, TextStyleId = style,
                HorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter,
                VerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid
            };
            text.AlignmentPoint = new Point3d(location.X, location.Y, 0);
            var objectId = BasicGeometryExecutor.Append(db, tx, text, "6文字层");
            text.TextStyleId = style; text.ColorIndex = 256;
            // Centred text is placed by its alignment point, which takes effect once the text is
            // adjusted against the database.
            text.AdjustAlignment(db);
            SheetViewContext.Mark(db, tx, text, id, view, "name"); handles.Add(objectId.Handle.ToString()); return objectId.Handle.ToString();
        }
        // No label is drawn when the main view keeps the fixed default name; otherwise the label
        // sits 24 scaled units above the outer circle, e.g. centre y 0, outer diameter 200 and
        // scale 1 give y 124.
        var baseNames = v.MainName == "主视图" ? Array.Empty<string>() :
            new[] { Text(v.MainName, new CadPoint(part.Center.X, part.Center.Y + part.OuterDiameter / 2 + 24 * s), "main") };
        // The main binding starts with the existing source handles, which are not in the returned
        // list and so are not checked by CheckLayout.
        bindings.Add(new SheetViewBinding(definitions[0], principal.Concat(baseNames).ToArray()));
        var direction = v.Directional;
        if (direction != null)
        {
            var names = new List<string>();
            var geometry = SheetViews.DirectionGeometry(plan);
            foreach (var line in geometry.Lines)
            {
                using var entity = new Line(new Point3d(line.Start.X, line.Start.Y, 0), new Point3d(line.End.X, line.End.Y, 0));
                var objectId = BasicGeometryExecutor.Append(db, tx, entity, line.Layer);
                SheetViewContext.Mark(db, tx, entity, id, "direction", "geometry"); handles.Add(objectId.Handle.ToString()); names.Add(objectId.Handle.ToString());
            }
            names.Add(Text(geometry.Definition.Name, geometry.Label, "direction"));
            var arrows = new List<string>(); var extent = direction.AngleDegrees * Math.PI / 180;
            var direct = new Vector3d(Math.Cos(extent), Math.Sin(extent), 0);
            var normal = new Vector3d(-Math.Sin(extent), Math.Cos(extent), 0);
            // The shaft runs inward from a point 12 scaled units further out to a tip 3 units
            // outside the flange, and two head strokes run back outward from the tip. With angle
            // 0, centre (0,0), diameter 100 and scale 1 this gives tip (53,0), start (65,0) and
            // head ends (56,±1.5).
            var tip = new Point3d(part.Center.X, part.Center.Y, 0) + direct * (part.OuterDiameter / 2 + 3 * s);
            var start = tip + direct * 12 * s;
            foreach (var pair in new[] {
                (start, tip),
                (tip, tip + direct * 3 * s + normal * 1.5 * s),
                (tip, tip + direct * 3 * s - normal * 1.5 * s)
            })
            {
                using var entity = new Line(pair.Item1, pair.Item2);
                var objectId = BasicGeometryExecutor.Append(db, tx, entity, "6文字层");
                entity.ColorIndex = 256; entity.Linetype = "ByLayer";
                // Arrow strokes and their letter lie on the main view, so they are tagged "main"
                // and appended to its binding.
                SheetViewContext.Mark(db, tx, entity, id, "main", "direction-arrow"); handles.Add(objectId.Handle.ToString()); arrows.Add(objectId.Handle.ToString());
            }
            // The letter sits 5 scaled units to the side of the shaft start, at (65,5) in the
            // example above.
            arrows.Add(Text(direction.Name, new CadPoint(start.X + normal.X * 5 * s, start.Y + normal.Y * 5 * s), "main"));
            bindings[0] = bindings[0] with { Handles = bindings[0].Handles.Concat(arrows).ToArray() };
            bindings.Add(new SheetViewBinding(geometry.Definition, names.ToArray()));
        }
        if (v.Section != null || v.Detail != null)
        {
            var derived = SheetDerivedViewExecutor.Draw(db, tx, plan, id, Text);
            // Labels made through Text are already in the list, so only unseen handles are added.
            handles.AddRange(derived.Handles.Where(h => !handles.Contains(h)));
            bindings.AddRange(derived.Views);
            // Source-view symbols for section or detail views are added to the main binding.
            bindings[0] = bindings[0] with { Handles = bindings[0].Handles.Concat(derived.SourceSymbols).ToArray() };
        }
        SheetViewContext.Write(db, tx, new SheetViewRecord(id, v.Projection, part, source,
            SheetDrawingExecutor.Fingerprint(db, tx, source), bindings.ToArray()));
        CheckLayout(db, tx, plan, handles);
        return handles.ToArray();
    }
    internal static void CheckLayout(Database db, Transaction tx, SheetDrawingArguments plan, IReadOnlyList<string> handles)
    {
        // Without a frame no layout check runs.
        var frame = plan.Frame; if (frame == null) return;
        var layout = FrameTools.Layout(frame);
        // Inner border corners are in frame units, scaled and then offset by the frame origin.
        var left = frame.Origin.X + layout.InnerFirst.X * frame.Scale;
        var right = frame.Origin.X + layout.InnerOpposite.X * frame.Scale;
        var bottom = frame.Origin.Y + layout.InnerFirst.Y * frame.Scale;
        var top = frame.Origin.Y + layout.InnerOpposite.Y * frame.Scale;
        foreach (var item in handles)
        {
            // Handles are hexadecimal strings; entities without bounds are skipped.
            var entity = (Entity)tx.GetObject(db.GetObjectId(false, new Handle(Convert.ToInt64(item, 16)), 0), OpenMode.ForRead);
            if (SheetInformationExecutor.Bounds(entity) is not { } box) continue;
            var crossesFrame = box.MinPoint.X < left || box.MaxPoint.X > right ||
                box.MinPoint.Y < bottom || box.MaxPoint.Y > top;
            // The title block zone is the lower-right 180 by 56 frame units inside the border.
            // With scale 2 and a right edge at 800, any box reaching past x 440 and below bottom +
            // 112 conflicts.
            var entersTitle = frame.DraftTitle && box.MaxPoint.X > right - 180 * frame.Scale &&
                box.MinPoint.Y < bottom + 56 * frame.Scale;
            if (crossesFrame || entersTitle)
                throw new CadOperationException("sheet_layout_conflict", "视图、名称或向视符号超出图框或进入标题栏，请调整视图位置或图幅；本阶段未提交。");
        }
    }
}
