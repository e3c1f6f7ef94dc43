/*
 * Places the six head corners on a circle of across-corners radius about the origin, starting
 * straight up and stepping 60° counterclockwise.
 */
namespace RenvaTro.Domain;

/// <summary>Head hexagon vertices for the built-in hex-head bolt.</summary>
public static class BuiltInBoltViews
{
    public static IReadOnlyList<CadPoint> HeadVertices(BuiltInHexBoltPart bolt)
    {
        // Across-flats 13 gives a radius of 7.506.
        double radius = bolt.HeadAcrossFlats / Math.Sqrt(3.0);
        return Enumerable.Range(0, 6).Select(i =>
            new CadPoint(radius * Math.Cos(Math.PI / 2.0 + i * Math.PI / 3.0),
                radius * Math.Sin(Math.PI / 2.0 + i * Math.PI / 3.0))).ToArray();
    }
}
