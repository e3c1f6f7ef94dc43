/*
 * Draws a flange sheet in one transaction and produces a hash fingerprint of its entities, so that
 * a later stage can confirm the earlier output is unchanged. Draw validates and canonicalises the
 * plan, then adds the frame or part sheet, the flange circles and lines, and the views,
 * dimensions, bolts and information, in that order. It finally rejects any entity that lies
 * outside the inner border or overlaps the title block. Receipt and Remember store a handle list
 * with its Fingerprint in a per-database table. Probe and RequireReceipt later recompute the
 * fingerprint and compare it with the stored one. Probe without a receipt id runs Draw as a dry
 * run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class SheetDrawingExecutor
{
    /// <summary>
    /// Receipt tables keyed by the database's unmanaged pointer, each mapping receipt id to
    /// receipt. Records removes an entry when its database is destroyed.
    /// </summary>
    private static readonly Dictionary<nint, Dictionary<string, SheetReceipt>> Receipts = [];

    /// <summary>
    /// Serialises doubles deterministically for fingerprint JSON. Reading is unchanged, so only the
    /// hashed output is affected.
    /// </summary>
    private sealed class StableDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            reader.GetDouble();
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // Values that agree to 8 decimals hash the same. For example, 1.234567891 and
            // 1.2345678904 both write 1.23456789.
            var rounded = Math.Round(value, 8);
            // Math.Round can return negative zero, which compares equal to 0. Writing the literal
            // 0 keeps -0.0 and 0.0 from serialising differently.
            writer.WriteNumberValue(rounded == 0 ? 0 : rounded);
        }
    }
    /// <summary>
    /// Returns the receipt table for this database, creating and registering it on first use. The
    /// destroy handler is attached only once, when the entry is created.
    /// </summary>
    private static Dictionary<string, SheetReceipt> Records(Database db)
    {
        var key = db.UnmanagedObject;
        // A zero pointer means the database has no native object behind it, so there is nothing to
        // key on.
        if (key == nint.Zero) throw new CadOperationException("database_closed", "当前图纸已关闭，不能核验阶段成果。");
        if (Receipts.TryGetValue(key, out var existing)) return existing;
        var created = new Dictionary<string, SheetReceipt>();
        Receipts.Add(key, created);
        db.DatabaseToBeDestroyed += (_, _) => Receipts.Remove(key);
        return created;
    }
    internal static ToolExecutionResult Probe(Database db, SheetProbeArguments probe)
    {
        // Verify mode: check an existing receipt and return its first handle and encoded receipt.
        // Unlike RequireReceipt, failures come back as Failed results rather than exceptions.
        if (probe.ReceiptId is { } id)
        {
            if (!Records(db).TryGetValue(id, out var receipt)) return ToolExecutionResult.Failed(
                "receipt_unknown", "当前图纸会话找不到上一阶段提交记录，后续阶段尚未发送。请核对已生成图形；不会自动重发。");
            // The transaction is only read from here and is never committed.
            using var readTx = db.TransactionManager.StartTransaction();
            if (Fingerprint(db, readTx, receipt.Handles) != receipt.Version)
                return ToolExecutionResult.Failed("workflow_objects_changed", "已创建的图框或法兰被修改、删除，请核对后新建任务。");
            return ToolExecutionResult.Completed(
                "阶段实体已核实。", receipt.Handles.FirstOrDefault(),
                SheetDrawingTools.Encode(receipt));
        }
        using FrameEnvironmentGuard environment = new FrameEnvironmentGuard(db);
        using var tx = db.TransactionManager.StartTransaction();
        Draw(db, tx, probe.Plan!, environment);
        return ToolExecutionResult.Completed("图纸参数、标题栏和绘图环境检查通过；尚未绘图。");
    }
    /// <summary>
    /// Returns the handles of every entity added, in creation order. When a frame is drawn, its
    /// handle is first, and the later slicing with Skip(1) depends on this. The caller owns the
    /// transaction and decides whether to commit.
    /// </summary>
    internal static string[] Draw(Database db, Transaction tx, SheetDrawingArguments plan, FrameEnvironmentGuard environment)
    {
        // Validation happens before any change to the database, so an invalid plan leaves it
        // untouched.
        var validation = SheetDrawingTools.Validate(plan);
        if (!validation.Valid) throw new CadOperationException(validation.ErrorCode!, validation.Message!);
        // From here on only the canonical form of the plan is used, by all of the sub-executors.
        plan = SheetDetails.Canonical(plan);
        environment.PrepareUnits(tx);
        // Units are prepared before this check, so the millimetre requirement is tested against
        // the prepared state.
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        GbLayerExecutor.Apply(db, tx);
        var handles = new List<string>();
        string[] detailLines = [];
        string[] boltHandles = [];
        // Both branches add exactly one frame handle, so later code can skip a single leading
        // handle whenever plan.Frame is set.
        if (plan.Frame is { } frameOptions)
        {
            // Chooses between appending a sheet and creating the frame from scratch.
            if (FrameExecutor.HasOwnedProductFrame(db, tx))
            {
                // Stage two must not erase/rebuild the borders owned by the first
                // committed artifact. Append exactly one part sheet.
                var title = new Dictionary<string, string>(
                    TitleBlockData.Empty(), StringComparer.Ordinal);
                // Starts from the empty title template, and plan entries override it key by key
                // with ordinal comparison. Keys missing from the plan keep their template values.
                if (plan.Title is not null)
                    foreach (var pair in plan.Title) title[pair.Key] = pair.Value;
                handles.Add(FrameExecutor.AppendPartSheet(db, tx, frameOptions, title, environment).Handle.ToString());
            }
            else
            {
                var frame = FrameExecutor.Apply(db, tx, "frame.geometry.create", frameOptions, null, environment);
                handles.Add(frame.EntityHandle);
                // The title is written only when the plan supplies at least one field. The result
                // is not added to handles.
                if (plan.Title is { Count: > 0 })
                    FrameExecutor.Title(db, tx, SheetDrawingTools.Encode(plan.Title), null);
            }
        }
        if (plan.Flange is { } flange)
        {
            var geometry = SheetDrawingTools.Geometry(flange);
            // Circle order comes from the geometry and decides the layer.
            for (var circleIndex = 0; circleIndex < geometry.Circles.Length; circleIndex++)
            {
                var c = geometry.Circles[circleIndex];
                using Circle circle = new(new Point3d(c.Center.X, c.Center.Y, 0), Vector3d.ZAxis, c.Radius);
                // The first HoleCount + 2 circles go on the outline layer and the rest on "3中心线层".
                // For example, with HoleCount 4, indices 0 to 5 are outlines and index 6 onward
                // are centre lines.
                var circleLayer = circleIndex >= flange.HoleCount + 2
                    ? "3中心线层" : "1轮廓实线层";
                handles.Add(BasicGeometryExecutor.Append(db, tx, circle, circleLayer, null).Handle.ToString());
            }
            foreach (var seg in geometry.Lines)
            {
                using Line line = new(new Point3d(seg.Start.X, seg.Start.Y, 0), new Point3d(seg.End.X, seg.End.Y, 0));
                handles.Add(BasicGeometryExecutor.Append(db, tx, line, seg.Layer, null).Handle.ToString());
            }
            // At this point handles holds only the optional frame handle, then the circles, then
            // the lines. So skipping the frame and taking circleCount yields exactly the circle
            // handles.
            var circleCount = geometry.Circles.Length; var flangeHandles = handles.Skip(plan.Frame is null ? 0 : 1).Take(circleCount).ToArray();
            // All flange geometry handles (circles and lines) without the frame. This is captured
            // before views, dimensions or bolts are added.
            detailLines = [.. handles.Skip(plan.Frame is null ? 0 : 1)];
            if (plan.Views is not null)
                handles.AddRange(SheetViewExecutor.Draw(db, tx, plan, detailLines));
            // Dimensions are attached to the circle handles only, not to the lines.
            if (plan.Dimensions is not null) handles.AddRange(SheetDetailExecutor.Annotate(db, tx, plan, flangeHandles));
            if (plan.Bolts is not null)
            {
                boltHandles = SheetDetailExecutor.Bolts(db, tx, plan);
                handles.AddRange(boltHandles);
            }
        }
        // Information can run without a flange. In that case detailLines and boltHandles stay
        // empty. The last argument is every handle added after the frame so far, including views,
        // dimensions and bolts.
        if (plan.Information is not null)
            handles.AddRange(SheetInformationExecutor.Draw(db, tx, plan, detailLines, boltHandles, handles.Skip(plan.Frame is null ? 0 : 1).ToArray()));
        var sheetFrame = plan.Frame;
        if (sheetFrame is not null)
        {
            var geometry = FrameTools.Layout(sheetFrame);
            var scale = sheetFrame.Scale; var origin = sheetFrame.Origin;
            // The inner border in world coordinates is origin plus layout point times scale. For
            // example, with origin (0,0), scale 2 and InnerFirst.X 25, left is 50.
            var left = origin.X + geometry.InnerFirst.X * scale; var right = origin.X + geometry.InnerOpposite.X * scale;
            var bottom = origin.Y + geometry.InnerFirst.Y * scale; var top = origin.Y + geometry.InnerOpposite.Y * scale;
            // Handle 0 is the frame itself and is exempt, since its extents are the border.
            foreach (var handle in handles.Skip(1))
            {
                // Handles are hexadecimal strings, and the same parsing is used in Fingerprint.
                var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                // Entities for which Bounds returns no extents are not checked.
                if (SheetInformationExecutor.Bounds((Entity)tx.GetObject(id, OpenMode.ForRead)) is not { } got) continue;
                // An entity fails if it extends past any inner edge. When DraftTitle is set, it
                // also fails if it overlaps the lower-right rectangle that is 180 by 56 units
                // times scale. For example, at scale 2, that rectangle is right - 360 wide and
                // bottom + 112 high. The throw happens before the caller can commit.
                if (got.MinPoint.X < left || got.MaxPoint.X > right || got.MinPoint.Y < bottom || got.MaxPoint.Y > top
                    || (sheetFrame.DraftTitle && got.MaxPoint.X > right - 180 * scale && got.MinPoint.Y < bottom + 56 * scale))
                    throw new CadOperationException("sheet_layout_conflict", "图形或标注的实际显示范围超出图框或进入标题栏，请调整位置、比例或字高；本阶段未提交。");
            }
        }
        return [.. handles];
    }

    /// <summary>
    /// The receipt stores the fingerprint as its Version, which Probe and RequireReceipt later
    /// compare against a fresh fingerprint.
    /// </summary>
    internal static SheetReceipt Receipt(Database db, Transaction tx, string id, string[] handles) =>
        new(id, handles, Fingerprint(db, tx, handles));

    /// <summary>
    /// Dictionary.Add throws if the receipt id is already recorded for this database.
    /// </summary>
    internal static void Remember(Database db, SheetReceipt receipt) => Records(db).Add(receipt.ReceiptId, receipt);
    /// <summary>
    /// Callers check this before adding. The table holds at most 4096 receipts per open database.
    /// </summary>
    internal static void CheckCapacity(Database db)
    {
        if (Records(db).Count >= 4096)
            throw new CadOperationException("workflow_capacity", "本图纸的任务核验记录已满，请保存图纸后重新打开再继续。");
    }
    /// <summary>
    /// Exception form of Probe's verify mode: an unknown id or a changed fingerprint stops the
    /// stage.
    /// </summary>
    internal static SheetReceipt RequireReceipt(Database db, Transaction tx, string id)
    {
        if (!Records(db).TryGetValue(id, out var receipt))
            throw new CadOperationException("receipt_unknown", "本次法兰提交证据不存在，未执行后续阶段。");
        if (Fingerprint(db, tx, receipt.Handles) != receipt.Version)
            throw new CadOperationException("workflow_objects_changed", "本次法兰或其他前置成果已改变，未继续执行。");
        return receipt;
    }

    /// <summary>
    /// Builds one record per handle, in the order given. It adds BOM and view records if any entity
    /// calls for them, then serialises everything to JSON and returns the uppercase hexadecimal
    /// SHA-256. Any change to geometry, common properties, xdata or handle order changes the
    /// result.
    /// </summary>
    internal static string Fingerprint(Database db, Transaction tx, IReadOnlyList<string> handles)
    {
        List<object?> parts = [];
        var sawBom = false;
        string? sheetView = null;
        foreach (var handle in handles)
        {
            var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            // A missing or erased entity is reported as a changed workflow rather than skipped.
            if (id.IsNull || id.IsErased) throw new CadOperationException("workflow_objects_changed", "本任务实体已删除，请核对图纸。");
            var entity = tx.GetObject(id, OpenMode.ForRead) as Entity ?? throw new CadOperationException("workflow_objects_changed", "本任务对象不再是图元。");
            using ResultBuffer? bomData = entity.GetXDataForApplication("RENVATRO_BOM_V1");
            using ResultBuffer? viewData = entity.GetXDataForApplication("RENVATRO_SHEET_VIEW_V1");
            using ResultBuffer? documentBomExists = entity.GetXDataForApplication("RENVATRO_BOM");
            // MText, points, or either BOM xdata mark trigger the BOM record added after the loop.
            if (entity is MText or DBPoint || bomData is not null || documentBomExists is not null) sawBom = true;
            var viewItems = viewData?.AsArray();
            // Only the first view id found is used, from xdata item 1.
            if (viewItems is { Length: > 1 } && viewItems[1].Value is string viewId) sheetView ??= viewId;
            if (entity is BlockReference blockReference && BuiltInPartIdentityNative.Read(blockReference, tx) is null)
                FrameExecutor.Read(db, tx);
            // Arm order matters. BlockReference arms are tried as bolt, then balloon by block
            // name, and any other block reference is treated as a frame. Entity types not listed,
            // including other dimension kinds, throw.
            object? shape = entity switch
            {
                Circle c => new { Kind = "circle", Center = new[] { c.Center.X, c.Center.Y, c.Center.Z }, Radius = c.Radius, Thickness = c.Thickness, Normal = new[] { c.Normal.X, c.Normal.Y, c.Normal.Z } },
                Arc a => new { Kind = "arc", Center = new[] { a.Center.X, a.Center.Y, a.Center.Z }, Radius = a.Radius, StartAngle = a.StartAngle, EndAngle = a.EndAngle, Thickness = a.Thickness, Normal = new[] { a.Normal.X, a.Normal.Y, a.Normal.Z } },
                Hatch hatch => HatchShape(hatch),
                DBText t => new
                {
                    Kind = "text", TextString = t.TextString,
                    Position = new[] { t.Position.X, t.Position.Y, t.Position.Z },
                    Alignment = new[] { t.AlignmentPoint.X, t.AlignmentPoint.Y, t.AlignmentPoint.Z },
                    Height = t.Height, WidthFactor = t.WidthFactor, Rotation = t.Rotation,
                    Style = t.TextStyleId.Handle.ToString()
                },
                MText t => new
                {
                    Kind = "mtext", Contents = t.Contents,
                    Position = new[] { t.Location.X, t.Location.Y, t.Location.Z },
                    TextHeight = t.TextHeight, Width = t.Width, Rotation = t.Rotation,
                    Style = t.TextStyleId.Handle.ToString()
                },
                DBPoint p => new { Kind = "point", Position = new[] { p.Position.X, p.Position.Y, p.Position.Z } },
                Polyline polyline => new
                {
                    Kind = "polyline",
                    Vertices = Enumerable.Range(0, polyline.NumberOfVertices).Select(i =>
                        new[] { polyline.GetPoint2dAt(i).X, polyline.GetPoint2dAt(i).Y, polyline.GetBulgeAt(i) }).ToArray(),
                    ConstantWidth = polyline.ConstantWidth, Closed = polyline.Closed
                },
                Solid s => new
                {
                    Kind = "solid",
                    Points = Enumerable.Range(0, 4).Select(i =>
                    {
                        var v = s.GetPointAt((short)i);
                        return new[] { v.X, v.Y, v.Z };
                    }).ToArray()
                },
                Line line => new
                {
                    Kind = "line", Start = new[] { line.StartPoint.X, line.StartPoint.Y, line.StartPoint.Z },
                    End = new[] { line.EndPoint.X, line.EndPoint.Y, line.EndPoint.Z }, Thickness = line.Thickness
                },
                DiametricDimension d => new
                {
                    Kind = "diameter", Chord = new[] { d.ChordPoint.X, d.ChordPoint.Y, d.ChordPoint.Z },
                    Far = new[] { d.FarChordPoint.X, d.FarChordPoint.Y, d.FarChordPoint.Z },
                    Text = new[] { d.TextPosition.X, d.TextPosition.Y, d.TextPosition.Z }, d.DimensionText,
                    d.Dimscale, d.Dimlfac, d.Dimtxt, Style = d.DimensionStyle.Handle.ToString()
                },
                RotatedDimension d => new
                {
                    Kind = "linear", First = new[] { d.XLine1Point.X, d.XLine1Point.Y, d.XLine1Point.Z },
                    Second = new[] { d.XLine2Point.X, d.XLine2Point.Y, d.XLine2Point.Z },
                    Line = new[] { d.DimLinePoint.X, d.DimLinePoint.Y, d.DimLinePoint.Z }, d.Rotation,
                    Text = new[] { d.TextPosition.X, d.TextPosition.Y, d.TextPosition.Z }, d.DimensionText,
                    d.Dimscale, d.Dimlfac, d.Dimtxt, Style = d.DimensionStyle.Handle.ToString()
                },
                BlockReference reference when BuiltInPartIdentityNative.Read(reference, tx) is { } bolt => new
                {
                    Kind = "bolt-end", Position = new[] { reference.Position.X, reference.Position.Y, reference.Position.Z },
                    Scale = new[] { reference.ScaleFactors.X, reference.ScaleFactors.Y, reference.ScaleFactors.Z },
                    Rotation = reference.Rotation, Part = Convert.ToBase64String(bolt.Encode()),
                    Definition = PartDefinition(db, tx, reference.BlockTableRecord)
                },
                BlockReference balloon when ((BlockTableRecord)tx.GetObject(balloon.BlockTableRecord, OpenMode.ForRead)).Name
                    is "RENVATRO_BOM_BALLOON_V1" or "RENVATRO_BOM_BALLOON_LINE_V1" => new
                    {
                        Kind = "balloon", Position = new[] { balloon.Position.X, balloon.Position.Y, balloon.Position.Z },
                        Scale = new[] { balloon.ScaleFactors.X, balloon.ScaleFactors.Y, balloon.ScaleFactors.Z },
                        Rotation = balloon.Rotation, Definition = PartDefinition(db, tx, balloon.BlockTableRecord),
                        Attributes = balloon.AttributeCollection.Cast<ObjectId>().Select(id =>
                        {
                            var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
                            return new { Tag = attribute.Tag, TextString = attribute.TextString, Height = attribute.Height, WidthFactor = attribute.WidthFactor,
                                Position = new[] { attribute.Position.X, attribute.Position.Y, attribute.Position.Z } };
                        }).ToArray()
                    },
                BlockReference frame => new
                {
                    Kind = "frame", Position = new[] { frame.Position.X, frame.Position.Y, frame.Position.Z },
                    Scale = new[] { frame.ScaleFactors.X, frame.ScaleFactors.Y, frame.ScaleFactors.Z }, frame.Rotation,
                    Definition = frame.BlockTableRecord.Handle.ToString(),
                    Title = frame.AttributeCollection.Cast<ObjectId>().Select(id =>
                    {
                        var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
                        return new
                        {
                            Tag = attribute.Tag, TextString = attribute.TextString,
                            Position = new[] { attribute.Position.X, attribute.Position.Y, attribute.Position.Z },
                            Alignment = new[] { attribute.AlignmentPoint.X, attribute.AlignmentPoint.Y, attribute.AlignmentPoint.Z },
                            Height = attribute.Height, WidthFactor = attribute.WidthFactor, Rotation = attribute.Rotation,
                            Layer = attribute.Layer, Style = attribute.TextStyleId.Handle.ToString()
                        };
                    }).OrderBy(a => a.Tag, StringComparer.Ordinal).ToArray()
                },
                _ => throw new CadOperationException("workflow_objects_changed", "本任务对象类型已变化。")
            };
            // Dimensions also add normal, arrow size and gap, and block references add their
            // normal. Other entities add null.
            object? direction = entity switch { Dimension d => new { Normal = new[] { d.Normal.X, d.Normal.Y, d.Normal.Z }, d.Dimasz, d.Dimgap }, BlockReference r => new { Normal = new[] { r.Normal.X, r.Normal.Y, r.Normal.Z } }, _ => null };
            using ResultBuffer? xdata = entity.XData;
            // Anonymous-type members serialise in declaration order, which keeps the JSON and the
            // hash stable.
            parts.Add(new
            {
                Handle = handle, entity.Layer, entity.Visible, Color = entity.Color.ColorIndex, entity.Linetype, entity.LinetypeScale, LineWeight = (int)entity.LineWeight,
                Shape = shape, Presentation = direction,
                Marker = xdata?.AsArray().Select(v => new { v.TypeCode, Value = v.Value?.ToString() }).ToArray()
            });
        }
        // Adds the whole document's BOM and balloon data, plus each source binding with a
        // recursive fingerprint of its own handles. This way, edits to linked source entities also
        // change this hash.
        if (sawBom)
            parts.Add(new
            {
                Bom = BomData.Encode(BomDataNative.Read(db, tx)),
                Balloons = BalloonAssociations.Encode(BalloonAssociationNative.Read(db, tx)),
                Sources = SheetSourceBindings.Read(db, tx)
                    .Select(binding => new { Binding = binding, Actual = Fingerprint(db, tx, binding.Handles) }).ToArray()
            });
        if (sheetView is not null)
        {
            // A view id in xdata without a matching view record is an error, not a skip.
            var record = SheetViewContext.Find(db, tx, sheetView) ?? throw new CadOperationException("sheet_views_missing", "视图关联记录缺失。");
            parts.Add(new { Views = record, ActualSource = Fingerprint(db, tx, record.SourceHandles) });
        }
        // The custom converter applies to every double in the graph, including array elements.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(parts, new JsonSerializerOptions { Converters = { new StableDoubleConverter() } }))));
    }
    /// <summary>
    /// Describes hatch pattern settings and boundary loops for the fingerprint.
    /// </summary>
    private static object HatchShape(Hatch hatch)
    {
        List<object[]> loops = [];
        for (var i = 0; i < hatch.NumberOfLoops; i++)
        {
            var loop = hatch.GetLoopAt(i);
            // Only polyline loops can be described, so any other loop type is treated as a change.
            if (!loop.IsPolyline) throw new CadOperationException("workflow_objects_changed", "剖面填充边界类型已变化，请核对图纸。");
            List<object> vertices = [];
            foreach (BulgeVertex vertex in loop.Polyline)
                vertices.Add(new { Point = new[] { vertex.Vertex.X, vertex.Vertex.Y }, Bulge = vertex.Bulge });
            loops.Add(vertices.ToArray());
        }
        return new
        {
            Kind = "hatch", PatternName = hatch.PatternName, Type = (int)hatch.PatternType,
            PatternAngle = hatch.PatternAngle, PatternSpace = hatch.PatternSpace, PatternScale = hatch.PatternScale,
            PatternDouble = hatch.PatternDouble, Associative = hatch.Associative,
            Normal = new[] { hatch.Normal.X, hatch.Normal.Y, hatch.Normal.Z },
            Elevation = hatch.Elevation, Origin = new[] { hatch.Origin.X, hatch.Origin.Y }, Loops = loops
        };
    }
    /// <summary>
    /// Describes a block definition as its origin and units, followed by each child entity in
    /// record order. This way, redefining a bolt or balloon block changes the fingerprint even if
    /// the reference is unmoved.
    /// </summary>
    private static object[] PartDefinition(Database db, Transaction tx, ObjectId id)
    {
        var record = (BlockTableRecord)tx.GetObject(id, OpenMode.ForRead);
        var children = record.Cast<ObjectId>().Select(child =>
        {
            var entity = (Entity)tx.GetObject(child, OpenMode.ForRead);
            // Only lines, circles and attribute definitions are expected in these blocks, and
            // anything else throws.
            object shape = entity switch
            {
                Line line => new { Kind = "line", Start = new[] { line.StartPoint.X, line.StartPoint.Y, line.StartPoint.Z }, End = new[] { line.EndPoint.X, line.EndPoint.Y, line.EndPoint.Z } },
                Circle c => new { Kind = "circle", Center = new[] { c.Center.X, c.Center.Y, c.Center.Z }, Radius = c.Radius, Thickness = c.Thickness, Normal = new[] { c.Normal.X, c.Normal.Y, c.Normal.Z } },
                AttributeDefinition a => new { Kind = "attribute", Tag = a.Tag, TextString = a.TextString, Height = a.Height, WidthFactor = a.WidthFactor, Position = new[] { a.Position.X, a.Position.Y, a.Position.Z }, Style = a.TextStyleId.Handle.ToString() },
                _ => throw new CadOperationException("workflow_objects_changed", "螺栓端视定义已改变，未继续执行。")
            };
            return (object)new { Shape = shape, Layer = entity.Layer, Visible = entity.Visible, Linetype = entity.Linetype, Color = entity.Color.ColorIndex, Weight = (int)entity.LineWeight };
        });
        return [new { Origin = new[] { record.Origin.X, record.Origin.Y, record.Origin.Z }, Units = (int)record.Units }, .. children];
    }
}
