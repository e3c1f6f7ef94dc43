/*
 * Plays a startup splash as a full-window Grid. The constructor lays out a tiled grid backdrop, a
 * radial glow, a centred stack holding the drawing canvas, tagline and brand row, and a skip hint.
 * It then turns a sample part geometry into Canvas shapes, which it registers in two lists. Play
 * later starts every animation on one shared timeline: the stroke reveals, a fade-in for center
 * and hidden lines, the typed tagline, the brand, and a timer for the automatic exit. Finish is
 * the single exit path for that timer, a click, or Enter, Escape or Space; it fades the overlay
 * out and raises Finished once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using DashStyle = System.Windows.Media.DashStyle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;
using PathGeometry = System.Windows.Media.PathGeometry;

namespace RenvaTro.Desktop;

/// <summary>启动首帧的开场动效：深色底上用笔画现出一张零件图（逐笔划描边动画），随即现出标语与品牌；
/// 到点/任意输入淡出。只用本机几何，不联网、不用图片文件。</summary>
internal sealed class IntroOverlay : Grid
{
    internal const string Tagline = "说一句话，画一张国标零件图";
    private static readonly Color Back = Color.FromRgb(14, 19, 26);
    private static readonly Color Ink = Color.FromRgb(220, 232, 245);
    private static readonly Color Accent = Color.FromRgb(90, 171, 255);
    /// <summary>
    /// Canvas size; BuildDrawing fits the geometry into 420 by 230, leaving a 10 px margin on each
    /// side.
    /// </summary>
    private const double DrawW = 440, DrawH = 250;

    private readonly Canvas _drawing;
    private readonly Border _grid;
    private readonly TextBlock _tagline;
    private readonly StackPanel _brand;
    /// <summary>
    /// Each revealed shape with its dash run length in stroke-thickness units; list order is
    /// animation order: lines, then circles, then arcs.
    /// </summary>
    private readonly List<(Shape Shape, double Length)> _strokes = [];
    /// <summary>
    /// Shapes that fade in together at 1.6 s instead of being traced; they do not count toward the
    /// stroke spacing.
    /// </summary>
    private readonly List<Shape> _fades = [];
    /// <summary>
    /// Created only in Play, so Finish must tolerate null.
    /// </summary>
    private DispatcherTimer? _end;
    /// <summary>
    /// Set by the first Finish call; later calls from the timer, a click or a key return early.
    /// </summary>
    private bool _finishing;

    internal event EventHandler? Finished;

    internal IntroOverlay(ImageSource? logo)
    {
        var drawing = new Canvas { Width = DrawW, Height = DrawH };
        _drawing = drawing;
        var grid = new Border { Opacity = 0, IsHitTestVisible = false };
        _grid = grid;
        _tagline = new TextBlock
        {
            FontSize = 24,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 0),
        };
        var brand = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 26, 0, 0),
            Opacity = 0,
        };
        _brand = brand;
        // 两段式：先淡入整套开场；底格线/蓝图晕/零件图逐笔划画出；图落定后再写标语
        Background = new SolidColorBrush(Back);
        // Starts invisible; Play fades it in.
        Opacity = 0;
        // Focusable so KeyDown reaches the overlay once the Loaded handler focuses it.
        Focusable = true; FocusVisualStyle = null;
        Cursor = System.Windows.Input.Cursors.Hand;               // 整页任意处都可一键跳过
        // Lets clicks on the window chrome area reach the overlay too, so skipping works across
        // the whole window.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(this, true);
        grid.Background = GridBrush();
        // Children paint in add order: grid, glow, content stack, skip hint on top.
        Children.Add(grid);
        Children.Add(new Border // 蓝图晕（不用图片，纯色径向渐变）
        {
            IsHitTestVisible = false,
            Background = new RadialGradientBrush(Color.FromArgb(70, Accent.R, Accent.G, Accent.B), System.Windows.Media.Colors.Transparent)
            {
                Center = new Point(0.85, 0.95), GradientOrigin = new Point(0.85, 0.95), RadiusX = 0.7, RadiusY = 0.7,
            },
        });
        var stack = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        stack.Children.Add(drawing);
        _tagline.Foreground = new SolidColorBrush(Color.FromRgb(235, 242, 250));
        stack.Children.Add(_tagline);
        if (logo is not null)
        {
            _brand.Children.Add(new System.Windows.Controls.Image { Source = logo, Width = 36, Height = 36, Margin = new Thickness(0, 0, 12, 0) });
        }
        _brand.Children.Add(new TextBlock
        {
            Text = "Galmenia RENVATRO Assistant",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(182, 198, 217)),
        });
        stack.Children.Add(_brand);
        Children.Add(stack);
        Children.Add(new TextBlock
        {
            Text = "点击任意处跳过",
            FontSize = 11,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 18, 14),
            Foreground = new SolidColorBrush(Color.FromRgb(127, 149, 172)),
            IsHitTestVisible = false,
        });
        // Only builds and registers shapes; nothing animates until Play.
        BuildDrawing(WelcomeExamples.FlangeGeometry());
        // Handled keeps the click from reaching what lies below; a skip fades in 0.2 s, against
        // 0.45 s for the automatic exit.
        MouseLeftButtonDown += (_, e) => { e.Handled = true; Finish(0.2); };
        // Only these three keys skip; other keys are ignored.
        KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Escape or Key.Space) { e.Handled = true; Finish(0.2); } };
        Loaded += (_, _) => Focus();
    }

    /// <summary>整套开场动效按收集到的形状依次起跳（构建时只登记不播，避免尚未进树就动画报错）；
    /// 播完自动淡出。</summary>
    internal void Play()
    {
        // 先出整套开场（深色 + 底格线），再画图
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.25)));
        // Grid fades in from 0.1 s to 0.8 s, behind the 0.25 s overlay fade.
        _grid.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.7)) { BeginTime = TimeSpan.FromSeconds(0.1) });
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Example: 10 strokes give a step of 0.15 s, so the last stroke starts at 1.7 s and ends
        // at 2.3 s; Max(1, …) avoids dividing by zero when there are no strokes.
        var step = 1.5 / Math.Max(1, _strokes.Count);                 // 描边从 0.35s 起，各笔起跳共铺开约 1.5s
        for (var i = 0; i < _strokes.Count; i++)
        {
            var (shape, length) = _strokes[i];
            // Moving the offset from the run length to 0 slides the dash over the gap, so each
            // shape appears drawn from its start point.
            shape.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(length, 0, TimeSpan.FromSeconds(0.6))
                {
                    BeginTime = TimeSpan.FromSeconds(0.35 + i * step),
                    EasingFunction = ease,
                });
        }
        // 中心线/隐藏线：轻淡入，图落定后出现
        foreach (var shape in _fades)
        {
            shape.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5)) { BeginTime = TimeSpan.FromSeconds(1.6) });
        }
        // 标语：图落定后逐字显示（打字光标▌）
        var typing = new StringAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(2.05 + Tagline.Length * 0.07) };
        for (var i = 0; i <= Tagline.Length; i++)
        {
            typing.KeyFrames.Add(new DiscreteStringKeyFrame(Tagline[..i] + (i < Tagline.Length ? "▌" : ""), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.0 + i * 0.07))));
        }
        _tagline.BeginAnimation(TextBlock.TextProperty, typing);
        // Brand starts 0.1 s after the last typed frame.
        var brandAt = 2.1 + Tagline.Length * 0.07;                     // 标语逐字写完后再露出品牌
        _brand.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5)) { BeginTime = TimeSpan.FromSeconds(brandAt) });
        // 品牌再停留稍久才收
        _end = new DispatcherTimer { Interval = TimeSpan.FromSeconds(brandAt + 1.3) };
        _end.Tick += (_, _) => Finish(0.45);
        _end.Start();
    }

    private void Finish(double seconds)
    {
        if (_finishing)
        {
            return;
        }
        // Set before anything else so a re-entrant call cannot start a second fade.
        _finishing = true;
        // Stops the automatic exit from firing during a skip fade.
        _end?.Stop();
        IsHitTestVisible = false;       // 淡出中不再接吃鼠标和键盘
        // A To-only animation starts from the current animated opacity, so a skip during the 0.25
        // s fade-in continues from wherever it is.
        var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(seconds));
        // Finished is raised only after the fade completes.
        fade.Completed += (_, _) => Finished?.Invoke(this, EventArgs.Empty);
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>底格线工程化铺底（DrawingBrush 平铺：不用贴图文件）。</summary>
    private static DrawingBrush GridBrush()
    {
        var geometry = new GeometryGroup();
        // Each 24 px tile draws only its top and left edges; tiling joins them into a full grid.
        geometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(24, 0)));
        geometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, 24)));
        var pen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromArgb(26, 120, 170, 230)), 1);
        return new DrawingBrush(new GeometryDrawing(null, pen, geometry))
        {
            TileMode = TileMode.Tile,
            Viewport = new System.Windows.Rect(0, 0, 24, 24),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
        };
    }

    /// <summary>把引擎词汇几何映射进 Canvas（朴素线框：只用实线/虚线/点画线/圆弧）。</summary>
    private void BuildDrawing(ExampleGeometry g)
    {
        // 全部几何点 → 等比缩放适配画布
        var pts = g.Lines.SelectMany(l => new[] { l.Start, l.End })
            .Concat(g.Circles.SelectMany(c => new[] { new CadPoint(c.Center.X - c.Radius, c.Center.Y - c.Radius), new CadPoint(c.Center.X + c.Radius, c.Center.Y + c.Radius) }))
            .Concat((g.HiddenCircles ?? []).SelectMany(c => new[] { new CadPoint(c.Center.X - c.Radius, c.Center.Y - c.Radius), new CadPoint(c.Center.X + c.Radius, c.Center.Y + c.Radius) }))
            .Concat((g.Arcs ?? []).SelectMany(a => new[] { new CadPoint(a.Center.X - a.Radius, a.Center.Y - a.Radius), new CadPoint(a.Center.X + a.Radius, a.Center.Y + a.Radius) }))
            .Concat((g.CenterLines ?? []).SelectMany(l => new[] { l.Start, l.End }))
            .Concat((g.HiddenLines ?? []).SelectMany(l => new[] { l.Start, l.End }))
            .ToArray();
        // Points include line endpoints, the bounding-square corners of circles and of whole arc
        // circles, and center and hidden line ends; with no geometry no shapes are added, and Play
        // animates only the text.
        if (pts.Length == 0)
        {
            return;
        }
        var minX = pts.Min(p => p.X);
        var maxX = pts.Max(p => p.X);
        var minY = pts.Min(p => p.Y);
        var maxY = pts.Max(p => p.Y);
        // Example: an extent of 200 by 100 gives min(2.1, 2.3) = 2.1; Max(1, …) guards zero-width
        // or zero-height extents.
        var scale = Math.Min(420 / Math.Max(1, maxX - minX), 230 / Math.Max(1, maxY - minY));
        // Centres the scaled box; with the example, ox = (440 − 420)/2 = 10 and oy = (250 − 210)/2
        // = 20.
        var ox = (DrawW - (maxX - minX) * scale) / 2;
        var oy = (DrawH - (maxY - minY) * scale) / 2;     // 工程图 Y 向上 → Canvas 翻转
        var ink = new SolidColorBrush(Ink);

        // Maps engine coordinates to canvas pixels, flipping Y so maxY lands at oy.
        Point P(CadPoint p) => new(ox + (p.X - minX) * scale, oy + (maxY - p.Y) * scale);
        // 描边逐笔划揭示：DashArray 铺满线长 → Offset 从线长动画到 0（笔尖效果）；长度按屏占比排进动画串
        void Reveal(Shape shape, double lengthPx)
        {
            // Dash and gap are multiples of StrokeThickness; +2 makes both longer than the stroke,
            // e.g. 100 px at thickness 2 gives 52 units, which is 104 px.
            var longRun = lengthPx / shape.StrokeThickness + 2;     // WPF 虚线段以笔划宽度计 → 换回屏占比像素
            shape.StrokeDashArray = [longRun, longRun];
            // An offset of one full run puts the gap over the whole stroke, so the shape stays
            // hidden until Play.
            shape.StrokeDashOffset = longRun;
            _strokes.Add((shape, longRun));
            _drawing.Children.Add(shape);
        }
        void Fade(Shape shape, DoubleCollection dash)               // 中心线/隐藏线：虚化点画线，轻淡入
        {
            shape.StrokeDashArray = dash;
            // Hidden until Play fades it in.
            shape.Opacity = 0;
            _fades.Add(shape);
            _drawing.Children.Add(shape);
        }

        Line Segment(ExampleSegment l, Brush brush, double thickness)
        {
            var a = P(l.Start);
            var b = P(l.End);
            return new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = brush, StrokeThickness = thickness };
        }

        Ellipse Circle(ExampleCircle c, double thickness)
        {
            // The local holds the radius in pixels; the ellipse is twice that wide and is placed
            // by its top-left corner.
            var diameter = c.Radius * scale;
            var center = P(c.Center);
            var circle = new Ellipse { Width = 2 * diameter, Height = 2 * diameter, Stroke = ink, StrokeThickness = thickness };
            Canvas.SetLeft(circle, center.X - diameter);
            Canvas.SetTop(circle, center.Y - diameter);
            return circle;
        }

        var accent = new SolidColorBrush(Accent);
        foreach (var l in g.Lines)
        {
            var a = P(l.Start);
            var b = P(l.End);
            // Thin lines use the accent colour at 1 px, the others ink at 2 px; the reveal length
            // is the on-screen Euclidean length.
            Reveal(Segment(l, l.Thin ? accent : ink, l.Thin ? 1 : 2), Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)));
        }
        foreach (var c in g.Circles)
        {
            // Reveal length is the circumference in pixels.
            Reveal(Circle(c, 2), 2 * Math.PI * c.Radius * scale);
        }
        foreach (var a in g.Arcs ?? [])                  // 圆弧：WPF 弧线（引擎起止角度，逆时针）
        {
            // Angles are in radians; the endpoints are computed in engine coordinates and mapped
            // through P, whose Y flip turns the counter-clockwise sweep clockwise on the canvas.
            var start = new CadPoint(a.Center.X + a.Radius * Math.Cos(a.StartAngle), a.Center.Y + a.Radius * Math.Sin(a.StartAngle));
            var end = new CadPoint(a.Center.X + a.Radius * Math.Cos(a.EndAngle), a.Center.Y + a.Radius * Math.Sin(a.EndAngle));
            var figure = new PathFigure { StartPoint = P(start) };
            // The large-arc flag is set when the sweep exceeds π, so WPF picks the longer of the
            // two candidate arcs.
            figure.Segments.Add(new System.Windows.Media.ArcSegment(
                P(end), new System.Windows.Size(a.Radius * scale, a.Radius * scale), 0,
                a.EndAngle - a.StartAngle > Math.PI, System.Windows.Media.SweepDirection.Clockwise, true));
            var path = new Path
            {
                Data = new PathGeometry([figure]),
                Stroke = a.Thin ? accent : ink,
                StrokeThickness = a.Thin ? 1 : 2,
            };
            // Arc length in pixels is the scaled radius times the absolute sweep.
            Reveal(path, a.Radius * scale * Math.Abs(a.EndAngle - a.StartAngle));
        }
        foreach (var l in g.CenterLines ?? [])           // 中心线：点画线
        {
            // Dash units equal pixels at thickness 1: a 12 long dash, 3 gap, 2 short dash, 3 gap.
            Fade(Segment(l, accent, 1), [12, 3, 2, 3]);
        }
        foreach (var l in g.HiddenLines ?? [])           // 隐藏线：虚线
        {
            Fade(Segment(l, ink, 1), [5, 3]);
        }
        foreach (var c in g.HiddenCircles ?? [])
        {
            Fade(Circle(c, 1), [5, 3]);
        }
    }
}
