/*
 * Plans trimming or extending a straight target line to a straight boundary. Solve returns the
 * crossing and its parameter along each line, where 0 is the start and 1 is the end. Each planner
 * checks those parameters and moves one endpoint of the target to the crossing, copying the other
 * endpoint unchanged.
 */
namespace RenvaTro.Domain;

/// <summary>Changes only the boundary-side endpoint of a target line; the far endpoint stays fixed.</summary>
public sealed record LineTrimResult(CadPoint Start, CadPoint End, CadPoint Intersection);

/// <summary>Pure finite-boundary line trim geometry.</summary>
public static class LineTrimGeometry
{
    public static LineTrimResult Plan(CadPoint targetStart, CadPoint targetEnd, CadPoint boundaryStart, CadPoint boundaryEnd, bool keepStart)
    {
        var intersection = FiniteLineIntersection.Solve(targetStart, targetEnd, boundaryStart, boundaryEnd);
        // The crossing must lie strictly inside the target, so a crossing at an endpoint is
        // rejected; the boundary's ends count, within slack. Target (0,0)-(10,0) with boundary
        // (4,-1)-(4,1) gives t=0.4, and keepStart returns (0,0)-(4,0).
        if (intersection.TargetParameter <= 1e-9 || intersection.TargetParameter >= 0.999999999 || intersection.BoundaryParameter < -1e-9 || intersection.BoundaryParameter > 1.000000001)
            throw new ArgumentException("边界线须穿过目标线内部，且交点位于边界线段上。");
        return keepStart
            ? new LineTrimResult(targetStart, intersection.Point, intersection.Point)
            : new LineTrimResult(intersection.Point, targetEnd, intersection.Point);
    }
}

/// <summary>Pure finite line-to-line extend planning. The boundary itself is never changed by the plan.</summary>
public static class LineExtendGeometry
{
    public static LineTrimResult Plan(CadPoint targetStart, CadPoint targetEnd, CadPoint boundaryStart, CadPoint boundaryEnd, bool extendStart)
    {
        var intersection = FiniteLineIntersection.Solve(targetStart, targetEnd, boundaryStart, boundaryEnd);
        // The crossing must lie past the chosen end. Target (0,0)-(10,0) with a boundary at x=-3
        // gives t=-0.3, so extendStart moves the start to (-3,0).
        var onNamedEnd = extendStart ? intersection.TargetParameter < -1e-9 : intersection.TargetParameter > 1.000000001;
        if (intersection.BoundaryParameter is < -1e-9 or > 1.000000001 || !onNamedEnd)
            throw new ArgumentException("边界线须落在目标线指定端的延长线上，且交点位于边界线段上。");
        return extendStart
            ? new LineTrimResult(intersection.Point, targetEnd, intersection.Point)
            : new LineTrimResult(targetStart, intersection.Point, intersection.Point);
    }
}

internal sealed record FiniteLineIntersection(CadPoint Point, double TargetParameter, double BoundaryParameter)
{
    public static FiniteLineIntersection Solve(CadPoint targetStart, CadPoint targetEnd, CadPoint boundaryStart, CadPoint boundaryEnd)
    {
        if (!targetStart.IsFinite || !targetEnd.IsFinite || !boundaryStart.IsFinite || !boundaryEnd.IsFinite || targetStart == targetEnd || boundaryStart == boundaryEnd)
            throw new ArgumentException("需要两条有效的二维直线。");
        var dx = targetEnd.X - targetStart.X;
        var dy = targetEnd.Y - targetStart.Y;
        var bx = boundaryEnd.X - boundaryStart.X;
        var by = boundaryEnd.Y - boundaryStart.Y;
        // This is the cross product of the two directions. It is compared with the product of the
        // lengths, so the parallel test depends on angle rather than line size.
        var denominator = dx * by - dy * bx;
        var scale = Math.Sqrt(dx * dx + dy * dy) * Math.Sqrt(bx * bx + by * by);
        if (!double.IsFinite(scale) || scale == 0 || Math.Abs(denominator) <= scale * 1e-10)
            throw new ArgumentException("两条直线平行或近似平行，无法确定交点。");
        var offsetX = boundaryStart.X - targetStart.X;
        var offsetY = boundaryStart.Y - targetStart.Y;
        // In the trim example, the denominator is 20 and the offset is (4,-1). That gives targetT
        // = 8/20 = 0.4 and boundaryT = 10/20 = 0.5.
        var targetT = (offsetX * by - offsetY * bx) / denominator;
        var boundaryT = (offsetX * dy - offsetY * dx) / denominator;
        var point = new CadPoint(targetStart.X + targetT * dx, targetStart.Y + targetT * dy);
        if (!point.IsFinite || Math.Abs(point.X) > 1e9 || Math.Abs(point.Y) > 1e9) throw new ArgumentException("交点超出安全坐标范围。");
        return new FiniteLineIntersection(point, targetT, boundaryT);
    }
}
