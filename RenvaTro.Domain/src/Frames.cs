namespace RenvaTro.Domain;

/// <summary>How to set up a drawing layout and its title block.</summary>
public sealed record FrameOptions(
    /// <summary>Sheet size name, such as A3.</summary>
    string Paper = "A3",
    /// <summary>Sheet direction: portrait or landscape.</summary>
    string Orientation = "landscape",
    /// <summary>Scale of the work inside the frame.</summary>
    double Scale = 1,
    /// <summary>Frame anchor for positioning; defaults to the origin.</summary>
    CadPoint Origin = default,
    /// <summary>Whether to include a binding margin.</summary>
    bool Binding = true,
    /// <summary>Whether to draw division marks around the edge.</summary>
    bool Divisions = true,
    /// <summary>Whether to mark the middle of each side.</summary>
    bool CenterMarks = true,
    /// <summary>Whether to draw the title block.</summary>
    bool DraftTitle = false,
    /// <summary>Whether to leave room for additional notes.</summary>
    bool Additional = false);

/// <summary>Partial settings: fields left null are taken from already-saved settings.</summary>
public sealed record FramePatch(
    /// <summary>Sheet size name; null keeps the saved value.</summary>
    string? Paper = null,
    /// <summary>Sheet direction; null keeps the saved value.</summary>
    string? Orientation = null,
    /// <summary>Scale; null keeps the saved value.</summary>
    double? Scale = null,
    /// <summary>Anchor; null keeps the saved value.</summary>
    CadPoint? Origin = null,
    /// <summary>Binding margin; null keeps the saved value.</summary>
    bool? Binding = null,
    /// <summary>Division marks; null keeps the saved value.</summary>
    bool? Divisions = null,
    /// <summary>Center marks; null keeps the saved value.</summary>
    bool? CenterMarks = null,
    /// <summary>Drawing title block; null keeps the saved value.</summary>
    bool? DraftTitle = null,
    /// <summary>Notes margin; null keeps the saved value.</summary>
    bool? Additional = null);

/// <summary>Standard sheet size with its border margins.</summary>
public sealed record PaperSize(
    /// <summary>Size name.</summary>
    string Id,
    /// <summary>Length of the short side.</summary>
    double ShortSide,
    /// <summary>Length of the long side.</summary>
    double LongSide,
    /// <summary>Gap from outer edge to inner border with a binding margin.</summary>
    double BoundMargin,
    /// <summary>Gap from outer edge to inner border without a binding margin.</summary>
    double PlainMargin);

/// <summary>A single line in the layout geometry.</summary>
public sealed record FrameLine(
    /// <summary>Start point.</summary>
    CadPoint Start,
    /// <summary>End point.</summary>
    CadPoint End,
    /// <summary>Layer the line is written to.</summary>
    string Layer);

/// <summary>An outline in the layout geometry.</summary>
public sealed record FrameRectangle(
    /// <summary>One corner.</summary>
    CadPoint First,
    /// <summary>The opposite corner.</summary>
    CadPoint Opposite,
    /// <summary>Layer the outline is written to.</summary>
    string Layer);

/// <summary>A text in the layout geometry.</summary>
public sealed record FrameLabel(
    /// <summary>What the text shows.</summary>
    string Text,
    /// <summary>Where the text is placed.</summary>
    CadPoint Position);
