using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>轴上的键槽；ShaftWidthClass 与 WidthLimits 给出槽宽公差。</summary>
public sealed record ShaftKeyway(double B, double H, double Depth, double Length, double From,
    string ShaftWidthClass, IsoLimits WidthLimits, double Symmetry, string Source);

/// <summary>一根轴的设计输入；可选数据可以留空。</summary>
public sealed record ShaftDesignInput(string Bearing, double GearHubWidth,
    double? EndDiameter = null, double? PowerKw = null, double? Speed = null,
    double? EndHubLength = null, ShaftLoad Load = ShaftLoad.Normal, ShaftSeal Seal = ShaftSeal.Felt,
    bool GearRemovable = false, bool Undercut = false,
    string EndPart = "联轴器",
    double? Span = null, double? Gear2HubWidth = null, bool Intermediate = false,
    bool ExtensionRight = false, bool ShortExtension = false,
    double? Module = null, int? Teeth = null, double? FaceWidth = null,
    string? GearForm = null, string? Accuracy = null, int? MateTeeth = null, double? CenterDistance = null,
    bool Helical = false, double? Helix = null, string? Hand = null, bool PinionLeft = false);
