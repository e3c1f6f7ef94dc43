/*
 * Options for detailing a flange sheet: JSON deserialization fails when Plan or FlangeReceiptId is
 * missing, and the other options default to off or null.
 */
using System.Text.Json.Serialization;
namespace RenvaTro.Domain;
public sealed record SheetDetailArguments(
	[property: JsonRequired] SheetDrawingArguments Plan,
	[property: JsonRequired] string FlangeReceiptId,
	bool Dimensions = false,
	bool Bolts = false,
	string? ViewsReceiptId = null
);
