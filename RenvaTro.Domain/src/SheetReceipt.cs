/*
 * Receipt of drawn entities: its id, the entities' handles and a version string.
 */
namespace RenvaTro.Domain;
public sealed record SheetReceipt(string ReceiptId, string[] Handles, string Version);
