/*
 * Adds one numbered balloon to model space: a leader from the part point to the leader end, a tip
 * marker at the part point, and a scaled block reference at the bubble center whose sequence
 * attribute holds the number. Append checks the sequence text and both layers, then reuses a
 * matching template block or builds a new one. It appends the three entities, marks each with the
 * same ids and returns the reference's handle. PlaceNumber moves the number to a spot computed
 * from its measured width and can also be called on its own. All work runs inside the caller's
 * transaction.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using static RenvaTro.Domain.BalloonGeometry;
using Layout = RenvaTro.Domain.BalloonGeometry.Layout;
using Point = RenvaTro.Domain.BalloonGeometry.Point;

namespace RenvaTro.AutoCAD;

/// <summary>
/// Every method takes the caller's open transaction, and every object it creates is registered with
/// that transaction.
/// </summary>
internal static class BalloonEntityExecutor
{
    /// <summary>
    /// The circle template is looked up by this name, and an existing block with the name is used
    /// only if ValidateDefinition accepts it.
    /// </summary>
    public const string BlockName = "RENVATRO_BOM_BALLOON_V1";
    /// <summary>
    /// The line template is looked up by this name, and PlaceNumber also reads it to tell which
    /// kind of balloon a reference is.
    /// </summary>
    public const string LineBlockName = "RENVATRO_BOM_BALLOON_LINE_V1";
    /// <summary>
    /// Each template must have exactly one attribute with this tag, and Append finds it with
    /// Single.
    /// </summary>
    public const string SequenceTag = "SEQ";
    private const string AnnotationLayer = "7标注层";
    private const string TextLayer = "6文字层";

    public static string Append(Database database, Transaction transaction, Guid internalId, string sequence,
        string instanceId, Layout layout)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
        // The round trip rejects any text that is not the canonical decimal form: "007" parses to
        // 7, which prints as "7" and does not match, and "+5" fails the same way. Zero and
        // negatives fail the value check, and BigInteger means there is no upper limit.
        if (!BigInteger.TryParse(sequence, out var value) || value <= 0 ||
            value.ToString(CultureInfo.InvariantCulture) != sequence)
        {
            throw new CadOperationException("invalid_bom_data", "球标序号必须是规范正整数。");
        }

        // This runs before any text style, block definition or entity is created, so a missing or
        // locked layer throws before the drawing changes.
        ValidateLayers(database, transaction);
        var style = ExtendedDrawingExecutor.EnsureTextStyles(database, transaction);
        var isLineStyle = layout.Style == "line";
        // A layout style other than "line" falls back to the circle template.
        var definition = isLineStyle ? EnsureLineDefinition(database, transaction, style) : EnsureDefinition(database, transaction, style);
        var modelSpace = ModelSpace(database, transaction, OpenMode.ForWrite);
        var partPoint = Point(layout.PartPoint);
        var leaderEnd = Point(layout.LeaderEnd);
        var center = Point(layout.BubbleCenter);
        var leader = new Line(partPoint, leaderEnd);
        Configure(leader, database, AnnotationLayer);
        // The leader, tip and block all get the same internalId and instanceId and differ only in
        // the component name, so the three can be found together later.
        BalloonEntityMarkers.Mark(database, transaction, leader, internalId, instanceId, "leader");
        modelSpace.AppendEntity(leader);
        transaction.AddNewlyCreatedDBObject(leader, true);
        Entity tip;
        if (isLineStyle)
        {
            // 横线样式使用实心圆点（带宽度的闭合多段线）。
            var dotRadius = layout.DotDiameter / 4d;
            var poly = new Polyline();
            poly.AddVertexAt(0, new Point2d(partPoint.X - dotRadius, partPoint.Y), 1d, 0d, 0d);
            poly.AddVertexAt(1, new Point2d(partPoint.X + dotRadius, partPoint.Y), 1d, 0d, 0d);
            poly.Closed = true;
            tip = poly;
        }
        else
        {
            tip = new DBPoint(partPoint);
        }
        Configure(tip, database, AnnotationLayer);
        // The width is set here, after Configure has applied the database defaults to the tip.
        if (tip is Polyline dotPoly)
        {
            dotPoly.ConstantWidth = layout.DotDiameter / 2d;
        }
        BalloonEntityMarkers.Mark(database, transaction, tip, internalId, instanceId, "tip");
        modelSpace.AppendEntity(tip);
        transaction.AddNewlyCreatedDBObject(tip, true);
        var reference = new BlockReference(center, definition);
        try
        {
            // The template shapes are 10 units across (circle radius 5, line length 10), so
            // Diameter / 10 scales them to the requested size: Diameter 8 gives scale 0.8 and a
            // circle of radius 4.
            reference.ScaleFactors = new Scale3d(layout.Diameter / (isLineStyle ? 10d : 10d));
            Configure(reference, database, AnnotationLayer);
            BalloonEntityMarkers.Mark(database, transaction, reference, internalId, instanceId, "block");
            modelSpace.AppendEntity(reference);
            transaction.AddNewlyCreatedDBObject(reference, true);
            var definitionRecord = (BlockTableRecord)transaction.GetObject(definition, OpenMode.ForRead);
            // The definition was either just built with one SEQ attribute or passed validation, so
            // Single finds exactly one match here.
            var sequenceDefinition = definitionRecord.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead))
                .OfType<AttributeDefinition>().Single(item => item.Tag == SequenceTag);
            using var attribute = new AttributeReference();
            // The attribute first takes the definition's settings moved by the reference's
            // transform, then the lines below override text, layer, style and height.
            attribute.SetAttributeFromBlock(sequenceDefinition, reference.BlockTransform);
            attribute.TextString = sequence;
            attribute.Layer = TextLayer;
            attribute.TextStyleId = style;
            attribute.Height = layout.TextHeight;
            reference.AttributeCollection.AppendAttribute(attribute);
            transaction.AddNewlyCreatedDBObject(attribute, true);
            // This runs after the attribute is attached so it works from the final text, height
            // and style.
            PlaceNumber(database, transaction, reference, attribute);
            return reference.Handle.ToString();
        }
        finally
        {
            reference?.Dispose();
        }
    }
    internal static void PlaceNumber(Database database, Transaction transaction, BlockReference reference, AttributeReference attribute)
    {
        // The style is taken from the block name, so a reference to any other block is placed as a
        // circle balloon.
        var isLine = ((BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead)).Name == LineBlockName;
        var height = attribute.Height;
        // The width is measured for the real string, style and width factor, so multi-digit
        // numbers stay centered.
        var width = PlateAnnotationExecutor.TextWidth(database, transaction, attribute.TextString, height, attribute.TextStyleId, attribute.WidthFactor);
        var center = reference.Position;
        // Left/baseline alignment means Position alone fixes where the text sits, and the explicit
        // shift below does the centering.
        attribute.HorizontalMode = TextHorizontalMode.TextLeft;
        attribute.VerticalMode = TextVerticalMode.TextBase;
        // 两种球标都按文字宽度左移一半；横线球标的基线按图块缩放位于横线上方，
        // 圆形球标的基线按文字高度下移一半，使序号居中于圆内。
        var leftShift = center.X - width / 2d;
        // Example: center (100, 50), height 3.5 and width 7 give a circle balloon position of
        // (96.5, 48.25). A line balloon scaled 0.8 gets baseline 50.8, matching the template's
        // text bottom at y = +1.
        var textBaseline = isLine
            ? center.Y + 1d * reference.ScaleFactors.Y
            : center.Y - height / 2d;
        attribute.Position = new Point3d(leftShift, textBaseline, center.Z);
    }

    private static ObjectId EnsureDefinition(Database database, Transaction transaction, ObjectId style)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // A block already named BlockName is reused only after ValidateDefinition confirms it
        // matches this template, and otherwise an exception stops the run.
        if (table.Has(BlockName))
        {
            var existing = (BlockTableRecord)transaction.GetObject(table[BlockName], OpenMode.ForRead);
            ValidateDefinition(existing, transaction);
            return existing.ObjectId;
        }

        // The block table was opened for read, so it has to be upgraded before a new record can be
        // added.
        table.UpgradeOpen();
        using var definition = new BlockTableRecord { Name = BlockName };
        var id = table.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);
        using var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, 5d);
        circle.SetDatabaseDefaults(database);
        circle.Layer = AnnotationLayer;
        // Color index 256 is ByLayer, so the circle takes its color from AnnotationLayer.
        circle.ColorIndex = 256;
        definition.AppendEntity(circle);
        transaction.AddNewlyCreatedDBObject(circle, true);
        using var attribute = new AttributeDefinition();
        attribute.SetDatabaseDefaults(database);
        attribute.Tag = SequenceTag;
        attribute.Prompt = "序号";
        attribute.TextString = "1";
        attribute.Height = 5d;
        attribute.Position = Point3d.Origin;
        attribute.HorizontalMode = TextHorizontalMode.TextCenter;
        attribute.VerticalMode = TextVerticalMode.TextVerticalMid;
        attribute.AlignmentPoint = Point3d.Origin;
        attribute.Constant = false;
        attribute.Verifiable = false;
        attribute.Preset = true;
        // Position is locked inside the block, and the new attribute is annotative.
        attribute.LockPositionInBlock = true;
        attribute.TextStyleId = style;
        attribute.Layer = TextLayer;
        attribute.ColorIndex = 256;
        attribute.Annotative = AnnotativeStates.True;
        definition.AppendEntity(attribute);
        transaction.AddNewlyCreatedDBObject(attribute, true);
        return id;
    }

    private static ObjectId EnsureLineDefinition(Database database, Transaction transaction, ObjectId style)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        if (table.Has(LineBlockName))
        {
            var existing = (BlockTableRecord)transaction.GetObject(table[LineBlockName], OpenMode.ForRead);
            ValidateLineDefinition(existing, transaction);
            return existing.ObjectId;
        }

        table.UpgradeOpen();
        using var definition = new BlockTableRecord { Name = LineBlockName };
        var id = table.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);

        // 横线球标：10mm 长横线 + 居中序号（图块相对块原点）
        // 横线 y=0，文字底端 y=+1 使文本完全位于线上
        var halfHeight = 5d;
        // halfHeight sets the half-length of the line, so the line runs from x = -5 to x = +5 and
        // is 10 units long, which ValidateLineDefinition requires.
        using var line = new Line(new Point3d(-halfHeight, 0d, 0d), new Point3d(halfHeight, 0d, 0d));
        line.SetDatabaseDefaults(database);
        line.Layer = AnnotationLayer;
        line.ColorIndex = 256;
        definition.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);

        var textCenter = new Point3d(0d, 1d, 0d);
        using var attribute = new AttributeDefinition();
        attribute.SetDatabaseDefaults(database);
        attribute.Tag = SequenceTag;
        attribute.Prompt = "序号";
        attribute.TextString = "1";
        attribute.Height = 5d;
        attribute.Position = textCenter;
        attribute.HorizontalMode = TextHorizontalMode.TextCenter;
        attribute.VerticalMode = TextVerticalMode.TextBottom;
        attribute.AlignmentPoint = textCenter;
        attribute.Constant = false;
        attribute.Verifiable = false;
        attribute.Preset = true;
        attribute.LockPositionInBlock = true;
        attribute.TextStyleId = style;
        attribute.Layer = TextLayer;
        attribute.ColorIndex = 256;
        attribute.Annotative = AnnotativeStates.True;
        definition.AppendEntity(attribute);
        transaction.AddNewlyCreatedDBObject(attribute, true);
        return id;
    }

    private static void ValidateLineDefinition(BlockTableRecord definition, Transaction transaction)
    {
        // A layout, anonymous or externally referenced record with the same name is rejected
        // rather than treated as the template.
        if (definition.IsLayout || definition.IsAnonymous || definition.IsFromExternalReference)
        {
            throw new CadOperationException("balloon_template_invalid", "球标块定义名称冲突，拒绝覆盖。");
        }
        // Only the entity count, line length and line height are checked, so a line shifted along
        // x or an attribute at another position still passes.
        var objects = definition.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).ToArray();
        var lines = objects.OfType<Line>().ToArray();
        var attributes = objects.OfType<AttributeDefinition>().ToArray();
        // 1) 横线 10mm 跨度，横线与序号文字
        // 2) 序号定义恰好一个
        if (objects.Length != 2 || lines.Length != 1 || attributes.Length != 1 || attributes[0].Tag != SequenceTag
            || Math.Abs(lines[0].Length - 10d) > 1e-8 || Math.Abs((lines[0].StartPoint).Y) > 1e-8
            || Math.Abs((lines[0].EndPoint).Y) > 1e-8)
        {
            throw new CadOperationException("balloon_template_invalid", "横线球标块定义与当前版本草案不符，未修改图纸。");
        }
    }

    private static void ValidateDefinition(BlockTableRecord definition, Transaction transaction)
    {
        // The same name-conflict rule as the line template applies here.
        if (definition.IsLayout || definition.IsAnonymous || definition.IsFromExternalReference)
        {
            throw new CadOperationException("balloon_template_invalid", "球标块定义名称冲突，拒绝覆盖。");
        }
        var objects = definition.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).ToArray();
        var circles = objects.OfType<Circle>().ToArray();
        var attributes = objects.OfType<AttributeDefinition>().ToArray();
        // The check needs exactly two entities: one circle of radius 5 (tolerance 1e-8) and one
        // attribute tagged SEQ. The circle's center is not checked.
        if (objects.Length != 2 || circles.Length != 1 || attributes.Length != 1 || attributes[0].Tag != SequenceTag
            || Math.Abs(circles[0].Radius - 5d) > 1e-8)
        {
            throw new CadOperationException("balloon_template_invalid", "球标块定义与当前版本草案不符，未修改图纸。");
        }
    }

    private static void ValidateLayers(Database database, Transaction transaction)
    {
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // Both layers have to exist and be unlocked, and the first one that fails stops the loop
        // with its own error code.
        foreach (var name in new[] { AnnotationLayer, TextLayer })
        {
            if (!layers.Has(name))
            {
                throw new CadOperationException("layer_missing", "请先初始化 GB 图层。");
            }
            if (((LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForRead)).IsLocked)
            {
                throw new CadOperationException("layer_locked", $"球标图层“{name}”已锁定。");
            }
        }
    }

    private static void Configure(Entity entity, Database database, string layer)
    {
        // The defaults are applied first so the ByLayer settings below are not replaced by them.
        entity.SetDatabaseDefaults(database);
        entity.Layer = layer;
        entity.ColorIndex = 256;
        entity.LineWeight = LineWeight.ByLayer;
        entity.Linetype = "ByLayer";
    }
    /// <summary>
    /// Z is always set to 0, so every balloon point lies in the XY plane.
    /// </summary>
    private static Point3d Point(Point point) => new(point.X, point.Y, 0);

    private static BlockTableRecord ModelSpace(Database database, Transaction transaction, OpenMode mode)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // Only the model space record is opened in the requested mode, and the block table stays
        // read-only.
        return (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], mode);
    }
}

/// <summary>球标几何实体的插件所有权标记。</summary>
internal sealed record BalloonEntityMarker(Guid InternalId, string InstanceId, string Component, string Handle, ObjectId ObjectId);
