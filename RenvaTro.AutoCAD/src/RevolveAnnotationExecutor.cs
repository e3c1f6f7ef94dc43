/*
 * Places the annotations for a turned part in a fixed order so that each later group avoids the
 * earlier ones. Add is the only entry point. It plans symbol stacks first. It then plans roughness
 * marks that avoid the stacks, and edge notes that avoid everything placed so far. After that it
 * draws the stacks, the datums and free tolerance frames, and finally the key marks. The handles,
 * boxes and notes lists are shared through these helpers and only ever appended to, so the box
 * list grows into the avoidance set for later placements. Each symbol group gets a fresh Guid
 * instance string, which Mark attaches to all of the group's entities so they can be found
 * together.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>把旋转体的粗糙度等注释写到图纸上，全程走事务。</summary>
internal static class RevolveAnnotationExecutor
{
    /// <summary>
    /// Returns every created entity handle and every box the annotations occupy. The notes list
    /// belongs to the caller and receives one message per annotation that had to be forced or could
    /// not be placed.
    /// </summary>
    internal static (string[] handles, LayoutBox[] boxes) Add(Database db, Transaction tx,
        RevolveDrawingArguments p, RevolveLayout layout, IEnumerable<LayoutBox> occupied, List<string> notes)
    {
        var plan = RevolveDrawingTools.RoughnessMarks(p, layout);
        var frame = layout.Frame;
        // Nothing is drawn when the layout has no frame. Nothing is drawn either when there is no
        // general roughness, no planned roughness mark, and no datum, geometric item, edge or key
        // mark. A null array counts as empty here.
        if (frame is null || (p.Roughness is null && plan.Length == 0
            && (p.Datums?.Length ?? 0) == 0 && (p.Geometric?.Length ?? 0) == 0
            && (p.Edges?.Length ?? 0) == 0 && (layout.KeyMarks?.Length ?? 0) == 0))
            return ([], []);
        var s = layout.Scale;
        // The region of this composite layout bounds the general roughness corner here, and it
        // bounds the frame and datum search in AddGeometric.
        var flat = CompositeLayout.For(frame);
        var handles = new List<string>();
        var boxes = new List<LayoutBox>();
        // Materialised once because the occupied boxes are enumerated several times below and
        // again in AddGeometric.
        var occupiedArray = occupied.ToArray();
        // Stacks are planned before anything else so their boxes and leader lines can be avoided.
        // The segments of stacks that carry their own roughness are handed separately to
        // PlanRoughness.
        var stacks = RevolveSymbolStacks.Plan(p, layout, occupiedArray);
        var stackBoxes = stacks.Select(stack => stack.Box).ToArray();
        var roughnessPlan = RevolveDrawingTools.PlanRoughness(p, layout, occupiedArray.Concat(stackBoxes),
            stacks.Where(stack => stack.Roughness is not null).Select(stack => stack.Segment).ToArray(), stackBoxes,
            stacks.SelectMany(stack => stack.Leaders));
        // Stack boxes are recorded now even though the frames are drawn later in AddStacks, so the
        // edge notes at the next step already avoid them.
        boxes.AddRange(stackBoxes);
        notes.AddRange(roughnessPlan.Notes ?? []);
        // The general roughness symbol goes 2s inside the top-right corner of the region. For
        // example, Right=420, Top=297 and s=1 give (418, 295). The `is var` pattern always
        // matches, so the branch depends only on General being set.
        if (roughnessPlan.General is LayoutBox general
            && PlateAnnotationExecutor.CreateGeneral(db, tx,
                new CadPoint(flat.Region.Right - 2 * s, flat.Region.Top - 2 * s), p.Roughness!, s)
                is var generalId) {
            handles.Add(generalId.Handle.ToString());
            boxes.Add(general);
        }

        // Each mark becomes one leader from Anchor through Knee. Its role is the prefix plus the
        // segment number, so segment 2 on a bore gives "roughness-bore2".
        foreach (var mark in roughnessPlan.Marks)
        {
            boxes.Add(mark.Box);
            handles.Add(PlateAnnotationExecutor.CreateLeader(db, tx, mark.Anchor, mark.Knee,
                mark.Direction, mark.Mark.Value, s,
                (mark.Mark.Bore ? "roughness-bore" : "roughness-segment") + mark.Mark.Segment) is var leaderId
                ? leaderId.Handle.ToString() : "");
        }

        // Edge notes avoid the occupied boxes and everything collected so far. They also avoid the
        // leader lines of the stacks and the roughness marks, each passed as an (anchor, knee)
        // pair.
        foreach (var note in RevolveDrawingTools.PlanEdgeNotes(p, layout, occupiedArray.Concat(boxes),
            stacks.SelectMany(stack => stack.Leaders)
                .Concat(roughnessPlan.Marks.Select(m => (m.Anchor, m.Knee)))))
        {
            handles.AddRange(EdgeNote(db, tx, note, s));
            boxes.Add(note.Box);
            // Segments are reported 1-based, so segment 0 reads as 第1段. Any side other than
            // "right" is reported as 左.
            if (note.Forced)
                notes.Add($"第{note.Edge.Segment + 1}段{(note.Edge.Side == "right" ? "右" : "左")}侧{note.Text}附近空间较紧，标注放在棱边旁，可按需挪动。");
        }

        // The geometric step receives the box list, so datums and free frames avoid all the
        // roughness and edge work above. Key mark boxes are appended last and take no part in that
        // avoidance.
        AddStacks(db, tx, stacks, s, handles, notes);
        AddGeometric(db, tx, p, layout, flat, occupiedArray, RevolveDrawingTools.DimensionTextBoxes(layout),
            handles, boxes, notes, stacks);
        AddKeyMarks(db, tx, layout, handles, boxes);
        return (handles.ToArray(), boxes.ToArray());
    }

    /// <summary>键槽标注：对称度框格、侧面粗糙度和槽底粗糙度。</summary>
    private static void AddKeyMarks(Database db, Transaction tx, RevolveLayout layout,
        List<string> handles, List<LayoutBox> boxes)
    {
        // Every key spot adds its precomputed boxes, whichever of its symbols are drawn. The
        // symmetry frame and the side roughness share one instance string. The floor leader is
        // created without an instance string.
        var scale = layout.Scale;
        foreach (var spot in layout.KeyMarks ?? [])
        {
            boxes.AddRange(spot.Boxes);
            var instance = Guid.NewGuid().ToString("N");
            // A symmetry text that GeometricTolerance.Parse cannot read yields null, and the frame
            // is then skipped without a note.
            if (spot.Symmetry is { } text && GeometricTolerance.Parse(text, out _) is { } spec)
            {
                GeometricAnnotationExecutor.Layers(db, tx);
                var key = $"gtol-key{spot.Keyway}-symmetry";
                var (frame, width, height, direction) = GeometricAnnotationExecutor.CreateFrame(db, tx, spec, scale, key);
                // The frame is placed at FrameAttach with direction 1. DimensionEnd goes in the
                // anchor slot, and no knee is given. For keyway 1 the key is "gtol-key1-symmetry".
                handles.AddRange(GeometricAnnotationExecutor.PlaceFrame(db, tx, frame, width, direction,
                    spot.FrameAttach, 1, spot.DimensionEnd, scale, key,
                    GeometricTolerance.Display(spec), null, instance).Select(x => x.Handle.ToString()));
            }
            if (spot.SideRa is { } side)
                handles.AddRange(TurnedRoughness(db, tx, spot.SideTip, side, scale,
                    $"roughness-key{spot.Keyway}-side", instance));
            // The floor roughness is a plain leader with direction 1 from FloorAnchor through
            // FloorKnee.
            if (spot.FloorRa is { } floor)
                handles.Add(PlateAnnotationExecutor.CreateLeader(db, tx, spot.FloorAnchor, spot.FloorKnee, 1,
                    floor, scale, $"roughness-key{spot.Keyway}-floor").Handle.ToString());
        }
    }

    /// <summary>键槽侧面的局部粗糙度：与普通粗糙度同一份几何，整体绕尖点转 90°。</summary>
    private static string[] TurnedRoughness(Database db, Transaction tx, CadPoint tip, string value,
        double s, string kind, string instance)
    {
        // The text width is measured on the normalised display string at the 3.5s text height, so
        // the symbol's bar matches the text it carries.
        var style = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        var displayed = RoughnessSymbol.Normalize(value) ?? value;
        var upright = RoughnessSymbol.Upright(tip, value, s, removal: true,
            PlateAnnotationExecutor.TextWidth(db, tx, displayed, 3.5 * s, style));
        // Positive π/2 about the Z axis turns the upright symbol a quarter turn counter-clockwise
        // around the tip. The tip therefore stays fixed while the rest swings to the keyway side.
        var transform = Matrix3d.Rotation(System.Math.PI / 2, Vector3d.ZAxis,
            new Point3d(tip.X, tip.Y, 0));
        var handles = new List<string>();
        foreach (var frame in upright.Lines)
        {
            // Each line is built from the same upright geometry as an ordinary symbol and rotated
            // only after it is appended. Upright therefore remains the single source of the
            // symbol's shape.
            using var line = new Line(new Point3d(frame.Start.X, frame.Start.Y, 0),
                new Point3d(frame.End.X, frame.End.Y, 0));
            var handle = BasicGeometryExecutor.Append(db, tx, line, "7标注层");
            line.TransformBy(transform);
            // Colour index 256 together with the "ByLayer" linetype makes the entity take both
            // from 7标注层.
            line.ColorIndex = 256;
            line.Linetype = "ByLayer";
            PlateAnnotationExecutor.Mark(db, tx, line, kind, value, instance);
            handles.Add(handle.Handle.ToString());
        }

        foreach (var text in upright.Texts)
        {
            // The texts are rotated with the same transform, so they read along the rotated
            // symbol.
            var displayedText = new DBText
            {
                TextString = text.Text, Height = text.Height, WidthFactor = 0.7,
                TextStyleId = style, Position = new Point3d(text.Position.X, text.Position.Y, 0),
            };
            using var drawing = displayedText;
            var handle = BasicGeometryExecutor.Append(db, tx, drawing, "7标注层");
            drawing.TransformBy(transform);
            drawing.ColorIndex = 256;
            drawing.Linetype = "ByLayer";
            PlateAnnotationExecutor.Mark(db, tx, drawing, kind, value, instance);
            handles.Add(handle.Handle.ToString());
        }

        return [.. handles];
    }

    /// <summary>同一部位的几何公差框格上下叠放，顶上再挂粗糙度。</summary>
    private static void AddStacks(Database db, Transaction tx, RevolveSymbolStack[] stacks, double s,
        List<string> handles, List<string> notes)
    {
        // Layers is called once for all stacks, and only when at least one stack exists.
        if (stacks.Length == 0) return;
        GeometricAnnotationExecutor.Layers(db, tx);
        foreach (var stack in stacks)
        {
            // y tracks the top edge of the stack built so far. For example, Attach.Y=100 with
            // frames of height 8 centres the first frame at 100 and sets y=104. The second frame
            // is then centred at 108 and y becomes 112.
            var y = 0.0;
            var width = 0.0;
            var instance = Guid.NewGuid().ToString("N");
            for (var i = 0; i < stack.Items.Length; i++)
            {
                var item = stack.Items[i];
                var spec = GeometricTolerance.Parse(item.Spec, out _)!;
                var key = $"gtol-seg{item.Segment}-{item.Feature}";
                var (frame, frameWidth, height, direction) = GeometricAnnotationExecutor.CreateFrame(db, tx, spec, s, key);
                // Only the first frame sits at Attach and receives the leader anchor and knee.
                // Each later frame is centred half a height above the current top.
                var at = i == 0 ? stack.Attach : new CadPoint(stack.Attach.X, y + height / 2);
                y = i == 0 ? at.Y + height / 2 : y + height;
                // Only the last frame's width is kept. Together with the final y, it positions the
                // roughness symbol on top of the stack.
                width = frameWidth;
                handles.AddRange(GeometricAnnotationExecutor.PlaceFrame(db, tx, frame, frameWidth, direction, at,
                    stack.Direction,
                    i == 0 ? stack.Anchor : null, s, key,
                    GeometricTolerance.Display(spec), i == 0 ? stack.Knee : null, instance)
                    .Select(x => x.Handle.ToString()));
                // Frames after the first get an extra Mark on the frame object itself, using the
                // frame's key and instance.
                if (i > 0)
                    PlateAnnotationExecutor.Mark(db, tx, frame, key, GeometricTolerance.Display(spec), instance);
            }
            // The roughness role is "roughness-segment" plus the segment number. This is the same
            // form used for ordinary segment marks in Add.
            if (stack.Roughness is { } ra)
                handles.AddRange(RoughnessOnFrame(db, tx,
                    RevolveSymbolStacks.RoughnessTip(stack.Attach, stack.Direction, width, y, s), ra, s,
                    $"roughness-segment{stack.Segment}", instance));
            if (stack.Forced)
                notes.Add($"第{stack.Segment + 1}段的几何公差和粗糙度附近空间较紧，已放在表面旁边，可按需挪动。");
        }
    }

    /// <summary>
    /// Draws the same symbol geometry as TurnedRoughness at a tip above a frame stack, but without
    /// the rotation.
    /// </summary>
    private static string[] RoughnessOnFrame(Database db, Transaction tx, CadPoint tip, string value,
        double s, string kind, string instance)
    {
        var style = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        var displayed = RoughnessSymbol.Normalize(value) ?? value;
        var upright = RoughnessSymbol.Upright(tip, value, s, removal: true,
            PlateAnnotationExecutor.TextWidth(db, tx, displayed, 3.5 * s, style));
        var handles = new List<string>();
        foreach (var frame in upright.Lines)
        {
            using var line = new Line(new Point3d(frame.Start.X, frame.Start.Y, 0),
                new Point3d(frame.End.X, frame.End.Y, 0));
            var handle = BasicGeometryExecutor.Append(db, tx, line, "7标注层");
            line.ColorIndex = 256;
            line.Linetype = "ByLayer";
            PlateAnnotationExecutor.Mark(db, tx, line, kind, value, instance);
            handles.Add(handle.Handle.ToString());
        }

        foreach (var text in upright.Texts)
        {
            var displayedText = new DBText
            {
                TextString = text.Text, Height = text.Height, WidthFactor = 0.7,
                TextStyleId = style, Position = new Point3d(text.Position.X, text.Position.Y, 0),
            };
            using var drawing = displayedText;
            var handle = BasicGeometryExecutor.Append(db, tx, drawing, "7标注层");
            drawing.ColorIndex = 256;
            drawing.Linetype = "ByLayer";
            PlateAnnotationExecutor.Mark(db, tx, drawing, kind, value, instance);
            handles.Add(handle.Handle.ToString());
        }
        return [.. handles];
    }

    /// <summary>棱边小标注：带一折的引线，折线上方写一行文字。</summary>
    private static string[] EdgeNote(Database db, Transaction tx, RevolveDrawingTools.EdgeNotePlacement note, double s)
    {
        // Model space is opened for write because the leader is appended directly here rather than
        // through BasicGeometryExecutor.Append.
        var model = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        Point3d P(CadPoint p) => new(p.X, p.Y, 0);
        var style = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        // The shelf is either the text width plus 1.6s or note.Width, whichever is smaller. For
        // example, with s=1, a text width of 10 and Width=15, the shelf is 11.6.
        var w = Math.Min(note.Width, PlateAnnotationExecutor.TextWidth(db, tx, note.Text, 3.5 * s, style) + 1.6 * s);
        // Direction is multiplied into the shelf length, so it selects whether the shelf runs
        // right or left from the knee.
        var end = new CadPoint(note.Knee.X + note.Direction * w, note.Knee.Y);
        var leader = new Leader();
        leader.SetDatabaseDefaults(db);
        // The leader takes the GB linear (not angular) dimension style, as the other leaders do.
        leader.DimensionStyle = DimensionExecutor.EnsureStyle(db, tx, false);
        leader.AppendVertex(P(note.Anchor));
        leader.AppendVertex(P(note.Knee));
        // Three vertices give the one-bend leader: arrow at Anchor, bend at Knee, and horizontal
        // shelf to end.
        leader.AppendVertex(P(end));
        leader.HasArrowHead = true;
        // Dimscale follows the drawing scale so the arrowhead grows with s like the text.
        leader.Dimscale = s;
        leader.Layer = "7标注层";
        leader.ColorIndex = 256;
        leader.Linetype = "ByLayer";
        var leaderId = model.AppendEntity(leader);
        tx.AddNewlyCreatedDBObject(leader, true);
        using var label = new DBText
        {
            TextString = note.Text, Height = 3.5 * s, WidthFactor = 0.7, TextStyleId = style,
            Position = new Point3d(Math.Min(note.Knee.X, end.X) + 0.8 * s, note.Knee.Y + 0.8 * s, 0),
        };
        var labelId = BasicGeometryExecutor.Append(db, tx, label, "7标注层");
        label.ColorIndex = 256;
        label.Linetype = "ByLayer";
        var instance = Guid.NewGuid().ToString("N");
        // Leader and label share the same instance string. For segment 3 on the left side, the
        // leader role is "edge-seg3-left-leader" and the label role is "edge-seg3-left".
        var role = $"edge-seg{note.Edge.Segment}-{note.Edge.Side}";
        PlateAnnotationExecutor.Mark(db, tx, leader, role + "-leader", note.Text, instance);
        PlateAnnotationExecutor.Mark(db, tx, label, role, note.Text, instance);
        return [leaderId.Handle.ToString(), labelId.Handle.ToString()];
    }

    private static void AddGeometric(Database db, Transaction tx, RevolveDrawingArguments p, RevolveLayout layout,
        CompositeLayout.Area area, IEnumerable<LayoutBox> occupied, LayoutBox[] dimensionText,
        List<string> handles, List<LayoutBox> boxes, List<string> notes, RevolveSymbolStack[] stacks)
    {
        // Items already drawn inside a stack are skipped in the loop over geometric items below.
        var included = stacks.SelectMany(stack => stack.Items).ToHashSet();
        if ((p.Datums?.Length ?? 0) == 0 && (p.Geometric?.Length ?? 0) == 0) return;
        GeometricAnnotationExecutor.Layers(db, tx);
        var s = layout.Scale;
        // The avoid list combines the region's own avoid boxes, occupied boxes and boxes placed
        // earlier. It adds the technical and table boxes, segment boxes, every view box except the
        // first, section symbols, and dimension text. Dimension lines rebuilt from the linear
        // notes are added too.
        var avoid = new List<LayoutBox>(area.Avoid);
        avoid.AddRange(occupied);
        avoid.AddRange(boxes);
        if (layout.TechnicalBox is { } technical) avoid.Add(technical);
        if (layout.TableBox is { } table) avoid.Add(table);
        avoid.AddRange(RevolveDrawingTools.SegmentBoxes(p, layout));
        avoid.AddRange(RevolveDrawingTools.ViewBoxes(layout).Skip(1));
        avoid.AddRange(RevolveDrawingTools.SectionSymbolBoxes(layout));
        avoid.AddRange(dimensionText);
        avoid.AddRange(GeometricAnnotationExecutor.DimensionLines(layout.LinearNotes.Select(n =>
            new PlateLinearNote(n.Start, n.End, n.Position, n.Mode)), s));

        foreach (var datum in p.Datums ?? [])
        {
            RevolveTarget? Target()
            {
                // An ArgumentException from Target means the feature cannot be located. The datum
                // is skipped with a note whose message has trailing 。 and ； removed.
                try { return RevolveDrawingTools.Target(p, layout, datum.Segment, datum.Feature); }
                catch (ArgumentException error)
                {
                    notes.Add($"第{datum.Segment + 1}段基准 {datum.Letter}没有标上：{error.Message.TrimEnd('。', '；')}，可手动补标。");
                    return null;
                }
            }
            if (Target() is not { } t) continue;
            // The first try is at the feature with its normal. The second try is at the end of the
            // linear note's extension, with the normal reversed. In vertical mode that point is
            // (Position.X, End.Y), otherwise (End.X, Position.Y).
            var placed = GeometricAnnotationExecutor.PlaceDatum(t.Anchor, t.Normal, t.Length, s,
                area.Region, avoid, dimensionText)
                ?? (t.Linear is { } noted
                    ? GeometricAnnotationExecutor.PlaceDatum(noted.Mode == "vertical"
                        ? new CadPoint(noted.Position.X, noted.End.Y)
                        : new CadPoint(noted.End.X, noted.Position.Y),
                        new CadPoint(-t.Normal.X, -t.Normal.Y), t.Length, s, area.Region, avoid, dimensionText)
                    : null);
            if (placed is null)
            {
                // The last resort places the datum anywhere with nothing to avoid, and always adds
                // a note.
                placed = GeometricAnnotationExecutor.PlaceDatum(t.Anchor, t.Normal, t.Length, s,
                    RevolveDrawingTools.Anywhere, [], []);
                notes.Add($"第{datum.Segment + 1}段基准 {datum.Letter} 附近空间较紧，已放在旁边，可按需挪动。");
            }
            if (placed is null) continue;
            var (anchor, box, plate) = placed.Value;
            handles.Add(GeometricAnnotationExecutor.CreateDatum(db, tx, anchor, plate, datum.Letter, s,
                $"datum-seg{datum.Segment}-{datum.Feature}").Handle.ToString());
            boxes.Add(box);
            // Each placed box joins the avoid list, so later datums and frames keep clear of it.
            avoid.Add(box);
        }

        // The existing non-erased dimensions are read so a frame can be set under the size it
        // refers to.
        var dimensions = ((BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            .Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tx.GetObject(id, OpenMode.ForRead))
            .OfType<Dimension>().ToArray();
        // The match tolerance scales with the drawing but never drops below 1e-6. For example,
        // s=0.5 gives 1e-6 and s=10 gives 1e-5.
        var tolerance = 1e-6 * Math.Max(1, s);
        bool Same(Point3d a, CadPoint b) => Math.Abs(a.X - b.X) < tolerance && Math.Abs(a.Y - b.Y) < tolerance;
        // Maps a dimension's note position to the bottom of the last frame placed under it, so a
        // second frame for the same size stacks underneath.
        var noteLines = new Dictionary<CadPoint, double>();
        foreach (var item in p.Geometric ?? [])
        {
            if (included.Contains(item)) continue;
            var spec = GeometricTolerance.Parse(item.Spec, out _)!;
            var key = $"gtol-seg{item.Segment}-{item.Feature}";
            var what = $"第{item.Segment + 1}段{GeometricTolerance.Name(spec.Kind)}";
            RevolveTarget? Target()
            {
                try { return RevolveDrawingTools.Target(p, layout, item.Segment, item.Feature); }
                catch (ArgumentException error)
                {
                    notes.Add($"第{item.Segment + 1}段{GeometricTolerance.Name(spec.Kind)}没有标上：{error.Message.TrimEnd('。', '；')}，可手动补标。");
                    return null;
                }
            }
            if (Target() is not { } t) continue;
            var (frame, width, height, direction) = GeometricAnnotationExecutor.CreateFrame(db, tx, spec, s, key);
            // A target with neither a linear nor a round dimension gets an edge frame. The local
            // edge() adds its note only when the constrained placement fails, and it throws if
            // even the unconstrained placement returns null.
            if (t.Linear is null && t.Round is null)
            {
                (CadPoint at, CadPoint knee, LayoutBox box) edge()
                {
                    notes.Add(what + "框格附近空间较紧，已放在旁边，可按需挪动。");
                    return GeometricAnnotationExecutor.PlaceEdgeFrame(t.Anchor, t.Normal, t.Length, width, height, s,
                           RevolveDrawingTools.Anywhere, [], []) ?? throw new InvalidOperationException();
                }
                (CadPoint at, CadPoint knee, LayoutBox box) placed = GeometricAnnotationExecutor.PlaceEdgeFrame(t.Anchor, t.Normal, t.Length, width, height, s,
                    area.Region, avoid, dimensionText) ?? edge();
                var frameDirection = PlateAnnotationExecutor.Direction(t.Normal);
                handles.AddRange(GeometricAnnotationExecutor.PlaceFrame(db, tx, frame, width, direction,
                    GeometricAnnotationExecutor.Hook(placed.knee, t.Normal, frameDirection, s),
                    frameDirection, placed.at, s, key, GeometricTolerance.Display(spec), placed.knee, null)
                    .Select(x => x.Handle.ToString()));
                boxes.Add(placed.box);
                avoid.Add(placed.box);
                continue;
            }
            if (t.Linear is { } pair)
            {
                // The candidate sides are tried in order. In vertical mode that is beyond the
                // upper end pointing up, then beyond the lower end pointing down. Otherwise it is
                // left of the smaller X, then right of the larger X.
                var edges = pair.Mode == "vertical"
                    ? new[] { (new CadPoint(pair.Position.X, Math.Max(pair.Start.Y, pair.End.Y)), new CadPoint(0, 1)),
                        (new CadPoint(pair.Position.X, Math.Min(pair.Start.Y, pair.End.Y)), new CadPoint(0, -1)) }
                    : new[] { (new CadPoint(Math.Min(pair.Start.X, pair.End.X), pair.Position.Y), new CadPoint(-1, 0)),
                        (new CadPoint(Math.Max(pair.Start.X, pair.End.X), pair.Position.Y), new CadPoint(1, 0)) };
                (CadPoint at, CadPoint knee, LayoutBox box)? pose = null;
                var toward = new CadPoint(0, 1);
                foreach (var (origin, side) in edges)
                    if ((pose = GeometricAnnotationExecutor.PlaceEdgeFrame(origin, side, 0, width, height, s,
                        area.Region, avoid, dimensionText)) is not null)
                    {
                        toward = side;
                        break;
                    }
                // When no side fits, the first side is used without constraints, and a note
                // records it.
                if (pose is null)
                {
                    notes.Add(what + "框格附近空间较紧，已放在旁边，可按需挪动。");
                    pose = GeometricAnnotationExecutor.PlaceEdgeFrame(edges[0].Item1, edges[0].Item2, 0, width, height, s,
                        RevolveDrawingTools.Anywhere, [], []) ?? throw new InvalidOperationException();
                    toward = edges[0].Item2;
                }
                var placed = pose.Value;
                var frameDirection = PlateAnnotationExecutor.Direction(toward);
                handles.AddRange(GeometricAnnotationExecutor.PlaceFrame(db, tx, frame, width, direction,
                    GeometricAnnotationExecutor.Hook(placed.knee, toward, frameDirection, s),
                    frameDirection, placed.at, s, key,
                    GeometricTolerance.Display(spec), placed.knee, null).Select(x => x.Handle.ToString()));
                boxes.Add(placed.box);
                avoid.Add(placed.box);
                continue;
            }
            // This point is reached only by round targets, because linear ones continue above. The
            // frame goes under a diametric dimension whose chord midpoint matches the round
            // centre.
            var notePosition = t.Linear?.Position ?? t.Round!.Position;
            var linear = t.Linear;
            Dimension? sizes = linear is null
                ? dimensions.OfType<DiametricDimension>().FirstOrDefault(d => Same(
                    new Point3d((d.ChordPoint.X + d.FarChordPoint.X) / 2,
                        (d.ChordPoint.Y + d.FarChordPoint.Y) / 2, 0), t.Round!.Center))
                : dimensions.OfType<RotatedDimension>().FirstOrDefault(d =>
                    Same(d.XLine1Point, linear.Start) && Same(d.XLine2Point, linear.End));
            // Without a matching dimension, the basis is (X − width/2, Y − 3.5s − height/2). For
            // example, position (50, 20), width 30, height 8 and s=1 give (35, 12.5).
            var basis = sizes is null
                ? new CadPoint(notePosition.X - width / 2, notePosition.Y - 3.5 * s - height / 2)
                : GeometricAnnotationExecutor.UnderSize(sizes, width, height, s);
            // An earlier frame under the same position moves this one down to Y = below −
            // height/2. A previous bottom of 8.5 and height 8 give 4.5.
            if (noteLines.TryGetValue(notePosition, out var below))
                basis = new CadPoint(basis.X, below - height / 2);
            // 含尺寸位置的避让框不参与判断
            var notesLines = avoid.Where(b => !(b.Left <= notePosition.X && notePosition.X <= b.Right
                && b.Bottom <= notePosition.Y && notePosition.Y <= b.Top)).ToArray();
            LayoutBox? quiet = null;
            var at = basis;
            // Lifts are in units of s and are subtracted from Y. The search therefore goes
            // downward 0 to 26 first, then upward 12 to 56. For each lift the sideways shifts 0,
            // ±6, ±12 and ±20 are tried. The first box that lies inside the region and overlaps no
            // filtered box wins, and every later candidate is skipped.
            foreach (var lift in new double[] { 0, 3, 6, 10, 14, 20, 26, -12, -20, -28, -36, -46, -56 })
                foreach (var shift in new double[] { 0, 6, -6, 12, -12, 20, -20 })
                {
                    if (quiet is not null) break;
                    var candidate = new CadPoint(basis.X + shift * s, basis.Y - lift * s);
                    var candidateBox = GeometricAnnotationExecutor.FrameBox(candidate, 1, width, height, s);
                    if (!area.Region.Contains(candidateBox) || notesLines.Any(candidateBox.Overlaps)) continue;
                    quiet = candidateBox;
                    at = candidate;
                }
            // When no candidate fits, the frame stays at the basis under the size, and a note is
            // added.
            if (quiet is null)
            {
                at = basis;
                quiet = GeometricAnnotationExecutor.FrameBox(basis, 1, width, height, s);
                notes.Add(what + "框格附近空间较紧，已放在尺寸下方，可按需挪动。");
            }
            var box = quiet;
            handles.AddRange(GeometricAnnotationExecutor.PlaceFrame(db, tx, frame, width, direction, at, 1, null, s,
                key, GeometricTolerance.Display(spec), null, null).Select(x => x.Handle.ToString()));
            // The frame's bottom is recorded under the note position so a later frame for the same
            // dimension goes below it.
            noteLines[notePosition] = box.Bottom;
            boxes.Add(box);
            avoid.Add(box);
        }
    }
}
