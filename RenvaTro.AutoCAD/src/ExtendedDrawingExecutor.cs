/*
 * Turns validated drawing arguments into AutoCAD entities inside a transaction and database that
 * the caller supplies. Each entity is appended through a shared helper that applies the requested
 * layer and purpose. Execute validates the request, checks the drawing preconditions, then
 * dispatches on the argument type. The relation and offset cases first resolve a reference curve,
 * either by handle, by the implied selection, or by the last line remembered through RecordLine
 * per document or per database. Text creation may build the two GB text styles and leave a
 * font-fallback note on the current thread, which TakeFontNote collects later.
 */
using System.Globalization;
using RenvaTro.Contracts;
using RenvaTro.Domain;

using AcadPoint = Autodesk.AutoCAD.Geometry.Point3d;
using AcadVector = Autodesk.AutoCAD.Geometry.Vector3d;

namespace RenvaTro.AutoCAD;

public static class ExtendedDrawingExecutor
{
    /// <summary>
    /// Per-thread message that EnsureTextStyles writes when it has to substitute fonts. It stays
    /// until TakeFontNote reads and clears it, so the reader must run on the thread that drew the
    /// text.
    /// </summary>
    [ThreadStatic] private static string? _fontNote;

    /// <summary>
    /// Returns the active MDI document only when it wraps this exact database, compared by native
    /// pointer. Any other database yields null.
    /// </summary>
    private static Autodesk.AutoCAD.ApplicationServices.Document? ActiveDocumentFor(Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        return document != null &&
               document.Database.UnmanagedObject == database.UnmanagedObject
            ? document
            : null;
    }

    /// <summary>
    /// Remembers the given line as the assistant's most recent one so ReferenceLine can fall back
    /// to it. Each call overwrites the previous id for that document or database.
    /// </summary>
    public static void RecordLine(
        Autodesk.AutoCAD.DatabaseServices.Database database,
        Autodesk.AutoCAD.DatabaseServices.ObjectId id)
    {
        var document = ActiveDocumentFor(database);
        if (document != null)
        {
            DocumentLines.GetValue(document, _ => new LastLine()).Id = id;
            return;
        }

        // Headless transactions have no editor; keep the database fallback only for that path.
        LastLines.GetValue(database, _ => new LastLine()).Id = id;
    }

    private static AcadPoint Point(CadPoint point) => new(point.X, point.Y, 0);

