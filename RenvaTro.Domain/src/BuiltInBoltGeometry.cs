/*
 * Draws the bolt's front view with the head spanning x from −HeadHeight to 0, the shank running
 * along +x to Length, and the axis on y=0. Build derives every coordinate from the part's
 * diameter, across-flats, head height, length and thread length. PairedPreview reuses Build's
 * result and appends the head hexagon from BuiltInBoltViews, with its circle and centre lines, to
 * the right of the shank.
 */
namespace RenvaTro.Domain;

/// <summary>
/// 2D geometry of the source-standard built-in bolt: dimensions come only from
/// <see cref="BuiltInHexBoltPart"/>; transient geometry/view structures stay internal (no new
/// deliverable JSON).
/// </summary>
public static class BuiltInBoltGeometry
{
    /// <summary>Superseded three-face convention (left-view depth x=W−shoulder; no
    /// head↔body gap). Retained so drawings made under it are reproduced byte for
    /// byte.</summary>
    public const string LegacyConvention = "hex-bolt-three-face-2d-v2";

    /// <summary>Superseded three-view drawing (front/left/top). Retained so drawings
    /// made under it are reproduced.</summary>
    public const string LegacyThreeViewConvention = "hex-bolt-first-angle-three-view-v3";

    /// <summary>Two-view drawing convention: front view + projected top hexagon at
    /// the three-view convention's left-view center (W+gap, 0) with its bbox shift
    /// −(headX+gap)+30+headX/2 applied.</summary>
    public const string Convention = "hex-bolt-first-angle-two-view-v4";

    public static ExampleGeometry Build(BuiltInHexBoltPart p)
    {
        var lines = new List<ExampleSegment>();
        var arcs = new List<ExampleArc>();
        void Seg(double x, double y, double x2, double y2, bool thin = false)
            => lines.Add(new ExampleSegment(new CadPoint(x, y), new CadPoint(x2, y2), thin));
        double r = p.Diameter / 2.0;
        double hx = p.HeadAcrossFlats / Math.Sqrt(3.0);   // corner half-width
        double f = p.HeadAcrossFlats / 2.0;                // flat half
        double left = -p.HeadHeight;
        // Axial depth of the head chamfer: the corner-to-flat drop divided by √3, so across-flats
        // 13 gives (7.506 − 6.5)/√3 ≈ 0.581.
        double bevelDepth = (hx - f) / Math.Sqrt(3.0);
        double shoulderX = left + bevelDepth;              // end of chamfered lateral (gap boundary)
        // Hexagon visible edges in the chamfered (left side) region.
        Seg(left, -f, shoulderX, -hx);
        Seg(shoulderX, -hx, 0, -hx);
        Seg(left, f, shoulderX, hx);
        Seg(shoulderX, hx, 0, hx);
        // Head back face (true hexagon, not a bare spline gap).
        Seg(left, -f, left, f);
        // Head/shank face at x=0 and the inner hexagon edges.
        Seg(0, -hx, 0, -r); Seg(0, r, 0, hx);
        Seg(0, -r, 0, r);
        // These face-boundary edges at ±hx/2 end at the same heights as the shoulder arcs.
        Seg(shoulderX, -hx / 2.0, 0, -hx / 2.0);
        Seg(shoulderX, hx / 2.0, 0, hx / 2.0);
        // Chamfer shoulder: a circular arc of the given half-height whose
        // centre lies on the line y=centerY, passing through the back face.
        void Shoulder(double centerY, double half)
        {
            // Places the centre so the circle passes through (left, centerY) on the back face and
            // through (shoulderX, centerY ± half); with b = bevelDepth, (b − R)² + half² = R²
            // gives R = (b² + half²)/(2b).
            double cx = left + (bevelDepth * bevelDepth + half * half) / (2.0 * bevelDepth);
            double radius = cx - left;            // distance from the back face to the centre
            // q aims at the upper end point at shoulderX. When half exceeds bevelDepth, the centre
            // lies right of that point, so q is above π/2 and the sweep from q to 2π − q passes
            // angle π on the back face.
            double q = Math.Atan2(half, shoulderX - cx);
            arcs.Add(new ExampleArc(new CadPoint(cx, centerY), radius, q,
                Math.PI * 2.0 - q, false));
        }
        // The middle arc covers −hx/2..hx/2 and the outer two cover hx/2..hx and −hx..−hx/2, so
        // together they span the full corner height.
        Shoulder(0.0, hx / 2.0);
        Shoulder(3.0 * hx / 4.0, hx / 4.0);
        Shoulder(-3.0 * hx / 4.0, hx / 4.0);

        // Shank: thread = thin 0.85d line; the unthreaded part is one
        // diameter. Each material edge is an ExampleSegment so it stays
        // orthogonally checkable.
        double t = Math.Min(1.0, p.Diameter / 8.0);       // chamfer ~1x1 (capped for tiny d)
        double shankEnd = p.Length - p.ThreadLength;       // unthreaded/thread boundary
        double thread = 0.85 * r;

        // Outer shank silhouette (ends at the chamfer start, not at L).
        Seg(0, -r, p.Length - t, -r);
        Seg(0, r, p.Length - t, r);

        // Chamfer band (45°) from (L-t, ±r) to (L, ±r mp t): rings + tip.
        Seg(p.Length - t, -r, p.Length, -r + t);
        Seg(p.Length - t, r, p.Length, r - t);
        Seg(p.Length, -r + t, p.Length, r - t);

        // Boundary plane.
        Seg(shankEnd, -r, shankEnd, r);

        // Thread: nominal thread-outer silhouette (thin).
        // The thin thread outer also ends at the chamfer start (L-t) so no thin
        // edge crosses the chamfer band; it meets the boundary plane at its own
        // un-chamfered outer radius.
        double threadEnd = Math.Min(p.Length, p.Length - t + r - thread);
        Seg(shankEnd, -thread, threadEnd, -thread, thin: true);
        Seg(shankEnd, thread, threadEnd, thread, thin: true);

        // Axis.
        double over = Math.Max(2.0, p.Diameter / 4.0);
        var axes = new[] { new ExampleSegment(new CadPoint(left - over, 0), new CadPoint(p.Length + over, 0), false) };

        return new ExampleGeometry(lines.ToArray(), System.Array.Empty<ExampleCircle>(),
            arcs.ToArray(), axes, null, null);
    }

