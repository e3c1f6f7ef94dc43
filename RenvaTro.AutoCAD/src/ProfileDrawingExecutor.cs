/*
 * Draws a profile's end view into an AutoCAD database inside the caller's transaction, then
 * re-reads what it drew to check it. Draw validates the arguments, prepares units and dimension
 * settings, picks an origin and computes a layout. It then appends a part sheet frame, the outline
 * lines and arcs, linear and round dimensions and an optional technical-notes block, collecting
 * each new entity's handle in order. VerifyGeometry compares the outline entities with the planned
 * edges, and VerifyFeatures audits everything that was collected, and either check throws on a
 * mismatch. Draw finally records the part and returns a summary message with an encoded payload.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>
/// 型材端视图执行器：横截面轮廓、尺寸与技术要求。
/// </summary>
internal static class ProfileDrawingExecutor
{
    /// <summary>
    /// Places a 2D point on the z = 0 plane, since all of the geometry here is planar.
    /// </summary>
    private static Point3d P(CadPoint p) => new(p.X, p.Y, 0.0);

    internal static ToolExecutionResult Draw(
        Database db,
        Transaction tx,
        ProfileDrawingArguments input,
        FrameEnvironmentGuard environment)
    {
        // Validation yields the normalized request that is used from here on, so invalid input
        // throws before anything is written to the database.
        var check = ProfileDrawingTools.Validate(input, out var request);
        if (!check.Valid)
        {
            throw new CadOperationException(check.ErrorCode, check.Message);
        }

        environment.PrepareUnits(tx);
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        DimensionExecutor.Setup(db, tx);
        // When the caller gives no origin, the next free position comes from NextOrigin with a
        // spacing of 50 times the scale; for example, Scale 2 gives 100, and a missing Scale gives
        // 50.
        var origin = request with
        {
            Origin = request.Origin ?? PlateDrawingExecutor.NextOrigin(
                db,
                tx,
                50.0 * (request.Scale ?? 1.0)),
        };
        ProfileLayout layout;
        try
        {
            // A layout ArgumentException is rethrown under the profile_layout_failed code, so
            // callers only ever see CadOperationException.
            layout = ProfileLayouts.Layout(origin);
        }
        catch (ArgumentException problem)
        {
            throw new CadOperationException("profile_layout_failed", problem.Message);
        }

        // The frame handle is added first, so handles[0], which is returned as the main entity, is
        // the part sheet.
        var handles = new List<string>();

        // After appending, this resets colour (256 is ByLayer), linetype and linetype scale so
        // that the layer controls appearance, records the handle and disposes the wrapper.
        ObjectId Append(Entity entity, string layer)
        {
            using (entity)
            {
                var id = BasicGeometryExecutor.Append(db, tx, entity, layer, null);
                entity.ColorIndex = 256;
                entity.Linetype = "ByLayer";
                entity.LinetypeScale = 1.0;
                handles.Add(id.Handle.ToString());
                return id;
            }
        }

        // The caller's title map is copied with ordinal keys. DWG_NAME is always taken from the
        // layout, page fields default to "1" only when absent, and MATERIAL is overwritten only
        // when it is non-blank.
        var title = origin.Title is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(origin.Title, StringComparer.Ordinal);
        title["DWG_NAME"] = layout.Title;
        title.TryAdd("SHEET_TOTAL", "1");
        title.TryAdd("PAGE_INDEX", "1");
        if (!string.IsNullOrWhiteSpace(origin.Material))
        {
            title["MATERIAL"] = origin.Material;
        }

        handles.Add(FrameExecutor.AppendPartSheet(db, tx, layout.Frame, title, environment)
            .Handle.ToString());

        // 截面轮廓
        var outline = new List<(ObjectId Id, PlateEdge Edge)>();
        foreach (var edge in layout.Outline)
        {
            // An edge that has a Center becomes an arc, with its degrees converted to radians (90
            // becomes π/2). Any other edge becomes a line. Each entity is paired with its edge for
            // VerifyGeometry.
            Entity entity = edge.Center is { } c
                ? new Arc(
                    P(c),
                    Vector3d.ZAxis,
                    edge.Radius,
                    edge.StartDegrees * Math.PI / 180.0,
                    edge.EndDegrees * Math.PI / 180.0)
                : new Line(P(edge.Start), P(edge.End));
            outline.Add((Append(entity, "1轮廓实线层"), edge));
        }

        // 尺寸
        var style = DimensionExecutor.EnsureStyle(db, tx, false);
        foreach (var note in layout.LinearNotes)
        {
            // Every linear dimension uses text height 3.5 at the layout scale.
            handles.Add(DimensionExecutor.Linear(
                    db,
                    tx,
                    new LinearDimensionArguments(
                        note.Start,
                        note.End,
                        note.Position,
                        note.Mode,
                        layout.Scale,
                        3.5),
                    "",
                    null)
                .Handle.ToString());
        }

        foreach (var note in layout.RoundNotes)
        {
            // The unit vector from the centre toward the label, times the radius, puts the chord
            // point on the circle in the label's direction. For example, centre (0,0), label
            // (10,0) and radius 4 give an offset of (4,0). A diametric dimension spans centre ±
            // offset, while a radial one runs from the centre to centre + offset.
            var offset = (P(note.Position) - P(note.Center)).GetNormal() * note.Radius;
            using (Dimension dimension = note.Diameter
                       ? new DiametricDimension(
                           P(note.Center) + offset,
                           P(note.Center) - offset,
                           7.0 * layout.Scale,
                           "",
                           style)
                       : new RadialDimension(P(note.Center), P(note.Center) + offset, 7.0 * layout.Scale, "", style))
            {
                // The text is pinned at the planned label position, so the default placement does
                // not move it.
                dimension.TextPosition = P(note.Position);
                dimension.UsingDefaultTextPosition = false;
                handles.Add(DimensionExecutor.Append(
                        db,
                        tx,
                        dimension,
                        style,
                        layout.Scale,
                        3.5,
                        note.Text)
                    .Handle.ToString());
            }
        }

        // 技术要求
        if (layout.TechnicalLines.Length != 0)
        {
            var textStyles = (TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // Height and width scale with the layout. With a top-left attachment, the lines grow
            // downward from TechnicalPosition.
            using var technical = new MText
            {
                Location = P(layout.TechnicalPosition),
                TextHeight = 3.5 * layout.Scale,
                Width = TechnicalNoteLayout.EstimateWidth(layout.TechnicalLines) * layout.Scale,
                Contents = TechnicalNoteLayout.Contents(
                    layout.TechnicalLines,
                    3.5),
                Attachment = AttachmentPoint.TopLeft,
            };
            var technicalId = BasicGeometryExecutor.Append(db, tx, technical, "6文字层", "text");
            // Style, orientation and ByLayer settings are applied after the append, on the entity
            // that is now in the database.
            technical.TextStyleId = textStyles["GB-汉字"];
            technical.Normal = Vector3d.ZAxis;
            technical.Direction = Vector3d.XAxis;
            technical.ColorIndex = 256;
            technical.Linetype = "ByLayer";
            handles.Add(technicalId.Handle.ToString());
        }

        VerifyGeometry(tx, outline);
        // The handle strings are hexadecimal, so they are parsed in base 16 back to ObjectIds for
        // the independent audit.
        VerifyFeatures(tx, origin, layout, handles.Select(handle => db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0)));
        var assumptions = ProfileLayouts.SystemAssumptions(layout.Section);
        // The recorded arguments leave out Assumptions, while the system assumptions derived from
        // the section are reported only in the message.
        ParametricPartExecutor.Record(
            db,
            tx,
            "profile",
            ProfileDrawingTools.Encode(origin with { Assumptions = null }),
            handles,
            null,
            1);
        // Caller assumptions come first, then system ones, joined with "；". With none, nothing is
        // appended.
        var allAssumptions = (origin.Assumptions ?? []).Concat(assumptions).ToArray();
        var assumptionText = allAssumptions.Length == 0
            ? ""
            : "\n采用的假设：" + string.Join("；", allAssumptions);
        // Any orientation other than "landscape" is labelled as portrait.
        var sheetPart =
            $"{layout.Frame.Paper}{(layout.Frame.Orientation == "landscape" ? "横向" : "纵向")}图纸，比例{DrawingScale.Text(layout.Frame.Scale)}；";
        // The dimension count is the linear plus round notes, and the payload carries every
        // handle, the scale and the layout origin.
        return ToolExecutionResult.Completed(
            $"已完成{layout.Title}端视图：{ProfileSections.KindLabel(layout.Section.Kind)} {layout.Section.Label}，长度 {ProfileGeometry.Fmt(origin.Length)} mm（写入技术要求）。" +
            $"{sheetPart}已标注{layout.LinearNotes.Length + layout.RoundNotes.Length}项尺寸，圆角半径与理论重量见技术要求。{assumptionText}",
            handles[0],
            SheetDrawingTools.Encode(new { handles, scale = layout.Scale, topOrigin = layout.Origin, profile = true }));
    }

    // ---- 几何核验 ----
    private static void VerifyGeometry(Transaction tx, List<(ObjectId Id, PlateEdge Edge)> outline)
    {
        // Any failed condition throws, which aborts the whole drawing.
        void Check(bool ok, string reason)
        {
            if (!ok)
            {
                throw new CadOperationException(
                    "profile_geometry_mismatch",
                    "型材实体核验未通过：" + reason + "；本次事务未提交。");
            }
        }

        // Each outline entity must sit on the outline layer, have the planned type, and match the
        // planned centre, radius and endpoints within 1e-7. This confirms that the
        // degree-to-radian conversion produced the intended arc ends.
        foreach (var (id, edge) in outline)
        {
            var entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
            Check(entity.Layer == "1轮廓实线层", "轮廓图层");
            if (edge.Center is { } center)
            {
                Check(entity is Arc arc
                      && Math.Abs(arc.Radius - edge.Radius) < 1e-7
                      && arc.Center.DistanceTo(P(center)) < 1e-7
                      && arc.StartPoint.DistanceTo(P(edge.Start)) < 1e-7
                      && arc.EndPoint.DistanceTo(P(edge.End)) < 1e-7, "圆角圆弧");
            }
            else
            {
                Check(entity is Line line
                      && line.StartPoint.DistanceTo(P(edge.Start)) < 1e-7
                      && line.EndPoint.DistanceTo(P(edge.End)) < 1e-7, "轮廓直线");
            }
        }
    }

    // ---- 独立审计：只读图纸里的轮廓与标注，复核不是自己生成的计划 ----
    internal static FeatureAuditResult VerifyFeatures(
        Transaction tx,
        ProfileDrawingArguments input,
        ProfileLayout layout,
        IEnumerable<ObjectId> ids)
    {
        // Duplicates, erased ids and non-entities are removed, so the audit sees each drawn entity
        // once.
        var entities = ids
            .Distinct()
            .Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, OpenMode.ForRead))
            .OfType<Entity>()
            .ToArray();
        // Only lines and arcs become observed edges. The arc sweep is normalized into [0, 2π): for
        // example, a start of 350° and an end of 10° give (10 − 350 + 360) mod 360 = 20°. The
        // frame, text and dimensions are dropped here.
        var edges = entities
            .Select(entity => entity switch
            {
                Line line => new PlateObservedEdge(
                    new CadPoint(line.StartPoint.X, line.StartPoint.Y),
                    new CadPoint(line.EndPoint.X, line.EndPoint.Y),
                    entity.Layer,
                    null,
                    0.0,
                    0.0),
                Arc arc => new PlateObservedEdge(
                    new CadPoint(arc.StartPoint.X, arc.StartPoint.Y),
                    new CadPoint(arc.EndPoint.X, arc.EndPoint.Y),
                    entity.Layer,
                    new CadPoint(arc.Center.X, arc.Center.Y),
                    arc.Radius,
                    (arc.EndAngle - arc.StartAngle + 2 * Math.PI) % (2 * Math.PI)),
                _ => null,
            })
            .OfType<PlateObservedEdge>()
            .ToArray();
        var dimensions = entities.OfType<Dimension>()
            .Select(d =>
            {
                var diameter = d is DiametricDimension;
                var point = new CadPoint(d.TextPosition.X, d.TextPosition.Y);
                // Rotated and aligned dimensions report their extension points, radial dimensions
                // their centre and chord point, and diametric dimensions both chord points. Any
                // other type leaves the points null.
                CadPoint? first = d switch
                {
                    RotatedDimension r => new CadPoint(r.XLine1Point.X, r.XLine1Point.Y),
                    AlignedDimension a => new CadPoint(a.XLine1Point.X, a.XLine1Point.Y),
                    RadialDimension r2 => new CadPoint(r2.Center.X, r2.Center.Y),
                    DiametricDimension d2 => new CadPoint(d2.ChordPoint.X, d2.ChordPoint.Y),
                    _ => null,
                };
                CadPoint? second = d switch
                {
                    RotatedDimension r => new CadPoint(r.XLine2Point.X, r.XLine2Point.Y),
                    AlignedDimension a => new CadPoint(a.XLine2Point.X, a.XLine2Point.Y),
                    RadialDimension r2 => new CadPoint(r2.ChordPoint.X, r2.ChordPoint.Y),
                    DiametricDimension d2 => new CadPoint(d2.FarChordPoint.X, d2.FarChordPoint.Y),
                    _ => null,
                };
                return new FeatureDimension(
                    d.Measurement,
                    diameter,
                    point,
                    first,
                    second,
                    d.DimensionText,
                    d is DiametricDimension ? "diameter" : d is RadialDimension ? "radius" : "linear",
                    d.Layer);
            })
            .ToArray();
        // The audit is given the input and layout origin rather than the planned edges, so it
        // checks the drawing on its own terms and throws drawing_feature_missing on failure.
        var result = ProfileFeatureAudit.Check(input, layout.Origin, edges, dimensions);
        if (!result.Success)
        {
            throw new CadOperationException("drawing_feature_missing", result.Message);
        }

        return result;
    }

    /// <summary>
    /// The Z coordinate is dropped.
    /// </summary>
    internal static CadPoint FromPoint3d(Point3d value) => new(value.X, value.Y);
}
