/*
 * Finds each balloon's leader line and block reference through their markers, asks the layout for
 * one spot per balloon inside the frame's area, moves the circle and the leader end to that spot,
 * and then renumbers the parts list. Run reads the frame once and hands the balloons to Arrange,
 * which builds the model box and the obstacle boxes from model space; the Box and Union helpers
 * turn entity extents into boxes. Balloons that got a spot are ordered by their new positions, and
 * the rest are numbered by where their circles already sit and appended after them. All reads and
 * upgrades go through the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>
/// Renumbers the drawn sequence balloons into reading order AND moves the already-drawn
/// balloons so the circles no longer sit on top of the B.O.M. or the frame.
///
/// Put the pieces first: <see cref="BalloonLayout"/> computes the arrangement. Then the
/// circles move to where it says. Circle centre and leader end move TOGETHER; the arrowhead
/// stays on the part, so each balloon still points at its own part.
///
/// Deliberately does not retype the balloon SIZES; only their positions change.
/// </summary>
internal static class BalloonArrangeExecutor
{
    /// <summary>
    /// Key is a fresh id made on each call that links a balloon to the spot the layout returns;
    /// RowId is the parts-list row it numbers.
    /// </summary>
    private sealed record Balloon(Guid Key, Guid RowId, Line Leader, BlockReference Block);

    internal static BomDataDocument Run(Database db, Transaction tx, BomDataDocument bom, bool clockwise, out string message)
    {
        var rowIds = bom.Rows.Select(r => r.InternalId).ToHashSet();
        var markers = BalloonEntityMarkers.ReadAll(db, tx);

        // A B.O.M. row may have SEVERAL balloons. Move every one; each balloon is matched
        // on ITS OWN instance id, not on the row.
        var balloons = new List<Balloon>();
        // Grouping on both ids pairs the leader and block of one balloon; markers whose row is not
        // in the list are dropped here.
        foreach (var grp in markers.Where(m => rowIds.Contains(m.InternalId)).GroupBy(m => (m.InternalId, m.InstanceId)))
        {
            var leader = grp.Where(m => m.Component == "leader").Select(m => tx.GetObject(m.ObjectId, OpenMode.ForRead)).OfType<Line>().FirstOrDefault();
            var block = grp.Where(m => m.Component == "block").Select(m => tx.GetObject(m.ObjectId, OpenMode.ForRead)).OfType<BlockReference>().FirstOrDefault();
            // A balloon missing either piece is skipped, so it is neither moved, counted nor used
            // for ordering.
            if (leader is null || block is null) continue;
            balloons.Add(new(Guid.NewGuid(), grp.Key.InternalId, leader, block));
        }

        // With no balloons the parts list comes back unchanged.
        if (balloons.Count == 0)
        {
            message = BalloonOrdering.Message(0, 0, Array.Empty<string>(), clockwise, 0);
            return bom;
        }

        var frame = FrameExecutor.Current(db, tx);
        var area = CompositeLayout.For(frame?.Options);
        var s = frame?.Options.Scale ?? 1;

        // Without a frame there are no spots, so nothing moves and every balloon falls into
        // leftOver and is numbered where it stands.
        var spots = frame is null
            ? (IReadOnlyList<BalloonSpot>)Array.Empty<BalloonSpot>()
            : Arrange(db, tx, balloons, frame.Value.Sheet, area, s);

        var moved = 0;
        foreach (var spot in spots)
        {
            var b = balloons.Single(x => x.Key == spot.Key);
            // Same arithmetic FrameLayoutExecutor uses for a brand-new balloon, so a balloon
            // that stays put stays exactly where the frame was built and is not made to jump.
            var l = BalloonGeometry.CreateLineForFrame(
                new(spot.Anchor.X, spot.Anchor.Y),
                new(spot.LineCenter.X, spot.LineCenter.Y), s);
            // Measure against an ABSOLUTE floor (1e-6 model units), so that even a tiny move
            // is applied and the circle ends up exactly over its leader.
            bool circleStays = b.Block.Position.DistanceTo(new(l.BubbleCenter.X, l.BubbleCenter.Y, b.Block.Position.Z)) < 1e-6;
            // The balloon is skipped only when both the circle and the leader end are already
            // within 1e-6; otherwise both are rewritten, each keeping its own Z.
            if (circleStays && b.Leader.EndPoint.DistanceTo(new(l.LeaderEnd.X, l.LeaderEnd.Y, b.Leader.EndPoint.Z)) < 1e-6)
                continue;

            b.Block.UpgradeOpen();
            b.Block.TransformBy(Matrix3d.Displacement(new Point3d(l.BubbleCenter.X, l.BubbleCenter.Y, b.Block.Position.Z) - b.Block.Position));
            b.Leader.UpgradeOpen();
            b.Leader.EndPoint = new Point3d(l.LeaderEnd.X, l.LeaderEnd.Y, b.Leader.EndPoint.Z);
            moved++;
        }

        // Rows of balloons that got a spot, in the order of their new positions for the chosen
        // direction.
        var keepOrder = BalloonLayout.Order(spots, clockwise).Select(k => balloons.Single(b => b.Key == k).RowId);
        var leftOver = balloons.Where(b => spots.All(p => p.Key != b.Key)).ToArray();
        var renumbered = BalloonOrdering.Renumber(
            bom,
            leftOver.Select(b => new BalloonPlace(b.RowId, new CadPoint(b.Block.Position.X, b.Block.Position.Y))).ToArray(),
            clockwise,
            out var off);
        // Left-over rows follow in the sequence the first renumbering gave them, and a sequence
        // that is not an integer sorts last; rows numbered 5 and 2 are appended as 2, then 5.
        var append = renumbered.Rows.Where(r => leftOver.Any(b => b.RowId == r.InternalId)).OrderBy(r => int.TryParse(r.Sequence, out var n) ? n : int.MaxValue).Select(r => r.InternalId);
        // Distinct keeps a row's first place, so a row with several balloons is numbered once, at
        // its earliest balloon.
        var doc = BalloonOrdering.Renumber(bom, keepOrder.Concat(append).Distinct().ToArray(), out var sequences);

        message = BalloonOrdering.Message(moved, balloons.Count, sequences, clockwise, leftOver.Length);
        if (frame is null) message = "图上没有图框，序号未挪动；" + message;
        return doc;
    }

    private static IReadOnlyList<BalloonSpot> Arrange(Database db, Transaction tx, List<Balloon> balloons, ObjectId sheet, CompositeLayout.Area area, double s)
    {
        // Everything here is kept out of the model geometry: the balloons' own entities, every
        // marked entity and the sheet.
        var own = balloons.SelectMany(b => new[] { b.Leader.ObjectId, b.Block.ObjectId }).ToHashSet();
        foreach (var marker in BalloonEntityMarkers.ReadAll(db, tx)) own.Add(marker.ObjectId);
        own.Add(sheet);
        // The B.O.M. table we drew is not part of the model; as a whole it is an obstacle.
        var avoid = new List<LayoutBox>(area.Avoid);
        // Handles that do not parse or resolve come back null and are dropped.
        var ours = BomTableExecutor.OwnedHandles(db, tx).Select(h => Id(db, h)).Where(id => !id.IsNull).ToArray();
        foreach (var id in ours) own.Add(id);
        var borders = Union(ours.Select(id => Box(tx, id)));
        if (borders is not null) avoid.Add(borders);

        var drawn = new List<LayoutBox>();
        var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        var ms = (BlockTableRecord)tx.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (var id in ms)
        {
            if (own.Contains(id)) continue;
            if (tx.GetObject(id, OpenMode.ForRead) is not Entity e || !e.Visible) continue;
            var box = Box(e);
            // Entities without extents, outside the region or touching a fixed avoid area are
            // ignored.
            if (box is null || !area.Region.Contains(box) || area.Avoid.Any(box.Overlaps)) continue;
            // Text is an obstacle for the balloons, not part of the drawn model.
            if (e is MText or DBText) avoid.Add(box); else drawn.Add(box);
        }
        var model = Union(drawn);
        if (model is null) return Array.Empty<BalloonSpot>();
        // Obstacles lying wholly inside the model box are dropped, so only those around the model
        // still constrain the balloons.
        avoid.RemoveAll(o => model.Contains(o));

        // Each balloon targets its leader start point, which never moves, so it keeps pointing at
        // its part.
        return BalloonLayout.Arrange(balloons.Select(b => new BalloonTarget(b.Key, new CadPoint(b.Leader.StartPoint.X, b.Leader.StartPoint.Y))).ToArray(),
            model, area.Region, avoid, s);
    }

    private static ObjectId Id(Database db, string handle)
    {
        // Handles are hexadecimal text; bad text throws FormatException and an unknown handle
        // throws the AutoCAD exception, both giving a null id.
        try { return db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0); } catch (Exception e) when (e is FormatException or Autodesk.AutoCAD.Runtime.Exception) { return ObjectId.Null; }
    }

    private static LayoutBox? Box(Transaction tx, ObjectId id) => tx.GetObject(id, OpenMode.ForRead) is Entity e ? Box(e) : null;
    private static LayoutBox? Box(Entity entity)
    {
        // Entities with no geometry throw when asked for extents; they and invalid boxes give
        // null.
        try { var ext = entity.GeometricExtents; var b = new LayoutBox(ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y); return b.Valid ? b : null; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }
    private static LayoutBox? Union(IEnumerable<LayoutBox?> boxes)
    {
        // Null boxes are skipped; boxes (0,0,2,1) and (1,-1,3,0.5) merge into (0,-1,3,1).
        var all = boxes.OfType<LayoutBox>().ToArray();
        if (all.Length == 0) return null;
        return new LayoutBox(all.Min(b => b.Left), all.Min(b => b.Bottom), all.Max(b => b.Right), all.Max(b => b.Top));
    }
}
