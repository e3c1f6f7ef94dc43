/*
 * Positional records hold annotation data that System.Text.Json reads; optional parameters stay
 * null when a property is absent.
 */
using System.Text.Json.Serialization;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed record RevolveTarget(
	CadPoint Anchor,
	CadPoint Normal,
	double Length,
	RevolveLinearNote? Linear = null,
	PlateRoundNote? Round = null);

public sealed record RevolveRoughnessMark(
	int Segment,
	bool Bore,
	string Value,
	CadPoint Anchor,
	CadPoint Normal,
	double Length,
	CadPoint? Fallback = null,
	CadPoint? Alternate = null,
	CadPoint? AlternateNormal = null);

/// <summary>
/// JsonRequired makes deserialization throw a JsonException when any of these properties is
/// missing, rather than leaving 0 or null.
/// </summary>
public sealed record RevolveEdge(
	[property: JsonRequired] int Segment,
	[property: JsonRequired] string Side,
	[property: JsonRequired] string Kind,
	[property: JsonRequired] double Size);

/// <summary>
/// Only Pcd, N and D are required here; the rest may be omitted.
/// </summary>
public sealed record RevolveBoltCircle(
	[property: JsonRequired] double Pcd,
	[property: JsonRequired] int N,
	[property: JsonRequired] double D,
	double? FirstHoleDegrees = null,
	double? Counterbore = null,
	double? CounterboreDepth = null,
	string? Thread = null,
	double? Depth = null);
