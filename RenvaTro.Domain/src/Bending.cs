using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>One hole placed on a rough sheet-metal leg, coordinates in sheet X/Y/Z mm.</summary>
public sealed record BendHolePlace(BendHole Hole, int Leg, CadPoint Center, CadPoint Along, CadPoint Normal, double[] Across, double FlatX, int Row = 0);

/// <summary>One neutral-axis arc of the flattened bend slab, coordinates in flat sheet mm.</summary>
public sealed record BendCircle(CadPoint Center, double Radius, string Layer);

/// <summary>A single bent plate: its sheet-metal section in a bent pose plus its flattened sheet-metal slab.</summary>
/// <param name="Frame">The inserted border frame.</param>
/// <param name="Scale">Scale of the drawing.</param>
/// <param name="Form">The bend form description.</param>
/// <param name="Section">The sheet-metal section.</param>
/// <param name="Thick">Thick solid lines.</param>
/// <param name="Thin">Thin lines.</param>
/// <param name="LinearNotes">Linear dimension notes in millimetres.</param>
/// <param name="LinearTexts">Linear note display text.</param>
/// <param name="RoundNotes">Radius notes.</param>
/// <param name="Bounds">Bounds of everything drawn.</param>
/// <param name="FlatLabel">Where the flat-length label is drawn.</param>
/// <param name="TechnicalPosition">Position of the technical-notes text block.</param>
/// <param name="TechnicalLines">Technical-notes text block lines.</param>
/// <param name="Title">The drawing name.</param>
/// <param name="FlatLength">Flattened sheet-metal length.</param>
/// <param name="Flat">The flattened sheet-metal slab's outline, in millimetres.</param>
/// <param name="Circles">Neutral-axis arcs of the flattened bend.</param>
/// <param name="Hidden">Hidden lines.</param>
/// <param name="Centers">Centerlines.</param>
public sealed record BendLayout(FrameOptions Frame, double Scale, BendDrawingArguments Form, BendSection Section, PlateEdge[] Thick, PlateEdge[] Thin, PlateLinearNote[] LinearNotes, string[] LinearTexts, PlateRoundNote[] RoundNotes, PlateBounds Bounds, CadPoint FlatLabel, CadPoint TechnicalPosition, string[] TechnicalLines, string Title, double FlatLength, PlateBounds Flat, BendCircle[] Circles, PlateEdge[] Hidden, PlateEdge[] Centers);
