/*
 * A line segment between two points on a named layer.
 */
namespace RenvaTro.Domain;
public sealed record AssemblyLine(CadPoint Start, CadPoint End, string Layer);
