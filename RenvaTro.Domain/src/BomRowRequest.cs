/*
 * Turns a request sentence into a JSON plan. Wants checks for the trigger phrase. Read cuts the
 * text after that phrase into segments and pulls fields out of each in a fixed order: sequence,
 * quantity, standard code, then the remaining tokens. Plan wraps the rows as bom.add steps
 * followed by one bom.table.draw, and writes a summary into the caller's notes. Sequence numbers
 * stay unique against the existing ones passed in and those assigned earlier in the same call.
 * IsEmptyPlan stands apart and only inspects a finished plan's steps array.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 把"外层明细表，100、法兰盘…"这种人说的话变成<c>bom.add</c>的调用，按条目逐行加进明细表。
/// </summary>
public static class BomRowRequest
{
    // 触发词："明细表…添加/增加/加入…"，或"添加/加 一行/两条 明细"。
    private static readonly Regex Intent = new(
        @"明细(?:表)?.{0,8}?(?:添加|增加|加入|加上|新增|填写|填入|录入|写入|加)"
        + @"|(?:添加|增加|加入|新增|填写|填入|录入|写入|加)"
        + @"\s*[\d一二两三四五六七八九十]*\s*(?:行|条)?\s*明细", RegexOptions.CultureInvariant);

    // "5 件/个/根…"，或行首/空白后的 ×5；× 后跟小数的不算数量。
    private static readonly Regex Quantity = new(@"(?:(?<=^|\s)[×xX*]\s*(?<n>\d+)(?![\d.]))|(?<n>\d+)\s*(?:件|个|套|只|根|块|片|台|副|pcs)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // 国标/行标号 "GB/T 819"、"GB4103"
    private static readonly Regex Standard = new(@"(?:GB|JB|HG|QC|ISO|DIN)\s*(?:/\s*T)?\s*\d+(?:\.\d+)*(?:[-—]\d+)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // 像代号的串：字母开头、以 - _ . 连接的字母数字串，如 "Tr40x3-8H"
    private static readonly Regex Code = new(@"^[A-Za-z]{1,8}[A-Za-z0-9]*(?:[-_.][A-Za-z0-9]+)+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern is anchored at both ends, so only whole tokens match. Read tries it only after a
    /// name part has been seen, so a leading "45" stays in the name.
    /// </summary>
    private static readonly Regex Material = new(@"^(?:Q\d{3}[A-E]?|\d{2}(?:#|钢|Mn|Cr|CrMo|MnB)?|\d{2}CrMo|\d{2}Cr\w*|HT\d{3}|QT\d{3}-\d+|ZG\d+-\d+|65Mn|40Cr|304L?|316L?|201|6061(?:-T6)?|7075|H62|ZCuSn\S*|尼龙|橡胶|丁腈橡胶|聚四氟乙烯|PTFE|POM|铝|铜|不锈钢|\d+(?:\.\d+)?级|\d{2,3}HV|A2-70|A4-70)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>说的是不是往明细表里加条目（只凭这句话）。</summary>
    public static bool Wants(string? text) => text is not null && Intent.IsMatch(text);

    /// <summary>计划为空、不是 JSON，或没有非空的 steps 数组时为真。</summary>
    public static bool IsEmptyPlan(string? planJson)
    {
        if (string.IsNullOrWhiteSpace(planJson)) return true;
        try
        {
            using var doc = JsonDocument.Parse(planJson);
            // A root that is not an object, a root without steps, or with steps that is not an array
            // or is empty, counts as empty. Malformed JSON is caught below and also counts as empty.
            return doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array || steps.GetArrayLength() == 0;
        }
        catch (JsonException) { return true; }
    }

    /// <summary>
    /// 把触发词后面的内容按分号/换行切成条目，逐条读出序号、代号或标准号、名称、数量、材料和备注。
    /// 名称为空或过长的段落入未读懂的列表；序号缺失或与已有序号重复时另取下一个。
    /// </summary>
    public static (BomRowDraft[] Rows, string[] Rejected) Read(string text, IEnumerable<string>? existingSequences = null)
    {
        var match = Intent.Match(text);
        // Only the text after the trigger phrase is read; without a match the whole text is read.
        // A colon within the first 16 characters, as in "明细表添加：", marks a lead-in, which is
        // dropped, unless the text before it is a sequence number or ends in 材料 or 备注.
        var body = match.Success ? text[(match.Index + match.Length)..] : text;
        var colon = body.IndexOfAny(new[] { '：', ':' });
        if (colon >= 0 && colon < 16 && !Regex.IsMatch(body[..colon], @"^\s*(?:第\s*)?\d+\s*$|(?:材料|备注)\s*$")) body = body[(colon + 1)..];

        var rows = new List<BomRowDraft>();
        var rejected = new List<string>();
        var sequences = (existingSequences ?? Array.Empty<string>()).ToList();
        // Segments split on semicolons and line breaks, and also on a full stop followed by a
        // digit, so "…5件。2 螺栓…" starts a new row.
        foreach (var segment in Regex.Split(body, @"[；;\r\n]+|。(?=\s*\d)"))
        {
            var rest = segment.Trim().Trim('。', '，', ',');
            if (rest.Length == 0) continue;

            var sequence = "";
            // A leading number followed by punctuation, 行 or whitespace is taken as the sequence,
            // e.g. "100、法兰盘" gives "100" and leaves "法兰盘".
            var sequenceMatch = Regex.Match(rest, @"^(?:第\s*)?(?<s>\d+)\s*(?:[.、)）:：]|行|\s)\s*");
            if (sequenceMatch.Success)
            {
                sequence = sequenceMatch.Groups["s"].Value;
                rest = rest[sequenceMatch.Length..];
            }

            var quantity = "";
            // The last quantity match is used and removed from the text, so its digits never reach
            // the name. A × followed by a decimal is not taken as a quantity.
            var quantityMatch = Quantity.Matches(rest).LastOrDefault();
            if (quantityMatch is not null)
            {
                quantity = quantityMatch.Groups["n"].Value;
                rest = rest.Remove(quantityMatch.Index, quantityMatch.Length);
            }

            var code = "";
            var standardMatch = Standard.Match(rest);
            var hasStandard = standardMatch.Success;
            if (standardMatch.Success)
            {
                // Whitespace is collapsed and a space follows GB/T, so "GB/T819" becomes "GB/T
                // 819", and "GB/T 819" collapses back from a double space to "GB/T 819".
                code = Regex.Replace(standardMatch.Value, @"\s+", " ").Replace("/ T", "/T").Replace("GB/T", "GB/T ").Replace("  ", " ").Trim();
                rest = rest.Remove(standardMatch.Index, standardMatch.Length);
            }

            var nameParts = new List<string>();
            var material = "";
            var remarks = new List<string>();
            // Each token goes to the first bucket it fits: a 材料 prefix sets the material; a
            // code-like word becomes the code if none is set yet, except M sizes like M10, which
            // stay in the name; a material word counts once the name has started; a 备注 prefix adds
            // a remark; anything else joins the name.
            foreach (var token in rest.Split(new[] { ' ', '\t', '，', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var word = token.Trim();
                if (word.StartsWith("材料", StringComparison.Ordinal) && word.Length > 2)
                    material = word[2..].TrimStart('：', ':');
                else if (code.Length == 0 && Code.IsMatch(word) && !Regex.IsMatch(word, @"^M\d", RegexOptions.IgnoreCase))
                    code = word;
                else if (material.Length == 0 && nameParts.Count > 0 && Material.IsMatch(word)
                         && !(hasStandard && Regex.IsMatch(word, @"^\d{2}$")))
                    material = word;
                else if (word.StartsWith("备注", StringComparison.Ordinal))
                    remarks.Add(word[2..].TrimStart('：', ':'));
                else
                    nameParts.Add(word);
            }

            var name = string.Join(" ", nameParts).Trim();
            // A segment with no name, or with a name over 64 characters, is rejected whole, using
            // its original text.
            if (name.Length == 0 || name.Length > 64)
            {
                rejected.Add(segment.Trim());
                continue;
            }

            // A missing or already-used sequence is replaced by CommonContent.NextSequence over
            // the sequences seen so far. Adding each result to the list keeps later rows in this
            // call from reusing it.
            if (sequence.Length == 0 || sequences.Contains(sequence))
                sequence = CommonContent.NextSequence(sequences);
            sequences.Add(sequence);
            // Quantity defaults to "1" when none was read. After 100 rows reading stops, and later
            // segments are neither added nor rejected.
            rows.Add(new BomRowDraft(sequence, code, name, quantity.Length > 0 ? quantity : "1", material, "", null, string.Join(" ", remarks)));
            if (rows.Count >= 100) break;
        }
        return (rows.ToArray(), rejected.ToArray());
    }

    /// <summary>
    /// 解析；<see cref="Wants"/> 为假或一行都没读出时返回 <c>null</c>。
    /// 否则每条生成一步 <c>bom.add</c>，最后一步 <c>bom.table.draw</c>，并在 <paramref name="notes"/> 里记下加了什么、哪些段没读懂。
    /// </summary>
    public static string? Plan(string? text, List<string> notes)
    {
        if (!Wants(text)) return null;
        // Read gets no existing sequences here, so numbering depends only on this text.
        var (rows, rejected) = Read(text);
        if (rows.Length == 0) return null;            // 说了加、可一段都没读出来：交给下游，别瞎建表

        // Steps are cast to object so the bom.add items and the trailing bom.table.draw, which are
        // different anonymous types, fit in one array.
        var steps = rows.Select(r => (object)new { toolId = "bom.add", arguments = new { sequence = r.Sequence, code = r.Code, name = r.Name, quantity = r.Quantity, material = r.Material, remark = r.Remark } })
                        .Append(new { toolId = "bom.table.draw", arguments = new { } })
                        .ToArray();
        // Each row is listed as its sequence, name, optional code and material, and ×quantity. The
        // rejected segments are appended only when there are any.
        notes.Add($"已按你给的内容加了 {rows.Length} 行明细（{string.Join("；", rows.Select(r => r.Sequence + " " + r.Name + (r.Code.Length > 0 ? " " + r.Code : "") + (r.Material.Length > 0 ? " " + r.Material : "") + " ×" + r.Quantity))}），请核对；改动可在明细表面板里改"
            + (rejected.Length > 0 ? $"。没读懂的 {rejected.Length} 段没加：「{string.Join("」「", rejected)}」" : ""));
        return JsonSerializer.Serialize(new { steps });
    }
}
