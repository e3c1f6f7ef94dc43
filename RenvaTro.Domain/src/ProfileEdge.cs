/*
 * Models each outline edge as either a straight segment or a circular arc and validates a chain of
 * them. Check walks consecutive pairs for gaps and optional tangency, then tests every pair
 * through Intersections. Intersections builds candidate points for the line-line, line-arc and
 * arc-arc cases and keeps only those that Contains places on both edges. Angles are normalized
 * into [0, 2π) by Angle, and every tolerance scales from Epsilon.
 */
namespace RenvaTro.Domain;

/// <summary>
/// A null Center makes a segment from A to B, and Radius, Start and Sweep are then unused;
/// otherwise it is an arc whose positive Sweep runs counterclockwise and negative Sweep clockwise.
/// </summary>
internal sealed record ProfileEdge(
    CadPoint A,
    CadPoint B,
    CadPoint? Center = null,
    double Radius = 0,
    double Start = 0,
    double Sweep = 0)
{
    internal const double Epsilon = 1e-6;

    internal static double Distance(CadPoint a, CadPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    internal static double Cross(CadPoint a, CadPoint b) => a.X * b.Y - a.Y * b.X;
    internal static CadPoint Minus(CadPoint a, CadPoint b) => new(a.X - b.X, a.Y - b.Y);
    internal static double Dot(CadPoint a, CadPoint b) => a.X * b.X + a.Y * b.Y;

    internal static double Angle(double a)
    {
        // The % operator keeps the dividend's sign, so -π/2 stays -π/2 here and the next line
        // lifts it to 3π/2.
        a %= Math.PI * 2;
        return a < 0 ? a + Math.PI * 2 : a;
    }

    internal static ProfileEdge Arc(CadPoint center, double radius, double start, double sweep)
    {
        CadPoint P(double t) => new(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t));
        // Only Start is normalized, because the endpoints come out the same from the raw angles.
        return new(P(start), P(start + sweep), center, radius, Angle(start), sweep);
    }

    /// <summary>
    /// The reversed arc starts at the old end angle and negates Sweep, so it covers the same points
    /// backwards.
    /// </summary>
    internal ProfileEdge Reversed() => Center is not null
        ? new(B, A, Center, Radius, Angle(Start + Sweep), -Sweep)
        : new(B, A);

    internal bool Contains(CadPoint p)
    {
        if (Center is { } c)
        {
            // Dividing Epsilon by Radius turns the length tolerance into an angle tolerance.
            if (Math.Abs(Distance(p, c) - Radius) > Epsilon) return false;
            if (Distance(p, A) <= Epsilon || Distance(p, B) <= Epsilon) return true;
            double a = Math.Atan2(p.Y - c.Y, p.X - c.X);
            if (Math.Abs(Sweep) >= Math.PI * 2 - Epsilon / Radius) return true;
            // Measures the angle from Start in the sweep direction: with Start 0, Sweep -π/2 and a
            // point at -π/4, Angle(π/4) = π/4 ≤ π/2, so the point is inside.
            return Angle(Sweep > 0 ? a - Start : Start - a) <= Math.Abs(Sweep) + Epsilon / Radius;
        }
        var d = Minus(B, A);
        var l = Distance(A, B);
        var v = Minus(p, A);
        // The cross product divided by l is the perpendicular distance; the two dot tests keep the
        // projection between A and B with Epsilon slack.
        return Math.Abs(Cross(d, v)) <= Epsilon * l &&
               Dot(v, d) >= -Epsilon * l &&
               Dot(Minus(p, B), d) <= Epsilon * l;
    }

    internal CadPoint Tangent(bool end)
    {
        if (Center is not null)
        {
            // (-sin a, cos a) is the counterclockwise tangent; multiplying by Sign(Sweep) points
            // it along the direction of travel.
            double a = Start + (end ? Sweep : 0);
            int direction = Math.Sign(Sweep);
            return new(-Math.Sin(a) * direction, Math.Cos(a) * direction);
        }
        var d = Minus(B, A); var l = Distance(A, B);
        return new(d.X / l, d.Y / l);
    }

    internal IEnumerable<CadPoint> Extrema()
    {
        yield return A;
        yield return B;
        if (Center is not { } c) yield break;
        // Adds the axis-aligned points at 0, π/2, π and 3π/2 that lie on the arc, so these
        // together with the endpoints bound it.
        for (int i = 0; i < 4; i++)
        {
            double angle = i * Math.PI / 2;
            var p = new CadPoint(c.X + Radius * Math.Cos(angle), c.Y + Radius * Math.Sin(angle));
            if (Contains(p)) yield return p;
        }
    }

    internal static (bool Overlap, CadPoint[] Points) Intersections(ProfileEdge a, ProfileEdge b)
    {
        var points = new List<CadPoint>();
        bool overlap = false;
        void Add(CadPoint p)
        {
            // Skips candidates within Epsilon of an earlier point so that touching endpoints are
            // not counted twice.
            if (a.Contains(p) && b.Contains(p) && !points.Any(q => Distance(p, q) <= Epsilon)) points.Add(p);
        }
        // Converts the shared angle span with any piece of b into arc length using a.Radius.
        bool Shares((double A, double B) x) => ArcAngles(b).Any(y => (Math.Min(x.B, y.B) - Math.Max(x.A, y.A)) * a.Radius > Epsilon);

        if (a.Center is null && b.Center is null)
        {
            var d = Minus(a.B, a.A); var e = Minus(b.B, b.A); var ao = Minus(b.A, a.A);
            var cross = Cross(d, e); var la = Distance(a.A, a.B); var lb = Distance(b.A, b.B);
            if (Math.Abs(cross) <= 1e-12 * la * lb)
            {
                if (Math.Abs(Cross(ao, d)) <= Epsilon * la)
                {
                    // These are b's endpoint parameters along a, where 0 is a.A and 1 is a.B; with
                    // t1 = 0.5, t2 = 2 and la = 10, the overlap is (1 - 0.5) * 10 = 5.
                    double t1 = Dot(ao, d) / (la * la);
                    double t2 = Dot(Minus(b.B, a.A), d) / (la * la);
                    overlap = (Math.Min(1.0, Math.Max(t1, t2)) - Math.Max(0.0, Math.Min(t1, t2))) * la > Epsilon;
                    Add(a.A); Add(a.B); Add(b.A); Add(b.B);
                }
            }
            else
            {
                // t locates the crossing of the infinite lines, and Add rejects it if it falls
                // outside either edge.
                double t = Cross(ao, e) / cross;
                Add(new(a.A.X + t * d.X, a.A.Y + t * d.Y));
            }
        }
        else if (a.Center is null || b.Center is null)
        {
            var line = a.Center is null ? a : b;
            var arc = a.Center is null ? b : a;
            var c = arc.Center!.Value;
            var d = Minus(line.B, line.A); var l = Distance(line.A, line.B);
            double ux = d.X / l, uy = d.Y / l;
            // Projects the center onto the line to get foot x; q is r² minus the squared distance,
            // and h is the half-chord.
            double w = (c.X - line.A.X) * ux + (c.Y - line.A.Y) * uy;
            var x = new CadPoint(line.A.X + w * ux, line.A.Y + w * uy);
            double q = arc.Radius * arc.Radius - Distance(x, c) * Distance(x, c);
            if (q >= -Epsilon * arc.Radius)
            {
                double h = Math.Sqrt(Math.Max(0, q));
                Add(new(x.X + h * ux, x.Y + h * uy));
                Add(new(x.X - h * ux, x.Y - h * uy));
            }
        }
        else
        {
            var ca = a.Center!.Value; var cb = b.Center!.Value;
            double d0 = Distance(ca, cb);
            if (d0 <= Epsilon && Math.Abs(a.Radius - b.Radius) <= Epsilon)
            {
                overlap = ArcAngles(a).Any(Shares);
                Add(a.A); Add(a.B); Add(b.A); Add(b.B);
            }
            else if (d0 > Epsilon && d0 <= a.Radius + b.Radius + Epsilon && d0 >= Math.Abs(a.Radius - b.Radius) - Epsilon)
            {
                // dist runs from ca along the center line to the chord's midpoint, and height is
                // the half-chord.
                double dist = (a.Radius * a.Radius - b.Radius * b.Radius + d0 * d0) / (2 * d0);
                double ha = a.Radius * a.Radius - dist * dist;
                if (ha >= -Epsilon * a.Radius)
                {
                    double height = Math.Sqrt(Math.Max(0, ha)); double ex = (cb.X - ca.X) / d0, ey = (cb.Y - ca.Y) / d0;
                    Add(new(ca.X + dist * ex - height * ey, ca.Y + dist * ey + height * ex));
                    Add(new(ca.X + dist * ex + height * ey, ca.Y + dist * ey - height * ex));
                }
            }
        }

        return (overlap, [.. points]);
    }

    internal static string? Check(IReadOnlyList<ProfileEdge> edges, bool closed, bool smooth)
    {
        if (edges.Count == 0) return "轮廓为空";
        for (int i = 0; i < edges.Count - (closed ? 0 : 1); i++)
        {
            var first = edges[i]; var second = edges[(i + 1) % edges.Count];
            if (Distance(first.B, second.A) > Epsilon) return $"第{i + 1}段与第{((i + 1) % edges.Count) + 1}段未连接";
            // Both tangents are unit vectors, so only a joint that continues in the same direction
            // gives a dot product near 1.
            if (smooth && Dot(first.Tangent(true), second.Tangent(false)) < 1 - 1e-8) return $"第{i + 1}段连接处未相切";
        }
        for (int i = 0; i < edges.Count; i++)
        for (int j = i + 1; j < edges.Count; j++)
        {
            var reported = Intersections(edges[i], edges[j]);
            if (reported.Overlap) return $"第{i + 1}段与第{j + 1}段重叠";
            bool adjacent = j == i + 1;
            bool wraps = closed && i == 0 && j == edges.Count - 1;
            // A shared joint between neighbours, or first and last when the outline is closed, is
            // expected; any other common point counts as a crossing.
            if (reported.Points.Any(p => !(adjacent && Distance(p, edges[i].B) <= Epsilon) && !(wraps && Distance(p, edges[0].A) <= Epsilon)))
                return $"第{i + 1}段与第{j + 1}段自交";
        }
        return null;
    }

    internal static (double A, double B)[] ArcAngles(ProfileEdge edge)
    {
        // Converts the arc to a counterclockwise range: Start 3π/2 with Sweep π gives [(3π/2, 2π),
        // (0, π/2)].
        double s = Angle(edge.Sweep > 0 ? edge.Start : edge.Start + edge.Sweep), e = s + Math.Abs(edge.Sweep);
        return e <= Math.PI * 2 ? [(s, e)] : [(s, Math.PI * 2), (0, e - Math.PI * 2)];
    }
}
