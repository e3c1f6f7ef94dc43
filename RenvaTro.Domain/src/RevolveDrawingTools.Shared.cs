/*
 * Gives the shared lookups and box geometry that planning a revolve drawing relies on.
 * DatumFeatures and AllowedKinds decide where a datum may sit and which tolerance kinds a frame
 * may name there. The geometry helpers work together: CircleCorners supplies two points, BoundsOf
 * turns any point set into a LayoutBox, Grow pads that box, and Contains tests points against it.
 * ParseNumber reads coordinates with the invariant culture, so a period is always the decimal
 * separator whatever the machine's locale. The records carry the results of placement planning.
 */
using System.Globalization;
using System.Linq;

namespace RenvaTro.Domain;

/// <summary>
/// Plans the linear drawing remainder of a revolve body: the disc outlines behind every datum feature control frame, the
/// surface-texture marks, and the edge-note leaders.
/// </summary>
public static partial class RevolveDrawingTools
{
    /// <summary>The features a datum may be placed on.</summary>
    private static readonly string[] DatumFeatures = { "axis", "boreAxis", "left", "right" };

    /// <summary>
    /// Tolerance kinds a control frame may name, per datum feature.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> AllowedKinds = new()
    {
        ["outer"]    = new[] { "runout", "totalRunout", "circularity", "cylindricity", "straightness" },
        ["axis"]     = new[] { "coaxiality", "straightness", "parallelism", "perpendicularity", "position" },
        ["boreAxis"] = new[] { "coaxiality", "straightness", "parallelism", "perpendicularity", "position" },
        ["left"]     = new[] { "runout", "totalRunout", "perpendicularity", "flatness", "parallelism" },
        ["right"]    = new[] { "runout", "totalRunout", "perpendicularity", "flatness", "parallelism" }
    };

    /// <summary>
    /// A box large enough to hold every drawing coordinate, so reading against it clips nothing.
    /// </summary>
    public static readonly LayoutBox Anywhere = new(-1e12, -1e12, 1e12, 1e12);

    /// <summary>The number a drawing coordinate was written as, read invariantly.</summary>
    internal static double ParseNumber(string value) => double.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>The bounding box of a set of points.</summary>
    internal static LayoutBox BoundsOf(System.Collections.Generic.IEnumerable<CadPoint> points)
    {
        // The input is materialised once because the next line walks it four times, and a lazy
        // sequence would otherwise be re-run for each pass. An empty input makes Min throw
        // InvalidOperationException, so callers must pass at least one point.
        var ps = points.ToArray();
        // Each axis is reduced on its own, so the corners need not be input points: (1,5) and
        // (4,2) give Left 1, Bottom 2, Right 4, Top 5.
        return new LayoutBox(ps.Min(v => v.X), ps.Min(v => v.Y), ps.Max(v => v.X), ps.Max(v => v.Y));
    }

    /// <summary>A box grown by a depth on every side.</summary>
    internal static LayoutBox Grow(LayoutBox b, double d) => new(b.Left - d, b.Bottom - d, b.Right + d, b.Top + d);

    /// <summary>Whether a point lies in a box.</summary>
    internal static bool Contains(LayoutBox b, CadPoint p) => p.X >= b.Left && p.X <= b.Right && p.Y >= b.Bottom && p.Y <= b.Top;

    /// <summary>The two corners of a circle's bounding square, axis aligned.</summary>
    internal static System.Collections.Generic.IEnumerable<CadPoint> CircleCorners(CadPoint c, double r)
    {
        // This is the lower-left corner. For centre (10,0) and radius 3 it is (7,-3).
        yield return new(c.X - r, c.Y - r);
        // This is the upper-right corner, (13,3) in the same example. Passed to BoundsOf, the two
        // corners give the circle's square box.
        yield return new(c.X + r, c.Y + r);
    }

    /// <summary>
    /// A disc outline: the segment it belongs to, its diameter, its side and the row it is drawn on.
    /// </summary>
    public sealed record DiscRow(int Segment, double Diameter, int Side, int Row);

    /// <summary>
    /// One roughness symbol, its leader and the symbol box it occupies.
    /// </summary>
    public sealed record RoughnessPlacement(RevolveRoughnessMark Mark, CadPoint Anchor, CadPoint Knee, int Direction, LayoutBox Box);

    /// <summary>
    /// Roughness symbols for a revolve body, the symbol box of the body's general symbol, an error when planning failed,
    /// and optional notes.
    /// </summary>
    public sealed record RoughnessPlan(RoughnessPlacement[] Marks, LayoutBox General, string? Error, string[]? Notes = null);

    /// <summary>
    /// One edge note, its leader and the box it needs.
    /// </summary>
    public sealed record EdgeNotePlacement(RevolveEdge Edge, string Text, CadPoint Anchor, CadPoint Knee, int Direction, double Width, LayoutBox Box, bool Forced);
}
