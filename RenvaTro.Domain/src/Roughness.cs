/*
 * Builds surface-roughness symbols as lines and text in drawing coordinates. Normalize accepts
 * only "Ra" or "Rz" followed by a number and returns it in one standard form. Upright draws one
 * symbol around a tip, in symbol units multiplied by s. General calls Upright once at the origin
 * to measure its width. It then places the full symbol so its box ends at topRight, and follows it
 * with a smaller symbol in brackets.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>表面粗糙度符号中的文字项。</summary>
public sealed record SymbolText(CadPoint Position, string Text, double Height);

public sealed record SymbolGeometry(FrameLine[] Lines, SymbolText[] Texts, LayoutBox Box);

public static class RoughnessSymbol
{
    /// <summary>
    /// Only an unsigned decimal without an exponent is matched; the 100 ms timeout bounds matching
    /// time.
    /// </summary>
    private static readonly Regex Pattern = new("^\\s*(?<p>Ra|Rz)\\s*(?<v>\\d+(?:\\.\\d+)?)\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public const string Layer = "7标注层";
    public const double TextHeight = 3.5;
    public const double H1 = 5.0, H2 = 10.5;
    public const string Sample = "Ra 12.5";

    /// <summary>归一化为"Ra 3.2"形式：参数名规整大小写，数值去尾零；不合法返回null。</summary>
    public static string? Normalize(string? value)
    {
        if (value == null) { return null; }
        Match match = Pattern.Match(value);
        if (!match.Success) { return null; }
        double number = double.Parse(match.Groups["v"].Value, CultureInfo.InvariantCulture);
        // Allowed range is (0, 400]: "Ra 0" is rejected, "Rz 400" is accepted.
        if (!(number > 0) || !(number <= 400)) { return null; }
        string parameter = char.ToUpperInvariant(match.Groups["p"].Value[0]) +
                           match.Groups["p"].Value[1..].ToLowerInvariant();
        // The format drops trailing zeros, so "rz 12.50" becomes "Rz 12.5".
        return parameter + " " + number.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>粗略估算文字宽度：ASCII字符0.7H，其他字符1H。</summary>
    private static double TextWidth(string text, double h) =>
        text.Sum(c => c < 128 ? 0.7 : 1.0) * h;

    /// <summary>文字宽度的公开估算入口，规则与TextWidth相同。</summary>
    public static double EstimateWidth(string text, double h) => TextWidth(text, h);

    /// <summary>竖放的粗糙度符号：以tip为尖端，所有输出点已乘以scale。
    /// textWidth为文字宽度；省略时按字符粗略估算。</summary>
    public static SymbolGeometry Upright(CadPoint tip, string value, double s, bool removal = true, double? textWidth = null)
    {
        CadPoint P(double x, double y) => new(tip.X + x * s, tip.Y + y * s);
        string norm = Normalize(value) ?? throw new ArgumentException("粗糙度须写成 Ra 3.2 或 Rz 12.5 的形式");
        double h = TextHeight * s;
        // This is sin 60°, so both legs lean at 60°. The short leg to (−2.5, 5·sin 60°) is 5 units
        // long, and the long leg to (5.25, 10.5·sin 60°) is H2 = 10.5 units long.
        double halfSqrt3 = Math.Sqrt(3) / 2;
        CadPoint junction = P(-2.5, 5.0 * halfSqrt3), bevel = P(5.25, H2 * halfSqrt3);
        var lines = new List<FrameLine> { new(tip, junction, Layer), new(tip, bevel, Layer) };
        // For material removal, a bar joins the short leg's end to the long leg, which closes the
        // triangle.
        if (removal) { lines.Add(new FrameLine(junction, P(2.5, 5.0 * halfSqrt3), Layer)); }
        double textY = H2 * halfSqrt3 - 1.2 - TextHeight;
        // The long leg has x = y/√3, so the text starts 1 unit right of the leg at the text's top.
        // Example: textY ≈ 4.39, its top ≈ 7.89, so beginX ≈ 5.56.
        double beginX = (textY + TextHeight) / Math.Sqrt(3) + 1.0;
        // A width passed in is in drawing units, so dividing by s turns it back into symbol units.
        double width = (textWidth ?? TextWidth(norm, h)) / s;
        // The top line runs at least to 7.25 and at least 1 unit past the end of the text.
        double tailEnd = Math.Max(7.25, beginX + width + 1.0);
        lines.Add(new FrameLine(bevel, P(tailEnd, H2 * halfSqrt3), Layer));
        return new SymbolGeometry([.. lines], [new SymbolText(P(beginX, textY), norm, h)],
            new LayoutBox(P(-2.5, 0).X, tip.Y, P(tailEnd, 0).X, bevel.Y));
    }

    /// <summary>统一标注的粗糙度符号，后接括号内的简化符号；topRight为右上定位点。</summary>
    public static SymbolGeometry General(CadPoint topRight, string value, double s)
    {
        string norm = Normalize(value) ?? throw new ArgumentException("粗糙度须写成 Ra 3.2 或 Rz 12.5 的形式");
        double h = TextHeight * s;
        double halfSqrt3 = Math.Sqrt(3) / 2;
        // This first symbol is built only to measure its width; none of its lines is kept.
        SymbolGeometry inner = Upright(new CadPoint(0, 0), norm, s);
        double numberWidth = inner.Box.Right - inner.Box.Left;
        double bracketScale = 0.6;
        // The bracketed symbol is drawn at 0.6 scale. Its span from −2.5 to 5.25 is 7.75 units,
        // scaled here.
        double altitude = 7.75 * bracketScale * s;
        double parenWidth = TextWidth("(", h);
        double width = numberWidth + 2 * s + parenWidth + altitude + parenWidth;
        double extent = H2 * halfSqrt3 * s;
        // The anchor is set so the total width ends at topRight.X, since the box starts 2.5·s left
        // of the tip. The top line sits at topRight.Y.
        CadPoint anchor = new(topRight.X - width + 2.5 * s, topRight.Y - extent);
        SymbolGeometry inner2 = Upright(anchor, norm, s);
        var lines = new List<FrameLine>(inner2.Lines);
        var texts = new List<SymbolText>(inner2.Texts);
        double paren = inner2.Box.Right + 2 * s;
        texts.Add(new SymbolText(new CadPoint(paren, anchor.Y + 0.5 * s), "(", h));
        // The small tip sits 2.5 scaled units right of the opening bracket, so its left leg clears
        // the bracket.
        CadPoint tip = new(paren + parenWidth + 2.5 * bracketScale * s, anchor.Y + 0.5 * s);
        CadPoint P(double dx, double dy) => new(tip.X + dx * bracketScale * s, tip.Y + dy * bracketScale * s);
        lines.Add(new FrameLine(tip, P(-2.5, 5.0 * halfSqrt3), Layer));
        lines.Add(new FrameLine(tip, P(5.25, H2 * halfSqrt3), Layer));
        lines.Add(new FrameLine(P(-2.5, 5.0 * halfSqrt3), P(2.5, 5.0 * halfSqrt3), Layer));
        texts.Add(new SymbolText(new CadPoint(paren + parenWidth + altitude, anchor.Y + 0.5 * s), ")", h));
        return new SymbolGeometry([.. lines], [.. texts], new LayoutBox(anchor.X - 2.5 * s, anchor.Y, topRight.X, topRight.Y));
    }
}
