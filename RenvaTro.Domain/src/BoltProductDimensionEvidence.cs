/*
 * Finds the recorded supplier catalogue entry for a built-in hex bolt part by removing the version
 * suffix from the part id. It then checks each drawing dimension against the recorded nominal
 * value, tolerance range or minimum. Summary calls Review and turns its "k" and "b" checks into
 * short text. A source link that differs from the recorded one fails every check, even when the
 * numbers fit.
 */
using System.Globalization;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public static class BoltProductDimensionEvidence
{
    /// <summary>
    /// One catalogue entry per bolt size: nominal diameter and length, head across-flats and
    /// head-height ranges, and minimum thread length, in millimetres.
    /// </summary>
    private sealed record Observation(
        string Id,
        string Url,
        string ProductCode,
        double D,
        double L,
        double SMin,
        double SMax,
        double KMin,
        double KMax,
        double BMin);

    private static readonly Observation[] Observations =
    [
        new("hex-bolt-m8x60",
            "https://www.accu.co.uk/metric-hexagon-bolts/481044-SEB-M8-60-V2-A4",
            "SEB-M8-60-V2-A4", 8,60,12.570,13,5.06,5.54,22),
        new("hex-bolt-m10x60",
            "https://www.accu.co.uk/metric-hexagon-bolts/615846-SEBB-M10-60-A4-80",
            "SEBB-M10-60-A4-80", 10,60,15.570,16,6.11,6.69,26),
        new("hex-bolt-m12x40",
            "https://www.accu.co.uk/metric-hexagon-bolts/615958-SEBB-M12-40-A4-80",
            "SEBB-M12-40-A4-80", 12,40,17.570,18,7.21,7.79,30),
        new("hex-bolt-m12x60",
            "https://www.accu.co.uk/metric-hexagon-bolts/392243-SEBB-M12-60-A2",
            "SEBB-M12-60-A2", 12,60,17.570,18,7.21,7.79,30),
        new("hex-bolt-m16x60",
            "https://accu-components.com/us/metric-hexagon-bolts/481094-SEB-M16-60-V2-A2",
            "SEB-M16-60-V2-A2", 16,60,23.160,24,9.71,10.29,38),
    ];

    public static BoltProductReview? Review(BuiltInHexBoltPart part)
    {
        // Only ids ending in a "-v1" or "-v2" suffix are reviewed; any other id gets no review.
        if (!part.Id.EndsWith("-v1", StringComparison.Ordinal) &&
            !part.Id.EndsWith("-v2", StringComparison.Ordinal))
        {
            return null;
        }

        // Cuts the three-character suffix, so "hex-bolt-m12x60-v2" becomes "hex-bolt-m12x60";
        // SingleOrDefault throws if two entries share an id.
        var key = part.Id[..^3];
        var observation = Observations.SingleOrDefault(o => o.Id == key);
        if (observation is null)
        {
            // This size has no entry but still gets a review, marked as unread and with no
            // dimension checks, instead of null.
            if (key != "hex-bolt-m12x50")
            {
                return null;
            }

            return new BoltProductReview(
                new DateOnly(2026, 10, 27), part.SourceUrl,
                "未读取原产品页", "SEBB-M12-50-A4", false,
                [],
                "原产品页本次无法读取；其它材料、性能等级或涂层的近似产品不作为该项证据。保留待复核，不改原图形。");
        }

        var sourceMatches = part.SourceUrl == observation.Url;

        CatalogDimensionCheck Check(string field, string label, double value, double min, double? max, string meaning, string locator)
        {
            // The tolerance lets values with floating-point rounding pass at exact bounds: nominal
            // d 8 passes 8.00000005 but fails 8.001. NaN and infinity always fail.
            const double eps = 1e-7;
            var passed = sourceMatches && double.IsFinite(value) && value >= min - eps &&
                (max is null || value <= max.Value + eps);
            return new CatalogDimensionCheck(
                field, label, value, min, max, meaning,
                $"Technical Specification / {locator}", passed);
        }

        // Giving the nominal value as both minimum and maximum makes d and l exact-match checks; b
        // has no upper limit.
        var dimensions = new[]
        {
            Check("d", "公称直径", part.Diameter, observation.D, observation.D, "nominal", "Thread Size"),
            Check("l", "公称长度", part.Length, observation.L, observation.L, "nominal", "Length (L)"),
            Check("s", "头部对边", part.HeadAcrossFlats, observation.SMin, observation.SMax, "tolerance_range", "Socket Size (J) + tolerance"),
            Check("k", "头高示意", part.HeadHeight, observation.KMin, observation.KMax, "tolerance_range", "Hexagon Length (H) + tolerance"),
            Check("b", "螺纹长度", part.ThreadLength, observation.BMin, null, "minimum", "Thread Length (Min) (E)"),
        };

        return new BoltProductReview(
            new DateOnly(2026, 10, 27),
            observation.Url,
            "ISO 4014（产品页声明，未列版本）",
            observation.ProductCode,
            true,
            dimensions,
            "仅逐项对照供应商公开产品页；公称值、极限范围和最小值分开记录，不等于GB标准表审定、实物测量或制造参数认可。" +
            (sourceMatches ? "" : "目录来源链接已变更，本次记录不再能证明当前来源。"));
    }

    public static string Summary(BuiltInHexBoltPart part)
    {
        var review = Review(part);
        if (review is null)
        {
            return "尺寸依据：尚无逐项核对记录。";
        }

        if (!review.SourceRead)
        {
            return "尺寸依据：原产品页待复核（2026-10-27）；不能用近似产品替代。";
        }

        // Single throws unless a read review has exactly one "k" and one "b" check; the k maximum
        // is never null because it comes from KMax.
        var head = review.Dimensions.Single(d => d.Key == "k");
        var thread = review.Dimensions.Single(d => d.Key == "b");
        // The invariant culture keeps a dot as the decimal separator; "0.###" prints 5.06 as
        // "5.06" and 22 as "22".
        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        return "尺寸依据：" +
               (review.DrawingValuesMatch ? "5项图形值与产品页相符" : "存在尺寸或来源不一致，需复核") +
               "（2026-10-27）。\n" +
               $"头高页载范围 {N(head.SourceMinimum)}～{N(head.SourceMaximum!.Value)} mm；螺纹长度页载最小值 {N(thread.SourceMinimum)} mm。\n" +
               "产品页声明ISO 4014，不能据此宣称GB标准尺寸已审定。";
    }
}
