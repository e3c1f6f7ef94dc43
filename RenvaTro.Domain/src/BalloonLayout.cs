/*
 * Lays out call-out balloons around a box of views and orders them for numbering. Arrange gives
 * each target a ranked list of sides and, each pass, sends the targets now on each side to Solve.
 * Solve works out a band of allowed positions for each balloon from the leader slopes, has Fit
 * pack the balloons at a fixed pitch, and drops the balloon that misses its band or collides worst
 * until the rest fit. Dropped targets move to their next side, and the whole layout is rebuilt on
 * the next pass. Box is the footprint shared by placement and collision tests.
 */
namespace RenvaTro.Domain;

/// <summary>Where each balloon sits around the view group.</summary>
public static class BalloonLayout
{
    /// <summary>
    /// These are multiples of the scale s. Gap sets the stand-off from the views, the leader's
    /// horizontal length and most of a balloon's width, and the pitches space neighbours on the
    /// left/right and top/bottom sides.
    /// </summary>
    public const double Gap = 10;
    public const double RowPitch = 10;
    public const double ColumnPitch = 14;

    // Leader slopes at sixty and thirty degrees.
    private static readonly double Steep = Math.Tan(Math.PI / 3);
    /// <summary>
    /// For a run of 20, a leader rises between about 11.5 (Flat) and 34.6 (Steep), and a balloon
    /// must land inside that band.
    /// </summary>
    private static readonly double Flat = Math.Tan(Math.PI / 6);

    /// <summary>
    /// This order fixes which side is laid out first in a pass, so later sides must avoid earlier
    /// ones. It also breaks ties between equally near sides, because OrderBy is stable.
    /// </summary>
    private static readonly string[] Sides = ["left", "top", "right", "bottom"];

    /// <summary>Every target in order, each at the side it approaches from.</summary>
    public static IReadOnlyList<BalloonSpot> Arrange(
        IReadOnlyList<BalloonTarget> targets,
        LayoutBox views, LayoutBox region,
        IReadOnlyList<LayoutBox> obstacles, double s)
    {
        // Any empty or invalid input gives an empty result rather than a partial layout.
        if (targets.Count == 0 || !views.Valid || !region.Valid
            || !DrawingScale.Valid(s))
            return [];

        // Distance from the anchor to the named edge of the views, so a smaller value means a
        // nearer side. For example, X=30 against Left=0 gives 30. An anchor outside the views
        // gives a negative value and sorts first.
        double Leaves(CadPoint a, string side) => side switch
        {
            "left" => a.X - views.Left,
            "right" => views.Right - a.X,
            "top" => views.Top - a.Y,
            _ => a.Y - views.Bottom,   // "bottom"
        };

        // Each target tries the sides nearest to its anchor first.
        var choices = targets.ToDictionary(t => t.Key, t => Enumerable.OrderBy(Sides, side => Leaves(t.Anchor, side)).ToArray());
        // Index into each target's ranked sides; at 4 every side has failed, and the target is
        // left out of the result.
        var choice = targets.ToDictionary(t => t.Key, _ => 0);

        // Each pass lays out every side; a balloon that did not fit moves on
        // to its next side, and a pass that moves nothing ends the loop.
        var placed = new List<BalloonSpot>();
        // Every pass that moves something raises one index, and there are at most 4 raises per
        // target, so the loop always ends within this bound.
        for (var pass = 0; pass <= 4 * targets.Count; pass++)
        {
            // Each pass starts from scratch, so only the last pass's spots count; that pass moved
            // nothing, so every target still in play was placed.
            placed.Clear();
            var moved = false;
            foreach (var side in Sides)
            {
                var fold = targets.Where(t => choice[t.Key] < 4
                    && choices[t.Key][choice[t.Key]] == side).ToArray();
                if (fold.Length == 0)
                    continue;
                // Spots placed on earlier sides in this pass are passed as taken, so their boxes
                // block this side.
                var (spots, swapped) = Solve(side, fold, views, region,
                    obstacles, placed, s);
                placed.AddRange(spots);
                foreach (var key in swapped)
                {
                    choice[key]++;
                    moved = true;
                }
            }
            if (!moved)
                break;
        }

        var byKey = placed.ToDictionary(p => p.Key);
        // Results follow the input order of targets, not the order of placement.
        return Enumerable.ToArray(Enumerable.Select(
            Enumerable.Where(targets, t => byKey.ContainsKey(t.Key)),
            t => byKey[t.Key]));
    }

