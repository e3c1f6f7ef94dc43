/*
 * Checks and freezes a multi-drawing work plan before it runs, then fingerprints it. Create copies
 * the caller's drawings and stages into read-only arrays and checks names, targets and identities.
 * For each drawing it then checks dependencies, produced objects and parameters, rejects
 * dependency cycles, and requires every object input to come from an earlier stage of the same
 * drawing. Stage and object identities must be unique across the whole plan, not just within one
 * drawing. The private constructor computes the fingerprint from the checked copy.
 */
using RenvaTro.Contracts;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTro.Domain;

public sealed record WorkflowOutcome(string Id, string Name, WorkflowTarget Target, IReadOnlyList<WorkflowStage> Stages);
public sealed class DrawingWorkflow
{
    public string Id { get; }
    public string Request { get; }
    public IReadOnlyList<WorkflowOutcome> Outcomes { get; }
    public string Fingerprint { get; }
    /// <summary>
    /// The fingerprint is the uppercase hex SHA-256 of the JSON of Id, Request and Outcomes, so any
    /// change to a stage, parameter or order gives a new value.
    /// </summary>
    private DrawingWorkflow(string id, string request, IReadOnlyList<WorkflowOutcome> outcomes)
    { Id = id; Request = request; Outcomes = outcomes; Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Id, Request, Outcomes })))); }
    public static DrawingWorkflow Create(string request, IEnumerable<WorkflowOutcome> outcomes, string? id = null)
    {
        if (string.IsNullOrWhiteSpace(request) || request.Length > 16_384) throw new ArgumentException("任务需求为空或过长。");
        // Without a caller id, a new GUID is used in "N" form, which is 32 hex digits with no
        // hyphens. A supplied id must match that form exactly.
        id ??= Guid.NewGuid().ToString("N");
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("工作流身份无效。");
        var all = outcomes?.ToArray() ?? throw new ArgumentException("成果列表为空。");
        if (all.Any(o => o is null || o.Target is null || o.Stages is null || o.Stages.Any(s => s is null || s.DependsOn is null || s.ObjectInputs is null || s.Outputs is null || s.Outputs.Any(x => x is null) || s.Parameters.ValueKind != JsonValueKind.Object))) throw new ArgumentException("阶段资料不完整。");
        // Copies every list and clones Parameters so later changes by the caller cannot reach the
        // plan. A null RequiredInputs becomes an empty list.
        all = all.Select(o => o with { Stages = Array.AsReadOnly(o.Stages.Select(s => s with { DependsOn = Array.AsReadOnly(s.DependsOn.ToArray()), ObjectInputs = Array.AsReadOnly(s.ObjectInputs.ToArray()), Outputs = Array.AsReadOnly(s.Outputs.ToArray()), RequiredInputs = Array.AsReadOnly((s.RequiredInputs ?? Array.Empty<string>()).ToArray()), Parameters = s.Parameters.Clone() }).ToArray()) }).ToArray();
        if (all.Length == 0 || all.Any(o => !Safe(o.Id) || !Safe(o.Name)
            || o.Target.ProcessId <= 0 || !Safe(o.Target.SessionId) || !Safe(o.Target.DocumentId)
            || o.Stages.Count == 0) || all.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() != all.Length) throw new ArgumentException("成果名称、图纸身份或阶段无效。");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var outputIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var outcome in all)
        {
            // Dependency lookups are limited to this drawing, so a dependency on another drawing's
            // stage is rejected below. A repeated stage id here makes ToDictionary throw
            // ArgumentException.
            var stages = outcome.Stages.ToDictionary(s => s.Id, StringComparer.Ordinal);
            var producers = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var stage in outcome.Stages)
            {
                // The ids set is shared by all drawings, so stage ids must be unique across the
                // whole plan.
                if (!Safe(stage.Id) || !Safe(stage.Name) || !ids.Add(stage.Id) || !Enum.IsDefined(stage.Operation) || stage.Parameters.ValueKind != JsonValueKind.Object || ToolCatalog.HasDuplicateFields(stage.Parameters)) throw new ArgumentException("阶段身份、操作或参数无效。");
                if (stage.DependsOn.Distinct().Count() != stage.DependsOn.Count || stage.DependsOn.Any(d => d == stage.Id || !stages.ContainsKey(d))) throw new ArgumentException("依赖缺失、重复或跨图纸。");
                var required = stage.RequiredInputs ?? Array.Empty<string>();
                if (required.Any(k => !Safe(k)) || required.Distinct(StringComparer.Ordinal).Count() != required.Count) throw new ArgumentException("补充参数声明无效。");
                foreach (var output in stage.Outputs)
                {
                    // Object ids are also unique across the plan, which is why producers.Add below
                    // can never meet a duplicate key.
                    if (!Safe(output.Id) || !Safe(output.Kind) || !outputIds.Add(output.Id)) throw new ArgumentException("对象身份必须唯一。");
                    producers.Add(output.Id, stage.Id);
                }
            }
            // Reject cycles in this isolated drawing graph with deterministic white/gray/black DFS.
            var visiting = new HashSet<string>(); var done = new HashSet<string>();
            // visiting holds stages on the current path and done holds finished ones. For example,
            // if A depends on B and B on A, Visit(A) reaches A again while it is still in
            // visiting, and the method throws.
            void Visit(string key) { if (done.Contains(key)) return; if (!visiting.Add(key)) throw new ArgumentException("阶段依赖形成循环。"); foreach (var dep in stages[key].DependsOn) Visit(dep); visiting.Remove(key); done.Add(key); }
            foreach (var stage in outcome.Stages) Visit(stage.Id);
            var ancestry = new Dictionary<string, HashSet<string>>();
            // Memoized transitive closure. It only runs after the cycle check, so the recursion
            // always ends. If C depends on B and B on A, then Ancestors(C) is {B, A}.
            HashSet<string> Ancestors(string key)
            { if (ancestry.TryGetValue(key, out var found)) return found; var a = new HashSet<string>(); foreach (var dep in stages[key].DependsOn) { a.Add(dep); a.UnionWith(Ancestors(dep)); } ancestry[key] = a; return a; }
            foreach (var stage in outcome.Stages)
            {
                var ancestors = Ancestors(stage.Id);
                // An input must be produced by a strict ancestor. If C lists an object made by A
                // through C→B→A, it is accepted. Objects made by C itself or by an unrelated stage
                // are rejected.
                if (stage.ObjectInputs.Distinct(StringComparer.Ordinal).Count() != stage.ObjectInputs.Count || stage.ObjectInputs.Any(k => !producers.TryGetValue(k, out var producer) || !ancestors.Contains(producer))) throw new ArgumentException("对象引用必须来自同一图纸的前置阶段。");
            }
        }
        // The whole checked plan must serialize to at most 1,000,000 UTF-8 bytes.
        if (JsonSerializer.SerializeToUtf8Bytes(all).Length > 1_000_000) throw new ArgumentException("工作流资料过大，请分组提交。");
        return new(id, request, Array.AsReadOnly(all));
    }
    /// <summary>
    /// A name is accepted only if it is non-blank, at most 128 characters long and free of control
    /// characters.
    /// </summary>
    internal static bool Safe(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && !value.Any(char.IsControl);
}
