/*
 * Places surface-roughness symbols on a plate drawing and tags each one with extended data so the
 * symbols can be found again later. Add first builds a list of boxes to keep clear of: the frame
 * area, the plate outline, boxes already in use, the title and table boxes, and later every symbol
 * it has placed. It puts the general mark in the top-right corner of the region, then places one
 * leader per edge entry, then hands the grown avoid list on to the geometric annotations.
 * CreateLeader and CreateGeneral build shared block definitions through EnsureDefinition and write
 * the same six-field XData record that Mark writes and that Instance and Identity read back.
 */
namespace RenvaTro.AutoCAD;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;
using EntityException = Autodesk.AutoCAD.Runtime.Exception;

internal static class PlateAnnotationExecutor
{
    internal const string App = "RENVATRO_ANNOT";
    internal const string RightBlock = "RENVATRO_ROUGHNESS_LEADER_R_V2";
    internal const string LeftBlock = "RENVATRO_ROUGHNESS_LEADER_L_V2";
    internal const string GeneralBlock = "RENVATRO_ROUGHNESS_GENERAL_V1";
    internal const string Tag = "RA";

    /// <summary>
    /// Returns the handle strings of the created entities and the boxes they occupy, and appends a
    /// note to notes wherever space was tight. It returns two empty arrays when there is no frame
    /// or when there is nothing to annotate: no roughness, no edge roughness, no datums and no
    /// geometric entries.
    /// </summary>
    internal static (string[] Handles, LayoutBox[] Boxes) Add(Database db, Transaction tx,
        PlateDrawingArguments p, PlateLayout layout, IEnumerable<LayoutBox> occupied, List<string> notes)
    {
        var f = layout.Frame;
        if (f is null || (p.Roughness is null && (p.EdgeRoughness?.Length ?? 0) == 0
                          && (p.Datums?.Length ?? 0) == 0 && (p.Geometric?.Length ?? 0) == 0))
            return ([], []);
        var s = layout.Scale; var area = CompositeLayout.For(f);
        var handles = new List<string>(); var boxes = new List<LayoutBox>();
        var avoid = new List<LayoutBox>(area.Avoid)
        {
            new(layout.Bounds.Left, layout.Bounds.Bottom, layout.Bounds.Right, layout.Bounds.Top)
        };
        avoid.AddRange(occupied);
        if (layout.TechnicalBox is { } technical) avoid.Add(technical);
        if (layout.TableBox is { } frameTable) avoid.Add(frameTable);
        // Boxes around the dimension texts. Linear notes get ±6s by ±3s and round notes ±12s by
        // ±3s; with s = 2, a linear note at (100,50) gives (88,44)–(112,56). These are passed on
        // as boxes that leaders should not cross, not as obstacles.
        var drawing = layout.LinearNotes.Select(n => new LayoutBox(n.Position.X - 6 * s, n.Position.Y - 3 * s,
            n.Position.X + 6 * s, n.Position.Y + 3 * s))
            .Concat(layout.RoundNotes.Select(n => new LayoutBox(n.Position.X - 12 * s, n.Position.Y - 3 * s,
            n.Position.X + 12 * s, n.Position.Y + 3 * s))).ToArray();
        var general = PlateDrawingTools.GeneralRoughness(p, f);
        if (general is not null)
        {
            // A clash does not stop placement: the general mark is still drawn at the region
            // corner, and only a note is added.
            if (avoid.Any(general.Box.Overlaps) || !area.Region.Contains(general.Box))
                notes.Add("右上角“其余”粗糙度与其它内容挨得较近，可按需挪动。");
            var r = area.Region;
            handles.Add(CreateGeneral(db, tx, new(r.Right - 2 * s, r.Top - 2 * s), p.Roughness!, s).Handle.ToString());
            boxes.Add(general.Box);
            avoid.Add(general.Box);
        }
        foreach (var item in p.EdgeRoughness ?? [])
        {
            var value = RoughnessSymbol.Normalize(item.Value)!;
            var (mid, normal) = PlateDrawingTools.EdgeAnchor(p, item.Side)!.Value;
            double len = PlateDrawingTools.EdgeLength(p, item.Side);
            // Each placed box is added to avoid, so every later edge symbol and the geometric
            // annotations steer around the symbols placed before them.
            var place = Place(new(layout.TopOrigin.X + mid.X, layout.TopOrigin.Y + mid.Y), normal, len, s,
                area.Region, avoid, drawing);
            if (place is null)
            {
                // Fallback with the Anywhere region and no obstacles or crossing limits, so the
                // symbol ends up beside the edge even when it overlaps other content; a note
                // records this.
                place = SymbolPlacement.Place(new(layout.TopOrigin.X + mid.X, layout.TopOrigin.Y + mid.Y), normal,
                    len, s, RevolveDrawingTools.Anywhere, [], [], null);
                notes.Add($"{SideName(item.Side)}的粗糙度附近空间较紧，已放在边旁，可按需挪动。");
            }
            boxes.Add(place!.Value.Box); avoid.Add(place.Value.Box);
            handles.Add(CreateLeader(db, tx, place.Value.Anchor, place.Value.Knee,
                SymbolPlacement.Direction(place.Value.Anchor, place.Value.Knee, normal), value, s,
                $"roughness-{item.Side}").Handle.ToString());
        }
        // Runs after the roughness symbols so that it sees their boxes in avoid.
        GeometricAnnotationExecutor.AddToPlate(db, tx, p, layout, area, avoid, drawing, occupied,
            handles, boxes, notes);
        return ([.. handles], [.. boxes]);
    }
    /// <summary>
    /// Turns a side key into the label used in notes; an unknown key is used as it stands.
    /// </summary>
    private static string SideName(string side) => side switch { "bottom" => "下边", "top" => "上边",
        "left" => "左边", "right" => "右边", _ => side };

