/*
 * Probes a sheet by plan, by receipt id, or by both; each defaults to null.
 */
namespace RenvaTro.Domain;
public sealed record SheetProbeArguments(
	SheetDrawingArguments? Plan = null,
	string? ReceiptId = null
);
