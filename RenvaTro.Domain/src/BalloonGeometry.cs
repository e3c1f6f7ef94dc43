/*
 * Computes draft callout geometry from a part point and a chosen callout position: either a circle
 * whose leader stops at the circle's edge, or a horizontal line whose leader runs to the line's
 * end nearer the part. The ForFrame methods check the frame scale with DrawingScale.Valid,
 * multiply the 1:1 draft sizes by it and pass them to Create or CreateLine. Those two validate
 * points and sizes, then return an immutable Layout carrying a fixed review status string. Bad
 * input always throws and is never clamped.
 */
namespace RenvaTro.Domain;

public static class BalloonGeometry
{
    /// <summary>
    /// Sizes at 1:1 in millimetres, scaled by the frame scale; a scale of 100 gives a 1000 mm
    /// circle with 500 mm text.
    /// </summary>
    public const double DraftDiameter = 10;
    public const double DraftTextHeight = 5;
    /// <summary>
    /// Subtracted from the leader length in Create, so at zero the leader ends exactly on the
    /// circle's edge.
    /// </summary>
    public const double DraftLeaderGap = 0;
    public const double DraftLineLength = 10;
    public const double DraftTextGap = 1;
    public const double DraftDotDiameter = 1;

    public static RenvaTro.Domain.BalloonGeometry.Layout CreateLineForFrame(RenvaTro.Domain.BalloonGeometry.Point partPoint, RenvaTro.Domain.BalloonGeometry.Point lineCenter, double frameScale)
    {
        if (!DrawingScale.Valid(frameScale)) throw new ArgumentOutOfRangeException(nameof(frameScale), "图框比例须为 1:1 至 1:10000，或 2:1、5:1、10:1。");
        return CreateLine(partPoint, lineCenter, DraftLineLength * frameScale, DraftTextHeight * frameScale, DraftDotDiameter * frameScale);
    }

    public static RenvaTro.Domain.BalloonGeometry.Layout CreateLine(RenvaTro.Domain.BalloonGeometry.Point partPoint, RenvaTro.Domain.BalloonGeometry.Point lineCenter, double length = DraftLineLength, double textHeight = DraftTextHeight, double dotDiameter = DraftDotDiameter)
    {
        ValidatePoint(partPoint, nameof(partPoint));
        ValidatePoint(lineCenter, nameof(lineCenter));
        if (!double.IsFinite(length) || length <= 0 || length > 100_000) throw new ArgumentOutOfRangeException(nameof(length), "球标横线长度必须大于 0 且不超过最大图框比例对应的长度。");
        if (!double.IsFinite(textHeight) || textHeight <= 0 || textHeight > length) throw new ArgumentOutOfRangeException(nameof(textHeight), "序号字高必须大于 0 且不超过横线长度。");
        if (!double.IsFinite(dotDiameter) || dotDiameter <= 0 || dotDiameter > length) throw new ArgumentOutOfRangeException(nameof(dotDiameter), "零件端圆点直径必须大于 0 且不超过横线长度。");
        // A line centre at or right of the part gives +1, so the left end faces the part;
        // otherwise the right end does.
        var direction = lineCenter.X >= partPoint.X ? 1 : -1;
        // Part (0,0), centre (50,20), length 10 gives a near end of (45,20).
        var lineNear = new RenvaTro.Domain.BalloonGeometry.Point(lineCenter.X - direction * length / 2, lineCenter.Y);
        var dx = lineNear.X - partPoint.X; var dy = lineNear.Y - partPoint.Y;
        // The leader must be longer than the part-end dot; a non-finite dx catches coordinate
        // overflow.
        if (!double.IsFinite(dx) || Math.Sqrt(dx * dx + dy * dy) <= dotDiameter) throw new ArgumentException("球标横线必须与零件端点分离，且引线长度应大于零件端圆点直径。");
        // Line layouts reuse BubbleCenter for the line centre and Diameter for the line length.
        return new(partPoint, lineCenter, lineNear, length, textHeight, "待审核布局草案", "line", dotDiameter);
    }

    public static RenvaTro.Domain.BalloonGeometry.Layout CreateForFrame(
        RenvaTro.Domain.BalloonGeometry.Point partPoint,
        RenvaTro.Domain.BalloonGeometry.Point bubbleCenter,
        double frameScale)
    {
        if (!DrawingScale.Valid(frameScale))
            throw new ArgumentOutOfRangeException(nameof(frameScale), "图框比例须为 1:1 至 1:10000，或 2:1、5:1、10:1。");
        return Create(partPoint, bubbleCenter, DraftDiameter * frameScale, DraftTextHeight * frameScale);
    }

    public static RenvaTro.Domain.BalloonGeometry.Layout Create(RenvaTro.Domain.BalloonGeometry.Point partPoint, RenvaTro.Domain.BalloonGeometry.Point bubbleCenter, double diameter = DraftDiameter, double textHeight = DraftTextHeight)
    {
        ValidatePoint(partPoint, nameof(partPoint));
        ValidatePoint(bubbleCenter, nameof(bubbleCenter));
        if (!double.IsFinite(diameter) || diameter <= 0 || diameter > 100_000) throw new ArgumentOutOfRangeException(nameof(diameter), "球标直径必须大于 0 且不超过最大图框比例对应的直径。");
        if (!double.IsFinite(textHeight) || textHeight <= 0 || textHeight > diameter) throw new ArgumentOutOfRangeException(nameof(textHeight), "序号字高必须大于 0 且不超过球标直径。");
        var dx = bubbleCenter.X - partPoint.X;
        var dy = bubbleCenter.Y - partPoint.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        var radius = diameter / 2;
        // Rejects part points inside or on the circle, which also keeps the division by distance
        // below away from zero.
        if (!double.IsFinite(distance) || distance <= radius) throw new ArgumentException("球标圆心必须与零件端点分离，且引线长度应大于球标半径。");
        var gap = distance - radius - DraftLeaderGap;
        // Part (0,0), centre (30,40), diameter 10: distance 50, gap 45, leader end (27,36), on the
        // circle's edge.
        var leaderEnd = new RenvaTro.Domain.BalloonGeometry.Point(partPoint.X + dx / distance * gap, partPoint.Y + dy / distance * gap);
        return new(partPoint, bubbleCenter, leaderEnd, diameter, textHeight, "待审核布局草案");
    }

    private static void ValidatePoint(RenvaTro.Domain.BalloonGeometry.Point point, string name)
    {
        ArgumentNullException.ThrowIfNull(point, name);
        // The one-billion bound keeps squared coordinate differences finite.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || Math.Abs(point.X) > 1_000_000_000 || Math.Abs(point.Y) > 1_000_000_000)
            throw new ArgumentOutOfRangeException(name, "球标坐标必须是有限且处于安全范围内的毫米坐标。");
    }

    public sealed record Point(double X, double Y);

    /// <summary>
    /// Create leaves Style as "circle" and DotDiameter as 0; CreateLine sets "line" and the dot
    /// size.
    /// </summary>
    public sealed record Layout(RenvaTro.Domain.BalloonGeometry.Point PartPoint, RenvaTro.Domain.BalloonGeometry.Point BubbleCenter, RenvaTro.Domain.BalloonGeometry.Point LeaderEnd, double Diameter, double TextHeight, string Status, string Style = "circle", double DotDiameter = 0);
}

public sealed record BalloonTarget(Guid Key, CadPoint Anchor);
public sealed record BalloonSpot(Guid Key, string Side, CadPoint Anchor, CadPoint LineCenter, CadPoint LeaderEnd);
