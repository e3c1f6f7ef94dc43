/*
 * Turns a selection of drawing objects into dimension specs plus a skip report, and any invalid
 * item aborts the whole batch with ArgumentException. Prepare first checks the arguments, the
 * handles and every circle or arc, then either builds one angle spec from exactly two lines or
 * walks the sources and dispatches on their type and the requested kind. The shared specs and
 * skipped lists are filled in order. Circles bound for diameter dimensions are collected and
 * grouped by radius only after the walk, and IsUniform flags groups whose centers are evenly
 * spaced.
 */
namespace RenvaTro.Domain;

public static class SelectedDimensionPlanner
{
    private const double Epsilon = 1e-8;
    private static double Length(CadPoint a, CadPoint b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
/// <summary>
/// The tolerance is relative to the larger magnitude but never below 1e-8 absolute; e.g. 1000 and
/// 1000.000005 differ by 5e-6, within 1e-5, so they are near.
/// </summary>
private static bool Near(double a, double b) => Math.Abs(a - b) <= Epsilon * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    public static DimensionLayout Prepare(IReadOnlyList<DimensionSource> sources, SelectedDimensionArguments args)
    {
        var validation = SelectedDimensionTool.Validate(args);
        if (!validation.Valid) throw new ArgumentException(validation.Message);
        // Handles are compared case-insensitively, so "A1" and "a1" count as duplicates.
        if (sources.Count == 0 || sources.Count > 256 || sources.Any(s => s is null || !ExtendedDrawingTools.ValidHandle(s.Handle)) || sources.Select(s => s.Handle).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sources.Count) throw new ArgumentException("请选择1至256个不重复对象。");
        foreach (var item in sources)
        {
            // Sources that are not circles or arcs are checked against a fixed unit circle at the
            // origin, so in effect only circles and arcs can fail this loop; the doubled radius
            // must also stay finite for diameters.
            var pg = item is DimensionCircle c ? (c.Center, c.Radius) : item is DimensionArc a ? (a.Center, a.Radius) : (new CadPoint(0, 0), 1.0);
            if (!DrawCircleTool.Validate(new DrawCircleArguments(pg.Item1, pg.Item2, null, null)).Valid || pg.Item2 <= 1e-6 || !double.IsFinite(pg.Item2 * 2) || (item is DimensionArc ad && !double.IsFinite(ad.MidAngle))) throw new ArgumentException("圆径几何无效，整组未执行。");
        }

        var specs = new List<DimensionSpec>();
        var skipped = new List<DimensionSkip>();
        // An angle request returns early with no skips and ignores every per-type rule below.
        if (args.Type == "angle")
        {
            if (sources.Count != 2 || sources[0] is not DimensionLine a || sources[1] is not DimensionLine b) throw new ArgumentException("角度标注须恰好选择两条直线。");
            specs.Add(Angle(a, b, args.Scale));
            return new DimensionLayout(specs.ToArray(), Array.Empty<DimensionSkip>());
        }

        var circles = new List<DimensionCircle>();
        // Sorting by handle makes the output order independent of selection order.
        foreach (var source in sources.OrderBy(item => item.Handle, StringComparer.OrdinalIgnoreCase))
        {
            switch (source)
            {
                case DimensionLine line when args.Type is "auto" or "linear":
                    Linear(line.Handle, line.Start, line.End, null);
                    break;
                case DimensionPolyline poly when args.Type is "auto" or "linear":
                    // Malformed polyline data rejects the whole batch rather than skipping one
                    // object; ArcSegments is optional but must line up with the vertices when
                    // present.
                    if (poly.Points.Length < 2 || poly.Bulges.Length != poly.Points.Length || (poly.ArcSegments is not null && poly.ArcSegments.Length != poly.Points.Length) || poly.Points.Any(p => !p.IsFinite) || poly.Bulges.Any(b => !double.IsFinite(b))) throw new ArgumentException("多段线数据无效。");
                {
                    var pts=poly.Points;
                    // A closed straight rectangle gets only its first two sides dimensioned
                    // instead of all four.
                    if (Rectangle(poly))
                    {
                        // The cross product's sign gives the winding; when it is positive the
                        // placement point is mirrored through the edge midpoint, e.g. edge
                        // (0,0)-(10,0) with placement (5,y) becomes (5,-y).
                        var cross = (pts[1].X-pts[0].X)*(pts[2].Y-pts[1].Y)-(pts[1].Y-pts[0].Y)*(pts[2].X-pts[1].X);
                        for (var i = 0; i < 2; i++)
                        {
                            var first = pts[i]; var second = pts[i + 1];
                            var outward = DimensionTools.Placement(new LinearDimensionArguments(first, second,null,"aligned",args.Scale,3.5));
                            var point = cross > 0 ? new CadPoint(first.X + second.X - outward.X, first.Y + second.Y - outward.Y) : outward;
                            Linear(poly.Handle, first, second, point);
                        }
                        // Leaving the switch here skips the per-segment block below.
                        break;
                    }
                }
                {
                    // Closed polylines add the segment from the last vertex back to the first
                    // through the modulo index.
                    var depth = poly.Closed ? poly.Points.Length : poly.Points.Length - 1;
                    for (var i = 0; i < depth; i++)
                        if (poly.Bulges[i] != 0)
                        {
                            // Bulged segments become radius specs only in auto mode and with
                            // native arc data; a linear request always skips them.
                            if (args.Type=="auto" && poly.ArcSegments?[i] is { } arc) specs.Add(new RadialDimensionSpec(arc.Center,arc.Radius,arc.MidAngle,false,1,false));
                            else skipped.Add(new(poly.Handle, $"第{i+1}段为弧段，本次线性请求或缺少原生弧数据，已跳过。"));
                        }
                        else Linear(poly.Handle, poly.Points[i], poly.Points[(i + 1) % poly.Points.Length], null);
                }
                    break;
                case DimensionCircle circle when args.Type is "auto" or "diameter":
                    circles.Add(circle); break;
                // Radius circles are dimensioned one by one at 45 degrees and are never grouped.
                case DimensionCircle circle when args.Type == "radius":
                    specs.Add(new RadialDimensionSpec(circle.Center, circle.Radius, Math.PI / 4, false, 1, false)); break;
                case DimensionArc arc when args.Type is "auto" or "radius" or "diameter":
                    specs.Add(new RadialDimensionSpec(arc.Center, arc.Radius, arc.MidAngle, args.Type == "diameter", 1, false)); break;
                default:
                    // This branch catches circles and arcs under linear, lines and polylines under
                    // radius or diameter, and unsupported objects with their own reason.
                    if (args.Type == "linear" && (source is DimensionCircle or DimensionArc)) skipped.Add(new(source.Handle,"线性请求跳过圆/圆弧，未改成半径或直径。"));
                    else skipped.Add(new(source.Handle,source is DimensionUnsupported unsupported ? unsupported.Reason : "对象类型不适用于本次标注类型。"));
                    break;
            }
            // Checking after each source stops a large selection early.
            if (specs.Count + skipped.Count > 512) throw new ArgumentException("尺寸及跳过报告数量超过512，整组未执行。");
        }
        while (circles.Count > 0)
        {
            // Each group is every remaining circle within 1e-6 of the first one's radius, so
            // grouping is not transitive: radii 5, 5.0000005 and 5.0000012 give two groups.
            var first=circles[0];var same=circles.Where(c=>Math.Abs(c.Radius-first.Radius)<=1e-6).ToArray();
            foreach(var item in same)circles.Remove(item);
            specs.Add(new RadialDimensionSpec(first.Center,first.Radius,Math.PI/4,true,same.Length,IsUniform(same.Select(c=>c.Center).ToArray())));
        }
        if (specs.Count + skipped.Count > 512) throw new ArgumentException("尺寸及跳过报告数量超过512，整组未执行。");
        // This pass also covers radial specs built from polyline arc segments, whose data the
        // first loop never checked.
        foreach(var r in specs.OfType<RadialDimensionSpec>()) if(!r.Center.IsFinite||!double.IsFinite(r.Radius)||r.Radius<=1e-6||!double.IsFinite(r.Angle)||!DrawCircleTool.Validate(new DrawCircleArguments(r.Center,r.Radius,null,null)).Valid||!double.IsFinite(r.Radius*2))throw new ArgumentException("圆径几何超出数值范围。");
        return new DimensionLayout(specs.ToArray(), skipped.ToArray());
        // Every linear dimension is aligned and uses the caller's scale and text height, and the
        // error is prefixed with the handle.
        void Linear(string handle, CadPoint a, CadPoint b, CadPoint? point)
        {
            var request = new LinearDimensionArguments(a, b, point, "aligned", args.Scale, args.TextHeight);
            var result = DimensionTools.Validate(request);
            if (!result.Valid) throw new ArgumentException(handle + "：" + result.Message);
            specs.Add(new LinearDimensionSpec(request));
        }
    }
    /// <summary>
    /// Requires a closed, straight, four-vertex polyline whose consecutive edges are non-degenerate
    /// and perpendicular, using a dot product scaled by the edge lengths.
    /// </summary>
    private static bool Rectangle(DimensionPolyline poly){
        if(!poly.Closed||poly.Points.Length!=4||poly.Bulges.Any(b=>b!=0))return false;
        var p=poly.Points;for(var i=0;i<4;i++){var a=p[i];var b=p[(i+1)%4];var c=p[(i+2)%4];var ab=Length(a,b);var bc=Length(b,c);
            if(!double.IsFinite(ab*bc)||ab<=1e-6||bc<=1e-6||Math.Abs((b.X-a.X)*(c.X-b.X)+(b.Y-a.Y)*(c.Y-b.Y))>Epsilon*ab*bc)return false;}
        return true;
}
    /// <summary>
    /// Intersects the infinite lines through both segments and places the text 7*scale along their
    /// bisector; e.g. u=(1,0) and v=(0,1) meeting at the origin give a location near (4.95*scale,
    /// 4.95*scale).
    /// </summary>
    private static AngularDimensionSpec Angle(DimensionLine a,DimensionLine b,double scale){
        // The fixed scale 1 and height 3.5 only serve to validate each segment.
        if(!DimensionTools.Validate(new LinearDimensionArguments(a.Start,a.End,null,"aligned",1,3.5)).Valid||!DimensionTools.Validate(new LinearDimensionArguments(b.Start,b.End,null,"aligned",1,3.5)).Valid)throw new ArgumentException("角度参考线无效。");
        var len1=Length(a.Start,a.End);var len2=Length(b.Start,b.End);var ux=(a.End.X-a.Start.X)/len1;var uy=(a.End.Y-a.Start.Y)/len1;var vx=(b.End.X-b.Start.X)/len2;var vy=(b.End.Y-b.Start.Y)/len2;
        // denom is the sine of the angle between the unit directions, so a value near zero means
        // parallel lines.
        var denom=ux*vy-uy*vx;if(Math.Abs(denom)<Epsilon)throw new ArgumentException("平行或近似平行直线不能标角度。");
        var t=((b.Start.X-a.Start.X)*vy-(b.Start.Y-a.Start.Y)*vx)/denom;var point=new CadPoint(a.Start.X+t*ux,a.Start.Y+t*uy);
        // Flipping b when the dot product is negative keeps the bisector inside the acute angle
        // and keeps length at least √2.
        if(ux*vx+uy*vy<0){vx=-vx;vy=-vy;}
        var length=Math.Sqrt((ux+vx)*(ux+vx)+(uy+vy)*(uy+vy));var offset=7*scale;
        var location=new CadPoint(point.X+(ux+vx)/length*offset,point.Y+(uy+vy)/length*offset);
        if(!location.IsFinite)throw new ArgumentException("角度交点超出数值范围。");
        return new AngularDimensionSpec(a,b,location);
    }
    /// <summary>
    /// Tries a collinear pattern along the first two points, otherwise a ring around the centroid;
    /// fewer than three points never count as uniform.
    /// </summary>
    public static bool IsUniform(CadPoint[] points)
    {
        if (points.Length < 3 || points.Any(p => !p.IsFinite)) return false;
        var a = points[0]; var b = points[1]; var distance = Length(a, b);
        if (!double.IsFinite(distance) || distance <= 1e-6) return false;
        var ux = (b.X - a.X) / distance; var uy = (b.Y - a.Y) / distance;
        if (points.All(p => Math.Abs((p.X - a.X) * uy - (p.Y - a.Y) * ux) <= Epsilon * Math.Max(1, distance)))
        {
            var positions = points.Select(p => (p.X - a.X) * ux + (p.Y - a.Y) * uy).Order().ToArray();
            var step = positions[1] - positions[0];
            // The minimum step rejects duplicate centers; (0,0), (2,0), (4,0) give positions 0, 2,
            // 4 and pass.
            return step > 1e-6 && Enumerable.Range(1, positions.Length - 1).All(i => Near(positions[i] - positions[i - 1], step));
        }
        // The centroid is the ring's center only for evenly spread points, so uneven sets fail the
        // radius or gap test.
        var center = new CadPoint(points.Average(p => p.X), points.Average(p => p.Y)); var radius = Length(center, a);
        if (!double.IsFinite(radius) || radius <= 1e-6 || points.Any(p => !Near(Length(center, p), radius))) return false;
        var angles = points.Select(p => Math.Atan2(p.Y - center.Y, p.X - center.X)).Order().ToArray();
        var gap = Math.Tau / points.Length;
        // The last gap wraps from the largest angle back to the smallest plus 2π.
        return Enumerable.Range(0, angles.Length).All(i => Near(i == angles.Length - 1 ? angles[0] + Math.Tau - angles[i] : angles[i + 1] - angles[i], gap));
    }

}
