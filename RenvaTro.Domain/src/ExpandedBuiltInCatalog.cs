/*
 * Small records for hatched regions and anchored parts-list rows.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed record AssemblyHatch(CadPoint[] Corners, double Angle);

public sealed record AssemblyItem(BomRowDraft Row, CadPoint Anchor);
