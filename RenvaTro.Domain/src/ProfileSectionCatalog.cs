/*
 * Computes a steel section's area from its kind and dimensions, then its weight per metre from
 * that area; the lookup record pairs a section with a message.
 */
using System;

namespace RenvaTro.Domain;

/// <summary>
/// Kind must be angle, channel, sqtube or flat. Any other value is accepted at construction and
/// throws only when AreaCm2 or KgPerMeter is read.
/// </summary>
public sealed record ProfileSection(string Kind, string Spec, string Label, double Width, double Height, double WebThickness, double FlangeThickness, double InnerRadius, double OuterRadius)
{
    /// <summary>截面积 cm²。</summary>
    public double AreaCm2 => Kind switch
    {
        "angle"  => (WebThickness * (2.0 * Width - WebThickness) + 0.215 * (InnerRadius * InnerRadius - 2.0 * OuterRadius * OuterRadius)) / 100.0,
        "channel" => (Height * WebThickness + 2.0 * FlangeThickness * (Width - WebThickness) + 0.349 * (InnerRadius * InnerRadius - OuterRadius * OuterRadius)) / 100.0,
        "sqtube" => (2.0 * WebThickness * (2.0 * Width - 2.0 * WebThickness) - (4.0 - Math.PI) * (OuterRadius * OuterRadius - InnerRadius * InnerRadius)) / 100.0,
        "flat"   => Width * Height / 100.0,
        _        => throw new InvalidOperationException("未知型材类别"),
    };

    /// <summary>
    /// A 40×4 flat gives 1.6 cm², so it weighs 1.256 kg/m.
    /// </summary>
    public double KgPerMeter => 0.785 * AreaCm2;
}

public sealed record ProfileSectionLookup(ProfileSection Section, string Message);
