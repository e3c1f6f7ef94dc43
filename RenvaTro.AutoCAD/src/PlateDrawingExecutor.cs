/*
 * Draws one parametric plate part sheet into model space inside the caller's transaction. The
 * sheet holds an optional frame, the outline, holes, feature curves, guide lines, dimensions,
 * technical notes, part rows, annotations and a parts list. Draw validates the input and picks an
 * origin with NextOrigin when none is given. It asks PlateDrawingTools for a layout, appends
 * entities while collecting their handles, and re-reads those entities through VerifyGeometry and
 * VerifyFeatureCoverage. Most check failures become sheet notes instead of aborting. It finishes
 * by storing a JSON record under MetadataKey on the first outline entity and returning a summary
 * string with the handle list.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using System.Text.Json;

namespace RenvaTro.AutoCAD;

/// <summary>创建一张可核验的板件图纸；任何校验失败都让外层事务回滚。</summary>
internal static class PlateDrawingExecutor
{
    /// <summary>
    /// Key of the Xrecord written into the first outline entity's extension dictionary; the record
    /// holds the chunked JSON metadata for this sheet.
    /// </summary>
    internal const string MetadataKey = "RENVATRO_PLATE_MODEL_V1";

    /// <summary>
    /// Projects a 2D layout point onto the drawing plane at Z = 0; every entity here is built
    /// through it.
    /// </summary>
    private static Point3d P(CadPoint p) => new(p.X, p.Y, 0);

    /// <summary>现有内容范围；空图返回 null，非有限实体不干扰范围。</summary>
    internal static double[]? ContentExtents(Database db, Transaction tx)
    {
        var modelSpace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        int scanned = 0;
        foreach (ObjectId id in modelSpace)
        {
            if (id.IsErased) continue;
            // Only the first 100000 live entities are scanned, and the loop then stops quietly, so
            // the extents may cover only part of a very large model space.
            if (++scanned > 100000) break;
            if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
            try
            {
                // Entities that have no computable extents throw an AutoCAD runtime exception; the
                // catch skips them so they do not affect the union.
                Extents3d extents = entity.GeometricExtents;
                minX = Math.Min(minX, extents.MinPoint.X); minY = Math.Min(minY, extents.MinPoint.Y);
                maxX = Math.Max(maxX, extents.MaxPoint.X); maxY = Math.Max(maxY, extents.MaxPoint.Y);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        // Only minX and maxX are tested; if any extent was taken, all four bounds are finite. With
        // no measurable entity they stay infinite and the result is null.
        return double.IsFinite(minX) && double.IsFinite(maxX) ? [minX, minY, maxX, maxY] : null;
    }

    /// <summary>
    /// Places a new sheet to the right of everything drawn so far. It tracks only the largest
    /// MaxPoint.X and returns a point on the Y = 0 line.
    /// </summary>
    internal static CadPoint NextOrigin(Database db, Transaction tx, double gap)
    {
        var modelSpace = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        double? right = null;
        int scanned = 0;
        foreach (ObjectId id in modelSpace)
        {
            if (id.IsErased) continue;
            // Unlike ContentExtents, this throws once the count passes 100000, so the sheet is
            // never placed from a partial scan.
            if (++scanned > 100000)
                throw new CadOperationException("drawing_capacity", "当前模型空间过大，请在新图纸绘制此零件。");
            if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
            try { Extents3d e = entity.GeometricExtents; right = Math.Max(right ?? double.NegativeInfinity, e.MaxPoint.X); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        // Examples: with a rightmost X of 1200 and a gap of 50 the origin is 1250. With a
        // rightmost X of -300 the origin clamps to 0, and an empty model space gives 0.
        double origin = right is null ? 0 : Math.Max(0, right.Value + gap);
        // An origin above 1e8, or an overflow to infinity, is refused rather than drawing at an
        // unusable coordinate.
        if (!double.IsFinite(origin) || origin > 1e8)
            throw new CadOperationException("invalid_coordinate", "当前内容范围过大，请指定图纸原点或使用新图纸。");
        return new(origin, 0);
    }

    /// <summary>
    /// Precondition: db and tx come from an open outer transaction; a thrown CadOperationException
    /// is what rolls it back. When extras is false the parts list, part rows and own balloons are
    /// skipped, and balloons are pulled toward an assembly table instead.
    /// </summary>
    internal static ToolExecutionResult Draw(Database db, Transaction tx, PlateDrawingArguments input, FrameEnvironmentGuard environment,
        bool extras = true, string? keepFrameId = null)
    {
        var validation = PlateDrawingTools.Validate(input);
        // Validation runs before any database write, so bad input leaves the drawing untouched.
        if (!validation.Valid) throw new CadOperationException(validation.ErrorCode!, validation.Message!);
        environment.PrepareUnits(tx);
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        DimensionExecutor.Setup(db, tx);
        // The default gap scales with the drawing scale: Scale 2 gives a 100 mm gap past the
        // current content, and a null Scale gives 50.
        PlateDrawingArguments drawing = input with { Origin = input.Origin ?? NextOrigin(db, tx, 50 * (input.Scale ?? 1)) };
        // 图纸上已有带明细表的零件图时，这张不再重复画一张明细表（一张图只放一个明细表）
        bool alreadyHasBom = keepFrameId is null && extras && (drawing.Bom || drawing.Balloons)
            && FrameExecutor.HasProductFrame(db, tx);
        // Both flags are cleared together, so the layout computed next reserves no room for a list
        // or balloons.
        if (alreadyHasBom) drawing = drawing with { Bom = false, Balloons = false };
        PlateLayout layout = PlateDrawingTools.Layout(drawing);
        var handles = new List<string>();
        var outline = new List<(ObjectId Id, PlateEdge Edge)>();
        var notes = new List<string>(layout.Notes ?? []);
        if (alreadyHasBom)
            notes.Add("图上已有带明细表的零件图（一张图只放一个明细表），这张未画明细表和球标；需要的话请在新图纸里画");

        // Appends through BasicGeometryExecutor and then disposes the managed wrapper. It forces
        // color, linetype and linetype scale to follow the layer, and records the hex handle in
        // order.
        ObjectId Append(Entity e, string? layer = null)
        {
            using (e)
            {
                ObjectId id = BasicGeometryExecutor.Append(db, tx, e, layer);
                e.ColorIndex = 256; e.Linetype = "ByLayer"; e.LinetypeScale = 1;
                handles.Add(id.Handle.ToString());
                return id;
            }
        }

        // Turns a stored hex handle string back into an ObjectId. It pairs with Handle.ToString,
        // which writes the handles in hexadecimal.
        ObjectId Resolve(string handle) => db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

        var circles = new List<ObjectId>();
        var paper = layout.Frame;
        if (paper is not null)
        {
            // Caller title fields are copied with ordinal keys. DWG_NAME and a non-blank MATERIAL
            // always overwrite them, while the sheet count and page index default to "1" only when
            // absent.
            var fields = drawing.Title is null ? new Dictionary<string, string>() : new Dictionary<string, string>(drawing.Title, StringComparer.Ordinal);
            fields["DWG_NAME"] = drawing.Name; fields.TryAdd("SHEET_TOTAL", "1"); fields.TryAdd("PAGE_INDEX", "1");
            if (!string.IsNullOrWhiteSpace(drawing.Material)) fields["MATERIAL"] = drawing.Material;
            // The frame is appended before any geometry, so when a frame exists handles[0] is the
            // border. Otherwise handles[0] is the first outline edge.
            ObjectId border = FrameExecutor.AppendPartSheet(db, tx, paper, fields, environment);
            handles.Add(border.Handle.ToString());
            if (drawing.Bom || drawing.Balloons) FrameExecutor.MarkPartSheet(db, tx, border, paper, keepFrameId);
        }
        foreach (PlateEdge edge in layout.Outline)
        {
            // Layout angles are in degrees and converted to radians. AutoCAD arcs run
            // counterclockwise from the start angle to the end angle, so the layout must give
            // edges in that sense.
            Entity entity = edge.Center is { } c
                ? new Arc(P(c), Vector3d.ZAxis, edge.Radius, edge.StartDegrees * Math.PI / 180, edge.EndDegrees * Math.PI / 180)
                : new Line(P(edge.Start), P(edge.End));
            // Each outline entity is kept paired with its layout edge, in layout order;
            // VerifyGeometry depends on that pairing and order.
            outline.Add((Append(entity, "1轮廓实线层"), edge));
        }
        foreach (ExampleCircle circle in layout.Holes)
            circles.Add(Append(new Circle(P(circle.Center), Vector3d.ZAxis, circle.Radius), "1轮廓实线层"));
        var curveIds = new List<ObjectId>();
        foreach (PlateFeatureCurve curve in layout.Curves ?? [])
        {
            Entity E = curve.Full
                ? new Circle(P(curve.Center), Vector3d.ZAxis, curve.Radius)
                : new Arc(P(curve.Center), Vector3d.ZAxis, curve.Radius, curve.StartDegrees * Math.PI / 180, curve.EndDegrees * Math.PI / 180);
            curveIds.Add(Append(E, curve.Layer));
        }
        foreach (FrameLine guide in layout.Lines)
            Append(new Line(P(guide.Start), P(guide.End)), guide.Layer);
        ObjectId dimStyle = DimensionExecutor.EnsureStyle(db, tx, false);
        foreach (PlateLinearNote note in layout.LinearNotes)
        {
            // Linear dimensions use a 3.5 text height, which DimensionExecutor receives together
            // with the layout scale.
            LinearDimensionArguments dim = new(note.Start, note.End, note.Position, note.Mode, layout.Scale, 3.5);
            handles.Add(DimensionExecutor.Linear(db, tx, dim, "", null).Handle.ToString());
        }
        foreach (PlateRoundNote note in layout.RoundNotes)
        {
            // Builds a vector of length Radius that points from the center toward the note's text
            // position. The diametric chord points lie at center ± that vector, and the radial
            // chord point at center + vector. The leader length is 7 × scale.
            Vector3d radius = (P(note.Position) - P(note.Center)).GetNormal() * note.Radius;
            using Dimension dim = note.Diameter
                ? new DiametricDimension(P(note.Center) + radius, P(note.Center) - radius, 7 * layout.Scale, "", dimStyle)
                : new RadialDimension(P(note.Center), P(note.Center) + radius, 7 * layout.Scale, "", dimStyle);
            // The text is pinned to the layout's position instead of letting AutoCAD place it.
            dim.TextPosition = P(note.Position); dim.UsingDefaultTextPosition = false;
            handles.Add(DimensionExecutor.Append(db, tx, dim, dimStyle, layout.Scale, 3.5, note.Text).Handle.ToString());
        }
        // 尺寸与孔测量都成功后，才追加隐藏角点并按它回验视觉方向
        handles.AddRange(DimensionPresentation.AddVirtualCorners(db, tx,
            outline.Select(g => g.Id).Concat(circles),
            [.. handles.Select(Resolve)], layout.Scale));
        if (layout.TechnicalLines.Length != 0)
        {
            var styles = (TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            using var technicalText = new MText
            {
                Location = P(layout.TechnicalPosition),
                TextHeight = 3.5 * layout.Scale,
                Width = layout.TechnicalBox is { } box ? box.Right - box.Left : TechnicalNoteLayout.EstimateWidth(layout.TechnicalLines) * layout.Scale,
                Contents = TechnicalNoteLayout.Contents(layout.TechnicalLines, 3.5),
                Attachment = AttachmentPoint.TopLeft
            };
            ObjectId textId = BasicGeometryExecutor.Append(db, tx, technicalText, "6文字层", "text");
            // Style, direction and ByLayer properties are set after the append, on the same open
            // object, so they apply to the stored text.
            technicalText.TextStyleId = styles["GB-汉字"];
            technicalText.Normal = Vector3d.ZAxis;
            technicalText.Direction = Vector3d.XAxis;
            technicalText.ColorIndex = 256;
            technicalText.Linetype = "ByLayer";
            handles.Add(textId.Handle.ToString());
        }
        // Geometry is re-read only after everything is appended. A mismatch here is recorded as a
        // sheet note and drawing continues.
        try { VerifyGeometry(db, tx, layout, outline, circles, drawing.Profile is null); }
        catch (CadOperationException exception) { notes.Add(SheetNotes.Finding(exception.Message)); }
        // curveIds was filled in the same order as layout.Curves, so index i pairs each entity
        // with its parameters. The loop stops at the first mismatch, so at most one note is added.
        for (int index = 0; index < curveIds.Count; index++)
        {
            PlateFeatureCurve curve = layout.Curves![index];
            var existing = (Entity)tx.GetObject(curveIds[index], OpenMode.ForRead);
            bool ok = existing.Layer == curve.Layer && (curve.Full
                ? existing is Circle circle && circle.Center.DistanceTo(P(curve.Center)) < 1e-7 && Math.Abs(circle.Radius - curve.Radius) < 1e-7
                : existing is Arc arc && arc.Center.DistanceTo(P(curve.Center)) < 1e-7 && Math.Abs(arc.Radius - curve.Radius) < 1e-7);
            if (!ok) { notes.Add(SheetNotes.Finding("孔形或腰形孔曲线与参数不一致")); break; }
        }
        IReadOnlyList<string> partRows = [];
        if (extras && drawing.Parts is { Length: > 0 } parts && layout.Frame is not null)
        {
            CompositeLayout.Area area = CompositeLayout.For(layout.Frame);
            double factor = layout.Scale;
            // Example: 3 technical lines at factor 2 reserve (3 + 2) × 6 × 2 = 60 units below the
            // note position when no explicit box exists.
            double reserved = (layout.TechnicalLines.Length + 2) * 6 * factor;
            LayoutBox technicalBox = layout.TechnicalBox ?? new(layout.TechnicalPosition.X,
                layout.TechnicalPosition.Y - reserved, layout.TechnicalPosition.X + 160 * factor, layout.TechnicalPosition.Y);
            var drawingBox = new LayoutBox(layout.Bounds.Left, layout.Bounds.Bottom, layout.Bounds.Right, layout.Bounds.Top);
            var request = new PartRowArguments(parts.Select(i => new PartRowItem(i.Id, i.Count)).ToArray(), area.Region, drawingBox,
                layout.PartsRelation, 10 * factor, 8 * factor, [.. area.Avoid,
                ..(layout.TechnicalLines.Length != 0 ? new[] { technicalBox } : []), drawingBox]);
            partRows = PartRowExecutor.Insert(db, tx, request, notes);
        }
        // Part-row handles are resolved again to take their drawn extents as boxes, so the
        // annotation placement can steer clear of them.
        IReadOnlyList<LayoutBox> partCells = partRows.Select(h => ((Entity)tx.GetObject(Resolve(h), OpenMode.ForRead)).GeometricExtents)
            .Select(e => new LayoutBox(e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y)).ToArray();
        (IReadOnlyList<string> annotationHandles, IReadOnlyList<LayoutBox> annotationCells) =
            PlateAnnotationExecutor.Add(db, tx, drawing, layout, partCells, notes);
        handles.AddRange(annotationHandles);
        if (!extras && drawing.Balloons && layout.Frame is not null)
        {
            // 嵌入装配图：球标画在本板件注释下，展开引线拉到装配图零件序号表的对应格
            CadPoint interior = PlateDrawingTools.InteriorPoint(drawing, 3 * layout.Scale);
            // InteriorPoint is relative to the plate, so it is shifted by TopOrigin to get the
            // balloon's world position.
            BalloonFollow.MovePartEnd(db, tx, drawing.Name, new(layout.TopOrigin.X + interior.X, layout.TopOrigin.Y + interior.Y, 0));
        }
        IReadOnlyList<string> bomRows = extras && (drawing.Bom || drawing.Balloons)
            ? PlateBomExecutor.Add(db, tx, drawing, layout, partRows.ToArray(), annotationCells, notes) : [];
        FeatureAuditResult auditResult;
        try
        {
            auditResult = VerifyFeatureCoverage(tx, drawing, layout,
                handles.Select(handle => db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0)), verifyPresentation: true);
        }
        catch (CadOperationException exception)
        {
            notes.Add(SheetNotes.Finding(exception.Message));
            // 孔漏画只转成备注：零件图已通过外轮廓与孔几何核验，保留它比整体回滚更有用
            auditResult = new FeatureAuditResult(false, exception.Message, 0);
        }
        // The metadata lives on the first outline entity, which assumes the layout produced at
        // least one outline edge.
        var marker = (Entity)tx.GetObject(outline[0].Id, OpenMode.ForWrite);
        marker.CreateExtensionDictionary();
        var dictionary = (DBDictionary)tx.GetObject(marker.ExtensionDictionary, OpenMode.ForWrite);
        using (var xrecord = new Xrecord())
        {
            string serialized = SheetDrawingTools.Encode(new
            {
                version = 2,
                parameters = input,
                origin = drawing.Origin,
                topOrigin = layout.TopOrigin,
                featureAuditPassed = auditResult.Success,
                checkedFeatures = auditResult.CheckedFeatures,
                handles,
                partHandles = partRows,
                listHandles = bomRows
            }).GetRawText();
            // DXF text values are limited in length, so the JSON is split into 1000-character
            // pieces. Example: 2500 characters give (2500 + 999) / 1000 = 3 values of 1000, 1000
            // and 500.
            using var data = new ResultBuffer(Enumerable.Range(0, (serialized.Length + 999) / 1000)
                .Select(i => new TypedValue((int)DxfCode.Text, serialized.Substring(i * 1000, Math.Min(1000, serialized.Length - i * 1000)))).ToArray());
            xrecord.Data = data;
            dictionary.SetAt(MetadataKey, xrecord);
            // The Xrecord must be registered with the transaction after SetAt, or it would not be
            // saved with the database.
            tx.AddNewlyCreatedDBObject(xrecord, true);
        }
        // The recorded parameters replace paper, scale and orientation with the values the layout
        // settled on, so a redraw reproduces this sheet.
        ParametricPartExecutor.Record(db, tx, "plate", PlateDrawingTools.Encode(drawing with { Paper = layout.Frame?.Paper ?? drawing.Paper, Scale = layout.Scale, Orientation = layout.Frame?.Orientation ?? drawing.Orientation }), handles, null, 1);
        string assumptions = drawing.Assumptions is { Length: > 0 } ? $"\n采用的假设：{string.Join("；", drawing.Assumptions)}" : "";
        string paperText = layout.Frame is null ? "" : $"{layout.Frame.Paper}{(layout.Frame.Orientation == "landscape" ? "横向" : "纵向")}图纸，比例{DrawingScale.Text(layout.Frame.Scale)}；";
        string completed = $"已完成{drawing.Name}：{drawing.W}×{drawing.H}{(drawing.T > 0 ? $"×{drawing.T}" : "")} mm{(drawing.T > 0 ? "" : "（只画板面视图）")}，" +
            $"{(partRows.Count == 0 ? "" : $"{partRows.Count}件配件示意，")}{(bomRows.Count == 0 ? "" : $"明细表{PlateDrawingTools.BomDrafts(drawing).Length}行{(drawing.Balloons ? "及球标" : "")}，")}" +
            $"{(drawing.Profile is not null ? "闭合线弧轮廓" : drawing.C > 0 ? $"四角C{drawing.C}" : $"四角R{drawing.R}")}，孔特征：{PlateDrawingTools.FeatureSummary(drawing)}。{paperText}{(drawing.T > 0 ? "主视与俯视共用尺寸，" : "")}" +
            $"{(drawing.Dimensions ? $"已标注{layout.LinearNotes.Length + layout.RoundNotes.Length}项尺寸。" : "未添加尺寸。")}{assumptions}{SheetNotes.Text(notes)}";
        // The primary handle is handles[0], the frame border or else the first outline edge; the
        // payload repeats all handles with the scale and top origin.
        return ToolExecutionResult.Completed(completed, handles[0], SheetDrawingTools.Encode(new { handles, scale = layout.Scale, topOrigin = layout.TopOrigin, plate = true }));
    }

    /// <summary>
    /// Audits that every expected plate feature appears among the given entities, and throws
    /// drawing_feature_missing when it does not. When verifyPresentation is true it first checks
    /// the virtual plate corners.
    /// </summary>
    internal static FeatureAuditResult VerifyFeatureCoverage(Transaction tx, PlateDrawingArguments input, PlateLayout layout,
        IEnumerable<ObjectId> ids, bool verifyPresentation = true)
    {
        // Duplicate and erased ids are dropped, and non-entity objects are ignored, so each entity
        // is audited once.
        Entity[] entities = ids.Distinct().Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, OpenMode.ForRead)).OfType<Entity>().ToArray();
        if (verifyPresentation) DimensionPresentation.CheckPlateCorners(input, layout.TopOrigin, entities, layout.Scale);
        FeatureCircle[] observedCircles = entities.Select(entity => entity switch
        {
            Circle c => new FeatureCircle(new(c.Center.X, c.Center.Y), c.Radius, c.Layer, true),
            Arc a => new FeatureCircle(new(a.Center.X, a.Center.Y), a.Radius, a.Layer, false),
            _ => null
        }).OfType<FeatureCircle>().ToArray();
        var observedLines = entities.OfType<Line>().Select(line => new FrameLine(new(line.StartPoint.X, line.StartPoint.Y), new(line.EndPoint.X, line.EndPoint.Y), line.Layer)).ToArray();
        var observedDimensions = entities.OfType<Dimension>().Select(d =>
        {
            double value = d.Measurement; bool diameter = d is DiametricDimension; CadPoint? text = new(d.TextPosition.X, d.TextPosition.Y);
            // The two measured points depend on the dimension type: extension-line origins for
            // linear and aligned, center and chord for radial, and both chord ends for diametric.
            // Any other type gets null.
            CadPoint? p1 = d switch { RotatedDimension r => new CadPoint(r.XLine1Point.X, r.XLine1Point.Y), AlignedDimension a => new CadPoint(a.XLine1Point.X, a.XLine1Point.Y), RadialDimension r => new CadPoint(r.Center.X, r.Center.Y), DiametricDimension r => new CadPoint(r.ChordPoint.X, r.ChordPoint.Y), _ => null };
            CadPoint? p2 = d switch { RotatedDimension r => new CadPoint(r.XLine2Point.X, r.XLine2Point.Y), AlignedDimension a => new CadPoint(a.XLine2Point.X, a.XLine2Point.Y), RadialDimension r => new CadPoint(r.ChordPoint.X, r.ChordPoint.Y), DiametricDimension r => new CadPoint(r.FarChordPoint.X, r.FarChordPoint.Y), _ => null };
            return new FeatureDimension(value, diameter, text, p1, p2, d.DimensionText, d is DiametricDimension ? "diameter" : d is RadialDimension ? "radius" : "linear", d.Layer);
        }).ToArray();
        var observedEdges = entities.Select(entity => entity switch
        {
            Line l => new PlateObservedEdge(new(l.StartPoint.X, l.StartPoint.Y), new(l.EndPoint.X, l.EndPoint.Y), l.Layer, null, 0, 0),
            Arc a => new PlateObservedEdge(new(a.StartPoint.X, a.StartPoint.Y), new(a.EndPoint.X, a.EndPoint.Y), a.Layer, new(a.Center.X, a.Center.Y), a.Radius, (a.EndAngle - a.StartAngle + Math.PI * 2) % (Math.PI * 2)),
            _ => null
        }).OfType<PlateObservedEdge>().ToArray();
        FeatureAuditResult auditResult = PlateFeatureAudit.Check(input, layout.TopOrigin, layout.FrontBottom, observedLines, observedCircles, observedDimensions, observedEdges);
        if (!auditResult.Success) throw new CadOperationException("drawing_feature_missing", auditResult.Message);
        return auditResult;
    }

    /// <summary>
    /// Checks, within tolerance 1e-7, that each outline entity and hole matches its layout item by
    /// layer, type, radius, center and endpoints. The first failure throws plate_geometry_mismatch.
    /// </summary>
    private static void VerifyGeometry(Database db, Transaction tx, PlateLayout layout,
        List<(ObjectId Id, PlateEdge Edge)> outline, List<ObjectId> circles, bool rectangular)
    {
        void Check(bool ok, string reason)
        {
            if (!ok)
                throw new CadOperationException("plate_geometry_mismatch", $"板件实体核验未通过：{reason}；本次事务未提交。");
        }
        for (int index = 0; index < outline.Count; index++)
        {
            var (id, edge) = outline[index];
            var entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
            Check(entity.Layer == "1轮廓实线层", "轮廓图层");
            if (edge.Center is { } center)
                Check(entity is Arc arc && Math.Abs(arc.Radius - edge.Radius) < 1e-7 &&
                    arc.Center.DistanceTo(P(center)) < 1e-7 && arc.StartPoint.DistanceTo(P(edge.Start)) < 1e-7 &&
                    arc.EndPoint.DistanceTo(P(edge.End)) < 1e-7, "圆角半径或端点");
            else
                Check(entity is Line line && line.StartPoint.DistanceTo(P(edge.Start)) < 1e-7 &&
                    line.EndPoint.DistanceTo(P(edge.End)) < 1e-7, "轮廓直线");
            // Only without a custom profile, each edge's end must meet the next edge's start, and
            // the last edge wraps to the first. Exact equality or a gap under 1e-7 passes.
            if (rectangular)
                Check(edge.End.X == layout.Outline[(index + 1) % outline.Count].Start.X &&
                    edge.End.Y == layout.Outline[(index + 1) % outline.Count].Start.Y ||
                    P(edge.End).DistanceTo(P(layout.Outline[(index + 1) % outline.Count].Start)) < 1e-7, "轮廓连接");
        }
        // Holes are compared by count and then by position in the list, so circles must follow the
        // order of layout.Holes.
        Check(circles.Count == layout.Holes.Length, "孔数");
        for (int index = 0; index < circles.Count; index++)
        {
            // The cast holds because this list only gets the Circle entities appended for layout
            // holes.
            var circle = (Circle)tx.GetObject(circles[index], OpenMode.ForRead);
            ExampleCircle expected = layout.Holes[index];
            Check(circle.Center.DistanceTo(P(expected.Center)) < 1e-7 && Math.Abs(circle.Radius - expected.Radius) < 1e-7 &&
                circle.Layer == "1轮廓实线层", "通孔位置或孔径");
        }
    }

    /// <summary>
    /// Drops Z and keeps the X and Y of an AutoCAD point as a layout point.
    /// </summary>
    internal static CadPoint ToCadPoint(Point3d v) => new(v.X, v.Y);
}
