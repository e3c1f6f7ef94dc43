/*
 * Bundles one drawing's geometry, fasteners and notes into one value.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// Arrays compare by reference under record equality.
/// </summary>
public sealed record BoltedJointLayout(
    FrameOptions Frame,
    AssemblyLine[] Lines,
    AssemblyHatch[] Hatches,
    AssemblyItem[] Items,
    LayoutBox Views,
    BuiltInHexBoltPart Bolt,
    BuiltInPlainWasherPart Washer,
    BuiltInHexNutPart Nut,
    double Hole,
    string[] Notes);
