/*
 * Keeps tagged balloon blocks and their leader lines joined after user edits, in two phases. The
 * ObjectModified handler only records the ids of unerased block references and lines that carry
 * RENVATRO_BOM xdata, placing them in two shared sets. CommandEnded drains both sets under lock and
 * works in one transaction on the locked document. In that transaction it first reattaches the
 * leaders of moved balloons, then moves balloons to follow dragged leaders and puts tips on the
 * leader start. The _updating flag stays set for that pass so its own edits are not queued again.
 * MovePartEnd is a separate entry point for when the part moves, and it runs inside the caller's
 * transaction.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RenvaTro.AutoCAD;

/// <summary>
/// 当标注气泡（块）或它的指引线被用户移动后，让另一方自动跟随，保持两者相连：
/// 气泡被移动时，把指引线靠气泡一端重连到气泡边缘；指引线被拖动时，让气泡
/// 跟到引线端点，箭头移到引线起点。只是个便利功能：一切可忽略的失败都吞掉。
/// </summary>
internal static class BalloonFollow
{
    // 被用户移动过的气泡块；命令结束时取出并清空。
    private static readonly System.Collections.Generic.HashSet<ObjectId> Moved = new();

    // 被用户移动过的指引线（用户拖动引线后，气泡跟随指引线的一端）。
    private static readonly System.Collections.Generic.HashSet<ObjectId> Leaders = new();

    // 重建气泡几何时也会改动这些图元；用此标志避免重入。
    private static bool _updating;

    /// <summary>
    /// Each call adds one more subscription, so calling it twice for a document runs each handler
    /// twice until Detach has been called twice.
    /// </summary>
    internal static void Attach(Document document)
    {
        document.Database.ObjectModified += OnModified;
        document.CommandEnded += OnCommandEnded;
    }

    internal static void Detach(Document document)
    {
        document.Database.ObjectModified -= OnModified;
        document.CommandEnded -= OnCommandEnded;
    }

    private static void OnModified(object? sender, ObjectEventArgs args)
    {
        // Without this guard, the line and block edits made in OnCommandEnded would raise
        // ObjectModified and queue the same ids again for the next command.
        if (_updating)
        {
            return;
        }

        try
        {
            if (args.DBObject is Entity entity && !entity.IsErased &&
                (entity is BlockReference || entity is Line))
            {
                // 只对带 RENVATRO 标注的气泡块/指引线计入。
                using var tag = entity.GetXDataForApplication("RENVATRO_BOM");
                // Membership rests only on the xdata. A tagged object that has no matching marker
                // is queued anyway and then dropped at command end when no marker matches its id.
                if (tag is not null)
                {
                    // Block references go to Moved and lines go to Leaders. Because these are
                    // sets, repeated modify events for one object within a command count once.
                    if (entity is BlockReference)
                    {
                        lock (Moved)
                        {
                            Moved.Add(entity.ObjectId);
                        }
                    }
                    else
                    {
                        lock (Leaders)
                        {
                            Leaders.Add(entity.ObjectId);
                        }
                    }
                }
            }
        }
        catch (System.Exception)
        {
            // 跟随只是便利，绝不阻塞绘图。
        }
    }

    // 由 气泡中心 与 原件点 重建一份 Layout（命令事件用它重排整片气泡）。
    private static Domain.BalloonGeometry.Layout Layout(Transaction tx, BlockReference reference, Point3d part)
    {
        // Only the X scale factor is read. The line-style block gets 10, 5 and 1 all multiplied by
        // scale, so scale 2 gives 20, 10 and 2. Other blocks get 10·scale and an unscaled 5.0. Z
        // is dropped from both the part point and the block position.
        var scale = reference.ScaleFactors.X;
        var sourcePoint = new Domain.BalloonGeometry.Point(part.X, part.Y);
        var center = new Domain.BalloonGeometry.Point(reference.Position.X, reference.Position.Y);
        var definition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        if (definition.Name == "RENVATRO_BOM_BALLOON_LINE_V1")
        {
            return Domain.BalloonGeometry.CreateLine(sourcePoint, center, 10.0 * scale, 5.0 * scale, 1.0 * scale);
        }

        return Domain.BalloonGeometry.Create(sourcePoint, center, 10.0 * scale, 5.0);
    }

    private static bool OnBubble(Transaction tx, BlockReference reference, Point3d end)
    {
        // The tolerance is 1e-6 for scales up to 1 and grows with the scale above that, so scale 3
        // gives 3e-6.
        var scale = reference.ScaleFactors.X;
        var center = reference.Position;
        var tolerance = 1e-6 * System.Math.Max(1.0, scale);
        var definition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        // For the line-style block, the end counts as on the balloon when it has the centre's Y
        // and sits half the width to the left or right. At scale 2 with centre (0,0), that means
        // (±10, 0).
        if (definition.Name == "RENVATRO_BOM_BALLOON_LINE_V1")
        {
            return System.Math.Abs(end.Y - center.Y) < tolerance &&
                System.Math.Abs(System.Math.Abs(end.X - center.X) - 10.0 * scale / 2.0) < tolerance;
        }

        // For other blocks, the end must lie on the circle of radius 10·scale/2 around the centre,
        // measured in XY only.
        return System.Math.Abs(
            new Point2d(end.X, end.Y).GetDistanceTo(new Point2d(center.X, center.Y)) - 10.0 * scale / 2.0 - 0.0) < tolerance;
    }

    /// <summary>
    /// 箭头图元跟随：点按其位置、多段线按前两个顶点的中点，平移到 part。
    /// </summary>
    private static void MoveTip(Transaction tx, ObjectId tipId, Point3d part)
    {
        if (tipId.IsNull || tipId.IsErased)
        {
            return;
        }

        var tip = (Entity)tx.GetObject(tipId, OpenMode.ForRead);
        Point3d centre;
        // Only points and polylines with at least two vertices have a reference point here; any
        // other tip entity is left where it is.
        if (tip is DBPoint point)
        {
            centre = point.Position;
        }
        else if (tip is Polyline polyline && polyline.NumberOfVertices >= 2)
        {
            var a = polyline.GetPoint3dAt(0);
            var b = polyline.GetPoint3dAt(1);
            centre = new Point3d((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0, a.Z);
        }
        else
        {
            return;
        }

        // Returning when the tip is already in place avoids opening it for write, so no
        // modification is raised.
        if (centre.DistanceTo(part) < 1e-9)
        {
            return;
        }

        tip.UpgradeOpen();
        tip.TransformBy(Matrix3d.Displacement(part - centre));
    }

    /// <summary>
    /// 原件移到 part 后：该零件每条指引线的起点接到 part，另一端重连到气泡，
    /// 箭头随之移到 part。
    /// </summary>
    internal static void MovePartEnd(Database database, Transaction transaction, string partName, Point3d part)
    {
        // Only the first BOM row with this name is used; if no row has the name, nothing moves.
        Domain.BomRow? row = BomDataNative.Read(database, transaction).Rows.FirstOrDefault(r => r.Name == partName);
        if (row is null)
        {
            return;
        }

        var markers = BalloonEntityMarkers.ReadAll(database, transaction);
        // Every unerased leader of the row's InternalId is visited, one for each balloon instance
        // of that part.
        foreach (BalloonEntityMarker leader in markers.Where(
            m => m.Component == "leader" && m.InternalId == row.InternalId && !m.ObjectId.IsErased))
        {
            BalloonEntityMarker? pole = PieceOf(leader, "block", markers);
            if (pole is null || pole.ObjectId.IsErased ||
                transaction.GetObject(leader.ObjectId, OpenMode.ForRead) is not Line line)
            {
                continue;
            }

            var reference = (BlockReference)transaction.GetObject(pole.ObjectId, OpenMode.ForRead);
            Domain.BalloonGeometry.Layout geometry;
            try
            {
                // The layout is built from the balloon's current position and the new part point.
                // If it fails, this leader stays untouched and the loop goes on.
                geometry = Layout(transaction, reference, part);
            }
            catch (ArgumentException)
            {
                continue;
            }

            line.UpgradeOpen();
            line.StartPoint = part;
            line.EndPoint = new Point3d(geometry.LeaderEnd.X, geometry.LeaderEnd.Y, 0.0);

            BalloonEntityMarker? tip = PieceOf(leader, "tip", markers);
            if (tip is not null)
            {
                MoveTip(transaction, tip.ObjectId, part);
            }
        }
    }

    // 命令结束后：对被移动过的气泡块，把指引线的气泡端重连到气泡；对被用户
    // 拖动的指引线，让气泡跟到引线端点，并把箭头移到引线起点。
    private static void OnCommandEnded(object? sender, CommandEventArgs args)
    {
        ObjectId[] moved;
        // The set is copied and then cleared under lock, so anything queued while this pass runs
        // waits for the next command.
        lock (Moved)
        {
            moved = Moved.ToArray();
            Moved.Clear();
        }

        ObjectId[] leaders;
        lock (Leaders)
        {
            leaders = Leaders.ToArray();
            Leaders.Clear();
        }

        if (moved.Length == 0 && leaders.Length == 0)
        {
            return;
        }

        // The document comes from the event sender, which is also needed to lock it before editing
        // from an event.
        if (sender is not Document document)
        {
            return;
        }

        try
        {
            _updating = true;
            using var _ = document.LockDocument();
            // Any exception before Commit leaves the transaction uncommitted when it is disposed,
            // so every edit made in this pass is discarded.
            using var tx = document.Database.TransactionManager.StartTransaction();
            var markers = BalloonEntityMarkers.ReadAll(document.Database, tx);
            // Holds the (InternalId, InstanceId) pairs whose balloon was handled in the first
            // loop. If both the balloon and its leader changed in one command, the balloon move
            // wins and the leader loop skips that instance.
            var handled = new System.Collections.Generic.HashSet<(System.Guid, string)>();

            foreach (ObjectId id in moved)
            {
                if (id.IsErased || id.Database != document.Database)
                {
                    continue;
                }

                // Only ids that a marker names as the "block" component are acted on.
                BalloonEntityMarker? pole = markers.FirstOrDefault(
                    m => m.ObjectId == id && m.Component == "block");
                if (pole is null)
                {
                    continue;
                }

                handled.Add((pole.InternalId, pole.InstanceId));

                BalloonEntityMarker? leader = PieceOf(pole, "leader", markers);
                if (leader is not null &&
                    tx.GetObject(leader.ObjectId, OpenMode.ForRead) is Line line)
                {
                    BlockReference reference =
                        (BlockReference)tx.GetObject(id, OpenMode.ForRead);
                    Domain.BalloonGeometry.Layout geometry;
                    try
                    {
                        // The part end of the leader, its start point, is the fixed anchor, and
                        // the layout is recomputed against the balloon's new position.
                        geometry = Layout(tx, reference, line.StartPoint);
                    }
                    catch (ArgumentException)
                    {
                        continue; // 气泡挪得太近、连不下指引线；保留原样
                    }

                    // 指引线起点（原件一端）不动，只把挂在气泡上的那端重连到气泡。
                    var partEnd = new Point3d(geometry.LeaderEnd.X, geometry.LeaderEnd.Y, 0.0);
                    if (line.EndPoint.DistanceTo(partEnd) < 1e-9)
                    {
                        continue; // 指引线已经贴着气泡了，没动
                    }

                    line.UpgradeOpen();
                    line.EndPoint = partEnd;
                }
            }

            foreach (ObjectId id in leaders)
            {
                if (id.IsErased || id.Database != document.Database)
                {
                    continue;
                }

                BalloonEntityMarker? leader = markers.FirstOrDefault(
                    m => m.ObjectId == id && m.Component == "leader");
                // Add returns false both for instances handled in the first loop and for a second
                // leader id of the same instance already seen here.
                if (leader is null || !handled.Add((leader.InternalId, leader.InstanceId)))
                {
                    continue;
                }

                BalloonEntityMarker? pole = PieceOf(leader, "block", markers);
                if (pole is not null && !pole.ObjectId.IsErased)
                {
                    var line = (Line)tx.GetObject(id, OpenMode.ForRead);
                    var reference = (BlockReference)tx.GetObject(pole.ObjectId, OpenMode.ForRead);
                    try
                    {
                        // When the dragged end is off the balloon, the balloon is shifted by the
                        // gap between that end and the layout's leader end. A computed end of
                        // (15,0) with the leader dragged to (20,3) moves the balloon by (5,3).
                        // partEnd takes the line's Z, so the shift has no Z part.
                        if (!OnBubble(tx, reference, line.EndPoint))
                        {
                            Domain.BalloonGeometry.Layout geometry = Layout(
                                tx, reference, line.StartPoint);
                            var partEnd = new Point3d(
                                geometry.LeaderEnd.X, geometry.LeaderEnd.Y, line.EndPoint.Z);
                            var delta = line.EndPoint - partEnd;
                            reference.UpgradeOpen();
                            reference.TransformBy(Matrix3d.Displacement(delta));
                        }

                        // The layout is rebuilt from the balloon's new position, and the leader
                        // end is snapped to it whenever they differ by 1e-9 or more, so the leader
                        // finishes exactly on the edge.
                        Domain.BalloonGeometry.Layout materialized = Layout(
                            tx, reference, line.StartPoint);
                        var bubbleEnd = new Point3d(
                            materialized.LeaderEnd.X, materialized.LeaderEnd.Y, 0.0);
                        if (line.EndPoint.DistanceTo(bubbleEnd) >= 1e-9)
                        {
                            line.UpgradeOpen();
                            line.EndPoint = bubbleEnd;
                        }

                        BalloonEntityMarker? pieceTip = PieceOf(leader, "tip", markers);
                        if (pieceTip is not null)
                        {
                            // The tip follows the leader start, which is the part end.
                            MoveTip(tx, pieceTip.ObjectId, line.StartPoint);
                        }
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                }
            }

            tx.Commit();
        }
        catch (System.Exception)
        {
            // 便利功能：出错也不能影响已落地的标注本体。
        }
        finally
        {
            // The flag is cleared in finally, so a failed pass does not leave later user edits
            // unrecorded.
            _updating = false;
        }
    }

    /// <summary>
    /// The block, leader and tip of one balloon instance share both InternalId and InstanceId. The
    /// first marker that matches both ids and the component is returned.
    /// </summary>
    private static BalloonEntityMarker? PieceOf(
        BalloonEntityMarker of, string component, System.Collections.Generic.IReadOnlyList<BalloonEntityMarker> markers)
    {
        return markers.FirstOrDefault(
            m => m.Component == component && m.InternalId == of.InternalId &&
                m.InstanceId == of.InstanceId);
    }
}
