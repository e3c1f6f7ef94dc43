/*
 * Draws a fixed-height preview of a welcome example's geometry, scaled to fit. For picks the
 * geometry by example id and falls back to a designed preview or a drawing frame. OnRender then
 * fits every shape into the current size and strokes it with theme brushes.
 */
using System.Windows;
using System.Windows.Media;
using RenvaTro.Domain;

namespace RenvaTro.Desktop;

internal sealed class ExamplePreview : FrameworkElement {
 private readonly ExampleGeometry _geometry;
 private readonly FrameLabel[] _labels;
 public ExamplePreview(ExampleGeometry geometry, FrameLabel[]? labels = null) { _geometry = geometry; _labels = labels ?? []; Height = 155; MinWidth = 0; }

 /// <summary>
 /// For the bracket, validated arguments are used when valid, otherwise the raw example arguments.
 /// Any other id draws its design preview when the example is designed and one is produced,
 /// otherwise the drawing frame.
 /// </summary>
 public static FrameworkElement For(WelcomeExample example) => example.Id switch {
  "flange" => new ExamplePreview(WelcomeExamples.RevolvePreview(WelcomeExamples.FlangeArguments)),
  "plate" => new ExamplePreview(WelcomeExamples.PlatePreview(WelcomeExamples.PlateArguments)),
  "gear" => new ExamplePreview(WelcomeExamples.RevolvePreview(WelcomeExamples.GearArguments)),
  "bolted" => new ExamplePreview(WelcomeExamples.AssemblyPreview(WelcomeExamples.AssemblyArguments)),
  "cover" => new ExamplePreview(WelcomeExamples.RevolvePreview(WelcomeExamples.CoverArguments)),
  "bolt" => new ExamplePreview(BuiltInBoltGeometry.PairedPreview(WelcomeExamples.Bolt)),
  "bracket" => new ExamplePreview(WelcomeExamples.BendPreview(BendDrawingTools.Validate(WelcomeExamples.BracketArguments, out var p).Valid ? p! : WelcomeExamples.BracketArguments)),
  _ => example.Designed && WelcomeExamples.DesignPreview(example.Prompt) is { } design ? new ExamplePreview(design) : FramePreview()
 };

 /// <summary>
 /// Joins frame and title-block lines and expands each rectangle, given by two opposite corners,
 /// into four edges; title labels come before frame labels.
 /// </summary>
 private static ExamplePreview FramePreview() { var layout = FrameTools.Layout(WelcomeExamples.Frame); var title = DraftTitleGeometry.Layout(WelcomeExamples.Frame, 4); var lines = layout.Lines.Concat(title.Lines).Select(l => new ExampleSegment(l.Start, l.End)).ToList();
  foreach (var r in layout.Rectangles) { var a = r.First; var b = r.Opposite; lines.AddRange([new ExampleSegment(a,new CadPoint(b.X,a.Y)),new ExampleSegment(new CadPoint(b.X,a.Y),b),new ExampleSegment(b,new CadPoint(a.X,b.Y)),new ExampleSegment(new CadPoint(a.X,b.Y),a)]); }
  return new(new(lines.ToArray(), title.Circles.Select(c => new ExampleCircle(c.Center,c.Radius)).ToArray()), [.. title.Labels, .. layout.Labels]);
 }

