/*
 * Writes each operation trace as one JSON line to day-stamped files in a diagnostics folder.
 * Unknown tool ids, non-GUID ids and undefined enum values are blanked or replaced, while an
 * undefined event or result rejects the entry. A process-wide lock serialises writes across at
 * most three files of up to 1 MiB per UTC day, and each append deletes files dated more than six
 * days back. I/O, access and security errors come back as false rather than being thrown.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

/// <summary>
/// Bounded operational journal. This deliberately forms its own wire shape
/// from whitelisted scalar fields before serialising, so request/response
/// bodies, exception text and paths are unrepresentable here.
/// </summary>
internal sealed class OperationJournalStore
{
    /// <summary>
    /// Static, so every instance in the process, whatever its directory, shares one lock around
    /// slot choice, truncation and pruning.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string _directory;

    public OperationJournalStore(string? directory = null) =>
        _directory = directory ?? DefaultDirectory;

    internal static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenvaTro",
        "Diagnostics");

    internal bool Append(OperationTraceEntry entry)
    {
        // An unrecognised tool id is blanked rather than rejecting the entry.
        string? toolId = entry.ToolId is not null &&
            (ToolCatalog.Definitions.Any(t => t.Id == entry.ToolId) ||
             entry.ToolId == "view.task_follow")
                ? entry.ToolId
                : null;
        if (!Enum.IsDefined(entry.Event) || !Enum.IsDefined(entry.Result))
        {
            return false;
        }
        string? build = typeof(OperationJournalStore).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // These property names become the JSON field names. Negative durations are written as 0.
        var record = new
        {
            AtUtc = entry.AtUtc,
            hostProcessId = Environment.ProcessId,
            build = build,
            protocolBuild = ProductBuild.Version,
            eventName = entry.Event.ToString(),
            taskId = Guid(entry.TaskId),
            parentTaskId = Guid(entry.ParentTaskId),
            requestId = Guid(entry.RequestId),
            toolId = toolId,
            result = entry.Result.ToString(),
            reason = Enum.IsDefined(entry.Reason) ? entry.Reason.ToString() : "Other",
            state = entry.State is { } state && Enum.IsDefined(state) ? state.ToString() : null,
            cadState = entry.CadState is { } cadState && Enum.IsDefined(cadState) ? cadState.ToString() : null,
            milliseconds = Math.Max(0L, entry.Milliseconds),
            ProcessId = entry.ProcessId,
            HttpStatus = entry.HttpStatus,
            Bytes = entry.Bytes,
            ToolCount = entry.ToolCount,
            Correction = entry.Correction,
            RefreshConfirmed = entry.RefreshConfirmed
        };
        string line = JsonSerializer.Serialize(record) + Environment.NewLine;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                string day = DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string[] paths = Enumerable.Range(0, 3)
                    .Select(i => Path.Combine(_directory, $"operations-{day}-{i}.jsonl"))
                    .ToArray();
                int bytes = Encoding.UTF8.GetByteCount(line);
                // Takes the first slot that is absent or stays within 1 MiB after this line. With
                // slot 0 at 1,048,500 bytes, a 100-byte line gives 1,048,600, so the line goes to
                // slot 1.
                string? active = paths
                    .FirstOrDefault(p => !File.Exists(p) || new FileInfo(p).Length + bytes <= 1_048_576);
                if (active is null)
                {
                    // All three slots exist at this point, so the least recently written one is
                    // emptied and reused, capping a day at about 3 MiB.
                    active = paths.OrderBy(p => File.GetLastWriteTimeUtc(p)).First();
                    File.WriteAllText(active, "", new UTF8Encoding(false));
                }
                File.AppendAllText(active, line, new UTF8Encoding(false));
                foreach (string expired in Directory.EnumerateFiles(_directory, "operations-????????-?.jsonl"))
                {
                    // The eight characters after the 'operations-' prefix hold the date. A file
                    // dated seven days before today is deleted; one dated six days before is kept.
                    if (DateTime.TryParseExact(Path.GetFileName(expired).Substring(11, 8), "yyyyMMdd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None,
                            out DateTime modified) && modified < DateTime.UtcNow.Date.AddDays(-6))
                    {
                        File.Delete(expired);
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the text unchanged only when it parses as a GUID, so null, empty or malformed ids
    /// are written as null.
    /// </summary>
    internal static string? Guid(string? text) =>
        System.Guid.TryParse(text, out _) ? text : null;
}
