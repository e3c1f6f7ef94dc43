/*
 * Converts rows of strings to CSV text and back. Write passes every cell through Guard, which puts
 * a quote mark before cells starting with =, @, tab or carriage return, or with + or - unless they
 * are a plain number, and wraps cells holding commas, quotes or line breaks in double quotes. Read
 * undoes the quoting and runs Unguard on every cell, so a guarded value comes back as it was
 * written.
 */
namespace RenvaTro.Domain;

/// <summary>最小 CSV 读写，只服务「导出 / 导入常用项」。</summary>
/// <remarks>
///   导出时转义逗号引号换行，导入时解回来。
/// </remarks>
public static class Csv
{
    public static string Write(IEnumerable<string[]> rows) =>
        string.Join("\r\n", rows.Select(r => string.Join(",", r.Select(Guard))))
        + "\r\n";

    /// <summary>
    /// 公式注入防护：开头 = @ 制表符 回车、或开头 + - 又不是纯数字的格被 Excel 当公式算；给前面加 '，Excel 就按文字原样显示。
    /// </summary>
    /// <remarks>
    /// 只对会被当成公式的格做避让，其它值一字不动，这样 <see cref="Unguard"/> 能还原。
    /// </remarks>
    internal static string Guard(string v)
    {
        v ??= "";
        bool asRisk = v.Length > 0 && (v[0] == '=' || v[0] == '@' || v[0] == '\t' || v[0] == '\r' ||
            v[0] is '+' or '-' && !double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _));
        if (asRisk)
            v = "'" + v;
        // Quoting happens after the prefix, so =a,b becomes '=a,b wrapped in double quotes, and
        // any inner double quotes are doubled.
        return v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>剥回 <see cref="Guard"/> 加的单引号。</summary>
    private static string Unguard(string v) =>
        v.Length > 1 && v[0] == '\'' && v[1] is '=' or '@' or '+' or '-' or '\t' or '\r' ? v.Substring(1, v.Length - 1) : v;

    /// <summary>
    /// 解析整段文本。引号内的逗号、换行和 "" 转义原样还原；不处理 BOM（调用方自己去）。
    /// </summary>
    public static List<string[]> Read(string text)
    {
        var rows = new List<string[]>();
        var cells = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                    else quoted = false;
                }
                else
                {
                    cur.Append(c);
                }
                continue;
            }
            switch (c)
            {
                // A double quote opens quoted mode only at the start of a cell; a double quote in
                // the middle of unquoted text is kept as a plain character.
                case '"' when cur.Length == 0: quoted = true; break;
                case ',': cells.Add(Unguard(cur.ToString())); cur.Clear(); break;
                case '\n': cells.Add(Unguard(cur.ToString())); cur.Clear(); rows.Add(cells.ToArray()); cells.Clear(); break;
                // Carriage returns outside quotes are dropped, so both CRLF and LF end a row;
                // inside quotes they are kept.
                case '\r': break;
                default: cur.Append(c); break;
            }
            // This is checked after every character, so reading throws as soon as a 5001st row is
            // finished.
            if (rows.Count > 5_000)
                throw new ArgumentException("行数过多（超过 5000 行）。");
        }
        // Text without a final line break still yields its last row, and text ending in a line
        // break adds no empty row.
        if (cur.Length > 0 || cells.Count > 0)
        {
            cells.Add(Unguard(cur.ToString()));
            rows.Add(cells.ToArray());
        }
        return rows;
    }
}
