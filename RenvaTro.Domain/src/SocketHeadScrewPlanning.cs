/*
 * Decides whether free text asks for a socket-head cap screw, pulls every M-diameter×length pair
 * out of it, and filters the built-in socket-head catalogue by exact equality on both numbers.
 * Candidates returns the whole catalogue when no size is found, while Problem runs its checks in a
 * fixed order and returns the first message, or null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

public static class SocketHeadScrewPlanning
{
    /// <summary>
    /// Every pattern here uses this limit, so slow input raises RegexMatchTimeoutException rather
    /// than stalling the caller.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);
    public static bool Recognizes(string text) => Regex.IsMatch(text, @"内六角.{0,4}(?:螺钉|螺丝)|GB\s*[/／]?\s*T\s*70\s*\.\s*1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
    /// <summary>
    /// The lookarounds reject sizes glued to a preceding letter or digit, and triples such as
    /// M4×20×5. Distinct folds repeats, so "M4x20 M4×20" gives one size.
    /// </summary>
    static (double Diameter, double Length)[] Sizes(string text) => Regex.Matches(text, @"(?<![A-Za-z0-9])M\s*(\d+(?:\.\d+)?)\s*[×x*]\s*(\d+(?:\.\d+)?)(?![\d.]|\s*[×x*]\s*\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout).Cast<Match>().Select(m=>(double.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value,CultureInfo.InvariantCulture))).Distinct().ToArray();
    public static IReadOnlyList<BuiltInPart> Candidates(string text){var sizes=Sizes(text); return BuiltInSocketHeadScrews.Items.OfType<BuiltInSocketHeadScrewPart>().Where(p=>sizes.Length==0 || sizes.Any(s=>s.Diameter==p.Diameter && s.Length==p.Length)).Cast<BuiltInPart>().ToArray();}
    public static string? Problem(string text,bool requireSize=false){var st=Regex.Match(text,@"GB\s*[/／]?\s*T\s*70\s*\.\s*1(?:\s*[-—－]\s*(\d{4}))?",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,Timeout); if(st.Success && st.Groups[1].Success && st.Groups[1].Value!="2008")return "当前内六角圆柱头螺钉目录仅接入GB/T 70.1-2008，不能用其它版本替代。"; var sizes=Sizes(text); if(sizes.Length>1)return "一次只能插入一个明确的GB/T 70.1规格，请逐个指定M直径×长度。"; foreach(var s in sizes)if(!BuiltInSocketHeadScrews.Items.OfType<BuiltInSocketHeadScrewPart>().Any(p=>p.Diameter==s.Diameter&&p.Length==s.Length))return $"GB/T 70.1目录中没有M{s.Diameter:0.###}×{s.Length:0.###}；请从已录入规格中明确选择，不自动替换相近规格。"; if(requireSize && sizes.Length!=1)return "请明确GB/T 70.1-2008内六角圆柱头螺钉的M直径和长度（例如M4×20）。"; if(Regex.IsMatch(text,"滚花",RegexOptions.CultureInvariant,Timeout))return "当前CAD图形按源表光头尺寸绘制；滚花头尺寸保留在源表，滚花表面尚未建模。"; return null;}
}
