/*
 * Builds one revolved-part drawing inside the caller's transaction. It validates and resolves the
 * arguments, asks RevolveDrawingTools for a layout and appends entities in a fixed order: the
 * optional part sheet, axial hatches, cross sections, dimensions, labels, the gear table, section
 * arrows, the technical note and the contour. Every appended entity's hex handle is collected in
 * one shared list, which later feeds corner marks, the feature audit, the stored metadata and the
 * returned result. Geometry and feature-audit failures become sheet notes instead of aborting, but
 * a drawing with no contour line throws. The last steps add part rows, annotations and the BOM,
 * store the parameters in an xrecord on the first contour line, and return a summary message.
 */
namespace RenvaTro.AutoCAD;
using A = Autodesk.AutoCAD.DatabaseServices;
using O = Autodesk.AutoCAD.Geometry;
using C = RenvaTro.Domain.RevolveDrawingArguments;

internal static class RevolveDrawingExecutor
{
    /// <summary>
    /// Key of the xrecord that holds the serialized drawing data. It is stored in the extension
    /// dictionary of the first verified line.
    /// </summary>
    const string MetadataKey = "RENVATRO_REVOLVE_MODEL_V1";
    /// <summary>
    /// Lifts a plan point to z = 0, so all geometry here lies in the XY plane.
    /// </summary>
    static O.Point3d P(Domain.CadPoint p) => new(p.X, p.Y, 0);
    /// <summary>
    /// With extras false, part rows and the BOM are skipped and an existing part balloon is moved
    /// instead. A non-null keepFrameId switches off the one-BOM-per-drawing check and is passed on
    /// to MarkPartSheet.
    /// </summary>
    internal static Contracts.ToolExecutionResult Draw(A.Database db, A.Transaction tx,C input,FrameEnvironmentGuard environment,bool extras=true,string? keepFrameId=null)
    {
        var validation = Domain.RevolveDrawingTools.Validate(input);
        // Invalid arguments throw before anything is drawn, carrying the validation's own error
        // code and message.
        if(!validation.Valid) throw new CadOperationException(validation.ErrorCode, validation.Message);
        // From here on, input is the resolved form. That resolved form is what the metadata stores
        // as parameters.
        input = Domain.RevolveViews.Resolve(input);

        environment.PrepareUnits(tx);
        CadDrawingPreconditions.RequireWritableMillimeters(db,tx);

        DimensionExecutor.Setup(db,tx);
        // A missing origin is placed by NextOrigin with a gap of 50 drawing units times the scale.
        // For example, Scale 2 gives 100, and no scale counts as 1, giving 50.
        var effective=input with{Origin=input.Origin ?? PlateDrawingExecutor.NextOrigin(db,tx,50*(input.Scale ?? 1))};
        // The BOM and balloons are dropped only when no frame is being kept, extras are on, one of
        // them was asked for and the drawing already has a product frame. A note explains the
        // omission.
        var skipBom=keepFrameId is null && extras && (effective.Bom||effective.Balloons)&&FrameExecutor.HasProductFrame(db,tx);
        if(skipBom)effective=effective with{Bom=false,Balloons=false};
        var layout=Domain.RevolveDrawingTools.Layout(effective);
        // Hex handle strings of every entity this call adds. When a frame is drawn, the sheet is
        // added first, and handles[0] becomes the result's main handle.
        var handles=new List<string>();
        var notes=new List<string>(layout.Notes??Array.Empty<string>());
        if(skipBom)notes.Add("图上已有带明细表的零件图（一张图只放一个明细表），这张未画明细表和球标；需要的话请在新图纸里画");
        var verifiedLines=new List<(A.ObjectId,Domain.FrameLine)>();
        var circles=new List<(A.ObjectId,Domain.RevolveEndCircle)>();
        var hatchIds=new A.ObjectIdCollection();
        var contourIds=new A.ObjectIdCollection();

        if(layout.Frame is not null){
            // The title values are copied with ordinal keys so the caller's dictionary is not
            // changed. DWG_NAME is always overwritten. Sheet total and page index default to "1"
            // only when absent. MATERIAL replaces a title value only when it is not blank.
            var values=effective.Title is null?new Dictionary<string,string>():new Dictionary<string,string>(effective.Title,StringComparer.Ordinal);
            values["DWG_NAME"]=effective.Name;
            values.TryAdd("SHEET_TOTAL","1");values.TryAdd("PAGE_INDEX","1");
            if(!string.IsNullOrWhiteSpace(effective.Material))values["MATERIAL"]=effective.Material;
            var sheet=FrameExecutor.AppendPartSheet(db,tx,layout.Frame,values,environment);
            handles.Add(sheet.Handle.ToString());
            // The sheet is marked only if the BOM or balloons are still wanted after the
            // duplicate-BOM check above.
            if(effective.Bom||effective.Balloons) FrameExecutor.MarkPartSheet(db,tx,sheet,layout.Frame,keepFrameId);
        }

        foreach(var region in layout.Hatches){
            // Consecutive points closer than 1e-8 are merged. For example, A, A, B, C becomes A,
            // B, C.
            var points=region.Points.Where((point,i)=>i is 0||P(point).DistanceTo(P(region.Points[i-1]))>1e-8).ToArray();
            // A closing point equal to the first one is dropped, because the loop built below
            // appends the first point itself.
            if(points.Length>1&&P(points[0]).DistanceTo(P(points[^1]))<1e-8)points=points[..^1];
            // Fewer than three distinct points enclose no area, so that region gets no hatch.
            if(points.Length<3)continue;
            using var hatch=new A.Hatch();
            var id=BasicGeometryExecutor.Append(db,tx,hatch,"5剖面线层");
            hatchIds.Add(id);hatch.ColorIndex=256;hatch.Linetype="ByLayer";
            handles.Add(id.Handle.ToString());
            hatch.SetHatchPattern(A.HatchPatternType.UserDefined,"_USER");
            // User-defined single hatching at 45° with 2.5 × scale spacing. For example, at scale
            // 2 the lines are 5 units apart.
            hatch.PatternAngle=Math.PI/4;hatch.PatternSpace=2.5*layout.Scale;hatch.PatternDouble=false;
            hatch.SetHatchPattern(A.HatchPatternType.UserDefined,"_USER");
            hatch.Associative=false;
            // The boundary is closed by repeating the first point. The bulge array is all zeros,
            // so every edge is straight.
            var loop=new O.Point2dCollection(points.Select(c=>new O.Point2d(c.X,c.Y)).Append(new(points[0].X,points[0].Y)).ToArray());
            hatch.AppendLoop(A.HatchLoopTypes.External|A.HatchLoopTypes.Polyline,loop,new(new double[loop.Count]));
            hatch.EvaluateHatch(true);
        }

        var style=DimensionExecutor.EnsureStyle(db,tx, false);
        // The main cross section comes first when present, followed by any other sections, and
        // each one is drawn and hatched the same way.
        foreach(var section in new[]{layout.CrossSection}.Where(value=>value is not null).Concat(layout.OtherSections??Array.Empty<Domain.RevolveCrossGeometry>()))
        {
            Domain.CadPoint[] loop;
            double[] curves;
            if(section.Notch is{} notch)
            {
                // A notch cuts the circle with a chord at x = ±HalfWidth. The arc runs
                // counter-clockwise from the left chord end at π−a through the bottom to the right
                // chord end at 2π+a. For example, R 10 and HalfWidth 6 give chordY 8 and a ≈
                // 53.13°, so the arc spans about 286.26°.
                double chordY=Math.Sqrt(section.Radius*section.Radius-notch.HalfWidth*notch.HalfWidth),a=Math.Atan2(chordY,notch.HalfWidth);
                Add(new A.Arc(P(section.Center),O.Vector3d.ZAxis,section.Radius,Math.PI-a,2*Math.PI+a),"1轮廓实线层");
                // The four hatch corners are the two chord ends and the two points directly below
                // them at FloorY.
                loop=new[]{new Domain.CadPoint(section.Center.X-notch.HalfWidth,section.Center.Y+chordY),new(section.Center.X+notch.HalfWidth,section.Center.Y+chordY),new(section.Center.X+notch.HalfWidth,section.Center.Y+notch.FloorY),new(section.Center.X-notch.HalfWidth,section.Center.Y+notch.FloorY)};
                // The first edge, from the left chord end to the right one, follows the arc with
                // bulge tan(sweep/4) for a sweep of π+2a. For example, a 286.26° sweep gives a
                // bulge of 3. The other edges are straight.
                curves=new[]{Math.Tan((Math.PI+2*a)/4),0,0,0};
                // Only the three notch sides are drawn as lines. The open chord between the two
                // arc ends gets no line.
                for(int i=1;i<4;i++)Add(new A.Line(P(loop[i]),P(loop[(i+1)%4])),"1轮廓实线层");
            }
            else{Add(new A.Circle(P(section.Center),O.Vector3d.ZAxis,section.Radius),"1轮廓实线层");loop=new[]{new Domain.CadPoint(section.Center.X-section.Radius,section.Center.Y),new(section.Center.X+section.Radius,section.Center.Y)};curves=new double[]{1,1};}
            if(section.Bore>0)Add(new A.Circle(P(section.Center),O.Vector3d.ZAxis,section.Bore/2),"1轮廓实线层");
            using var hatch=new A.Hatch();
            var id=BasicGeometryExecutor.Append(db,tx,hatch,"5剖面线层");
            handles.Add(id.Handle.ToString());hatchIds.Add(id);hatch.ColorIndex=256;hatch.Linetype="ByLayer";
            hatch.SetHatchPattern(A.HatchPatternType.UserDefined,"_USER");
            hatch.PatternAngle=Math.PI/4;hatch.PatternSpace=2.5*layout.Scale;
            hatch.SetHatchPattern(A.HatchPatternType.UserDefined,"_USER");
            hatch.Associative=false;
            // Loop closes the point list by repeating the first point and appends a zero bulge, so
            // the bulge list has as many entries as the points.
            void Loop(Domain.CadPoint[] points,double[] curves,A.HatchLoopTypes type){hatch.AppendLoop(type,new O.Point2dCollection(points.Append(points[0]).Select(point=>new O.Point2d(point.X,point.Y)).ToArray()),new O.DoubleCollection(curves.Append(0).ToArray()));}
            Loop(loop,curves,A.HatchLoopTypes.External|A.HatchLoopTypes.Polyline);
            // The bore loop uses bulge −1 half circles and no External flag, so it is hatched as a
            // hole inside the section.
            if(section.Bore>0)Loop(new[]{new Domain.CadPoint(section.Center.X-section.Bore/2,section.Center.Y),new(section.Center.X+section.Bore/2,section.Center.Y)},new double[]{-1,-1},A.HatchLoopTypes.Polyline);
            hatch.EvaluateHatch(true);
            // Both centre lines overrun the section by 5 × scale on each side. For example, R 10
            // at scale 2 spans from 20 left of the centre to 20 right of it.
            Add(new A.Line(new(section.Center.X-section.Radius-5*layout.Scale,section.Center.Y,0),new(section.Center.X+section.Radius+5*layout.Scale,section.Center.Y,0)),"3中心线层");
            Add(new A.Line(new(section.Center.X,section.Center.Y-section.Radius-5*layout.Scale,0),new(section.Center.X,section.Center.Y+section.Radius+5*layout.Scale,0)),"3中心线层");
        }

        var dimensionIds=new A.ObjectIdCollection();
        foreach(var note in layout.LinearNotes){
            var id=DimensionExecutor.Linear(db,tx,new(note.Start,note.End,note.Position,note.Mode,layout.Scale,3.5),note.Text,note.TextAt);
            handles.Add(id.Handle.ToString());
            dimensionIds.Add(id);
        }
        foreach(var note in layout.RoundNotes){
            // The dimension points lie on the circle in the direction of the text position. A
            // diametric dimension gets two opposite points and a radial one gets the centre and
            // one point. Both use a 7 × scale leader.
            var direction=(P(note.Position)-P(note.Center)).GetNormal();
            var offset=direction*note.Radius;
            A.Dimension dimension=note.Diameter
                ? new A.DiametricDimension(P(note.Center)+offset,P(note.Center)-offset,7*layout.Scale,"",style)
                : new A.RadialDimension(P(note.Center),P(note.Center)+offset,7*layout.Scale,"",style);
            using(dimension)
            {
                // The text is pinned to the layout's position instead of the dimension's default
                // placement.
                dimension.TextPosition=P(note.Position);dimension.UsingDefaultTextPosition=false;
                var id=DimensionExecutor.Append(db,tx,dimension,style,layout.Scale,3.5,note.Text);
                handles.Add(id.Handle.ToString());dimensionIds.Add(id);
            }
        }

        var textStyles=ExtendedDrawingExecutor.EnsureTextStyles(db,tx);
        foreach(var label in layout.Labels)
        {
            // Centred alignment in both directions makes AutoCAD place the text from
            // AlignmentPoint. AdjustAlignment runs after the text is appended, so the Position is
            // recomputed within the database.
            using var text=new A.DBText{TextString=label.Text,Height=label.Height*layout.Scale,WidthFactor=.75,Position=P(label.Position),TextStyleId=textStyles,HorizontalMode=A.TextHorizontalMode.TextCenter,VerticalMode=A.TextVerticalMode.TextVerticalMid};
            text.AlignmentPoint=P(label.Position);
            var id=BasicGeometryExecutor.Append(db,tx,text,"6文字层");text.ColorIndex=256;text.Linetype="ByLayer";text.AdjustAlignment(db);
            handles.Add(id.Handle.ToString());
        }
        if(layout.GearTable is{} gear)
        {
            foreach(var line in gear.Lines)Add(new A.Line(P(line.Start),P(line.End)),line.Layer);
            foreach(var label in gear.Texts)
            {
                // Labels with characters in the Unicode Greek and Coptic block, U+0370–U+03FF, are
                // written as MText with an inline SimSun font override. All other labels are
                // centred DBText at the same 3.5 × scale height.
                if(label.Text.Any(c=>c is>= (char)0x0370 and<=(char)0x03ff))
                {
                    using var mtext=new A.MText{Contents="{\\fSimSun|b0|i0|c134|p2;"+label.Text+"}",TextHeight=3.5*layout.Scale,Location=P(label.Position),Attachment=A.AttachmentPoint.MiddleCenter,TextStyleId=textStyles};
                    var id=BasicGeometryExecutor.Append(db,tx,mtext,"6文字层");mtext.ColorIndex=256;mtext.Linetype="ByLayer";handles.Add(id.Handle.ToString());
                }
                else{
                    using var text=new A.DBText{TextString=label.Text,Height=3.5*layout.Scale,WidthFactor=.75,Position=P(label.Position),TextStyleId=textStyles,HorizontalMode=A.TextHorizontalMode.TextCenter,VerticalMode=A.TextVerticalMode.TextVerticalMid};
                    text.AlignmentPoint=P(label.Position);
                    var id=BasicGeometryExecutor.Append(db,tx,text,"6文字层");text.ColorIndex=256;text.Linetype="ByLayer";text.AdjustAlignment(db);
                    handles.Add(id.Handle.ToString());
                }
            }
        }
        foreach(var arrow in layout.SectionArrows)
        {
            var tip=P(arrow.Tip);
            var tail=P(arrow.Tail);
            var direction=(tip-tail).GetNormal();
            var normal=new O.Vector3d(-direction.Y,direction.X,0);
            // The head base lies 2.5 × scale back from the tip. The triangle is 2 × scale wide.
            // Repeating the fourth Solid vertex turns the quadrilateral into that triangle.
            var head=tip-direction*(2.5*layout.Scale);
            Add(new A.Line(tail,tip),"8符号标注层");
            Add(new A.Solid(tip,head+normal*layout.Scale,head-normal*layout.Scale,head-normal*layout.Scale),"8符号标注层");
        }
        if(layout.TechnicalLines.Length>0)
        {
            // The note's text style is set by name from the text style table after the note is
            // appended. It is not the style id returned by EnsureTextStyles.
            var textStyleTable=(A.TextStyleTable)tx.GetObject(db.TextStyleTableId,A.OpenMode.ForRead);
            using var note=new A.MText
            {
                Location=P(layout.TechnicalPosition),
                TextHeight=3.5*layout.Scale,
                Width=Domain.TechnicalNoteLayout.EstimateWidth(layout.TechnicalLines)*layout.Scale,
                Contents=Domain.TechnicalNoteLayout.Contents(layout.TechnicalLines,3.5),
                Attachment=A.AttachmentPoint.TopLeft
            };
            var id=BasicGeometryExecutor.Append(db,tx,note,"6文字层","text");
            note.TextStyleId=textStyleTable["GB-汉字"];
            note.Normal=O.Vector3d.ZAxis;note.Direction=O.Vector3d.XAxis;
            note.ColorIndex=256;note.Linetype="ByLayer";
            handles.Add(id.Handle.ToString());
        }

        using var outer=new A.Polyline(layout.OuterContour.Length);
        // Missing outer bulges count as 0, so every contour edge is straight unless the layout
        // gives a bulge for its start vertex.
        for(int i=0;i<layout.OuterContour.Length;i++)outer.AddVertexAt(i,new(layout.OuterContour[i].X,layout.OuterContour[i].Y),layout.OuterBulges?[i]??0,0,0);
        outer.Closed=true;
        // The outer polyline's id is kept for VerifyGeometry, for VerifyFeatureCoverage and as a
        // contour for draw order.
        var outerId=Add(outer,"1轮廓实线层");
        contourIds.Add(outerId);
        foreach(var line in layout.Lines)
        {
            // Lines shorter than 1e-8 are skipped entirely, so they are neither drawn nor
            // verified.
            if(P(line.Start).DistanceTo(P(line.End))<1e-8)continue;
            var id=Add(new A.Line(P(line.Start),P(line.End)),line.Layer);
            verifiedLines.Add((id,line));
            // Only lines on the contour layer join contourIds, which feed the draw-order top and
            // the virtual corners.
            if(line.Layer=="1轮廓实线层")contourIds.Add(id);
        }
        // Every arc joins contourIds whatever its layer.
        foreach(var arc in layout.Arcs??Array.Empty<Domain.RevolveArc>())contourIds.Add(Add(new A.Arc(P(arc.Center),O.Vector3d.ZAxis,arc.Radius,arc.StartAngle,arc.EndAngle),arc.Layer));
        for(int i=0;i<layout.EndCircles.Length;i++)
        {
            var circle=layout.EndCircles[i];
            // A contour end circle inside the notch's radius range, above its floor and wider than
            // its half width, is drawn as an arc that leaves the chord open. The arc uses the same
            // angles as the cross-section notch, centred on the notch centre.
            if(layout.EndNotch is{} notch&&circle.Layer=="1轮廓实线层"&&circle.Radius<=notch.Radius+1e-8&&circle.Radius>notch.FloorY&&circle.Radius>notch.HalfWidth)
            {
                double angle=Math.Atan2(Math.Sqrt(circle.Radius*circle.Radius-notch.HalfWidth*notch.HalfWidth),notch.HalfWidth);
                var id=Add(new A.Arc(P(notch.Center),O.Vector3d.ZAxis,circle.Radius,Math.PI-angle,2*Math.PI+angle),"1轮廓实线层");
                circles.Add((id,circle));contourIds.Add(id);
            }
            else{
                var id=Add(new A.Circle(P(circle.Center),O.Vector3d.ZAxis,circle.Radius),circle.Layer);
                circles.Add((id,circle));
                if(circle.Layer=="1轮廓实线层")contourIds.Add(id);
            }
        }
        // The collected hex handles are parsed back into ObjectIds for AddVirtualCorners. The
        // handles of the corner entities it adds join the list.
        handles.AddRange(DimensionPresentation.AddVirtualCorners(db,tx,contourIds.Cast<A.ObjectId>(),handles.Select(h=>db.GetObjectId(false,new A.Handle(Convert.ToInt64(h,16)),0)).ToArray(),layout.Scale));

        var bt=(A.BlockTable)tx.GetObject(db.BlockTableId,A.OpenMode.ForRead);
        var model=(A.BlockTableRecord)tx.GetObject(bt[A.BlockTableRecord.ModelSpace],A.OpenMode.ForRead);
        var drawOrder=(A.DrawOrderTable)tx.GetObject(model.DrawOrderTableId,A.OpenMode.ForWrite);
        // Hatches go to the bottom first, then contours to the top, then dimensions to the top
        // after them. Dimensions therefore end up above the contours.
        if(hatchIds.Count>0)drawOrder.MoveToBottom(hatchIds);
        if(contourIds.Count>0)drawOrder.MoveToTop(contourIds);
        if(dimensionIds.Count>0)drawOrder.MoveToTop(dimensionIds);

        // A geometry mismatch becomes a note on the sheet instead of aborting the drawing.
        try{VerifyGeometry(tx,verifiedLines,circles,layout,outerId);}catch(CadOperationException error){notes.Add(Domain.SheetNotes.Finding(error.Message));}
        Domain.FeatureAuditResult audit;
        try{audit=VerifyFeatureCoverage(tx,effective,layout,handles.Select(handle=>db.GetObjectId(false,new A.Handle(Convert.ToInt64(handle,16)),0)),outerId);}
        catch(CadOperationException error){notes.Add(Domain.SheetNotes.Finding(error.Message));audit=new(false,error.Message,0);}
        // This check is needed because the metadata below is written onto the first verified line.
        if(verifiedLines.Count==0) throw new CadOperationException("revolve_geometry_mismatch","回转体没有有效轮廓，事务未提交。");

        string[] partRowId=Array.Empty<string>(),partBalloons=Array.Empty<string>();
        // When extras are off, an existing part balloon is pointed at an interior point of the new
        // part instead of drawing a new BOM.
        if(!extras&&effective.Balloons&&layout.Frame is not null){
            var contentPoint=Domain.RevolveDrawingTools.InteriorPoint(effective,layout);
            BalloonFollow.MovePartEnd(db,tx,effective.Name,new(contentPoint.X,contentPoint.Y,0));
        }
        var outerRectangle=new Domain.LayoutBox(layout.Bounds.Left,layout.Bounds.Bottom,layout.Bounds.Right,layout.Bounds.Top);
        var contentAvoid=new List<Domain.LayoutBox>();
        var tableBox=layout.TechnicalBox;
        // Areas that part rows and the BOM must avoid are the technical note box, the table box
        // and the general roughness box, when each exists.
        if(tableBox is not null)contentAvoid.Add(tableBox);
        if(layout.TableBox is{} layoutTableBox)contentAvoid.Add(layoutTableBox);
        var generalRoughness=Domain.RevolveDrawingTools.GeneralRoughness(effective,layout.Frame);
        if(generalRoughness is not null)contentAvoid.Add(generalRoughness.Box);
        if(extras&&layout.Frame is{} frame&&effective.Parts is{Length:>0} parts)
        {
            var area=Domain.CompositeLayout.For(frame);
            // Part rows use 10 × scale and 8 × scale spacing. They also avoid the frame area's own
            // avoid boxes and the part's outer rectangle.
            partRowId=PartRowExecutor.Insert(db,tx,new(parts.Select(i=>new Domain.PartRowItem(i.Id,i.Count)).ToArray(),area.Region,outerRectangle,layout.PartsRelation,10*layout.Scale,8*layout.Scale,area.Avoid.Concat(contentAvoid).Append(outerRectangle).ToArray()),notes);
        }
        // The extents of each part-row entity become boxes that the annotations keep clear of.
        var allNoteBoxes=partRowId.Select(handle=>((A.Entity)tx.GetObject(db.GetObjectId(false,new A.Handle(Convert.ToInt64(handle,16)),0),A.OpenMode.ForRead)).GeometricExtents).Select(e=>new Domain.LayoutBox(e.MinPoint.X,e.MinPoint.Y,e.MaxPoint.X,e.MaxPoint.Y)).ToArray();
        // The tuple's first item holds the annotation handles. The second holds boxes that the BOM
        // placement must avoid.
        var annotations=RevolveAnnotationExecutor.Add(db,tx,effective,layout,allNoteBoxes,notes);
        handles.AddRange(annotations.Item1);
        if(extras&&layout.Frame is{} reusableFrame&&(effective.Bom||effective.Balloons))
            partBalloons=PlateBomExecutor.Add(db,tx,reusableFrame,layout.Scale,Domain.RevolveDrawingTools.BomDrafts(effective),effective.Balloons,effective.Parts,Domain.RevolveDrawingTools.InteriorPoint(effective,layout),outerRectangle,partRowId,
                contentAvoid.Concat(annotations.Item2).ToArray(),Domain.RevolveDrawingTools.ViewBoxes(layout),notes,null);
        var feature=(A.Entity)tx.GetObject(verifiedLines[0].Item1,A.OpenMode.ForWrite);
        // The extension dictionary is created on the first verified line before the metadata
        // xrecord is stored in it.
        feature.CreateExtensionDictionary();
        var extension=(A.DBDictionary)tx.GetObject(feature.ExtensionDictionary,A.OpenMode.ForWrite);
        using var record=new A.Xrecord();
        var serialized=Domain.SheetDrawingTools.Encode(new{version=2,parameters=input,origin=effective.Origin,axisStart=layout.AxisStart,endView=layout.EndFromRight?"right":"left",featureAuditPassed=audit.Success,checkedFeatures=audit.CheckedFeatures,handles,partHandles=partRowId,listHandles=partBalloons}).GetRawText();
        // The JSON is split into text values of at most 1000 characters each. For example, 2500
        // characters give (2500+999)/1000 = 3 chunks of 1000, 1000 and 500.
        using var data=new A.ResultBuffer(Enumerable.Range(0,(serialized.Length+999)/1000).Select(i=>new A.TypedValue(1,serialized.Substring(i*1000,Math.Min(1000,serialized.Length-i*1000)))).ToArray());
        // SetAt under the fixed key replaces any earlier xrecord of the same name on that entity.
        record.Data=data;extension.SetAt(MetadataKey,record);tx.AddNewlyCreatedDBObject(record,true);
        // The recorded parameters take the paper and orientation from the drawn frame when there
        // is one, and the scale from the layout. An "auto" axial view is stored as "section" or
        // "exterior" according to IsSection.
        ParametricPartExecutor.Record(db,tx,"revolve",Domain.RevolveDrawingTools.Encode(effective with{Paper=layout.Frame?.Paper??effective.Paper,Scale=layout.Scale,Orientation=layout.Frame?.Orientation??effective.Orientation,Views=effective.Views is{Axial:"auto"}view?view with{Axial=Domain.RevolveViews.IsSection(effective)?"section":"exterior"}:effective.Views}),handles,null,1);

        var length=effective.Segments.Sum(v=>v.L);
        var scaleText=layout.Frame is{} f?$"{f.Paper}{(f.Orientation=="landscape"?"横向":"纵向")}，比例{Domain.DrawingScale.Text(f.Scale)}；":"";
        var assumptions=effective.Assumptions is{Length:>0}?"\n采用的假设："+string.Join("；",effective.Assumptions):"";
        // Each segment adds one count for a non-empty outer tolerance and one for a non-empty bore
        // tolerance.
        var tolerances=effective.Segments.Sum(v=>(Domain.RevolveDrawingTools.OuterTolerance(v)!=""?1:0)+(Domain.RevolveDrawingTools.BoreTolerance(v)!=""?1:0));
        // Each segment counts its Ra and its BoreRa, and the part-wide roughness adds one more
        // when set.
        var roughness=effective.Segments.Sum(v=>(v.Ra is null?0:1)+(v.BoreRa is null?0:1))+(effective.Roughness is null?0:1);
        return Contracts.ToolExecutionResult.Completed(
$"已完成{effective.Name}：总长{length} mm，{effective.Segments.Length}段；{scaleText}{(layout.Stacked?"圆形主视图在上，轴向剖视在下。":Domain.RevolveViews.IsSection(effective)?"轴向剖视与端视图。":"轴向外形主视图与端视图。")}{(layout.CrossSection is null?"":$"已生成{layout.CrossSection.Name}-{layout.CrossSection.Name}横断面、剖切标记及材料剖面线。")}{(layout.Hatches.Length>0?"已绘轴向材料剖面线。":"")}{(effective.Dimensions?$"已标注{layout.LinearNotes.Length+layout.RoundNotes.Length}项尺寸。":"未添加尺寸。")}"+(tolerances>0?$"直径公差{tolerances}处。":"")+(roughness>0?$"粗糙度符号{roughness}处。":"")+((effective.Datums?.Length??0)>0?$"基准{string.Join("、",effective.Datums!.Select(d=>d.Letter))}。":"")+(((effective.Geometric?.Length??0)>0)?$"几何公差{effective.Geometric!.Length}项。":"")+(((effective.Edges?.Length??0)>0)?$"倒角/圆角{effective.Edges!.Length}处。":"")+(partRowId.Length==0?"":$"{partRowId.Length}件配件示意。")+(partBalloons.Length==0?"":$"明细表{Domain.RevolveDrawingTools.BomDrafts(effective).Length}行{(effective.Balloons?"及球标":"")}。")+assumptions+Domain.SheetNotes.Text(notes),
            handles[0],Domain.SheetDrawingTools.Encode(new{handles,scale=layout.Scale,axisStart=layout.AxisStart,revolve=true,featureAuditPassed=audit.Success,checkedFeatures=audit.CheckedFeatures,reminders=notes.Distinct().ToArray()}));

        // Add appends the entity on the given layer and sets ByLayer colour and linetype with a
        // linetype scale of 1. It records the handle in the shared list and disposes the entity
        // after appending.
        A.ObjectId Add(A.Entity e,string layer){using(e){var id=BasicGeometryExecutor.Append(db,tx,e,layer);e.ColorIndex=256;e.Linetype="ByLayer";e.LinetypeScale=1;handles.Add(id.Handle.ToString());return id;}}
    }

