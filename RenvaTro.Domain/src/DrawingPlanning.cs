/*
 * Rewrites a drawing plan's JSON so that steps are referred to by position rather than by name,
 * and checks layer choices against a fixed role-to-layer table. Normalize first collects every
 * step name with its 1-based position and strips the names, then replaces string references in
 * views, contour edges and checks. The name map must be complete before any reference is resolved.
 * DrawingLayerPolicy folds aliases, maps a purpose to a layer name and rejects a layer that
 * disagrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTro.Domain;

/// <summary>
/// Resolves named operations in a plan: references from views, contour edges and checks
/// are replaced by the 1-based step numbers, and the step names are removed.
/// </summary>
internal static class DrawingPlanReferences
{
    internal static string Normalize(JsonElement root)
    {
        // Works on a parsed copy, so the caller's element is left untouched, and without a steps
        // array the input text is returned as is.
        var source = JsonNode.Parse(root.GetRawText())!.AsObject();
        if (source["steps"] is not JsonArray steps) return root.GetRawText();

        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        // Numbers come from array position, so a step without an id still takes up a number, e.g.
        // steps [{id:"a"},{},{id:"c"}] map a to 1 and c to 3.
        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i] is not JsonObject step || !step.TryGetPropertyValue("id", out JsonNode? idNode)) continue;
            if (idNode is not JsonValue value || !value.TryGetValue(out string? id) || string.IsNullOrWhiteSpace(id) ||
                id.Length > 64 || id.Any(char.IsControl))
                throw new ArgumentException($"第{i + 1}项操作的名称无效，请为操作使用简短且唯一的名称");
            // Names are compared ordinally, so "Cut" and "cut" are distinct, but an exact repeat
            // is rejected because a reference to it would be ambiguous.
            if (!ids.TryAdd(id, i + 1))
                throw new ArgumentException($"操作名称“{id}”重复，无法确定视图引用");
            step.Remove("id");
        }

        // Without a design object there is nothing to resolve, but the names have already been
        // removed from the output.
        if (source["design"] is not JsonObject design) return source.ToJsonString();

        if (design["views"] is JsonArray views)
            foreach (var view in views.OfType<JsonObject>())
            {
                if (view["steps"] is not JsonArray refs) continue;
                // Only string entries are looked up, and entries that are already numbers stay as
                // they are, so a mix of names and numbers is accepted.
                for (int i = 0; i < refs.Count; i++)
                    if (refs[i] is JsonValue value && value.TryGetValue(out string? id))
                    {
                        if (!ids.TryGetValue(id, out int number))
                            throw new ArgumentException($"视图“{view["name"]}”引用了不存在的操作“{id}”");
                        refs[i] = number;
                    }
            }

        if (design["contours"] is JsonArray contours)
            foreach (var contour in contours.OfType<JsonObject>())
            {
                if (contour["edges"] is not JsonArray edges) continue;
                foreach (var edge in edges.OfType<JsonObject>())
                    ResolveReference(edge, "step", ids);
            }

        if (design["checks"] is JsonArray checks)
            foreach (var check in checks.OfType<JsonObject>())
            {
                ResolveReference(check, "first", ids);
                ResolveReference(check, "second", ids);
            }
        return source.ToJsonString();
    }

    static void ResolveReference(JsonObject owner, string field, Dictionary<string, int> ids)
    {
        // A missing or non-string field is left unchanged, and an unknown name throws rather than
        // leaving a dangling reference.
        if (owner[field] is not JsonValue value || !value.TryGetValue(out string? id)) return;
        if (!ids.TryGetValue(id, out int number))
            throw new ArgumentException($"视图或约束引用了不存在的操作“{id}”");
        owner[field] = number;
    }
}

public static class DrawingLayerPolicy
{
    /// <summary>Purposes are line/layer roles, never object nouns such as front or cup.</summary>
    static readonly IReadOnlyDictionary<string, string> Layers = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["outline"] = "1轮廓实线层",
        ["thin"] = "2细线层",
        ["center"] = "3中心线层",
        ["hidden"] = "4虚线层",
        ["hatch"] = "5剖面线层",
        ["text"] = "6文字层",
        ["dim"] = "7标注层",
        ["symbol"] = "8符号标注层",
        ["phantom"] = "9双点划线层",
        ["frame"] = "图框层",
        ["aux"] = "Defpoints"
    };
    /// <summary>
    /// Synonyms are folded into a canonical key before lookup, so each target must be a key of
    /// Layers.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["centerline"] = "center",
        ["axis"] = "center",
        ["dimension"] = "dim",
        ["annotation"] = "text",
        ["section"] = "hatch",
        ["solid"] = "outline"
    };
    public static IReadOnlyList<string> AcceptedPurposes { get; } =
        Array.AsReadOnly(Layers.Keys.Concat(Aliases.Keys).ToArray());

    public static string PlanningGuide =>
        "绘图purpose是线型/图层用途，不是物体、部件或视图名称。合法映射：" +
        string.Join("；", Layers.Select(pair => $"{pair.Key}={pair.Value}")) +
        "。轮廓用outline，内部细线用thin，中心线用center，隐藏线用hidden，文字用text。不要写cup、handle、front、geometry或中文部件名等自造用途。显式layer与purpose同时给出时必须符合上述映射；用户明确给定其他合法图层时可只给layer并省略purpose，不得擅自改用户图层。";

    public static LayerSelection Resolve(string? layer, string? purpose)
    {
        if (layer is not null && (string.IsNullOrWhiteSpace(layer) || layer.Length > 255))
            return new(false, null, "invalid_layer", "图层名无效。");
        // With no purpose, the given layer, possibly null, is accepted unchanged without being
        // checked against the table.
        if (purpose is null) return new(true, layer, null, "");
        if (string.IsNullOrWhiteSpace(purpose) || purpose.Length > 80)
            return new(false, null, "invalid_purpose", "用途标识无效。");

        // " Axis " becomes "axis", the alias turns it into "center", and the center layer name is
        // returned.
        string normalized = purpose.Trim().ToLowerInvariant();
        if (Aliases.TryGetValue(normalized, out string? alias)) normalized = alias;
        if (!Layers.TryGetValue(normalized, out string? mapped))
            return new(false, null, "unknown_purpose", "绘图用途不受支持：用途应为线型角色，如outline（轮廓）、center（中心线）、text（文字），不能填写零件名称；请修正用途或只指定明确图层。");
        // A layer that differs from the mapped one only in letter case is accepted, and the
        // table's spelling is what gets returned.
        if (layer is not null && !string.Equals(layer, mapped, StringComparison.OrdinalIgnoreCase))
            return new(false, null, "layer_purpose_conflict", "指定图层与用途映射不一致，请明确选择。");
        return new(true, mapped, null, "");
    }
}