    /// <summary>Front view plus the head hexagon, its across-flats circle and
    /// its centerlines, placed to the right of the shank end.</summary>
    public static ExampleGeometry PairedPreview(BuiltInHexBoltPart p)
    {
        var head = Build(p);
        var hv = BuiltInBoltViews.HeadVertices(p);
        // With a corner at the top, the flats face left and right, so the leftmost flat sits at vx
        // − S/2. The gap after the tip is then 30 + hx − S/2, about 31 for across-flats 13.
        double vx = p.Length + 30.0 + p.HeadAcrossFlats / Math.Sqrt(3.0);
        var hexSides = Enumerable.Range(0, 6)
            .Select(i => new ExampleSegment(new CadPoint(vx + hv[i].X, hv[i].Y),
                new CadPoint(vx + hv[(i + 1) % 6].X, hv[(i + 1) % 6].Y), false)).ToArray();
        var lines = head.Lines.Concat(hexSides).ToArray();
        // Extends both centre lines past the hexagon corners by the same margin the front-view
        // axis uses.
        double over = p.HeadAcrossFlats / Math.Sqrt(3.0) + Math.Max(2.0, p.Diameter / 4.0);
        // The copy keeps Build's arcs and axis and replaces the lines and circles; any earlier
        // centre lines are kept ahead of the two new ones.
        return head with
        {
            Lines = lines,
            Circles = new[] { new ExampleCircle(new CadPoint(vx, 0), p.HeadAcrossFlats / 2.0) },
            CenterLines = (head.CenterLines ?? System.Array.Empty<ExampleSegment>()).Concat(new[]
            {
                new ExampleSegment(new CadPoint(vx - over, 0), new CadPoint(vx + over, 0), false),
                new ExampleSegment(new CadPoint(vx, -over), new CadPoint(vx, over), false),
            }).ToArray()
        };
    }
}
