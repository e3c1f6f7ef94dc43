/*
 * Validates and applies four kinds of annotation to a user selection inside a transaction the
 * caller supplies: tolerance suffixes on dimension text, leader-style roughness marks on straight
 * edges, a datum symbol on one edge, and geometric tolerance frames on edges or dimensions. Each
 * kind has a Preflight that runs the same checking helper as its Apply and discards the result, so
 * every deterministic error is raised before anything is written. The helpers follow one sequence.
 * Common checks the selection token and size. Build then gathers model-space obstacles once, and
 * Site finds each edge's outward side by ray-crossing parity. Within a loop, each placement is
 * added to the obstacles for the items after it. Objects that cannot be placed are skipped and
 * reported rather than failing the group, unless nothing at all could be placed.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>给已选对象加注：尺寸公差、粗糙度、基准、形位公差框格。</summary>
public static class SelectedAnnotationExecutor
{
    /// <summary>在桥上游提交前先把整组的保护校验做完（图层锁定、容差错误、
    /// 形位公差规范不合法、尺寸文字被覆盖）：这些都是确定性的规格错误，
    /// 让它们在执行线程开写事务之前就失败，而不是失去一个应当成功的操作。
    /// 不抛异常即通过；必须与 Apply 的保护检查一一对应。</summary>
    public static void Preflight(Document document, Transaction tx, DimensionToleranceArguments arguments)
    {
        // The computed changes are thrown away and only the exceptions matter, so Dimensions must
        // perform every check that Apply relies on.
        Dimensions(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));
    }

    public static void Preflight(Document document, Transaction tx, SelectedRoughnessArguments arguments)
    {
        // Edges runs the whole placement here, including the model-space scan, but nothing is
        // drawn because CreateLeader is only called from Apply.
        Edges(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));
    }

    public static ToolExecutionResult Execute(Document document, Transaction tx, DimensionToleranceArguments arguments)
    {
        // Execute resolves the selection from the document through
        // EditingExecutor.ValidateSelection, then hands it to Apply, which works on the database
        // alone.
        return Apply(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));
    }

    public static ToolExecutionResult Execute(Document document, Transaction tx, SelectedRoughnessArguments arguments)
    {
        return Apply(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));
    }

    public static ToolExecutionResult Apply(Database db, Transaction tx,
        DimensionToleranceArguments arguments, EditingSelection selection)
    {
        // Every dimension is checked before the first write, so a locked layer or overridden text
        // on any one of them leaves the whole group untouched.
        var (dims, suffix, skipped) = Dimensions(db, tx, arguments, selection);
        foreach (var (id, text) in dims)
            ((Dimension)tx.GetObject(id, OpenMode.ForWrite)).DimensionText = text;
        // Display strips formatting codes from the suffix for the message, and skipped counts the
        // non-dimension objects in the selection.
        var summary = $"已为 {dims.Count} 个尺寸加公差 {Display(suffix)}，测量值保持关联"
                      + (skipped > 0 ? $"；跳过 {skipped} 个非尺寸对象" : "") + "。";
        // dims always has at least one entry here because Dimensions throws no_dimension
        // otherwise; the first handle is returned with the result.
        return ToolExecutionResult.Completed(summary, dims[0].Id.Handle.ToString());
    }

    public static ToolExecutionResult Apply(Database db, Transaction tx,
        SelectedRoughnessArguments arguments, EditingSelection selection)
    {
        // 先沿边方向自动排：能排出位置的照旧标，排不出的（密排孔、跟图框或
        // 已有内容贴死）跳过，报清楚哪些跳了、该用哪条命令手动补。
        var (placed, skipped) = Edges(db, tx, arguments, selection);
        // The null-forgiving operator relies on Edges having already thrown invalid_roughness for
        // a value that does not normalize.
        var value = RoughnessSymbol.Normalize(arguments.Value)!;
        // One leader is drawn per placement, using the anchor, knee and direction worked out in
        // Edges. placed is never empty because Edges throws no_free_space otherwise, so created[0]
        // exists.
        var created = placed.Select(p => PlateAnnotationExecutor.CreateLeader(
            db, tx, p.Anchor, p.Knee, p.Direction, value, p.Scale, "roughness-selected").Handle.ToString()).ToArray();
        return ToolExecutionResult.Completed(
            $"已为 {created.Length} 条边标注粗糙度 {value}（引线式，可拖动）。" + Skipped(skipped, "CCD"),
            created[0]);
    }

    /// <summary>
    /// Returns an empty string when nothing was skipped. Otherwise it shows at most five reasons:
    /// for seven skipped objects the text gives the count 7, the first five reasons and a trailing
    /// ellipsis, then names the command for adding them by hand.
    /// </summary>
    private static string Skipped(List<string> skipped, string command)
        => skipped.Count == 0 ? "" :
            $"\n提醒：跳过 {skipped.Count} 个对象（{string.Join("；", skipped.Take(5))}{(skipped.Count > 5 ? "…" : "")}），"
            + $"可用 CAD 命令 {command} 点选补标。";

    /// <summary>
    /// Turns the internal suffix into readable text. %%p is the AutoCAD plus-minus control code.
    /// The brace, \H and \S pieces are MText height and stacking codes, and the ^ stack separator
    /// becomes a space.
    /// </summary>
    internal static string Display(string suffix)
        => suffix.Replace("%%p", "±").Replace("{\\H0.7x;\\S", "").Replace("^", " ").Replace(";}", "");

    // ---------------------------------------------------------------- 尺寸

    private static void Common(Database db, Transaction tx, EditingSelection selection, string token)
    {
        // The resolved selection must carry the token that the arguments name; otherwise it is
        // reported as expired.
        if (selection.Token != token) throw new CadOperationException("selection_expired", "选择标识不匹配。");
        // Rejects an empty selection, more than 256 ids, and any repeated id, which would make the
        // count after Distinct smaller.
        if (selection.Ids.Length is 0 or > 256 || selection.Ids.Distinct().Count() != selection.Ids.Length)
            throw new CadOperationException("invalid_selection", "请选择1至256个不重复对象。");
        // The drawing-level precondition runs after the selection checks, so a bad selection is
        // reported first.
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
    }

    private static (List<(ObjectId Id, string Text)> Dims, string Suffix, int skipped) Dimensions(
        Database db, Transaction tx, DimensionToleranceArguments arguments, EditingSelection selection)
    {
        // The order decides which error is reported: selection problems first, then an unusable
        // tolerance, then problems with individual objects.
        Common(db, tx, selection, arguments.SelectionId);
        // Suffix returns null for a tolerance it cannot express and fills reason, which becomes
        // the error message.
        var suffix = ToleranceNotation.Suffix(arguments.Tolerance, out var reason)
                     ?? throw new CadOperationException("invalid_tolerance", reason + "；尚未修改。");
        var changes = new List<(ObjectId, string)>();
        var skipped = 0;
        foreach (var id in selection.Ids)
        {
            // Comparing UnmanagedObject pointers checks that the id belongs to this database and
            // not to another open drawing.
            if (id.IsNull || id.IsErased || id.Database.UnmanagedObject != db.UnmanagedObject)
                throw new CadOperationException("object_missing", "所选对象已删除或不属于本图纸。");
            // Objects that are not dimensions are counted and passed over rather than rejected, so
            // a mixed selection still works.
            if (tx.GetObject(id, OpenMode.ForRead) is not Dimension dim) { skipped++; continue; }
            // One locked layer fails the whole group, because this method only collects changes
            // and Apply writes them later.
            if (((LayerTableRecord)tx.GetObject(dim.LayerId, OpenMode.ForRead)).IsLocked)
                throw new CadOperationException("layer_locked", "尺寸所在图层锁定，整组未修改。");
            // A null from Apply means the text no longer holds the measured value, so adding a
            // tolerance to it is refused.
            var text = ToleranceNotation.Apply(dim.DimensionText, suffix)
                       ?? throw new CadOperationException("dimension_text_overridden", $"尺寸 {id.Handle} 的文字已改成固定文字（不含测量值），请先恢复测量值；整组未修改。");
            changes.Add((id, text));
        }
        // Throws when the selection contained no dimension; otherwise the list holds at least one
        // entry, which Apply depends on.
        return changes.Count == 0
            ? throw new CadOperationException("no_dimension", "选择中没有尺寸，请先选中要加公差的尺寸。")
            : (changes, suffix, skipped);
    }

    /// <summary>
    /// Direction comes from SymbolPlacement.Direction. Box is the placed symbol's footprint, which
    /// is fed back as an obstacle for the next edge.
    /// </summary>
    private sealed record EdgePlacement(CadPoint Anchor, CadPoint Knee, int Direction, double Scale, LayoutBox Box);

    /// <summary>模型空间只遍历一次，逐条边判断时共用。</summary>
    private sealed record Scene(List<LayoutBox> Obstacles, List<LayoutBox> Text, List<Curve> Contours, List<LayoutBox> Geometry);

    /// <summary>
    /// Scans model space once per call and sorts each entity into the scene lists used by Site and
    /// by the frame search.
    /// </summary>
    private static Scene Build(Database db, Transaction tx, EditingSelection selection)
    {
        var model = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var scene = new Scene(new List<LayoutBox>(), new List<LayoutBox>(), new List<Curve>(), new List<LayoutBox>());
        foreach (var id in model)
        {
            var entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
            // Block references whose block name starts with this prefix are dropped before
            // anything else, so they add no contour, obstacle or text.
            if (entity is BlockReference br && ((BlockTableRecord)tx.GetObject(br.BlockTableRecord, OpenMode.ForRead))
                    .Name.StartsWith("RENVATRO_GF_FRAME_", StringComparison.Ordinal)) continue;   // 本工具拼的图框不算障碍
            // Curves become contours before the selection check, so selected edges still take part
            // in crossing counts; Site leaves out only the edge under test.
            if (entity is Curve contour) scene.Contours.Add(contour);  // 零件自己的几何：判断边的外侧用
            // 本轮选中的对象不算障碍
            if (selection.Ids.Contains(id)) continue;
            Extents3d extents;
            // Entities whose extents cannot be computed throw here and are left out of the
            // obstacles.
            try { extents = entity.GeometricExtents; } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            // Extents with the maximum below the minimum describe an empty box, and such an entity
            // is skipped.
            if (extents.MaxPoint.X < extents.MinPoint.X || extents.MaxPoint.Y < extents.MinPoint.Y) continue;
            // Half a drawing unit of padding on every side keeps placed symbols from touching
            // existing geometry.
            scene.Obstacles.Add(new LayoutBox(extents.MinPoint.X - 0.5, extents.MinPoint.Y - 0.5,
                                              extents.MaxPoint.X + 0.5, extents.MaxPoint.Y + 0.5));
            // Dimensions block roughness and datum placement through Obstacles. The frame search
            // uses only Geometry and Text, so dimension extents do not block frames.
            if (entity is not Dimension)
                scene.Geometry.Add(scene.Obstacles[^1]);                // 非尺寸对象另记为零件几何
            // Text entries are zero-size points here; Site and the frame search enlarge them once
            // the sheet scale is known.
            if (entity is Dimension d) scene.Text.Add(new LayoutBox(d.TextPosition.X, d.TextPosition.Y,
                d.TextPosition.X, d.TextPosition.Y));               // 尺寸文字先只记插入点
        }
        return scene;
    }

    /// <summary>
    /// Strict counterpart of LinesOrSkip, used by the datum path with maximum 1. Any object that is
    /// not a flat line of non-zero length aborts the whole group instead of being skipped, and more
    /// than maximum lines is also an error.
    /// </summary>
    private static List<Line> Lines(Database db, Transaction tx, EditingSelection selection,
                                    string command, int maximum)
    {
        var lines = new List<Line>();
        foreach (var id in selection.Ids)
        {
            if (id.IsNull || id.IsErased || id.Database.UnmanagedObject != db.UnmanagedObject)
                throw new CadOperationException("object_missing", "所选对象已删除或不属于本图纸。");
            // Both end Z values within 1e-8 keep the line on the XY plane, and a length below 1e-6
            // is rejected so that Site can normalize the direction.
            if (tx.GetObject(id, OpenMode.ForRead) is not Line line
                || line.Length < 1e-6 || Math.Abs(line.StartPoint.Z) > 1e-8 || Math.Abs(line.EndPoint.Z) > 1e-8)
                // 多段线、圆弧、样条：CAD 的边命令处理，不在这里碰（不静默跳）
                throw new CadOperationException("unsupported_edge",
                    $"对象 {id.Handle} 不是平面直线；多段线、圆弧等请用 CAD 命令 {command} 点选标注。整组未执行。");
            lines.Add(line);
        }
        if (lines.Count > maximum)
            throw new CadOperationException("too_many_edges", $"一次最多选择 {maximum} 条边，请分组。");
        return lines;
    }

    /// <summary>一条边标注前要查的事（对 CCD/XW/JZ 一样）：中点、往零件外侧走的方向
    /// （某一侧穿轮廓数为奇数即为内侧，反方向就是外侧 --- 射线微斜约 0.78 度避开端点和交点）、
    /// 要避开的包围盒、本图允许的标注范围。</summary>
    private static EdgeSite Site(Database db, Transaction tx, Line line, Scene scene,
                                 IEnumerable<LayoutBox> placed, string command)
    {
        // Z is dropped; the roughness and datum paths have already required it to be near zero.
        var start = new CadPoint(line.StartPoint.X, line.StartPoint.Y);
        var end = new CadPoint(line.EndPoint.X, line.EndPoint.Y);
        var length = line.Length;
        var mid = new CadPoint((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        // Unit direction along the edge; length is non-zero because every caller rejects lines of
        // length about 1e-6 or less.
        var dir = new CadPoint((end.X - start.X) / length, (end.Y - start.Y) / length);
        // n1 is dir turned 90 degrees counterclockwise and n2 is dir turned clockwise. An edge
        // from (0,0) to (10,0) gives dir (1,0), n1 (0,1) and n2 (0,-1).
        var n1 = new CadPoint(-dir.Y, dir.X);
        var n2 = new CadPoint(dir.Y, -dir.X);
        // Only curves on the edge's own layer count as the outline, and the edge itself is
        // excluded because the rays start on it.
        var contours = scene.Contours.Where(c => c.LayerId == line.LayerId && c.ObjectId != line.ObjectId).ToArray();
        // For the bottom edge of a rectangle spanning 0..10 by 0..5, mid is (5,0). The upward n1
        // ray crosses the top edge once (odd, inside) and the downward n2 ray crosses nothing
        // (even, outside), so normal becomes n2.
        var c1 = Crossings(contours, mid, n1);
        var c2 = Crossings(contours, mid, n2);
        var inside1 = c1 % 2 == 1;
        var inside2 = c2 % 2 == 1;
        // Equal parity on both sides, as with an open edge or stray lines on the part layer,
        // leaves the outside undecided. Callers that handle batches catch this code and skip the
        // edge.
        if (inside1 == inside2)        // 两边都是内侧或都是外侧：判断不了（悬空边、零件层里混着别的线）
            throw new CadOperationException("edge_side_ambiguous",
                $"无法判断边 {line.Handle} 的外侧（不在封闭轮廓上），请用 CAD 命令 {command} 点选标注。"
                + $"整组未执行。（两侧穿越 {c1}/{c2}，同层轮廓 {contours.Length} 个）");
        var normal = inside1 ? n2 : n1;
        // Scale and frame are looked up at the edge midpoint, so edges on different sheets get
        // their own scale and region.
        var scale = SheetFrames.Scale(db, tx, mid);
        var frame = SheetFrames.At(db, tx, mid);
        // Without a sheet frame, the region is effectively unbounded at plus or minus 1e8.
        var region = frame is null ? new LayoutBox(-1e8, -1e8, 1e8, 1e8) : CompositeLayout.For(frame).Region;      // 有图框时限定在本图框的布图区内
        var regionCanvas = frame is null ? Array.Empty<LayoutBox>() : CompositeLayout.For(frame).Avoid;
        // 文字块按插入点向四周外延
        var textBoxes = scene.Text.Select(t => new LayoutBox(
            t.Left - 6 * scale, t.Bottom - 3 * scale, t.Left + 6 * scale, t.Bottom + 3 * scale)).ToArray();
        // placed holds the boxes already laid down in this call. A box for which
        // SheetFrames.Inside holds at the midpoint is dropped when it is wider than four times the
        // edge length. For a 20-long edge, such a box 100 wide is ignored while one 80 wide still
        // blocks.
        var blocked = scene.Obstacles.Concat(regionCanvas).Concat(placed)
                           .Where(o => !SheetFrames.Inside(o, mid) || o.Right - o.Left <= length * 4).ToArray();
        return new EdgeSite(line, mid, normal, length, scale, region, blocked, textBoxes);
    }

    /// <summary>把选中的直线边标上粗糙度：逐条排位，排不出的跳过并记下原因。</summary>
    private static (List<EdgePlacement> Placed, List<string> Skipped) Edges(
        Database db, Transaction tx, SelectedRoughnessArguments arguments, EditingSelection selection)
    {
        // Validation runs in this order: selection, roughness value, layers, then objects, and
        // each check fails before model space is scanned.
        Common(db, tx, selection, arguments.SelectionId);
        if (RoughnessSymbol.Normalize(arguments.Value) is null)
            throw new CadOperationException("invalid_roughness", "粗糙度写成 Ra 3.2 或 Rz 12.5；尚未修改。");
        RequireLayers(db, tx);
        // Unlike the datum path, unsupported objects and anything past 12 lines become skip
        // reasons rather than errors.
        var (lines, skipped) = LinesOrSkip(db, tx, selection, 12);
        // Built once after filtering and shared by every edge in the batch.
        var scene = Build(db, tx, selection);

        var placed = new List<EdgePlacement>();
        foreach (var line in lines)
        {
            EdgeSite site;
            // Each site sees the boxes placed so far. Only the ambiguous-side error is turned into
            // a skip; any other error still aborts the group.
            try { site = Site(db, tx, line, scene, placed.Select(p => p.Box), "CCD"); }
            catch (CadOperationException ex) when (ex.Code == "edge_side_ambiguous")
            { skipped.Add($"边 {line.Handle} 不在封闭轮廓上，判断不出外侧"); continue; }
            // A null result means no free spot was found around the edge.
            var spot = PlateAnnotationExecutor.Place(site.Mid, site.Normal, site.Length, site.Scale,
                site.Region, site.Blocked, site.Text);
            if (spot is null) { skipped.Add($"边 {line.Handle} 外侧附近没有空位"); continue; }
            // 每条放下的引线都记进避让表，下一条边就不会压上它
            placed.Add(new EdgePlacement(spot.Value.Anchor, spot.Value.Knee, SymbolPlacement.Direction(spot.Value.Anchor, spot.Value.Knee, site.Normal), site.Scale, spot.Value.Box));
        }
        // If every edge was skipped, the call fails and quotes the first three reasons, so a
        // preflight stops the group before any write.
        return placed.Count == 0
            ? throw new CadOperationException("no_free_space", "选中的对象都标不上粗糙度（" + string.Join("；", skipped.Take(3)) + "），请用 CAD 命令 CCD 手动点选。尚未修改。")
            : (placed, skipped);
    }

    /// <summary>
    /// Ids missing from this database still fail the whole group. Non-line or non-flat objects, and
    /// lines past maximum, become skip reasons. Ids after the limit are still checked for
    /// existence.
    /// </summary>
    private static (List<Line> Lines, List<string> Skipped) LinesOrSkip(Database db, Transaction tx, EditingSelection selection, int maximum)
    {
        var lines = new List<Line>();
        var skipped = new List<string>();
        foreach (var id in selection.Ids)
        {
            if (id.IsNull || id.IsErased || id.Database.UnmanagedObject != db.UnmanagedObject)
                throw new CadOperationException("object_missing", "所选对象已删除或不属于本图纸。");
            if (tx.GetObject(id, OpenMode.ForRead) is not Line line || line.Length < 1e-6
                || Math.Abs(line.StartPoint.Z) > 1e-8 || Math.Abs(line.EndPoint.Z) > 1e-8)
                skipped.Add($"对象 {id.Handle} 不是平面直线");
            else if (lines.Count >= maximum)
                skipped.Add($"边 {id.Handle} 超出一次 {maximum} 条的上限");
            else lines.Add(line);
        }
        return (lines, skipped);
    }

    /// <summary>
    /// Both named layers must exist. Only the first is also checked for being unlocked.
    /// </summary>
    private static void RequireLayers(Database db, Transaction tx)
    {
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!layers.Has("7标注层") || !layers.Has("6文字层"))
            throw new CadOperationException("layer_missing", "请先初始化GB图层（建立图框或执行标注初始化）。");
        if (((LayerTableRecord)tx.GetObject(layers["7标注层"], OpenMode.ForRead)).IsLocked)
            throw new CadOperationException("layer_locked", "7标注层已锁定，整组未执行。");
    }

    // ---------------------------------------------------------------- 基准

    public static void Preflight(Document document, Transaction tx, SelectedDatumArguments arguments)
    {
        // Datum performs every check and finds the spot, so the preflight fails for exactly the
        // cases the execution would.
        Datum(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));
    }

    public static ToolExecutionResult Execute(Document document, Transaction tx, SelectedDatumArguments arguments)
        => Apply(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));

    public static ToolExecutionResult Apply(Database db, Transaction tx,
        SelectedDatumArguments arguments, EditingSelection selection)
    {
        var (anchor, knee, scale, letter) = Datum(db, tx, arguments, selection);
        // This is the only write in the datum path; the anchor and knee come from PlaceDatum.
        var handle = GeometricAnnotationExecutor.CreateDatum(db, tx, anchor, knee, letter, scale, "datum-selected");
        return ToolExecutionResult.Completed($"已把选中边标为基准 {letter}（可拖动，三角形贴在表面）。", handle.Handle.ToString());
    }

    private static (CadPoint Anchor, CadPoint Knee, double Scale, string Letter) Datum(
        Database db, Transaction tx, SelectedDatumArguments arguments, EditingSelection selection)
    {
        Common(db, tx, selection, arguments.SelectionId);
        RequireLayers(db, tx);
        // Letters collects the datum letters already in the drawing, and NextLetter picks from
        // that set when the caller gives no letter.
        var letters = GeometricAnnotationExecutor.Letters(db, tx);
        var letter = arguments.Letter ?? GeometricTolerance.NextLetter(letters);
        if (!GeometricTolerance.ValidLetter(letter))
            throw new CadOperationException("invalid_datum", "基准字母无效；尚未修改。");
        // A letter that is already in use is rejected rather than duplicated.
        if (letters.Contains(letter))
            throw new CadOperationException("datum_exists", $"图中已有基准 {letter}，请换一个字母；尚未修改。");
        // Exactly one object is required, and this is checked before Lines examines its type.
        if (selection.Ids.Length != 1)
            throw new CadOperationException("invalid_selection", "标基准时只选一条直线边。");
        // Lines throws unsupported_edge for anything but a flat line, naming the JZ command.
        var line = Lines(db, tx, selection, "JZ", 1)[0];
        // Uses a fresh scene and no earlier placements. An ambiguous side is not caught here, so
        // it fails the call.
        var side = Site(db, tx, line, Build(db, tx, selection), Array.Empty<LayoutBox>(), "JZ");
        var spot = GeometricAnnotationExecutor.PlaceDatum(side.Mid, side.Normal, side.Length, side.Scale,
            side.Region, side.Blocked, side.Text)
            ?? throw new CadOperationException("no_free_space", $"边 {line.Handle} 外侧附近没有空位放基准符号，请用 CAD 命令 JZ 手动指定位置。尚未修改。");
        return (spot.Anchor, spot.Center, side.Scale, letter);
    }

    // ---------------------------------------------------------------- 形位公差

    public static void Preflight(Document document, Transaction tx, SelectedGeometricArguments arguments)
    {
        // With execute false no frame is created, and estimated frame sizes drive the search.
        Geometric(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false), execute: false);
    }

    public static ToolExecutionResult Execute(Document document, Transaction tx, SelectedGeometricArguments arguments)
        => Apply(document.Database, tx, arguments,
            EditingExecutor.ValidateSelection(document, arguments.SelectionId, false));

    public static ToolExecutionResult Apply(Database db, Transaction tx,
        SelectedGeometricArguments arguments, EditingSelection selection)
    {
        // With execute true, frames are created, positioned and kept, or erased when they do not
        // fit.
        var (created, skipped) = Geometric(db, tx, arguments, selection, true);
        return ToolExecutionResult.Completed(
            $"已标注 {created.Count} 个形位公差框格（{GeometricTolerance.Display(GeometricTolerance.Parse(arguments.Spec, out _)!)}）。"
            + Skipped(skipped, "XW"), created[0]);
    }

    /// <summary>预检与执行走同一条代码路径：预检只是 execute=false，不落图，
    /// 任何确定性错误都在写事务开始前暴露。</summary>
    private static (List<string> Created, List<string> Skipped) Geometric(
        Database db, Transaction tx, SelectedGeometricArguments arguments,
        EditingSelection selection, bool execute)
    {
        Common(db, tx, selection, arguments.SelectionId);
        RequireLayers(db, tx);
        var spec = GeometricTolerance.Parse(arguments.Spec, out var reason)
                   ?? throw new CadOperationException("invalid_geometric_tolerance", reason + "；尚未修改。");
        var letters = GeometricAnnotationExecutor.Letters(db, tx);
        // Every datum letter the spec refers to must already exist in the drawing, and the first
        // missing one is named in the error.
        var missing = spec.Datums.FirstOrDefault(l => !letters.Contains(l));
        if (missing is not null)
            throw new CadOperationException("datum_missing",
                $"图中还没有基准 {missing}，请先标注基准（CAD 命令 JZ，或选中边说“作为基准{missing}”）；尚未修改。");
        var scene = Build(db, tx, selection);
        // Both branches below read this list as obstacles and add their own frame box to it.
        var drawing = new List<LayoutBox>();                 // 本轮新放下的，后放的绕开先放的
        var created = new List<string>();
        var skipped = new List<string>();
        // Successes are capped at six, and every later id is skipped without further checks.
        var placed = 0;
        foreach (var id in selection.Ids)
        {
            if (placed >= 6)
            {
                skipped.Add($"对象 {id.Handle} 超出一次 6 个的上限");
                continue;
            }
            if (id.IsNull || id.IsErased || id.Database.UnmanagedObject != db.UnmanagedObject)
                throw new CadOperationException("object_missing", "所选对象已删除或不属于本图纸。");
            var obj = tx.GetObject(id, OpenMode.ForRead);
            if (obj is Dimension dim)
            {
                // 孔/轴径：修饰符自动换成直径，框格放在尺寸正下方
                var hole = dim is DiametricDimension or RadialDimension;
                var which = hole ? GeometricTolerance.ForHole(spec) : spec;
                // The text position is the reference point for the scale, the sheet frame and the
                // spot under the dimension.
                var textPoint = new CadPoint(dim.TextPosition.X, dim.TextPosition.Y);
                var scale = SheetFrames.Scale(db, tx, textPoint);
                var frame = SheetFrames.At(db, tx, textPoint);
                var region = frame is null ? new LayoutBox(-1e8, -1e8, 1e8, 1e8) : CompositeLayout.For(frame).Region;
                // Estimated size from the spec and scale; in preflight this is the only size
                // available.
                var (width, height) = GeometricTolerance.FrameSize(which, scale);
                // 执行时先建出框格，用它的实际宽高排位；放不下再删掉
                (FeatureControlFrame Frame, double Width, double Height, Vector3d Normal)? made = execute
                    ? GeometricAnnotationExecutor.CreateFrame(db, tx, which, scale, "gtol-selected") : null;
                if (made is { } made0) (width, height) = (made0.Width, made0.Height);
                // The dimension's own text is recognised by a point equal to its text position
                // within 1e-6 and is left out. Other texts become boxes 12 by 6 units times the
                // scale.
                var textScene = scene.Text.Where(x => Math.Abs(x.Left - textPoint.X) > 1e-6
                    || Math.Abs(x.Bottom - textPoint.Y) > 1e-6)     // 自己的尺寸文字不算障碍
                    .Select(x => new LayoutBox(x.Left - 6 * scale, x.Bottom - 3 * scale, x.Left + 6 * scale, x.Bottom + 3 * scale)).ToArray();
                // Only part geometry, texts and frames from this call block the frame. A box for
                // which SheetFrames.Inside holds at the text point is dropped whatever its size.
                var blocked = scene.Geometry.Concat(textScene).Concat(drawing)    // 障碍只收零件几何/文字
                                   .Where(o => !SheetFrames.Inside(o, textPoint)).ToArray();
                CadPoint? best = null;
                LayoutBox bestBox = null!;
                // UnderSize gives the starting point under the dimension for a frame of this size.
                var under = GeometricAnnotationExecutor.UnderSize(dim, width, height, scale);
                // Tries 25 spots row by row: every sideways offset at drop 0, then at drops 3, 6,
                // 10 and 14, all times the scale. Sideways the order is centre, right 6, left 6,
                // right 12, left 12. At scale 2 with the start at (100,50), the second try is
                // (112,50). The first spot inside the region and clear of obstacles wins.
                foreach (var down in new double[] { 0, 3, 6, 10, 14 })
                    foreach (var lateral in new double[] { 0, 6, -6, 12, -12 })
                    {
                        // break leaves only the inner loop; the outer loop keeps going, but each
                        // later inner loop exits at once.
                        if (best is not null) break;
                        var anchor = new CadPoint(under.X + lateral * scale, under.Y - down * scale);
                        var box = GeometricAnnotationExecutor.FrameBox(anchor, 1, width, height, scale);
                        if (region.Contains(box) && !blocked.Any(box.Overlaps)) { best = anchor; bestBox = box; }
                    }
                // With no spot, the frame made for execution is erased so no stray frame is left,
                // and the dimension is recorded as skipped.
                if (best is not { } spot) { DiscardFrame(made); skipped.Add($"尺寸 {id.Handle} 下方没有空位"); continue; }
                placed++;
                // The frame is placed only in execution; preflight just counts the success.
                if (made is { } made1)
                    created.AddRange(GeometricAnnotationExecutor.PlaceFrame(db, tx, made1.Frame, made1.Width, made1.Normal, spot, 1,
                        null, scale, "gtol-selected", GeometricTolerance.Display(which)).Select(x => x.Handle.ToString()));
                // The box is recorded in both modes, so later items avoid it.
                drawing.Add(bestBox);
                continue;
            }
            // Only the length is checked here, not Z as in the roughness and datum paths.
            if (obj is not Line line || line.Length <= 1e-6) { skipped.Add($"对象 {id.Handle} 不是直线边或尺寸"); continue; }
            EdgeSite side;
            // Edge frames see earlier frames through drawing and use the original spec, with no
            // hole adjustment.
            try { side = Site(db, tx, line, scene, drawing, "XW"); }
            catch (CadOperationException ex) when (ex.Code == "edge_side_ambiguous")
            { skipped.Add($"边 {line.Handle} 不在封闭轮廓上，判断不出外侧"); continue; }
            var edgeScale = side.Scale;
            var (edgeWidth, edgeHeight) = GeometricTolerance.FrameSize(spec, edgeScale);
            (FeatureControlFrame Frame, double Width, double Height, Vector3d Normal)? edgeMade = execute
                ? GeometricAnnotationExecutor.CreateFrame(db, tx, spec, edgeScale, "gtol-selected") : null;
            if (edgeMade is { } edgeMade0) (edgeWidth, edgeHeight) = (edgeMade0.Width, edgeMade0.Height);
            // A null result means nothing fits outside the edge.
            var edgeSpot = GeometricAnnotationExecutor.PlaceEdgeFrame(side.Mid, side.Normal, side.Length,
                edgeWidth, edgeHeight, edgeScale, side.Region, side.Blocked, side.Text);
            if (edgeSpot is null)
            {
                DiscardFrame(edgeMade);
                skipped.Add($"边 {line.Handle} 外侧附近没有空位");
                continue;
            }
            placed++;
            // The direction comes from the outward normal, and Hook derives the frame's attachment
            // point from the knee.
            var direction = PlateAnnotationExecutor.Direction(side.Normal);
            // created counts frames, so the leader that PlaceFrame returns after each is left out.
            if (edgeMade is { } edgeMade1)
                created.AddRange(GeometricAnnotationExecutor.PlaceFrame(db, tx, edgeMade1.Frame, edgeMade1.Width, edgeMade1.Normal,
                    GeometricAnnotationExecutor.Hook(edgeSpot.Value.Knee, side.Normal, direction, edgeScale), direction,
                    edgeSpot.Value.Anchor, edgeScale, "gtol-selected", GeometricTolerance.Display(spec),
                    edgeSpot.Value.Knee).Take(1).Select(x => x.Handle.ToString()));
            drawing.Add(edgeSpot.Value.Box);
        }
        // Fails and quotes up to three reasons if nothing could be placed, in preflight as well as
        // in execution.
        return placed == 0
            ? throw new CadOperationException("no_free_space", "选中的对象都标不上形位公差（" + string.Join("；", skipped.Take(3)) + "），请用 CAD 命令 XW 手动点选。尚未修改。")
            : (created, skipped);
    }

    /// <summary>射线法：从点往 dir 方向出射，数与轮廓的交点个数（奇=落在轮廓内侧）。
    /// 取微小偏角，避开端点、切点踩线与直线的重合段。</summary>
    private static int Crossings(IReadOnlyList<Curve> curves, CadPoint start, CadPoint direction)
    {
        // Tilting the ray by 0.0137 radians (about 0.78 degrees) keeps it from running exactly
        // through vertices or along edges. Only the parity of the count is used.
        var angle = 0.0137;                                    // 约 0.78 度，方向偏置只影响是否计数
        // A plain rotation of the unit direction, so the ray stays unit length, which the
        // quadratic in Round assumes.
        var dx = direction.X * Math.Cos(angle) - direction.Y * Math.Sin(angle);
        var dy = direction.X * Math.Sin(angle) + direction.Y * Math.Cos(angle);
        // Moving the origin 1e-4 along the ray keeps it off any curve that passes exactly through
        // the midpoint.
        var ox = start.X + dx * 1e-4;                          // 起点往外推 0.1 微米，避开踩线
        var oy = start.Y + dy * 1e-4;
        var count = 0;
        void Segment(double x1, double y1, double x2, double y2)
        {
            var ex = x2 - x1;
            var ey = y2 - y1;
            // cross is the 2D cross product of the ray and segment directions. Near zero means
            // parallel, and overlapping segments are not counted.
            var cross = dx * ey - dy * ex;
            if (Math.Abs(cross) < 1e-12) return;               // 平行（含重合段）：不计
            // Solves o + s·d = p1 + t·e by Cramer's rule: s is the distance along the ray and t
            // the fraction along the segment.
            var s = ((x1 - ox) * ey - (y1 - oy) * ex) / cross;               // 沿射线的距离
            var t = ((x1 - ox) * dy - (y1 - oy) * dx) / cross;               // 沿线段的位置
            // s > 0 keeps only hits ahead of the origin, and the half-open range for t counts a
            // vertex shared by two consecutive segments once.
            if (s > 0 && t >= 0 && t < 1) count++;
        }
        // 圆/圆弧：射线 o+s*dir，解 |p-c|=r 的二次方程（dir 是单位向量）
        void Round(double cx, double cy, double rad, double? from, double? sweep)
        {
            var px = ox - cx;
            var py = oy - cy;
            // With a unit direction, hit distances solve s² + 2·half·s + disc = 0. For a unit
            // circle at the origin and a ray from its centre: half 0, disc −1, delta 1, roots −1
            // and 1, so one crossing, meaning inside.
            var half = px * dx + py * dy;
            var disc = px * px + py * py - rad * rad;
            var delta = half * half - disc;
            // A tangent ray or a miss gives no crossing.
            if (delta <= 0) return;
            foreach (var s in new[] { -half - Math.Sqrt(delta), -half + Math.Sqrt(delta) })
            {
                // Roots behind or at the origin do not count.
                if (s <= 0) continue;
                if (from is { } a && sweep is { } w)
                {
                    // The hit's angle is measured from the arc's start and wrapped into [0, 2π). A
                    // hit beyond the sweep falls on the part of the circle the arc does not cover.
                    var angle = Math.Atan2(oy + dy * s - cy, ox + dx * s - cx) - a;
                    angle %= 2 * Math.PI;
                    if (angle < 0) angle += 2 * Math.PI;
                    if (angle > w) continue;                   // 落在圆弧外伸的那一段
                }
                count++;
            }
        }
        foreach (var curve in curves)
        {
            if (curve is Line line) { Segment(line.StartPoint.X, line.StartPoint.Y, line.EndPoint.X, line.EndPoint.Y); continue; }      // 直线段
            if (curve is Arc arc)
            {
                // AutoCAD arcs run counterclockwise from StartAngle to EndAngle; a non-positive
                // difference means the arc passes angle zero, so 2π is added.
                var sweep = arc.EndAngle - arc.StartAngle;
                if (sweep <= 0) sweep += 2 * Math.PI;
                Round(arc.Center.X, arc.Center.Y, arc.Radius, arc.StartAngle, sweep);
                continue;
            }
            if (curve is Circle circle) { Round(circle.Center.X, circle.Center.Y, circle.Radius, null, null); continue; }
            if (curve is Polyline poly)
            {
                // A closed polyline includes the closing segment from the last vertex back to the
                // first; an open one has one segment fewer than its vertices.
                for (var i = 0; i < (poly.Closed ? poly.NumberOfVertices : poly.NumberOfVertices - 1); i++)
                {
                    // Zero bulge means a straight segment.
                    if (poly.GetBulgeAt(i) == 0) { var seg = poly.GetLineSegment2dAt(i); Segment(seg.StartPoint.X, seg.StartPoint.Y, seg.EndPoint.X, seg.EndPoint.Y); continue; }
                    var arcSeg = poly.GetArcSegment2dAt(i);
                    var from = Math.Atan2(arcSeg.StartPoint.Y - arcSeg.Center.Y, arcSeg.StartPoint.X - arcSeg.Center.X);
                    var to = Math.Atan2(arcSeg.EndPoint.Y - arcSeg.Center.Y, arcSeg.EndPoint.X - arcSeg.Center.X);
                    // Clockwise arc segments have their end angles swapped so that the sweep is
                    // always counterclockwise from `from`, matching the test in Round.
                    if (arcSeg.IsClockWise) (from, to) = (to, from);
                    var sweep = to - from;
                    if (sweep <= 0) sweep += 2 * Math.PI;
                    Round(arcSeg.Center.X, arcSeg.Center.Y, arcSeg.Radius, from, sweep);
                }
            }
        }
        return count;
    }

    /// <summary>落图了但没放下时把图形删掉，避免留下悬空框格。</summary>
    internal static void DiscardFrame((FeatureControlFrame Frame, double Width, double Height, Vector3d Normal)? made)
    {
        // Only a frame that exists, has a valid id and is not yet erased gets removed. A null
        // argument, as in preflight, does nothing.
        if (made is { } m && m.Frame.ObjectId.IsValid && !m.Frame.IsErased)
        {
            // The frame is opened for write only if needed, before Erase.
            if (!m.Frame.IsWriteEnabled) m.Frame.UpgradeOpen();
            m.Frame.Erase();
        }
    }

    /// <summary>
    /// Everything the placement routines need for one edge: the midpoint, outward unit normal, edge
    /// length, sheet scale, the region the symbol must stay inside, boxes to avoid, and enlarged
    /// text boxes.
    /// </summary>
    private sealed record EdgeSite(Line Line, CadPoint Mid, CadPoint Normal, double Length, double Scale,
                                   LayoutBox Region, LayoutBox[] Blocked, LayoutBox[] Text);
}
