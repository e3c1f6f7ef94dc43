/*
 * Writes bill-of-materials rows into a drawing database inside one caller-supplied transaction.
 * When balloons are enabled, it also adds numbered balloons with leaders. It then draws the table
 * and checks that rows and balloon links agree. The plate overload turns a plate layout into an
 * anchor point and obstacle boxes, then hands off to the general overload. The general overload
 * adds rows first and pairs each target point with the created row at the same index. It places
 * balloons through a batch arranger, falls back to a ring search per target, and renumbers rows in
 * balloon order before writing data back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class PlateBomExecutor
{
    /// <summary>
    /// The single anchor is an interior plate point 3·s in from the outline, shifted by the top
    /// view's origin; the technical box, caller boxes and table box all become obstacles.
    /// </summary>
    internal static string[] Add(Database db, Transaction tx, PlateDrawingArguments p, PlateLayout layout, string[] partHandles, IEnumerable<LayoutBox>? occupied = null, List<string>? notes = null)
    {
        double s = layout.Scale; var rel = PlateDrawingTools.InteriorPoint(p, 3 * s); var anchor = new CadPoint(layout.TopOrigin.X + rel.X, layout.TopOrigin.Y + rel.Y); var avoid = new List<LayoutBox>(); var technicalBox = layout.TechnicalBox; if (technicalBox is not null) avoid.Add(technicalBox); avoid.AddRange(occupied ?? []); var tableBox = layout.TableBox; if (tableBox is not null) avoid.Add(tableBox);
        // The whole layout bounds act as the one view box, and no sub-views or explicit anchors
        // are passed, so the plate's parts list supplies the accessory targets.
        return Add(db, tx, layout.Frame, s, PlateDrawingTools.BomDrafts(p), p.Balloons, p.Parts, anchor, new LayoutBox(layout.Bounds.Left, layout.Bounds.Bottom, layout.Bounds.Right, layout.Bounds.Top), partHandles, avoid, null, notes);
    }

    internal static string[] Add(Database db, Transaction tx, FrameOptions sheet, double s, BomRowDraft[] drafts, bool balloons, PlatePartItem[] accessories, CadPoint partAnchor, LayoutBox views, string[] partHandles, IEnumerable<LayoutBox> occupied, IReadOnlyList<LayoutBox>? subViews = null, List<string>? notes = null, IReadOnlyList<CadPoint>? anchors = null)
    {
        // Handles arrive as hexadecimal strings, parsed to 64-bit handle values and opened
        // read-only.
        BlockReference Ref(string h) => (BlockReference)tx.GetObject(db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0), OpenMode.ForRead);
        var title = sheet ?? throw new CadOperationException("title_missing", "明细表和球标需要带标题栏的图框。");
        // Refuses a drawing that already holds rows, so every row read afterwards was created here
        // and the index-based pairing below holds.
        if (BomDataNative.Read(db, tx).Rows.Length != 0) throw new CadOperationException("bom_existing_data", "当前图纸已有明细数据，本任务不会覆盖；请在新图纸中绘制或先核对原表。");
        var data = BomDataNative.Read(db, tx); var created = new List<Guid>();
        // Each BomData.Add must yield exactly one row whose id is not yet recorded, or Single
        // throws; created therefore lists ids in draft order, and created[i] is later paired with
        // targets[i].
        foreach (var draft in drafts) { data = BomData.Add(data, draft); created.Add(data.Rows.Single(r => !created.Contains(r.InternalId)).InternalId); }
        var relation = BalloonAssociationNative.Read(db, tx); var handles = new List<string>();
        if (balloons)
        {
            // Obstacles are the frame's avoid boxes, every view box, the caller's boxes and, next,
            // each part's extents.
            var area = CompositeLayout.For(title); var viewBoxes = subViews is { Count: > 0 } ? subViews.ToList() : [views]; var obstacles = new List<LayoutBox>(area.Avoid); obstacles.AddRange(viewBoxes); obstacles.AddRange(occupied);
            BlockReference[] refs = partHandles.Select(Ref).ToArray();
            foreach (var part in refs) { var extents = part.GeometricExtents; obstacles.Add(new LayoutBox(extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y)); }
            var bubbles = new List<LayoutBox>(); var leaders = new List<(CadPoint, CadPoint)>(); double radius = 5 * s, gap = 2 * s;
            // Free demands a square of side 2·(radius+gap), which is 14·s, lying wholly inside the
            // frame region and clear of all obstacles and of the bubbles placed so far.
            bool Free(CadPoint c) { var b = new LayoutBox(c.X - radius - gap, c.Y - radius - gap, c.X + radius + gap, c.Y + radius + gap); return area.Region.Contains(b) && !obstacles.Any(b.Overlaps) && !bubbles.Any(b.Overlaps); }
            // The target's own box and any obstacle that contains the anchor are ignored, so a
            // leader may start inside its part; other leaders block only on proper crossings.
            bool CleanSegment(CadPoint a, CadPoint b, LayoutBox own) => !obstacles.Where(o => !ReferenceEquals(o, own) && (o.Left > a.X || a.X > o.Right || o.Bottom > a.Y || a.Y > o.Top)).Concat(bubbles).Any(o => Crosses(a, b, o)) && !leaders.Any(l => Intersects(a, b, l.Item1, l.Item2));
            CadPoint Choose(CadPoint anchor, LayoutBox own)
            {
                double clearance = 4 * s; var best = new List<CadPoint>();
                // Rings of Chebyshev radius r on a 4·s grid are scanned outward. The first ring
                // with a hit sets budget to ceil(r·1.415), because a farther ring can hold a
                // nearer point: a corner hit at r=3 lies 4.24 cells away, an axis cell on ring 4
                // only 4, so rings up to 5 are still scanned.
                for (int budget = int.MaxValue, r = 1; r <= 80 && r <= budget; r++)
                {
                    for (int dy = -r; dy <= r; dy++) for (int dx = -r; dx <= r; dx++)
                        {
                            // Skips interior cells, which smaller rings already covered.
                            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                            var center = new CadPoint(anchor.X + dx * clearance, anchor.Y + dy * clearance);
                            if (Free(center) && CleanSegment(anchor, center, own)) best.Add(center);
                        }
                    if (best.Count > 0 && budget == int.MaxValue) budget = (int)Math.Ceiling(r * 1.415);
                }
                // Of all collected candidates, the one at the smallest Euclidean distance from the
                // anchor wins.
                if (best.Count > 0) return best.MinBy(c => Math.Pow(c.X - anchor.X, 2) + Math.Pow(c.Y - anchor.Y, 2));
                // With a notes list the balloon is parked at a fixed (12·s, 12·s) offset without
                // any clearance check; without one the whole call fails.
                if (notes != null) { notes.Add("有球标附近空间较紧，已放在零件旁边，可按需挪动。"); return new CadPoint(anchor.X + 12 * s, anchor.Y + 12 * s); }
                throw new CadOperationException("sheet_layout_conflict", "图框内没有足够空白放置球标，请加大图幅；本次未绘图。");
            }
            // A target's own box is the first view containing its anchor, or null when none does.
            var targets = new List<(CadPoint, LayoutBox)>(); LayoutBox ViewOf(CadPoint a) => viewBoxes.FirstOrDefault(b => b.Left <= a.X && a.X <= b.Right && b.Bottom <= a.Y && a.Y <= b.Top);
            if (anchors != null) targets.AddRange(anchors.Select(a => (a, ViewOf(a))));
            else targets.Add((partAnchor, ViewOf(partAnchor)));
            // Accessory targets are derived only when no explicit anchors are given; they follow
            // the part anchor so each lines up with the next created row.
            var fallbackAccessories = anchors == null ? (accessories ?? []) : [];
            foreach (var item in fallbackAccessories)
            {
                // First throws when no part reference carries the accessory's catalog id.
                var part = refs.First(r => BuiltInPartIdentityNative.Read(r, tx)?.CatalogId == item.Id); var e = part.GeometricExtents;
                var boreSampled = MaterialPoint(tx, part, s);
                // Without a sampled point the anchor sits 12% across the part at mid-height:
                // extents 0..50 by 0..20 give (6, 10).
                var cc = boreSampled ?? new CadPoint((e.MinPoint.X + 0.12 * (e.MaxPoint.X - e.MinPoint.X)), (e.MinPoint.Y + e.MaxPoint.Y) / 2);
                // Picks the part's own obstacle box by matching coordinates, so its leader can
                // leave the part without counting as a crossing.
                var centre = obstacles.FirstOrDefault(o => Math.Abs(o.Left - e.MinPoint.X) < 1e-9 && Math.Abs(o.Bottom - e.MinPoint.Y) < 1e-9 && Math.Abs(o.Right - e.MaxPoint.X) < 1e-9 && Math.Abs(o.Top - e.MaxPoint.Y) < 1e-9);
                targets.Add((cc, centre));
            }
            var boxes = viewBoxes.Concat(refs.Select(part => { var b = part.GeometricExtents; return new LayoutBox(b.MinPoint.X, b.MinPoint.Y, b.MaxPoint.X, b.MaxPoint.Y); })).ToArray();
            // The arranger labels around the union of all views and part extents.
            var region = new LayoutBox(boxes.Min(b => b.Left), boxes.Min(b => b.Bottom), boxes.Max(b => b.Right), boxes.Max(b => b.Top));
            var planned = BalloonLayout.Arrange(targets.Select((t, i) => new BalloonTarget(created[i], t.Item1)).ToArray(), region, area.Region, area.Avoid.Concat(occupied).ToArray(), s);
            if (planned.Count > 0)
            {
                // Rows follow the arranger's balloon order, and created ids it left unplaced are
                // appended so every new row keeps a number.
                data = BalloonOrdering.Renumber(data, BalloonLayout.Order(planned, true).Concat(created).Distinct().ToArray(), out _);
            }
            foreach (var spot in planned)
            {
                // Planned balloons and leaders join the collision lists before any fallback
                // search, so fallback placements keep clear of them.
                bubbles.Add(BalloonLayout.Box(spot.LineCenter, s));
                leaders.Add((spot.Anchor, spot.LeaderEnd));
            }
            for (int i = 0; i < targets.Count; i++)
            {
                var plannedSpot = planned.FirstOrDefault(p => p.Key == created[i]);
                // Targets the arranger skipped go through the ring search, and their box and
                // leader are recorded so later targets avoid them.
                var center = plannedSpot?.LineCenter ?? Choose(targets[i].Item1, targets[i].Item2);
                if (plannedSpot == null) { bubbles.Add(new LayoutBox(center.X - radius - gap, center.Y - radius - gap, center.X + radius + gap, center.Y + radius + gap)); leaders.Add((targets[i].Item1, center)); }
                var row = data.Rows.Single(r => r.InternalId == created[i]);
                var layout = RenvaTro.Domain.BalloonGeometry.CreateLineForFrame(
                    new RenvaTro.Domain.BalloonGeometry.Point(targets[i].Item1.X, targets[i].Item1.Y),
                    new RenvaTro.Domain.BalloonGeometry.Point(center.X, center.Y),
                    s);
                // The balloon shows the row's current sequence, so this step must come after
                // renumbering.
                var handle = BalloonEntityExecutor.Append(db, tx, row.InternalId, row.Sequence, Guid.NewGuid().ToString("N"), layout);
                relation = BalloonAssociations.Register(relation, data, row.InternalId, handle); handles.Add(handle);
            }
        }
        // Rows and associations are stored before the table is drawn, because the consistency
        // check reads them back.
        BomDataNative.Write(db, tx, data); BalloonAssociationNative.Write(db, tx, relation);
        BomTableExecutor.Draw(db, tx, data); handles.AddRange(BomTableExecutor.OwnedHandles(db, tx));
        var consistency = System.Text.Json.JsonSerializer.Deserialize<BomConsistencyReport>(BomConsistencyExecutor.Execute(db, tx, false).Data!.Value)!;
        // && binds tighter than ||, so the registered count is tested only when balloons were
        // requested; the row count must always equal the draft count.
        if (!consistency.IsConsistent || consistency.BomRows != drafts.Length || balloons && consistency.RegisteredCount != drafts.Length) throw new CadOperationException("bom_consistency_failed", "明细表与球标关联核验未通过，本次未绘图。");
        return handles.ToArray();
    }
    // Choose an interior line that actually meets geometry and has a wall to each side,
    // instead of the bbox centreline.
    private static CadPoint? MaterialPoint(Transaction tx, BlockReference reference, double s)
    {
        // Only non-erased curves on the named contour layer are used, copied into drawing
        // coordinates; the copies are owned here and disposed in finally.
        var definition = (BlockTableRecord)tx.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        var curves = new List<Curve>();
        try
        {
            foreach (ObjectId id in definition)
            {
                if (id.IsErased
                    || tx.GetObject(id, OpenMode.ForRead) is not Curve curve
                    || curve is Xline or Ray
                    || curve.Layer != "1轮廓实线层")
                    continue;
                curves.Add((Curve)curve.GetTransformedCopy(reference.BlockTransform));
            }
            if (curves.Count == 0) return null;
            var extents = reference.GeometricExtents;
            double needed = 0.5 * s;
            // Scan heights start at mid-height and alternate outward in 8% steps.
            foreach (var fraction in new[] { 0.5, 0.42, 0.58, 0.34, 0.66, 0.26, 0.74, 0.18, 0.82, 0.10, 0.90 })
            {
                var y = extents.MinPoint.Y + fraction * (extents.MaxPoint.Y - extents.MinPoint.Y);
                // The cutter reaches one unit past the extents so edges lying on the boundary are
                // still hit.
                var start = new Point3d(extents.MinPoint.X - 1, y, 0);
                var finish = new Point3d(extents.MaxPoint.X + 1, y, 0);
                using var cutter = new Line(start, finish);
                var xs = new List<double>();
                foreach (var curve in curves)
                {
                    var hits = new Point3dCollection();
                    try { cutter.IntersectWith(curve, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                    foreach (Point3d p in hits) xs.Add(p.X);
                }
                // Crossings are sorted and merged within 1e-6, so a vertex shared by two curves
                // counts once.
                var unique = xs.OrderBy(v => v).Aggregate(new List<double>(), (list, v) => { if (list.Count == 0 || v - list[^1] > 1e-6) list.Add(v); return list; });
                // The first two crossings bound the leftmost strip, which must be at least 0.5·s
                // wide; the point goes halfway in but at most 3·s past its left wall, so with s=1
                // and crossings 10 and 30, x=13.
                if (unique.Count >= 2 && unique[1] - unique[0] >= needed)
                    return new CadPoint(unique[0] + Math.Min((unique[1] - unique[0]) / 2, 3 * s), y);
            }
            return null;
        }
        finally { foreach (var c in curves) c.Dispose(); }
    }
    private static bool Crosses(CadPoint a, CadPoint b, LayoutBox box)
    {
        // Liang–Barsky clipping narrows the segment's parameter range [t0,t1] against each box
        // side.
        double t0 = 0, t1 = 1; bool Clip(double p, double q)
        {
            // A segment parallel to a side counts only when strictly inside that slab, so one
            // lying on an edge never crosses.
            if (Math.Abs(p) < 1e-12) return q > 0;
            double t = q / p; if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; } else { if (t < t0) return false; if (t < t1) t1 = t; } return true;
        }
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        // The clipped part must have positive length, so touching a box at a single point is not a
        // crossing.
        return Clip(-dx, a.X - box.Left) && Clip(dx, box.Right - a.X) && Clip(-dy, a.Y - box.Bottom) && Clip(dy, box.Top - a.Y) && t1 - t0 > 1e-9;
    }
    private static bool Intersects(CadPoint a, CadPoint b, CadPoint c, CadPoint d)
    {
        double Cross(CadPoint o, CadPoint p, CadPoint q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        var f1 = Cross(c, d, a); var f2 = Cross(c, d, b); var f3 = Cross(a, b, c); var f4 = Cross(a, b, d);
        // Only proper crossings count: any zero orientation, such as a shared endpoint or a
        // collinear overlap, returns false.
        return ((f1 > 0 && f2 < 0) || (f1 < 0 && f2 > 0)) && ((f3 > 0 && f4 < 0) || (f3 < 0 && f4 > 0));
    }
}
