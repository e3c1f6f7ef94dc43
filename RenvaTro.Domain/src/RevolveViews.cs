/*
 * Works out and checks how a turned shaft is shown. Resolve keeps the cross-sections the user
 * placed, drops the automatic ones, and then adds one at the middle of each keyway that has no cut
 * inside it. Each new cut gets the first free letter. Sections lists the primary cut first and
 * then the others. IsSection decides whether the axial view is a full section. Problem returns the
 * first rule that the arguments break, or null if none.
 */
namespace RenvaTro.Domain;

public static class RevolveViews
{
    /// <summary>
    /// Text that tells how the views fields are to be filled; ModifyGuide adds the rules for
    /// changing ends and constraints.
    /// </summary>
    public const string Guide = "未指定特殊表达或要求自动安排时省略views：程序根据孔和键槽自动选择轴向表达、端视及键槽移出断面，并生成剖面线、槽宽与d−t尺寸及剖切标记。普通实心轴为外形视图，不作轴向全剖。只有用户明确要求轴向全剖时写views.axial=section，剖切代号views.sectionName默认A。明确指定横断面位置时才写views.crossSection={position:距整个零件左端的轴向毫米,name:B,direction:right}，位置应落在键槽内；不要为自动断面手算位置。普通基本视图不添加主视/端视名称文字。endView属于顶层，不放进views。用户未要求两端同径、等长等约束时省略endConstraint，不将两端倒角误解为两端对称。";

    public const string ModifyGuide = "端部修改优先用revolve.ends={scope:left/right/both,d:共同外径,l:共同段长,bore:共同内径}，仅填写要求改的字段；端段编号0及最后一段，不猜只改左端。端部旧尺寸同时匹配两端时应同时覆盖；不明确时询问。revolve.endConstraint保存两端同径/等长/同内径约束，revolve.removeEndConstraint解除。revolve.views是视图补丁，只有明确需要删除断面才用removeCrossSection=true；其余字段不填保留。未指定特殊表达或要求自动安排时省略views：程序根据孔和键槽自动选择轴向表达、端视及键槽移出断面，并生成剖面线、槽宽与d−t尺寸及剖切标记。普通实心轴为外形视图，不作轴向全剖。只有用户明确要求轴向全剖时写views.axial=section，剖切代号views.sectionName默认A。明确指定横断面位置时才写views.crossSection={position:距整个零件左端的轴向毫米,name:B,direction:right}，位置应落在键槽内；不要为自动断面手算位置。普通基本视图不添加主视/端视名称文字。endView属于顶层，不放进views。用户未要求两端同径、等长等约束时省略endConstraint，不将两端倒角误解为两端对称。";

    public static RevolveDrawingArguments Resolve(RevolveDrawingArguments p)
    {
        // With no views given, the axial view is auto, its section name is A, and there are no
        // sections yet.
        RevolveViewDefinition views = p.Views ?? new RevolveViewDefinition("auto", "A", false, null, false, null);
        List<RevolveCrossSection> cuts = [];
        // Only non-automatic cuts are kept. Automatic cuts from an earlier Resolve are rebuilt, so
        // calling Resolve twice gives the same cuts.
        if (views.CrossSection is { Automatic: false } explicitSection)
        {
            cuts.Add(explicitSection);
        }
        cuts.AddRange((views.AdditionalSections ?? []).Where(cut => !cut.Automatic));
        if (!views.SuppressKeywaySection)
        {
            foreach (RevolveKeyway key in (p.Keyways ?? []).Take(8))
            {
                if (key == null || key.Segment < 0 || key.Segment >= p.Segments.Length) { continue; }
                // Position is measured from the left end of the whole part. Example: segment
                // lengths 20 and 30, a keyway on segment 1 with From 5 and L 10: start is 25 and
                // the cut goes at 30.
                double start = p.Segments.Take(key.Segment).Sum(s => s.L) + key.From;
                // A keyway that already has a cut strictly inside it gets no extra one.
                if (cuts.Any(cut => cut.Position > start && cut.Position < start + key.L)) { continue; }
                // Picks the first letter from A to Z that no cut uses, and not the axial section
                // name when an axial section is drawn. If every letter is taken, First throws.
                string name = Enumerable.Range('A', 26).Select(c => ((char)c).ToString()).First(mark => !cuts.Any(c => c.Name == mark) && (!IsSection(p) || mark != views.SectionName));
                cuts.Add(new RevolveCrossSection(start + key.L / 2, name, "right", true));
            }
        }
        // The first cut becomes the primary cross-section and the rest become additional ones.
        // With no cuts, CrossSection is null.
        return p with { Views = views with { CrossSection = cuts.FirstOrDefault(), AdditionalSections = cuts.Skip(1).ToArray() } };
    }

