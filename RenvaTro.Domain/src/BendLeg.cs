namespace RenvaTro.Domain;

/// <summary>一段折弯臂的两侧轮廓线。</summary>
public sealed record BendLeg(PlateEdge Left, PlateEdge Right, int Quarter, CadPoint MidStart, CadPoint MidEnd)
{
}
