/*
 * Draws datum symbols and geometric tolerance frames in model space and keeps each one clear of
 * what is already on the sheet. AddToPlate drives the work. It first seats each datum on its edge
 * through PlaceDatum and Search, then draws it with CreateDatum. Next it builds a list of standing
 * boxes and handles each tolerance: a side tolerance gets CreateFrame, then PlaceEdgeFrame, then
 * PlaceFrame with a leader; a hole tolerance is set under its diameter size using UnderSize and a
 * grid of offsets. Each placed box is appended to the caller's obstacles and boxes lists, so later
 * items avoid earlier ones. Handles of created entities and notes about crowded placements come
 * back through the caller's lists.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

// Datum symbols and geometric tolerance frames for plate drawings. A datum is an
// MLeader carrying a boxed letter block; a frame is a FeatureControlFrame, joined to
// its edge by a leader when it annotates a side, or set under the hole's size.
internal static class GeometricAnnotationExecutor
{
    /// <summary>
    /// EnsureBox and EnsureArrow reuse any block already defined under these names. Changing their
    /// geometry therefore has no effect in a drawing that already holds them unless the name
    /// changes too.
    /// </summary>
    internal const string BoxBlock = "RENVATRO_DATUM_BOX_V1";
    internal const string ArrowBlock = "RENVATRO_DATUM_ARROW_V1";
    /// <summary>
    /// CreateDatum fills every attribute definition in the box block with the letter, whatever its
    /// tag.
    /// </summary>
    internal const string LetterTag = "DATUM";

    static Point3d P(CadPoint p) => new(p.X, p.Y, 0);

    /// <summary>
    /// Returns (0,1) for a zero-length vector, so callers never divide by zero; (3,4) gives
    /// (0.6,0.8).
    /// </summary>
    static CadPoint Unit(CadPoint v)
    {
        var len = Math.Sqrt((v.X * v.X) + (v.Y * v.Y));
        return len > 0 ? new CadPoint(v.X / len, v.Y / len) : new CadPoint(0, 1);
    }

    /// <summary>Letters already on the sheet as datum symbols.</summary>
    internal static HashSet<string> Letters(Database db, Transaction tx)
    {
        var modelSpace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (ObjectId id in modelSpace)
        {
            // Skips erased ids and non-entity objects, since only entities carry the identity read
            // below.
            if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            var identity = PlateAnnotationExecutor.Identity(entity);
            // Any identity whose kind starts with "datum" counts, which covers the "datum-" + side
            // kinds CreateDatum writes. The comparer is ordinal, so letters are case-sensitive and
            // duplicates collapse.
            if (identity is { } data && data.Kind.StartsWith("datum", StringComparison.Ordinal))
            {
                result.Add(data.Value);
            }
        }

        return result;
    }

    /// <summary>Makes sure the annotation and text layers exist and the annotation
    /// layer is not locked.</summary>
    internal static void Layers(Database db, Transaction tx)
    {
        var table = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        // When either layer is missing, the whole layer set is applied. The lock check below then
        // reads the annotation layer by name.
        if (!table.Has("7标注层") || !table.Has("6文字层"))
        {
            GbLayerExecutor.Apply(db, tx);
        }

        // AddToPlate calls this before drawing anything, so a locked layer stops the run with
        // "layer_locked" before any entity is added.
        if (((LayerTableRecord)tx.GetObject(table["7标注层"], OpenMode.ForRead)).IsLocked)
        {
            throw new CadOperationException("layer_locked", "7标注层已锁定。");
        }
    }

    internal static LayoutBox DatumBox(
        CadPoint anchor,
        CadPoint center,
        double s)
    {
        // h is the box block's half side of 3.5, scaled by s, and the box adds a margin of s. For
        // s=2, the box spans center ±9 in both axes.
        var h = 3.5 * s;
        return new LayoutBox(center.X - h - s, center.Y - h - s, center.X + h + s, center.Y + h + s);
    }

    internal static CadPoint DatumCenter(CadPoint anchor, CadPoint normal, double stem, double s)
    {
        var n = Unit(normal);
        // The center lies stem plus one scaled half side out along the unit normal, so the box's
        // near side is exactly stem away from the anchor. For anchor (0,0), normal (0,-5), stem 20
        // and s=2, n is (0,-1), dist is 27 and the center is (0,-27), which puts the near side at
        // y=-20.
        var dist = stem + (3.5 * s);
        return new CadPoint(anchor.X + (n.X * dist), anchor.Y + (n.Y * dist));
    }

    /// <summary>A datum symbol: the leader runs from the anchor to the edge of the
    /// letter box.</summary>
    internal static ObjectId CreateDatum(
        Database db,
        Transaction tx,
        CadPoint anchor,
        CadPoint center,
        string letter,
        double s,
        string kind)
    {
        // Validation runs before any style, block or entity is created, so a rejected letter adds
        // nothing to the database.
        if (!GeometricTolerance.ValidLetter(letter))
        {
            throw new CadOperationException(
                "invalid_datum",
                "基准字母须为单个大写字母，且不用 "
                + string.Join("、", "EFIJLMOPR".ToCharArray()) + "。");
        }

        // The text style id is needed by EnsureBox for the letter attribute when the block is
        // first built.
        var textStyle = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        var box = EnsureBox(db, tx, textStyle);
        var arrow = EnsureArrow(db, tx);
        var modelSpace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var leader = new MLeader();
        leader.SetDatabaseDefaults(db);
        leader.ContentType = ContentType.BlockContent;
        leader.BlockContentId = box;
        // ConnectExtents attaches the leader at the block's extents rather than at its insertion
        // point.
        leader.BlockConnectionType = BlockConnectionType.ConnectExtents;
        leader.BlockPosition = P(center);
        // Scaling the 7-unit definition by s makes the drawn box 7·s wide, which matches the size
        // DatumBox and DatumCenter assume.
        leader.BlockScale = new Scale3d(s);
        leader.LeaderLineType = LeaderType.StraightLeader;
        leader.EnableLanding = false;
        leader.EnableDogleg = false;
        leader.ArrowSymbolId = arrow;
        leader.ArrowSize = 4 * s;
        // Despite its name, this is the unit direction from the anchor to the center. The dominant
        // axis picks which side of the box the leader ends on.
        var horizontal = Unit(new CadPoint(center.X - anchor.X, center.Y - anchor.Y));
        var h = 3.5 * s;
        // The tail sits on the box side facing the anchor. With anchor (0,0), center (0,-27) and
        // s=2, the direction is (0,-1), and because |x| is not greater than |y|, the tail is
        // (0,-27+7) = (0,-20). An exact 45° direction takes the vertical branch because the test
        // is strict.
        var tail = Math.Abs(horizontal.X) > Math.Abs(horizontal.Y)
            ? new CadPoint(center.X - (Math.Sign(horizontal.X) * h), center.Y)
            : new CadPoint(center.X, center.Y - (Math.Sign(horizontal.Y) * h));
        // One leader cluster holding one line with just two vertices: the anchor and the tail.
        var line = leader.AddLeader();
        var segment = leader.AddLeaderLine(line);
        leader.AddFirstVertex(segment, P(anchor));
        leader.AddLastVertex(segment, P(tail));
        leader.Layer = "7标注层";
        // Color 256 is ByLayer, so the symbol takes the annotation layer's color.
        leader.ColorIndex = 256;
        leader.Linetype = "ByLayer";
        // The leader is appended and registered with the transaction before it is marked and
        // before its block attributes are set.
        var id = modelSpace.AppendEntity(leader);
        tx.AddNewlyCreatedDBObject(leader, true);
        PlateAnnotationExecutor.Mark(db, tx, leader, kind, letter, null);
        var definition = (BlockTableRecord)tx.GetObject(box, OpenMode.ForRead);
        // Scaling about the origin is applied first, then the move to the center, so the block's
        // origin, where the attribute sits, lands on the center. With center (0,-27) and s=2, the
        // origin maps to (0,-27).
        var scaled = Matrix3d.Displacement(P(center).GetAsVector())
                     * Matrix3d.Scaling(s, Point3d.Origin);
        foreach (var attribute in definition.Cast<ObjectId>()
                     .Select(x => tx.GetObject(x, OpenMode.ForRead))
                     .OfType<AttributeDefinition>())
        {
            // The reference never joins the database; it only carries the text and position for
            // SetBlockAttribute and is disposed at the end of each pass.
            using var reference = new AttributeReference();
            reference.SetAttributeFromBlock(attribute, scaled);
            reference.TextString = letter;
            // Position and alignment point are set through the same transform after the text, so
            // the centered letter lands on the scaled box center.
            reference.Position = attribute.Position.TransformBy(scaled);
            reference.AlignmentPoint = attribute.AlignmentPoint.TransformBy(scaled);
            leader.SetBlockAttribute(attribute.ObjectId, reference);
        }

        return id;
    }

    static ObjectId EnsureBox(Database db, Transaction tx, ObjectId style)
    {
        var table = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (table.Has(BoxBlock))
        {
            return table[BoxBlock];
        }

        // The table is opened for read above and upgraded only when a new block must be added.
        table.UpgradeOpen();
        var record = new BlockTableRecord { Name = BoxBlock, Units = UnitsValue.Millimeters };
        var id = table.Add(record);
        tx.AddNewlyCreatedDBObject(record, true);
        const double half = 3.5;
        var frame = new Polyline();
        frame.SetDatabaseDefaults(db);
        // A closed 7×7 square centered on the block origin, the size DatumBox scales by s.
        foreach (var (x, y, i) in new[]
                     { (-half, -half, 0), (half, -half, 1), (half, half, 2), (-half, half, 3) })
        {
            frame.AddVertexAt(i, new Point2d(x, y), 0, 0, 0);
        }

        frame.Closed = true;
        frame.Layer = "0";
        // Layer 0 and color 0 (ByBlock) make the box and letter take the MLeader's layer and
        // color.
        frame.ColorIndex = 0;
        record.AppendEntity(frame);
        tx.AddNewlyCreatedDBObject(frame, true);
        // Centered at the origin with height 3.5 and default "A", so the letter sits in the middle
        // of the 7-unit square.
        var attribute = new AttributeDefinition(Point3d.Origin, "A", LetterTag, "基准字母", style)
        {
            Height = 3.5,
            WidthFactor = 0.7,
            HorizontalMode = TextHorizontalMode.TextCenter,
            VerticalMode = TextVerticalMode.TextVerticalMid,
            AlignmentPoint = Point3d.Origin,
            LockPositionInBlock = true,
        };
        attribute.SetDatabaseDefaults(db);
        attribute.Layer = "0";
        attribute.ColorIndex = 0;
        record.AppendEntity(attribute);
        tx.AddNewlyCreatedDBObject(attribute, true);
        return id;
    }

    /// <summary>The filled datum triangle used as the leader's arrowhead.</summary>
    static ObjectId EnsureArrow(Database db, Transaction tx)
    {
        var table = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (table.Has(ArrowBlock))
        {
            return table[ArrowBlock];
        }

        table.UpgradeOpen();
        var record = new BlockTableRecord { Name = ArrowBlock, Units = UnitsValue.Millimeters };
        var id = table.Add(record);
        tx.AddNewlyCreatedDBObject(record, true);
        // The base runs from y=-0.5 to 0.5 on the y axis and the apex sits at x≈-0.866, making an
        // equilateral triangle of side 1. Its drawn size then comes from the leader's ArrowSize of
        // 4·s.
        const double height = 1;
        const double width = 0.5;
        var arrow = new Solid(
            new Point3d(0, -width, 0),
            new Point3d(0, width, 0),
            new Point3d(-height * Math.Sqrt(3) / 2, 0, 0));
        arrow.SetDatabaseDefaults(db);
        arrow.Layer = "0";
        arrow.ColorIndex = 0;
        record.AppendEntity(arrow);
        tx.AddNewlyCreatedDBObject(arrow, true);
        return id;
    }

    /// <summary>The frame drawn at the origin, with its size and the left middle of
    /// its extents so it can be moved onto its attach point.</summary>
    internal static (FeatureControlFrame Frame, double Width, double Height, Vector3d LeftMiddle)
        CreateFrame(Database db, Transaction tx, GeometricToleranceSpec spec, double s, string? kind)
    {
        var style = DimensionExecutor.EnsureStyle(db, tx, false);
        var modelSpace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var frame = new FeatureControlFrame();
        frame.SetDatabaseDefaults(db);
        frame.DimensionStyle = style;
        frame.Text = GeometricTolerance.FrameText(spec);
        // Drawn at the origin so that PlaceFrame can move it by the measured left-middle offset.
        frame.Location = Point3d.Origin;
        frame.Layer = "7标注层";
        frame.ColorIndex = 256;
        // Text height 3.5 and gap 1 are scaled by s, as are the datum symbols.
        frame.Dimscale = s;
        frame.Dimtxt = GeometricTolerance.TextHeight;
        frame.Dimgap = 1;
        // The frame is appended and registered before its extents are read below.
        modelSpace.AppendEntity(frame);
        tx.AddNewlyCreatedDBObject(frame, true);
        // The frame is marked here without a group; PlaceFrame marks it again with one when it
        // adds a leader.
        PlateAnnotationExecutor.Mark(db, tx, frame, kind, GeometricTolerance.Display(spec), null);
        // For extents from (-0.5,-3) to (30,4), this returns width 30.5, height 7 and LeftMiddle
        // (-0.5,0.5).
        var extents = frame.GeometricExtents;
        return (frame, extents.MaxPoint.X - extents.MinPoint.X,
            extents.MaxPoint.Y - extents.MinPoint.Y,
            new Vector3d(extents.MinPoint.X, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2, 0));
    }

    /// <summary>The frame's envelope with a margin of s, extending right of the attach
    /// point for a positive direction and left of it otherwise.</summary>
    internal static LayoutBox FrameBox(CadPoint attach, int direction, double width, double height, double s)
    {
        // The attach point is the frame's left middle for a positive direction and its right
        // middle otherwise. With attach (100,50), width 30, height 7 and s=2, the box is
        // (98,44.5)-(132,55.5), or (68,44.5)-(102,55.5) for a negative direction.
        return direction > 0
            ? new LayoutBox(
                attach.X - s,
                attach.Y - (height / 2) - s,
                attach.X + width + s,
                attach.Y + (height / 2) + s)
            : new LayoutBox(
                attach.X - width - s,
                attach.Y - (height / 2) - s,
                attach.X + s,
                attach.Y + (height / 2) + s);
    }

    /// <summary>The attach point past the knee: shifted sideways by 3·s when the
    /// normal is mostly vertical, the knee itself otherwise.</summary>
    internal static CadPoint Hook(CadPoint knee, CadPoint normal, int direction, double s)
    {
        // A normal within 60° of vertical (|y| above 0.5) puts the frame beside the knee, so the
        // leader gets a short horizontal run. Knee (100,50), normal (0,-1), direction -1 and s=2
        // give (94,50).
        return Math.Abs(Unit(normal).Y) > 0.5 ? new CadPoint(knee.X + (direction * 3 * s), knee.Y) : knee;
    }

    internal static ObjectId[] PlaceFrame(
        Database db,
        Transaction tx,
        FeatureControlFrame frame,
        double width,
        Vector3d leftMiddle,
        CadPoint attach,
        int direction,
        CadPoint? anchor,
        double s,
        string? kind,
        string? value,
        CadPoint? knee = null,
        string? group = null)
    {
        // insert is where the frame's left middle must land. For a negative direction it sits one
        // width left of attach, so the frame ends at attach.
        var insert = direction > 0 ? P(attach) : new Point3d(attach.X - width, attach.Y, 0);
        // The move assumes the frame still sits where CreateFrame drew it; each call shifts it
        // again. With LeftMiddle (-0.5,0.5), attach (100,50), direction -1 and width 30, insert is
        // (70,50) and the shift is (70.5,49.5).
        frame.TransformBy(Matrix3d.Displacement(insert - (Point3d.Origin + leftMiddle)));
        var ids = new List<ObjectId> { frame.ObjectId };
        if (anchor is { } edge)
        {
            var modelSpace = (BlockTableRecord)tx.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Arrowhead at the edge, through the knee unless it meets the attach,
            // then on to the frame.
            var leader = new global::Autodesk.AutoCAD.DatabaseServices.Leader();
            leader.SetDatabaseDefaults(db);
            leader.DimensionStyle = frame.DimensionStyle;
            leader.AppendVertex(P(edge));
            // When Hook returned the knee itself, it equals attach, so the knee is skipped to
            // avoid a zero-length segment.
            if (knee is { } bend && Distance(bend, attach) > 1e-6)
            {
                leader.AppendVertex(P(bend));
            }

            leader.AppendVertex(P(attach));
            leader.HasArrowHead = true;
            leader.Dimscale = s;
            leader.Layer = "7标注层";
            leader.ColorIndex = 256;
            leader.Linetype = "ByLayer";
            ids.Add(modelSpace.AppendEntity(leader));
            tx.AddNewlyCreatedDBObject(leader, true);
            // The group id ties the frame and its leader together. AddToPlate passes no group, so
            // each pair gets a fresh 32-digit GUID.
            var member = group ?? Guid.NewGuid().ToString("N");
            PlateAnnotationExecutor.Mark(db, tx, frame, kind, value, member);
            // With a null kind, the leader's kind becomes just "-leader".
            PlateAnnotationExecutor.Mark(db, tx, leader, kind + "-leader", value, member);
        }

        // The frame id is always first, followed by the leader id when an anchor was given.
        return ids.ToArray();
    }

    /// <summary>Steps outward along the normal and along the edge until the box fits in
    /// the region, clear of obstacles, with the leader crossing none of the given boxes.</summary>
    internal static (CadPoint Anchor, CadPoint Knee, LayoutBox Box)? Search(
        CadPoint mid,
        CadPoint normal,
        double length,
        double s,
        LayoutBox region,
        IReadOnlyCollection<LayoutBox> obstacles,
        IReadOnlyCollection<LayoutBox> avoidCrossing,
        double[] along,
        Func<CadPoint, CadPoint, LayoutBox> boxAt,
        int minD = 8)
    {
        var n = Unit(normal);
        // The tangent is the normal turned 90° counterclockwise and runs along the edge.
        var tangent = new CadPoint(-n.Y, n.X);
        // Distance is the outer loop, so every position along the edge is tried at a short
        // distance before moving outward. With minD 10, d runs 10, 14, …, 78, which gives 17
        // distances across 7 positions, or at most 119 candidates.
        for (var d = minD; d <= 80; d += 4)
        {
            foreach (var k in along)
            {
                // k is a fraction of the edge length measured from the midpoint; the knee is then
                // d·s out along the normal.
                var anchor = new CadPoint(mid.X + (tangent.X * k * length), mid.Y + (tangent.Y * k * length));
                var knee = new CadPoint(anchor.X + (n.X * d * s), anchor.Y + (n.Y * d * s));
                var box = boxAt(anchor, knee);
                // A candidate is rejected when it leaves the region, overlaps an obstacle, or when
                // its anchor-to-knee segment crosses one of the avoidCrossing boxes.
                if (!region.Contains(box)
                    || obstacles.Any(box.Overlaps)
                    || avoidCrossing.Any(t => PlateAnnotationExecutor.Crosses(t, anchor, knee)))
                {
                    continue;
                }

                return (anchor, knee, box);
            }
        }

        return null;
    }

    /// <summary>
    /// Both lists alternate sides and try the midpoint last. Datums start on the positive side at
    /// ±0.3 of the edge length, frames on the negative side at ∓0.25.
    /// </summary>
    private static readonly double[] DatumAlong = { 0.3, -0.3, 0.4, -0.4, 0.2, -0.2, 0.0 };
    private static readonly double[] FrameAlong = { -0.25, 0.25, -0.35, 0.35, -0.1, 0.1, 0.0 };

    internal static (CadPoint Anchor, LayoutBox Box, CadPoint Center)? PlaceDatum(
        CadPoint mid,
        CadPoint normal,
        double length,
        double s,
        LayoutBox region,
        IReadOnlyCollection<LayoutBox> obstacles,
        IReadOnlyCollection<LayoutBox> crossing)
    {
        var hit = Search(
            mid, normal, length, s, region, obstacles, crossing, DatumAlong,
            (a, k) => DatumBox(a, DatumCenter(a, normal, Distance(a, k), s), s), 10);
        if (hit is not { } found)
        {
            return null;
        }

        // Search returns no center, so it is recomputed with the same formula the box lambda used;
        // it therefore matches the box that was checked.
        return (found.Anchor, found.Box, DatumCenter(found.Anchor, normal, Distance(found.Anchor, found.Knee), s));
    }

    /// <summary>A free seat for a frame that annotates an edge, facing away from it.</summary>
    internal static (CadPoint Anchor, CadPoint Knee, LayoutBox Box)? PlaceEdgeFrame(
        CadPoint mid,
        CadPoint normal,
        double length,
        double width,
        double height,
        double s,
        LayoutBox region,
        IReadOnlyCollection<LayoutBox> obstacles,
        IReadOnlyCollection<LayoutBox> crossing)
    {
        // The sign decides which side of the attach point the frame extends to. AddToPlate
        // recomputes it the same way for PlaceFrame.
        var direction = PlateAnnotationExecutor.Direction(normal);
        return Search(
            mid, normal, length, s, region, obstacles, crossing, FrameAlong,
            (a, k) => FrameBox(Hook(k, normal, direction, s), direction, width, height, s), 10);
    }

    /// <summary>Thin boxes around the dimension and extension lines of the linear notes.</summary>
    internal static IEnumerable<LayoutBox> DimensionLines(IEnumerable<PlateLinearNote> notes, double s)
    {
        // w is the half thickness of each line box. Min and Max make the boxes independent of
        // point order.
        var w = 0.3 * s;
        LayoutBox Vertical(double x, double y1, double y2) =>
            new(x - w, Math.Min(y1, y2), x + w, Math.Max(y1, y2));
        LayoutBox Horizontal(double y, double x1, double x2) =>
            new(Math.Min(x1, x2), y - w, Math.Max(x1, x2), y + w);
        foreach (var note in notes)
        {
            // Any mode other than "horizontal" is treated as a vertical dimension.
            if (note.Mode == "horizontal")
            {
                // A horizontal note gives its dimension line at Position.Y, plus an extension line
                // from each measured point up or down to that y.
                yield return Horizontal(note.Position.Y, note.Start.X, note.End.X);
                yield return Vertical(note.Start.X, note.Start.Y, note.Position.Y);
                yield return Vertical(note.End.X, note.End.Y, note.Position.Y);
            }
            else
            {
                yield return Vertical(note.Position.X, note.Start.Y, note.End.Y);
                yield return Horizontal(note.Start.Y, note.Start.X, note.Position.X);
                yield return Horizontal(note.End.Y, note.End.X, note.Position.X);
            }
        }
    }

    internal static void AddToPlate(
        Database db,
        Transaction tx,
        PlateDrawingArguments p,
        PlateLayout layout,
        CompositeLayout.Area area,
        List<LayoutBox> obstacles,
        LayoutBox[] dimensionText,
        IEnumerable<LayoutBox> occupied,
        List<string> handles,
        List<LayoutBox> boxes,
        List<string> notes)
    {
        // Turns side keys into labels for the notes; an unknown side passes through unchanged.
        static string Side(string side) => side switch
        {
            "bottom" => "下边",
            "top" => "上边",
            "left" => "左边",
            "right" => "右边",
            _ => side
        };

        // With nothing to add, this returns before Layers runs, so no layers are created.
        if ((p.Datums?.Length ?? 0) == 0 && (p.Geometric?.Length ?? 0) == 0)
        {
            return;
        }

        Layers(db, tx);
        var s = layout.Scale;
        // Edge anchors are shifted by TopOrigin into sheet coordinates.
        CadPoint A(CadPoint q) => new(layout.TopOrigin.X + q.X, layout.TopOrigin.Y + q.Y);
        foreach (var datum in p.Datums ?? Array.Empty<PlateDatum>())
        {
            // Every datum side is expected to have an anchor; .Value throws when EdgeAnchor
            // returns null.
            var edge = PlateDrawingTools.EdgeAnchor(p, datum.Side)!.Value;
            var edgeLength = PlateDrawingTools.EdgeLength(p, datum.Side);
            var placement = PlaceDatum(A(edge.Anchor), edge.Normal, edgeLength, s, area.Region, obstacles, dimensionText);
            if (placement is null)
            {
                // The second try uses the Anywhere region with no obstacles. The note is added
                // even if that try also fails and the datum is skipped.
                placement = PlaceDatum(A(edge.Anchor), edge.Normal, edgeLength, s, RevolveDrawingTools.Anywhere,
                    Array.Empty<LayoutBox>(), Array.Empty<LayoutBox>());
                notes.Add(Side(datum.Side) + "的基准 " + datum.Letter + " 附近空间较紧，已放在旁边，可按需挪动。");
            }

            if (placement is { } needle)
            {
                handles.Add(CreateDatum(db, tx, needle.Anchor, needle.Center, datum.Letter, s, "datum-" + datum.Side).Handle.ToString());
                boxes.Add(needle.Box);
                // The box goes to the output list and to obstacles, so later datums and edge
                // frames keep clear of it.
                obstacles.Add(needle.Box);
            }
        }

        // standing is the obstacle set for frames under hole sizes. It copies the datum boxes
        // placed so far and adds the text, tables, outline, holes and dimension lines.
        var standing = new List<LayoutBox>(area.Avoid);
        standing.AddRange(occupied);
        standing.AddRange(boxes);
        var dimensionLines = DimensionLines(layout.LinearNotes, s).ToArray();
        if (layout.TechnicalBox is { } technical)
        {
            standing.Add(technical);
        }

        if (layout.TableBox is { } table)
        {
            standing.Add(table);
        }

        // An arc edge blocks the full square around its circle; a straight edge gets a 0.2·s pad.
        // For a line from (0,0) to (100,0) with s=2, that is (-0.4,-0.4)-(100.4,0.4).
        standing.AddRange(layout.Outline.Select(edge =>
            edge.Center is { } c
                ? new LayoutBox(c.X - edge.Radius, c.Y - edge.Radius, c.X + edge.Radius, c.Y + edge.Radius)
                : new LayoutBox(Math.Min(edge.Start.X, edge.End.X) - (0.2 * s), Math.Min(edge.Start.Y, edge.End.Y) - (0.2 * s),
                    Math.Max(edge.Start.X, edge.End.X) + (0.2 * s), Math.Max(edge.Start.Y, edge.End.Y) + (0.2 * s))));
        standing.AddRange(layout.Holes.Select(h => new LayoutBox(
            h.Center.X - h.Radius, h.Center.Y - h.Radius, h.Center.X + h.Radius, h.Center.Y + h.Radius)));
        standing.AddRange(dimensionText);
        standing.AddRange(dimensionLines);
        var holes = layout.Holes;
        var series = p.Holes ?? Array.Empty<PlateHoleGroup>();
        // seated holds, for each size note, the bottom of the last frame stacked under it. drawn
        // keeps one frame per note and tolerance text, so groups that share a size note are not
        // labelled twice.
        var seated = new Dictionary<PlateRoundNote, double>();
        var drawn = new HashSet<(PlateRoundNote, string)>();
        // Diameter dimensions are gathered once; the frames and leaders created below are never of
        // that type.
        var dimensions = ((BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            .Cast<ObjectId>()
            .Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, OpenMode.ForRead))
            .OfType<DiametricDimension>()
            .ToArray();
        foreach (var spec in p.Geometric ?? Array.Empty<PlateGeometricTolerance>())
        {
            // The spec is parsed with the null-forgiving operator and used as is.
            var kind = GeometricTolerance.Parse(spec.Spec, out var reason)!;
            if (spec.Side is { } side)
            {
                // The frame is drawn first because its measured width and height decide where it
                // fits.
                var made = CreateFrame(db, tx, kind, s, "gtol-" + side);
                var edge = PlateDrawingTools.EdgeAnchor(p, side)!.Value;
                var edgeLength = PlateDrawingTools.EdgeLength(p, side);
                var needle = PlaceEdgeFrame(
                                 A(edge.Anchor),
                                 edge.Normal,
                                 edgeLength,
                                 made.Width,
                                 made.Height,
                                 s,
                                 area.Region,
                                 obstacles,
                                 dimensionText);
                if (needle is null)
                {
                    needle = PlaceEdgeFrame(
                                 A(edge.Anchor),
                                 edge.Normal,
                                 edgeLength,
                                 made.Width,
                                 made.Height,
                                 s,
                                 RevolveDrawingTools.Anywhere,
                                 Array.Empty<LayoutBox>(),
                                 Array.Empty<LayoutBox>());
                    notes.Add(Side(side) + "的" + GeometricTolerance.Name(kind.Kind) + "框格附近空间较紧，已放在旁边，可按需挪动。");
                }

                var direction = PlateAnnotationExecutor.Direction(edge.Normal);
                handles.AddRange(PlaceFrame(db, tx, made.Frame, made.Width, made.LeftMiddle,
                        Hook(needle!.Value.Knee, edge.Normal, direction, s), direction, needle.Value.Anchor, s,
                        "gtol-" + side, GeometricTolerance.Display(kind), needle.Value.Knee)
                    .Select(x => x.Handle.ToString()));
                boxes.Add(needle.Value.Box);
                standing.Add(needle.Value.Box);
                obstacles.Add(needle.Value.Box);
            }
            else
            {
                // Without a side, the spec points at a hole group by index.
                var info = series[spec.Hole!.Value];
                var form = GeometricTolerance.ForHole(kind);
                var key = PlateDrawingTools.ToleranceText(info);
                // layout.Holes lists groups in order, Nx·Ny holes each. For groups 2×3 and 4×1
                // with Hole=1, total is 6 and holes 6–9 are this group's.
                var total = series.Take(spec.Hole!.Value).Sum(x => x.Nx * x.Ny);
                var mine = holes.Skip(total).Take(info.Nx * info.Ny).ToArray();
                // A diameter note is preferred when centered on one of this group's holes.
                // Otherwise the first one matching the radius and ending in the tolerance text is
                // used, or any text when that text is empty.
                var note = layout.RoundNotes.FirstOrDefault(n => n.Diameter && mine.Any(h =>
                               Math.Abs(h.Center.X - n.Center.X) < 1e-6 && Math.Abs(h.Center.Y - n.Center.Y) < 1e-6))
                           ?? layout.RoundNotes.FirstOrDefault(n => n.Diameter
                                                                    && Math.Abs(n.Radius - (info.D / 2)) < 1e-9
                                                                    && (key == "" || n.Text.EndsWith(key, StringComparison.Ordinal)));
                if (note is null)
                {
                    notes.Add($"第{spec.Hole!.Value + 1}组孔没有找到孔径尺寸，{GeometricTolerance.Name(kind.Kind)}没有标上，可手动补标。");
                    continue;
                }

                // A repeated note-and-tolerance pair is skipped before any frame is drawn.
                if (!drawn.Add((note, GeometricTolerance.Display(form))))
                {
                    continue;
                }

                var made = CreateFrame(db, tx, form, s, "gtol-hole" + spec.Hole);
                // A diametric dimension's two chord points lie opposite each other on the circle,
                // so their midpoint is the hole center.
                var diameterText = dimensions.FirstOrDefault(d =>
                    Math.Abs((d.ChordPoint.X + d.FarChordPoint.X) / 2 - note.Center.X) < 1e-6
                    && Math.Abs((d.ChordPoint.Y + d.FarChordPoint.Y) / 2 - note.Center.Y) < 1e-6);
                // cursor is the frame's left middle. Without a dimension, the frame is centered
                // under the note position and set 3.5·s below it.
                var cursor = diameterText is null
                    ? new CadPoint(note.Position.X - (made.Width / 2), note.Position.Y - (3.5 * s) - (made.Height / 2))
                    : UnderSize(diameterText, made.Width, made.Height, s);
                if (seated.TryGetValue(note, out var below))
                {
                    // A second frame under the same size is stacked so its top meets the previous
                    // box's bottom, which already includes that box's margin.
                    cursor = new CadPoint(cursor.X, below - (made.Height / 2));
                }

                // Standing boxes that contain the note position, such as the size's own text, are
                // dropped so they don't block the seat directly beneath it.
                var frameObstacles = standing.Where(b => !SheetFrames.Inside(b, note.Position)).ToArray();
                LayoutBox? framed = null;
                var attach = new CadPoint();
                // Five steps down and five sideways offsets, in units of s, are tried in that
                // order, and the first clear cell wins. With cursor (100,50) and s=2, the second
                // candidate is (112,50).
                foreach (var step in new[] { 0.0, 3, 6, 10, 14 })
                {
                    foreach (var dx in new[] { 0.0, 6, -6, 12, -12 })
                    {
                        if (framed is not null)
                        {
                            break;
                        }

                        var candidate = new CadPoint(cursor.X + (dx * s), cursor.Y - (step * s));
                        var relocated = FrameBox(candidate, 1, made.Width, made.Height, s);
                        if (!area.Region.Contains(relocated) || frameObstacles.Any(relocated.Overlaps))
                        {
                            continue;
                        }

                        framed = relocated;
                        attach = candidate;
                        break;
                    }
                }

                if (framed is null)
                {
                    // No clear cell: seat it at the size anyway rather than failing.
                    attach = cursor;
                    framed = FrameBox(cursor, 1, made.Width, made.Height, s);
                    notes.Add($"第{spec.Hole!.Value + 1}组孔的{GeometricTolerance.Name(kind.Kind)}框格附近空间较紧，已放在孔尺寸下方，可按需挪动。");
                }

                var framing = framed;
                handles.AddRange(PlaceFrame(db, tx, made.Frame, made.Width, made.LeftMiddle, attach, 1, null, s,
                        "gtol-hole" + spec.Hole, GeometricTolerance.Display(form))
                    .Select(x => x.Handle.ToString()));
                // The stored bottom includes the margin of s and is used for stacking under the
                // same note.
                seated[note] = framing.Bottom;
                boxes.Add(framing);
                standing.Add(framing);
                obstacles.Add(framing);
            }
        }
    }

    /// <summary>The extents of the dimension's own text and the y of the line it sits
    /// on, or null when the dimension cannot be exploded or has no text.</summary>
    internal static (LayoutBox Box, double Line)? SizeText(Autodesk.AutoCAD.DatabaseServices.Dimension dimension, double s)
    {
        LayoutBox box;
        using (var pieces = new DBObjectCollection())
        {
            try
            {
                // Exploding yields temporary pieces that are never added to the database; a
                // failure leaves no measurable text.
                dimension.Explode(pieces);
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }

            try
            {
                var texts = pieces.Cast<DBObject>().OfType<Entity>()
                    .Where(e => e is MText or DBText)
                    .Select(e => e.GeometricExtents)
                    .ToArray();
                if (texts.Length == 0)
                {
                    return null;
                }

                // The box is the union of the extents of all text pieces.
                box = new LayoutBox(
                    texts.Min(e => e.MinPoint.X), texts.Min(e => e.MinPoint.Y),
                    texts.Max(e => e.MaxPoint.X), texts.Max(e => e.MaxPoint.Y));
                // The horizontal line just under the text, within 3·s.
                var bottom = pieces.Cast<DBObject>().OfType<global::Autodesk.AutoCAD.DatabaseServices.Line>()
                    .Where(l => Math.Abs(l.StartPoint.Y - l.EndPoint.Y) < 1e-6
                                && l.StartPoint.Y <= box.Bottom + 1e-6
                                && l.StartPoint.Y >= box.Bottom - (3 * s)
                                && Math.Max(l.StartPoint.X, l.EndPoint.X) > box.Left
                                && Math.Min(l.StartPoint.X, l.EndPoint.X) < box.Right)
                    .Select(l => l.StartPoint.Y).DefaultIfEmpty(box.Bottom - s).Max();
                return (box, bottom);
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
            finally
            {
                // Every exploded piece is disposed, on success and on failure alike.
                foreach (var piece in pieces)
                {
                    ((global::Autodesk.AutoCAD.Runtime.DisposableWrapper)piece).Dispose();
                }
            }
        }
    }

    /// <summary>Where a frame goes under a size: below the line its text sits on, or
    /// under the text position when the text cannot be measured.</summary>
    internal static CadPoint UnderSize(
        global::Autodesk.AutoCAD.DatabaseServices.Dimension dimension,
        double width,
        double height,
        double s) =>
        SizeText(dimension, s) is { } text
            ? new CadPoint(text.Box.Left, text.Line - (height / 2))
            : new CadPoint(dimension.TextPosition.X - (width / 2), dimension.TextPosition.Y - (3.5 * s) - (height / 2));

    /// <summary>
    /// Plain Euclidean distance in the XY plane.
    /// </summary>
    static double Distance(CadPoint a, CadPoint b) =>
        Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
}
