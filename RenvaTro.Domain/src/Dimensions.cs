/*
 * Records that describe a dimension request and the geometry a selected entity offers for
 * dimensioning. Each shape subtype of DimensionSource carries its Handle plus that shape's data;
 * DimensionUnsupported carries a reason instead.
 */
namespace RenvaTro.Domain;

using System.Text.Json.Serialization;


/// <summary>
/// JSON input must contain SelectionId; the other properties fall back to their constructor
/// defaults.
/// </summary>
public sealed record SelectedDimensionArguments(string SelectionId, string Type = "auto", double Scale = 1.0, double TextHeight = 3.5) {
    [JsonRequired] public string SelectionId { get; init; } = SelectionId;
    public string Type { get; init; } = Type;
    public double Scale { get; init; } = Scale;
    public double TextHeight { get; init; } = TextHeight;
}

public abstract record DimensionSource(string Handle);

public sealed record DimensionLine(string Handle, CadPoint Start, CadPoint End) : DimensionSource(Handle);

public sealed record DimensionCircle(string Handle, CadPoint Center, double Radius) : DimensionSource(Handle);

public sealed record DimensionArc(string Handle, CadPoint Center, double Radius, double MidAngle) : DimensionSource(Handle);

/// <summary>
/// ArcSegments defaults to null, so its absence must be handled.
/// </summary>
public sealed record DimensionPolyline(string Handle, CadPoint[] Points, double[] Bulges, bool Closed, DimensionArc[]? ArcSegments = null) : DimensionSource(Handle);

public sealed record DimensionUnsupported(string Handle, string Reason) : DimensionSource(Handle);

public abstract record DimensionSpec;
