/*
 * Stores one hatch outline as an array of CadPoint vertices.
 */
namespace RenvaTro.Domain;

public sealed record RevolveHatch(CadPoint[] Points);