    /// <summary>
    /// Rebuilds plain feature records from what is actually in the database and passes them to
    /// RevolveFeatureAudit.Check. A failed audit throws, and Draw turns that into a sheet note.
    /// </summary>
    internal static Domain.FeatureAuditResult VerifyFeatureCoverage(A.Transaction tx,C input,Domain.RevolveLayout layout,IEnumerable<A.ObjectId> ids,A.ObjectId outerId,bool verifyPresentation=true)
    {
        // Duplicate and erased ids are dropped, and any object that is not an entity is ignored.
        var entities=ids.Distinct().Where(id=>!id.IsErased).Select(id=>tx.GetObject(id,A.OpenMode.ForRead)).OfType<A.Entity>().ToArray();
        if(verifyPresentation)DimensionPresentation.CheckRevolveCorners(input,layout.AxisStart,layout.Stacked,entities,layout.Scale);
        var outer=(A.Polyline)tx.GetObject(outerId,A.OpenMode.ForRead);
        var outers=Enumerable.Range(0,outer.NumberOfVertices).Select(i=>outer.GetPoint2dAt(i)).Select(point=>new Domain.CadPoint(point.X,point.Y)).ToArray();
        var lines=entities.OfType<A.Line>().Select(line=>new Domain.FrameLine(new(line.StartPoint.X,line.StartPoint.Y),new(line.EndPoint.X,line.EndPoint.Y),line.Layer)).ToArray();
        // Full circles are flagged true and arcs false, so the audit can tell complete holes from
        // notched ones.
        var circles=entities.Select(entity=>entity switch{
            A.Circle circle=>new Domain.FeatureCircle(new Domain.CadPoint(circle.Center.X,circle.Center.Y),circle.Radius,circle.Layer,true),
            A.Arc arc=>new Domain.FeatureCircle(new Domain.CadPoint(arc.Center.X,arc.Center.Y),arc.Radius,arc.Layer,false),
            _=>null}).OfType<Domain.FeatureCircle>().ToArray();
        // Rotated dimensions are located by their dimension line point and the others by their
        // text position. A dimension counts as a diameter when it is diametric or its text
        // contains the "%%c" diameter code.
        var dimensions=entities.OfType<A.Dimension>().Select(dimension=>{var p=dimension is A.RotatedDimension rotated?rotated.DimLinePoint:dimension.TextPosition;
            return new Domain.FeatureDimension(dimension.Measurement,dimension is A.DiametricDimension||dimension.DimensionText.Contains("%%c",StringComparison.OrdinalIgnoreCase),new Domain.CadPoint(p.X,p.Y),dimension is A.RotatedDimension firstLine?new Domain.CadPoint(firstLine.XLine1Point.X,firstLine.XLine1Point.Y):null,dimension is A.RotatedDimension secondLine?new Domain.CadPoint(secondLine.XLine2Point.X,secondLine.XLine2Point.Y):null,dimension.DimensionText,null,dimension.Layer);}).ToArray();
        var hatches=entities.OfType<A.Hatch>().Select(hatch=>{
            var loops=Enumerable.Range(0,hatch.NumberOfLoops).Select(hatch.GetLoopAt).ToArray();
            // Any hatch boundary that is not a polyline loop cannot be read back, so the audit
            // stops with a missing-feature error.
            if(loops.Any(loop=>!loop.IsPolyline))throw new CadOperationException("drawing_feature_missing","剖面线缺少可核验的闭合边界；事务未提交。");
            return new Domain.FeatureHatch(loops.Select(loop=>loop.Polyline.Cast<A.BulgeVertex>().Select(vertex=>new Domain.CadPoint(vertex.Vertex.X,vertex.Vertex.Y)).ToArray()).ToArray(),loops.Select(loop=>loop.Polyline.Cast<A.BulgeVertex>().Select(vertex=>vertex.Bulge).ToArray()).ToArray(),hatch.Layer,hatch.PatternAngle);
        }).ToArray();
        var audit=Domain.RevolveFeatureAudit.Check(Domain.RevolveViews.Resolve(input),
            layout.AxisStart,layout.EndCenter,layout.Stacked,layout.EndFromRight,
            outers,outer.Closed,lines,circles,dimensions,
            entities.OfType<A.DBText>().Select(text=>text.TextString).ToArray(),hatches,entities.OfType<A.Solid>().Select(solid=>new Domain.CadPoint(solid.GetPointAt(0).X,solid.GetPointAt(0).Y)).ToArray(),
            layout.Scale,
            entities.OfType<A.Arc>().Select(arc=>new Domain.RevolveArc(new(arc.Center.X,arc.Center.Y),arc.Radius,arc.StartAngle,arc.EndAngle,arc.Layer))
                .Concat(Enumerable.Range(0,outer.NumberOfVertices).Where(i=>Math.Abs(outer.GetBulgeAt(i))>1e-8)
                    .Select(i=>{var arc=outer.GetArcSegment2dAt(i);
                        return new Domain.RevolveArc(new(arc.Center.X,arc.Center.Y),arc.Radius,
                            Math.Atan2(arc.StartPoint.Y-arc.Center.Y,arc.StartPoint.X-arc.Center.X),
                            Math.Atan2(arc.EndPoint.Y-arc.Center.Y,arc.EndPoint.X-arc.Center.X),outer.Layer);
                    }))
                .ToArray(),
            entities.OfType<A.MText>().Select(text=>text.Contents).ToArray(),
            Enumerable.Range(0,outer.NumberOfVertices).Select(outer.GetBulgeAt).ToArray());
        if(!audit.Success)throw new CadOperationException("drawing_feature_missing",audit.Message);
        return audit;
    }

