/*
 * Converts drawing scales between numbers and notation and chooses the scales offered for a new
 * drawing. A scale value is the reduction factor, so 50 means 1:50 and 0.2 means 5:1, and Valid,
 * Text and TryParse share that convention. Auto measures the view through a caller-supplied size
 * function against two sheet boxes and an area share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace RenvaTro.Domain;

/// <summary>
/// Catalog of standard drawing scales and automatic scale selection for new drawings.
/// </summary>
public static class DrawingScale
{
    public static readonly double[] Enlargements = [0.5, 0.2, 0.1];
    public static readonly double[] Reductions = [1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000];
    const double A4Long = 260, A4Short = 120, A4PortraitWidth = 180, A4PortraitHeight = 210, SmallShare = 0.25;

    /// <summary>
    /// Any value from 1 to 10000 passes, listed or not, while values below 1 must match an
    /// enlargement within 1e-9, so 0.25 fails.
    /// </summary>
    public static bool Valid(double scale) =>
        double.IsFinite(scale) &&
        ((scale >= 1 && scale <= 10000) || Enlargements.Any(e => Math.Abs(e - scale) < 1e-9));

    /// <summary>Result notation: r&lt;1 is written as a (1/r):1 enlargement, otherwise 1:r.</summary>
    public static string Text(double scale) => scale < .999999999
        ? $"{N(1 / scale)}:1"
        : $"1:{N(scale)}";

    public static bool TryParse(string? text, out double scale)
    {
        scale = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // "50" and "1:50" both give 50, and full-width colons count as ordinary ones.
        string[] parts = text.Trim().Replace('：', ':').Split(':');
        if (parts.Length == 1)
            return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out scale) && Valid(scale);
        if (parts.Length != 2 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double right) ||
            left <= 0 || right <= 0) return false;
        // "2:1" gives 0.5, an enlargement.
        scale = right / left;
        return Valid(scale);
    }

    public static double[] Auto(Func<double, (double Width, double Height)> size)
    {
        var baseline = size(1);
        // A view too big at 1:1, or already filling a quarter of the portrait box, gets only
        // reductions.
        if (!Fits(baseline) || SmallViewShare(baseline) >= SmallShare) return Reductions;
        double? minimum = null;
        foreach (double enlargement in Enlargements)
        {
            var candidate = size(enlargement);
            // Keeps the strongest enlargement that still fits, stopping early once the view fills
            // a quarter.
            if (!Fits(candidate)) break;
            minimum = enlargement;
            if (SmallViewShare(candidate) >= SmallShare) break;
        }
        // E.g. 0.5 fits at share 0.1 and 0.2 fits at share 0.3, so the result is 0.2, 0.5, then
        // the reductions.
        return minimum.HasValue
            ? [.. Enlargements.Where(e => e >= minimum.Value - 1e-12).Reverse(), .. Reductions]
            : Reductions;
    }

    static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    static bool Fits((double Width, double Height) paper) =>
        (paper.Width <= A4Long && paper.Height <= A4Short) ||
        (paper.Width <= A4PortraitWidth && paper.Height <= A4PortraitHeight);
    static double SmallViewShare((double Width, double Height) paper) =>
        paper.Width * paper.Height / (A4PortraitWidth * A4PortraitHeight);
}

public sealed record WorkflowTarget(int ProcessId, string SessionId, string DocumentId);
public sealed record WorkflowOutput(string Id, string Kind);
public sealed record WorkflowStage(
    string Id,
    string Name,
    WorkflowOperation Operation,
    IReadOnlyList<string> DependsOn,
    IReadOnlyList<string> ObjectInputs,
    IReadOnlyList<WorkflowOutput> Outputs,
    JsonElement Parameters,
    IReadOnlyList<string>? RequiredInputs = null);
