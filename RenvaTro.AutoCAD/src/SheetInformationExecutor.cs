/*
 * Fills a drafted sheet's information area inside one caller-owned transaction: parts-list rows
 * bound to committed entity handles, numbered balloons, and a numbered notes block. The
 * argument-level Draw turns stage receipts into flange, bolt and protected handle lists. The
 * lower-level Draw then reads the effective frame, derives the inner rectangle and checks the
 * bolts against hole positions before it writes anything. Every placement is tested against the
 * frame and against the bounds of protected entities. A conflict throws CadOperationException, and
 * some of these throws happen after writes have already been made in the same transaction.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;
namespace RenvaTro.AutoCAD;

static class SheetInformationExecutor
{
    /// <summary>
    /// Returns the box used for collision tests. A point gives a zero-size box at its position, and
    /// text whose string is empty or whitespace gives null, so it never counts as an obstacle.
    /// Every other entity uses its GeometricExtents.
    /// </summary>
    internal static Extents3d? Bounds(Entity entity) => entity switch
    {
        DBPoint p => new Extents3d(p.Position, p.Position),
        DBText t when string.IsNullOrWhiteSpace(t.TextString) => null,
        _ => entity.GeometricExtents
    };

    /// <summary>
    /// Returns true only when the plan has a frame and a current frame exists whose origin differs
    /// from it by more than 1e-6 in X or Y. No plan frame, or no current frame, gives false.
    /// </summary>
    internal static bool SecondSheet(Database db, Transaction tx, SheetDrawingArguments plan)
    {
        if (plan.Frame is null) return false;
        try
        {
            var frame = FrameExecutor.Current(db, tx);
            return frame is not null &&
                (Math.Abs(frame.Value.Options.Origin.X - plan.Frame.Origin.X) > 0.000001 ||
                 Math.Abs(frame.Value.Options.Origin.Y - plan.Frame.Origin.Y) > 0.000001);
        }
        // A second child is intentionally in the current drawing before this
        // independent tool is requested. Its existing effective title is the
        // profile authority; task inputs cannot move or resize that frame.
        catch (CadOperationException error) when (error.Code == "frame_ambiguous") { return true; }
    }

    /// <summary>
    /// Turns receipt ids into handle lists before delegating. Flange handles are read only when
    /// items exist, and bolt handles only when an item is sourced from bolts. The handles of every
    /// present receipt become protected obstacles.
    /// </summary>
    internal static string[] Draw(Database db, Transaction tx, SheetInformationArguments args)
    {
        var protectedHandles = new List<string>();
        string[] flange = [], bolts = [];
        if (args.Plan.Information.Items is { Length: > 0 })
        {
            if (args.FlangeReceiptId is null) throw new CadOperationException("flange_receipt_missing", "缺少本任务法兰提交证据，未填写图纸信息。");
            var receipt = SheetDrawingExecutor.RequireReceipt(db, tx, args.FlangeReceiptId);
            // The receipt must still match the canonical plan's source before its handles are
            // accepted as the flange rows' target.
            SheetDetailExecutor.ValidateSource(db, tx, SheetDetails.Canonical(args.Plan), receipt);
            flange = receipt.Handles;
        }
        if (args.Plan.Views is not null)
        {
            // Confirm at least the base view survived before overlap checks.
            // Drawing still binds precisely to the detail-child identity.
            SheetViewContext.Require(db, tx, SheetDetails.Canonical(args.Plan));
            // Views in the plan require a views receipt, because its handles are what the balloons
            // and the table must avoid.
            if (args.ViewsReceiptId is null) throw new CadOperationException("sheet_views_missing", "缺少本任务视图阶段证据，未填写明细和球标。");
        }
        // Null ids are skipped, so a stage with no receipt adds no obstacles.
        foreach (var id in new[] { args.FlangeReceiptId, args.BoltReceiptId, args.DimensionsReceiptId, args.ViewsReceiptId }.Where(id => id is not null))
            protectedHandles.AddRange(SheetDrawingExecutor.RequireReceipt(db, tx, id!).Handles);
        if (args.Plan.Information.Items is { } items && items.Any(i => i.Source == "bolts"))
        {
            if (args.BoltReceiptId is null) throw new CadOperationException("bolt_receipt_missing", "缺少实际螺栓提交证据，不能填写数量或放球标。");
            bolts = SheetDrawingExecutor.RequireReceipt(db, tx, args.BoltReceiptId).Handles;
        }
        return Draw(db, tx, args.Plan, flange, bolts, [.. protectedHandles]);
    }

    /// <summary>
    /// Checks every fact before writing anything. Returns the handles this call placed: table
    /// entities, then this call's balloon markers, then the notes text.
    /// </summary>
    internal static string[] Draw(Database db, Transaction tx, SheetDrawingArguments plan, string[] flange, string[] bolts, string[] protectedHandles)
    {
        var options = plan.Information;
        var items = options.Items ?? [];
        var requirements = options.TechnicalRequirements ?? [];
        FrameOptions frame;
        // When a second low-level child is present, the existing title block
        // is the authority. Ignore any duplicated geometry/title inputs so a
        // later independent information tool never repositions it.
        if (SecondSheet(db, tx, plan))
        {
            // On a second sheet no rows or balloons are added and the plan frame is used as given,
            // so only technical notes can still be placed.
            items = [];
            options = options with { Balloons = false };
            frame = plan.Frame!;
        }
        else
        {
            // The frame is rebuilt from the stored effective snapshot rather than from the plan,
            // so plan geometry cannot move it.
            var effective = FrameExecutor.Read(db, tx).Data!.Value;
            var snapshot = JsonSerializer.Deserialize<FrameSnapshot>(effective)!;
            frame = new(snapshot.Paper, snapshot.Orientation, snapshot.Scale, new(snapshot.OriginX, snapshot.OriginY),
                snapshot.Binding, snapshot.Divisions, snapshot.CenterMarks, snapshot.DraftTitle, snapshot.Additional);
        }
        if (!frame.DraftTitle) throw new CadOperationException("title_missing", "图纸信息需要启用标题栏的图框。");
        var layout = FrameTools.Layout(frame);
        var s = frame.Scale;
        // Layout gives inner corners in unscaled sheet units, which are scaled by s and offset by
        // the origin. For example, origin X 1000, InnerFirst.X 25 and s 2 give left = 1050.
        double left = frame.Origin.X + layout.InnerFirst.X * s, right = frame.Origin.X + layout.InnerOpposite.X * s,
            bottom = frame.Origin.Y + layout.InnerFirst.Y * s, top = frame.Origin.Y + layout.InnerOpposite.Y * s;

        // Resolve every fact before changing the data row or drawing anything.
        if (items.Any(i => i.Source == "flange") && flange.Length == 0)
            throw new CadOperationException("flange_receipt_missing", "法兰实体缺失，未填写明细。");
        if (items.Any(i => i.Source == "bolts"))
        {
            // The first two flange circles are skipped, and the next HoleCount circles are the
            // holes. Bolt b must sit on hole b, so the order of the bolt handles matters.
            var positions = SheetDrawingTools.Geometry(plan.Flange).Circles.Skip(2).Take(plan.Flange.HoleCount).ToArray();
            if (bolts.Length != positions.Length) throw new CadOperationException("bolt_count_mismatch", "实际螺栓数量与孔位不一致，未填写明细。");
            for (int b = 0; b < bolts.Length; b++)
            {
                // Handles are hexadecimal strings. Each must resolve to a block reference that
                // carries the plan's bolt catalog id and lies within 1e-8 of its hole center.
                if (tx.GetObject(db.GetObjectId(false, new(Convert.ToInt64(bolts[b], 16)), 0), OpenMode.ForRead) is not BlockReference r
                    || BuiltInPartIdentityNative.Read(r, tx)?.CatalogId != plan.Bolts.PartId || r.Position.DistanceTo(new Point3d(positions[b].Center.X, positions[b].Center.Y, 0)) > 1e-8)
                    throw new CadOperationException("bolt_source_mismatch", "实际螺栓规格或位置已变化，未填写明细。");
            }
        }

        Extents3d? HandleBounds(string handle) =>
            Bounds((Entity)tx.GetObject(db.GetObjectId(false, new(Convert.ToInt64(handle, 16)), 0), OpenMode.ForRead));

        var sheetHandles = new List<string>();
        var bom = BomDataNative.Read(db, tx);
        // Rows are never added to a BOM that already has rows. With no items this check does not
        // apply.
        if (items.Length != 0 && bom.Rows.Length != 0) throw new CadOperationException("bom_existing_data", "当前图纸已有明细数据，本任务不会覆盖；请先核对原表或使用新图纸。");
        var associations = BalloonAssociationNative.Read(db, tx);
        // Holds the ids of rows added by this call. It is used to find each new row and later to
        // select only this call's balloon markers.
        var createdRows = new HashSet<Guid>();
        var sourceBindings = new List<SheetSourceBinding>();
        var bubbleCenters = new List<CadPoint>();
        var obstacles = protectedHandles.Select(HandleBounds).Where(b => b.HasValue).Select(b => b!.Value).ToList();

        // A balloon is a circle of radius 5*s. It must lie inside the inner frame above a band
        // 56*s high at the bottom, keep centers at least 12*s apart (two radii plus clearance),
        // and stay 2*s clear of every obstacle box. With s = 1, centers 11 apart are rejected.
        bool CanPlaceBubble(CadPoint c)
        {
            double radius = 5 * s, clearance = 2 * s;
            if (c.X - radius < left || c.X + radius > right || c.Y - radius < bottom + 56 * s || c.Y + radius > top) return false;
            if (bubbleCenters.Any(p => Math.Pow(p.X - c.X, 2) + Math.Pow(p.Y - c.Y, 2) < Math.Pow(2 * radius + clearance, 2))) return false;
            return !obstacles.Any(b => c.X + radius + clearance > b.MinPoint.X && c.X - radius - clearance < b.MaxPoint.X
                && c.Y + radius + clearance > b.MinPoint.Y && c.Y - radius - clearance < b.MaxPoint.Y);
        }

        CadPoint FindBubbleCenter(CadPoint preferred)
        {
            // Candidates lie on square rings with a 12*s pitch. Ring k holds 8k points, so 20
            // rings test up to 1680 points beyond the preferred one.
            if (CanPlaceBubble(preferred)) return preferred;
            // Search square rings of growing size around the preferred point.
            for (int ring = 1; ring <= 20; ring++)
                for (int dy = -ring; dy <= ring; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == ring)
                        {
                            CadPoint candidate = new(preferred.X + dx * 12 * s, preferred.Y + dy * 12 * s);
                            if (CanPlaceBubble(candidate)) return candidate;
                        }
            throw new CadOperationException("sheet_layout_conflict", "已尝试自动避让，但图框内没有足够空间放置球标。请增大图幅或调整视图布局；本阶段未提交。");
        }

        if (items.Any())
        {
            // Reserve the future table footprint so balloons avoid it.
            var provisional = BomData.Empty();
            // Quantities are filled exactly as in the real rows so the laid-out table has its
            // final size. The bounding box of its line endpoints becomes an obstacle for balloons.
            foreach (var item in items)
                provisional = BomData.Add(provisional, item.Row with { Quantity = (item.Source == "flange" ? 1 : bolts.Length).ToString(CultureInfo.InvariantCulture) });
            var table = BomTableGeometry.Layout(provisional, frame);
            var points = table.Lines.SelectMany(l => new[] { l.Start, l.End }).ToArray();
            obstacles.Add(new(new(points.Min(p => p.X), points.Min(p => p.Y), 0), new(points.Max(p => p.X), points.Max(p => p.Y), 0)));
        }
                foreach (var item in items)
        {
                var quantity = item.Source == "flange" ? 1 : bolts.Length;
                bom = BomData.Add(bom, item.Row with { Quantity = quantity.ToString(CultureInfo.InvariantCulture) });
                // The BOM started empty, so after each Add exactly one row is not yet in
                // createdRows. Single picks that row and throws otherwise.
                var row = bom.Rows.Single(r => createdRows.All(id => r.InternalId != id));
                createdRows.Add(row.InternalId);
                var targetHandles = item.Source == "flange" ? flange : bolts;
                // The binding is recorded even when balloons are off, tying the row's quantity to
                // a copy of its source handles and their fingerprint.
                sourceBindings.Add(new(row.InternalId, item.Source, [.. targetHandles], SheetDrawingExecutor.Fingerprint(db, tx, targetHandles), quantity));
                if (!options.Balloons) continue;
                // The flange leader points at the outer rim at 135 degrees, offset r·√2/2 left and
                // up from the center; a diameter of 200 gives an offset of (-70.71, +70.71). The
                // bolt leader points at the first bolt's insertion point.
                CadPoint target = item.Source == "flange"
                    ? new(plan.Flange.Center.X - plan.Flange.OuterDiameter / 2 * 0.7071067811865476, plan.Flange.Center.Y + plan.Flange.OuterDiameter / 2 * 0.7071067811865476)
                    : new(((BlockReference)tx.GetObject(db.GetObjectId(false, new(Convert.ToInt64(bolts[0], 16)), 0), OpenMode.ForRead)!).Position.X, ((BlockReference)tx.GetObject(db.GetObjectId(false, new(Convert.ToInt64(bolts[0], 16)), 0), OpenMode.ForRead)!).Position.Y);
                // An explicit balloon position wins. Otherwise the balloon goes 30*s above the
                // flange's top: to the left for the flange (clamped to 10*s inside the left edge),
                // or 38*s past the rim on the right for bolts.
                CadPoint preferred = item.BalloonPosition ?? (item.Source == "flange"
                    ? new(Math.Max(left + 10 * s, plan.Flange.Center.X - plan.Flange.OuterDiameter / 2 - 10 * s), plan.Flange.Center.Y + plan.Flange.OuterDiameter / 2 + 30 * s)
                    : new(plan.Flange.Center.X + plan.Flange.OuterDiameter / 2 + 38 * s, plan.Flange.Center.Y + plan.Flange.OuterDiameter / 2 + 30 * s));
                var center = FindBubbleCenter(preferred);
                var geometry = BalloonGeometry.CreateLineForFrame(new(target.X, target.Y), new(center.X, center.Y), s);
                // Centers closer than 10*s, which is two radii, are treated as overlapping
                // balloons.
                if (bubbleCenters.Any(c => Math.Pow(c.X - center.X, 2) + Math.Pow(c.Y - center.Y, 2) < Math.Pow(10 * s, 2)))
                    throw new CadOperationException("sheet_layout_conflict", "两个球标相互重叠，请分别指定球标位置。");
                // Keep both the knockout and its target anchor in the same
                // frame/page before ownership is committed.
                bubbleCenters.Add(center);
                if (center.X - 5 * s < left || center.X + 5 * s > right || center.Y - 5 * s < bottom || center.Y + 5 * s > top)
                    throw new CadOperationException("sheet_layout_conflict", "球标超出图框，请调整球标位置。");
                // Each protected entity's bounds are reread here and tested with no clearance.
                foreach (var protectedHandle in protectedHandles)
                {
                    var bounds = Bounds((Entity)tx.GetObject(db.GetObjectId(false, new(Convert.ToInt64(protectedHandle, 16)), 0), OpenMode.ForRead));
                    if (bounds is { } b && center.X + 5 * s > b.MinPoint.X && center.X - 5 * s < b.MaxPoint.X && center.Y + 5 * s > b.MinPoint.Y && center.Y - 5 * s < b.MaxPoint.Y)
                        throw new CadOperationException("sheet_layout_conflict", "球标与视图或尺寸重叠，请调整球标位置。");
                }
                // The balloon is tied to the row's internal id and sequence number, with a fresh
                // 32-hex-digit id.
                var bubble = BalloonEntityExecutor.Append(db, tx, row.InternalId, row.Sequence, Guid.NewGuid().ToString("N"), geometry);
                associations = BalloonAssociations.Register(associations, bom, row.InternalId, bubble);
        }
        if (items.Length != 0)
        {
            // The data, associations and bindings are written before the table is drawn from the
            // same bom.
            BomDataNative.Write(db, tx, bom);
            // Register each independently-resolved detail target before the
            // guarded reread. This allows first/second sheets to keep separate
            // quantities and lets every later update relocate the same target.
            BalloonAssociationNative.Write(db, tx, associations);
            SheetSourceBindings.Write(db, tx, sourceBindings);
            // Layout is the single writer of BOM text entities and BalloonEntity.
            BomTableExecutor.Draw(db, tx, bom);
            // OwnedHandles returns every table entity, so the union below covers the whole table.
            sheetHandles.AddRange(BomTableExecutor.OwnedHandles(db, tx));
            Extents3d? tableBounds = null;
            // Extents3d is a struct, so the union is grown on a copy and stored back each time.
            foreach (var handle in sheetHandles)
            {
                if (Bounds((Entity)tx.GetObject(db.GetObjectId(false, new(Convert.ToInt64(handle, 16)), 0), OpenMode.ForRead)) is { } b)
                {
                    if (tableBounds is { } current)
                    {
                        current.AddExtents(b);
                        tableBounds = current;
                    }
                    else tableBounds = b;
                }
            }
            // Any overlap between the table's union box and a protected entity's box, with no
            // clearance, aborts the stage.
            if (tableBounds is { } arc)
                foreach (var protectedHandle in protectedHandles)
                    if (Bounds((Entity)tx.GetObject(db.GetObjectId(false, new(Convert.ToInt64(protectedHandle, 16)), 0), OpenMode.ForRead)) is { } b
                        && arc.MaxPoint.X > b.MinPoint.X && arc.MinPoint.X < b.MaxPoint.X
                        && arc.MaxPoint.Y > b.MinPoint.Y && arc.MinPoint.Y < b.MaxPoint.Y)
                        throw new CadOperationException("sheet_layout_conflict", "明细表与视图或尺寸重叠，请调整视图位置；本阶段未提交。");
            // Resolve only ownership identities so a newly-owned knockout
            // TEXT cannot masquerade as its BalloonEntity protected anchor.
            var createdBubbleIds = BalloonEntityMarkers.ReadAll(db, tx).Where(m => createdRows.Contains(m.InternalId)).Select(m => m.Handle).ToArray();
            sheetHandles.AddRange(createdBubbleIds);
            // The report must be consistent, and when balloons are on, exactly one balloon must be
            // registered per item.
            var report = JsonSerializer.Deserialize<BomConsistencyReport>(BomConsistencyExecutor.Execute(db, tx, false).Data!.Value)!;
            if (!report.IsConsistent || (options.Balloons && report.RegisteredCount != items.Length))
                throw new CadOperationException("bom_consistency_failed", "明细表与球标关联核验未通过，本阶段已回滚。");
        }

        if (requirements.Length != 0)
        {
            // Numbers the notes from 1, producing "1. first" and "2. second" joined by newlines.
            var notes = string.Join("\n", requirements.Select((note, index) => $"{index + 1}. {note}"));
            // Backslashes and braces are escaped so note text cannot act as MText formatting, and
            // each newline becomes a \P paragraph break. The TopLeft attachment makes Location the
            // block's top-left corner.
            var text = new MText { Location = new(left, top, 0), Width = options.TechnicalWidth * s, TextHeight = options.TextHeight * s, Contents = TechNote.Heading(options.TextHeight) + notes.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}").Replace("\n", "\\P"), Attachment = AttachmentPoint.TopLeft };
            text.SetDatabaseDefaults(db);
            text.Layer = "6文字层"; text.ColorIndex = 256;
            // Wait for this target's effective style before sizing and placing.
            text.TextStyleId = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
            ((BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(text);
            tx.AddNewlyCreatedDBObject(text, true);
            // Measure collisions after placement, using final geometry.
            var occupied = protectedHandles.Concat(sheetHandles).Select(HandleBounds).Where(b => b.HasValue).Select(b => b!.Value).ToArray();
            var gap = 3 * s;
            bool fits = false;
            // Only line wrapping is allowed here; the text height is never
            // reduced. Try each width in turn, then alternative blank positions.
            foreach (var width in new[] { options.TechnicalWidth, 100d, 120d, 150d, 60d, 40d, 20d }.Distinct())
            {
                text.Width = width * s;
                text.Location = new(left, top, 0);
                // The offsets measured at (left, top) relate Location to the real extents, so a
                // candidate box can be predicted at any point without moving the text.
                var initial = text.GeometricExtents; var xOffset = initial.MinPoint.X - left; var yOffset = initial.MaxPoint.Y - top;
                double blockWidth = initial.MaxPoint.X - initial.MinPoint.X, height = initial.MaxPoint.Y - initial.MinPoint.Y;
                // A block that cannot fit inside the frame with a gap on each side skips to the
                // next width.
                if (blockWidth > right - left - 2 * gap || height > top - bottom - 2 * gap) continue;
                // The predicted box is screened first, and only then is the text moved and its
                // real extents rechecked. The bottom-right area, 180*s wide and 56*s tall, is
                // excluded. A failed test leaves the text at the last tried point.
                bool Fits(CadPoint p)
                {
                    Extents3d candidate = new(new(p.X + xOffset, p.Y + yOffset - height, 0), new(p.X + xOffset + blockWidth, p.Y + yOffset, 0));
                    if (candidate.MinPoint.X < left || candidate.MaxPoint.X > right || candidate.MinPoint.Y < bottom || candidate.MaxPoint.Y > top
                        || (candidate.MaxPoint.X > right - TechnicalNoteLayout.TitleWidth * s && candidate.MinPoint.Y < bottom + TechnicalNoteLayout.TitleHeight * s)
                        || occupied.Any(b => candidate.MaxPoint.X + gap > b.MinPoint.X && candidate.MinPoint.X - gap < b.MaxPoint.X && candidate.MaxPoint.Y + gap > b.MinPoint.Y && candidate.MinPoint.Y - gap < b.MaxPoint.Y))
                        return false;
                    text.Location = new(p.X, p.Y, 0);
                    var e = text.GeometricExtents;
                    return !(e.MinPoint.X < left || e.MaxPoint.X > right || e.MinPoint.Y < bottom || e.MaxPoint.Y > top
                        || (e.MaxPoint.X > right - TechnicalNoteLayout.TitleWidth * s && e.MinPoint.Y < bottom + TechnicalNoteLayout.TitleHeight * s)
                        || occupied.Any(b => e.MaxPoint.X + gap > b.MinPoint.X && e.MinPoint.X - gap < b.MaxPoint.X && e.MaxPoint.Y + gap > b.MinPoint.Y && e.MinPoint.Y - gap < b.MaxPoint.Y));
                }
                // By default the block's location sits (width + 10)*s left of the right edge and
                // 15*s below the top.
                CadPoint preferred = options.TechnicalPosition ?? new(right - (width + 10) * s, top - 15 * s);
                if (Fits(preferred)) { fits = true; break; }
                // Scans rows from top to bottom and each row from right to left in 10*s steps. The
                // loop bounds keep the predicted box a gap away from the frame.
                for (double y = top - gap - yOffset; y >= bottom + height + gap - yOffset && !fits; y -= 10 * s)
                    for (double x = right - blockWidth - gap - xOffset; x >= left + gap - xOffset; x -= 10 * s)
                        if (Fits(new(x, y))) { fits = true; break; }
                if (fits) break;
            }
            if (!fits) throw new CadOperationException("sheet_layout_conflict", "已尝试技术要求自动换位和换行，仍没有足够空白区域。文字内容和字高未缩减，请增大图幅或减少本页内容；本阶段未提交。");
            // Handle.ToString gives the hexadecimal form used by every handle list here.
            sheetHandles.Add(text.Handle.ToString());
        }
        return [.. sheetHandles];
    }
}
