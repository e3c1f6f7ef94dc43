/*
 * Draws a bolted-joint assembly into the current drawing inside the caller's transaction. It sets
 * up units and dimensions, then asks BoltedJoint.Layout for geometry placed at the next free
 * origin. It then appends the sheet frame, the section hatches, the lines and the parts list with
 * balloons. Every new handle is collected in creation order, and the summary, handles and scale
 * are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class AssemblyDrawingExecutor
{
    private static Point3d P(CadPoint p) => new(p.X, p.Y, 0);
    internal static ToolExecutionResult Draw(Database db, Transaction tx, BoltedJointArguments input, FrameEnvironmentGuard environment)
    {
        environment.PrepareUnits(tx);
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        DimensionExecutor.Setup(db, tx);
        // With no frame given, an A4 portrait frame at scale 1 is used; in either case the Origin
        // is replaced by PlateDrawingExecutor.NextOrigin.
        var frame = (input.Frame ?? new FrameOptions("A4", "portrait", 1, default, true, true, true, true, false)) with { Origin = PlateDrawingExecutor.NextOrigin(db, tx, 50) };
        BoltedJointLayout layout;
        // Only an ArgumentException from the layout becomes a CadOperationException
        // "assembly_layout_failed" with the same message; other exceptions pass through.
        try { layout = BoltedJoint.Layout(input with { Frame = frame }); }
        catch (ArgumentException exception) { throw new CadOperationException("assembly_layout_failed", exception.Message); }
        // Scale is read from the laid-out frame rather than the input, and the title block is
        // filled as a single sheet.
        var scale = layout.Frame.Scale; var handles = new List<string>(); var parameters = new Dictionary<string, string>(StringComparer.Ordinal){["DWG_NAME"]=input.Name,["DWG_CODE"]=input.Code,["MATERIAL"]="装配体",["SHEET_TOTAL"]="1",["PAGE_INDEX"]="1"};
        var sheet = FrameExecutor.AppendPartSheet(db,tx,layout.Frame,parameters,environment);
        // The sheet handle goes in first, so handles[0] is the sheet handle returned by Completed.
        handles.Add(sheet.Handle.ToString());
        FrameExecutor.MarkPartSheet(db,tx,sheet,layout.Frame,null);
        foreach (var hatch in layout.Hatches) using (var fill = new Hatch())
        {
            // The angle is converted from degrees to radians and the spacing follows the scale: 45
            // becomes π/4, and scale 2 gives a spacing of 5.
            var id = BasicGeometryExecutor.Append(db,tx,fill,"5剖面线层"); fill.ColorIndex=256; fill.Linetype="ByLayer"; handles.Add(id.Handle.ToString()); fill.SetHatchPattern(HatchPatternType.UserDefined,"_USER"); fill.PatternAngle=hatch.Angle*Math.PI/180; fill.PatternSpace=2.5*scale; fill.PatternDouble=false; fill.SetHatchPattern(HatchPatternType.UserDefined,"_USER");
            fill.Associative = false;
            // The first corner is repeated to close the loop, with one zero bulge per point, so
            // four corners give five points and straight edges.
            var points = new Point2dCollection(hatch.Corners.Select(c=>new Point2d(c.X,c.Y)).Append(new Point2d(hatch.Corners[0].X,hatch.Corners[0].Y)).ToArray()); fill.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline,points,new DoubleCollection(new double[points.Count])); fill.EvaluateHatch(true);
        }
        foreach (var line in layout.Lines) AppendEntity(new Line(P(line.Start),P(line.End)),line.Layer,db,tx,handles);
        var bomErrors = new List<string>();
        // Each item's row and anchor feed the table and balloons, and layout.Items[0] fails on an
        // empty list; table problems are collected in bomErrors instead of thrown.
        handles.AddRange(PlateBomExecutor.Add(db,tx,layout.Frame,scale,layout.Items.Select(item=>item.Row).ToArray(),true,null,layout.Items[0].Anchor,layout.Views,Array.Empty<string>(),Array.Empty<LayoutBox>(),null,bomErrors,layout.Items.Select(item=>item.Anchor).ToArray()));
        var notes = layout.Notes.Concat(bomErrors).ToArray();
        return ToolExecutionResult.Completed($"已完成{input.Name}装配图：底板 {input.BaseLength:0.#}×{input.BaseThickness:0.#}、压板 {input.ClampLength:0.#}×{input.ClampThickness:0.#}，{input.Bolts} 套 GB/T 5782 螺栓 M{input.Thread:0.#}×{layout.Bolt.Length:0.#}、GB/T 97.1 垫圈、GB/T 6170 螺母；全剖主视图，明细表 {layout.Items.Length} 行，序号已排。" + (notes.Length==0?"":"\n"+string.Join("；",notes)), handles[0],SheetDrawingTools.Encode(new{handles,scale,assembly=true}));
    }
    /// <summary>
    /// The using disposes the wrapper after it is appended, and colour 256 with "ByLayer" makes the
    /// entity take its style from the layer.
    /// </summary>
    private static void AppendEntity(Entity e,string layer,Database db,Transaction tx,List<string> handles)
    {
        using var owner = e;
        var id = BasicGeometryExecutor.Append(db,tx,e,layer);
        e.ColorIndex = 256; e.Linetype = "ByLayer"; e.LinetypeScale = 1; handles.Add(id.Handle.ToString());
    }
}
