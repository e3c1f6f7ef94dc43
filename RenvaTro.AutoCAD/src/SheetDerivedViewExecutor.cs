/*
 * Draws a flange sheet's section and detail views into the open transaction, and in a later stage
 * checks the committed flange entities before adding dimensions or bolt parts.
 * SheetDerivedViewExecutor.Draw appends each entity, tags it with the view context, and records
 * its handle in three places: the list of all handles, a per-view author list, and a list for
 * markers placed on the main view. The section outline is read back and audited before any hatch
 * or marker is added. SheetDetailExecutor.Draw checks the stage receipts and the flange entities,
 * then either annotates with the validated circle handles or inserts bolts.
 */
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using RenvaTro.Domain; namespace RenvaTro.AutoCAD;
internal static class SheetDerivedViewExecutor{internal static SheetDerivedDrawing Draw(Database db,Transaction tx,SheetDrawingArguments plan,string contextId,Func<string,CadPoint,string,string> label){List<string>h=[];List<string>main=[];List<SheetViewBinding>views=[];ParametricFlange f=plan.Flange;double scale=SheetViews.Scale(plan);
 // Appends the entity, forces ByLayer colour (index 256) and linetype, and tags it with context,
 // view and role; the returned handle is the hex string that line() and later stages parse back.
 string mark(Entity e,string layer,string view,string role="geometry"){ObjectId id=BasicGeometryExecutor.Append(db,tx,e,layer);e.ColorIndex=256;e.Linetype="ByLayer";SheetViewContext.Mark(db,tx,e,contextId,view,role);string hh=id.Handle.ToString();h.Add(hh);return hh;}
 string seg(CadPoint a,CadPoint b,string layer,string view,string role="geometry"){using Line l=new(new Point3d(a.X,a.Y,0),new Point3d(b.X,b.Y,0));return mark(l,layer,view,role);}
 // Turns a hex handle string from mark back into an ObjectId and opens it read-only;
 // Convert.ToInt64 with base 16 matches Handle.ToString().
 Line line(string handle)=>(Line)tx.GetObject(db.GetObjectId(false,new Handle(Convert.ToInt64(handle,16)),0),OpenMode.ForRead);
 if(plan.Views.Section is SheetSectionView s){SheetViewDefinition def=SheetViews.Definitions(plan).Single(v=>v.Id=="section"); CadPoint center=def.Center;
  // Thickness! throws if the flange has no thickness, so a section view needs it; outline handles
  // go to author (every section entity) and visible (only the entities audited next).
  double thickness=f.Thickness!.Value;double r=f.OuterDiameter/2;List<string> author=[],visible=[];foreach(FlangeSegment x in SheetDerivedViews.SectionOutline(plan,center)){string hh=seg(x.Start,x.End,x.Layer,"section");author.Add(hh);visible.Add(hh);}
  // The outline is rebuilt from the stored Line entities, so the audit checks what was actually
  // appended rather than the planned segments.
  FlangeSegment[] outline=visible.Select(line).Select(l=>new FlangeSegment(new CadPoint(l.StartPoint.X,l.StartPoint.Y),new CadPoint(l.EndPoint.X,l.EndPoint.Y),l.Layer)).ToArray();
  var problems=SheetSectionAudit.Problems(f,s.CutAngleDegrees,center,outline,s.Name);
  // Throwing here stops the view before any hatch, centre line or marker is added.
  if(problems.Count>0)throw new CadOperationException("sheet_feature_missing","剖视实体核验未通过："+string.Join("；",problems)+"；本阶段未提交。");
  // Each band becomes a rectangle as wide as the thickness, e.g. centre X 100, thickness 20, band
  // 30..60 gives x 90..110 and y centre+30..centre+60; the first point is repeated to close the
  // loop, and the all-zero bulges keep the edges straight; spacing follows the sheet scale (scale
  // 2 gives 5).
  foreach(SheetSectionBand band in SheetDerivedViews.Material(plan)){CadPoint[] loop=[new(center.X-thickness/2,center.Y+band.First),new(center.X+thickness/2,center.Y+band.First),new(center.X+thickness/2,center.Y+band.Last),new(center.X-thickness/2,center.Y+band.Last)];using Hatch hatch=new();author.Add(mark(hatch,"5剖面线层","section","material"));hatch.SetHatchPattern(HatchPatternType.UserDefined,"_USER");hatch.PatternAngle=Math.PI/4;hatch.PatternSpace=2.5*scale;hatch.PatternDouble=false;hatch.SetHatchPattern(HatchPatternType.UserDefined,"_USER");hatch.Associative=false;Point2dCollection boundary=new(loop.Select(p=>new Point2d(p.X,p.Y)).Append(new Point2d(loop[0].X,loop[0].Y)).ToArray());hatch.AppendLoop(HatchLoopTypes.External|HatchLoopTypes.Polyline,boundary,new DoubleCollection(new double[boundary.Count]));hatch.EvaluateHatch(true);}
  foreach(FlangeSegment x in SheetDerivedViews.SectionCenterLines(plan,center))author.Add(seg(x.Start,x.End,x.Layer,"section"));
  author.Add(label(def.Name,new CadPoint(center.X,center.Y+r+6*scale),"section"));
  // For sign −1 and +1, a 5*scale tick starts r+7*scale above or below the flange centre and
  // points toward it; with r 50 and scale 1 the top tick runs from y+57 to y+52.
  CadPoint dir=new(-1,0);foreach(int sign in new int[]{-1,1}){CadPoint mid=new(f.Center.X,f.Center.Y+sign*(r+7*scale));main.Add(seg(mid,new CadPoint(mid.X,mid.Y-sign*5*scale),"1轮廓实线层","main","section-symbol"));
   // With dir (−1,0) the arrow base is 10*scale left of mid and its tip 7*scale left, so the line
   // ends at the wide side of the triangle, whose point faces left.
   CadPoint arrowBase=new(mid.X+dir.X*10*scale,mid.Y),arrowTip=new(arrowBase.X-dir.X*3*scale,arrowBase.Y);main.Add(seg(mid,arrowTip,"6文字层","main","section-arrow"));using Solid arrow=new(new Point3d(arrowBase.X,arrowBase.Y,0),new Point3d(arrowTip.X,arrowTip.Y+scale,0),new Point3d(arrowTip.X,arrowTip.Y-scale,0));main.Add(mark(arrow,"6文字层","main","section-arrow"));
   // The cut name sits 4*scale right of each marker and 4*scale further out from the flange.
   main.Add(label(s.Name,new CadPoint(mid.X+4*scale,mid.Y+sign*4*scale),"main"));}
  views.Add(new(def,author.ToArray()));}
 // Single throws unless exactly one definition has Id "detail".
 if(plan.Views.Detail is {} detail){SheetViewDefinition def=SheetViews.Definitions(plan).Single(v=>v.Id=="detail");SheetDetailGeometry source=SheetDerivedViews.Detail(plan);List<string> author=[];
  foreach(SheetDetailCircle c in source.Circles){using Circle e=new(new Point3d(c.Center.X,c.Center.Y,0),Vector3d.ZAxis,c.Radius);author.Add(mark(e,c.Layer,"detail"));}
  foreach(SheetDetailArc a in source.Arcs){using Arc e=new(new Point3d(a.Center.X,a.Center.Y,0),Vector3d.ZAxis,a.Radius,a.StartAngle,a.EndAngle);author.Add(mark(e,a.Layer,"detail"));}
  foreach(FlangeSegment x in source.Lines)author.Add(seg(x.Start,x.End,x.Layer,"detail"));
  using Circle crop=new(new Point3d(def.Center.X,def.Center.Y,0),Vector3d.ZAxis,def.CropRadius*def.Magnification);author.Add(mark(crop,"8符号标注层","detail","crop-boundary"));
  // The crop circle is drawn at CropRadius*Magnification (8 and 2.5 give 20), and the label sits
  // 10*scale below it.
  author.Add(label(def.Name+"（"+def.DisplayRatio+"）",new CadPoint(def.Center.X,def.Center.Y-def.CropRadius*def.Magnification-10*scale),"detail"));
  using Circle sourceCircle=new(new Point3d(def.SourceCenter.X,def.SourceCenter.Y,0),Vector3d.ZAxis,def.CropRadius);main.Add(mark(sourceCircle,"8符号标注层","main","detail-symbol"));
  // The source circle on the main view keeps the unmagnified CropRadius, and its name sits at its
  // upper right.
  main.Add(label(detail.Name,new CadPoint(def.SourceCenter.X+def.CropRadius+3*scale,def.SourceCenter.Y+def.CropRadius+3*scale),"main"));
  views.Add(new(def,author.ToArray()));}
 return new(h.ToArray(),views.ToArray(),main.ToArray());}}