    public static IEnumerable<RevolveCrossSection> Sections(RevolveDrawingArguments p)
    {
        RevolveCrossSection? primary = p.Views?.CrossSection;
        return (primary != null ? new[] { primary } : []).Concat(p.Views?.AdditionalSections ?? []);
    }

    /// <summary>
    /// A keyway is open to the left when it is not closed and starts at the left face of the first
    /// segment.
    /// </summary>
    public static bool OpenLeft(RevolveDrawingArguments p, RevolveKeyway key) => key.Type != "closed" && key.Segment == 0 && key.From == 0;

    public static bool OpenRight(RevolveDrawingArguments p, RevolveKeyway key) => key.Type != "closed" && key.Segment == p.Segments.Length - 1 &&
        Math.Abs(key.From + key.L - p.Segments[key.Segment].L) < 1e-7;

    /// <summary>
    /// Side by side only for a framed section drawing whose total length is no more than its
    /// largest diameter, that is, a short, disc-like part.
    /// </summary>
    public static bool SideBySide(RevolveDrawingArguments p) =>
        p.Frame && IsSection(p) && p.Segments.Sum(s => s.L) <= p.Segments.Max(s => s.D);

    public static bool SectionLabelled(RevolveDrawingArguments p) =>
        IsSection(p) && (!SideBySide(p) || (p.Views?.Names ?? false)) &&
        RevolveDrawingTools.ShowsEndView(p);

    public static bool IsSection(RevolveDrawingArguments p)
    {
        // In auto mode a section is used when some segment has a bore, a bolt circle exists, or
        // there are recesses.
        return p.Views?.Axial switch
        {
            "exterior" => false,
            "section" => true,
            _ => p.Segments.Any(segment => segment.Bore > 0) || p.BoltCircle != null || p.Recesses?.Length > 0,
        };
    }

    public static string? Problem(RevolveDrawingArguments p)
    {
        // Accepts exactly one uppercase letter from A to Z.
        bool Mark(string? name) => name is [>= 'A' and <= 'Z'];
        if (p.Views is { } views)
        {
            if (views.Axial is not ("auto" or "exterior" or "section") || !Mark(views.SectionName))
            {
                return "轴向视图须为auto/exterior/section，剖切代号须为单个大写字母";
            }
            foreach (RevolveCrossSection definition in Sections(p))
            {
                if (!double.IsFinite(definition.Position) || !Mark(definition.Name) ||
                    definition.Direction is not ("left" or "right") || definition.Name == views.SectionName && IsSection(p))
                {
                    return "断面位置、观察方向或代号无效，断面代号应与轴向剖视区分";
                }
                double start = 0;
                bool inside = false;
                foreach (RevolveSegment segment in p.Segments)
                {
                    // The position must lie strictly inside some segment, 1e-7 away from its ends.
                    // With segments 20 and 30, position 20 is rejected and 20.5 is accepted.
                    if (definition.Position > start + 1e-7 && definition.Position < start + segment.L - 1e-7) { inside = true; }
                    start += segment.L;
                }
                if (!inside) { return "断面须位于某一轴段内部，不能落在端面或台阶上；可选该轴段或键槽的中间位置"; }
            }
            if (Sections(p).Select(cut => cut.Name).Distinct().Count() != Sections(p).Count())
            {
                return "断面代号不能重复";
            }
        }
        if (p.EndConstraint is { } constraint && p.Segments.Length > 1)
        {
            RevolveSegment left = p.Segments[0], right = p.Segments[^1];
            // A saved constraint compares only the first and last segments, each within 1e-7.
            if (constraint.Diameter && Math.Abs(left.D - right.D) > 1e-7 || (constraint.Length && Math.Abs(left.L - right.L) > 1e-7 || constraint.Bore && Math.Abs(left.Bore - right.Bore) > 1e-7))
            {
                return "两端尺寸不满足已保存的对称约束；请同步修改两端或明确解除对应约束";
            }
        }
        return null;
    }
}
