/*
 * Decides whether drawn lines on one layer jointly cover a straight edge without gaps: lines lying
 * on the edge's own line become intervals of distance along it, which are sorted and swept.
 */
namespace RenvaTro.Domain;

internal static class FeatureCoverage
{
    internal static bool Covers(CadPoint start, CadPoint end, IEnumerable<FrameLine> observed, string layer = "1" + "轮廓实线层")
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length edge counts as covered, which also keeps Distance and Project from
        // dividing by zero.
        if (length < 1e-6)
        {
            return true;
        }

        var intervals = new List<(double, double)>();
        foreach (var line in observed.Where(line => line.Layer == layer))
        {
            if (Distance(line.Start) > 1e-6 || Distance(line.End) > 1e-6)
            {
                continue;
            }

            var a = Project(line.Start);
            var b = Project(line.End);
            intervals.Add((Math.Max(0, Math.Min(a, b)), Math.Min(length, Math.Max(a, b))));
        }

        var reached = 0.0;
        // For an edge of length 10, intervals 0–4 and 3–10 reach 10 and pass, while 0–4 and 5–10
        // stop at 4 because the gap exceeds 1e-6.
        foreach (var (first, last) in intervals.OrderBy(value => value.Item1))
        {
            if (first > reached + 1e-6)
            {
                break;
            }

            reached = Math.Max(reached, last);
        }

        return reached >= length - 1e-6;

        double Distance(CadPoint point) => Math.Abs((point.X - start.X) * dy - (point.Y - start.Y) * dx) / length;
        double Project(CadPoint point) => ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / length;
    }
}
