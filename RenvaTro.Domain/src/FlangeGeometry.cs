/*
 * Flange geometry held as two arrays: circles, and line segments that each carry their layer.
 */
namespace RenvaTro.Domain;
public sealed record FlangeGeometry(ExampleCircle[] Circles, FlangeSegment[] Lines);
