/*
 * Adds and verifies thin extension lines that run from the ends of a cut or rounded corner through
 * the sharp corner a dimension measures to. AddVirtualCorners works on existing entities inside
 * the caller's transaction. It gathers edges and dimension extension-line origins, and finds
 * origins that lie only on the extensions of two straight edges joined by a third edge. It then
 * appends lines for those origins and returns their handles. The Check methods recompute the
 * expected corners from plate or revolve arguments, and throw CadOperationException through
 * CheckRound or CheckStroke when the text or lines do not match.
 */
namespace RenvaTro.AutoCAD;
internal static class DimensionPresentation
{
    /// <summary>
    /// Distance tolerance for every point match and collinearity test; the extension-line length
    /// minimum also subtracts it.
    /// </summary>
    private const double Eps = 1e-6;
    /// <summary>
    /// Straight is false for arcs and bulged polyline segments; only straight edges are extended
    /// toward corners.
    /// </summary>
    private sealed record Edge(Autodesk.AutoCAD.Geometry.Point3d A, Autodesk.AutoCAD.Geometry.Point3d B, bool Straight);
    private static Edge[] Edges(IEnumerable<Autodesk.AutoCAD.DatabaseServices.Entity> entities)
    {
        List<Edge> result = new();
        foreach (Autodesk.AutoCAD.DatabaseServices.Entity entity in entities)
        {
            if (entity is Autodesk.AutoCAD.DatabaseServices.Line line) result.Add(new(line.StartPoint, line.EndPoint, true));
            else if (entity is Autodesk.AutoCAD.DatabaseServices.Arc arc) result.Add(new(arc.StartPoint, arc.EndPoint, false));
            else if (entity is Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
                for (int i = 0; i < (polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1); i++) result.Add(new(polyline.GetPoint3dAt(i), polyline.GetPoint3dAt((i + 1) % polyline.NumberOfVertices), Math.Abs(polyline.GetBulgeAt(i)) < 1e-10));
        }
        return result.ToArray();
    }
    /// <summary>
    /// Only rotated and aligned dimensions contribute points, their two extension-line origins;
    /// corners measured by other dimension types are never treated as dimensioned.
    /// </summary>
    private static Autodesk.AutoCAD.Geometry.Point3d[] References(IEnumerable<Autodesk.AutoCAD.DatabaseServices.Dimension> dimensions) => dimensions.SelectMany(d => d switch
    {
        Autodesk.AutoCAD.DatabaseServices.RotatedDimension rotated => new[] { rotated.XLine1Point, rotated.XLine2Point },
        Autodesk.AutoCAD.DatabaseServices.AlignedDimension aligned => new[] { aligned.XLine1Point, aligned.XLine2Point },
        _ => Array.Empty<Autodesk.AutoCAD.Geometry.Point3d>()
    }).ToArray();
    /// <summary>
    /// Z component of the 2D cross product, so all geometry is treated as lying in the XY plane;
    /// zero means parallel, and dividing by a length gives a point's distance from a line.
    /// </summary>
    private static double Cross(Autodesk.AutoCAD.Geometry.Vector3d a, Autodesk.AutoCAD.Geometry.Vector3d b) => a.X * b.Y - a.Y * b.X;
    internal static bool IsRound(Autodesk.AutoCAD.DatabaseServices.Dimension d) => d is Autodesk.AutoCAD.DatabaseServices.RadialDimension or Autodesk.AutoCAD.DatabaseServices.DiametricDimension;
    internal static string[] AddVirtualCorners(
        Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tx,
        IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> sourceIds,
        IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> dimensionIds, double scale)
    {
        // Duplicate and erased ids are dropped, and non-entities are filtered out after opening.
        Autodesk.AutoCAD.DatabaseServices.Entity[] ents = sourceIds.Distinct().Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
            .OfType<Autodesk.AutoCAD.DatabaseServices.Entity>().ToArray();
        Edge[] edges = Edges(ents);
        List<(Autodesk.AutoCAD.Geometry.Point3d A, Autodesk.AutoCAD.Geometry.Point3d B)> added = new();
        List<string> ids = new();
        Autodesk.AutoCAD.Geometry.Point3d[] existing = References(dimensionIds.Distinct().Where(id => !id.IsErased)
            .Select(id => tx.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
            .OfType<Autodesk.AutoCAD.DatabaseServices.Dimension>());
        for (int corner = 0; corner < existing.Length; corner++)
        {
            Autodesk.AutoCAD.Geometry.Point3d point = existing[corner];
            // A reference point on or inside a circle, or at an edge endpoint, is a real feature
            // point and needs no extension line.
            if (ents.OfType<Autodesk.AutoCAD.DatabaseServices.Circle>().Any(c => c.Center.DistanceTo(point) <= c.Radius + Eps)
                || edges.Any(e => e.A.DistanceTo(point) < Eps || e.B.DistanceTo(point) < Eps)) continue;
            // Keeps straight, non-degenerate edges whose infinite line passes through the point
            // while the point lies outside the segment. Example: edge (5,0)-(100,0) and point
            // (0,0) give parameter -475/9025 ≈ -0.053, so the edge is kept.
            Edge[] incident = edges.Where(e => e.Straight && e.A.DistanceTo(e.B) > Eps).Where(e =>
            {
                Autodesk.AutoCAD.Geometry.Vector3d delta = e.B - e.A, toPoint = point - e.A;
                double parameter = toPoint.DotProduct(delta) / delta.LengthSqrd;
                return Math.Abs(Cross(toPoint, delta)) / delta.Length < Eps && parameter is < 0 or > 1;
            }).ToArray();
            // Both orderings of each pair are visited; the added list stops the second ordering
            // from drawing the same lines again.
            foreach (Edge ea in incident) foreach (Edge eb in incident)
            {
                // Parallel edges cannot meet at a corner.
                if (ReferenceEquals(ea, eb) || Math.Abs(Cross((ea.A - ea.B).GetNormal(), (eb.A - eb.B).GetNormal())) < 1e-7) continue;
                Autodesk.AutoCAD.Geometry.Point3d pa = ea.A.DistanceTo(point) < ea.B.DistanceTo(point) ? ea.A : ea.B;
                Autodesk.AutoCAD.Geometry.Point3d pb = eb.A.DistanceTo(point) < eb.B.DistanceTo(point) ? eb.A : eb.B;
                // The corner counts as cut only when a third edge, straight or arc, joins the two
                // near endpoints, as a chamfer or fillet does, for example between (5,0) and (0,5)
                // around the point (0,0).
                if (!edges.Any(e => !ReferenceEquals(e, ea) && !ReferenceEquals(e, eb) && ((e.A.DistanceTo(pa) < Eps && e.B.DistanceTo(pb) < Eps) || (e.B.DistanceTo(pa) < Eps && e.A.DistanceTo(pb) < Eps)))) continue;
                foreach (Autodesk.AutoCAD.Geometry.Point3d start in new[] { pa, pb })
                {
                    // The line runs from the edge end through the corner and 2·scale past it; with
                    // scale 1, start (5,0) and corner (0,0) give end (-2,0), more than the
                    // 0.5·scale overshoot CheckStroke requires.
                    Autodesk.AutoCAD.Geometry.Point3d end = point + (point - start).GetNormal() * (2 * scale);
                    if (added.Any(e => e.A.DistanceTo(start) < Eps && e.B.DistanceTo(end) < Eps)) continue;
                    using Autodesk.AutoCAD.DatabaseServices.Line line = new(start, end);
                    // Uses the same layer name CheckStroke searches for; the handle strings
                    // collected here are the method's result.
                    Autodesk.AutoCAD.DatabaseServices.ObjectId id = BasicGeometryExecutor.Append(db, tx, line, "2细线层", "thin");
                    line.ColorIndex = 256; line.Linetype = "ByLayer"; ids.Add(id.Handle.ToString()); added.Add((start, end));
                }
            }
        }
        return ids.ToArray();
    }
    internal static void CheckRound(IEnumerable<Autodesk.AutoCAD.DatabaseServices.Entity> entities)
    {
        // Every radial or diametric dimension needs horizontal inside and outside text, Dimtmove 0
        // and zero text rotation; the first one that fails throws.
        foreach (Autodesk.AutoCAD.DatabaseServices.Dimension d in entities.OfType<Autodesk.AutoCAD.DatabaseServices.Dimension>().Where(IsRound))
            if (!d.Dimtih || !d.Dimtoh || d.Dimtmove != 0 || Math.Abs(d.TextRotation) > 1e-8)
                throw new CadOperationException("drawing_feature_missing", "圆尺寸文字未保持水平；本次事务未提交。");
    }

    internal static void CheckPlateCorners(RenvaTro.Domain.PlateDrawingArguments p, RenvaTro.Domain.CadPoint at,
        IReadOnlyList<Autodesk.AutoCAD.DatabaseServices.Entity> entities, double scale)
    {
        CheckRound(entities);
        // Round-dimension text is still checked above even when dimensions are off.
        if (!p.Dimensions) return;
        Autodesk.AutoCAD.Geometry.Point3d[] refs = null!;
        double r = 0;
        if (p.Profile is { } profile)
        {
            List<RenvaTro.Domain.PathSegment> profileSegments = profile.Segments.ToList();
            // Profile points are relative to profile.Start, which is itself offset by at; each
            // segment's Dx, Dy advances the cursor, and a segment with a Radius is an arc.
            Autodesk.AutoCAD.Geometry.Point3d cursor = new(at.X + profile.Start.X, at.Y + profile.Start.Y, 0);
            List<(Autodesk.AutoCAD.Geometry.Point3d A, Autodesk.AutoCAD.Geometry.Point3d B, bool Straight)> profileEdges = new();
            foreach (RenvaTro.Domain.PathSegment segment in profileSegments)
            {
                Autodesk.AutoCAD.Geometry.Point3d next = cursor + new Autodesk.AutoCAD.Geometry.Vector3d(segment.Dx, segment.Dy, 0);
                profileEdges.Add((cursor, next, segment.Radius is null));
                cursor = next;
            }
            Autodesk.AutoCAD.Geometry.Point3d profileStart = new(at.X + profile.Start.X, at.Y + profile.Start.Y, 0);
            if (profile.CloseWithLine)
            {
                profileEdges.Add((cursor, profileStart, true));
            }
            refs = References(entities.OfType<Autodesk.AutoCAD.DatabaseServices.Dimension>());
            // Indices wrap, so the first edge's previous edge is the last one; the straight
            // neighbours on either side of each edge are intersected as infinite lines.
            for (int index = 0; index < profileEdges.Count; index++)
            {
                (Autodesk.AutoCAD.Geometry.Point3d PreviousA, Autodesk.AutoCAD.Geometry.Point3d PreviousB, bool PreviousStraight) previous =
                    profileEdges[(index + profileEdges.Count - 1) % profileEdges.Count];
                (Autodesk.AutoCAD.Geometry.Point3d NextA, Autodesk.AutoCAD.Geometry.Point3d NextB, bool NextStraight) segment = profileEdges[index];
                (Autodesk.AutoCAD.Geometry.Point3d NextA, Autodesk.AutoCAD.Geometry.Point3d NextB, bool NextStraight) next =
                    profileEdges[(index + 1) % profileEdges.Count];
                if (!previous.PreviousStraight || !next.NextStraight) continue;
                Autodesk.AutoCAD.Geometry.Vector3d firstDirection = previous.PreviousB - previous.PreviousA;
                Autodesk.AutoCAD.Geometry.Vector3d secondDirection = next.NextB - next.NextA;
                double denominator = Cross(firstDirection, secondDirection);
                if (Math.Abs(denominator) < 1e-8) continue;
                // firstParameter places the intersection along the previous edge, and
                // secondParameter places it along the next edge from its start. Example: previous
                // (0,10)-(0,5) and next (5,0)-(20,0) give denominator 75, firstParameter 150/75 =
                // 2, secondParameter -25/75 and corner (0,0).
                double firstParameter = Cross(next.NextA - previous.PreviousA, secondDirection) / denominator;
                double secondParameter = Cross(next.NextA - previous.PreviousA, firstDirection) / denominator;
                // The corner must lie past the end of the previous edge and before the start of
                // the next edge, so the middle edge cuts it off.
                if (firstParameter <= 1 + Eps || secondParameter >= -Eps) continue;
                Autodesk.AutoCAD.Geometry.Point3d corner = previous.PreviousA + firstDirection * firstParameter;
                if (!refs.Any(point => point.DistanceTo(corner) < Eps)) continue;
                // Both ends of the cutting edge need a thin line through the dimensioned corner.
                CheckStroke(entities, segment.NextA, corner, scale);
                CheckStroke(entities, segment.NextB, corner, scale);
            }
            return;
        }

        // A plain rectangle uses the larger of C and R as the reach of the cut along each side;
        // zero or less means sharp corners and nothing to check.
        if (Math.Max(p.C, p.R) <= 0) return;
        r = Math.Max(p.C, p.R);
        refs = References(entities.OfType<Autodesk.AutoCAD.DatabaseServices.Dimension>());
        // Each tuple gives a rectangle corner relative to at and the inward x and y signs.
        // Example: corner (0,0) with r 5 checks strokes starting at (5,0) and (0,5).
        foreach ((double cx, double cy, double directionX, double directionY) in new[]
            { (0.0, 0.0, 1.0, 1.0), (p.W, 0.0, -1.0, 1.0), (p.W, p.H, -1.0, -1.0), (0.0, p.H, 1.0, -1.0) })
        {
            Autodesk.AutoCAD.Geometry.Point3d corner = new(at.X + cx, at.Y + cy, 0);
            if (!refs.Any(point => point.DistanceTo(corner) < Eps)) continue;
            CheckStroke(entities, corner + new Autodesk.AutoCAD.Geometry.Vector3d(directionX * r, 0, 0), corner, scale);
            CheckStroke(entities, corner + new Autodesk.AutoCAD.Geometry.Vector3d(0, directionY * r, 0), corner, scale);
        }
    }

    internal static void CheckRevolveCorners(RenvaTro.Domain.RevolveDrawingArguments p, RenvaTro.Domain.CadPoint axis, bool stacked,
        IReadOnlyList<Autodesk.AutoCAD.DatabaseServices.Entity> entities, double scale)
    {
        CheckRound(entities);
        if (!p.Dimensions) return;
        Autodesk.AutoCAD.Geometry.Point3d[] refs = References(entities.OfType<Autodesk.AutoCAD.DatabaseServices.Dimension>());
        double length = p.Segments.Sum(s => s.L);
        // Maps axial offset o and radial offset y to drawing space; when stacked, the axis runs
        // along +Y and radial offsets go toward −X.
        Autodesk.AutoCAD.Geometry.Point3d P(double o, double y) => stacked ? new(axis.X - y, axis.Y + o, 0) : new(axis.X + o, axis.Y + y, 0);
        // The two ends are offset 0 with the first segment's radius stepping along +o, and the
        // total length with the last segment's radius stepping along −o; each end uses the cut
        // RevolveEdges.EndCut returns for it, on both sides of the axis.
        foreach ((double o, double y, double direction, double cut) in new[] { (0.0, p.Segments[0].D / 2, 1.0, RenvaTro.Domain.RevolveEdges.EndCut(p, false)),
            (length, p.Segments[^1].D / 2, -1.0, RenvaTro.Domain.RevolveEdges.EndCut(p, true)) })
        foreach (double sign in new[] { -1.0, 1.0 })
        {
            Autodesk.AutoCAD.Geometry.Point3d corner = P(o, sign * y);
            // A cut of zero or less means a sharp end corner, and undimensioned corners are
            // skipped as well.
            if (cut <= 0 || !refs.Any(point => point.DistanceTo(corner) < Eps)) continue;
            // One stroke starts where the cut meets the outer surface, and the other starts where
            // it meets the end face.
            CheckStroke(entities, P(o + direction * cut, sign * y), corner, scale);
            CheckStroke(entities, P(o, sign * (y - cut)), corner, scale);
        }
    }

    internal static void CheckStroke(IReadOnlyList<Autodesk.AutoCAD.DatabaseServices.Entity> entities,
        Autodesk.AutoCAD.Geometry.Point3d start, Autodesk.AutoCAD.Geometry.Point3d corner, double scale)
    {
        Autodesk.AutoCAD.Geometry.Vector3d direction = (corner - start).GetNormal();
        // Either end of a thin-layer line may sit at start, so the line's drawing direction does
        // not matter.
        if (!entities.OfType<Autodesk.AutoCAD.DatabaseServices.Line>().Any(l => l.Layer == "2细线层" &&
            ((l.StartPoint.DistanceTo(start) < Eps && Ok(l.EndPoint))
            || (l.EndPoint.DistanceTo(start) < Eps && Ok(l.StartPoint)))))
            throw new CadOperationException("drawing_feature_missing", $"标注缺少理论交点({corner.X:0.###},{corner.Y:0.###})的细实线延长线；本次事务未提交。");
        // Ok needs the far end on the start-to-corner line and at least 0.5·scale beyond the
        // corner. Example: start (5,0), corner (0,0) and scale 1 accept end (-2,0) but reject
        // (-0.3,0).
        bool Ok(Autodesk.AutoCAD.Geometry.Point3d end) => Math.Abs(Cross(end - corner, direction)) < Eps
            && (end - corner).DotProduct(direction) >= 0.5 * scale - Eps;
    }
}
