/*
 * Folds a model's step-by-step sheet plan into one drawing.sheet.create argument object.
 * TryCompose checks each step's shape and turns it into a fragment: sheet arguments as they are,
 * frame arguments under "frame", and the decoded title under "title". Merge then folds each
 * fragment into one accumulating JsonObject. Any bad step, foreign tool or conflicting value ends
 * with an error message and no arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// Merges a sheet plan that the model split into steps into one sheet envelope. Frame and title
/// steps are decoded and folded in; any other tool mixed into a sheet plan is rejected, never
/// reordered. Conflicting repeated fields are rejected.
/// </summary>
internal static class SheetPlanComposition
{
    /// <summary>
    /// Returns false only when no step names drawing.sheet.create, so the caller can treat the
    /// steps as an ordinary plan. Otherwise it returns true with either merged arguments or an
    /// error, never both.
    /// </summary>
    internal static bool TryCompose(JsonElement steps, out JsonElement arguments, out string? error)
    {
        arguments = default;
        error = null;
        var sequence = steps.EnumerateArray().ToArray();
        if (!sequence.Any(s => s.ValueKind == JsonValueKind.Object
                               && s.TryGetProperty("toolId", out var tool) && tool.ValueKind == JsonValueKind.String
                               && tool.GetString() == "drawing.sheet.create"))
        {
            return false;
        }

        var merged = new JsonObject();
        foreach (var step in sequence)
        {
            // A step must be an object holding exactly a string toolId and an object arguments;
            // any extra property rejects the whole plan.
            if (step.ValueKind != JsonValueKind.Object
                || step.EnumerateObject().Any(p => p.Name is not ("toolId" or "arguments"))
                || !step.TryGetProperty("toolId", out var toolElement) || toolElement.ValueKind != JsonValueKind.String
                || !step.TryGetProperty("arguments", out var argsElement) || argsElement.ValueKind != JsonValueKind.Object)
            {
                error = "模型把图纸方案拆成了格式不完整的步骤，尚未绘图。请重新发送需求。";
                return true;
            }

            JsonObject fragment;
            var toolId = toolElement.GetString();
            if (toolId == "drawing.sheet.create")
            {
                fragment = JsonNode.Parse(argsElement.GetRawText())!.AsObject();
            }
            else if (toolId == "frame.geometry.create")
            {
                // Frame arguments are validated by decoding but stored as the model's raw JSON,
                // nested under "frame".
                var decoded = FrameTools.Decode(toolId, argsElement, out _, out _);
                if (!decoded.Valid)
                {
                    error = decoded.Message;
                    return true;
                }

                fragment = new JsonObject { ["frame"] = JsonNode.Parse(argsElement.GetRawText())! };
            }
            else if (toolId == "title.draft.write")
            {
                // For titles, the decoder's output element is stored instead of the raw arguments.
                var decoded = DraftTitleTools.Decode(toolId, argsElement, out var title);
                if (!decoded.Valid)
                {
                    error = decoded.Message;
                    return true;
                }

                fragment = new JsonObject { ["title"] = JsonNode.Parse(title!.Value.GetRawText())! };
            }
            else
            {
                error = $"模型把图纸工作流与独立操作 {toolId} 混在了一起，无法保证对象关联，尚未绘图。请将图框、法兰、主要尺寸、孔位螺栓、明细与球标合成一个图纸任务；其他操作另行提交。";
                return true;
            }

            // Steps merge in order into one object, so a later step can add fields but cannot
            // override an earlier value.
            if (!Merge(merged, fragment, "", out error))
            {
                return true;
            }
        }

        arguments = JsonSerializer.SerializeToElement(merged); // round-trip, never alias the model's element
        return true;
    }

    /// <summary>
    /// Deep-merges a fragment into the target: nested objects merge, and any other repeated value
    /// must be equal to the one already present.
    /// </summary>
    private static bool Merge(JsonObject target, JsonObject source, string path, out string? error)
    {
        error = null;
        foreach (var kv in source)
        {
            var child = kv.Value;
            // Null values in a fragment are skipped, and a null already in the target counts as
            // absent and is replaced.
            if (child is null)
            {
                continue;
            }

            var childPath = path.Length == 0 ? kv.Key : path + "." + kv.Key;
            if (!target.TryGetPropertyValue(kv.Key, out var existing) || existing is null)
            {
                target[kv.Key] = child.DeepClone();
                continue;
            }

            // Only object-with-object pairs merge recursively. Arrays and scalars must match
            // exactly. If two steps give the same dotted path the values "A3" and "A4", the error
            // names that path.
            if (existing is JsonObject existingObject && child is JsonObject childObject)
            {
                if (!Merge(existingObject, childObject, childPath, out error))
                {
                    return false;
                }

                continue;
            }

            if (!JsonNode.DeepEquals(existing, child))
            {
                error = $"模型给出了互相冲突的图纸参数（{childPath}），尚未绘图。请明确该参数或分别提交不同图纸。";
                return false;
            }
        }

        return true;
    }
}
