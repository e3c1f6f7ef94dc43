/*
 * One cell of the additional title-block band: the field's tag and label, and the corners of its
 * label rectangle over its value rectangle.
 */
namespace RenvaTro.Domain;

public sealed record BandCell(string Tag, string Label, CadPoint LabelFirst, CadPoint LabelOpposite, CadPoint ValueFirst, CadPoint ValueOpposite);
