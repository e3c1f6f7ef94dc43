/*
 * Writes and checks the draft title block of a product frame. Append puts the title entities of
 * DraftTitleGeometry into the frame definition after the frame's own entities: lines, circles,
 * labels, then one attribute definition per slot. ValidateDefinition re-checks exactly that
 * sequence. CreateAttributes gives a new insert its attribute references from the title values,
 * Refresh rewrites the derived ones (the drawing-number display and SCALE), and ValidateFit
 * refuses any value whose text runs out of its cell. Values reads the user-editable values back
 * through TitleAttributeAccess. Everything runs in the caller's transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>草案标题栏的块内实体与属性（待审核，非 GB 审定）。</summary>
internal static class DraftTitleNative
{
    private static Point3d P(CadPoint point) => new(point.X, point.Y, 0);
    private static bool Near(Point3d a, CadPoint p) => a.DistanceTo(P(p)) < 1e-8;

    /// <summary>
    /// Tag to text of the fields a user fills in. SCALE and the drawing-number display are
    /// derived, so they are left out; TitleBlockData.Apply and Read refuse them as input.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Values(BlockReference reference, Transaction tx) =>
        TitleAttributeAccess.Read(reference, tx)
            .Where(pair => pair.Key != "SCALE" && pair.Key != DraftTitleGeometry.DisplayTag)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>Appends the title entities of the current revision to the frame definition.</summary>
    internal static void Append(Database db, Transaction tx, BlockTableRecord block, FrameOptions options)
    {
        var layout = DraftTitleGeometry.Layout(options);
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        var style = ((TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead))["GB-汉字"];
        void Add(Entity entity, string layer, CadPoint anchor = default, double height = 0)
        {
            using (entity)
            {
                if (!layers.Has(layer) || ((LayerTableRecord)tx.GetObject(layers[layer], OpenMode.ForRead)).IsLocked)
                    throw new CadOperationException("layer_locked", "标题栏所需图层缺失或锁定。");
                entity.SetDatabaseDefaults(db); entity.LayerId = layers[layer];
                entity.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
                entity.LineWeight = LineWeight.ByLayer; entity.Linetype = "ByLayer"; entity.LinetypeScale = 1;
                if (entity is DBText text)
                {
                    // Set after the defaults, which reset a text's style and height.
                    text.TextStyleId = style; text.Height = height; text.Normal = Vector3d.ZAxis; text.WidthFactor = 0.7;
                    text.HorizontalMode = TextHorizontalMode.TextCenter; text.VerticalMode = TextVerticalMode.TextVerticalMid;
                    text.Position = P(anchor); text.AlignmentPoint = P(anchor);
                }
                block.AppendEntity(entity); tx.AddNewlyCreatedDBObject(entity, true);
                if (entity is DBText placed) Align(db, placed);
            }
        }
        foreach (var line in layout.Lines) Add(new Line(P(line.Start), P(line.End)), line.Layer);
        foreach (var circle in layout.Circles) Add(new Circle(P(circle.Center), Vector3d.ZAxis, circle.Radius), circle.Layer);
        foreach (var label in layout.Labels)
            Add(new DBText { TextString = label.Text }, "6文字层", label.Position, 3.5);
        foreach (var slot in layout.Slots)
            Add(new AttributeDefinition(P(slot.Position), "", slot.Tag, slot.Label, style)
            { Rotation = slot.Rotation, Invisible = slot.Hidden }, "6文字层", slot.Position, slot.Height);
    }

    /// <summary>
    /// ids are the definition's entities after the frame's own ones; they must be the title
    /// entities of the given revision, in Append's order, or the definition is not reused.
    /// </summary>
    internal static void ValidateDefinition(Database db, Transaction tx, ObjectId[] ids, FrameOptions options, int revision)
    {
        void Check(bool condition)
        {
            if (!condition) throw new CadOperationException("frame_definition_conflict", "同名图框定义缺少本产品标记或几何已改变，未覆盖。");
        }
        var layout = DraftTitleGeometry.Layout(options, revision);
        Check(ids.Length == layout.Lines.Length + layout.Circles.Length + layout.Labels.Length + layout.Slots.Length);
        var index = 0;
        Entity Next(string layer)
        {
            var entity = tx.GetObject(ids[index++], OpenMode.ForRead) as Entity;
            Check(entity is not null && entity.Layer == layer && entity.Linetype == "ByLayer"
                && entity.Color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByLayer);
            return entity!;
        }
        foreach (var line in layout.Lines)
            Check(Next(line.Layer) is Line l && Near(l.StartPoint, line.Start) && Near(l.EndPoint, line.End));
        foreach (var circle in layout.Circles)
            Check(Next(circle.Layer) is Circle c && Near(c.Center, circle.Center) && Math.Abs(c.Radius - circle.Radius) < 1e-8);
        foreach (var label in layout.Labels)
            Check(Next("6文字层") is DBText t and not AttributeDefinition && t.TextString == label.Text && Near(t.AlignmentPoint, label.Position));
        foreach (var slot in layout.Slots)
            Check(Next("6文字层") is AttributeDefinition a && a.Tag == slot.Tag && Near(a.AlignmentPoint, slot.Position)
                && a.Height == slot.Height && a.Invisible == slot.Hidden && !a.Constant && !a.IsMTextAttributeDefinition);
    }

    /// <summary>
    /// One attribute reference per attribute definition of the insert's block. values are the
    /// user fields (null gives all empty); SCALE comes from the options and the display copies
    /// DWG_CODE.
    /// </summary>
    internal static void CreateAttributes(Database db, Transaction tx, BlockReference reference, FrameOptions options, IReadOnlyDictionary<string, string>? values)
    {
        var texts = TitleBlockData.Read(values ?? TitleBlockData.Empty(), options.Scale, true);
        var definition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        foreach (var field in definition.Cast<ObjectId>().Select(id => tx.GetObject(id, OpenMode.ForRead)).OfType<AttributeDefinition>())
        {
            using var attribute = new AttributeReference();
            attribute.SetAttributeFromBlock(field, reference.BlockTransform);
            attribute.TextString = texts.GetValueOrDefault(field.Tag == DraftTitleGeometry.DisplayTag ? "DWG_CODE" : field.Tag, "");
            reference.AttributeCollection.AppendAttribute(attribute);
            tx.AddNewlyCreatedDBObject(attribute, true);
            Align(db, attribute);
        }
    }

    /// <summary>Rewrites only the derived attributes whose text is out of date.</summary>
    internal static void Refresh(Database db, Transaction tx, BlockReference reference, FrameOptions options)
    {
        var expected = TitleBlockData.Read(Values(reference, tx), options.Scale, true);
        foreach (ObjectId id in reference.AttributeCollection)
        {
            var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
            var text = attribute.Tag == DraftTitleGeometry.DisplayTag ? expected["DWG_CODE"]
                : attribute.Tag == "SCALE" ? expected["SCALE"] : null;
            if (text is null || attribute.TextString == text) continue;
            attribute.UpgradeOpen();
            attribute.TextString = text;
            Align(db, attribute);
        }
    }

    /// <summary>
    /// Each visible, filled attribute must stay between the vertical lines of its cell, the
    /// nearest title or frame lines left and right of its alignment point. Measured in block
    /// units, so the frame scale does not matter.
    /// </summary>
    internal static void ValidateFit(BlockReference reference, Transaction tx)
    {
        var definition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        var walls = new List<(double X, double Low, double High)>();
        foreach (var entity in definition.Cast<ObjectId>().Select(id => tx.GetObject(id, OpenMode.ForRead)))
        {
            if (entity is Line line && Math.Abs(line.StartPoint.X - line.EndPoint.X) < 1e-8)
                walls.Add((line.StartPoint.X, Math.Min(line.StartPoint.Y, line.EndPoint.Y), Math.Max(line.StartPoint.Y, line.EndPoint.Y)));
            else if (entity is Polyline outline)
                for (var i = 0; i < outline.NumberOfVertices; i++)
                {
                    Point2d a = outline.GetPoint2dAt(i), b = outline.GetPoint2dAt((i + 1) % outline.NumberOfVertices);
                    if (Math.Abs(a.X - b.X) < 1e-8) walls.Add((a.X, Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y)));
                }
        }
        var toBlock = reference.BlockTransform.Inverse();
        foreach (ObjectId id in reference.AttributeCollection)
        {
            var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
            if (attribute.Invisible || string.IsNullOrEmpty(attribute.TextString)) continue;
            var at = attribute.AlignmentPoint.TransformBy(toBlock);
            var extents = attribute.GeometricExtents;
            extents.TransformBy(toBlock);
            var across = walls.Where(w => w.Low <= at.Y && at.Y <= w.High).ToList();
            var left = across.Where(w => w.X < at.X).Select(w => w.X).DefaultIfEmpty(double.NegativeInfinity).Max();
            var right = across.Where(w => w.X > at.X).Select(w => w.X).DefaultIfEmpty(double.PositiveInfinity).Min();
            if (extents.MinPoint.X < left - 1e-6 || extents.MaxPoint.X > right + 1e-6)
                throw new CadOperationException("title_text_overflow", $"标题栏字段“{attribute.Tag}”超出格子宽度，未修改。");
        }
    }

    /// <summary>AdjustAlignment works against the working database, so it is switched for the call.</summary>
    private static void Align(Database db, DBText text)
    {
        var previous = HostApplicationServices.WorkingDatabase;
        try { HostApplicationServices.WorkingDatabase = db; text.AdjustAlignment(db); }
        finally { HostApplicationServices.WorkingDatabase = previous; }
    }
}
