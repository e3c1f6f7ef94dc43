/*
 * Record carrying a drawing frame's settings (paper, orientation, scale, origin and display flags)
 * along with a version number and the frame's identity.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Contracts;

public sealed record FrameSnapshot(
    [property: JsonRequired] int Version,
    [property: JsonRequired] string FrameId,
    [property: JsonRequired] string Handle,
    [property: JsonRequired] string Paper,
    [property: JsonRequired] string Orientation,
    [property: JsonRequired] double Scale,
    [property: JsonRequired] double OriginX,
    [property: JsonRequired] double OriginY,
    [property: JsonRequired] bool Binding,
    [property: JsonRequired] bool Divisions,
    [property: JsonRequired] bool CenterMarks,
    bool DraftTitle = false,
    bool Additional = false);
