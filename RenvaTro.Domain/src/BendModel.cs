/*
 * Builds the cross-section of a bent sheet-metal part from leg lengths, bend directions, thickness
 * and inner radius, and derives drawing data from it. Section does the core work. It walks the
 * legs with quarter-turn headings and lays out a centreline. It offsets that line by half the
 * thickness into left and right edges, joins neighbouring legs with quarter-circle arcs, and
 * shifts everything so the straight edges start at the given point. Collides, TopAt and TopView
 * read the resulting BendSection. Holes and BendLines lay out the flat blank with the same running
 * sum of leg length minus MinimumLeg plus BendAllowance.
 */
namespace RenvaTro.Domain;

/// <summary>
/// Turn is +1 for an up bend and -1 for a down bend. For an up bend the Left arc gets the smaller
/// radius in Section, which is why Inner picks Left when Turn is positive.
/// </summary>
public sealed record BendCorner(CadPoint Center, PlateEdge Left, PlateEdge Right, int Turn)
{
    public PlateEdge Inner => Turn > 0 ? Left : Right;
    public PlateEdge Outer => Turn > 0 ? Right : Left;
}

public sealed record BendSection(
    BendLeg[] Legs,
    BendCorner[] Bends,
    PlateEdge StartCap,
    PlateEdge EndCap)
{
    public IEnumerable<PlateEdge> Edges => Legs.SelectMany(l => new[] { l.Left, l.Right })
        .Concat(Bends.SelectMany(b => new[] { b.Left, b.Right })).Append(StartCap).Append(EndCap);

    /// <summary>
    /// The box is taken only from each edge's start and end points, so an arc counts by its two
    /// endpoints.
    /// </summary>
    public PlateBounds Bounds { get { var pts = Edges.SelectMany(e => new[] { e.Start, e.End }).ToArray();
        return new(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y)); } }
}

public static class BendGeometry
{
    public const string OutlineLayer = "1轮廓实线层", ThinLayer = "2细线层";
    /// <summary>
    /// Tolerance for comparing coordinates; Clean's rounding to 9 decimals is well below it, so
    /// rounded points still compare equal.
    /// </summary>
    const double Eps = 1e-6;

    /// <summary>
    /// Maps any whole number of quarter turns to a unit vector: 0 is +X, 1 is +Y, 2 is -X, 3 is -Y.
    /// The double modulo handles negatives, e.g. -1 gives -1 % 4 = -1, then 3, which is (0, -1).
    /// </summary>
    public static CadPoint Dir(int quarter) => quarter % 4 + 4 is var q ? q % 4 == 0 ? new(1, 0) : q % 4 == 1 ? new(0, 1) : q % 4 == 2 ? new(-1, 0) : new(0, -1) : new();

