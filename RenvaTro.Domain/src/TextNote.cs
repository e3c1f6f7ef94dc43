/*
 * Converts annotation heights between paper and model size by drawing scale, and turns plain
 * multiline notes into CAD multiline text and back, swapping Ø, ⌀, ± and ° for %% codes on the way
 * out and restoring them on the way in.
 */
namespace RenvaTro.Domain;
using System.Globalization;
public static class TextNote {
    public const double DefaultHeight = 3.5;
    public static readonly double[] Heights = { 2.5, 3.5, 5, 7, 10 };
    public static readonly string[] Commands = { "CADTEXT", "CADLEADER", "CADTECH" };
    /// <summary>
    /// Scales that are zero, negative, NaN or infinite count as 1, so paper 3.5 at scale 2 gives 7,
    /// and at scale 0 it stays 3.5.
    /// </summary>
    public static double ModelHeight(double paper, double scale) => paper * (scale > 0 && double.IsFinite(scale) ? scale : 1);
    public static double PaperHeight(double model, double scale) => Math.Round(model / (scale > 0 && double.IsFinite(scale) ? scale : 1), 1);
    /// <summary>
    /// An mm suffix in any case is dropped and only values from 1.8 to 20 inclusive pass, so "3.5
    /// MM" gives 3.5 and "25" gives null.
    /// </summary>
    public static double? ReadHeight(string text) => double.TryParse((text ?? "").Trim().Replace("mm", "", StringComparison.OrdinalIgnoreCase).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && h >= 1.8 && h <= 20 ? h : null;
    public static string Format(double height) => height.ToString("0.##", CultureInfo.InvariantCulture);
    public static string ToMText(string text) {
        var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd());
        // Escaping runs before the symbol codes are added, so "Ø10 {a}" becomes "%%c10 \{a\}";
        // lines are joined with \P.
        return string.Join(@"\P", lines.Select(l => Symbols(l.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}"))));
    }
    public static string Symbols(string text) => text
        .Replace("Ø", "%%c").Replace("⌀", "%%c")
        .Replace("±", "%%p")
        .Replace("°", "%%d");
    public static string Unsymbols(string text) => text
        .Replace("%%c", "Ø").Replace("%%C", "Ø")
        .Replace("%%p", "±").Replace("%%P", "±")
        .Replace("%%d", "°").Replace("%%D", "°");
    public static string FromMText(string contents) {
        var text = contents ?? "";
        var builder = new System.Text.StringBuilder();
        for (var index = 0; index < text.Length; index++) {
            if (text[index] == '\\' && index + 1 < text.Length) {
                var next = text[index + 1];
                // Any other backslash pair, and a trailing lone backslash, is copied as it is.
                if (next is 'P' or 'p') { builder.Append("\r\n"); index++; continue; }
                if (next is '\\' or '{' or '}') { builder.Append(next); index++; continue; }
            }
            builder.Append(text[index]);
        }
        return Unsymbols(builder.ToString());
    }
}
