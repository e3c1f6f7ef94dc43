/*
 * Wraps a built-in part with display columns for a read-only candidate table and reports whether
 * its dimensions were checked against a standard.
 */
namespace RenvaTro.Domain;

// 验证型零件的只读候选行。
public sealed record StandardPartSelectionRow(BuiltInPart Part, string Standard, string Name, string Status,
    string First, string Second, string Third, string Designation)
{
    public string Specification => Part.Specification;
    public string Id => Part.Id;
    /// <summary>
    /// Plain washers count only when they match the catalogue; the listed part types always count,
    /// and any other type never does.
    /// </summary>
    public bool StandardDimensionsChecked => Part is BuiltInPlainWasherPart standardWasher && BuiltInPlainWashers.MatchesCatalog(standardWasher) ||
        Part is BuiltInHexBoltPart or BuiltInSocketHeadScrewPart or BuiltInHexNutPart or BuiltInRoundNutPart or
            BuiltInORingPart or BuiltInStraightPinPart or BuiltInParallelKeyPart or BuiltInDeepGrooveBearingPart or
            BuiltInSlottedSpringPinPart or BuiltInRemainingSourcePart or BuiltInMachineScrewPart;
}
