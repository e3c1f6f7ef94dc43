/*
 * Records that describe the expected geometry (lines, circles, arcs and their centre-line and
 * hidden variants) for checking a finished drawing.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;



/// <summary>
/// Expected geometry to be produced by a drawing, derived from the <i>plan</i> (never from the
/// input DWG itself). Used by the app's post-draw verification to tell a genuinely finished drawing
/// from an open-but-unmodified blank file. Empty lists mean "no requirement".
/// </summary>
public sealed record ExampleSegment(CadPoint Start, CadPoint End, bool Thin = false);
public sealed record ExampleCircle(CadPoint Center, double Radius);
public sealed record ExampleArc(CadPoint Center, double Radius, double StartAngle, double EndAngle, bool Thin = false);
/// <summary>
/// Lines and Circles must be given; arcs, centre lines, hidden lines and hidden circles default to
/// null when omitted.
/// </summary>
public sealed record ExampleGeometry(ExampleSegment[] Lines, ExampleCircle[] Circles, ExampleArc[]? Arcs = null,
    ExampleSegment[]? CenterLines = null, ExampleSegment[]? HiddenLines = null, ExampleCircle[]? HiddenCircles = null);
