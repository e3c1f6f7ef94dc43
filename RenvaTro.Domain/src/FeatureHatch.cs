/*
 * Tests whether a point lies inside a hatch region made of closed loops whose edges are straight
 * lines or circular arcs given by a bulge value. For each loop it counts how many edges a ray
 * going right from the point crosses. A loop with an odd count flips the result, so a hole loop
 * inside an outer loop cancels it out.
 */
namespace RenvaTro.Domain;

/// <summary>由带凸度的多边形环组成的剖面线区域，按偶则法填充。</summary>
public sealed record FeatureHatch(CadPoint[][] Loops, double[][] Bulges, string Layer, double Angle)
{
    /// <summary>按偶则法判定某点是否落在剖面线区域内。</summary>
    public bool Contains(CadPoint point)
    {
        bool inside = false;
        for (int L = 0; L < Loops.Length; L++)
        {
            CadPoint[] loop = Loops[L];
            int crossings = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                CadPoint a = loop[i], b = loop[(i + 1) % loop.Length];
                // Bulges[L] needs one entry per vertex of Loops[L]; entry i bends the edge from
                // vertex i to vertex i+1, and the last edge wraps back to vertex 0.
                double bulge = Bulges[L][i];
                if (Math.Abs(bulge) < 1e-10)
                {
                    // The half-open comparison on Y counts a ray through a shared vertex once, not
                    // twice, and skips horizontal edges, so there is no division by zero.
                    if ((a.Y > point.Y) != (b.Y > point.Y) &&
                        point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    {
                        crossings++;
                    }
                    continue;
                }
                double dx = b.X - a.X, dy = b.Y - a.Y, chord = Math.Sqrt(dx * dx + dy * dy);
                if (chord < 1e-10) { continue; }
                // The centre sits on the chord's perpendicular, offset from the midpoint by
                // chord·(1−b²)/(4b). For bulge 1 (a half circle) the offset is zero, so the centre
                // is the midpoint and the radius is chord/2.
                double cx = (a.X + b.X) / 2 - dy * (1 - bulge * bulge) / (4 * bulge);
                double cy = (a.Y + b.Y) / 2 + dx * (1 - bulge * bulge) / (4 * bulge);
                double radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
                double dyv = point.Y - cy;
                // If the horizontal line through the point misses or only touches the circle, this
                // arc adds no crossing.
                if (Math.Abs(dyv) >= radius - 1e-10) { continue; }
                double startAngle = Math.Atan2(a.Y - cy, a.X - cx);
                double sweep = 4 * Math.Atan(bulge);
                foreach (double root in new[] { cx - Math.Sqrt(radius * radius - dyv * dyv), cx + Math.Sqrt(radius * radius - dyv * dyv) })
                {
                    if (root <= point.X) { continue; }
                    double along = Math.Atan2(point.Y - cy, root - cx);
                    // The angle travelled from the arc start toward the root, measured in the
                    // sweep's direction and brought into [0, 2π), must be less than the sweep for
                    // the root to lie on the arc.
                    double travel = (sweep > 0 ? along - startAngle : startAngle - along) % (2 * Math.PI);
                    if (travel < 0) { travel += 2 * Math.PI; }
                    if (travel < Math.Abs(sweep) - 1e-10) { crossings++; }
                }
            }
            if (crossings % 2 == 1) { inside = !inside; }
        }
        return inside;
    }
}
