/*
 * Decides whether a byte array is a PDF from its header, counts its page objects by regex and
 * gives each page a MediaBox size in millimetres, falling back to the first MediaBox in the file.
 * Check compares those facts with expected sizes, order-independently and within 1 mm. NextName
 * and PageOrder are separate helpers for output naming and sheet ordering.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

public sealed record PdfFacts(bool IsPdf, int? Pages, IReadOnlyList<(double Width, double Height)?> Sizes)
{
    /// <summary>
    /// The negative lookahead keeps /Pages tree nodes from counting as pages.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Page = new(@"/Type\s*/Page(?![A-Za-z])", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    static readonly System.Text.RegularExpressions.Regex Box = new(@"/MediaBox\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*\]", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    public static PdfFacts Read(byte[] bytes)
    {
        if (bytes.Length < 8 || bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F') return new(false, null, Array.Empty<(double, double)?>());
        // Latin1 maps each byte to one char, so string indices equal byte offsets.
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        var pages = Page.Matches(text);
        if (pages.Count == 0) return new(true, null, Array.Empty<(double, double)?>());
        // The first MediaBox anywhere in the file is the fallback size for pages without their
        // own.
        var document = Parse(Box.Match(text));
        var sizes = new List<(double Width, double Height)?>();
        foreach (System.Text.RegularExpressions.Match page in pages)
        {
            // Searches back from the match for " obj". A result of -1 is clamped to 0.
            var start = Math.Max(0, text.LastIndexOf(" obj", page.Index, StringComparison.Ordinal));
            var end = text.IndexOf("endobj", page.Index, StringComparison.Ordinal);
            // Limits the MediaBox search to this page's object. Without a later endobj, it runs to
            // the end of the text.
            var direct = Parse(Box.Match(text, start, (end < 0 ? text.Length : end) - start));
            sizes.Add(direct ?? document);
        }
        return new(true, pages.Count, sizes);
    }

    static (double Width, double Height)? Parse(System.Text.RegularExpressions.Match box)
    {
        if (!box.Success) return null;
        var values = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(box.Groups[i + 1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i]))
                return null;
        // Converts points (1/72 in) to mm. Abs handles reversed corners. For example, 0 0 595 842
        // gives about 209.9 × 297.0.
        return (Math.Abs(values[2] - values[0]) * 25.4 / 72, Math.Abs(values[3] - values[1]) * 25.4 / 72);
    }

    public static (bool Passed, string Message) Check(PdfFacts facts, IReadOnlyList<(double Width, double Height)> expected)
    {
        if (!facts.IsPdf) return (false, "导出的文件不是有效的 PDF。");
        // Fails when the page count is unknown or any page has no readable size.
        if (facts.Pages is not int pages || facts.Sizes.Count != pages || facts.Sizes.Any(size => !size.HasValue))
            return (false, "PDF 已生成，但无法读取页数或页面尺寸，未完成独立核验，请打开文件检查。");
        if (pages != expected.Count) return (false, $"PDF 页数为 {facts.Pages}，应为 {expected.Count}。");
        // Both lists are sorted by rounded width, then height, so pages may appear in any order.
        // Each dimension is then compared with a 1 mm tolerance.
        var actual = facts.Sizes.Select(size => size!.Value).OrderBy(size => Math.Round(size.Width)).ThenBy(size => Math.Round(size.Height)).ToList();
        var wanted = expected.OrderBy(size => Math.Round(size.Width)).ThenBy(size => Math.Round(size.Height)).ToList();
        for (var i = 0; i < wanted.Count; i++)
            if (Math.Abs(actual[i].Width - wanted[i].Width) > 1 || Math.Abs(actual[i].Height - wanted[i].Height) > 1)
                return (false, $"PDF 有页面尺寸 {actual[i].Width:0.#}×{actual[i].Height:0.#} mm，与图框 {wanted[i].Width:0.#}×{wanted[i].Height:0.#} mm 不符。");
        return (true, "");
    }

    public static string NextName(string stem, Func<string, bool> exists)
    {
        // Tries stem_1.pdf through stem_9999.pdf and returns the first one that exists rejects.
        for (var attempt = 1; attempt < 10000; attempt++) { var name = $"{stem}_{attempt}.pdf"; if (!exists(name)) return name; }
        throw new InvalidOperationException("同名 PDF 过多。");
    }
    /// <summary>
    /// Sorts by descending Y, then ascending X. Position is evaluated again for each key.
    /// </summary>
    public static IReadOnlyList<T> PageOrder<T>(IEnumerable<T> sheets, Func<T, (double X, double Y)> position)
        => sheets.OrderByDescending(sheet => position(sheet).Y).ThenBy(sheet => position(sheet).X).ToList();
}
