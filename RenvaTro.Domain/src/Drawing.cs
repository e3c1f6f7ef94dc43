/*
 * Chooses a sheet, orientation and scale for a drawing frame, and positions the frame so the
 * content sits inside its usable area. Candidates crosses the allowed scales with the allowed
 * sheets. Best picks the first fitting candidate from them, and Decide weighs that pick against
 * the current frame, shrinking only past a slack margin. Centred and RegionCentred snap the origin
 * to multiples of the scale. DecideSheet is a separate path that keeps the scale and grows the
 * sheet from the original frame's corner. A null Next in a decision means the current frame stays
 * as it is.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Explicit paper, orientation or scale locks; a null member leaves that choice free.
/// </summary>
public sealed partial record FrameLocks(string? Paper = null, string? Orientation = null, double? Scale = null);

/// <summary>
/// Next is null when the current frame should be kept untouched; Note carries warning text for the
/// user, if any.
/// </summary>
public sealed record AutoFrameDecision(FrameOptions? Next, string? Note = null);

/// <summary>
/// Chooses paper, orientation and scale for a drawing frame and places the content
/// centred inside the frame's usable region.
/// </summary>
public static class AutoFrame
{
    /// <summary>
    /// Best returns the first fitting candidate, so within one scale these sheets are tried in this
    /// order.
    /// </summary>
    public static readonly (string Paper, string Orientation)[] Sheets =
    [
        ("A4", "portrait"), ("A3", "landscape"), ("A2", "landscape"),
    ];

    /// <summary>Default template when no frame is supplied (A4 portrait, scale 1).</summary>
    public static FrameOptions Template { get; } = new("A4", "portrait", 1, default, true, true, true, true, false);

    /// <summary>Fill target of the usable region.</summary>
    public const double Fill = 0.92;
    /// <summary>Hysteresis: the content must fit with this much slack before the frame shrinks.</summary>
    public const double ShrinkSlack = 1.15;

    /// <summary>The writable working region (frame inner minus band minus block).</summary>
    public static LayoutBox Usable(FrameOptions frame)
    {
        var area = CompositeLayout.For(frame);
        var inner = area.Region;
        var scale = frame.Scale;
        // With a title draft and two avoid boxes, the full width is kept, and the height runs from
        // 2·scale above the first box's top to 2·scale below the second box's bottom.
        if (!frame.DraftTitle || area.Avoid.Length < 2) return inner;
        return new(inner.Left, area.Avoid[0].Top + 2 * scale, inner.Right,
            area.Avoid[1].Bottom - 2 * scale);
    }

    /// <summary>Same as <see cref="Usable"/> but shrunk by the 1 - <see cref="Fill"/> margin.</summary>
    public static LayoutBox Inner(FrameOptions frame)
    {
        var usable = Usable(frame);
        // The margin of 0.08 is split across both sides, for example a usable width of 200 gives
        // mx = 8 and an inner width of 184 (92%).
        const double margin = 1 - Fill;
        var mx = (usable.Right - usable.Left) * margin / 2;
        var my = (usable.Top - usable.Bottom) * margin / 2;
        return new(usable.Left + mx, usable.Bottom + my, usable.Right - mx, usable.Top - my);
    }

    /// <summary>Whether a model bounding box fits the usable region at the frame scale.</summary>
    public static bool Fits(double width, double height, FrameOptions frame)
    {
        // The origin is cleared so only size is compared, and the 1e-9 tolerance lets an exact fit
        // pass despite rounding.
        var inner = Inner(frame with { Origin = default });
        return width <= inner.Right - inner.Left + 1e-9
               && height <= inner.Top - inner.Bottom + 1e-9;
    }

    /// <summary>Same frame, re-origined so the content is centred in the usable region;
    /// the origin is snapped to multiples of the scale.</summary>
    public static FrameOptions Centred(LayoutBox content, FrameOptions frame)
    {
        var usable = Usable(frame with { Origin = default });
        var scale = frame.Scale;
        // This is the offset between the content centre and the usable centre at zero origin; for
        // example, with scale 2 and dx 5.3, RoundTo gives round(2.65)·2 = 6, so centring is only
        // exact to half a scale step.
        var dx = (content.Left + content.Right) / 2 - (usable.Left + usable.Right) / 2;
        var dy = (content.Bottom + content.Top) / 2 - (usable.Bottom + usable.Top) / 2;
        return frame with
        {
            Origin = new(RoundTo(dx, scale), RoundTo(dy, scale)),
        };
    }

    /// <summary>Sheet area in model units: paper area times the squared scale.</summary>
    public static double ModelArea(FrameOptions frame)
    {
        // Single throws unless exactly one paper matches the id; the area does not depend on
        // orientation.
        var paper = FrameTools.Papers.Single(p => p.Id == frame.Paper);
        return paper.ShortSide * paper.LongSide * frame.Scale * frame.Scale;
    }

    /// <summary>Candidate scales: the reductions, preceded by the smallest enlargement that
    /// fits the template when the content is small.</summary>
    public static IReadOnlyList<double> Scales(double width, double height)
    {
        var template = Template;
        var inner = Inner(template with { Origin = default });
        var innerWidth = inner.Right - inner.Left;
        var innerHeight = inner.Top - inner.Bottom;
        // The test is always against the A4 portrait template at scale 1, whatever frame the
        // caller uses; content wider or taller than half its inner area gets reductions only.
        if ((width > innerWidth / 2) || (height > innerHeight / 2))
        {
            return DrawingScale.Reductions;
        }
        // FirstOrDefault yields 0 when no enlargement fits, hence the scale > 0 check, and the
        // enlargement is prepended so Best tries it first.
        var scale = DrawingScale.Enlargements.OrderBy(e => e)
            .FirstOrDefault(e => Fits(width, height, template with { Scale = e }));
        return scale > 0
            ? [scale, .. DrawingScale.Reductions]
            : DrawingScale.Reductions;
    }

    /// <summary>Every candidate frame allowed by the locks: each scale crossed with each sheet.</summary>
    public static IEnumerable<FrameOptions> Candidates(double width, double height, FrameOptions template,
        FrameLocks locks)
    {
        // A locked scale replaces the list; a locked paper gets portrait for A4 and landscape
        // otherwise, and a locked orientation overrides either. Scale is the outer loop, so every
        // sheet is tried at one scale before the next scale.
        IReadOnlyList<double> scales = locks.Scale is { } s ? [s] : Scales(width, height);
        var sheets = locks.Paper is null
            ? Sheets
            : [(locks.Paper, locks.Paper == "A4" ? "portrait" : "landscape")];
        foreach (var scale in scales)
        {
            foreach (var (paper, orientation) in sheets)
            {
                yield return template with
                {
                    Paper = paper,
                    Orientation = locks.Orientation ?? orientation,
                    Scale = scale,
                    Origin = default,
                };
            }
        }
    }

    /// <summary>The first valid candidate that fits; otherwise the valid candidate with the
    /// largest model area (or the template when none is valid).</summary>
    public static (FrameOptions Frame, bool Fits) Best(double width, double height, FrameOptions template,
        FrameLocks locks)
    {
        // best stays null when no candidate validates, and then the passed template is returned
        // with fits false.
        FrameOptions best = null!;
        foreach (var candidate in Candidates(width, height, template, locks))
        {
            if (!FrameTools.Validate(candidate).Valid) continue;
            // The early return makes candidate order decide the result, not the smallest area.
            if (Fits(width, height, candidate)) return (candidate, true);
            if (best is null || ModelArea(candidate) > ModelArea(best)) best = candidate;
        }
        return (best ?? template, false);
    }

    /// <summary>
    /// Decides whether and how to re-frame after a change to <paramref name="content"/>.
    /// A frame allowed by the locks that still holds the content is kept unless a clearly
    /// smaller one fits with slack; otherwise the best candidate is taken.
    /// </summary>
    public static AutoFrameDecision Decide(LayoutBox content, FrameOptions? current, FrameLocks locks)
    {
        // An inverted box is clamped to zero width or height.
        var width = Math.Max(0, content.Right - content.Left);
        var height = Math.Max(0, content.Top - content.Bottom);
        // Candidates are built from the current frame, so its other options carry over to every
        // candidate.
        var template = current ?? AutoFrame.Template;
        var (next, fits) = Best(width, height, template, locks);
        if (current is null)
        {
            return new AutoFrameDecision(Centred(content, next), Warning(next, fits));
        }
        // A frame that breaks the locks or no longer fits is replaced, but when Best lands on the
        // same paper, orientation and scale, it is only re-centred if the content has left Inner,
        // and that branch carries no note.
        if (!Allowed(current, locks) || !Fits(width, height, current))
        {
            if (Same(current, next))
            {
                return new AutoFrameDecision(Inner(current).Contains(content) ? null : Centred(content, current));
            }
            return new AutoFrameDecision(Centred(content, next), Warning(next, fits));
        }
        // This is hysteresis: the content is inflated 15% (100×80 is tested as 115×92) and must
        // fit a strictly smaller sheet, so content near a size boundary does not make the frame
        // flip back and forth.
        var (reduced, fitsReduced) = Best(width * ShrinkSlack, height * ShrinkSlack, template, locks);
        if (fitsReduced && ModelArea(reduced) < ModelArea(current) * (1 - 1e-9))
        {
            return new AutoFrameDecision(Centred(content, reduced));
        }
        // Keep the current frame, and move it only when the content has left its inner region.
        return new AutoFrameDecision(Inner(current).Contains(content) ? null : Centred(content, current));
    }

    /// <summary>True when two frames share paper, orientation and scale.</summary>
    public static bool Same(FrameOptions a, FrameOptions b) =>
        a.Paper == b.Paper && a.Orientation == b.Orientation
        && Math.Abs(a.Scale - b.Scale) < 1e-9;

    /// <summary>The frame's own work region.</summary>
    public static LayoutBox Region(FrameOptions frame) => CompositeLayout.For(frame).Region;

    /// <summary>Same paper and scale, re-origined so the frame's inner corner stays where
    /// it was on the original frame.</summary>
    public static FrameOptions Anchored(FrameOptions frame, FrameOptions original)
    {
        // Uses the inner opposite corner's X and the inner first corner's Y at zero origin, the
        // same point FrameOffset computes.
        static CadPoint corner(FrameOptions f)
        {
            var zero = f with { Origin = default };
            var layout = FrameTools.Layout(zero);
            var opposite = layout.InnerOpposite;
            // Frame-local point times Scale is its model coordinate inside the frame.
            return new(opposite.X * f.Scale, layout.InnerFirst.Y * f.Scale);
        }
        var from = corner(original);
        var to = corner(frame);
        // Chooses the origin so that the new origin plus the new corner equals the original origin
        // plus the original corner, keeping that corner fixed in model space.
        return frame with
        {
            Origin = new(
                original.Origin.X + from.X - to.X,
                original.Origin.Y + from.Y - to.Y),
        };
    }

    /// <summary>Same paper and scale, re-origined so the content is centred inside the
    /// frame's own Region; the origin is snapped to multiples of the scale.</summary>
    public static FrameOptions RegionCentred(LayoutBox content, FrameOptions frame)
    {
        var region = Region(frame with { Origin = default });
        var scale = frame.Scale;
        // Half the difference of the edge sums is the centre-to-centre offset.
        var (dx, dy) = ((content.Left + content.Right - region.Left - region.Right) / 2,
            (content.Bottom + content.Top - region.Bottom - region.Top) / 2);
        return frame with { Origin = new(RoundTo(dx, scale), RoundTo(dy, scale)) };
    }

    /// <summary>Region-based fit at an unchanged scale: keeps the original or current frame
    /// when its Region holds the content, otherwise tries the original sheet and the standard
    /// sheets from the smallest up, first anchored to the original, then centred; when none
    /// fits, the largest is centred and a note is returned.</summary>
    public static AutoFrameDecision DecideSheet(LayoutBox content, FrameOptions current, FrameOptions original)
    {
        // This local function hides the Region method, so it calls AutoFrame.Region explicitly.
        bool Region(FrameOptions f) => AutoFrame.Region(f).Contains(content);
        static bool Identical(FrameOptions i, FrameOptions j) =>
            Same(i, j) && Math.Abs(i.Origin.X - j.Origin.X) < 1e-6
                       && Math.Abs(i.Origin.Y - j.Origin.Y) < 1e-6;
        // The original frame wins whenever it holds the content; Next is null when current already
        // matches it within 1e-6 on the origin.
        if (Region(original))
        {
            return new(Identical(current, original) ? null : original);
        }
        if (Region(current)) return new(null); // never resize a sheet that still holds the content
        // The original sheet comes first, then the standard sheets, all at the current scale. Any
        // that are invalid or smaller in model area than the original are dropped, and OrderBy
        // sorts by ascending area, stably, so the smallest growth is tried first.
        var candidates = new[] { (original.Paper, original.Orientation) }.Concat(Sheets)
            .Select(sheet => current with { Paper = sheet.Paper, Orientation = sheet.Orientation, Origin = default })
            .Where(f => FrameTools.Validate(f).Valid
                        && ModelArea(f) >= ModelArea(original) - 1e-9).OrderBy(ModelArea).ToList();
        // Anchoring is tried before centring, so a larger sheet grows from the original's corner
        // whenever that already holds the content.
        foreach (var candidate in candidates)
        {
            var anchored = Anchored(candidate, original);
            if (Region(anchored)) return new(Identical(anchored, current) ? null : anchored);
            var centred = RegionCentred(content, candidate);
            if (Region(centred)) return new(Identical(centred, current) ? null : centred);
        }
        // The last candidate has the largest area; Same ignores the origin, so a same-sheet
        // fallback returns a null Next but still carries the note.
        var fallback = RegionCentred(content, candidates[^1]);
        return new(Same(fallback, current) ? null : fallback,
            $"零件图外画的内容超出 {fallback.Paper} 图框；零件图比例不变，可删减或移近一些。");
    }

    /// <summary>True when the locks permit this frame.</summary>
    public static bool Allowed(FrameOptions frame, FrameLocks locks)
    {
        // Null lock members place no constraint, and scale is compared with a 1e-9 tolerance.
        if (locks.Paper is not null && locks.Paper != frame.Paper) return false;
        if (locks.Orientation is not null && locks.Orientation != frame.Orientation) return false;
        return locks.Scale is not { } scale || Math.Abs(scale - frame.Scale) < 1e-9;
    }

    /// <summary>Ratio between two scales; 1 when either is not a positive finite number.</summary>
    public static double AnnotationRatio(double from, double to) =>
        from <= 0 || !double.IsFinite(from) || to <= 0 || !double.IsFinite(to) ? 1 : to / from;

    /// <summary>Short human label: paper, orientation and scale.</summary>
    public static string Describe(FrameOptions frame) =>
        $"{frame.Paper} {(frame.Orientation == "landscape" ? "横向" : "竖向")} {DrawingScale.Text(frame.Scale)}";

    private static double RoundTo(double v, double step) => Math.Round(v / step) * step;

    /// <summary>
    /// A note is returned only when the chosen frame does not fit.
    /// </summary>
    private static string? Warning(FrameOptions frame, bool fits) =>
        fits
            ? null
            : $"内容超出 {frame.Paper} {DrawingScale.Text(frame.Scale)} 图框可用范围；"
              + "可输入 /图框 换比例或图幅，/图框 自动 恢复自动。";

    /// <summary>Offset of the frame's inner corner from its origin, in model mm at the
    /// frame's scale.</summary>
    internal static CadPoint FrameOffset(FrameOptions f)
    {
        FrameLayout layout = FrameTools.Layout(f with { Origin = default });
        CadPoint inner = layout.InnerOpposite;
        return new(inner.X * f.Scale, layout.InnerFirst.Y * f.Scale);
    }
}
