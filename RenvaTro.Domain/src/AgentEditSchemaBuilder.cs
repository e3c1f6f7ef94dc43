/*
 * Declares positional records whose defaults let callers omit most arguments; being records, they
 * compare by value and yield changed copies through with-expressions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// With no arguments, only the diameter is marked; length and bore start unmarked.
/// </summary>
public sealed record RevolveEndConstraint(
    bool Diameter = true,
    bool Length = false,
    bool Bore = false);

public sealed record RevolveEndChange(
    string Scope = "both",
    double? D = null,
    double? L = null,
    double? Bore = null);

/// <summary>
/// Position is the only required value.
/// </summary>
public sealed record RevolveCrossSection(
    double Position,
    string Name = "B",
    string Direction = "right",
    bool Automatic = false);

public sealed record RevolveViewDefinition(
    string Axial = "auto",
    string SectionName = "A",
    bool Names = false,
    RevolveCrossSection? CrossSection = null,
    bool SuppressKeywaySection = false,
    RevolveCrossSection[]? AdditionalSections = null);

/// <summary>
/// Every field defaults to null or false, so an empty patch carries no values.
/// </summary>
public sealed record RevolveViewPatch(
    string? Axial = null,
    string? SectionName = null,
    bool? Names = null,
    RevolveCrossSection? CrossSection = null,
    bool RemoveCrossSection = false);

/// <summary>
/// Only Notch may be null here.
/// </summary>
public sealed record RevolveCrossGeometry(
    CadPoint Center,
    double Radius,
    double Bore,
    RevolveEndNotch? Notch,
    string Name);