internal static class SheetDetailExecutor{
 /// <summary>
 /// A missing or invalid receipt, or a flange that differs from the plan, throws before anything is
 /// added; Dimensions then chooses between annotation and bolts.
 /// </summary>
 internal static string[] Draw(Database db,Transaction tx,SheetDetailArguments arguments){var plan=SheetDetails.Canonical(arguments.Plan);var source=SheetDrawingExecutor.RequireReceipt(db,tx,arguments.FlangeReceiptId);if(plan.Views!=null){if(arguments.ViewsReceiptId==null)throw new CadOperationException("sheet_views_missing","缺少视图阶段提交证据，未执行后续阶段。");SheetDrawingExecutor.RequireReceipt(db,tx,arguments.ViewsReceiptId);}var circles=ValidateSource(db,tx,plan,source);return arguments.Dimensions?Annotate(db,tx,plan,circles):Bolts(db,tx,plan);}
 /// <summary>
 /// Receipt handles are expected as all geometry circles followed by all lines, so a count mismatch
 /// rejects the receipt at once.
 /// </summary>
 internal static string[] ValidateSource(Database db,Transaction tx,SheetDrawingArguments plan,SheetReceipt source){var geo=SheetDrawingTools.Geometry(plan.Flange);if(source.Handles.Length!=geo.Circles.Length+geo.Lines.Length)throw new CadOperationException("flange_source_mismatch","本任务法兰实体组与指定参数不一致，未执行后续阶段。");
  // The type pattern also rejects a handle that now points at a non-circle entity; centre and
  // radius must match within 1e-8.
  string[] circles=[.. source.Handles.Take(geo.Circles.Length)];for(int i=0;i<circles.Length;i++){var id=db.GetObjectId(false,new Handle(Convert.ToInt64(circles[i],16)),0);var exp=geo.Circles[i];if(tx.GetObject(id,OpenMode.ForRead) is Circle c&&
   c.Center.DistanceTo(new Point3d(exp.Center.X,exp.Center.Y,0))<=1e-8&&Math.Abs(c.Radius-exp.Radius)<=1e-8)continue;throw new CadOperationException("flange_source_mismatch","标注或螺栓参数与实际法兰不一致，未执行。");}
  // Start and end are compared in order, so a reversed line fails.
  for(int i=0;i<geo.Lines.Length;i++){var id=db.GetObjectId(false,new Handle(Convert.ToInt64(source.Handles[geo.Circles.Length+i],16)),0);var exp=geo.Lines[i];if(tx.GetObject(id,OpenMode.ForRead) is Line l&&
   l.StartPoint.DistanceTo(new Point3d(exp.Start.X,exp.Start.Y,0))<=1e-8&&l.EndPoint.DistanceTo(new Point3d(exp.End.X,exp.End.Y,0))<=1e-8)continue;throw new CadOperationException("flange_source_mismatch","法兰侧视或中心线与指定参数不一致，未执行。");}return circles;}
 /// <summary>
 /// Without views, context is null, dimensions are not tagged, and only the diameter notes below
 /// are added.
 /// </summary>
 internal static string[] Annotate(Database db,Transaction tx,SheetDrawingArguments plan,string[] circles){var style=DimensionExecutor.EnsureStyle(db,tx,false);double scale=SheetDetails.Scale(plan),height=plan.Dimensions.TextHeight;List<string> h=[];var context=plan.Views==null?null:SheetViewContext.Require(db,tx,plan);
  void mark(ObjectId id,string view){if(context!=null)SheetViewContext.Mark(db,tx,(Entity)tx.GetObject(id,OpenMode.ForWrite),context.Id,view,"dimension");h.Add(id.Handle.ToString());}
  // The diameter runs through the circle along the direction from its centre to the note; centre
  // (0,0), radius 50 and note (0,100) give points (0,50) and (0,−50).
  foreach(SheetDiameterNote n in SheetDetails.Notes(plan)){var id=db.GetObjectId(false,new Handle(Convert.ToInt64(circles[n.CircleIndex],16)),0);Circle c=(Circle)tx.GetObject(id,OpenMode.ForRead);Point3d center=c.Center;double r=c.Radius;double a=Math.Atan2(n.Position.Y-center.Y,n.Position.X-center.X);Vector3d d=new(r*Math.Cos(a),r*Math.Sin(a),0);using DiametricDimension dim=new(center+d,center-d,7*scale,"",style);dim.TextPosition=new(n.Position.X,n.Position.Y,0);dim.UsingDefaultTextPosition=false;mark(DimensionExecutor.Append(db,tx,dim,style,scale,height,n.Text),"main");}
  var flange=plan.Flange;if(context!=null&&plan.Views.Directional!=null){var center=SheetViews.DirectionCenter(plan);double x=center.X+flange.OuterDiameter/2,t=flange.Thickness!.Value;mark(DimensionExecutor.Linear(db,tx,new(new(x,center.Y+t/2),new(x,center.Y-t/2),new CadPoint(x+10*scale,center.Y),"vertical",scale,height)),"direction");}
  // The inner and outer diameters sit 10*scale and 20*scale left of the section so they don't
  // overlap; %%c puts a diameter sign before the measured value.
  if(context!=null&&plan.Views.Section!=null){var s=SheetDerivedViews.SectionCenter(plan);double t=flange.Thickness!.Value,r=flange.OuterDiameter/2,left=s.X-t/2,right=s.X+t/2;mark(DimensionExecutor.Linear(db,tx,new(new(left,s.Y+flange.InnerDiameter/2),new(left,s.Y-flange.InnerDiameter/2),new CadPoint(left-10*scale,s.Y),"vertical",scale,height),"%%c<>"),"section");mark(DimensionExecutor.Linear(db,tx,new(new(left,s.Y+r),new(left,s.Y-r),new CadPoint(left-20*scale,s.Y),"vertical",scale,height),"%%c<>"),"section");mark(DimensionExecutor.Linear(db,tx,new(new(left,s.Y-r),new(right,s.Y-r),new CadPoint(s.X,s.Y-r-10*scale),"horizontal",scale,height)),"section");}
  // The hole is drawn magnified in the detail view, so Dimlfac 1/Magnification shows its true size
  // (18 drawn as 36 at magnification 2 reads 18); the block is recomputed after that change.
  if(context!=null&&plan.Views.Detail is {} detail){var def=SheetViews.Definitions(plan).Single(v=>v.Id=="detail");Point3d center=new(def.Center.X,def.Center.Y,0);double radius=flange.HoleDiameter/2*def.Magnification;using DiametricDimension dim=new(center+new Vector3d(radius,0,0),center-new Vector3d(radius,0,0),7*scale,"",style);dim.TextPosition=center+new Vector3d(radius+12*scale,radius+12*scale,0);dim.UsingDefaultTextPosition=false;var id=DimensionExecutor.Append(db,tx,dim,style,scale,height);dim.Dimlfac=1/def.Magnification;dim.RecomputeDimensionBlock(true);mark(id,"detail");}return h.ToArray();}
 /// <summary>
 /// Skips the first two geometry circles and inserts one part at each of the next HoleCount circle
 /// centres.
 /// </summary>
 internal static string[] Bolts(Database db,Transaction tx,SheetDrawingArguments plan)=>[.. SheetDrawingTools.Geometry(plan.Flange).Circles.Skip(2).Take(plan.Flange.HoleCount).Select(h=>BuiltInPartExecutor.Insert(db,tx,new(plan.Bolts.PartId,h.Center.X,h.Center.Y,false),true).Handle.ToString())];
}

/// <summary>What SheetDerivedViewExecutor.Draw made: every handle, the views with their authored
/// handles, and the markers it placed on the main view.</summary>
internal sealed record SheetDerivedDrawing(string[] Handles, SheetViewBinding[] Views, string[] SourceSymbols);
