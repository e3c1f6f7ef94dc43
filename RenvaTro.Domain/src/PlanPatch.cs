/*
 * Merges a small correction reply from the model into the first step's arguments of the previous
 * plan. Resolve strips code fences from both texts and lets a reply that is already a complete
 * plan pass through unchanged. Otherwise it writes each patch key into a parsed copy of the
 * previous plan through Set, and serializes that copy only if every key succeeds. Applicable tests
 * whether a problem message points at an indexed hole or slot, and Prompt builds the request that
 * asks the model for such a patch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// 纠错轮里不让模型重写整个方案，只让它返回需要修改的字段补丁，
/// 再把补丁合并进上一方案；无法合并时返回 false，由上层处理。
/// </summary>
public static class PlanPatch
{
    /// <summary>问题消息按 holes[序号] 或 slots[序号] 定位时才适用补丁。</summary>
    public static bool Applicable(string? problem) =>
        problem is not null && Regex.IsMatch(problem, @"(?:holes|slots)\[\d+\]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// 格式示例只示意格式，序号和数值以问题和用户原话为准。
    /// </summary>
    public static string Prompt(string problem) =>
        $"上一方案未执行：{problem}。" +
        "本次只返回需要修改的字段的补丁JSON，不要重写整个方案。" +
        "格式例：{\"patch\":{\"holes[2].x\":50}}（仅示意格式，序号和数值以上述问题和用户原话为准）；" +
        "键是上一方案arguments里的路径（holes[序号].字段、slots[序号].字段，或顶层字段如w、h），序号从0起；" +
        "用户原话给出的数值不得改动。";

    /// <summary>
    /// 成功才改写 merged；回复本身是一份完整方案（含 plan 或 kind）时原样放行。
    /// 补丁为空、超过 16 条、键不合法或上一方案无法读取时返回 false，不猜、不补。
    /// </summary>
    public static bool Resolve(string previous, string reply, out string merged)
    {
        // merged starts as the raw reply, so both the complete-plan pass-through and every false
        // return leave the caller holding the reply text.
        merged = reply;
        try
        {
            // A reply that parses to an array or a scalar is not a patch; malformed JSON throws
            // JsonException, which the catch below turns into false.
            if (JsonNode.Parse(Unfence(reply)) is not JsonObject response)
            {
                return false;
            }
            if (response["patch"] is not JsonObject patch)
            {
                // 不带 patch 的对象若是一份完整方案，原样放行。
                return response["plan"] is not null || response["kind"] is not null;
            }
            // Between 1 and 16 keys are accepted, so {"patch":{}} or a patch with 17 keys returns
            // false.
            if (patch.Count is 0 or > 16)
            {
                return false;
            }
            // Only plan.steps[0].arguments is patched; any later steps and top-level fields of the
            // previous plan are carried through untouched.
            if (JsonNode.Parse(Unfence(previous)) is not JsonObject baseline ||
                baseline["plan"]?["steps"] is not JsonArray steps ||
                steps.FirstOrDefault() is not JsonObject step ||
                step["arguments"] is not JsonObject arguments)
            {
                return false;
            }
            // 任一键不合法或超界即返回 false，不交出半份合并结果。
            foreach (var entry in patch.ToArray())
            {
                // Each value is deep-cloned because a JsonNode can have only one parent, and a
                // JSON null value is refused.
                if (entry.Value is null || !Set(arguments, entry.Key, entry.Value.DeepClone()))
                {
                    return false;
                }
            }
            // On failure the partly written baseline is simply dropped, which is why merged is
            // assigned only here.
            merged = baseline.ToJsonString();
            return true;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// 按「名称 + 可选的方括号序号 + 可选的 .字段」写入一个值；序号必须落在现有数组内。
    /// </summary>
    private static bool Set(JsonObject arguments, string path, JsonNode value)
    {
        // "holes[2].x" gives name holes, index 2, field x, while "w" gives only a name; names and
        // fields are ASCII letters only, so "holes[-1]" or "hole_1" fail.
        var match = Regex.Match(path.Trim(), @"^(?<name>[A-Za-z]+)(?:\[(?<index>\d+)\])?(?:\.(?<field>[A-Za-z]+))?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!match.Success)
        {
            return false;
        }
        var name = match.Groups["name"].Value;
        if (!match.Groups["index"].Success)
        {
            // "holes.x" is refused: a field needs an index to say which element it belongs to.
            if (match.Groups["field"].Success)
            {
                // 不带序号的深层路径不受理。
                return false;
            }
            // A top-level name is created or replaced whole, e.g. {"w":120} sets arguments.w to
            // 120.
            arguments[name] = value;
            return true;
        }
        // The index must fall inside an existing array, so a patch cannot append: with three
        // holes, "holes[3]" fails, and a digit run too long for int fails TryParse.
        if (arguments[name] is not JsonArray items || !int.TryParse(match.Groups["index"].Value, out var index) || index < 0 || index >= items.Count)
        {
            return false;
        }
        if (!match.Groups["field"].Success)
        {
            // Without a field the whole element is replaced, e.g. "slots[0]" with a new object.
            items[index] = value;
            return true;
        }
        if (items[index] is not JsonObject member)
        {
            return false;
        }
        // The field is added if absent or overwritten if present.
        member[match.Groups["field"].Value] = value;
        return true;
    }

    /// <summary>
    /// 取出 fence：文本以 ``` 开头时去掉首行和末尾的 ```。
    /// </summary>
    private static string Unfence(string text)
    {
        var trimmed = text.Trim();
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return trimmed;
        }
        // A fence with no newline after it is returned as is and then fails to parse.
        var open = trimmed.IndexOf('\n');
        if (open < 0)
        {
            return trimmed;
        }
        var body = trimmed[(open + 1)..];
        var close = body.LastIndexOf("```", StringComparison.Ordinal);
        // "```json\n{...}\n```" becomes "{...}"; with no closing fence, everything after the first
        // line is kept.
        return (close >= 0 ? body[..close] : body).Trim();
    }
}