 /// <summary>
 /// The bounds take line ends, each circle's bounding square and 17 points along each arc in 16
 /// equal steps; labels are left out of the bounds.
 /// </summary>
 protected override void OnRender(DrawingContext dc) { base.OnRender(dc); var points = _geometry.Lines.SelectMany(l => new[] { l.Start, l.End }).Concat(_geometry.Circles.SelectMany(c => new[] { new CadPoint(c.Center.X - c.Radius, c.Center.Y - c.Radius), new CadPoint(c.Center.X + c.Radius, c.Center.Y + c.Radius) })).Concat((_geometry.HiddenCircles??[]).SelectMany(c => new[] { new CadPoint(c.Center.X - c.Radius, c.Center.Y - c.Radius), new CadPoint(c.Center.X + c.Radius, c.Center.Y + c.Radius) })).Concat((_geometry.Arcs??[]).SelectMany(a => Enumerable.Range(0,17).Select(i => { var angle=a.StartAngle + (a.EndAngle-a.StartAngle)*i/16; return new CadPoint(a.Center.X+a.Radius*Math.Cos(angle), a.Center.Y+a.Radius*Math.Sin(angle)); }))).Concat((_geometry.CenterLines??[]).SelectMany(l => new[] { l.Start, l.End })).Concat((_geometry.HiddenLines??[]).SelectMany(l => new[] { l.Start, l.End })).ToArray();
  // Nothing is drawn when there are no shapes or while either side is 12 pixels or less.
  if (points.Length == 0 || ActualWidth <= 12 || ActualHeight <= 12) return; var minX = points.Min(p => p.X); var maxX = points.Max(p => p.X); var minY = points.Min(p => p.Y); var maxY = points.Max(p => p.Y);
  // Fits with 10 pixels of margin per side and centres the drawing; spans under 1 count as 1. A
  // 300 by 155 element with a 100 by 50 span gives scale min(2.8, 2.7) = 2.7, ox 15, oy 10.
  var scale = Math.Min((ActualWidth - 20) / Math.Max(1, maxX - minX), (ActualHeight - 20) / Math.Max(1, maxY - minY)); var ox = (ActualWidth - (maxX - minX) * scale) / 2; var oy = (ActualHeight - (maxY - minY) * scale) / 2;
  // Y is flipped so that larger drawing Y appears higher on screen.
  Point P(CadPoint p) => new(ox + (p.X - minX) * scale, oy + (maxY - p.Y) * scale);
  var intent = TryFindResource("AppSecondaryTextBrush") as Brush ?? Brushes.LightGray; var action = TryFindResource("AppAccentBrush") as Brush ?? Brushes.LightBlue;
  // Thin lines use the accent brush at width 0.8; the others use the secondary text brush at 1.3.
  foreach (var line in _geometry.Lines) dc.DrawLine(new Pen(line.Thin ? action : intent, line.Thin ? 0.8 : 1.3), P(line.Start), P(line.End));
  foreach (var c in _geometry.Circles) dc.DrawEllipse(null, new Pen(intent, 1.3), P(c.Center), c.Radius * scale, c.Radius * scale);
  foreach (var c in _geometry.HiddenCircles ?? []) dc.DrawEllipse(null, new Pen(intent, 0.7) { DashStyle = DashStyles.Dash }, P(c.Center), c.Radius * scale, c.Radius * scale);
  // The large-arc flag is set when the sweep exceeds pi radians, so WPF picks the longer of the
  // two possible arcs; P's Y flip turns the counter-clockwise sweep clockwise.
  foreach (var arc in _geometry.Arcs ?? []) { var g = new StreamGeometry(); using (var ctx = g.Open()) { ctx.BeginFigure(P(Arc(arc.StartAngle)), false, false); ctx.ArcTo(P(Arc(arc.EndAngle)), new(arc.Radius*scale, arc.Radius*scale), 0, arc.EndAngle-arc.StartAngle>Math.PI, SweepDirection.Clockwise, true, false); } dc.DrawGeometry(null, new Pen(arc.Thin ? action : intent, arc.Thin ? 0.8 : 1.3), g); CadPoint Arc(double angle) => new(arc.Center.X + arc.Radius*Math.Cos(angle), arc.Center.Y + arc.Radius*Math.Sin(angle)); }
  foreach (var line in _geometry.CenterLines ?? []) dc.DrawLine(new Pen(intent, 0.7) { DashStyle = DashStyles.DashDot }, P(line.Start), P(line.End));
  foreach (var line in _geometry.HiddenLines ?? []) dc.DrawLine(new Pen(intent, 0.7) { DashStyle = DashStyles.Dash }, P(line.Start), P(line.End));
  // Font size grows with scale but never drops below 3, and each label is centred on its position.
  foreach (var label in _labels) { var text=new FormattedText(label.Text,System.Globalization.CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Microsoft YaHei UI"),Math.Max(3, 3*scale),intent,VisualTreeHelper.GetDpi(this).PixelsPerDip); var q=P(label.Position); dc.DrawText(text,new Point(q.X-text.Width/2,q.Y-text.Height/2)); }
 }
}