    static void VerifyGeometry(A.Transaction tx,List<(A.ObjectId,Domain.FrameLine)> lines,List<(A.ObjectId,Domain.RevolveEndCircle)> circles,Domain.RevolveLayout layout,A.ObjectId outerId)
    {
        var outer=tx.GetObject(outerId,A.OpenMode.ForRead) as A.Polyline;
        // The outer contour must be closed, sit on the contour layer and have the same vertex
        // count as the layout. Each vertex must be within 1e-7 of its layout point.
        if(outer is null||!outer.Closed||outer.Layer!="1轮廓实线层"||outer.NumberOfVertices!=layout.OuterContour.Length||layout.OuterContour.Where((point,i)=>outer.GetPoint3dAt(i).DistanceTo(P(point))>1e-7).Any())
            throw new CadOperationException("revolve_geometry_mismatch","回转体外轮廓未闭合或与参数不符；事务未提交。");
        foreach(var (id,expected) in lines)
        {
            // Each drawn line must still be a Line on the expected layer, with both ends within
            // 1e-7 of the layout.
            if(tx.GetObject(id,A.OpenMode.ForRead) is not A.Line line||line.Layer!=expected.Layer||line.StartPoint.DistanceTo(P(expected.Start))>1e-7||line.EndPoint.DistanceTo(P(expected.End))>1e-7)
                throw new CadOperationException("revolve_geometry_mismatch","回转体线段或图层核验失败；事务未提交。");
        }
        // The number of drawn end circles and arcs must equal the layout's end-circle count.
        if(circles.Count!=layout.EndCircles.Length)throw new CadOperationException("revolve_geometry_mismatch","左端孔数核验失败；事务未提交。");
        foreach(var (id,expected) in circles)
        {
            // A circle passes on centre and radius. An arc passes only when a notch exists and the
            // expected radius lies in the notch range. Its start point must then match the left
            // chord end at the end view centre. Any other entity type fails.
            var ok=tx.GetObject(id,A.OpenMode.ForRead) switch{A.Circle c=>c.Center.DistanceTo(P(expected.Center))<1e-7&&Math.Abs(c.Radius-expected.Radius)<1e-7,A.Arc a when layout.EndNotch is{}notch&&expected.Radius<=notch.Radius+1e-8&&expected.Radius>notch.FloorY=>a.Center.DistanceTo(P(expected.Center))<1e-7&&Math.Abs(a.Radius-expected.Radius)<1e-7&&a.StartPoint.DistanceTo(new(layout.EndCenter.X-notch.HalfWidth,layout.EndCenter.Y+Math.Sqrt(a.Radius*a.Radius-notch.HalfWidth*notch.HalfWidth),0))<1e-7,_=>false};
            if(!ok)throw new CadOperationException("revolve_geometry_mismatch","左端圆直径或位置核验失败；事务未提交。");
        }
    }
}