    /// <summary>
    /// Routes every created entity through BasicGeometryExecutor.Append with this request's layer
    /// and purpose, and returns the new id that Execute collects.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.ObjectId Add(
        Autodesk.AutoCAD.DatabaseServices.Database database,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
        Autodesk.AutoCAD.DatabaseServices.Entity entity,
        DrawingArguments arguments) => BasicGeometryExecutor.Append(
        database,
        transaction,
        entity,
        arguments.Layer,
        arguments.Purpose);

    /// <summary>
    /// Validation and the writable-millimetre check both run before anything is created. After
    /// that, each case adds one or more ids to created, and an empty list is treated as a failure.
    /// </summary>
    public static ToolExecutionResult Execute(
        string id,
        DrawingArguments arguments,
        Autodesk.AutoCAD.DatabaseServices.Database database,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        var validation = ExtendedDrawingTools.Validate(id, arguments);
        if (!validation.Valid) throw new CadOperationException(validation.ErrorCode!, validation.Message);
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);

        var created = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        switch (arguments)
        {
            case PointArguments point:
                using (var entity = new Autodesk.AutoCAD.DatabaseServices.DBPoint(Point(point.Position)))
                    created.Add(Add(database, transaction, entity, arguments));
                break;
            case XlineArguments construction:
                var xline = new Autodesk.AutoCAD.DatabaseServices.Xline { BasePoint = Point(construction.First) };
                // The direction is the normalised vector from First to Through, so only the
                // direction of the through point matters, not its distance from First.
                xline.UnitDir = (Point(construction.Through) - Point(construction.First)).GetNormal();
                using (xline) created.Add(Add(database, transaction, xline, arguments));
                break;
            case EllipseArguments ellipse:
                // The major axis vector is the rotation direction scaled to half the major
                // diameter, and the ratio is minor over major. For example, major 20, minor 10 and
                // rotation 90° give axis (0, 10, 0) and ratio 0.5, swept over the full 0 to 2π.
                var angle = ellipse.RotationDegrees * Math.PI / 180;
                using (var entity = new Autodesk.AutoCAD.DatabaseServices.Ellipse(
                    Point(ellipse.Center),
                    AcadVector.ZAxis,
                    new AcadVector(Math.Cos(angle), Math.Sin(angle), 0) * (ellipse.MajorDiameter / 2),
                    ellipse.MinorDiameter / ellipse.MajorDiameter,
                    0,
                    Math.PI * 2))
                {
                    _ = entity.MajorRadius;
                    created.Add(Add(database, transaction, entity, arguments));
                }
                break;
            case SplineArguments spline:
                // The points are fit points, not control points: a degree-3 spline with
                // chord-length parameterisation and zero fit tolerance passes through each of
                // them, and is closed when requested.
                using (var fit = new Autodesk.AutoCAD.Geometry.Point3dCollection(spline.Points.Select(Point).ToArray()))
                using (var entity = new Autodesk.AutoCAD.DatabaseServices.Spline(
                    fit,
                    spline.Closed,
                    Autodesk.AutoCAD.Geometry.KnotParameterizationEnum.Chord,
                    3,
                    0))
                {
                    _ = entity.StartPoint; _ = entity.EndPoint;
                    created.Add(Add(database, transaction, entity, arguments));
                }
                break;
            case DonutArguments donut:
                // A donut is a closed two-vertex polyline made of two semicircular arcs (bulge 1),
                // whose constant width spans the ring. Outer 10 and inner 6 give centreline radius
                // 4 and width 2, so the fill runs from radius 3 to 5.
                var donutRadius = (donut.OuterDiameter + donut.InnerDiameter) / 4;
                var donutWidth = (donut.OuterDiameter - donut.InnerDiameter) / 2;
                using (var polyline = new Autodesk.AutoCAD.DatabaseServices.Polyline(2)
                {
                    Normal = AcadVector.ZAxis,
                    Elevation = 0,
                    Closed = true,
                })
                {
                    polyline.AddVertexAt(
                        0,
                        new Autodesk.AutoCAD.Geometry.Point2d(donut.Center.X - donutRadius, donut.Center.Y),
                        1,
                        donutWidth,
                        donutWidth);
                    polyline.AddVertexAt(
                        1,
                        new Autodesk.AutoCAD.Geometry.Point2d(donut.Center.X + donutRadius, donut.Center.Y),
                        1,
                        donutWidth,
                        donutWidth);
                    created.Add(Add(database, transaction, polyline, arguments));
                }
                break;
            case HatchArguments hatch:
                using (var entity = new Autodesk.AutoCAD.DatabaseServices.Hatch())
                {
                    // The hatch is appended before its pattern and loop are set, so it already
                    // belongs to the database when the pattern is applied and the boundary is
                    // evaluated.
                    created.Add(Add(database, transaction, entity, arguments));
                    entity.SetHatchPattern(
                        Autodesk.AutoCAD.DatabaseServices.HatchPatternType.PreDefined,
                        hatch.Pattern.ToUpperInvariant());
                    entity.PatternScale = hatch.Scale;
                    entity.Associative = false;
                    // The first boundary vertex is repeated at the end to close the loop, so four
                    // input points become five vertices.
                    var points = new Autodesk.AutoCAD.Geometry.Point2dCollection(hatch.Boundary
                        .Select(p => new Autodesk.AutoCAD.Geometry.Point2d(p.X, p.Y))
                        .Append(new Autodesk.AutoCAD.Geometry.Point2d(hatch.Boundary[0].X, hatch.Boundary[0].Y))
                        .ToArray());
                    // One zero bulge per vertex makes every loop segment straight.
                    var bulges = new Autodesk.AutoCAD.Geometry.DoubleCollection(new double[points.Count]);
                    entity.AppendLoop(
                        Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.Polyline
                        | Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.External,
                        points,
                        bulges);
                    entity.EvaluateHatch(true);
                }
                break;
            case TextArguments text:
                // Makes sure both GB styles exist and gets the Chinese one, which both text kinds
                // use. This call may also leave a font note.
                var styleId = EnsureTextStyles(database, transaction);
                if (id == "draw.text")
                {
                    using (var entity = new Autodesk.AutoCAD.DatabaseServices.DBText
                    {
                        Position = Point(text.Position),
                        TextString = text.Content,
                        Height = text.Height,
                        Normal = AcadVector.ZAxis,
                        Rotation = text.RotationDegrees * Math.PI / 180,
                    })
                    {
                        created.Add(Add(database, transaction, entity, arguments));
                        entity.TextStyleId = styleId;
                        entity.Height = text.Height;
                        // 0.7 repeats the XScale that EnsureTextStyles gives the styles it
                        // creates.
                        entity.WidthFactor = 0.7;
                    }
                }
                else
                {
                    // Content is escaped for MText codes. Backslashes are doubled first so the
                    // escapes added afterwards are not doubled again, and braces are escaped. CRLF
                    // and CR become LF before each LF turns into a paragraph break, so "a{b}\r\nc"
                    // becomes "a\{b\}\Pc". Width 0 leaves lines unwrapped.
                    using (var entity = new Autodesk.AutoCAD.DatabaseServices.MText
                    {
                        Location = Point(text.Position),
                        TextHeight = text.Height,
                        Rotation = text.RotationDegrees * Math.PI / 180,
                        Width = 0,
                        Contents = text.Content
                            .Replace("\\", "\\\\")
                            .Replace("{", "\\{")
                            .Replace("}", "\\}")
                            .Replace("\r\n", "\n")
                            .Replace("\r", "\n")
                            .Replace("\n", "\\P"),
                    })
                    {
                        created.Add(Add(database, transaction, entity, arguments));
                        entity.TextStyleId = styleId;
                        entity.TextHeight = text.Height;
                        var radians = text.RotationDegrees * Math.PI / 180;
                        entity.Normal = AcadVector.ZAxis;
                        // Direction uses the same angle as Rotation, so the text baseline follows
                        // the requested rotation in the XY plane.
                        entity.Direction = new AcadVector(Math.Cos(radians), Math.Sin(radians), 0);
                    }
                }
                break;
            case RelationArguments relation:
                using (var source = ReferenceLine(database, transaction, relation))
                {
                    // Z cross the line direction is the left-hand normal. A line from (0,0) to
                    // (10,0) gives (0,1,0), so side +1 is left and -1 is right.
                    var perpendicular = AcadVector.ZAxis.CrossProduct(source.EndPoint - source.StartPoint).GetNormal();
                    // "both" draws on each side, and any value other than "left" or "both" is
                    // taken as the right side.
                    foreach (var side in relation.Side == "both"
                        ? new[] { 1, -1 }
                        : new[] { relation.Side == "left" ? 1 : -1 })
                    {
                        if (id == "draw.parallel")
                        {
                            // Parallel lines are offsets of the reference. The sign picks the
                            // side, and AddOffsets maps positive distances to the left.
                            AddOffsets(source, relation.Distance!.Value * side, database, transaction, arguments, created);
                            continue;
                        }
                        // Without an explicit foot, the midpoint by parameter is used, which for a
                        // line is the geometric midpoint.
                        var foot = relation.Foot.HasValue
                            ? Point(relation.Foot.Value)
                            : source.GetPointAtParameter((source.StartParam + source.EndParam) / 2);
                        // The foot must lie within 1e-6 of the finite segment, with no extension,
                        // or the request is rejected.
                        if (source.GetClosestPointTo(foot, false).DistanceTo(foot) > 1e-6)
                            throw new CadOperationException("invalid_foot", "垂足必须位于参考线段上。");
                        // The perpendicular starts at the foot and runs Length toward the chosen
                        // side, or the reference length when Length is omitted. The in-memory line
                        // is disposed each iteration after being appended.
                        using var entity = new Autodesk.AutoCAD.DatabaseServices.Line(
                            foot,
                            foot + perpendicular * side * (relation.Length ?? source.Length));
                        created.Add(Add(database, transaction, entity, arguments));
                    }
                }
                break;
            case OffsetArguments offset:
                AddOffsets(ResolveCurve(database, transaction, offset.Handle), offset.Distance, database, transaction, arguments, created);
                break;
            default:
                throw new CadOperationException("tool_not_implemented", "绘图工具未实现。");
        }

        // The summary lists all new handles, while the first handle is returned as the primary
        // result.
        if (created.Count == 0) throw new CadOperationException("empty_result", "CAD 未生成实体，操作回滚。");
        var handles = string.Join(", ", created.Select(item => item.Handle.ToString()));
        return ToolExecutionResult.Completed($"已创建 {created.Count} 个实体 · 句柄 {handles}", created[0].Handle.ToString());
    }

    /// <summary>
    /// Reads and clears the thread's font note, so each note is reported once. Null means no
    /// fallback happened since the last call on this thread.
    /// </summary>
    internal static string? TakeFontNote()
    {
        var note = _fontNote;
        _fontNote = null;
        return note;
    }

    /// <summary>
    /// FindFile signals a missing file by throwing an AutoCAD runtime exception, which is mapped to
    /// false. The resolved path itself is not used.
    /// </summary>
    private static bool FontFound(string file, Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        try { Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current
                  .FindFile(file, database, Autodesk.AutoCAD.DatabaseServices.FindFileHint.TrueTypeFontFile); return true; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
    }

    // 建立 GB 数字/汉字 CAD 字型；回传「汉字」字型的 id
    internal static Autodesk.AutoCAD.DatabaseServices.ObjectId EnsureTextStyles(
        Autodesk.AutoCAD.DatabaseServices.Database database,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        var specs = new[] { ("GB-数字", "gbeitc.shx"), ("GB-汉字", "gbenor.shx") };
        var styles = (Autodesk.AutoCAD.DatabaseServices.TextStyleTable)transaction
            .GetObject(database.TextStyleTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        // When both named styles already exist, they are reused as they are, with no font checks
        // and no note.
        if (specs.All(spec => styles.Has(spec.Item1))) return styles["GB-汉字"];

        // 汉字大字体：优先 hzfs，其次 gbcbig；都没有就用 CAD 默认
        var notes = new List<string>();   // 降级情况会上报
        var big = FontFound("hzfs.shx", database) ? "hzfs.shx"
                : FontFound("gbcbig.shx", database) ? "gbcbig.shx" : "";
        if (big != "hzfs.shx")
            notes.Add(big.Length > 0 ? "本机没有 hzfs.shx，汉字改用 AutoCAD 自带的 gbcbig.shx" : "本机没有 hzfs.shx 和 gbcbig.shx，汉字用 AutoCAD 默认字体");

        // The table is opened for read first and upgraded only when a style has to be added.
        styles.UpgradeOpen();
        foreach (var (name, file) in specs)
        {
            // Only missing styles are created, and a style already present keeps its own fonts.
            if (styles.Has(name)) continue;
            // 找不到 shx 时降级到 txt.shx
            var actual = FontFound(file, database) ? file : "txt.shx";
            if (actual != file) notes.Add($"本机没有 {file}，{name} 改用 txt.shx");
            using var record = new Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord
            {
                Name = name,
                FileName = actual,             // SHX（或降级）字体
                BigFontFileName = big,         // 中文大字体
                XScale = 0.7,                  // 等宽收窄
                TextSize = 0,
            };
            styles.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
        // The note is written only when a style was created with a substitute, and it replaces any
        // earlier unread note on this thread.
        if (notes.Count > 0) _fontNote = string.Join("；", notes) + "，图已照常画完。";
        return styles["GB-汉字"];
    }

    // 参考对象必须是真实的图上实体，只能走句柄；解析后再按「直线/圆/圆弧/多段线」分派
    private static Autodesk.AutoCAD.DatabaseServices.Curve ResolveCurve(
        Autodesk.AutoCAD.DatabaseServices.Database database,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
        string handle)
    {
        // Handles are hexadecimal strings. GetObjectId throws when the handle is unknown in this
        // database, and that becomes reference_missing.
        Autodesk.AutoCAD.DatabaseServices.ObjectId id;
        try
        {
            id = database.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(
                long.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture)), 0);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            throw new CadOperationException("reference_missing", "参考对象不存在于当前图纸。");
        }
        if (id.IsNull || id.IsErased) throw new CadOperationException("reference_missing", "参考对象已删除或不存在。");
        var entity = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction
            .GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        // Only direct model-space children are accepted; entities inside block definitions or on
        // layouts are rejected.
        if (entity.OwnerId != modelSpace[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace])
            throw new CadOperationException("invalid_reference", "参考对象须为当前图纸模型空间中的直接实体。");
        var curve = entity as Autodesk.AutoCAD.DatabaseServices.Curve;
        // A non-curve entity makes curve null and falls to the default arm, so the return below is
        // reached only for a supported curve. Planar means lying in world XY within 1e-9 with a +Z
        // normal, so a circle with a -Z normal is rejected.
        var planar = curve switch
        {
            Autodesk.AutoCAD.DatabaseServices.Line line =>
                Math.Abs(line.StartPoint.Z) < 1e-9 && Math.Abs(line.EndPoint.Z) < 1e-9,
            Autodesk.AutoCAD.DatabaseServices.Circle circle =>
                circle.Normal.IsEqualTo(AcadVector.ZAxis) && Math.Abs(circle.Center.Z) < 1e-9,
            Autodesk.AutoCAD.DatabaseServices.Arc arc =>
                arc.Normal.IsEqualTo(AcadVector.ZAxis) && Math.Abs(arc.Center.Z) < 1e-9,
            Autodesk.AutoCAD.DatabaseServices.Polyline polyline =>
                polyline.Normal.IsEqualTo(AcadVector.ZAxis) && Math.Abs(polyline.Elevation) < 1e-9,
            _ => false,  // ellipse/spline 不能假设法向和 Elevation；三维多段线也一样
        };
        if (!planar)
            throw new CadOperationException(
                "unsupported_reference",
                "只支持世界 XY 平面的直线、圆、圆弧和多段线。");
        // The returned curve is opened for read in the caller's transaction.
        return curve!;
    }

    /// <summary>
    /// References are tried in this order: explicit handle, both explicit endpoints, a single
    /// implied selection, then the remembered last line. The result is always an in-memory line
    /// that the caller disposes, either built from the endpoints or cloned from the database line.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Line ReferenceLine(
        Autodesk.AutoCAD.DatabaseServices.Database database,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
        RelationArguments arguments)
    {
        var handle = arguments.ReferenceHandle;
        // Both endpoints are required here; with only one given, the code falls through to the
        // selection and memory lookups.
        if (handle == null && arguments.ReferenceStart != null && arguments.ReferenceEnd != null)
            return new Autodesk.AutoCAD.DatabaseServices.Line(
                Point(arguments.ReferenceStart.Value),
                Point(arguments.ReferenceEnd.Value));

        if (handle == null)
        {
            // 优先使用命令开始时的隐式选择，其次是助手上一条直线。
            var document = ActiveDocumentFor(database);
            if (document != null)
            {
                // An implied selection with more than one object is an error rather than a guess.
                // An empty or failed selection just moves on.
                var selection = document.Editor.SelectImplied();
                if (selection.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK &&
                    selection.Value.Count > 0)
                {
                    if (selection.Value.Count != 1)
                        throw new CadOperationException("ambiguous_reference", "当前选择多个对象，请只选一条直线或明确参考句柄。");
                    handle = selection.Value.GetObjectIds()[0].Handle.ToString();
                }
            }

            // Memory is looked up by document when there is an active one and by database
            // otherwise, matching how RecordLine stored it. It is used only when no selection
            // supplied a handle.
            LastLine? memory = null;
            if (document != null)
                DocumentLines.TryGetValue(document, out memory);
            else
                LastLines.TryGetValue(database, out memory);
            if (handle == null && memory != null && !memory.Id.IsNull)
                handle = memory.Id.Handle.ToString();
        }
        if (handle == null) throw new CadOperationException("reference_required", "没有选中的直线或助手上一条直线，请明确参考句柄或两端点。");

        // Whatever the source, the handle must resolve to a model-space XY line longer than 1e-9.
        // Circles, arcs and polylines that pass ResolveCurve are rejected here.
        if (ResolveCurve(database, transaction, handle) is not Autodesk.AutoCAD.DatabaseServices.Line line ||
            line.Length <= 1e-9)
            throw new CadOperationException("reference_not_line", "平行/垂直绘图需要非零直线参考对象。");
        // Cloning keeps the caller's using block from disposing the database-resident line.
        return (Autodesk.AutoCAD.DatabaseServices.Line)line.Clone();
    }

    /// <summary>
    /// Offsets a curve so that a positive distance always lands on the left of the curve's
    /// direction, then appends every resulting entity. For a counter-clockwise XY circle or arc,
    /// left points toward the centre, which is why a distance reaching the radius is refused;
    /// negative distances go outward and are not limited here.
    /// </summary>
    private static void AddOffsets(
        Autodesk.AutoCAD.DatabaseServices.Curve source,
        double distance,
        Autodesk.AutoCAD.DatabaseServices.Database database,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction,
        DrawingArguments arguments,
        List<Autodesk.AutoCAD.DatabaseServices.ObjectId> created)
    {
        // 偏移距离达到或超过圆/圆弧半径时会退化，直接拒绝。
        if (source is Autodesk.AutoCAD.DatabaseServices.Circle circle && distance >= circle.Radius
            || source is Autodesk.AutoCAD.DatabaseServices.Arc arc && distance >= arc.Radius)
            throw new CadOperationException("offset_impossible", "向内偏移距离不能达到或超过圆/圆弧半径。");

        // The sample point sits 37% along the parameter range, an interior point of the curve.
        // planeNormal is the left-hand normal of the tangent there.
        var sampleParam = source.StartParam + (source.EndParam - source.StartParam) * 0.37;
        var sample = source.GetPointAtParameter(sampleParam);
        var planeNormal = AcadVector.ZAxis.CrossProduct(source.GetFirstDerivative(sample)).GetNormal();

        // 用一次小距离的真实偏移判定原生正距离的方向，不猜测左右。
        var unitProbe = Math.Min(Math.Abs(distance), source switch
        {
            Autodesk.AutoCAD.DatabaseServices.Circle c => c.Radius / 10,
            Autodesk.AutoCAD.DatabaseServices.Arc a => a.Radius / 10,
            _ => 0.01,
        });
        // The probe distance is the smaller of |distance| and a tenth of the radius for circles
        // and arcs, or 0.01 for other curves. For a circle, it stays inside the radius.
        double directionSign;
        using (var probes = source.GetOffsetCurves(unitProbe))
        {
            try
            {
                if (probes.Count == 0 || probes[0] is not Autodesk.AutoCAD.DatabaseServices.Curve probeCurve)
                    throw new CadOperationException("offset_failed", "无法判定原生偏移方向。");
                // The side the native positive offset went is read from how far the probe's
                // nearest point moved along the left normal. A positive move gives sign +1 and the
                // distance passes unchanged; a negative move gives -1, so a distance of 5 is
                // passed as -5.
                var moved = probeCurve.GetClosestPointTo(sample, false) - sample;
                var alongNormal = moved.DotProduct(planeNormal);
                if (Math.Abs(alongNormal) < 1e-12)
                    throw new CadOperationException("offset_failed", "偏移方向退化，未猜测方向。");
                directionSign = Math.Sign(alongNormal);
            }
            finally
            {
                // Probe curves are only measured, never appended, and all of them are disposed
                // even when a check throws.
                foreach (Autodesk.AutoCAD.DatabaseServices.DBObject probe in probes) probe.Dispose();
            }
        }

        // Multiplying by the sign makes the native call offset to the intended side, and every
        // curve it returns is appended.
        using var offsets = source.GetOffsetCurves(distance * directionSign);
        try
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.DBObject raw in offsets)
            {
                // A non-entity result aborts the whole request rather than being skipped.
                if (raw is not Autodesk.AutoCAD.DatabaseServices.Entity entity)
                    throw new CadOperationException("offset_failed", "原生偏移结果不是图形实体。");
                created.Add(Add(database, transaction, entity, arguments));
            }
        }
        finally
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.DBObject item in offsets) item.Dispose();
        }
    }

    // 按文档记住助手画的上一条直线；没有活动文档时以数据库为弱键作后备。
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        Autodesk.AutoCAD.DatabaseServices.Database, LastLine> LastLines = new();
    /// <summary>
    /// Keyed weakly by document, so an entry goes away with its document; when an active document
    /// matches, this table is used instead of the database one.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        Autodesk.AutoCAD.ApplicationServices.Document, LastLine> DocumentLines = new();
    /// <summary>
    /// A mutable holder lets GetValue create an entry once, and later calls overwrite Id in place.
    /// </summary>
    private sealed class LastLine { public Autodesk.AutoCAD.DatabaseServices.ObjectId Id; }
}
