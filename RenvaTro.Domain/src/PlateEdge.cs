/*
 * One outline edge; Center, Radius and the degree members default to null or zero when omitted.
 */
namespace RenvaTro.Domain;

public sealed record PlateEdge(CadPoint Start, CadPoint End, CadPoint? Center = null, double Radius = 0,
    double StartDegrees = 0, double EndDegrees = 0);