    static CadPoint Add(CadPoint a, CadPoint b, double k = 1) => new(a.X + b.X * k, a.Y + b.Y * k);
    /// <summary>
    /// Rounds away floating noise so shared endpoints become equal values for Distinct and
    /// grouping.
    /// </summary>
    static CadPoint Clean(CadPoint p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));

    /// <summary>
    /// Anything other than "down" counts as up, and missing Directions gives an empty array.
    /// Section reads turns[i] for every bend, so at least one direction per bend is needed.
    /// </summary>
    public static int[] Turns(BendDrawingArguments p) =>
        (p.Directions ?? []).Select(d => BendDrawingTools.Direction(d) == "down" ? -1 : 1).ToArray(); // positive = up

    public static BendSection Section(BendDrawingArguments p, CadPoint at)
    {
        var legs = p.Legs;
        var n = legs.Length;
        var turns = Turns(p);
        var quarter = new int[n];
        // Headings are running sums of turns, e.g. turns [1, 1] give [0, 1, 2]; with Base = 1 the
        // shift below gives [-1, 0, 1], so the base leg runs along +X.
        for (var i = 1; i < n; i++) quarter[i] = quarter[i - 1] + turns[i - 1];
        var baseDelta = quarter[p.Base.GetValueOrDefault()];
        for (var i = 0; i < n; i++) quarter[i] -= baseDelta; // base never tilts

        // centreline points
        var cl = new CadPoint[n + 1];
        cl[0] = new(0, 0);
        for (var i = 0; i < n; i++)
        {
            // Counts how many ends of this leg meet a bend (0, 1 or 2). Each bent end shortens the
            // centreline by half the thickness, e.g. a middle leg of 50 at thickness 2 spans 48.
            var bentEnds = (i > 0 ? 1 : 0) + (i < n - 1 ? 1 : 0);
            cl[i + 1] = Add(cl[i], Dir(quarter[i]), legs[i] - p.Thickness!.Value / 2 * bentEnds);
        }
        // Radius of the bend measured on the centreline, halfway between the inner and outer
        // faces.
        var r = p.InnerRadius!.Value + p.Thickness.Value / 2;
        var legEdges = new List<(CadPoint l1, CadPoint l2, CadPoint r1, CadPoint r2, CadPoint leftMid, CadPoint rightMid)>();
        for (var i = 0; i < n; i++)
        {
            var forward = Dir(quarter[i]);
            var normal = Dir(quarter[i] + 1);
            // At a bent end the straight part starts or stops r short of the centreline corner
            // point, leaving room for the arc. Left lies on the normal side (heading turned +90°),
            // right on the opposite side.
            var lft = Add(cl[i], forward, i > 0 ? r : 0);
            var rgt = Add(cl[i + 1], forward, i < n - 1 ? -r : 0);
            var half = p.Thickness.Value / 2;
            legEdges.Add((Add(lft, normal, half), Add(rgt, normal, half), Add(lft, normal, -half), Add(rgt, normal, -half), lft, rgt));
        }

        // Each arc centre sits r back from the corner along leg i, then r sideways, to the left
        // for an up turn and to the right for a down turn.
        var apexes = new CadPoint[n - 1];
        for (var i = 0; i < n - 1; i++)
            apexes[i] = Add(Add(cl[i + 1], Dir(quarter[i]), -r), Dir(quarter[i] + 1), r * turns[i]);

        // move to sheet coordinates
        var raw = legEdges.SelectMany(x => new[] { x.l1, x.l2, x.r1, x.r2 }).ToArray();
        // Shifts so the smallest x and y of the straight-edge endpoints land on at. All later
        // points pass through P, which also rounds them.
        var origin = new CadPoint(at.X - raw.Min(v => v.X), at.Y - raw.Min(v => v.Y));
        CadPoint P(CadPoint v) => Clean(Add(v, origin));
        PlateEdge E(CadPoint a, CadPoint b) => new(P(a), P(b));

        var bendLegs = legEdges.Select((x, i) => new BendLeg(
            E(x.l1, x.l2), E(x.r1, x.r2), quarter[i], P(x.leftMid), P(x.rightMid))).ToArray();
        var bends = new BendCorner[n - 1];
        for (var i = 0; i < n - 1; i++)
        {
            var c = P(apexes[i]);
            var turn = turns[i];
            PlateEdge Arc(CadPoint from, CadPoint to, double radius)
            {
                // Arcs always run counter-clockwise from StartDegrees to StartDegrees + 90, so for
                // a down turn the endpoints are swapped.
                var (s, e) = turn > 0 ? (from, to) : (to, from);
                // The start angle is snapped to the nearest multiple of 90 and moved into 0..360,
                // because every bend is exactly a quarter turn between axis-aligned legs.
                var start = Math.Round(Math.Atan2(s.Y - c.Y, s.X - c.X) * 180 / Math.PI / 90) * 90;
                if (start < 0) start += 360;
                return new(s, e, c, radius, start, start + 90);
            }
            // For turn = +1 the left arc has radius r - t/2, the inner face, and the right arc has
            // r + t/2; for turn = -1 the radii swap.
            bends[i] = new(c,
                Arc(bendLegs[i].Left.End, bendLegs[i + 1].Left.Start, r - turn * p.Thickness.Value / 2),
                Arc(bendLegs[i].Right.End, bendLegs[i + 1].Right.Start, r + turn * p.Thickness.Value / 2), turn);
        }
        PlateEdge cap(CadPoint a, CadPoint b) => new(a, b);
        // The end caps close the outline across the thickness at the first leg's start and the
        // last leg's end.
        return new(bendLegs, bends, cap(bendLegs[0].Right.Start, bendLegs[0].Left.Start), cap(bendLegs[^1].Left.End, bendLegs[^1].Right.End));
    }

    public static bool Collides(BendDrawingArguments p)
    {
        var s = Section(p, default);
        // Box of one leg's straight edges, plus the outer arc of the bend before it, so each bend
        // is counted once.
        PlateBounds Box(int i)
        {
            var b = s.Legs[i];
            CadPoint[] pts = [b.Left.Start, b.Left.End, b.Right.Start, b.Right.End];
            if (i > 0) pts = [.. pts, s.Bends[i - 1].Outer.Start, s.Bends[i - 1].Outer.End];
            return new(pts.Min(v => v.X), pts.Min(v => v.Y), pts.Max(v => v.X), pts.Max(v => v.Y));
        }
        // Only pairs at least two legs apart are tested, because neighbours share a bend and
        // always touch.
        for (var i = 0; i < s.Legs.Length; i++)
            for (var j = i + 2; j < s.Legs.Length; j++)
            {
                var a = Box(i);
                var b = Box(j);
                // Overlap is strict by Eps on both axes, so boxes that only touch along a side are
                // not reported.
                var overlapX = a.Left < b.Right - Eps && b.Left < a.Right - Eps;
                var overlapY = a.Bottom < b.Top - Eps && b.Bottom < a.Top - Eps;
                if (overlapX && overlapY) return true;
            }
        return false;
    }

    // ---------- elevation silhouette (combined top view) ----------------------

    /// <summary>Highest point of the section's outline over x, taken from both
    /// straight edges and arcs.</summary>
    public static double TopAt(BendSection s, double x)
    {
        // Stays negative infinity when no edge spans x.
        var top = double.NegativeInfinity;
        foreach (var e in s.Edges)
        {
            if (e.Center is CadPoint c)
            {
                var t = (x - c.X) / e.Radius;
                // Skips circles that x misses, with a small margin; the clamp then keeps Acos in
                // range.
                if (t is < -1.000001 or > 1.000001) continue;
                t = Math.Clamp(t, -1, 1);
                var acos = Math.Acos(t) * 180 / Math.PI;
                // The candidate angles whose cosine matches, kept only if they fall within the
                // arc's 90° sweep; the test below allows for wrap-around past 360.
                foreach (var deg in new[] { acos, 360 - acos, -acos })
                {
                    var d = ((deg - e.StartDegrees) % 360 + 360) % 360;
                    // d near 360 accepts an angle just before StartDegrees, which rounding can
                    // produce.
                    if (d <= e.EndDegrees - e.StartDegrees + 1e-7 || d >= 360 - 1e-7)
                        top = Math.Max(top, c.Y + e.Radius * Math.Sin(deg * Math.PI / 180));
                }
            }
            else if (x >= Math.Min(e.Start.X, e.End.X) - Eps && x <= Math.Max(e.Start.X, e.End.X) + Eps)
                top = Math.Max(top, Math.Abs(e.Start.X - e.End.X) < Eps ? Math.Max(e.Start.Y, e.End.Y)
                    : e.Start.Y + (e.End.Y - e.Start.Y) * (x - e.Start.X) / (e.End.X - e.Start.X));
        }
        // Vertical edges give their higher end; other straight edges are interpolated at x.
        return top;
    }

    /// <summary>Combined top view: the outline rectangle of the given width and a
    /// vertical line at each inner x of the straight edges, solid at caps and sharp
    /// corners, hidden otherwise.</summary>
    public static (PlateEdge[] Solid, PlateEdge[] Hidden) TopView(BendSection s, double top, double width)
    {
        var b = s.Bounds;
        // The view spans the section's x range horizontally and runs from top down by the sheet
        // width.
        var bottom = top - width;
        var solid = new List<PlateEdge>
        {
            new(new(b.Left, bottom), new(b.Right, bottom)),
            new(new(b.Right, bottom), new(b.Right, top)),
            new(new(b.Right, top), new(b.Left, top)),
            new(new(b.Left, top), new(b.Left, bottom)),
        };
        var hidden = new List<PlateEdge>();
        var caps = new[] { s.StartCap.Start, s.StartCap.End, s.EndCap.Start, s.EndCap.End };
        // Distinct endpoints of straight edges are grouped by x rounded to 6 decimals and visited
        // left to right, so each x gets at most one vertical line.
        foreach (var spans in s.Edges.Where(e => e.Center is null)
                     .SelectMany(e => new[] { e.Start, e.End }).Distinct()
                     .ToArray().GroupBy(v => Math.Round(v.X, 6)).OrderBy(g => g.Key))
        {
            var x = spans.First().X;
            // Lines at the outer x bounds are skipped, since the rectangle already draws them.
            if (x <= b.Left + Eps || x >= b.Right - Eps) continue;
            // only the points lying on the upper silhouette
            var bits = spans.Where(v => v.Y >= TopAt(s, v.X) - Eps).ToArray();
            if (bits.Length == 0) continue;
            var vertical = new PlateEdge(new(x, bottom), new(x, top));
            // A line is drawn solid only if a visible point at that x is a cap corner or a sharp
            // corner; otherwise the edge is covered and drawn hidden.
            if (bits.Any(v => caps.Any(c => Math.Abs(c.X - v.X) < Eps && Math.Abs(c.Y - v.Y) < Eps))
                || SharpBetweenLines(s, bits))
                solid.Add(vertical);
            else
                hidden.Add(vertical);
        }
        return ([.. solid], [.. hidden]);
    }

    // a point where two straight edges meet away from any bend is a sharp corner
    static bool SharpBetweenLines(BendSection s, CadPoint[] seen) => seen.Any(v =>
        s.Edges.Count(e => e.Center is null && (Near(e.Start, v) || Near(e.End, v))) >= 2
        && !s.Bends.Any(bend => new[] { bend.Left.Start, bend.Left.End, bend.Right.Start, bend.Right.End }
            .Any(p => Near(p, v))));

    /// <summary>
    /// Point equality within Eps on both axes. SharpBetweenLines uses it to count a point met by
    /// two straight edges that is not an arc endpoint.
    /// </summary>
    static bool Near(CadPoint a, CadPoint b) => Math.Abs(a.X - b.X) < Eps && Math.Abs(a.Y - b.Y) < Eps;

    /// <summary>Holes placed on the piece: position along their own leg,
    /// position across the width, and the flat-width coordinate.</summary>
    public static BendHolePlace[] Holes(BendDrawingArguments p, BendSection s)
    {
        var t = p.Thickness!.Value;
        var r = p.InnerRadius!.Value;
        var width = p.Width!.Value;
        var n = p.Legs.Length;
        var allowance = BendDrawingTools.BendAllowance(t, r);
        var starts = new double[n];
        var flat = 0.0;
        // starts[i] is where leg i begins on the flat blank and depends only on the legs before
        // it. The allowance added after the last leg is never read.
        for (var i = 0; i < n; i++)
        {
            starts[i] = flat;
            flat += p.Legs[i] - BendDrawingTools.MinimumLeg(n, i, t, r) + allowance;
        }
        return [.. (p.Holes ?? []).SelectMany(h =>
        {
            // Face is 1-based; a value outside 1..n fails when indexing Legs.
            var i = h.Face - 1;
            var leg = s.Legs[i];
            var forward = Dir(leg.Quarter);
            var normal = Dir(leg.Quarter + 1);
            // For later legs the reference point is r + t back from the start of the straight
            // part, which is t before the centreline corner point.
            var origin = i == 0 ? leg.MidStart : Add(leg.MidStart, forward, -(r + t));
            // Each value from HoleRows is one row; the flat coordinate subtracts the same r + t so
            // it shares the reference point used for the placed position.
            return BendDrawingTools.HoleRows(p, h).Select((along, row) => new BendHolePlace(
                h, i, Clean(Add(origin, forward, along)), forward, normal,
                BendDrawingTools.HoleAcross(width, h.N), starts[i] + along - (i > 0 ? r + t : 0), row));
        })];
    }

    /// <summary>Flat-width coordinates of the centre of each bend zone.</summary>
    public static double[] BendLines(BendDrawingArguments p)
    {
        var t = p.Thickness!.Value;
        var r = p.InnerRadius!.Value;
        var n = p.Legs.Length;
        var allowance = BendDrawingTools.BendAllowance(t, r);
        var lines = new double[n - 1];
        var at = 0.0;
        for (var i = 0; i < n - 1; i++)
        {
            at += p.Legs[i] - BendDrawingTools.MinimumLeg(n, i, t, r);
            // Each line sits in the middle of its bend zone. Supposing leg 0 minus MinimumLeg is
            // 47 and the allowance is 4, the line is at 49 and the next leg starts at 51. That
            // equals Holes' starts[1], so lines[i] = starts[i + 1] - allowance / 2.
            lines[i] = at + allowance / 2;
            at += allowance;
        }
        return lines;
    }
}