    /// <summary>
    /// Writes the XData record read by Instance (field 3) and Identity (fields 1 and 2): app name,
    /// kind, value, instance id, "symbol" and 0.0. When instance is null, a new 32-hex-digit GUID
    /// is used. Passing the same instance to several entities gives them one shared id.
    /// </summary>
    internal static void Mark(Database db, Transaction tx, Entity e, string kind, string value,
        string? instance = null)
    {
        EnsureApp(db, tx);
        using var data = new ResultBuffer(
            new TypedValue(1001, App), new TypedValue((int)DxfCode.ExtendedAsciiString, kind),
            new TypedValue((int)DxfCode.ExtendedAsciiString, value),
            new TypedValue((int)DxfCode.ExtendedAsciiString, instance ?? Guid.NewGuid().ToString("N")),
            new TypedValue((int)DxfCode.ExtendedAsciiString, "symbol"),
            new TypedValue((int)DxfCode.ExtendedReal, 0.0));
        e.XData = data;
    }

    /// <summary>
    /// Returns null when the entity has no record for App or fewer than four fields.
    /// </summary>
    internal static string? Instance(Entity e)
    {
        using var data = e.GetXDataForApplication(App);
        var a = data?.AsArray();
        return a is { Length: >= 4 } && a[3].Value is string value ? value : null;
    }

    internal static (string Kind, string Value)? Identity(Entity e)
    {
        using var data = e.GetXDataForApplication(App);
        var a = data?.AsArray();
        return a is { Length: >= 3 } && a[1].Value is string kind && a[2].Value is string value
            ? (kind, value) : null;
    }
    /// <summary>
    /// Drops CAD points onto the z = 0 plane.
    /// </summary>
    private static Point3d P(CadPoint p) => new(p.X, p.Y, 0);
    internal static int Direction(CadPoint normal) => SymbolPlacement.Direction(normal);

    internal static (CadPoint Anchor, CadPoint Knee, LayoutBox Box)? Place(CadPoint mid, CadPoint normal,
        double length, double s, LayoutBox region, IReadOnlyCollection<LayoutBox> obstacles,
        IReadOnlyCollection<LayoutBox> avoidCrossing)
        => SymbolPlacement.Place(mid, normal, length, s, region, obstacles, avoidCrossing);

