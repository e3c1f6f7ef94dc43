/*
 * Finds clear positions for surface-finish symbols and free notes around a drawing edge. Place and
 * PlaceNote walk fixed candidate lists in order: distance from the edge, then shift along it, then
 * lean. Each candidate's leader and box is tested against the region, the obstacle boxes, the
 * boxes a leader must not cross and the existing leaders, and the first that passes is returned.
 * Direction and NoteBox decide which way a text shelf runs from the knee. Crosses and Intersects
 * are the geometric tests shared by both searches.
 */
namespace RenvaTro.Domain;

public static class SymbolPlacement
{
    public const double PreferredLeader = 30;
    /// <summary>
    /// Candidate leader lengths, in units later scaled by s, tried shortest first and cut off at
    /// maxDistance.
    /// </summary>
    static readonly int[] Distances = [8, 10, 12, 14, 16, 20, 24, 28, 32, 40, 48, 56, 64, 72, 80];

    /// <summary>
    /// A vertical normal (X = 0) counts as rightward.
    /// </summary>
    public static int Direction(CadPoint normal) => normal.X < 0 ? -1 : 1;

    public static int Direction(CadPoint anchor, CadPoint knee, CadPoint normal)
    {
        var dx = knee.X - anchor.X;
        // The sign of the leader's horizontal run, except when that run is negligible against the
        // vertical one; then the normal decides. For anchor (0,0) and knee (0,10), dx = 0 ≤ 1e-5,
        // so the normal's direction is used.
        return Math.Abs(dx) is var magnitude && magnitude <= 1e-6 * Math.Max(1, Math.Abs(knee.Y - anchor.Y))
            ? Direction(normal) : Math.Sign(dx);
    }

    // The two plain leans, bent to 30° on hatched faces where they would
    // slant, then fixed fallbacks; each offset only once.
    private static IEnumerable<double> Leans(double d, CadPoint normal, CadPoint tangent, bool hatched)
    {
        var steep = d * Math.Tan(Math.PI / 6);
        // True when the leader would head into the first or third quadrant, where both of its
        // components share a sign.
        bool direction(double o) => (normal.X * d + tangent.X * o) * (normal.Y * d + tangent.Y * o) > 1e-9;
        double rotate(double o) => hatched && direction(o) ? Math.Sign(o) * steep : o;
        var seen = new List<double>();
        // With d = 10 and no hatching the order is 10, -10, 5.774, -5.774, 0, 8, -8, 16, -16, 24,
        // -24. A bent lean that equals the later ±steep entry is kept only once.
        foreach (var offset in new[] { d, -d }.Select(rotate).Concat([steep, -steep, 0, 8, -8, 16, -16, 24, -24]))
            if (!seen.Any(v => Math.Abs(v - offset) < 1e-9)) { seen.Add(offset); yield return offset; }
    }

    public static (CadPoint Start, CadPoint Knee, LayoutBox Box)? Place(
        CadPoint mid, CadPoint normal, double length, double s, LayoutBox region,
        IReadOnlyCollection<LayoutBox> obstacles, IReadOnlyCollection<LayoutBox> avoidCrossing,
        IReadOnlyCollection<(CadPoint A, CadPoint B)>? leaders = null, double maxDistance = 80,
        IReadOnlyCollection<LayoutBox>? solid = null, bool hatched = false)
    {
        // A reference symbol at the origin gives the symbol width used for every candidate's
        // shelf.
        var symbol = RoughnessSymbol.Upright(new(0,0), "Ra 12.5", s);
        var width = symbol.Box.Right - symbol.Box.Left;
        var gap = 3.5 * s;
        // The tangent is the normal turned a quarter turn anticlockwise. The normal is used as
        // given, unlike PlaceNote, so its length scales every offset.
        var tangent = new CadPoint(-normal.Y, normal.X);
        // Loop order sets the preference: the shortest distance wins first, then the edge
        // midpoint, then shifts of 15, 30 and 40 percent of length on alternate sides, then the
        // leans.
        foreach (var d in Distances.Where(v => v <= maxDistance + 1e-9))
            foreach (var fraction in new[] { 0.0, -0.15, 0.15, -0.3, 0.3, -0.4, 0.4 })
            {
                var anchor = new CadPoint(mid.X + tangent.X * fraction * length, mid.Y + tangent.Y * fraction * length);
                foreach (var lean in Leans(d, normal, tangent, hatched))
                {
                    // The limit applies to the slanted length. With d = 80 and lean 8, the length
                    // is about 80.4, which exceeds 80, so the candidate is skipped.
                    if (Math.Sqrt(d * d + lean * lean) > maxDistance + 1e-9) continue;
                    var knee = new CadPoint(anchor.X + (normal.X * d + tangent.X * lean) * s,
                        anchor.Y + (normal.Y * d + tangent.Y * lean) * s);
                    var direction = Direction(anchor, knee, normal);
                    var letter = new CadPoint(knee.X + direction * (width + 2 * s), knee.Y);
                    // A rightward shelf puts the symbol a gap to the right of the knee. A leftward
                    // shelf puts it a gap to the right of the shelf's far end.
                    var ordered = RoughnessSymbol.Upright(new(direction > 0 ? knee.X + gap : letter.X + gap, knee.Y), "Ra 12.5", s);
                    // The box covers the symbol and the whole shelf, padded by s, with its bottom
                    // just below the knee.
                    var box = new LayoutBox(Math.Min(ordered.Box.Left, Math.Min(knee.X, letter.X)) - s,
                        knee.Y - s, Math.Max(ordered.Box.Right, Math.Max(knee.X, letter.X)) + s, ordered.Box.Top + s);
                    if (!region.Contains(box) || obstacles.Any(box.Overlaps)
                        || avoidCrossing.Any(b => Crosses(b, anchor, knee))) continue;
                    // Never across another symbol's leader.
                    if (leaders is not null && leaders.Any(l => Intersects(l.A, l.B, anchor, knee))) continue;
                    if (solid is not null && solid.Any(b => Crosses(b, anchor, knee))) continue;
                    // Start is the anchor on the edge.
                    return (anchor, knee, box);
                }
            }
        return null;
    }