    /// <summary>
    /// Keys of the placed spots clockwise around the views starting at their
    /// left edge, or counter-clockwise starting at their bottom edge.
    /// </summary>
    public static IReadOnlyList<Guid> Order(IEnumerable<BalloonSpot> spots,
        bool clockwise = true)
    {
        // Rank orders the sides and Along gives the position along each side in walking direction.
        // Clockwise goes up the left (rising Y), along the top, down the right and back along the
        // bottom.
        static int Rank(string side, bool clockwise) => clockwise
            ? (side switch { "left" => 0, "top" => 1, "right" => 2, _ => 3 })
            : (side switch { "bottom" => 0, "right" => 1, "top" => 2, _ => 3 });
        static double Along(BalloonSpot p, bool clockwise) => (p.Side, clockwise) switch
        {
            ("left", true) => p.LineCenter.Y,
            ("top", true) => p.LineCenter.X,
            ("right", true) => -p.LineCenter.Y,
            (_, true) => -p.LineCenter.X,
            ("bottom", false) => p.LineCenter.X,
            ("right", false) => p.LineCenter.Y,
            ("top", false) => -p.LineCenter.X,
            _ => -p.LineCenter.Y,   // "left", counter-clockwise
        };
        // Distinct keeps the first spot of a repeated key.
        return spots
            .OrderBy(p => Rank(p.Side, clockwise))
            .ThenBy(p => Along(p, clockwise))
            .Select(p => p.Key)
            .Distinct()
            .ToArray();
    }

    /// <summary>The layout box a balloon occupies around its line centre.</summary>
    public static LayoutBox Box(CadPoint lineCenter, double s)
    {
        // With s=1 and centre (100,50), the box spans X 94..106 and Y 49..57: one s below the
        // line, 7 s above, and one s past each half-gap.
        var along = Gap * s / 2;
        return new LayoutBox(
            lineCenter.X - along - s, lineCenter.Y - s,
            lineCenter.X + along + s, lineCenter.Y + 7 * s);
    }

    /// <summary>
    /// Lays out the balloons of one side. Targets whose leader would be too
    /// short, and balloons that miss their slot or collide, are returned as
    /// swapped so that they try their next side.
    /// </summary>
    private static (List<BalloonSpot> Spots, List<Guid> Swapped) Solve(string side,
        BalloonTarget[] items, LayoutBox views, LayoutBox region,
        IReadOnlyList<LayoutBox> obstacles, IReadOnlyList<BalloonSpot> taken, double s)
    {
        var length = Gap * s;
        var standOff = Gap * s;
        var midX = (views.Left + views.Right) / 2;
        var midY = (views.Bottom + views.Top) / 2;
        var swapped = new List<Guid>();
        var slots = new List<Slot>();
        foreach (var t in items)
        {
            var a = t.Anchor;
            if (side is "left" or "right")
            {
                // On the left and right, the leader ends one stand-off outside the views, and the
                // line centre lies half a leader length further out.
                var end = side == "left" ? views.Left - standOff : views.Right + standOff;
                var center = side == "left" ? end - length / 2 : end + length / 2;
                var run = Math.Abs(end - a.X);
                // An anchor this close to the leader end leaves no run for a sloped leader.
                if (run < s)
                {
                    swapped.Add(t.Key);
                    continue;
                }
                // Anchors in the upper half slope up and those in the lower half slope down, so
                // the leaders fan away from the middle.
                var sign = a.Y >= midY ? 1 : -1;
                var flat = a.Y + sign * Flat * run;
                var steep = a.Y + sign * Steep * run;
                // The wanted level is the 45° point. With anchor Y=60, midY=50 and run=20, the
                // band is 71.5..94.6 and the wanted level is 80.
                slots.Add(new Slot(t, Math.Min(flat, steep), Math.Max(flat, steep),
                    a.Y + sign * run,
                    y => new BalloonSpot(t.Key, side, a, new CadPoint(center, y), new CadPoint(end, y))));
            }
            else
            {
                // On the bottom, the extra 7 s keeps the whole box, which reaches 7 s above its
                // line, below the stand-off.
                var y = side == "top" ? views.Top + standOff : views.Bottom - standOff - 7 * s;
                var rise = Math.Abs(y - a.Y);
                if (rise < s)
                {
                    swapped.Add(t.Key);
                    continue;
                }
                var sign = a.X < midX ? -1 : 1;
                // The centre sits half a length beyond the leader end. For example, s=1, X=40,
                // midX=50 and rise=20 give a band of 0.4..23.5, a wanted centre of 15 and a leader
                // end at 20.
                var flat = a.X + sign * (Flat * rise + length / 2);
                var steep = a.X + sign * (Steep * rise + length / 2);
                slots.Add(new Slot(t, Math.Min(flat, steep), Math.Max(flat, steep),
                    a.X + sign * (rise + length / 2),
                    x => new BalloonSpot(t.Key, side, a, new CadPoint(x, y), new CadPoint(x - sign * length / 2, y))));
            }
        }

        var pitch = side is "left" or "right" ? RowPitch * s : ColumnPitch * s;
        while (slots.Count > 0)
        {
            // Fit sorts slots in place, so line[i] and slots[i] refer to the same target.
            var line = Fit(slots, pitch);
            var worst = -1;
            var worstMiss = 0.0;
            for (var i = 0; i < slots.Count; i++)
            {
                var at = line[i].Side is "left" or "right" ? line[i].LineCenter.Y : line[i].LineCenter.X;
                // Miss is the distance outside the band; any collision adds 1e6, so a collision
                // outranks every band miss.
                var miss = Math.Max(0.0, Math.Max(slots[i].Low - at, at - slots[i].High));
                var box = Box(line[i].LineCenter, s);
                if (!region.Contains(box) || box.Overlaps(views)
                    || obstacles.Any(box.Overlaps)
                    || taken.Any(p => Box(p.LineCenter, s).Overlaps(box)))
                    miss += 1e6;
                // Only the largest miss is removed; on ties the first one wins.
                if (miss > 1e-6 && miss > worstMiss)
                {
                    worstMiss = miss;
                    worst = i;
                }
            }
            if (worst < 0)
                return (line, swapped);
            swapped.Add(slots[worst].Target.Key);
            slots.RemoveAt(worst);
        }
        // Reached only when every slot was removed.
        return (new List<BalloonSpot>(), swapped);
    }

