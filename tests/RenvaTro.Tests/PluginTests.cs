/*
 * The plug-in's jobs as the desktop and the user reach them: StatusPlugin started on the AutoCAD
 * stand-in (PluginHost), each tool family sent through Transport's ToolClient over the real pipe
 * and read back from the drawing, and the typed commands run with their prompts answered.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Xunit;

namespace RenvaTro.Tests;

/// <summary>
/// Every test here drives the one host passed to the constructor, and xUnit runs the tests of one
/// collection one after another, never side by side. Each test opens a new drawing first, so its
/// entity counts cover only what that test drew.
/// </summary>
[Collection("plug-in")]
public sealed class PluginTests(PluginHost cad)
{
    private static JsonElement Encode<T>(T value) => JsonSerializer.SerializeToElement(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    /// <summary>
    /// Sends a tool either as raw JSON text or as an element. Any argument that is not a string is
    /// cast to JsonElement, so passing another type throws. Only successful results come back.
    /// </summary>
    private async Task<ToolExecutionResult> Done(string toolId, object arguments)
    {
        var result = arguments is string text ? await cad.Tool(toolId, text) : await cad.Tool(toolId, (JsonElement)arguments);
        // On failure the message carries the tool id, error code and message, so a failing step is
        // named in the test output.
        Assert.True(result.Success, $"{toolId}: {result.ErrorCode} {result.Message}");
        return result;
    }

    /// <summary>A result's data as JSON text with the Chinese left readable.</summary>
    private static string Data(ToolExecutionResult result) =>
        JsonSerializer.Serialize(result.Data, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Puts the handles into the host's selection and reads it back through cad.selection.read,
    /// since edit tools take the returned selection id rather than handles.
    /// </summary>
    private async Task<string> Selected(params string[] handles)
    {
        await cad.Select(handles);
        var selection = ToolClient.DecodeSelection(await Done("cad.selection.read", "{}"));
        // Both sides are sorted, so order does not matter but the set must match exactly; a handle
        // missing from or added to the selection fails here.
        Assert.Equal(handles.Order(), selection.Objects.Select(item => item.Handle).Order());
        return selection.SelectionId;
    }

    [Fact]
    public async Task BasicGeometryIsDrawnAndARequestForAnotherDrawingIsRefused()
    {
        await cad.NewDrawing();
        var line = await Done("draw.line", """{"start":{"x":0,"y":0},"end":{"x":100,"y":0}}""");
        await Done("draw.circle", """{"center":{"x":50,"y":50},"radius":20}""");
        await Done("draw.rectangle", """{"first":{"x":0,"y":0},"opposite":{"x":100,"y":60}}""");
        await Done("draw.polyline", """{"points":[{"x":0,"y":80},{"x":40,"y":100},{"x":80,"y":80}]}""");
        await Done("draw.arc", """{"center":{"x":50,"y":50},"radius":30,"startDegrees":0,"endDegrees":90}""");
        await Done("draw.path", """{"start":{"x":120,"y":0},"segments":[{"dx":40,"dy":0},{"dx":0,"dy":30,"radius":30}],"purpose":"outline"}""");

        var drawn = await cad.Entities();
        Assert.Equal("Line", drawn.Single(item => item.Handle == line.EntityHandle).Type);
        // The sorted types expect three polylines, from the rectangle, the polyline and the path,
        // so six draw calls leave exactly six entities.
        Assert.Equal(["Arc", "Circle", "Line", "Polyline", "Polyline", "Polyline"], drawn.Select(item => item.Type).Order());

        // Built directly rather than through Done, because failure is the expected outcome. The
        // invocation names a document id that is not the open drawing's.
        var stale = await new ToolClient().ExecuteAsync(cad.Status.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"),
            "draw.line", cad.Status.SessionId, "another-drawing", DrawLineTool.Encode(new(new(0, 0), new(5, 5)))));
        Assert.False(stale.Success);
        // The count is still six, so the refused request left the drawing untouched.
        Assert.Equal(6, (await cad.Entities()).Length);
    }

    [Fact]
    public async Task ExtendedDrawingAddsEveryKindAndRelatesToAReferenceLine()
    {
        await cad.NewDrawing();
        var reference = await Done("draw.line", """{"start":{"x":0,"y":0},"end":{"x":100,"y":0}}""");
        var circle = await Done("draw.circle", """{"center":{"x":200,"y":50},"radius":20}""");
        await Done("draw.point", """{"position":{"x":10,"y":10}}""");
        await Done("draw.xline", """{"first":{"x":0,"y":0},"through":{"x":1,"y":1}}""");
        await Done("draw.ellipse", """{"center":{"x":50,"y":120},"majorDiameter":60,"minorDiameter":30}""");
        await Done("draw.spline", """{"points":[{"x":0,"y":150},{"x":30,"y":170},{"x":60,"y":150}]}""");
        await Done("draw.donut", """{"center":{"x":150,"y":120},"innerDiameter":10,"outerDiameter":20}""");
        await Done("draw.hatch", """{"boundary":[{"x":120,"y":0},{"x":160,"y":0},{"x":160,"y":30},{"x":120,"y":30}]}""");
        await Done("draw.text", """{"position":{"x":0,"y":200},"content":"端盖","height":10}""");
        await Done("draw.mtext", """{"position":{"x":0,"y":220},"content":"技术要求","height":7}""");
        // Parallel and perpendicular lines are placed from the reference line's handle, so they
        // depend on the first draw.line having returned one.
        await Done("draw.parallel", $$"""{"referenceHandle":"{{reference.EntityHandle}}","distance":20}""");
        await Done("draw.perpendicular", $$"""{"referenceHandle":"{{reference.EntityHandle}}","foot":{"x":50,"y":0},"length":30}""");
        await Done("draw.offset", $$"""{"handle":"{{circle.EntityHandle}}","distance":5}""");

        var drawn = await cad.Entities();
        var text = drawn.Single(item => item.Type == "DBText" && item.Text == "端盖").Box!.Value;
        // The text's bounding box must be exactly as tall as the requested height, to six decimal
        // places: 10 for the DBText here.
        Assert.Equal(10, text.MaxPoint.Y - text.MinPoint.Y, 6);
        // The MText is found with Contains rather than equality, so its stored text may hold more
        // than the given content.
        var mtext = drawn.Single(item => item.Type == "MText" && item.Text.Contains("技术要求")).Box!.Value;
        Assert.Equal(7, mtext.MaxPoint.Y - mtext.MinPoint.Y, 6);
        foreach (var type in new[] { "DBPoint", "Xline", "Ellipse", "Spline", "Hatch" })
            Assert.Contains(drawn, item => item.Type == type);
        // Three lines are expected: the reference line, its parallel and its perpendicular.
        Assert.Equal(3, drawn.Count(item => item.Type == "Line"));
        // Two circles are expected: the drawn circle and its offset.
        Assert.Equal(2, drawn.Count(item => item.Type == "Circle"));
    }

    [Fact]
    public async Task SelectionIsReadAndEditedThroughItsId()
    {
        await cad.NewDrawing();
        var first = await Done("draw.line", """{"start":{"x":0,"y":0},"end":{"x":100,"y":0}}""");
        var second = await Done("draw.line", """{"start":{"x":0,"y":0},"end":{"x":0,"y":60}}""");

        // Selected is awaited inside the initializer, so the selection exists before the move
        // request is sent.
        await Done("edit.move", Encode(new { @base = new CadPoint(0, 0), destination = new CadPoint(10, 10), selectionId = await Selected(first.EntityHandle!, second.EntityHandle!) }));
        await Done("edit.copy", Encode(new { @base = new CadPoint(0, 0), destination = new CadPoint(200, 0), selectionId = await Selected(first.EntityHandle!) }));
        // Copying one line adds a third entity, while the earlier move left the count at two.
        Assert.Equal(3, (await cad.Entities()).Length);
        await Done("edit.fillet", Encode(new { firstHandle = first.EntityHandle, secondHandle = second.EntityHandle, size = 5.0, selectionId = await Selected(first.EntityHandle!, second.EntityHandle!) }));
        // A fillet of size 5 between the two lines is expected to add an Arc.
        Assert.Contains(await cad.Entities(), item => item.Type == "Arc");
        await Done("edit.delete", Encode(new { selectionId = await Selected(second.EntityHandle!) }));
        Assert.DoesNotContain(await cad.Entities(), item => item.Handle == second.EntityHandle);

        // A mirrored circle keeps its normal, so it can be offset like the original.
        var circle = await Done("draw.circle", """{"center":{"x":50,"y":50},"radius":20}""");
        // keepOriginal true makes the mirror a new entity, and its handle is the one offset on the
        // next line.
        var mirrored = await Done("edit.mirror", Encode(new { axisStart = new CadPoint(100, 0), axisEnd = new CadPoint(100, 100), keepOriginal = true, selectionId = await Selected(circle.EntityHandle!) }));
        await Done("draw.offset", $$"""{"handle":"{{mirrored.EntityHandle}}","distance":5}""");
    }

    [Fact]
    public async Task GbLayersAndDimensionStyleAreSetUpAndALinearDimensionUsesThem()
    {
        await cad.NewDrawing();
        await Done("gb.layers.setup", "{}");
        await Done("gb.dimensions.setup", "{}");
        await Done("dim.linear", """{"start":{"x":0,"y":0},"end":{"x":80,"y":0},"linePoint":{"x":40,"y":-15}}""");

        Assert.Contains("1轮廓实线层", await cad.Layers());
        Assert.Contains("3中心线层", await cad.Layers());
        // The drawing holds a single entity, so the layer and dimension style setups add none of
        // their own. Any type ending in Dimension passes.
        Assert.EndsWith("Dimension", Assert.Single(await cad.Entities()).Type);
    }

    [Fact]
    public async Task FrameIsCreatedReadAndResizedAndTheTitleBlockKeepsWrittenValues()
    {
        await cad.NewDrawing();
        await Done("frame.geometry.create", """{"paper":"A3","orientation":"landscape","scale":1,"draftTitle":true}""");
        // The title values are written only after the frame with its draft title exists.
        await Done("title.draft.write", """{"values":{"DWG_NAME":"轴承座","DWG_CODE":"RT-101"}}""");

        Assert.Equal("轴承座", (await Done("title.draft.read", "{}")).Data!.Value.GetProperty("DWG_NAME").GetString());
        Assert.Contains("A3", (await Done("frame.geometry.read", "{}")).Data!.Value.GetRawText());
        // Resizing from A3 landscape to A4 portrait happens after the write, and the final read
        // shows that DWG_CODE survived it.
        await Done("frame.geometry.modify", """{"paper":"A4","orientation":"portrait"}""");
        Assert.Contains("A4", (await Done("frame.geometry.read", "{}")).Data!.Value.GetRawText());
        Assert.Equal("RT-101", (await Done("title.draft.read", "{}")).Data!.Value.GetProperty("DWG_CODE").GetString());
    }

    [Fact]
    public async Task ParametricPartsAreDrawnAndAPlateIsUpdatedInPlace()
    {
        // Each parametric tool gets a fresh drawing and must put at least one entity on 1轮廓实线层.
        // The plate is last, so its drawing is the one still open after the loop.
        foreach (var (tool, arguments) in new (string, JsonElement)[]
        {
            ("drawing.profile.create", Encode(new { kind = "angle", spec = "L50×5", length = 1000 })),
            ("drawing.revolve.create", RevolveDrawingTools.Encode(WelcomeExamples.ShaftArguments)),
            ("drawing.assembly.bolted", BoltedJoint.Encode(WelcomeExamples.AssemblyArguments)),
            ("drawing.plate.create", PlateDrawingTools.Encode(WelcomeExamples.PlateArguments)),
        })
        {
            await cad.NewDrawing();
            await Done(tool, arguments);
            Assert.Contains(await cad.Entities(), item => item.Layer == "1轮廓实线层");
        }

        // Another part that lost an entity to the user does not stop the plate's update.
        var plate = (await cad.Entities()).Select(item => item.Handle).ToHashSet();
        // The angle is added to the plate's drawing. Its entities are told apart from the plate's
        // by the handle set taken just before.
        await Done("drawing.profile.create", Encode(new { kind = "angle", spec = "L50×5", length = 1000 }));
        var angle = (await cad.Entities()).First(item => item.Layer == "1轮廓实线层" && !plate.Contains(item.Handle));
        // The deleted entity is the first 1轮廓实线层 entity whose handle was not in the plate set.
        await Done("edit.delete", Encode(new { selectionId = await Selected(angle.Handle) }));
        // drawing.part.read reads from the current selection, so an outline entity is selected
        // before each read.
        await cad.Select((await cad.Entities()).First(item => item.Layer == "1轮廓实线层").Handle);
        // The last entry of parts gives the id, revision and state token that the update sends
        // back as its expected state.
        var part = (await Done("drawing.part.read", "{}")).Data!.Value.GetProperty("parts").EnumerateArray().Last();
        await Done("drawing.part.update", Encode(new
        {
            targetId = part.GetProperty("id").GetString(),
            expectedRevision = part.GetProperty("revision").GetInt32(),
            stateToken = part.GetProperty("stateToken").GetString(),
            plate = new { w = 240.0 },
        }));
        // The selection is set again before the second read, because the update may have replaced
        // entities.
        await cad.Select((await cad.Entities()).First(item => item.Layer == "1轮廓实线层").Handle);
        // The relaxed encoder in Data leaves the JSON text unescaped, and 240.0 serializes as 240,
        // so the updated width shows up as "w":240.
        Assert.Contains("\"w\":240", Data(await Done("drawing.part.read", "{}")));

        await cad.NewDrawing();
        await Done("drawing.bend.create", BendDrawingTools.Encode(WelcomeExamples.BracketArguments));
        Assert.Contains(await cad.Entities(), item => item.Layer == "1轮廓实线层");
    }

    [Fact]
    public async Task FlangeSheetRunsStageByStageOnReceipts()
    {
        await cad.NewDrawing();
        // The sheet is decoded from JSON first; the result's Valid flag and message are checked
        // before the decoded sheet is used.
        var decoded = SheetDrawingTools.Decode("drawing.sheet.create", JsonDocument.Parse("""
            {"frame":{"paper":"A3","orientation":"landscape","scale":1,"draftTitle":true},
             "title":{"DWG_NAME":"法兰","DWG_CODE":"RT-005","MATERIAL":"HT200"},
             "flange":{"center":{"x":200,"y":180},"outerDiameter":100,"innerDiameter":60,"holeCount":4,"holeDiameter":10,"pitchDiameter":80,"thickness":16},
             "dimensions":{},
             "information":{"items":[{"source":"flange","row":{"sequence":"1","code":"RT-005","name":"法兰","quantity":"1","material":"HT200"}}],
                            "technicalRequirements":["未注倒角 C1。"]}}
            """).RootElement, out var sheet, out _);
        Assert.True(decoded.Valid, decoded.Message);
        // The workflow is aimed at the host's current process, session and document ids, which
        // NewDrawing has just set.
        var target = new WorkflowTarget(cad.Status.ProcessId, cad.Status.SessionId, cad.Status.Document!.Id);
        // The executor reads status and runs tools through fresh clients over the real pipe. Each
        // tool call wraps the runner's request id, tool and arguments in a version 1 invocation
        // bound to the target session and document.
        var runner = new WorkflowRunner(SheetWorkflowExecutor.Create(target, sheet!, "法兰零件图"), new SheetWorkflowExecutor(sheet!,
            (_, token) => new StatusClient().ReadAsync(target.ProcessId, target.SessionId, token),
            (at, tool, id, arguments, token) => new ToolClient().ExecuteAsync(at.ProcessId,
                new ToolInvocation(1, id, tool, at.SessionId, at.DocumentId, arguments), token)));

        var done = await runner.RunAsync();
        // On failure the message lists the summary and every stage's message.
        Assert.True(done.State == WorkflowState.Completed, done.Summary + string.Join(" ", done.Stages.Select(stage => stage.Message)));
        Assert.All(done.Stages, stage => Assert.Equal(WorkflowStageState.Completed, stage.State));
        var drawn = await cad.Entities();
        // Six is the flange's four holes plus its outer and inner diameters. The >= allows further
        // circles.
        Assert.True(drawn.Count(item => item.Type == "Circle") >= 6);
        Assert.Contains(drawn, item => item.Type.EndsWith("Dimension"));
        // The title block's DWG_CODE value must appear as drawn text.
        Assert.Contains(drawn, item => item.Text == "RT-005");
        Assert.Contains(drawn, item => item.Text.Contains("未注倒角 C1"));
    }

    [Fact]
    public async Task BomRowsAreEditedDrawnAndBalloonsReordered()
    {
        await cad.NewDrawing();
        // The bolted assembly example is drawn first so that bom.read has rows; the check only
        // looks for a known name in them.
        await Done("drawing.assembly.bolted", BoltedJoint.Encode(WelcomeExamples.AssemblyArguments));
        Assert.Contains("压板", Data(await Done("bom.read", "{}")));

        // The added row is checked in the BOM data first, and then in the drawn table's text once
        // bom.table.draw has run.
        await Done("bom.add", """{"sequence":"6","code":"GB/T 93","name":"弹簧垫圈","quantity":"2","material":"65Mn","unitWeight":"0.002","totalWeight":"0.004","remark":""}""");
        Assert.Contains("弹簧垫圈", Data(await Done("bom.read", "{}")));
        await Done("bom.table.draw", "{}");
        Assert.Contains(await cad.Entities(), item => item.Text.Contains("弹簧垫圈"));
        await Done("bom.balloons.order", """{"direction":"counterclockwise"}""");
        // GetProperty matches names case-sensitively, so the result must carry IsConsistent in
        // exactly this casing.
        Assert.True((await Done("bom.consistency.check", "{}")).Data!.Value.GetProperty("IsConsistent").GetBoolean());
    }

    [Fact]
    public async Task StandardPartsAreInsertedAloneAndInARow()
    {
        await cad.NewDrawing();
        await Done("standard.builtin.insert", """{"id":"hex-bolt-m12x60-v1","x":100,"y":100}""");
        // One insert yields a single BlockReference.
        Assert.Single(await cad.Entities(), item => item.Type == "BlockReference");
        // The row places two copies of one bolt inside region around anchor, bringing the block
        // reference count to three.
        await Done("standard.builtin.row", """
            {"items":[{"id":"hex-bolt-m10x60-v1","count":2}],
             "region":{"left":0,"bottom":-200,"right":400,"top":200},
             "anchor":{"left":60,"bottom":40,"right":140,"top":160}}
            """);
        Assert.Equal(3, (await cad.Entities()).Count(item => item.Type == "BlockReference"));

        // GB/T 1096: a type B key is square at both ends, a type C key round at one.
        foreach (var (id, arcs) in new[] { ("gb1096-key-b-b8-h7-l18-d22-30", 0), ("gb1096-key-c-b8-h7-l18-d22-30", 1) })
        {
            await Done("standard.builtin.insert", $$"""{"id":"{{id}}","x":300,"y":100}""");
            // The arc count is read from the library's own key geometry, not from the drawing. The
            // insert just above only has to succeed.
            Assert.Equal(arcs, BuiltInParallelKeys.Geometry((BuiltInParallelKeyPart)BuiltInParallelKeys.Items.Single(part => part.Id == id)).Arcs!.Length);
        }
        // The socket is sunk from the head's top face at x = 0, as deep as the table's t.
        var screw = (BuiltInSocketHeadScrewPart)BuiltInStandardParts.Find("socket-head-gb70-1-m3-l10")!;
        await Done("standard.builtin.insert", """{"id":"socket-head-gb70-1-m3-l10","x":300,"y":100}""");
        // The deepest end of the screw's hidden lines, along x, must equal SocketDepth to six
        // decimal places.
        Assert.Equal(screw.SocketDepth, BuiltInSocketHeadScrews.Geometry(screw).HiddenLines!.Max(edge => edge.End.X), 6);
        // Washers, plain and chamfered, pass their audit.
        foreach (var id in new[] { "plain-washer-a-10-v1", "chamfered-washer-gb97-2-a-10-v1" })
            await Done("standard.builtin.insert", $$"""{"id":"{{id}}","x":400,"y":100}""");
        // A large stud's second side view lies wholly below its front view.
        var stud = BuiltInRemainingSourceParts.Items.OfType<BuiltInRemainingSourcePart>().First(part => part.Kind == "stud" && part.A >= 16);
        // The stud is the first with Kind stud and A of at least 16, so the check runs on a large
        // size.
        await Done("standard.builtin.insert", $$"""{"id":"{{stud.Id}}","x":500,"y":100}""");
        // Lines ending at x ≤ stud.B are taken as the side view. Their vertical spread must exceed
        // twice A.
        var sideLines = BuiltInRemainingSourceParts.Geometry(stud).Lines.Where(edge => edge.End.X <= stud.B).ToArray();
        Assert.True(sideLines.Max(edge => edge.Start.Y) - sideLines.Min(edge => edge.Start.Y) > 2 * stud.A);
    }

    [Fact]
    public async Task SelectedEdgesAndDimensionsAreAnnotated()
    {
        await cad.NewDrawing();
        await Done("gb.layers.setup", "{}");
        // The edge is drawn on the outline purpose after the GB layers exist. The polyline below
        // closes it into a rectangle.
        var edge = (await Done("draw.line", """{"start":{"x":0,"y":0},"end":{"x":100,"y":0},"purpose":"outline"}""")).EntityHandle!;
        await Done("draw.polyline", """{"points":[{"x":100,"y":0},{"x":100,"y":60},{"x":0,"y":60},{"x":0,"y":0}],"purpose":"outline"}""");
        await Done("dim.selected", Encode(new { selectionId = await Selected(edge) }));
        var dimension = (await cad.Entities()).First(item => item.Type.EndsWith("Dimension"));
        // The tolerance is applied through a selection holding only the dimension created by
        // dim.selected.
        await Done("dim.tolerance", Encode(new { selectionId = await Selected(dimension.Handle), tolerance = "H7" }));
        await Done("annot.roughness", Encode(new { selectionId = await Selected(edge), value = "Ra 3.2" }));
        await Done("annot.datum", Encode(new { selectionId = await Selected(edge), letter = "A" }));
        // The gtol result is checked by its message, which reports one frame.
        Assert.Contains("已标注 1 个形位公差框格", (await Done("annot.gtol", Encode(new { selectionId = await Selected(edge), spec = "平行度 0.02 A" }))).Message);

        var drawn = await cad.Entities();
        // The tolerance must end up in the same dimension's text, found by its handle.
        Assert.Contains("H7", drawn.Single(item => item.Handle == dimension.Handle).Text);
        // Two MLeaders are expected, one from the roughness mark and one from the datum.
        Assert.Equal(2, drawn.Count(item => item.Type == "MLeader"));
        Assert.Contains(drawn, item => item.Type == "FeatureControlFrame");
    }

    [Fact]
    public async Task FollowedTaskIsExportedToPdfAndUndone()
    {
        // The drawing is saved in the host's folder, where export_pdf is expected to write the
        // single PDF checked below.
        var file = Path.Combine(cad.Folder, "follow.dwg");
        await cad.NewDrawing(file);
        var task = Guid.NewGuid().ToString("N");
        // Goes through cad.Tool directly and checks only Success, so the capabilities data is not
        // read.
        Assert.True((await cad.Tool(ViewFollowControl.Id, ViewFollowControl.Encode(new(task, "capabilities")))).Success);
        await Done(ViewFollowControl.Id, ViewFollowControl.Encode(new(task, "begin")));
        await Done("frame.geometry.create", """{"paper":"A4","orientation":"landscape","scale":1}""");
        await Done("draw.circle", """{"center":{"x":100,"y":100},"radius":30}""");
        await Done(ViewFollowControl.Id, ViewFollowControl.Encode(new(task, "finish")));

        await Done(ViewFollowControl.Id, ViewFollowControl.Encode(new(task, "export_pdf")));
        var pdf = Assert.Single(Directory.GetFiles(cad.Folder, "*.pdf"));
        // PDF files begin with the %PDF header.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
        await Done(ViewFollowControl.Id, ViewFollowControl.Encode(new(task, "undo")));
        // Undo removes the frame and the circle drawn between begin and finish, leaving the
        // drawing empty.
        Assert.Empty(await cad.Entities());
        // A second undo on the same task must fail with nothing_to_undo, so it goes through
        // cad.Tool and not Done.
        Assert.Equal("nothing_to_undo", (await cad.Tool(ViewFollowControl.Id, ViewFollowControl.Encode(new(task, "undo")))).ErrorCode);
    }

    [Fact]
    public async Task StatusAccountAndNewGbCommandsRunWhenTyped()
    {
        await cad.NewDrawing();
        // The status command reports this test process's id, so the plug-in runs in the test's own
        // process.
        Assert.Contains($"PID={Environment.ProcessId}", await cad.Command("RENVATRO_STATUS"));
        Assert.Contains("account_valid", await cad.Command("RENVATRO_ACCOUNT"));

        var before = cad.Status.Document!.Id;
        await cad.Command("RENVATRO_NEW_GB");
        // The status is read only after DrawingChanged completes, so the new document id is
        // visible.
        await cad.DrawingChanged();
        Assert.NotEqual(before, cad.Status.Document!.Id);
        Assert.Contains("1轮廓实线层", await cad.Layers());
    }

    [Fact]
    public async Task TypedAnnotationCommandsMarkEdgesAndDimensions()
    {
        await cad.NewDrawing();
        await Done("gb.layers.setup", "{}");
        var edge = (await Done("draw.line", """{"start":{"x":0,"y":0},"end":{"x":100,"y":0}}""")).EntityHandle!;
        await Done("dim.linear", """{"start":{"x":0,"y":0},"end":{"x":100,"y":0},"linePoint":{"x":50,"y":-20}}""");
        var dimension = (await cad.Entities()).Single(item => item.Type.EndsWith("Dimension")).Handle;

        // Each further string answers one of the command's prompts in order: two points, then the
        // roughness value.
        Assert.Contains("已标注 Ra 3.2", await cad.Command("CCD", "30,0", "20,20", "3.2"));
        Assert.Single(await cad.Entities(), item => item.Type == "MLeader");
        // The final empty answer closes the command's last prompt.
        await cad.Command("CADTOL", dimension, "H7", "");
        Assert.Contains("H7", (await cad.Entities()).Single(item => item.Handle == dimension).Text);
        Assert.Contains("已标注基准 A", await cad.Command("JZ", edge, "60,15", "A"));
        Assert.Equal(2, (await cad.Entities()).Count(item => item.Type == "MLeader"));
        // On an edge whose outside is to the left, the frame stands left of its leader's end.
        var left = (await Done("draw.line", """{"start":{"x":0,"y":0},"end":{"x":0,"y":60}}""")).EntityHandle!;
        // The point -50,25 lies left of the vertical edge. The frame's right side must not pass x
        // = -50, allowing 1e-6.
        await cad.Command("CADGTOL", left, "平行度 0.02 A", "-50,25");
        Assert.True((await cad.Entities()).Single(item => item.Type == "FeatureControlFrame").Box!.Value.MaxPoint.X <= -50 + 1e-6);
    }

    [Fact]
    public async Task TypedBalloonCommandsReorderAndSyncTheBom()
    {
        await cad.NewDrawing();
        await Done("drawing.assembly.bolted", BoltedJoint.Encode(WelcomeExamples.AssemblyArguments));
        var before = Data(await Done("bom.read", "{}"));
        // A answers the direction prompt, and the reply reports a counterclockwise renumbering.
        Assert.Contains("按逆时针重新编号", await cad.Command("CadOrderBalloons", "A"));
        // Renumbering must change the BOM data, compared as JSON text before and after.
        Assert.NotEqual(before, Data(await Done("bom.read", "{}")));
        // The sync reply reports five matches for the bolted assembly's balloons.
        Assert.Contains("匹配 5", await cad.Command("CadSyncBalloonSeq"));
        Assert.True((await Done("bom.consistency.check", "{}")).Data!.Value.GetProperty("IsConsistent").GetBoolean());
    }
}
