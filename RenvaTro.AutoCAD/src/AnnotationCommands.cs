/*
 * Registers paired short and long command names for four drawing annotations: surface roughness,
 * dimension tolerance, datum and geometric tolerance. Each command gets the active document and
 * returns early when NativeAccountGate.VerifyForCommand fails. It then prompts the user and writes
 * everything in one transaction, and any exception is reported with nothing committed. Picked
 * points are converted from UCS to world before use, and curve geometry is flattened to Z 0. Every
 * symbol is sized from the SheetFrames scale at its location, and Layers runs before each write to
 * ensure the annotation layers exist and are unlocked. Static fields hold the last accepted inputs
 * so the next prompt can offer them as defaults.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public static class AnnotationCommands
{
    /// <summary>
    /// These defaults appear in angle brackets at the next prompt. As statics they are shared by
    /// every document in the process. lastRoughness and lastTolerance change only after a commit,
    /// while lastGeometric changes as soon as its text parses and its datums exist.
    /// </summary>
    private static string lastRoughness = "Ra 3.2";
    private static string lastTolerance = "H7";
    private static string lastGeometric = "平行度 0.02 A";

    /// <summary>
    /// Each annotation has two command names calling the same private method, so behaviour changes
    /// belong in the *Command methods.
    /// </summary>
    [CommandMethod("CCD")]
    public static void Roughness() => RoughnessCommand();

    [CommandMethod("CADRA")]
    public static void RoughnessLong() => RoughnessCommand();

    [CommandMethod("GC")]
    public static void Tolerance() => ToleranceCommand();

    [CommandMethod("CADTOL")]
    public static void ToleranceLong() => ToleranceCommand();

    [CommandMethod("JZ")]
    public static void Datum() => DatumCommand();

    [CommandMethod("CADDATUM")]
    public static void DatumLong() => DatumCommand();

    [CommandMethod("XW")]
    public static void Geometric() => GeometricCommand();

    [CommandMethod("CADGTOL")]
    public static void GeometricLong() => GeometricCommand();

    /// Picked edge: the point on the curve nearest the pick and its tangent there, projected to XY.
    private static (Point3d Foot, Vector3d Tangent)? Surface(Editor editor, string message)
    {
        var options = new PromptEntityOptions(message);
        options.SetRejectMessage("\n请选择直线、圆弧、圆或多段线。");
        options.AddAllowedClass(typeof(Curve), false);
        var result = editor.GetEntity(options);
        if (result.Status != PromptStatus.OK) return null;

        // The transaction comes from the picked entity's own database, not from the active
        // document.
        using var tx = result.ObjectId.Database.TransactionManager.StartTransaction();
        var curve = (Curve)tx.GetObject(result.ObjectId, OpenMode.ForRead);
        // PickedPoint is in UCS, so it is moved to world first; false keeps the closest point on
        // the curve itself rather than on its extension.
        var foot = curve.GetClosestPointTo(result.PickedPoint.TransformBy(editor.CurrentUserCoordinateSystem), false);
        var tangent = curve.GetFirstDerivative(foot);
        // The Z component is dropped so that a tilted curve still yields a direction on the sheet.
        tangent = new Vector3d(tangent.X, tangent.Y, 0);
        tx.Commit();

        // Returns null when the flattened tangent vanishes, for example a derivative of (0,0,5) on
        // a curve seen edge-on, because it could not be normalised. The foot is flattened to Z 0
        // as well.
        return tangent.Length < 1e-9 ? null : (new Point3d(foot.X, foot.Y, 0), tangent.GetNormal());
    }

    /// Unit normal of an edge viewed on the sheet, and how far away the clicked point is.
    private static (Vector3d Normal, double Distance) Toward(Point3d foot, Vector3d tangent, Point3d toward)
    {
        // Rotates the unit tangent 90° counter-clockwise, so a tangent (1,0) gives the normal
        // (0,1).
        var normal = new Vector3d(-tangent.Y, tangent.X, 0);
        var distance = (toward - foot).DotProduct(normal);
        // Flips the normal so it always faces the clicked point and the distance is never
        // negative. With the foot at the origin, tangent (1,0) and target (0,-4), the dot product
        // is -4, so the method returns normal (0,-1) and distance 4.
        return distance < 0 ? (-normal, -distance) : (normal, distance);
    }

    /// <summary>
    /// Marks a datum on a picked edge. The triangle sits at the edge foot and the letter box lies
    /// along the normal toward the clicked point. The letter must not already be used in the
    /// drawing.
    /// </summary>
    private static void DatumCommand()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        if (!NativeAccountGate.VerifyForCommand(editor)) return;

        try
        {
            var surface = Surface(editor, "\n选择作为基准的表面（轮廓线）: ");
            if (surface is null) return;

            // Prompt base points are in UCS, so the world foot is converted back; this draws a
            // rubber band from the edge to the cursor.
            var outside = editor.GetPoint(new PromptPointOptions("\n指定基准方框位置: ")
            {
                UseBasePoint = true,
                BasePoint = surface.Value.Foot.TransformBy(editor.CurrentUserCoordinateSystem.Inverse()),
                UseDashedLine = true,
            });
            if (outside.Status != PromptStatus.OK) return;

            var database = document.Database;
            var target = outside.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            double headHeight;
            HashSet<string> letters;
            // Existing letters and the scale at the foot are read once, before the letter loop, so
            // duplicates can be rejected without reopening the database.
            using (var setup = database.TransactionManager.StartTransaction())
            {
                letters = GeometricAnnotationExecutor.Letters(database, setup);
                headHeight = SheetFrames.Scale(database, setup, new CadPoint(surface.Value.Foot.X, surface.Value.Foot.Y));
                setup.Commit();
            }

            string letter;
            // The loop repeats until a letter passes ValidLetter and is absent from letters. Enter
            // takes NextLetter's suggestion, and cancelling leaves with nothing written.
            while (true)
            {
                var next = RenvaTro.Domain.GeometricTolerance.NextLetter(letters);
                var answer = editor.GetString(new PromptStringOptions($"\n基准字母 <{next}>: ") { AllowSpaces = false });
                if (answer.Status != PromptStatus.OK) return;

                // Input is trimmed and upper-cased, so " b " becomes "B" before validation.
                letter = string.IsNullOrWhiteSpace(answer.StringResult) ? next : answer.StringResult.Trim().ToUpperInvariant();
                if (!RenvaTro.Domain.GeometricTolerance.ValidLetter(letter))
                {
                    editor.WriteMessage($"\n基准字母须为单个大写字母，且不用 {string.Join("、", "EFIJLMOPR".ToCharArray())}。\n");
                    continue;
                }

                if (!letters.Contains(letter)) break;
                editor.WriteMessage($"\n图中已有基准 {letter}，请换一个。\n");
            }

            var (normal, distance) = Toward(surface.Value.Foot, surface.Value.Tangent, target);
            // The drop is the leader length: the click distance less 3.5 head heights, but at
            // least 6 head heights. With headHeight 2.5, a click 30 away gives 21.25; a click 10
            // away gives 1.25, which is raised to 15.
            var drop = System.Math.Max(distance - 3.5 * headHeight, 6 * headHeight);
            var placementFoot = new CadPoint(surface.Value.Foot.X, surface.Value.Foot.Y);
            var center = RenvaTro.AutoCAD.GeometricAnnotationExecutor.DatumCenter(
                placementFoot, new CadPoint(normal.X, normal.Y), drop, headHeight);

            // Layers throws inside this transaction when the annotation layer is locked. The catch
            // then reports it, and the transaction is disposed without a commit.
            using var tx = database.TransactionManager.StartTransaction();
            RenvaTro.AutoCAD.GeometricAnnotationExecutor.Layers(database, tx);
            RenvaTro.AutoCAD.GeometricAnnotationExecutor.CreateDatum(
                database, tx, placementFoot, center, letter, headHeight, "datum-manual");
            tx.Commit();

            editor.WriteMessage($"\n已标注基准 {letter}（三角形贴在表面，方框可拖动）。\n");
        }
        catch (System.Exception exception)
        {
            editor.WriteMessage($"\n基准标注失败，未提交：{exception.Message}\n");
        }
    }

    /// <summary>
    /// Attaches a geometric-tolerance frame either to a picked dimension or to a picked edge
    /// through a leader. Every datum the frame names must already be marked in the drawing.
    /// </summary>
    private static void GeometricCommand()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        if (!NativeAccountGate.VerifyForCommand(editor)) return;

        try
        {
            var database = document.Database;
            var transform = editor.CurrentUserCoordinateSystem;

            var select = new PromptEntityOptions("\n选择被测表面（轮廓线）或尺寸（如孔径）: ");
            select.SetRejectMessage("\n请选择轮廓线或尺寸。");
            select.AddAllowedClass(typeof(Curve), false);
            // Both curves and dimensions are accepted here; the later branches depend on which
            // type was picked.
            select.AddAllowedClass(typeof(Dimension), false);
            var subject = editor.GetEntity(select);
            if (subject.Status != PromptStatus.OK) return;

            HashSet<string> letters;
            using (var looking = database.TransactionManager.StartTransaction())
            {
                letters = RenvaTro.AutoCAD.GeometricAnnotationExecutor.Letters(database, looking);
                looking.Commit();
            }

            string value;
            RenvaTro.Domain.GeometricToleranceSpec? specification;
            // Blank input reuses lastGeometric. When Parse rejects the text, its reason is printed
            // and the prompt repeats, so the loop ends only on a parsed spec or a cancel.
            while (true)
            {
                var answer = editor.GetString(new PromptStringOptions($"\n形位公差（如 平行度 0.02 A、位置度 Ø0.1 A B、平面度 0.05） <{lastGeometric}>: ")
                { AllowSpaces = true });
                if (answer.Status != PromptStatus.OK) return;
                value = string.IsNullOrWhiteSpace(answer.StringResult) ? lastGeometric : answer.StringResult.Trim();

                specification = RenvaTro.Domain.GeometricTolerance.Parse(value, out var reason);
                if (specification is not null) break;
                editor.WriteMessage($"\n{reason}。\n");
            }

            // The first referenced datum that is not yet in the drawing stops the command with
            // nothing created. lastGeometric is not updated in that case.
            var missing = specification.Datums.FirstOrDefault(letter => !letters.Contains(letter));
            if (missing is not null)
            {
                editor.WriteMessage($"\n图中还没有基准 {missing}，请先用 JZ 标注基准。\n");
                return;
            }
            // Saved before any geometry is placed, so this text remains the next default even if a
            // later prompt is cancelled or creation fails.
            lastGeometric = value;

            // Measured dimension: where its text sits, and whether it is a hole size.
            var dimensionText = default(Point3d);
            var isDimension = false;
            var isHoleSize = false;
            using (var tx = database.TransactionManager.StartTransaction())
            {
                var picked = tx.GetObject(subject.ObjectId, OpenMode.ForRead);
                isDimension = picked is Dimension;
                if (picked is Dimension measured)
                {
                    dimensionText = measured.TextPosition;
                    // Diametric and radial dimensions count as hole sizes, and only these pass
                    // through ForHole before the frame is built.
                    isHoleSize = measured is DiametricDimension or RadialDimension;
                }
                tx.Commit();
            }

            if (isDimension)
            {
                if (isHoleSize)
                    specification = RenvaTro.Domain.GeometricTolerance.ForHole(specification);

                // AllowNone makes Enter return None, which selects the default position under the
                // dimension text. Any status other than None or OK cancels the command.
                var place = editor.GetPoint(new PromptPointOptions("\n指定框格左端位置 <尺寸文字下方>: ") { AllowNone = true });
                if (place.Status != PromptStatus.None && place.Status != PromptStatus.OK) return;

                using var create = database.TransactionManager.StartTransaction();
                RenvaTro.AutoCAD.GeometricAnnotationExecutor.Layers(database, create);
                // The scale is taken at the dimension text, so a dimension on a scaled sheet gets
                // a frame of matching size.
                var headHeight = SheetFrames.Scale(database, create, new CadPoint(dimensionText.X, dimensionText.Y));
                var (frame, frameLength, gap, direction) = RenvaTro.AutoCAD.GeometricAnnotationExecutor.CreateFrame(
                    database, create, specification, headHeight, "gtol-manual");

                CadPoint left;
                if (place.Status == PromptStatus.OK)
                {
                    var onTable = place.Value.TransformBy(transform);
                    left = new CadPoint(onTable.X, onTable.Y);
                }
                else
                {
                    // With no picked point, UnderSize derives the frame's left end from the
                    // dimension together with the frame length, gap and head height.
                    left = RenvaTro.AutoCAD.GeometricAnnotationExecutor.UnderSize(
                        (Dimension)create.GetObject(subject.ObjectId, OpenMode.ForRead), frameLength, gap, headHeight);
                }

                // Unlike the edge branch, this call passes side 1 with no foot point and no leader
                // end.
                RenvaTro.AutoCAD.GeometricAnnotationExecutor.PlaceFrame(
                    database, create, frame, frameLength, direction, left, 1,
                    null, headHeight, "gtol-manual",
                    RenvaTro.Domain.GeometricTolerance.Display(specification), null, null);
                create.Commit();
            }
            else
            {
                // Does what Surface does inline: takes the point on the curve nearest the pick and
                // the flattened unit tangent there.
                Point3d foot;
                Vector3d tangent;
                using (var tx = database.TransactionManager.StartTransaction())
                {
                    var curve = (Curve)tx.GetObject(subject.ObjectId, OpenMode.ForRead);
                    var footPoint = curve.GetClosestPointTo(subject.PickedPoint.TransformBy(transform), false);
                    var toward = curve.GetFirstDerivative(footPoint);
                    var flat = new Vector3d(toward.X, toward.Y, 0);
                    if (flat.Length < 1e-9) return;
                    (foot, tangent) = (new Point3d(footPoint.X, footPoint.Y, 0), flat.GetNormal());
                    tx.Commit();
                }

                var def = editor.GetPoint(new PromptPointOptions("\n指定框格位置: ")
                {
                    UseBasePoint = true,
                    BasePoint = foot.TransformBy(transform.Inverse()),
                    UseDashedLine = true,
                });
                if (def.Status != PromptStatus.OK) return;
                var target = def.Value.TransformBy(transform);

                using var create = database.TransactionManager.StartTransaction();
                RenvaTro.AutoCAD.GeometricAnnotationExecutor.Layers(database, create);
                var headHeight = SheetFrames.Scale(database, create, new CadPoint(foot.X, foot.Y));
                var (toTarget, distance) = Toward(foot, tangent, target);
                // The leader is at least 6 head heights long. With headHeight 2.5, a click 4 away
                // still gives a drop of 15.
                var drop = System.Math.Max(distance, 6 * headHeight);
                var end = new CadPoint(foot.X + toTarget.X * drop, foot.Y + toTarget.Y * drop);
                // The side is +1 when the click is to the right of the leader end and -1 when to
                // its left (within 1e-9); a click level with the end takes the side the leader
                // runs to. It is passed to both Hook and PlaceFrame.
                var side = System.Math.Abs(target.X - end.X) > 1e-9 ? System.Math.Sign(target.X - end.X) : toTarget.X >= -1e-9 ? 1 : -1;
                var (frame, frameLength, _, direction) = RenvaTro.AutoCAD.GeometricAnnotationExecutor.CreateFrame(
                    database, create, specification, headHeight, "gtol-manual");
                // The frame is anchored at the hook tip returned by Hook, not at the leader end.
                var hookTip = RenvaTro.AutoCAD.GeometricAnnotationExecutor.Hook(
                    end, new CadPoint(toTarget.X, toTarget.Y), side, headHeight);
                RenvaTro.AutoCAD.GeometricAnnotationExecutor.PlaceFrame(
                    database, create, frame, frameLength, direction, hookTip, side,
                    new CadPoint(foot.X, foot.Y), headHeight, "gtol-manual",
                    RenvaTro.Domain.GeometricTolerance.Display(specification), end, null);
                create.Commit();
            }

            editor.WriteMessage($"\n已标注 {RenvaTro.Domain.GeometricTolerance.Display(specification)}。框格可用 TOLERANCE 编辑方式或特性面板修改。\n");
        }
        catch (System.Exception exception)
        {
            editor.WriteMessage($"\n形位公差标注失败，未提交：{exception.Message}\n");
        }
    }

    /// <summary>
    /// Places a roughness symbol on a leader from a surface point to an elbow; the Q keyword
    /// switches to the general "others" note instead.
    /// </summary>
    private static void RoughnessCommand()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        if (!NativeAccountGate.VerifyForCommand(editor)) return;

        try
        {
            var transform = editor.CurrentUserCoordinateSystem;
            var pick = new PromptPointOptions("\n点选要标注的表面（轮廓线上一点）或 [其余(Q)]: ") { AppendKeywordsToMessage = false };
            pick.Keywords.Add("Q", "Q", "其余(Q)");
            var surface = editor.GetPoint(pick);
            // Q hands off to General, which runs its own prompts and transactions inside this
            // command's try block.
            if (surface.Status == PromptStatus.Keyword) { General(document); return; }
            if (surface.Status != PromptStatus.OK) return;
            var surfacePoint = surface.Value.TransformBy(transform);

            // Prompt points are in UCS, so the raw surface value is the base point; only the
            // stored points are converted to world.
            var outside = editor.GetPoint(new PromptPointOptions("\n指定符号位置（引线折点）: ")
            {
                UseBasePoint = true,
                BasePoint = surface.Value,
                UseDashedLine = true,
            });
            if (outside.Status != PromptStatus.OK) return;
            var outsidePoint = outside.Value.TransformBy(transform);

            var value = Value(editor, lastRoughness);
            if (value is null) return;

            var database = document.Database;
            using var tx = database.TransactionManager.StartTransaction();
            Layers(database, tx);

            var point = new CadPoint(surfacePoint.X, surfacePoint.Y);
            var elbow = new CadPoint(outsidePoint.X, outsidePoint.Y);
            var scale = SheetFrames.Scale(database, tx, point);
            var dx = point.X - elbow.X;
            var dy = point.Y - elbow.Y;
            // Refuses an elbow closer than 3 scaled units; at scale 2 the minimum is 6. The early
            // return disposes the transaction uncommitted, which also discards any layers Layers
            // added.
            if (System.Math.Sqrt(dx * dx + dy * dy) < 3 * scale)
            {
                editor.WriteMessage("\n符号位置离表面太近，请拉开一点再标注。\n");
                return;
            }

            // The last argument before the value is +1 when the elbow is at or right of the
            // surface point, else -1.
            PlateAnnotationExecutor.CreateLeader(database, tx, point, elbow, elbow.X >= point.X ? 1 : -1, value, scale, "roughness-manual");
            tx.Commit();
            lastRoughness = value;
            editor.WriteMessage($"\n已标注 {value}（比例 {DrawingScale.Text(scale)}）。拖动折点可移动符号，箭头随引线转动。\n");
        }
        catch (System.Exception exception)
        {
            editor.WriteMessage($"\n粗糙度标注失败，未提交：{exception.Message}\n");
        }
    }

    /// <summary>
    /// Places the "others" roughness note near the top-right of a sheet frame, replacing any
    /// existing note inside that frame. When no frame is found, it uses a corner the user picks.
    /// </summary>
    private static void General(Document document)
    {
        var editor = document.Editor;
        var database = document.Database;
        var value = Value(editor, lastRoughness);
        if (value is null) return;

        FrameOptions? frame;
        CadPoint? corner = null;
        {
            // The block scope disposes this read transaction before the write transaction opens.
            using var look = database.TransactionManager.StartTransaction();
            var frames = SheetFrames.All(database, look);
            // A single frame is used directly and none leaves frame null. With several frames, the
            // user picks a point and SheetFrames.At chooses the frame; a null result falls through
            // to the corner prompt.
            frame = frames.Count == 1 ? frames[0] : null;
            if (frames.Count > 1)
            {
                var picked = editor.GetPoint("\n图中有多个图框，点选目标图框内任一点: ");
                if (picked.Status != PromptStatus.OK) return;
                var onTable = picked.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                frame = SheetFrames.At(database, look, new CadPoint(onTable.X, onTable.Y));
            }
            look.Commit();
        }
        if (frame is null)
        {
            var picked = editor.GetPoint("\n没有找到本产品图框，指定“其余”标注的右上角点: ");
            if (picked.Status != PromptStatus.OK) return;
            var onTable = picked.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            corner = new CadPoint(onTable.X, onTable.Y);
        }

        using var tx = database.TransactionManager.StartTransaction();
        Layers(database, tx);

        double scale;
        int replaced = 0;
        if (frame is not null)
        {
            // The corner is inset 2 scaled units from the region's top-right. A region with Right
            // 420 and Top 297 at scale 1 gives (418, 295).
            var box = CompositeLayout.For(frame).Region;
            scale = frame.Scale;
            corner = new CadPoint(box.Right - 2 * scale, box.Top - 2 * scale);

            var model = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            // Every model-space block reference tagged roughness-general whose insertion point
            // lies in this frame's region is erased. Each frame therefore keeps one note, and
            // notes in other frames are untouched.
            foreach (ObjectId id in model)
            {
                if (tx.GetObject(id, OpenMode.ForRead) is not BlockReference block) continue;
                if (Kind(block) != "roughness-general") continue;
                if (!SheetFrames.Inside(box, new CadPoint(block.Position.X, block.Position.Y))) continue;
                block.UpgradeOpen();
                block.Erase();
                replaced++;
            }
        }
        else
            scale = SheetFrames.Scale(database, tx, corner!.Value);

        // The corner is non-null here on both paths: set from the region when a frame exists, or
        // from the pick otherwise.
        PlateAnnotationExecutor.CreateGeneral(database, tx, corner!.Value, value, scale);
        tx.Commit();

        lastRoughness = value;
        editor.WriteMessage($"\n已标注“其余” {value}{(replaced > 0 ? "（替换了原有的其余标注）" : "")}。\n");
    }

    /// <summary>
    /// Repeatedly picks dimensions and appends a tolerance suffix to each one's text. Enter or
    /// cancel at any prompt ends the loop.
    /// </summary>
    private static void ToleranceCommand()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        if (!NativeAccountGate.VerifyForCommand(editor)) return;

        try
        {
            while (true)
            {
                // AllowNone lets Enter return a non-OK status, which ends the command normally.
                var select = new PromptEntityOptions("\n选择尺寸（回车结束）: ") { AllowNone = true };
                select.SetRejectMessage("\n请选择尺寸标注。");
                select.AddAllowedClass(typeof(Dimension), false);

                var picked = editor.GetEntity(select);
                if (picked.Status != PromptStatus.OK) return;

                var value = editor.GetString(new PromptStringOptions($"\n公差 H7 / ±0.1 / +0.02 -0.01 <{lastTolerance}>: ")
                    { AllowSpaces = true });
                if (value.Status != PromptStatus.OK) return;
                var notation = string.IsNullOrWhiteSpace(value.StringResult) ? lastTolerance : value.StringResult.Trim();

                var suffix = ToleranceNotation.Suffix(notation, out var reason);
                // An invalid notation prints the reason and restarts at dimension selection rather
                // than re-asking for the tolerance.
                if (suffix is null) { editor.WriteMessage($"\n{reason}。\n"); continue; }

                // The transaction is disposed at the end of each pass. A continue after a locked
                // layer or rejected text therefore aborts it with no change.
                using var tx = document.Database.TransactionManager.StartTransaction();
                var dimension = (Dimension)tx.GetObject(picked.ObjectId, OpenMode.ForRead);
                var layer = (LayerTableRecord)tx.GetObject(dimension.LayerId, OpenMode.ForRead);
                if (layer.IsLocked) { editor.WriteMessage("\n尺寸所在图层已锁定，未修改。\n"); continue; }

                var text = ToleranceNotation.Apply(dimension.DimensionText, suffix);
                // A null from Apply is treated as fixed text with no measured value, and that
                // dimension is skipped.
                if (text is null) { editor.WriteMessage("\n该尺寸文字已改成固定文字（不含测量值 <>），未修改；请先恢复测量值。\n"); continue; }

                dimension.UpgradeOpen();
                dimension.DimensionText = text;
                tx.Commit();
                // Updated only after a commit, so rejected or skipped input never becomes the next
                // default.
                lastTolerance = notation;
                editor.WriteMessage($"\n已加公差 {SelectedAnnotationExecutor.Display(suffix)}，测量值保持关联。\n");
            }
        }
        catch (System.Exception exception)
        {
            editor.WriteMessage($"\n公差标注失败，未提交：{exception.Message}\n");
        }
    }

    /// <summary>
    /// Asks for a roughness until RoughnessSymbol.Normalize accepts it. Blank input returns last,
    /// and cancelling returns null. Text is tried as typed and then with an "Ra " prefix, so "3.2"
    /// is retried as "Ra 3.2".
    /// </summary>
    private static string? Value(Editor editor, string last)
    {
        while (true)
        {
            var answer = editor.GetString(new PromptStringOptions($"\n粗糙度（如 3.2、Ra 1.6、Rz 12.5） <{last}>: ") { AllowSpaces = true });
            if (answer.Status != PromptStatus.OK) return null;
            var text = answer.StringResult.Trim();
            if (text.Length == 0) return last;

            var normalized = RoughnessSymbol.Normalize(text) ?? RoughnessSymbol.Normalize("Ra " + text);
            if (normalized is not null) return normalized;
            editor.WriteMessage("\n粗糙度写成 3.2、Ra 3.2 或 Rz 12.5（数值 0～400）。\n");
        }
    }

    /// <summary>
    /// Calls GbLayerExecutor when either the annotation or the text layer is missing. It then
    /// throws when the annotation layer is locked, so callers stop before drawing anything.
    /// </summary>
    private static void Layers(Database database, Autodesk.AutoCAD.DatabaseServices.Transaction tx)
    {
        var layers = (LayerTable)tx.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layers.Has("7标注层") || !layers.Has("6文字层"))
            GbLayerExecutor.Apply(database, tx);

        // The layer table is fetched again so that a layer GbLayerExecutor just added can be
        // found.
        var annotation = (LayerTableRecord)tx.GetObject(((SymbolTable)tx.GetObject(database.LayerTableId, OpenMode.ForRead))["7标注层"], OpenMode.ForRead);
        if (annotation.IsLocked)
            throw new CadOperationException("layer_locked", "7标注层已锁定。");
    }

    /// <summary>
    /// Returns the second value of this entity's RENVATRO_ANNOT XData as a string. The first value
    /// is skipped, which in XData is the registered application name. Returns null when there is no
    /// such data or the value is not a string.
    /// </summary>
    private static string? Kind(Entity entity)
    {
        using var data = entity.GetXDataForApplication("RENVATRO_ANNOT");
        return data?.AsArray().Skip(1).FirstOrDefault().Value as string;
    }
}
