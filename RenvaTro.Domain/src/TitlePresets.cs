/*
 * Records compare Values and Presets by reference, and both stay mutable after construction.
 */
using System.Collections.Generic;

namespace RenvaTro.Domain;

public sealed record TitlePreset(string Name, Dictionary<string, string> Values);

public sealed record TitlePresetDocument(int Version, string DefaultName, TitlePreset[] Presets);
