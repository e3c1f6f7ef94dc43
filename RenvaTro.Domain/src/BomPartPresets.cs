/*
 * Every part field, quantity and unit weight included, is text that defaults to empty.
 */
namespace RenvaTro.Domain;

public sealed record BomPartPreset(string Code = "", string Name = "", string Quantity = "", string Material = "", string UnitWeight = "", string Remark = "");

public sealed record BomPartDocument(int Version, BomPartPreset[] Parts);