    private sealed record Slot(BalloonTarget Target, double Low, double High,
        double Wanted, Func<double, BalloonSpot> Spot);

    /// <summary>Whether two segments cross strictly inside both.</summary>
    public static bool Crosses(CadPoint a, CadPoint b, CadPoint c, CadPoint d)
    {
        // Sign of the cross product: which side of line o→p the point q lies on.
        double Cross(CadPoint o, CadPoint p, CadPoint q)
            => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        var ac = Cross(c, d, a);
        var bc = Cross(c, d, b);
        var ca = Cross(a, b, c);
        var cb = Cross(a, b, d);
        // The tolerances mean that touching or collinear segments do not count as crossing.
        return ac > 1e-9 && bc < -1e-9 || ac < -1e-9 && bc > 1e-9
            ? ca > 1e-9 && cb < -1e-9 || ca < -1e-9 && cb > 1e-9
            : false;
    }

    /// <summary>
    /// Lay every slot at or beyond its wanted level with one pitch between
    /// neighbours, then swap neighbours whose leaders cross.
    /// </summary>
    private static List<BalloonSpot> Fit(List<Slot> slots, double pitch)
    {
        slots.Sort((a, b) => a.Wanted.CompareTo(b.Wanted));
        var wanted = slots.Select(x => Math.Clamp(x.Wanted, x.Low, x.High)).ToArray();
        // The forward pass pushes each slot at least one pitch past the one before. For example,
        // 10,12,30 with pitch 10 becomes 10,20,30. The backward pass then pulls slots down, which
        // can drop them below Low.
        for (var i = 1; i < wanted.Length; i++)
            wanted[i] = Math.Max(wanted[i], wanted[i - 1] + pitch);
        for (var i = wanted.Length - 1; i >= 0; i--)
            wanted[i] = Math.Min(Math.Min(wanted[i], slots[i].High),
                i + 1 < wanted.Length ? wanted[i + 1] - pitch : double.MaxValue);
        // A slot below Low is raised, along with the run of slots packed at pitch right after it,
        // so their spacing is kept.
        for (var i = 0; i < wanted.Length; i++)
        {
            if (wanted[i] >= slots[i].Low - 1e-9) continue;
            var push = slots[i].Low - wanted[i];
            var end = i;
            while (end < wanted.Length && (end == i
                || wanted[end] - wanted[end - 1] <= pitch + 1e-9))
                end++;
            for (var m = i; m < end; m++) wanted[m] += push;
        }
        var line = slots.Select((x, i) => x.Spot(wanted[i])).ToList();
        // One sweep swaps the positions of adjacent crossing pairs; earlier pairs are not checked
        // again after a swap.
        for (var i = 0; i + 1 < line.Count; i++)
        {
            if (!Crosses(line[i].Anchor, line[i].LeaderEnd,
                line[i + 1].Anchor, line[i + 1].LeaderEnd))
                continue;
            (wanted[i], wanted[i + 1]) = (wanted[i + 1], wanted[i]);
            (slots[i], slots[i + 1]) = (slots[i + 1], slots[i]);
            line[i] = slots[i].Spot(wanted[i]);
            line[i + 1] = slots[i + 1].Spot(wanted[i + 1]);
        }
        return line;
    }
}

public sealed record BalloonPlace(Guid RowId, CadPoint Position);
