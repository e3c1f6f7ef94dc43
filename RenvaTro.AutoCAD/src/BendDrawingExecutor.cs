/*
 * Draws one bent sheet-metal part into the caller's open transaction and checks it before it is
 * recorded. Draw validates the arguments, gets a layout from BendLayouts, then appends the frame,
 * edges, circles, dimensions and text, collecting every object's handle. VerifyGeometry re-reads
 * the section outline and compares it with the layout edges. VerifyFeatures rebuilds the observed
 * edges, dimensions and circles from the database and hands them to BendFeatureAudit. Either check
 * throws before ParametricPartExecutor.Record runs. Nothing here commits the transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using Dim = Autodesk.AutoCAD.DatabaseServices.Dimension;

namespace RenvaTro.AutoCAD;

/// <summary>单一多段折弯件的实体输出：图框、主视图/俯视图/展开图、尺寸与技术要求，几何与尺寸核验后组合提交；仅供参考，不是加工工艺定义。</summary>
internal static class BendDrawingExecutor
{
    /// <summary>
    /// Every point is placed on the z = 0 plane, so all entities drawn here lie flat in XY.
    /// </summary>
    private static Point3d P(CadPoint p) => new(p.X, p.Y, 0);

    internal static ToolExecutionResult Draw(Database db, Transaction tx, BendDrawingArguments input, FrameEnvironmentGuard environment)
    {
        // An edge without a center becomes a Line; otherwise it becomes an Arc with its degree
        // angles converted to radians, so 90 becomes π/2.
        Entity Native(PlateEdge edge) => edge.Center is null
            ? new Line(P(edge.Start), P(edge.End))
            : new Arc(P(edge.Center.Value), Vector3d.ZAxis, edge.Radius, edge.StartDegrees * Math.PI / 180d, edge.EndDegrees * Math.PI / 180d);
        // Defaults is computed from the raw input, and its strings are later listed after the
        // caller's own assumptions in the summary.
        string[] defaults = BendDrawingTools.Defaults(input);
        // All later code reads the validated value, not input; a failure throws the validator's
        // code and message before any entity exists.
        ToolArgumentValidation v = BendDrawingTools.Validate(input, out BendDrawingArguments value);
        if (!v.Valid)
        {
            throw new CadOperationException(v.ErrorCode, v.Message);
        }
        // The units are prepared and the drawing is checked for writable millimetres before
        // anything is appended.
        environment.PrepareUnits(tx);
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        DimensionExecutor.Setup(db, tx);
        // Only a missing origin is computed; NextOrigin receives 50 times Scale, with Scale
        // defaulting to 1, so Scale 2 passes 100.
        var request = value with
        {
            Origin = value.Origin is { } o ? o : PlateDrawingExecutor.NextOrigin(db, tx, 50 * (value.Scale ?? 1))
        };
        BendDrawingArguments args = request;
        BendLayout l;
        // Only an ArgumentException from the layout becomes bend_layout_failed; other exceptions
        // propagate unchanged.
        try
        {
            l = BendLayouts.Layout(args);
        }
        catch (ArgumentException exception)
        {
            throw new CadOperationException("bend_layout_failed", exception.Message);
        }
        // Handles are stored as hex strings in append order; the frame goes first, so handles[0]
        // is the primary handle returned in the result.
        var handles = new List<string>();
        // The caller's title is copied with ordinal keys; DWG_NAME is always overwritten,
        // SHEET_TOTAL and PAGE_INDEX default to "1" only when absent, and MATERIAL is replaced
        // only by a non-blank material.
        var title = args.Title is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(args.Title, StringComparer.Ordinal);
        title["DWG_NAME"] = l.Title;
        title.TryAdd("SHEET_TOTAL", "1");
        title.TryAdd("PAGE_INDEX", "1");
        if (!string.IsNullOrWhiteSpace(args.Material))
        {
            title["MATERIAL"] = args.Material;
        }
        handles.Add(FrameExecutor.AppendPartSheet(db, tx, l.Frame, title, environment).Handle.ToString());
        // Only section edges are paired with their ids for verification; thick, thin, hidden and
        // center edges are appended but not re-checked.
        var outline = new List<(ObjectId, PlateEdge)>();
        foreach (PlateEdge side in l.Section.Edges)
        {
            outline.Add((Append(Native(side), "1轮廓实线层"), side));
        }
        foreach (PlateEdge side in l.Thick)
        {
            Append(Native(side), "1轮廓实线层");
        }
        foreach (PlateEdge side in l.Thin)
        {
            Append(Native(side), "2细线层");
        }
        foreach (PlateEdge side in l.Hidden)
        {
            Append(Native(side), "4虚线层");
        }
        foreach (PlateEdge side in l.Centers)
        {
            Append(Native(side), "3中心线层");
        }
        foreach (BendCircle hole in l.Circles)
        {
            Append(new Circle(P(hole.Center), Vector3d.ZAxis, hole.Radius), hole.Layer);
        }
        // The style id is needed for the diametric and radial dimensions built below.
        ObjectId style = DimensionExecutor.EnsureStyle(db, tx, false);
        // LinearNotes and LinearTexts are parallel arrays indexed by i, and a null text is passed
        // as an empty string.
        for (int i = 0; i < l.LinearNotes.Length; i++)
        {
            PlateLinearNote n = l.LinearNotes[i];
            handles.Add(DimensionExecutor.Linear(db, tx, new(n.Start, n.End, n.Position, n.Mode, l.Scale, 3.5), l.LinearTexts[i] ?? "", null).Handle.ToString());
        }
        foreach (PlateRoundNote hole in l.RoundNotes)
        {
            // The vector points from the hole center toward the label and is rescaled to the
            // radius: center (0,0), label (10,0) and radius 3 give (3,0), so a diameter spans
            // (3,0) to (-3,0).
            Vector3d radius = P(hole.Position) - P(hole.Center);
            radius = radius.GetNormal() * hole.Radius;
            Dim dimension = hole.Diameter
                ? new DiametricDimension(P(hole.Center) + radius, P(hole.Center) - radius, 7 * l.Scale, "", style)
                : new RadialDimension(P(hole.Center), P(hole.Center) + radius, 7 * l.Scale, "", style);
            // The text is pinned to the label position before appending, and the local dimension
            // object is disposed in finally whether Append succeeds or throws.
            try
            {
                dimension.TextPosition = P(hole.Position);
                dimension.UsingDefaultTextPosition = false;
                handles.Add(DimensionExecutor.Append(db, tx, dimension, style, l.Scale, 3.5, hole.Text).Handle.ToString());
            }
            finally { dimension?.Dispose(); }
        }
        // The style table is opened once so that T can look up the text style by name.
        TextStyleTable styles = (TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        T(l.FlatLabel, "展开图", 5, AttachmentPoint.BottomCenter);
        // The technical note block is written only when there are lines; T multiplies the
        // estimated width by the layout scale.
        if (l.TechnicalLines.Length != 0)
        {
            T(l.TechnicalPosition,
                TechnicalNoteLayout.Contents(l.TechnicalLines, 3.5),
                3.5, AttachmentPoint.TopLeft,
                TechnicalNoteLayout.EstimateWidth(l.TechnicalLines));
        }
        // Both checks run after every entity exists and before the part is recorded; a throw skips
        // the record and the summary.
        VerifyGeometry(tx, outline);
        VerifyFeatures(tx, args, outline.Select(x => x.Item1), handles.Select(Id));
        // Assumptions are cleared, so the recorded parameters exclude them.
        ParametricPartExecutor.Record(db, tx, "bend", BendDrawingTools.Encode(args with { Assumptions = null }), handles, null, 1);
        string[] notes = (args.Assumptions ?? Array.Empty<string>()).Concat(defaults).ToArray();
        // With no assumptions and no defaults, no assumptions line is added.
        string extra = notes.Length == 0 ? "" : "\n采用的假设：" + string.Join("；", notes);
        string landscape = l.Frame.Orientation == "landscape" ? "横向" : "纵向";
        string frameDescription = $"{l.Frame.Paper}{landscape}图纸，比例{DrawingScale.Text(l.Frame.Scale)}；";
        Func<double, string> f = BendDrawingTools.Fmt;
        // A count prefix appears only when N × Rows exceeds 1: N = 2 and Rows = 3 give "6×" before
        // Ø and the formatted diameter.
        string holes = args.Holes is { Length: > 0 } holeValues
            ? "，孔 " + string.Join("、", holeValues.Select(h => $"{(h.N * h.Rows > 1 ? $"{h.N * h.Rows}×" : "")}Ø{f(h.D)}")) + "（孔位见展开图）"
            : "";
        // The bend count is legs minus one, so 3 legs give 2 bends. Thickness, InnerRadius and
        // Width are read with the null-forgiving operator after validation. The dimension total is
        // the linear notes plus the round notes.
        return ToolExecutionResult.Completed(
            $"已完成{l.Title}：{args.Legs.Length - 1} 道 90° 折弯，板厚 {f(args.Thickness!.Value)}、内半径 R{f(args.InnerRadius!.Value)}、宽 {f(args.Width!.Value)} mm{holes}，"
            + $"展开长约 {l.FlatLength:0.#} mm（K=0.44，仅供参考）。{frameDescription}主视图、俯视图、展开图共标注{l.LinearNotes.Length + l.RoundNotes.Length}项尺寸。{extra}",
            handles[0],
            SheetDrawingTools.Encode(new
            {
                handles,
                scale = l.Scale,
                topOrigin = new CadPoint(l.Section.Bounds.Left, l.Section.Bounds.Bottom),
                bend = true
            }));

        // The entity is appended, its colour and linetype are forced to ByLayer with linetype
        // scale 1, its handle is recorded, and the local object is disposed on return.
        ObjectId Append(Entity entity, string layer)
        {
            using (entity)
            {
                ObjectId id = BasicGeometryExecutor.Append(db, tx, entity, layer, null);
                entity.ColorIndex = 256;
                entity.Linetype = "ByLayer";
                entity.LinetypeScale = 1;
                handles.Add(id.Handle.ToString());
                return id;
            }
        }

        // Height and width are in sheet units times the layout scale, so 3.5 at scale 2 gives 7;
        // the text style is set after the append.
        void T(CadPoint at, string contents, double height, AttachmentPoint attachment, double width = 0)
        {
            using var text = new MText
            {
                Location = P(at),
                TextHeight = height * l.Scale,
                Width = width * l.Scale,
                Contents = contents,
                Attachment = attachment
            };
            ObjectId id = BasicGeometryExecutor.Append(db, tx, text, "6文字层", "text");
            text.TextStyleId = styles["GB-汉字"];
            text.Normal = Vector3d.ZAxis;
            text.Direction = Vector3d.XAxis;
            text.ColorIndex = 256;
            text.Linetype = "ByLayer";
            handles.Add(id.Handle.ToString());
        }

        // Reverses the hex handle strings collected above, passing false so no object id is
        // created for an unknown handle.
        ObjectId Id(string handle) => db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
    }

    /// <summary>同一提交批中几何实体须立即被读取并与输入契约一致。</summary>
    private static void VerifyGeometry(Transaction tx, List<(ObjectId Id, PlateEdge Edge)> outline)
    {
        // Any failed condition throws bend_geometry_mismatch, and the first failing reason ends
        // the check.
        void Check(bool ok, string reason)
        {
            if (!ok)
            {
                throw new CadOperationException("bend_geometry_mismatch", "折弯件实体核验未通过：" + reason + "；本次事务未提交。");
            }
        }

        // Each outline entity must be on the outline layer. An arc must match radius and center
        // within 1e-7 and endpoints within 1e-6. A line must match both endpoints within 1e-7.
        foreach ((ObjectId id, PlateEdge edge) in outline)
        {
            var entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
            Check(entity.Layer == "1轮廓实线层", "轮廓图层");
            if (edge.Center is { } center)
            {
                Check(entity is Arc arc && Math.Abs(arc.Radius - edge.Radius) < 1e-7
                    && arc.Center.DistanceTo(P(center)) < 1e-7
                    && arc.StartPoint.DistanceTo(P(edge.Start)) < 1e-6 && arc.EndPoint.DistanceTo(P(edge.End)) < 1e-6, "折弯圆弧");
            }
            else
            {
                Check(entity is Line line && line.StartPoint.DistanceTo(P(edge.Start)) < 1e-7
                    && line.EndPoint.DistanceTo(P(edge.End)) < 1e-7, "轮廓直线");
            }
        }
    }

    /// <summary>同框侧视图与整体尺寸在提交前由内部确定性核验；失败则整批回滚（drawing_feature_missing）。</summary>
    internal static FeatureAuditResult VerifyFeatures(
        Transaction tx,
        BendDrawingArguments input,
        IEnumerable<ObjectId> sideView,
        IEnumerable<ObjectId> ids)
    {
        // Erased and duplicate ids are skipped, and only lines and arcs are kept. An arc's sweep
        // is wrapped into [0, 2π): start 3π/2 and end π/2 give π.
        PlateObservedEdge[] sideEdges = sideView.Distinct().Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, OpenMode.ForRead))
            .OfType<Entity>()
            .Select(entity => entity is Line line
                ? new PlateObservedEdge(new CadPoint(line.StartPoint.X, line.StartPoint.Y), new CadPoint(line.EndPoint.X, line.EndPoint.Y), entity.Layer, null, 0, 0)
                : entity is Arc arc
                    ? new PlateObservedEdge(new CadPoint(arc.StartPoint.X, arc.StartPoint.Y), new CadPoint(arc.EndPoint.X, arc.EndPoint.Y), entity.Layer, new CadPoint(arc.Center.X, arc.Center.Y), arc.Radius,
                        (arc.EndAngle - arc.StartAngle + 2 * Math.PI) % (2 * Math.PI))
                    : null)
            .OfType<PlateObservedEdge>()
            .ToArray();
        // Each dimension carries two reference points: the extension-line points for rotated and
        // aligned dimensions, the center and chord for radial, and both chord points for
        // diametric.
        FeatureDimension[] dimensions = ids.Distinct()
            .Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, OpenMode.ForRead))
            .OfType<Dim>()
            .Select(d => new FeatureDimension(
                d.Measurement,
                d is DiametricDimension,
                new CadPoint(d.TextPosition.X, d.TextPosition.Y),
                d is RotatedDimension r ? new CadPoint(r.XLine1Point.X, r.XLine1Point.Y)
                    : d is AlignedDimension a ? new CadPoint(a.XLine1Point.X, a.XLine1Point.Y)
                    : d is RadialDimension ro ? new CadPoint(ro.Center.X, ro.Center.Y)
                    : d is DiametricDimension dd ? new CadPoint(dd.ChordPoint.X, dd.ChordPoint.Y)
                    : null,
                d is RotatedDimension r2 ? new CadPoint(r2.XLine2Point.X, r2.XLine2Point.Y)
                    : d is AlignedDimension a2 ? new CadPoint(a2.XLine2Point.X, a2.XLine2Point.Y)
                    : d is RadialDimension ro2 ? new CadPoint(ro2.ChordPoint.X, ro2.ChordPoint.Y)
                    : d is DiametricDimension dd2 ? new CadPoint(dd2.FarChordPoint.X, dd2.FarChordPoint.Y)
                    : null,
                d.DimensionText,
                d is DiametricDimension ? "diameter" : d is RadialDimension ? "radius" : "linear",
                d.Layer))
            .ToArray();
        (CadPoint Center, double Radius, string Layer)[] circles = ids.Distinct()
            .Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, OpenMode.ForRead))
            .OfType<Circle>()
            .Select(c => (new CadPoint(c.Center.X, c.Center.Y), c.Radius, c.Layer))
            .ToArray();
        // A failing audit throws drawing_feature_missing; on success the result is returned,
        // though Draw discards it.
        FeatureAuditResult result = BendFeatureAudit.Check(input, sideEdges, dimensions, circles);
        if (!result.Success)
        {
            throw new CadOperationException("drawing_feature_missing", result.Message);
        }
        return result;
    }

    /// <summary>
    /// Uses the same line-or-arc conversion as Native inside Draw.
    /// </summary>
    internal static Entity ToEntity(PlateEdge e) => e.Center is null
        ? new Line(P(e.Start), P(e.End))
        : new Arc(P(e.Center.Value), Vector3d.ZAxis, e.Radius, e.StartDegrees * Math.PI / 180d, e.EndDegrees * Math.PI / 180d);

    /// <summary>
    /// The Z coordinate is dropped.
    /// </summary>
    internal static CadPoint ToCadPoint(Point3d v) => new(v.X, v.Y);
}