    // A free note (no symbol of its own): a leader along the normal and a
    // text box beside its knee. `prefer` (+1/-1) tries that side first.
    public static (CadPoint Knee, LayoutBox Box, int Direction)? PlaceNote(
        CadPoint anchor, CadPoint normal, double width, double s, LayoutBox region,
        IReadOnlyCollection<LayoutBox> obstacles, IReadOnlyCollection<LayoutBox> avoidCrossing,
        IReadOnlyCollection<(CadPoint A, CadPoint B)> leaders, IReadOnlyCollection<LayoutBox> solid,
        int prefer = 0)
    {
        var length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
        // The normal is made unit length here; a zero normal falls back to straight up.
        var direction = length > 0 ? new CadPoint(normal.X / length, normal.Y / length) : new CadPoint(0, 1);
        var tangent = new CadPoint(-direction.Y, direction.X);
        // With prefer set, a first pass keeps only knees strictly on that side of the anchor, and
        // a second unrestricted pass follows if nothing fits.
        foreach (var sign in prefer == 0 ? new[] { 0 } : new[] { prefer, 0 })
        foreach (var distance in new[] { 6.0, 8, 10, 12, 14, 16, 20, 24, 30, 40, 50 })
            foreach (var shift in new[] { 0.0, 6, -6, 12, -12 })
            {
                var knee = new CadPoint(anchor.X + (direction.X * distance + tangent.X * shift) * s,
                                        anchor.Y + (direction.Y * distance + tangent.Y * shift) * s);
                if (sign != 0 && (knee.X - anchor.X) * sign <= 1e-9) continue;
                var (box, side) = NoteBox(anchor, knee, direction, width, s);
                if (!region.Contains(box) || obstacles.Any(box.Overlaps)
                    || avoidCrossing.Any(b => Crosses(b, anchor, knee))
                    || leaders.Any(l => Intersects(l.A, l.B, anchor, knee)) || solid.Any(b => Crosses(b, anchor, knee)))
                    continue;
                return (knee, box, side);
            }
        return null;
    }

    /// <summary>The note's box for a knee, anchor and width, the text reading
    /// away from the anchor.</summary>
    public static (LayoutBox Box, int Direction) NoteBox(CadPoint anchor, CadPoint knee, CadPoint normal, double width, double s)
    {
        var direction = Direction(anchor, knee, normal);
        // For knee (100,50), direction +1, width 40 and s = 1, the box is (99, 49, 141, 55.5).
        var endX = knee.X + direction * width;
        var box = new LayoutBox(Math.Min(knee.X, endX) - s, knee.Y - s,
                                Math.Max(knee.X, endX) + s, knee.Y + 5.5 * s);
        return (box, direction);
    }

    public static bool Crosses(LayoutBox box, CadPoint a, CadPoint b)
    {
        // Tests 41 evenly spaced points from a to b, ends included, for lying strictly inside the
        // box, so a point on an edge does not count.
        for (var i = 0; i <= 40; i++)
        {
            var t = i / 40.0;
            var x = a.X + (b.X - a.X) * t;
            var y = a.Y + (b.Y - a.Y) * t;
            if (x > box.Left && x < box.Right && y > box.Bottom && y < box.Top) return true;
        }
        return false;
    }

    /// <summary>
    /// Exact test, unlike the sampled Crosses: true when any point of the segment from a to b lies
    /// in the box, its edges included. The segment is clipped against the four sides in turn
    /// (Liang–Barsky), and it touches the box when part of it survives.
    /// </summary>
    public static bool SegmentTouchesBox(CadPoint a, CadPoint b, LayoutBox box)
    {
        double from = 0, to = 1, dx = b.X - a.X, dy = b.Y - a.Y;
        foreach (var (p, q) in new[] { (-dx, a.X - box.Left), (dx, box.Right - a.X), (-dy, a.Y - box.Bottom), (dy, box.Top - a.Y) })
        {
            // A segment parallel to this side is outside when it starts beyond it; otherwise the
            // side cuts the parameter range at q / p.
            if (p == 0) { if (q < 0) return false; continue; }
            var t = q / p;
            if (p < 0) from = Math.Max(from, t); else to = Math.Min(to, t);
            if (from > to) return false;
        }
        return true;
    }

    public static bool Intersects(CadPoint a, CadPoint b, CadPoint c, CadPoint d)
    {
        static double Side(CadPoint o, CadPoint p, CadPoint q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
        // True only for a proper crossing. Touching, collinear or shared-endpoint segments return
        // false, so leaders from one anchor do not block each other.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }
}
