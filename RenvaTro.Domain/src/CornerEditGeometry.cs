/*
 * Computes the geometry for chamfering or filleting the corner where two lines meet. Plan
 * validates the inputs and finds the single shared endpoint. It then measures the same distance
 * along each line from the corner to get the connector points. For a fillet it also derives the
 * arc center and start and end angles. It returns both lines with their corner end replaced by
 * their connector.
 */
namespace RenvaTro.Domain;

/// <summary>两条二维线在共享端点处的倒角/圆角几何。</summary>
public sealed record CornerEditResult(CadPoint FirstStart, CadPoint FirstEnd, CadPoint SecondStart, CadPoint SecondEnd,
    CadPoint ConnectorStart, CadPoint ConnectorEnd, CadPoint? ArcCenter, double ArcStartAngle, double ArcEndAngle);

public static class CornerEditGeometry
{
    public static CornerEditResult Plan(CadPoint firstStart, CadPoint firstEnd,
        CadPoint secondStart, CadPoint secondEnd, double size, bool fillet)
    {
        if (!firstStart.IsFinite || !firstEnd.IsFinite || !secondStart.IsFinite || !secondEnd.IsFinite
            || firstStart == firstEnd || secondStart == secondEnd || !double.IsFinite(size) || size <= 0)
            throw new ArgumentException("倒角/圆角需要两条有效的二维直线和正数尺寸。");

        // All four endpoint pairings are tested, and exactly one must match; lines that coincide
        // at both ends are rejected along with disjoint ones.
        var shared = new[]
        {
            (FirstIsStart: true, SecondIsStart: true, Same: Same(firstStart, secondStart)),
            (FirstIsStart: true, SecondIsStart: false, Same: Same(firstStart, secondEnd)),
            (FirstIsStart: false, SecondIsStart: true, Same: Same(firstEnd, secondStart)),
            (FirstIsStart: false, SecondIsStart: false, Same: Same(firstEnd, secondEnd))
        }.Where(item => item.Same).ToArray();
        if (shared.Length != 1) throw new ArgumentException("两条线必须恰好共享一个端点。");

        var (firstIsStart, secondIsStart, _) = shared[0];
        CadPoint corner = firstIsStart ? firstStart : firstEnd;
        CadPoint firstOther = firstIsStart ? firstEnd : firstStart;
        CadPoint secondOther = secondIsStart ? secondEnd : secondStart;
        double firstLength = Length(firstOther.X - corner.X, firstOther.Y - corner.Y);
        double secondLength = Length(secondOther.X - corner.X, secondOther.Y - corner.Y);
        // Unit directions point away from the corner along each line.
        double firstDirectionX = (firstOther.X - corner.X) / firstLength;
        double firstDirectionY = (firstOther.Y - corner.Y) / firstLength;
        double secondDirectionX = (secondOther.X - corner.X) / secondLength;
        double secondDirectionY = (secondOther.Y - corner.Y) / secondLength;
        // The dot product is clamped before Acos so that rounding just past ±1 does not produce
        // NaN.
        double interior = Math.Acos(Math.Clamp(firstDirectionX * secondDirectionX + firstDirectionY * secondDirectionY, -1, 1));
        if (!double.IsFinite(interior) || interior <= 0.000001 || Math.PI - interior <= 0.000001)
            throw new ArgumentException("两条线夹角过小或接近直线，无法生成稳定倒角/圆角。");

        // For a fillet, the tangent distance is radius / tan(θ/2), so θ=90° and r=5 give 5. A
        // chamfer cuts back both lines by size.
        double distance = fillet ? size / Math.Tan(interior / 2) : size;
        // The distance must stay at least 1e-8 short of each line's length, so each trimmed line
        // keeps positive length.
        if (!double.IsFinite(distance) || distance <= 0 || distance >= firstLength - 1e-8 || distance >= secondLength - 1e-8)
            throw new ArgumentException("倒角距离或圆角半径超出线段可用长度。");

        var firstConnector = new CadPoint(corner.X + distance * firstDirectionX, corner.Y + distance * firstDirectionY);
        var secondConnector = new CadPoint(corner.X + distance * secondDirectionX, corner.Y + distance * secondDirectionY);
        CadPoint? arcCenter = null;
        double arcStart = 0, arcEnd = 0;
        if (fillet)
        {
            // Normalizing u1+u2 gives the angle bisector, and the center lies r/sin(θ/2) along it;
            // for θ=90° and r=5 that is about 7.07 from the corner.
            double bisector = Length(firstDirectionX + secondDirectionX, firstDirectionY + secondDirectionY);
            double tangentLength = size / Math.Sin(interior / 2);
            var center = new CadPoint(corner.X + (firstDirectionX + secondDirectionX) / bisector * tangentLength,
                corner.Y + (firstDirectionY + secondDirectionY) / bisector * tangentLength);
            arcCenter = center;
            double angleA = Math.Atan2(firstConnector.Y - center.Y, firstConnector.X - center.X);
            double angleB = Math.Atan2(secondConnector.Y - center.Y, secondConnector.X - center.X);
            // The cross-product sign orders the angles so that sweeping from start to end in
            // increasing angle traces the short arc facing the corner. For directions (1,0) and
            // (0,1) with r=5, this gives start 180° and end 270°.
            if (firstDirectionX * secondDirectionY - firstDirectionY * secondDirectionX > 0)
            {
                arcStart = Normalize(angleB);
                arcEnd = Normalize(angleA);
            }
            else
            {
                arcStart = Normalize(angleA);
                arcEnd = Normalize(angleB);
            }
        }

        // Every new point must be finite and within ±1e9 on both axes.
        if (!Safe(firstConnector) || !Safe(secondConnector) || (arcCenter is { } finishedCenter && !Safe(finishedCenter)))
            throw new ArgumentException("新几何超出安全坐标范围。");
        // Only the endpoint that was the corner moves to its connector; each line's far end is
        // kept.
        return new CornerEditResult(firstIsStart ? firstConnector : firstStart, firstIsStart ? firstEnd : firstConnector,
            secondIsStart ? secondConnector : secondStart, secondIsStart ? secondEnd : secondConnector,
            firstConnector, secondConnector, arcCenter, arcStart, arcEnd);
    }

    /// <summary>
    /// Endpoints within 1e-7 of each other count as the same point.
    /// </summary>
    private static bool Same(CadPoint a, CadPoint b) => Length(a.X - b.X, a.Y - b.Y) <= 1e-7;
    private static double Length(double x, double y) => Math.Sqrt(x * x + y * y);
    private static bool Safe(CadPoint point) => point.IsFinite && Math.Abs(point.X) <= 1e9 && Math.Abs(point.Y) <= 1e9;
    /// <summary>
    /// Maps any angle into [0, 2π). The % operator keeps the sign, so negative results get 2π
    /// added; -π/2 becomes 3π/2.
    /// </summary>
    private static double Normalize(double angle)
    {
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }
}
