/*
 * One straight segment of flange geometry between two points, placed on a named layer.
 */
namespace RenvaTro.Domain;
public sealed record FlangeSegment(CadPoint Start, CadPoint End, string Layer);
