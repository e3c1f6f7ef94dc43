using System.Text.Json;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>L/D-view (plate/shaft) parameter edit, mirroring Tool/Rebuild-Drawing.ps1's
/// Merge-* functions: every field is optional and only provided fields overwrite the base
/// (Merge-PlateParameters/Merge-RevolveParameters use ContainsKey checks, not null checks).
/// Every positional parameter defaults to null/false so the distinction between
/// "field omitted" (null) and "field provided" (non-null) survives to merge time.</summary>
/// <param name="Profile">Segment-profile overlay - the round-end closed profile. Merge-PlateParameters
/// REPLACES the whole profile when provided (Merge-Profile's Replace-mode contract); it is
/// NOT a per-vertex patch.</param>
/// <param name="RemoveProfile">Explicitly deletes the profile (revert to plain rectangle).</param>
/// <param name="C">Bevel offset on all four outer corners (range-checked against min(W,H)/2).</param>
public sealed record PlateParameterPatch(
    double? W = null,
    double? H = null,
    double? T = null,
    double? R = null,
    PlateHoleGroup[]? Holes = null,
    string? Name = null,
    string? Material = null,
    string[]? Tech = null,
    Dictionary<string, string>? Title = null,
    DrawPathArguments? Profile = null,
    bool RemoveProfile = false,
    bool AutoFit = false,
    double? C = null);

/// <summary>One Segments[] entry of a revolve patch, matched by Index. Optional fields default
/// to null (see PlateParameterPatch) so omitted-vs-provided survives to merge time - the original
/// Merge-RevolveParameters' optional property-existence checks.</summary>
public sealed record RevolveSegmentPatch(
    [property: System.Text.Json.Serialization.JsonRequired] int Index,
    double? L = null,
    double? D = null,
    double? Bore = null);

/// <summary>L/D-view (plate/shaft) edit. See PlateParameterPatch.</summary>
/// <param name="BoltCircle">A fresh bolt-circle definition replaces the original entirely (Merge-RevolveParameters'
/// shallow-Copy-then-reference hazard would otherwise leak the old PatternIndices into the merge).</param>
/// <param name="EndView">End-flange end face ("A" = Ends[0], "B" = Ends[1]). FlipEndView (in generic/ops)
/// swaps the literal letters in an existing edit's instructions; this sets the *target* end
/// for a patch - the two mechanisms never compose (a rebuild restarts from the existing
/// dswork, never from a prior edit's output, so calling both makes no sense).</param>
/// <param name="Ends">End-feature surgery; when omitted the ends are untouched.</param>
/// <param name="EndConstraint">Structural end constraints (locators/piecewise profiles), reconciled by id.</param>
/// <param name="Views">Per-view directives (auxiliary/section/cropped views; existing ones enumerated).</param>
public sealed record RevolveParameterPatch(
    RevolveSegmentPatch[]? Segments = null,
    double? Chamfer = null,
    RevolveBoltCircle? BoltCircle = null,
    bool RemoveBoltCircle = false,
    RevolveKeyway[]? Keyways = null,
    string? EndView = null,
    string? Name = null,
    string? Material = null,
    string[]? Tech = null,
    Dictionary<string, string>? Title = null,
    RevolveEndChange? Ends = null,
    RevolveEndConstraint? EndConstraint = null,
    bool RemoveEndConstraint = false,
    RevolveViewPatch? Views = null);