    /// <summary>
    /// Builds a multileader whose straight line runs from anchor, where the arrowhead sits, to
    /// knee, where the symbol block is inserted. The sign of direction chooses the right- or
    /// left-facing definition. Because the block name includes BlockKey of the normalized value,
    /// each value and side pair gets its own definition, which is then reused.
    /// </summary>
    internal static ObjectId CreateLeader(Database db, Transaction tx, CadPoint anchor, CadPoint knee,
        int direction, string value, double s, string kind)
    {
        var v = RoughnessSymbol.Normalize(value) ?? throw new CadOperationException(
            "invalid_roughness", "粗糙度写成 Ra 3.2 或 Rz 12.5。");
        EnsureApp(db, tx);
        var font = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        var def = EnsureDefinition(db, tx, (direction > 0 ? RightBlock : LeftBlock) + "_" + BlockKey(v),
            direction > 0 ? 1 : -1, font, false, v);
        var model = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var leader = new MLeader(); leader.SetDatabaseDefaults(db);
        leader.ContentType = ContentType.BlockContent; leader.BlockContentId = def;
        leader.BlockConnectionType = BlockConnectionType.InsertionPoint;
        leader.BlockPosition = P(knee); leader.BlockScale = new Scale3d(s);
        leader.LeaderLineType = LeaderType.StraightLeader; leader.EnableLanding = false;
        // One leader cluster with one line, with landing and dogleg turned off, so the line ends
        // exactly at the block insertion point.
        leader.EnableDogleg = false; leader.ArrowSize = 3 * s; int root = leader.AddLeader();
        int line = leader.AddLeaderLine(root); leader.AddFirstVertex(line, P(anchor)); leader.AddLastVertex(line, P(knee));
        // Colour 256 is ByLayer, so the leader takes its colour from the layer.
        leader.Layer = "7标注层"; leader.ColorIndex = 256; leader.Linetype = "ByLayer";
        var id = model.AppendEntity(leader); tx.AddNewlyCreatedDBObject(leader, true);
        using var data = new ResultBuffer(new TypedValue(1001, App),
            new TypedValue((int)DxfCode.ExtendedAsciiString, kind),
            new TypedValue((int)DxfCode.ExtendedAsciiString, v),
            new TypedValue((int)DxfCode.ExtendedAsciiString, Guid.NewGuid().ToString("N")),
            new TypedValue((int)DxfCode.ExtendedAsciiString, "symbol"),
            new TypedValue((int)DxfCode.ExtendedReal, 0.0));
        leader.XData = data;
        var definition = (BlockTableRecord)tx.GetObject(def, OpenMode.ForRead);
        // Attribute values for block content must be given in world coordinates. This matrix moves
        // by knee and scales by s, which matches BlockPosition and BlockScale, and there is no
        // rotation.
        var alignment = Matrix3d.Displacement(P(knee).GetAsVector()) * Matrix3d.Scaling(s, Point3d.Origin);
        foreach (var item in definition.Cast<ObjectId>().Select(x => tx.GetObject(x, OpenMode.ForRead))
            .OfType<AttributeDefinition>())
        {
            // The reference only carries values into SetBlockAttribute and is not added to the
            // database, so it is disposed right away.
            using var reference = new AttributeReference();
            reference.SetAttributeFromBlock(item, alignment);
            reference.Position = item.Position.TransformBy(alignment);
            reference.TextString = v;
            leader.SetBlockAttribute(item.ObjectId, reference);
        }
        return id;
    }

    /// <summary>
    /// Inserts the shared general-roughness block at topRight, scaled by s, and fills its RA
    /// attribute with the normalized value.
    /// </summary>
    internal static ObjectId CreateGeneral(Database db, Transaction tx, CadPoint topRight, string value, double s)
    {
        var v = RoughnessSymbol.Normalize(value) ?? throw new CadOperationException(
            "invalid_roughness", "粗糙度写成 Ra 3.2 或 Rz 12.5。");
        EnsureApp(db, tx);
        var font = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        var def = EnsureDefinition(db, tx, GeneralBlock, 0, font, true);
        var model = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var reference = new BlockReference(P(topRight), def) { ScaleFactors = new Scale3d(s) };
        reference.SetDatabaseDefaults(db); reference.Layer = "7标注层"; reference.ColorIndex = 256;
        var id = model.AppendEntity(reference); tx.AddNewlyCreatedDBObject(reference, true);
        using var data = new ResultBuffer(new TypedValue(1001, App),
            new TypedValue((int)DxfCode.ExtendedAsciiString, "roughness-general"),
            new TypedValue((int)DxfCode.ExtendedAsciiString, v),
            new TypedValue((int)DxfCode.ExtendedAsciiString, Guid.NewGuid().ToString("N")),
            new TypedValue((int)DxfCode.ExtendedAsciiString, "symbol"),
            new TypedValue((int)DxfCode.ExtendedReal, 0.0));
        reference.XData = data;
        var definition = (BlockTableRecord)tx.GetObject(def, OpenMode.ForRead);
        // Single throws unless the definition holds exactly one RA attribute. The general
        // definition is built from the sample text "Ra 12.5", which EnsureDefinition turns into
        // that attribute.
        var source = definition.Cast<ObjectId>().Select(x => tx.GetObject(x, OpenMode.ForRead))
            .OfType<AttributeDefinition>().Single(a => a.Tag == Tag);
        var attribute = new AttributeReference();
        try
        {
            // Positions the attribute through the reference's transform. AdjustAlignment runs only
            // after the attribute is appended and added to the transaction.
            attribute.SetAttributeFromBlock(source, reference.BlockTransform);
            attribute.TextString = v; attribute.Layer = "6文字层";
            reference.AttributeCollection.AppendAttribute(attribute);
            tx.AddNewlyCreatedDBObject(attribute, true);
            attribute.AdjustAlignment(db);
        }
        finally { attribute.Dispose(); }
        return id;
    }

    internal static bool Crosses(LayoutBox box, CadPoint a, CadPoint b) => SymbolPlacement.Crosses(box, a, b);

