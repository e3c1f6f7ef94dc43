/*
 * Measures each view of a turned-part drawing and picks a label spot inside the part wall.
 * ViewBoxes starts one box per view from its geometry, gives each note, line, label and arrow to a
 * view, then encloses each view's points. InteriorPoint walks the segments along the axis, finds
 * the widest radial band clear of bore, keyways and bolt holes, and maps the winner onto the
 * drawing axis.
 */
namespace RenvaTro.Domain;

public static partial class RevolveDrawingTools
{
    /// <summary>Caixa de cada vista (contorno, círculos das pontas e seções de corte), ampliada pelas cotas, linhas,
    /// letreiros e setas que pertencem a ela.</summary>
    public static IReadOnlyList<LayoutBox> ViewBoxes(RevolveLayout layout)
    {
        var s = layout.Scale;
        // Order sets the result order: outline, all end circles as one box, the main section, then
        // the others.
        var cores = new List<LayoutBox> { BoundsOf(layout.OuterContour) };
        if (layout.EndCircles.Length > 0) cores.Add(BoundsOf(layout.EndCircles.SelectMany(c => CircleCorners(c.Center, c.Radius))));
        foreach (var cross in (layout.CrossSection != null ? new[] { layout.CrossSection } : Array.Empty<RevolveCrossGeometry>())
                     .Concat(layout.OtherSections ?? Array.Empty<RevolveCrossGeometry>()))
            cores.Add(BoundsOf(CircleCorners(cross.Center, cross.Radius)));

        // Each view's point list starts as its core's two corners.
        var boxes = cores.Select(core => new List<CadPoint> { new(core.Left, core.Bottom), new(core.Right, core.Top) }).ToList();
        var reach = cores.Select(Reach).ToArray();
        foreach (var note in layout.LinearNotes)
        {
            // A linear note goes to the view of its start, else of its end; a note in neither view
            // is dropped.
            var i = ViewOf(note.Start);
            if (i < 0) i = ViewOf(note.End);
            if (i >= 0) boxes[i].AddRange(new[] { note.Start, note.End, note.Position });
        }
        foreach (var note in layout.RoundNotes)
        {
            var i = ViewOf(note.Center);
            if (i >= 0) boxes[i].Add(note.Position);
        }
        foreach (var line in layout.Lines)
        {
            var i = ViewOf(line.Start);
            // A line counts only when both ends lie in the same view.
            if (i >= 0 && i == ViewOf(line.End)) boxes[i].AddRange(new[] { line.Start, line.End });
        }
        // Labels always join the nearest view, padded to a 14s by 6s rectangle.
        foreach (var label in layout.Labels) boxes[NearestView(label.Position)].AddRange(new[]
        {
            new CadPoint(label.Position.X - 7 * s, label.Position.Y - 3 * s),
            new CadPoint(label.Position.X + 7 * s, label.Position.Y + 3 * s)
        });
        foreach (var arrow in layout.SectionArrows) boxes[NearestView(arrow.Tip)].AddRange(new[] { arrow.Tail, arrow.Tip });
        return boxes.Select(BoundsOf).ToArray();

        // A view reaches 5s past its core, so the feature points that notes and lines start from
        // on its outline fall inside it.
        LayoutBox Reach(LayoutBox core) => Grow(core, 5 * s);
        // The first view whose reach holds the point, or -1.
        int ViewOf(CadPoint point) => Array.FindIndex(reach, box => Contains(box, point));
        // The view whose reach is nearest, 0 away when the point lies inside it.
        int NearestView(CadPoint point) => Enumerable.Range(0, reach.Length).MinBy(i =>
            Math.Pow(Math.Max(0, Math.Max(reach[i].Left - point.X, point.X - reach[i].Right)), 2) +
            Math.Pow(Math.Max(0, Math.Max(reach[i].Bottom - point.Y, point.Y - reach[i].Top)), 2));
    }

    /// <summary>Ponto dentro da parede da peça, longe do furo, dos rasgos de chaveta e da furação, no trecho com mais
    /// espaço; sem espaço livre, o meio da parede do primeiro trecho.</summary>
    public static CadPoint InteriorPoint(RevolveDrawingArguments p, RevolveLayout layout)
    {
        var margin = 2 * layout.Scale;
        // Half the widest keyway, or 0 without keyways, is the lowest usable radius.
        var pocket = (p.Keyways ?? Array.Empty<RevolveKeyway>()).Select(key => key.W / 2).DefaultIfEmpty(0).Max();
        var boltCircle = p.BoltCircle;
        // The bolt holes fill the ring from boltNearside to boltFarside.
        var boltNearside = boltCircle != null ? (boltCircle.Pcd - RevolveHoles.Width(boltCircle)) / 2 : 0;
        var boltFarside = boltCircle != null ? (boltCircle.Pcd + RevolveHoles.Width(boltCircle)) / 2 : 0;
        var reach = RevolveHoles.ReachCount(p);

        (double length, double offsetX, double offsetY)? best = null;
        double offsetX = 0;
        for (var i = 0; i < p.Segments.Length; i++)
        {
            var segment = p.Segments[i];
            var bottom = System.Math.Max(segment.Bore / 2, pocket) + margin;
            var top = segment.D / 2 - margin;
            // Segments before reach are crossed by the holes. With bore 20, D 100, margin 2, Pcd
            // 60 and width 10, the bands are 12–23 and 37–48; on a tie the inner band wins.
            if (i < reach)
            {
                (double bottom, double top) near = (bottom, System.Math.Min(top, boltNearside - margin)),
                         far = (System.Math.Max(bottom, boltFarside + margin), top);
                var fitting = near.top - near.bottom >= far.top - far.bottom ? near : far;
                (bottom, top) = fitting;
            }
            if (top > bottom)
            {
                // Capping at half the length stops a short, thick segment winning on thickness
                // alone.
                var length = System.Math.Min(top - bottom, segment.L / 2);
                if (best == null || length > best.Value.length) best = (length, offsetX + segment.L / 2, (bottom + top) / 2);
            }
            offsetX += p.Segments[i].L;
        }
        // Without a fit, this falls back to mid-wall in the middle of the first segment, so at
        // least one segment is needed.
        var (_, alongAxis, acrossAxis) = best ?? (0, p.Segments[0].L / 2, p.Segments[0].D / 4 + p.Segments[0].Bore / 4);
        var origin = layout.AxisStart;
        // A stacked layout runs the axis along Y; otherwise the radial offset is drawn below a
        // horizontal axis.
        return layout.Stacked ? new CadPoint(origin.X + acrossAxis, origin.Y + alongAxis) : new CadPoint(origin.X + alongAxis, origin.Y - acrossAxis);
    }
}
