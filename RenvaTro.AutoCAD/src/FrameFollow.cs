/*
 * Keeps each tolerance annotation's pieces together across the user's own commands. Attach
 * subscribes static handlers that, while a command Ignored lets through is running, snapshot each
 * annotated entity the first time it is opened for modify and record which were modified and which
 * were appended. When the command ends, OnCommandEnded drains those shared sets, gives landed
 * copies fresh instances through Renumber, then gathers model space by instance and lets Follow
 * move the untouched pieces and re-aim the leader through Bottom and Reseat, all in one
 * transaction. Update offers the same leader re-aiming to a caller that holds its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace RenvaTro.AutoCAD;

/// A hand edit to one part of an annotation's decomposition. The client moves any one piece like
/// any other entity, while an approved annotation is denoted by all of its pieces. So while a
/// session is open a reactor watches the drawing, and when a command that edited the drawing's own
/// geometry ends, every annotation with a hand-moved part is followed onto it: the rest of the
/// stack takes the moved piece's exact move, or slides with a moved leader. Copied pieces take a
/// fresh instance per copy. Only entities the client appended are renumbered.
internal static class FrameFollow
{
    /// What a moved entity was before the command: its reference plus, for a leader, its whole path.
    private sealed record Snapshot(Point3d Reference, Point3d[] Vertices);

    /// <summary>
    /// Pre-command state keyed by object. Only the first open-for-modify writes it, so it holds
    /// where an entity was before the command touched it. It is drained when the command ends.
    /// </summary>
    private static readonly Dictionary<ObjectId, Snapshot> Before = new();
    /// <summary>
    /// Annotated entities the current command modified; drained when the command ends.
    /// </summary>
    private static readonly HashSet<ObjectId> Moved = new();
    /// <summary>
    /// Annotated entities the current command appended, such as landed copies; they are renumbered
    /// and then removed from the moved set.
    /// </summary>
    private static readonly HashSet<ObjectId> Appended = new();
    /// <summary>
    /// _active is true only between the start and end of a command that Ignored lets through;
    /// _updating is raised while OnCommandEnded makes its own edits, so the reactors skip them.
    /// </summary>
    private static bool _active, _updating;
    /// <summary>
    /// How many commands are running, nested or transparent ones included.
    /// </summary>
    private static int _depth;

    /// <summary>
    /// Displacements shorter than this count as no move at all.
    /// </summary>
    private const double Eps = 1e-7;

    /// <summary>
    /// The handlers are static and share one set of state, so events from every attached document
    /// feed the same collections.
    /// </summary>
    internal static void Attach(Document document)
    {
        document.Database.ObjectOpenedForModify += OnOpenedForModify;
        document.Database.ObjectModified += OnModified;
        document.Database.ObjectAppended += OnAppended;
        document.CommandWillStart += OnCommandStarting;
        document.CommandEnded += OnCommandEnded;
        document.CommandCancelled += OnCommandStopped;
        document.CommandFailed += OnCommandStopped;
    }

    internal static void Detach(Document document)
    {
        document.Database.ObjectOpenedForModify -= OnOpenedForModify;
        document.Database.ObjectModified -= OnModified;
        document.Database.ObjectAppended -= OnAppended;
        document.CommandWillStart -= OnCommandStarting;
        document.CommandEnded -= OnCommandEnded;
        document.CommandCancelled -= OnCommandStopped;
        document.CommandFailed -= OnCommandStopped;
        // A command that closes its own document may never report its end.
        _depth = 0;
    }

    /// Commands that edit the annotation's own geometry, or undo and redo: re-balancing it from here
    /// would fight the edit itself.
    private static bool Ignored(string? command)
    {
        // A null name is treated as an empty one, which is not ignored; matching is on the
        // upper-cased global name, so case does not matter.
        var name = (command ?? "").ToUpperInvariant();
        return name.StartsWith("RENVATRO", StringComparison.Ordinal)
            || name is "U" or "UNDO" or "REDO" or "MREDO" or "OOPS";
    }

    private static void Clear()
    {
        lock (Before) Before.Clear();
        lock (Moved) Moved.Clear();
        lock (Appended) Appended.Clear();
    }

    private static void OnCommandStarting(object sender, CommandEventArgs args)
    {
        // Each outermost command starts from empty sets, whatever the previous command left behind.
        if (_depth++ > 0) return;
        Clear();
        _active = !Ignored(args.GlobalCommandName);
    }

    private static void OnCommandStopped(object sender, CommandEventArgs args)
    {
        // A cancelled or failed outermost command is never followed: its records are dropped and
        // recording stops.
        _depth = Math.Max(0, _depth - 1);
        if (_depth > 0) return;
        Clear();
        _active = false;
    }

    /// <summary>
    /// The reference is the point whose shift measures a move: a leader's last vertex (the origin
    /// when it has none), or the insertion or start point of the other kinds. Only a leader also
    /// keeps every vertex. Any other kind yields null and is never snapshotted.
    /// </summary>
    private static Snapshot? Take(Entity e) => e switch
    {
        Leader l => new Snapshot(
            l.NumVertices > 0 ? l.VertexAt(l.NumVertices - 1) : Point3d.Origin,
            Enumerable.Range(0, l.NumVertices).Select(l.VertexAt).ToArray()),
        FeatureControlFrame f => new Snapshot(f.Location, Array.Empty<Point3d>()),
        DBText t => new Snapshot(t.Position, Array.Empty<Point3d>()),
        MText m => new Snapshot(m.Location, Array.Empty<Point3d>()),
        Line ln => new Snapshot(ln.StartPoint, Array.Empty<Point3d>()),
        BlockReference b => new Snapshot(b.Position, Array.Empty<Point3d>()),
        _ => null,
    };

    // Runs inside whatever command the host is running, so it may never throw into it.
    private static void OnOpenedForModify(object sender, ObjectEventArgs args)
    {
        if (!_active || _updating) return;
        try
        {
            // Erased entities, undo replays and entities without an instance are skipped. The
            // ContainsKey check keeps later opens in the same command from overwriting the
            // pre-command state.
            if (args.DBObject is Entity e && !e.IsErased && !e.IsUndoing
                && PlateAnnotationExecutor.Instance(e) is not null)
                lock (Before)
                    if (!Before.ContainsKey(e.ObjectId) && Take(e) is { } shot)
                        Before[e.ObjectId] = shot;
        }
        catch (Exception) { }
    }

    private static void OnModified(object sender, ObjectEventArgs args)
    {
        if (!_active || _updating) return;
        try
        {
            // An entity can be marked moved without a snapshot; Follow then cannot measure a move
            // from it.
            if (args.DBObject is Entity e && !e.IsErased && !e.IsUndoing
                && PlateAnnotationExecutor.Instance(e) is not null)
                lock (Moved) Moved.Add(e.ObjectId);
        }
        catch (Exception) { }
    }

    private static void OnAppended(object sender, ObjectEventArgs args)
    {
        if (!_active || _updating) return;
        try
        {
            // Erased state is not checked here; Renumber drops erased ids later.
            if (args.DBObject is Entity e && PlateAnnotationExecutor.Instance(e) is not null)
                lock (Appended) Appended.Add(e.ObjectId);
        }
        catch (Exception) { }
    }

    private static void OnCommandEnded(object sender, CommandEventArgs args)
    {
        Dictionary<ObjectId, Snapshot> before;
        HashSet<ObjectId> moved;
        HashSet<ObjectId> appended;
        _depth = Math.Max(0, _depth - 1);
        if (_depth > 0) return;
        // Each set is copied and cleared under its own lock, so the work below runs on a stable
        // copy.
        lock (Before) { before = new Dictionary<ObjectId, Snapshot>(Before); Before.Clear(); }
        lock (Moved) { moved = new HashSet<ObjectId>(Moved); Moved.Clear(); }
        lock (Appended) { appended = new HashSet<ObjectId>(Appended); Appended.Clear(); }
        // Recording stops before the edits below, so they are never captured as the user's own.
        var active = _active;
        _active = false;
        if (!active || (moved.Count == 0 && appended.Count == 0) || Ignored(args.GlobalCommandName)
            || sender is not Document document) return;
        try
        {
            _updating = true;
            var db = document.Database;
            // The document lock and a single transaction cover both renumbering and following. An
            // exception skips Commit, so the transaction is disposed uncommitted and none of the
            // follow-up edits land.
            using var doc = document.LockDocument();
            using var tr = db.TransactionManager.StartTransaction();
            if (appended.Count > 0)
                Renumber(db, tr, appended);
            // Freshly landed copies are not moves of their group; left in, they would drag the
            // original's stock after a copy.
            moved.ExceptWith(appended);

            // A group with a hand-moved part is the client's move. The rest of the group is the
            // stock around it, which still sits where it was drawn.
            var identities = new HashSet<string>(StringComparer.Ordinal);
            // Only live pieces of this database contribute instances to follow.
            foreach (var id in moved)
                if (!id.IsErased && id.Database == db && tr.GetObject(id, OpenMode.ForRead) is Entity e
                    && PlateAnnotationExecutor.Instance(e) is { } identity)
                    identities.Add(identity);
            if (identities.Count > 0)
            {
                var pieces = new Dictionary<string, List<Entity>>(StringComparer.Ordinal);
                var models = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Every model-space piece that shares a moved instance is gathered, moved or not,
                // so Follow sees the whole group.
                foreach (ObjectId id in models)
                {
                    if (id.IsErased) continue;
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    if (PlateAnnotationExecutor.Instance(e) is not { } instance || !identities.Contains(instance)) continue;
                    if (!pieces.TryGetValue(instance, out var list)) pieces[instance] = list = new List<Entity>();
                    list.Add(e);
                }
                foreach (var group in pieces.Values)
                    Follow(group, moved, before);
            }
            tr.Commit();
        }
        catch (Exception) { }
        finally { _updating = false; }
    }

    /// Follows one annotation's pieces onto the part the command moved: either a moved piece of the
    /// stack, or, failing that, its moved leader.
    private static void Follow(
        List<Entity> pieces,
        HashSet<ObjectId> moved,
        Dictionary<ObjectId, Snapshot> before)
    {
        // A lone piece has nothing to follow it.
        if (pieces.Count < 2) return;
        // The leader is an anchor, not part of the stack; every other piece follows.
        var anchor = pieces.OfType<Leader>().FirstOrDefault(l =>
        {
            var part = PlateAnnotationExecutor.Identity(l);
            return part is not null
                && part.Value.Item1.EndsWith("-leader", StringComparison.Ordinal);
        });
        var followers = pieces.Where(p => !ReferenceEquals(p, anchor)).ToArray();
        if (followers.Length == 0) return;
        var frames = followers.OfType<FeatureControlFrame>().ToArray();
        // True when the command modified the leader itself.
        bool createdAnchor = anchor is not null && moved.Contains(anchor.ObjectId);

        // The group's own move: the first moved member reveals it, and the stock that was already
        // in place takes exactly that move.
        var datum = followers.Select(e =>
                moved.Contains(e.ObjectId) && before.TryGetValue(e.ObjectId, out var old)
                && Take(e) is { } now && now.Reference.DistanceTo(old.Reference) > Eps
                    ? now.Reference - old.Reference : (Vector3d?)null)
            .FirstOrDefault(v => v is not null);
        // Example: a frame snapshotted at (10,5) and now at (13,9) gives a move of (3,4). Every
        // follower the command did not touch shifts by (3,4). Moved followers already carry their
        // own move.
        if (datum is { } move)
        {
            foreach (var e in followers)
                if (!moved.Contains(e.ObjectId))
                {
                    e.UpgradeOpen();
                    e.TransformBy(Matrix3d.Displacement(move));
                }
            // A leader that was moved by hand keeps the path the client drew.
            if (anchor is null || createdAnchor || anchor.NumVertices < 2) return;
            // Because the frames have just moved, the nearest one is sought at the leader's old
            // end shifted by the move. In both branches vertex 0, the leader's start, stays where
            // it is.
            if (frames.Length > 0)
                Reseat(anchor, Bottom(frames, anchor.VertexAt(anchor.NumVertices - 1) + move));
            else
            {
                anchor.UpgradeOpen();
                for (int i = 1; i < anchor.NumVertices; i++)
                    anchor.SetVertexAt(i, anchor.VertexAt(i) + move);
            }
            return;
        }

        // The client moved the leader alone: the rest of the stack slides with it, and the leader
        // is re-aimed at the frame where it lands.
        if (anchor is null || !createdAnchor
            || !before.TryGetValue(anchor.ObjectId, out var reference)
            || reference.Vertices.Length != anchor.NumVertices || reference.Vertices.Length < 2) return;
        // own is the displacement of the leader's end. The snapshot's vertex count had to match,
        // so the indices line up.
        int last = anchor.NumVertices;
        var own = anchor.VertexAt(last - 1) - reference.Vertices[last - 1];
        // Without a frame, a three-point leader whose elbow stayed put keeps its ledge level, and
        // the stack shifts sideways with the ledge.
        if (frames.Length == 0 && last == 3 && own.Length > Eps)
        {
            // Example: the elbow stays at (10,0) and the end goes from (20,0) to (5,2). The end is
            // levelled to (5,0), the ledge's left end moves from x 10 to x 5, and the stack shifts
            // by (-5,0,0). Dragging the end out to the right instead leaves the left end at 10 and
            // the stack in place.
            if (anchor.VertexAt(1).DistanceTo(reference.Vertices[1]) < Eps)
            {
                var elbow = anchor.VertexAt(1);
                var tip = new Point3d(anchor.VertexAt(2).X, elbow.Y, elbow.Z);
                anchor.UpgradeOpen();
                anchor.SetVertexAt(2, tip);
                var full = new Vector3d(Math.Min(elbow.X, tip.X) - Math.Min(reference.Vertices[1].X, reference.Vertices[2].X), 0, 0);
                if (full.Length > Eps)
                    foreach (var e in followers) { e.UpgradeOpen(); e.TransformBy(Matrix3d.Displacement(full)); }
                return;
            }
        }
        Vector3d? slide = own.Length > Eps ? own : null;
        // When the end did not move, a leader without frames that has an elbow uses the elbow's
        // displacement instead.
        if (slide is null && frames.Length == 0 && last > 2)
        {
            var moved2d = anchor.VertexAt(1) - reference.Vertices[1];
            if (moved2d.Length > Eps) slide = moved2d;
        }
        if (slide is null) return;
        foreach (var e in followers) { e.UpgradeOpen(); e.TransformBy(Matrix3d.Displacement(slide.Value)); }
        // The frames move first, so the leader is reseated on the frame nearest its end's new
        // place. Without frames, every vertex after the start is rebuilt from the snapshot shifted
        // by the slide, which restores the pre-command shape.
        if (frames.Length > 0)
            Reseat(anchor, Bottom(frames, anchor.VertexAt(last - 1)));
        else
        {
            anchor.UpgradeOpen();
            for (int i = 1; i < last; i++)
                anchor.SetVertexAt(i, reference.Vertices[i] + slide.Value);
        }
    }

    /// Copied pieces carry the instance of what they were copied from; each set of them that lands
    /// together takes a fresh instance of its own.
    private static void Renumber(Database db, Transaction tx, HashSet<ObjectId> appended)
    {
        // Only live appended pieces of this database that carry an instance are renumbered.
        var fresh = appended.Where(id => !id.IsErased && id.Database == db)
            .Select(id => (Entity)tx.GetObject(id, OpenMode.ForRead))
            .Where(e => PlateAnnotationExecutor.Instance(e) is not null).ToList();
        if (fresh.Count == 0) return;
        var identities = fresh.Select(PlateAnnotationExecutor.Instance).ToHashSet(StringComparer.Ordinal);
        // The pieces already in the drawing that share those instances.
        var existing = new Dictionary<string, List<Entity>>(StringComparer.Ordinal);
        var models = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Appended ids are skipped, so this collects only the originals.
        foreach (ObjectId id in models)
        {
            if (id.IsErased || appended.Contains(id)) continue;
            if (tx.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            if (PlateAnnotationExecutor.Instance(e) is not { } identity || !identities.Contains(identity)) continue;
            if (!existing.TryGetValue(identity, out var list)) existing[identity] = list = new List<Entity>();
            list.Add(e);
        }
        foreach (var group in fresh.GroupBy(e => PlateAnnotationExecutor.Instance(e), StringComparer.Ordinal))
        {
            // A copied set whose instance has no original left in model space keeps that instance.
            if (!existing.TryGetValue(group.Key!, out var reference)) continue;
            var extents = reference.Select(Box).Aggregate(Union);
            // Pieces within the original's size of one another belong to the same copy.
            var size = Math.Max(1, Math.Max(extents.MaxPoint.X - extents.MinPoint.X,
                                             extents.MaxPoint.Y - extents.MinPoint.Y));
            // No more pieces than the original: they are one copy.
            var allKept = group.Count() <= reference.Count;
            // Each cluster is keyed by the centre of its first member. Example: an original 40
            // wide and 10 high gives size 40. Copying it twice lands six pieces against three
            // originals, so they are clustered, and a piece more than 40 from every cluster's
            // first centre starts another copy.
            var arcs = new List<(Point3d At, List<Entity> Pieces)>();
            foreach (var e in group)
            {
                var at = Center(Box(e));
                // With allKept every piece joins the single first cluster, whatever its distance.
                var arc = allKept ? (arcs.Count > 0 ? 0 : -1)
                    : arcs.FindIndex(c => c.At.DistanceTo(at) <= size);
                if (arc < 0)
                {
                    arcs.Add((at, new List<Entity>()));
                    arc = arcs.Count - 1;
                }
                arcs[arc].Pieces.Add(e);
            }
            // Each copy takes a fresh instance.
            foreach (var (_, pieces) in arcs)
            {
                // Format "N" gives 32 hex digits without hyphens.
                var instance = Guid.NewGuid().ToString("N");
                foreach (var p in pieces) SetInstance(p, instance);
            }
        }
    }

    private static Extents3d Box(Entity e)
    {
        // When the extents cannot be computed, the entity counts as a point at its reference, or
        // at the origin for kinds Take does not handle.
        try { return e.GeometricExtents; }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            var at = Take(e)?.Reference ?? Point3d.Origin;
            return new Extents3d(at, at);
        }
    }

    private static Extents3d Union(Extents3d a, Extents3d b)
    {
        a.AddExtents(b);
        return a;
    }

    /// <summary>
    /// Z is set to 0, so clustering distances are measured in plan only.
    /// </summary>
    private static Point3d Center(Extents3d e) => new(
        (e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0);

    /// Writes the instance into the fourth value of the piece's RENVATRO_ANNOT xdata.
    private static void SetInstance(Entity e, string instance)
    {
        using var x = e.GetXDataForApplication("RENVATRO_ANNOT");
        // Pieces without this xdata, or with fewer than four values, are left unchanged.
        if (x is null) return;
        var values = x.AsArray();
        if (values.Length < 4) return;
        // The replacement keeps the old value's type code; only the value changes.
        values[3] = new TypedValue(values[3].TypeCode, instance);
        // The entity may arrive open for read, so it is upgraded before the xdata is replaced.
        e.UpgradeOpen();
        using var y = new ResultBuffer(values);
        e.XData = y;
    }

    /// The frame nearest the leader's foot.
    private static FeatureControlFrame Bottom(FeatureControlFrame[] frames, Point3d at) => frames
        .MinBy(f =>
        {
            var box = f.GeometricExtents;
            // Scores the distance from the point to the frame's box, zero inside it, squared
            // because only the order matters. Example: box x 0..10, y 0..4 with point (13,8) gives
            // dx 3, dy 4 and a score of 25. Both callers pass a non-empty array.
            var dx = Math.Max(0, Math.Max(box.MinPoint.X - at.X, at.X - box.MaxPoint.X));
            var dy = Math.Max(0, Math.Max(box.MinPoint.Y - at.Y, at.Y - box.MaxPoint.Y));
            return dx * dx + dy * dy;
        })!;

    /// Ends the leader at the middle of the frame's side facing the leader's start, levelling a
    /// three-point leader's elbow with it.
    private static void Reseat(Leader leader, FeatureControlFrame frame)
    {
        var box = frame.GeometricExtents;
        var mid = (box.MinPoint.Y + box.MaxPoint.Y) / 2;
        // Example: for a frame spanning x 100..140 and y 20..30, a leader starting at x 50 ends at
        // (100,25), and one starting at x 150 ends at (140,25).
        var sideways = leader.VertexAt(0).X <= (box.MinPoint.X + box.MaxPoint.X) / 2 ? box.MinPoint.X : box.MaxPoint.X;
        var end = new Point3d(sideways, mid, 0);
        var last = leader.NumVertices - 1;
        // When the end is already in place the leader is never opened for write.
        if (leader.VertexAt(last).DistanceTo(end) < 1e-9) return;
        leader.UpgradeOpen();
        // Giving the elbow the same Y keeps a three-point leader's last segment horizontal.
        if (leader.NumVertices == 3)
        {
            var elbow = leader.VertexAt(1);
            leader.SetVertexAt(1, new Point3d(elbow.X, mid, 0));
        }
        leader.SetVertexAt(last, end);
    }

    /// Re-aims the leader of the frame's annotation at the frame's current middle. False when the
    /// annotation has no leader of its own.
    internal static bool Update(Database db, Transaction tx, Autodesk.AutoCAD.DatabaseServices.ObjectId frameId)
    {
        // Returns false when the id is not a frame or the frame carries no instance.
        if (tx.GetObject(frameId, OpenMode.ForRead) is not FeatureControlFrame frame
            || PlateAnnotationExecutor.Instance(frame) is not { } instance) return false;
        var models = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Takes the first live model-space leader that shares the frame's instance and has a part
        // name ending in -leader. Its edits ride the caller's transaction, which is not committed
        // here.
        var leader = models.Cast<ObjectId>()
            .Where(x => !x.IsErased && x.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Leader))))
            .Select(x => (Leader)tx.GetObject(x, OpenMode.ForRead))
            .FirstOrDefault(l => PlateAnnotationExecutor.Instance(l) == instance
                && PlateAnnotationExecutor.Identity(l) is { } id && id.Item1.EndsWith("-leader", StringComparison.Ordinal));
        // A leader with fewer than two vertices has no end to move, so it reports false like a
        // missing one.
        if (leader is null || leader.NumVertices < 2) return false;
        Reseat(leader, frame);
        return true;
    }
}
