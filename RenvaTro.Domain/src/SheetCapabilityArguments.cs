/*
 * The empty argument record of drawing.sheet.capabilities, which asks the plug-in what the sheet
 * workflow can do.
 */
namespace RenvaTro.Domain;

public sealed record SheetCapabilityArguments();
