/*
 * Holds the fixed list of title-block fields, checks string values against it, merges JSON patches
 * and produces the values to write, with SCALE always taken from the drawing scale. A second pass
 * walks generated plan JSON and renames loose keys in title objects to field tags through TagFor.
 * It drops what it cannot map or store and reports the dropped keys in the caller's notes. Both
 * paths cap values at 256 characters and refuse control characters, backslashes, %% and %<.
 */
namespace RenvaTro.Domain;
using System.Text.Json;

public sealed record TitleField(string Tag, string Label, double? Height, bool Additional = false, bool Automatic = false);
public static class TitleBlockData {
    /// <summary>
    /// Tags must be unique, because Validate uses SingleOrDefault and both Empty and Read build
    /// dictionaries keyed by tag.
    /// </summary>
    public static IReadOnlyList<TitleField> Fields { get; } = Array.AsReadOnly(new TitleField[] {
        new("COMPANY","单位名称",5), new("DWG_NAME","图样名称",7), new("DWG_CODE","图样代号",5), new("MATERIAL","材料标记",5), new("WEIGHT","质量",null), new("SCALE","比例",null,false,true), new("SHEET_TOTAL","共几张",null), new("PAGE_INDEX","第几张",null), new("DESIGNER","设计签名",3.5), new("DATE","设计日期",3), new("CHECKER","审核签名",3.5), new("CHECKER_DATE","审核日期",3), new("STANDARDIZER","标准化签名",3.5), new("STANDARDIZER_DATE","标准化日期",3), new("PROCESS","工艺签名",3.5), new("PROCESS_DATE","工艺日期",3), new("APPROVER","批准签名",3.5), new("APPROVER_DATE","批准日期",3), new("PROOFREADER","校对签名",3.5), new("PROOFREADER_DATE","校对日期",3),
        new("ADD_COMMON_PART_REG","借通用件登记",3.5,true), new("ADD_TRACER","描图",3.5,true), new("ADD_PROOFREADER","校图",3.5,true), new("ADD_OLD_DWG_NO","旧底图总号",3.5,true), new("ADD_SIGNATURE","签字",3.5,true), new("ADD_DATE","日期",3,true)
    });
    /// <summary>
    /// Maps every non-automatic tag, additional ones included, to an empty string, so Apply starts
    /// from a full set.
    /// </summary>
    public static IReadOnlyDictionary<string,string> Empty() => new Dictionary<string,string>(Fields.Where(f => !f.Automatic).ToDictionary(f => f.Tag, _ => string.Empty), StringComparer.Ordinal).AsReadOnly();