    /// <summary>
    /// Returns an existing block of that name unchanged, so whichever call creates it first fixes
    /// its geometry; for the general block, direction and value are ignored. Only a text equal to
    /// "Ra 12.5" becomes the RA attribute definition, and every other text becomes fixed DBText.
    /// </summary>
    private static ObjectId EnsureDefinition(Database db, Transaction tx, string name, int direction,
        ObjectId style, bool general, string? value = null)
    {
        var table = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (table.Has(name)) return table[name];
        SymbolGeometry geometry;
        if (general) geometry = RoughnessSymbol.General(new(0, 0), "Ra 12.5", 1);
        else
        {
            string text = value ?? "Ra 12.5";
            double width = TextWidth(db, tx, text, 3.5, style);
            var upright = RoughnessSymbol.Upright(new(0, 0), text, 1, true, width);
            // Worked example: a symbol box 10 wide gives symbolWidth 12. Facing right, the symbol
            // starts at x = 3.5 and the base line runs from 0 to 12. Facing left, it starts at
            // −8.5 and the line runs from 0 to −12, so the insertion point is always at the line's
            // start.
            double symbolWidth = upright.Box.Right - upright.Box.Left + 2;
            const double leaderStart = 3.5;
            var translated = RoughnessSymbol.Upright(
                direction > 0 ? new(leaderStart, 0) : new(-symbolWidth + leaderStart, 0),
                text, 1, true, width);
            geometry = translated with { Lines = [.. translated.Lines,
                new FrameLine(new(0, 0), new(direction > 0 ? symbolWidth : -symbolWidth, 0), "7标注层")] };
        }
        table.UpgradeOpen();
        var record = new BlockTableRecord { Name = name, Units = UnitsValue.Millimeters };
        var id = table.Add(record); tx.AddNewlyCreatedDBObject(record, true);
        foreach (var line in geometry.Lines)
        {
            var entity = new Line(P(line.Start), P(line.End));
            // Layer 0 and colour 0 (ByBlock) let each inserted copy take the layer and colour of
            // its reference.
            entity.SetDatabaseDefaults(db); entity.Layer = "0"; entity.ColorIndex = 0;
            record.AppendEntity(entity); tx.AddNewlyCreatedDBObject(entity, true);
        }
        foreach (var text in geometry.Texts)
        {
            if (text.Text == "Ra 12.5")
            {
                var attribute = new AttributeDefinition(P(text.Position), "", Tag, "粗糙度", style)
                {
                    Height = text.Height, WidthFactor = .7, LockPositionInBlock = true
                };
                attribute.SetDatabaseDefaults(db); attribute.Layer = "0"; attribute.ColorIndex = 0;
                record.AppendEntity(attribute); tx.AddNewlyCreatedDBObject(attribute, true);
            }
            else
            {
                var dbText = new DBText { Position = P(text.Position), Height = text.Height, TextString = text.Text,
                    TextStyleId = style, WidthFactor = .7 };
                dbText.SetDatabaseDefaults(db); dbText.Layer = "0"; dbText.ColorIndex = 0;
                record.AppendEntity(dbText); tx.AddNewlyCreatedDBObject(dbText, true);
            }
        }
        return id;
    }
    /// <summary>
    /// Builds a block-name suffix from the value. Worked example: "Ra 3.2" becomes "RA 3.2", then
    /// "RA3.2" once spaces and other characters are dropped, then "RA3_2".
    /// </summary>
    private static string BlockKey(string value) =>
        new(value.ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '.')
            .Select(c => c == '.' ? '_' : c).ToArray());

    /// <summary>
    /// Measures the rendered text width by adding a temporary DBText to model space and reading its
    /// extents; the text is always erased in finally. If reading the extents throws an AutoCAD
    /// exception, the width comes from RoughnessSymbol.EstimateWidth instead.
    /// </summary>
    internal static double TextWidth(Database db, Transaction tx, string text, double height, ObjectId style, double widthFactor = .7)
    {
        var model = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var measure = new DBText(); measure.SetDatabaseDefaults(db);
        measure.TextStyleId = style; measure.Height = height; measure.WidthFactor = widthFactor; measure.TextString = text;
        model.AppendEntity(measure); tx.AddNewlyCreatedDBObject(measure, true);
        try
        {
            var extents = measure.GeometricExtents;
            return Math.Max(0, extents.MaxPoint.X - extents.MinPoint.X);
        }
        catch (EntityException) { return RoughnessSymbol.EstimateWidth(text, height); }
        finally { measure.Erase(); }
    }
    /// <summary>
    /// AutoCAD rejects XData whose 1001 group names an unregistered application, so every XData
    /// writer calls this first. The table is opened for write only when the name is missing.
    /// </summary>
    private static void EnsureApp(Database db, Transaction tx)
    {
        var apps = (RegAppTable)tx.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (apps.Has(App)) return;
        apps.UpgradeOpen(); using var record = new RegAppTableRecord { Name = App };
        apps.Add(record); tx.AddNewlyCreatedDBObject(record, true);
    }
}
