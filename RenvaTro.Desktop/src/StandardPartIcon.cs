/*
 * Draws a 40-unit-square WPF icon for one standard-part family id, chosen once per render and
 * stroked with a single rounded pen taken from the Ink brush. Hex nut families are drawn from
 * their domain end-view geometry, scaled and centred to fit the element. Other families are
 * matched by exact id, by membership in a built-in family list, or by the type or Kind of the
 * family's first part. Every sketch except the nut uses fixed coordinates inside 0–40, which
 * matches the Width and Height set in the constructor. Any family that matches nothing gets a
 * generic outline.
 */
using System.Windows;
using System.Windows.Media;
using RenvaTro.Domain;

namespace RenvaTro.Desktop;

internal sealed class StandardPartIcon : FrameworkElement
{
    /// <summary>
    /// Registered with AffectsRender, so any change of brush makes WPF call OnRender again. Gray is
    /// the value until the resource reference resolves, or if it never does.
    /// </summary>
    private static readonly DependencyProperty InkProperty = DependencyProperty.Register(
        "Ink", typeof(Brush), typeof(StandardPartIcon),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Read only in OnRender and DrawNutEndView, where it selects which sketch to draw.
    /// </summary>
    private readonly string _familyId;

    internal StandardPartIcon(string familyId)
    {
        _familyId = familyId;
        Width = 40;
        Height = 40;
        VerticalAlignment = VerticalAlignment.Center;
        // A dynamic resource reference, so a theme that replaces AppForegroundBrush re-inks the
        // icon through AffectsRender.
        SetResourceReference(InkProperty, "AppForegroundBrush");
    }

    private static void Line(DrawingContext dc, Pen pen, double x1, double y1, double x2, double y2) =>
        dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));

    private static void Circle(DrawingContext dc, Pen pen, double x, double y, double radius) =>
        dc.DrawEllipse(null, pen, new Point(x, y), radius, radius);

    /// <summary>
    /// Always centred on (20,20), the middle of the 40-unit box.
    /// </summary>
    private static void Ring(DrawingContext dc, Pen pen, double outer, double inner)
    {
        Circle(dc, pen, 20, 20, outer);
        Circle(dc, pen, 20, 20, inner);
    }

    /// <summary>
    /// Angle is in radians from +x. WPF's y axis points down, so growing angles turn clockwise on
    /// screen: Polar(20,20,14,π/2) gives (20,34), below the centre.
    /// </summary>
    private static Point Polar(double x, double y, double radius, double angle) =>
        new(x + radius * Math.Cos(angle), y + radius * Math.Sin(angle));

    /// <summary>
    /// Lists of 0 or 1 points draw nothing. The closing edge is added only when there are at least
    /// three points.
    /// </summary>
    private static void Polyline(DrawingContext dc, Pen pen, IReadOnlyList<Point> points, bool closed = false)
    {
        for (var index = 1; index < points.Count; index++)
            dc.DrawLine(pen, points[index - 1], points[index]);
        if (closed && points.Count > 2)
            dc.DrawLine(pen, points[^1], points[0]);
    }

    private static void Arc(DrawingContext dc, Pen pen, double x, double y, double radius, double startRadians, double endRadians, Func<Point, Point>? map = null)
    {
        // At least 18 segments, otherwise about one per 1.5 units of arc length. Radius 14 over
        // 0.4π is about 17.6 long, which gives 12 segments, so 18 are used. The spring washer's
        // radius-13 arc of about 5.72 rad gives 50.
        var steps = Math.Max(18, (int)Math.Ceiling(Math.Abs(endRadians - startRadians) * radius / 1.5));
        var points = Enumerable.Range(0, steps + 1)
            .Select(index =>
            {
                var angle = startRadians + (endRadians - startRadians) * index / steps;
                var point = Polar(x, y, radius, angle);
                // Points are sampled in the caller's space, and map converts each one afterwards,
                // which lets DrawNutEndView sample in CAD units.
                return map?.Invoke(point) ?? point;
            })
            .ToArray();
        Polyline(dc, pen, points);
    }

    /// <summary>
    /// Vertices are evenly spaced from startAngle. For six sides, π/6 puts vertices at top and
    /// bottom, while 0 gives flat top and bottom edges.
    /// </summary>
    private static void Polygon(DrawingContext dc, Pen pen, double x, double y, double radius, int sides, double startAngle)
    {
        var points = Enumerable.Range(0, sides)
            .Select(index => Polar(x, y, radius, startAngle + index * (2 * Math.PI) / sides))
            .ToArray();
        Polyline(dc, pen, points, closed: true);
    }

    private void DrawNutEndView(DrawingContext dc, Pen pen)
    {
        // Single throws unless exactly one family has this id. First throws unless the family
        // holds at least one BuiltInHexNutPart.
        var family = BuiltInHexNuts.Families.Single(family => family.Id == _familyId);
        var standardPart = family.Parts.OfType<BuiltInHexNutPart>().First();
        var geometry = BuiltInHexNuts.EndViewGeometry(standardPart);
        // Gathers points for a bounding box: line endpoints, two opposite corners of each circle's
        // square, and 25 samples (24 intervals) along each arc. Null Arcs count as empty. The box
        // must contain at least one point, or Min throws.
        var points = geometry.Lines.SelectMany(line => new[] { line.Start, line.End })
            .Concat(geometry.Circles.SelectMany(circle => new[]
            {
                new CadPoint(circle.Center.X - circle.Radius, circle.Center.Y - circle.Radius),
                new CadPoint(circle.Center.X + circle.Radius, circle.Center.Y + circle.Radius)
            }))
            .Concat((geometry.Arcs ?? []).SelectMany(arc => Enumerable.Range(0, 25)
                .Select(index =>
                {
                    var angle = arc.StartAngle + (arc.EndAngle - arc.StartAngle) * index / 24;
                    return new CadPoint(arc.Center.X + arc.Radius * Math.Cos(angle), arc.Center.Y + arc.Radius * Math.Sin(angle));
                })))
            .ToArray();
        var minX = points.Min(point => point.X);
        var maxX = points.Max(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxY = points.Max(point => point.Y);
        // Fits the larger extent into the box less a 2-unit margin on each side. The 1e-9 floor
        // avoids dividing by zero for a flat extent. For a 20 × 17.32 view in 40 × 40, the width
        // gives 36/20 = 1.8 and the height about 2.08, so 1.8 is used.
        var scale = Math.Min((ActualWidth - 4) / Math.Max(1e-9, maxX - minX), (ActualHeight - 4) / Math.Max(1e-9, maxY - minY));
        // Centres the scaled drawing. With the numbers above, offsetX = (40 − 36)/2 = 2 and
        // offsetY ≈ (40 − 31.18)/2 ≈ 4.41.
        var offsetX = (ActualWidth - (maxX - minX) * scale) / 2;
        var offsetY = (ActualHeight - (maxY - minY) * scale) / 2;
        // CAD y grows upward and screen y grows downward, so y is measured down from maxY.
        Point Map(CadPoint point) => new(
            offsetX + (point.X - minX) * scale,
            offsetY + (maxY - point.Y) * scale);

        foreach (var line in geometry.Lines)
            dc.DrawLine(pen, Map(line.Start), Map(line.End));
        foreach (var circle in geometry.Circles)
            dc.DrawEllipse(null, pen, Map(circle.Center), circle.Radius * scale, circle.Radius * scale);
        foreach (var arc in geometry.Arcs ?? [])
        {
            // Arcs get a lighter stroke: 1.45 × 0.65 ≈ 0.94, never below 0.75.
            var arcPen = new Pen(pen.Brush, Math.Max(0.75, pen.Thickness * 0.65));
            // Sampling in CAD space before flipping keeps the arc's sweep direction as in the
            // model. Step count here depends on the radius in CAD units, not on screen size.
            Arc(dc, arcPen, arc.Center.X, arc.Center.Y, arc.Radius, arc.StartAngle, arc.EndAngle, point => Map(new CadPoint(point.X, point.Y)));
        }
    }

    /// <summary>
    /// Side view with the head outline at the left, a shank from x 13 to 29, and an end-view
    /// hexagon at the right.
    /// </summary>
    private static void DrawHexBolt(DrawingContext dc, Pen pen)
    {
        Polyline(dc, pen, [new(3, 14), new(5, 11), new(11, 11), new(13, 14), new(13, 26), new(11, 29), new(5, 29), new(3, 26)], true);
        Line(dc, pen, 13, 16, 29, 16);
        Line(dc, pen, 13, 24, 29, 24);
        Line(dc, pen, 29, 16, 29, 24);
        // Thread hatches at x = 20, 23 and 26, each slanting 2 units back from top to bottom.
        for (var x = 20; x <= 28; x += 3) Line(dc, pen, x, 16, x - 2, 24);
        Polygon(dc, pen, 34, 20, 5.5, 6, Math.PI / 6);
    }

    private static void DrawSocketHeadScrew(DrawingContext dc, Pen pen)
    {
        Polyline(dc, pen, [new(3, 13), new(5, 11), new(10, 11), new(12, 13), new(12, 27), new(10, 29), new(5, 29), new(3, 27)], true);
        Line(dc, pen, 12, 16, 28, 16);
        Line(dc, pen, 12, 24, 28, 24);
        Line(dc, pen, 28, 16, 28, 24);
        for (var x = 20; x <= 27; x += 3) Line(dc, pen, x, 16, x - 2, 24);
        Circle(dc, pen, 34, 20, 5);
        // The hexagon inside the circle is the socket, with flat top and bottom edges.
        Polygon(dc, pen, 34, 20, 2.6, 6, 0);
    }

    private static void DrawMachineScrew(DrawingContext dc, Pen pen, bool pan, bool slot)
    {
        // A pan head is a blunt-cornered block. Otherwise the head tapers from the full 11–29
        // height at x 4–6 to the shank's 16–24 at x 12.
        if (pan)
            Polyline(dc, pen, [new(12, 11), new(6, 11), new(4, 14), new(4, 26), new(6, 29), new(12, 29)], true);
        else
            Polyline(dc, pen, [new(4, 11), new(6, 11), new(12, 16), new(12, 24), new(6, 29), new(4, 29)], true);
        Line(dc, pen, 12, 16, 28, 16);
        Line(dc, pen, 12, 24, 28, 24);
        Line(dc, pen, 28, 16, 28, 24);
        for (var x = 20; x <= 27; x += 3) Line(dc, pen, x, 16, x - 2, 24);
        Circle(dc, pen, 34, 20, 5);
        // A slot is two parallel diagonal strokes across the end circle; any other drive draws a
        // cross.
        if (slot)
        {
            Line(dc, pen, 30.9, 22.1, 36.1, 16.9);
            Line(dc, pen, 31.9, 23.1, 37.1, 17.9);
        }
        else
        {
            Line(dc, pen, 31, 20, 37, 20);
            Line(dc, pen, 34, 17, 34, 23);
        }
    }

    private static void DrawRoundNut(DrawingContext dc, Pen pen)
    {
        // Four arcs leave gaps of 0.1π centred on 0, π/2, π and 3π/2 (1.95π to 0.16 spans angle
        // 0). The radial slots below sit in these gaps.
        Arc(dc, pen, 20, 20, 14, 0.16, Math.PI * 0.45);
        Arc(dc, pen, 20, 20, 14, Math.PI * 0.55, Math.PI * 0.95);
        Arc(dc, pen, 20, 20, 14, Math.PI * 1.05, Math.PI * 1.45);
        Arc(dc, pen, 20, 20, 14, Math.PI * 1.55, Math.PI * 1.95);
        for (double angle = 0; angle < Math.PI * 2; angle += Math.PI / 2)
        {
            // Each slot is an open outline 0.12 rad wide, running from radius 8.5 out to the outer
            // ring.
            var a = Polar(20, 20, 8.5, angle - 0.06);
            var b = Polar(20, 20, 14, angle - 0.06);
            var c = Polar(20, 20, 14, angle + 0.06);
            var d = Polar(20, 20, 8.5, angle + 0.06);
            Polyline(dc, pen, [a, b, c, d]);
        }
        Circle(dc, pen, 20, 20, 7);
        // A lighter, partial inner arc from 0.1 to 1.6π rad.
        Arc(dc, new Pen(pen.Brush, Math.Max(0.75, pen.Thickness * 0.65)), 20, 20, 8.5, 0.1, Math.PI * 1.6);
    }

    private static void DrawWasher(DrawingContext dc, Pen pen) => Ring(dc, pen, 14, 6);

    private static void DrawSpringWasher(DrawingContext dc, Pen pen)
    {
        // Split ring centred slightly left of 20, with its opening around angle 0. The two strokes
        // below mark the split.
        Arc(dc, pen, 19.5, 20, 13, 0.28, Math.PI * 1.91);
        Arc(dc, pen, 19.5, 20, 7, 0.28, Math.PI * 1.91);
        Line(dc, pen, 30.1, 15.4, 33, 13.7);
        Line(dc, pen, 26.1, 19.3, 29.1, 17.6);
    }

    private static void DrawTabWasher(DrawingContext dc, Pen pen)
    {
        Ring(dc, pen, 13, 6);
        // Tab rising above the ring between x 18 and 22, up to y = 3.
        Line(dc, pen, 18, 8, 18, 3);
        Line(dc, pen, 22, 8, 22, 3);
        Line(dc, pen, 18, 3, 22, 3);
    }

    private static void DrawRetainingRing(DrawingContext dc, Pen pen)
    {
        // Open ring between radii 10 and 14 with its gap around angle 0. The small circles and
        // strokes sit on either side of that gap.
        Arc(dc, pen, 20, 20, 14, 0.32, Math.PI * 1.9);
        Arc(dc, pen, 20, 20, 10, 0.32, Math.PI * 1.9);
        Circle(dc, pen, 29.2, 15.3, 1.6);
        Circle(dc, pen, 29.2, 24.7, 1.6);
        Line(dc, pen, 27.7, 13.7, 24.8, 11.7);
        Line(dc, pen, 27.7, 26.3, 24.8, 28.3);
    }

    private static void DrawCotterPin(DrawingContext dc, Pen pen)
    {
        Line(dc, pen, 15, 12, 15, 34);
        Line(dc, pen, 25, 12, 25, 34);
        // From π to 2π the sine is negative, so with y pointing down the half-circle eye bulges
        // upward from y = 11 to y = 6.
        Arc(dc, pen, 20, 11, 5, Math.PI, Math.PI * 2);
        Line(dc, pen, 15, 34, 12, 37);
        Line(dc, pen, 25, 34, 28, 37);
        // Short strokes at mid-length, followed by splayed leg ends at y = 34.
        Line(dc, pen, 15, 23, 11, 26);
        Line(dc, pen, 25, 23, 29, 26);
    }

    private static void DrawSetScrew(DrawingContext dc, Pen pen)
    {
        Line(dc, pen, 3, 16, 27, 16);
        Line(dc, pen, 3, 24, 27, 24);
        Line(dc, pen, 3, 16, 3, 24);
        Line(dc, pen, 27, 16, 27, 24);
        // Hatches at x = 9, 13, 17, 21 and 25 run along a headless body. The end view shows a
        // single slot line.
        for (var x = 9; x <= 25; x += 4) Line(dc, pen, x, 16, x - 2, 24);
        Circle(dc, pen, 34, 20, 5);
        Line(dc, pen, 31, 20, 37, 20);
    }

    private static void DrawStud(DrawingContext dc, Pen pen)
    {
        Line(dc, pen, 3, 16, 37, 16);
        Line(dc, pen, 3, 24, 37, 24);
        Line(dc, pen, 3, 16, 3, 24);
        Line(dc, pen, 37, 16, 37, 24);
        Line(dc, pen, 12, 16, 12, 24);
        Line(dc, pen, 28, 16, 28, 24);
        // Both ends are threaded (hatches at 4, 7, 10 and 29, 32, 35), with a plain middle between
        // x = 12 and 28.
        for (var x = 4; x <= 11; x += 3) Line(dc, pen, x, 16, x - 2, 24);
        for (var x = 29; x <= 36; x += 3) Line(dc, pen, x, 16, x - 2, 24);
    }

    private static void DrawStraightPin(DrawingContext dc, Pen pen, bool taper)
    {
        // The taper narrows from 12 units tall at the left to 6 at the right. The straight pin is
        // a constant 10 tall.
        if (taper)
            Polyline(dc, pen, [new(3, 14), new(27, 17), new(27, 23), new(3, 26)], true);
        else
            Polyline(dc, pen, [new(3, 15), new(27, 15), new(27, 25), new(3, 25)], true);
        Circle(dc, pen, 34, 20, 4.5);
    }

    private static void DrawSlottedSpringPin(DrawingContext dc, Pen pen)
    {
        Arc(dc, pen, 20, 20, 14, 0.25, Math.PI * 1.93);
        Arc(dc, pen, 20, 20, 8, 0.25, Math.PI * 1.93);
        // With y down, −0.25 rad lands above the centre line, hence the "top" names. These radial
        // lines mark the wall ends at the slot.
        var topA = Polar(20, 20, 14, -0.25);
        var topB = Polar(20, 20, 8, -0.25);
        var bottomA = Polar(20, 20, 14, 0.25);
        var bottomB = Polar(20, 20, 8, 0.25);
        Line(dc, pen, topA.X, topA.Y, topB.X, topB.Y);
        Line(dc, pen, bottomA.X, bottomA.Y, bottomB.X, bottomB.Y);
    }

    private static void DrawParallelKey(DrawingContext dc, Pen pen)
    {
        // Chamfered top view of the key, with a thin side view beneath it from y 29 to 34.
        Polyline(dc, pen, [new(6, 7), new(29, 7), new(32, 10), new(32, 20), new(29, 23), new(6, 23), new(3, 20), new(3, 10)], true);
        Polyline(dc, pen, [new(3, 29), new(32, 29), new(32, 34), new(3, 34)], true);
    }

    private static void DrawBearing(DrawingContext dc, Pen pen)
    {
        Circle(dc, pen, 20, 20, 15);
        Circle(dc, pen, 20, 20, 6.5);
        for (var index = 0; index < 8; index++)
        {
            // Eight balls spaced every 45° on a pitch circle of radius 10.5, between the 6.5 inner
            // ring and the 15 outer ring.
            var point = Polar(20, 20, 10.5, index * Math.PI / 4);
            Circle(dc, pen, point.X, point.Y, 1.6);
        }
    }

    private static void DrawFallback(DrawingContext dc, Pen pen)
    {
        Polyline(dc, pen, [new(7, 11), new(29, 11), new(33, 15), new(33, 29), new(29, 33), new(7, 33), new(3, 29), new(3, 15)], true);
        Line(dc, pen, 10, 16, 26, 16);
        Line(dc, pen, 10, 20, 26, 20);
        Line(dc, pen, 10, 24, 26, 24);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Built fresh on every render from the current Ink. Each segment is a separate DrawLine,
        // so the round caps are what make polyline corners look joined.
        var pen = new Pen((Brush)GetValue(InkProperty), 1.45) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // Checks run in order and the first match returns. Ids compare as exact, case-sensitive
        // strings.
        if (BuiltInHexNuts.Families.Any(family => family.Id == _familyId))
        {
            DrawNutEndView(dc, pen);
            return;
        }
        if (_familyId == "round-nut-gb812")
        {
            DrawRoundNut(dc, pen);
            return;
        }
        if (BuiltInPlainWashers.Families.Any(family => family.Id == _familyId))
        {
            DrawWasher(dc, pen);
            return;
        }
        if (_familyId == "oring-gb3452-1-g")
        {
            Ring(dc, pen, 14, 7);
            return;
        }
        if (_familyId == "taper-pin-gb117")
        {
            DrawStraightPin(dc, pen, taper: true);
            return;
        }
        if (_familyId == "cylindrical-pin-gb119-1")
        {
            DrawStraightPin(dc, pen, taper: false);
            return;
        }
        if (_familyId == "spring-pin-gb879-1")
        {
            DrawSlottedSpringPin(dc, pen);
            return;
        }
        if (_familyId == "parallel-key-gb1096")
        {
            DrawParallelKey(dc, pen);
            return;
        }
        if (_familyId == "deep-groove-bearing-gb276")
        {
            DrawBearing(dc, pen);
            return;
        }
        if (_familyId == "socket-head-cap-screw-gb70-1")
        {
            DrawSocketHeadScrew(dc, pen);
            return;
        }
        // Both conditions must hold: the id is a machine-screw family, and its first part is a
        // BuiltInMachineScrewPart, which supplies head and drive.
        if (BuiltInMachineScrews.Families.Any(family => family.Id == _familyId) &&
            BuiltInMachineScrews.Family(_familyId).Parts[0] is BuiltInMachineScrewPart machineScrew)
        {
            DrawMachineScrew(dc, pen, machineScrew.Head == MachineScrewHead.Pan, machineScrew.Drive == MachineScrewDrive.Slot);
            return;
        }
        // An unknown id yields null here through ?. and FirstOrDefault, so neither type test
        // matches and drawing falls through to the fallback.
        var standardPart = BuiltInStandardParts.FindFamily(_familyId)?.Parts.FirstOrDefault();
        if (standardPart is BuiltInHexBoltPart)
        {
            DrawHexBolt(dc, pen);
            return;
        }
        if (standardPart is BuiltInRemainingSourcePart remaining)
        {
            // Any Kind not listed leaves the switch and gets the fallback icon.
            switch (remaining.Kind)
            {
                case "set-screw": DrawSetScrew(dc, pen); return;
                case "cotter": DrawCotterPin(dc, pen); return;
                case "spring-washer": DrawSpringWasher(dc, pen); return;
                case "tab-washer": DrawTabWasher(dc, pen); return;
                case "retaining-ring": DrawRetainingRing(dc, pen); return;
                case "stud": DrawStud(dc, pen); return;
            }
        }
        DrawFallback(dc, pen);
    }
}
