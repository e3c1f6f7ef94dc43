/*
 * Immutable records describe a shaft design: per-segment size, fit, limits and optional finish,
 * keyway and runout data, plus edge treatments and text notes. Edges refer to segments only by a
 * 1-based number, which nothing here checks.
 */
using System;

namespace RenvaTro.Domain;

/// <summary>
/// 轴段设计 —— 由 shaft_design_summary 输出，供 generate_shaft_outline 消费。
/// </summary>
public sealed record ShaftSegmentDesign(
    int Index,             // 1-based
    ShaftSegmentRole Role,
    string Purpose,        // e.g. "电机侧安装段", "联轴器侧安装段", "轴身"
    double D,              // 公称直径(mm)
    double L,              // 段长(mm)
    string Fit,            // e.g. "h7" / "k6" / "n6"
    IsoLimits Limits,
    double? Ra,            // μm, 配合面建议, 可空
    ShaftKeyway? Key = null,      // 该段是否带键槽
    double? Cylindricity = null,     // mm, 配合段建议
    double? Runout = null,           // mm, 配合段建议
    double? FaceRunout = null,
    string? FaceRunoutSide = null,
    double? FaceRa = null,
    string? Datum = null            // 段内也可指定基准(多段轴基准统一在 ShaftDesign)
);

/// <summary>
/// Side and Kind are plain strings, so a value outside those listed is not rejected here.
/// </summary>
public sealed record ShaftEdge(
    int Segment,                 // 段号 (1-based)
    string Side,                 // "left" | "right"
    string Kind,                 // "chamfer" | "fillet"
    double Size,                 // C 或 R 数值(mm)
    string Source
);

/// <summary>
/// Value is free text, so any number it holds is stored unparsed.
/// </summary>
public sealed record ShaftDesignNote(
    string Item,                 // 例: "段1公差带", "总长"
    string Value,
    string Source
);