    /// <summary>
    /// Everything is checked before anything is built, so a bad entry throws with nothing merged.
    /// Previous values are checked with additional fields allowed, and only patch keys depend on
    /// additionalEnabled. Layers apply as defaults, then previous, then patch, so {"DWG_NAME":""}
    /// clears one field and keeps the rest.
    /// </summary>
    public static IReadOnlyDictionary<string,string> Apply(IReadOnlyDictionary<string,string> previous, JsonElement patch, bool additionalEnabled) {
        foreach (var value in previous) Validate(value.Key, value.Value, true);
        if (patch.ValueKind != JsonValueKind.Object || ToolCatalog.HasDuplicateFields(patch)) throw new ArgumentException("标题栏更新须为无重复 TAG 的对象。");
        foreach (var value in patch.EnumerateObject()) {
            // Numbers and nulls are refused rather than converted; an empty string is what clears
            // a field.
            if (value.Value.ValueKind != JsonValueKind.String) throw new ArgumentException("标题栏值须为字符串；清空请传空字符串。");
            Validate(value.Name, value.Value.GetString(), additionalEnabled);
        }
        var next = new Dictionary<string,string>(Empty(), StringComparer.Ordinal);
        foreach (var value in previous) next[value.Key] = value.Value;
        foreach (var value in patch.EnumerateObject()) next[value.Name] = value.Value.GetString();
        return next.AsReadOnly();
    }
    /// <summary>
    /// Leaves out additional fields unless they are enabled, always fills SCALE from the scale, and
    /// returns an empty string for tags absent from values.
    /// </summary>
    public static IReadOnlyDictionary<string,string> Read(IReadOnlyDictionary<string,string> values, double scale, bool additionalEnabled) {
        if (!DrawingScale.Valid(scale)) throw new ArgumentOutOfRangeException(nameof(scale));
        foreach (var value in values) Validate(value.Key, value.Value, true);
        return new Dictionary<string,string>(Fields.Where(f => additionalEnabled || !f.Additional).ToDictionary(f => f.Tag, f => f.Automatic ? DrawingScale.Text(scale) : values.GetValueOrDefault(f.Tag, string.Empty)), StringComparer.Ordinal).AsReadOnly();
    }
    /// <summary>
    /// Throws on the first broken rule: an unknown tag, an automatic tag or a disabled additional
    /// tag. After those it checks the value and throws on null, on more than 256 characters or on a
    /// forbidden sequence such as "%%c".
    /// </summary>
    private static void Validate(string tag, string? value, bool additionalEnabled) {
        var field = Fields.SingleOrDefault(f => f.Tag == tag);
        if (field is null) throw new ArgumentException("未知标题栏 TAG：" + tag);
        if (field.Automatic) throw new ArgumentException("SCALE 由图框比例自动填写。");
        if (field.Additional && !additionalEnabled) throw new ArgumentException("附加栏未开启：" + tag);
        if (value is null || value.Length > 256 || value.Any(char.IsControl) || value.Contains('\\') || value.Contains("%%", StringComparison.Ordinal) || value.Contains("%<", StringComparison.Ordinal)) throw new ArgumentException("标题栏值超长或包含控制/格式表达式：" + tag);
    }
}
public static class TitleKeyRepair {
    private static readonly Dictionary<string,string> Aliases = new(StringComparer.OrdinalIgnoreCase){["公司"]="COMPANY",["单位"]="COMPANY",["公司名称"]="COMPANY",["企业名称"]="COMPANY",["厂名"]="COMPANY",["图名"]="DWG_NAME",["名称"]="DWG_NAME",["零件名称"]="DWG_NAME",["图纸名称"]="DWG_NAME",["图号"]="DWG_CODE",["代号"]="DWG_CODE",["图纸编号"]="DWG_CODE",["零件代号"]="DWG_CODE",["材料"]="MATERIAL",["材质"]="MATERIAL",["重量"]="WEIGHT",["质量"]="WEIGHT",["设计"]="DESIGNER",["设计人"]="DESIGNER",["设计者"]="DESIGNER",["制图"]="DESIGNER",["绘图"]="DESIGNER",["审核"]="CHECKER",["审核人"]="CHECKER",["审定"]="CHECKER",["校对"]="PROOFREADER",["校核"]="PROOFREADER",["标准化"]="STANDARDIZER",["工艺"]="PROCESS",["批准"]="APPROVER",["批准人"]="APPROVER",
        ["unitName"]="COMPANY",["companyName"]="COMPANY",["unit"]="COMPANY",["organization"]="COMPANY",["corp"]="COMPANY",["drawingName"]="DWG_NAME",["partName"]="DWG_NAME",["name"]="DWG_NAME",["title"]="DWG_NAME",["dwgName"]="DWG_NAME",["code"]="DWG_CODE",["drawingCode"]="DWG_CODE",["drawingNo"]="DWG_CODE",["drawingNumber"]="DWG_CODE",["number"]="DWG_CODE",["dwgCode"]="DWG_CODE",["dwgNo"]="DWG_CODE",["partNumber"]="DWG_CODE",["reviewer"]="CHECKER",["auditor"]="CHECKER",["checkedBy"]="CHECKER",["drafter"]="DESIGNER",["draftsman"]="DESIGNER",["designedBy"]="DESIGNER",["author"]="DESIGNER",["proofreadBy"]="PROOFREADER",["approvedBy"]="APPROVER",["technologist"]="PROCESS",["processEngineer"]="PROCESS",["standardization"]="STANDARDIZER",["mass"]="WEIGHT",["sheets"]="SHEET_TOTAL",["sheetCount"]="SHEET_TOTAL",["totalSheets"]="SHEET_TOTAL",["sheet"]="PAGE_INDEX",["page"]="PAGE_INDEX",["sheetNumber"]="PAGE_INDEX",["scale"]="SCALE",["日期"]="DATE",["共几张"]="SHEET_TOTAL",["共张"]="SHEET_TOTAL",["张数"]="SHEET_TOTAL",["第几张"]="PAGE_INDEX",["第张"]="PAGE_INDEX"};
    /// <summary>
    /// Normalizes spaces and full-width parentheses, then tries in turn: the tag in any case, the
    /// label, the label without 签名 or 标记, a 图样代号 prefix, the aliases, the aliases without _ and -,
    /// and finally tags without underscores. "Sheet Total" reaches SHEET_TOTAL only at that last
    /// step.
    /// </summary>
    public static string? TagFor(string key) {
        var k = key.Trim().Replace(" ", "").Replace("（", "(").Replace("）", ")");
        var plain = k.Replace("_", "").Replace("-", "");
        var known = TitleBlockData.Fields.FirstOrDefault(f => f.Tag.Equals(k, StringComparison.OrdinalIgnoreCase) || (f.Label == k && !(f.Additional && Aliases.ContainsKey(k))) || f.Label.Replace("签名", "") == k || f.Label.Replace("标记", "") == k);
        if (known is not null) return known.Tag;
        if (k.StartsWith("图样代号", StringComparison.Ordinal)) return "DWG_CODE";
        return Aliases.GetValueOrDefault(k) ?? Aliases.GetValueOrDefault(plain) ?? TitleBlockData.Fields.FirstOrDefault(f => f.Tag.Replace("_", "").Equals(plain, StringComparison.OrdinalIgnoreCase))?.Tag;
    }
    /// <summary>
    /// Returns the same string unless a title object was rewritten; unparsable JSON, a non-object
    /// root or a missing steps array also return it unchanged. Only JsonException is caught.
    /// </summary>
    public static string RepairPlan(string planJson, List<string> notes) {
        try {
            if (System.Text.Json.Nodes.JsonNode.Parse(planJson) is not System.Text.Json.Nodes.JsonObject plan || plan["steps"] is not System.Text.Json.Nodes.JsonArray steps) return planJson;
            var changed = false;
            foreach (var step in steps.OfType<System.Text.Json.Nodes.JsonObject>()) {
                if (step["arguments"] is not System.Text.Json.Nodes.JsonObject args) continue;
                var toolId = step["toolId"]?.GetValueKind() == JsonValueKind.String ? step["toolId"]!.GetValue<string>() : "";
                // A title argument is repaired in every step, but a values argument only for
                // title.draft.write, and either one only when it is a JSON object.
                foreach (var key in args.Select(p => p.Key).ToArray()) if (key.Equals("title", StringComparison.OrdinalIgnoreCase) || (toolId == "title.draft.write" && key.Equals("values", StringComparison.OrdinalIgnoreCase)))
                    if (args[key] is System.Text.Json.Nodes.JsonObject title && Repair(title, notes)) changed = true;
            }
            return changed ? plan.ToJsonString() : planJson;
        } catch (System.Text.Json.JsonException) { return planJson; }
    }
    private static bool Repair(System.Text.Json.Nodes.JsonObject title, List<string> notes) {
        var original = title.Select(p => (p.Key, p.Value)).ToArray();
        var repaired = new System.Text.Json.Nodes.JsonObject(); var changed = false; var unknown = new List<string>();
        foreach (var (key, value) in original) {
            // Numbers become their JSON text, so 12.5 gives "12.5", and a JSON null gives an empty
            // string. Booleans, arrays and objects give null, and the key is then dropped.
            var tag = TagFor(key); var text = value?.GetValueKind() switch { null => "", JsonValueKind.String => value.GetValue<string>(), JsonValueKind.Number => value.ToJsonString(), _ => null };
            if (tag is null) { unknown.Add(key); changed = true; continue; }
            // SCALE, which the alias scale also reaches, is dropped without a note because Read
            // fills it.
            if (tag == "SCALE") { changed = true; continue; }
            if (text is null || text.Length > 256 || text.Any(char.IsControl) || text.Contains('\\') || text.Contains("%%", StringComparison.Ordinal) || text.Contains("%<", StringComparison.Ordinal)) { unknown.Add(key); changed = true; continue; }
            // A renamed key or a converted number counts as a change.
            if (tag != key || value?.GetValueKind() is not JsonValueKind.String) changed = true;
            // When several keys share a tag, a later non-empty value wins and an empty one never
            // does, so {"图号":"A-1","code":""} keeps A-1.
            if (repaired.ContainsKey(tag)) { if (text.Length > 0) repaired[tag] = text; changed = true; } else repaired[tag] = text;
        }
        if (!changed) return false;
        title.Clear();
        // Values are deep-cloned because a JSON node can have only one parent, and these still
        // belong to repaired.
        foreach (var (key, value) in repaired.Select(p => (p.Key, p.Value?.DeepClone())).ToArray()) title[key] = value;
        if (unknown.Count > 0) notes.Add($"标题栏的「{string.Join("、", unknown)}」没认出来或内容不能写入，没填；可以打开标题栏编辑补上");
        return true;
    }
}
