/*
 * Writes local diagnostic records as JSON lines into a per-user directory. A planning task's
 * summary goes into a daily file, tool rejections go into one rolling file, and rejected model
 * replies go into another rolling file. Every value taken from the task is narrowed first: ids
 * must parse as GUIDs, codes, stages and scopes outside fixed lists become "other", free text
 * loses control characters and is shortened, and lists are capped. All three writers create the
 * directory on demand and return false instead of throwing when file access or serialization
 * fails.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

// Local failure summary for first-request diagnosis.
internal sealed class PlanningDiagnosticsStore(string? directory = null)
{
    /// <summary>
    /// Upper bound in bytes for one daily planning file; a record that would push the file past it
    /// is dropped rather than truncated.
    /// </summary>
    private const long MaximumBytes = 1_048_576;
    /// <summary>
    /// When no directory is passed, logs go under the user's local application data folder.
    /// </summary>
    private readonly string _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "Diagnostics");
    private const int MaximumReplyRows = 10;
    private const int MaximumReplyChars = 16_000;

    private static readonly HashSet<string> KnownScopes = new(StringComparer.Ordinal)
    {
        "单圆绘图", "关联图纸", "选择与编辑", "概念草图", "通用几何", "图纸工具", "完整能力回退",
        "目录标准件", "组合轮廓板", "参数化板件", "参数化回转体", "参数化零件修改", "板类零件", "型材",
    };

    /// <summary>
    /// Removes control characters and keeps at most the first 240 characters, so a 300-character
    /// message is stored as its first 240.
    /// </summary>
    private static string Clean(string value)
    {
        var text = new string(value.Where(c => !char.IsControl(c)).ToArray());
        return text.Length <= 240 ? text : text[..240];
    }

    internal bool Append(
        PlanningTaskSnapshot snapshot,
        IEnumerable<PlanningPhaseTiming> phases,
        IEnumerable<PlanningExchangeMetrics> exchanges,
        string? lastRequestId = null,
        string? scope = null,
        IEnumerable<string>? toolIds = null,
        IEnumerable<string>? reasons = null)
    {
        // Only task ids in the 32-hex-digit GUID form without hyphens are logged; anything else
        // writes nothing and returns false.
        if (!Guid.TryParseExact(snapshot.Id, "N", out var taskGuid)) return false;
        try
        {
            // One timestamp feeds both the record and the file name, so each record lands in the
            // file for its own UTC day.
            var now = DateTimeOffset.UtcNow;
            // A null code stays null, and any code not in this fixed list is recorded as other.
            var code = snapshot.ErrorCode is null ? null : snapshot.ErrorCode is "invalid_revolve" or "planning_timeout" or "planning_cancelled"
                or "provider_connection_failed" or "design_compilation_failed" or "geometry_preflight_failed"
                or "planning_document_changed" or "planning_scope_miss" or "design_given_dimensions_changed" or "cad_not_ready_after_planning"
                ? snapshot.ErrorCode : "other";
            // Request ids that do not parse as GUIDs are dropped and scopes outside KnownScopes
            // become other. Tools are limited to those AiPlanningCatalog.Allows accepts. Reasons,
            // phases, requests and network timings are each capped in count, and negative phase
            // durations are clamped to zero.
            var record = new
            {
                atUtc = now,
                taskId = snapshot.Id,
                round = snapshot.Rounds,
                state = snapshot.State.ToString(),
                errorCode = code,
                lastRequestId = Guid.TryParse(lastRequestId, out var requestGuid) ? lastRequestId : null,
                scope = scope is null ? null : KnownScopes.Contains(scope) ? scope : "other",
                tools = toolIds?.Where(AiPlanningCatalog.Allows).Distinct(StringComparer.Ordinal).Take(64).ToArray(),
                reasons = reasons?.Take(16).Select(Clean).ToArray(),
                phases = phases.Take(32).Select(p => new
                {
                    phase = p.Phase is "模型方案" or "方案修正" or "本地方案检查" ? p.Phase : "其他",
                    milliseconds = Math.Max(0, p.Milliseconds),
                }),
                requests = exchanges.Where(e => Guid.TryParse(e.RequestId, out _)).Take(16).Select(e => new
                {
                    e.RequestId, e.Model, e.ToolCount, e.RequestBytes,
                    e.HttpStatus, e.PromptTokens, e.CompletionTokens,
                    e.ElapsedMilliseconds,
                    stage = e.Stage is "preparing" or "response_headers" or "response_body" or "response_validation" or "truncated" or "completed" ? e.Stage : "other",
                    e.HeaderWaitMilliseconds,
                    e.BodyReadMilliseconds,
                    e.ResponseBytes,
                    e.Attempts,
                    network = e.NetworkTimings?.Where(n => n.Stage is "dns" or "tcp" or "tls").Take(24).Select(n => new
                    {
                        n.Stage,
                        n.Milliseconds,
                    }),
                    failure = e.Failure is { } failure ? new
                    {
                        kind = failure.Kind is "timeout" or "cancelled" or "io" or "http" ? failure.Kind : "other",
                        httpError = Enum.TryParse<System.Net.Http.HttpRequestError>(failure.HttpError, out var httpError) && Enum.IsDefined(httpError) ? failure.HttpError : null,
                        socketError = Enum.TryParse<System.Net.Sockets.SocketError>(failure.SocketError, out var socketError) && Enum.IsDefined(socketError) ? failure.SocketError : null,
                        failure.NativeError,
                        failure.HResult,
                    } : null,
                }),
            };
            var line = JsonSerializer.Serialize(record) + Environment.NewLine;
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, $"planning-{now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.jsonl");
            var existing = new FileInfo(path);
            // The size limit is checked before writing: with 1,048,000 bytes already on disk, a
            // 600-byte line makes 1,048,600, which is above 1,048,576, so the record is skipped
            // and false is returned.
            if ((existing.Exists ? existing.Length : 0) + Encoding.UTF8.GetByteCount(line) > MaximumBytes) return false;
            File.AppendAllText(path, line, new UTF8Encoding(false));
            // The retention pass runs after each successful append; the pattern matches names with
            // exactly eight characters between the prefix and the extension.
            foreach (var old in Directory.EnumerateFiles(_directory, "planning-????????.jsonl"))
            {
                // The first nine characters are the planning- prefix, so the slice leaves the date
                // part; names that are not a valid date are left alone.
                code = Path.GetFileNameWithoutExtension(old);
                // Files dated before six days ahead of today's UTC date are removed: a file dated
                // seven days back is deleted, and one dated six days back is kept.
                if (DateTime.TryParseExact(code[9..], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                    && day.Date < now.UtcDateTime.Date.AddDays(-6))
                {
                    File.Delete(old);
                }
            }
            return true;
        }
        catch (JsonException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
        catch (IOException) { return false; }
    }

    internal bool AppendToolRejection(string toolId, string? code, string message)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, "tool-rejections.jsonl");
            // Reads the whole file and drops blank lines, so the row count used for trimming
            // counts only records.
            var lines = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0).ToList() : [];
            lines.Add(JsonSerializer.Serialize(new
            {
                atUtc = DateTimeOffset.UtcNow,
                toolId = Clean(toolId),
                code = code is null ? null : Clean(code),
                message = Clean(message ?? ""),
            }));
            // Keeps only the newest 200 rows: with 200 stored and one added, the oldest row is
            // skipped.
            File.WriteAllLines(path, lines.Skip(Math.Max(0, lines.Count - 200)), new UTF8Encoding(false));
            return true;
        }
        catch (IOException) { return false; }
        catch (JsonException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }

    internal bool AppendRejectedReplies(
        PlanningTaskSnapshot snapshot,
        IEnumerable<PlanningExchangeMetrics> exchanges,
        IEnumerable<string>? reasons)
    {
        if (!Guid.TryParseExact(snapshot.Id, "N", out var taskGuid)) return false;
        var failedChecks = reasons?.Take(16).Select(Clean).ToArray() ?? [];
        // Replies are stored only when there are failed checks or the task is in the Review state.
        if (failedChecks.Length == 0 && snapshot.State != PlanningTaskState.Review) return false;
        // Only exchanges with a GUID request id and a non-empty reply become rows, at most 16 of
        // them.
        var rows = exchanges.Where(e => Guid.TryParse(e.RequestId, out _) && !string.IsNullOrEmpty(e.Reply)).Take(16).ToArray();
        if (rows.Length == 0) return false;
        try
        {
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, "rejected-replies.jsonl");
            var lines = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0).ToList() : [];
            var observedAt = DateTimeOffset.UtcNow;
            foreach (var exchange in rows)
                lines.Add(JsonSerializer.Serialize(new
                {
                    atUtc = observedAt,
                    taskId = snapshot.Id,
                    state = snapshot.State.ToString(),
                    exchange.RequestId,
                    reasons = failedChecks,
                    reply = exchange.Reply.Length > MaximumReplyChars ? exchange.Reply[..MaximumReplyChars] : exchange.Reply,
                }));
            // Keeps the newest 10 rows overall, so if one call adds 16 rows, only its last 10
            // remain and every older row is dropped.
            File.WriteAllLines(path, lines.Skip(Math.Max(0, lines.Count - MaximumReplyRows)), new UTF8Encoding(false));
            return true;
        }
        catch (IOException) { return false; }
        catch (JsonException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }
}
