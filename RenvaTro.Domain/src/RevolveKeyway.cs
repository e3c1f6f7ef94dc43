namespace RenvaTro.Domain;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>平键/键槽段（segments[*].keyway）。</summary>
/// <param name="Segment">所属阶梯段编号。</param>
/// <param name="From">起始点距本段长度基准的距离。</param>
/// <param name="L">键长（沿轴向）。</param>
/// <param name="W">键宽。</param>
/// <param name="Depth">键深。</param>
/// <param name="Type">方头平键/半圆键（圆头平键）。</param>
/// <param name="LocateFromPartLeft">键槽位置从零件左侧算起。</param>
/// <param name="WidthFit">键宽配合；null→不输出配合线。</param>
/// <param name="FloorUpper">键顶偏移；null 表示未指定。</param>
/// <param name="FloorLower">键底偏移；null 表示未指定。</param>
/// <param name="Symmetry">键槽对称线标注。</param>
/// <param name="SideRa">侧面 Ra 标注。</param>
/// <param name="FloorRa">底面 Ra 标注。</param>
public sealed record RevolveKeyway(
    [property: JsonRequired] int Segment,
    [property: JsonRequired] double From,
    [property: JsonRequired] double L,
    [property: JsonRequired] double W,
    [property: JsonRequired] double Depth,
    string? Type = null,
    bool LocateFromPartLeft = false,
    string? WidthFit = null,
    double? FloorUpper = null,
    double? FloorLower = null,
    string? Symmetry = null,
    string? SideRa = null,
    string? FloorRa = null);
