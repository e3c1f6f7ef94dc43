/*
 * Writes one JSON line per accepted connection check for a drawing-program process. Append rejects
 * bad input, keeps only well-formed fingerprints, fully qualified paths and version-shaped build
 * strings, then builds a record. Under a lock it drops exact repeats for the same process, writes
 * to the day's file and prunes old daily files. The last record per process is shared state
 * guarded by _gate.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenvaTro.Desktop;

internal sealed record CompactTaskState(CompactTaskKind Kind, string Title, string Summary, string Detail, bool CanStop = false, IReadOnlyList<string>? Choices = null, bool QuietSuccess = false, IReadOnlyList<string>? Steps = null, string? ViewMessage = null, bool CanFollow = false, bool CanResume = false, DateTimeOffset? StartedAt = null, int Completed = 0, int Total = 0, int Stage = 0, bool CanUndo = false);
internal sealed record ConnectionEvidence(DateTimeOffset AtUtc, int CadProcessId, string SessionId, string ClientBuild, string CadBuild, string State, IReadOnlyDictionary<string, string> Expected, IReadOnlyDictionary<string, string> Observed, IReadOnlyDictionary<string, string>? LoadedPaths = null);
internal sealed class ConnectionEvidenceStore
{
    private readonly string _directory;
    /// <summary>
    /// Last serialized record per process id. The timestamp is left out of it, so a repeat at a
    /// later time still counts as a duplicate.
    /// </summary>
    private readonly Dictionary<int, string> _last;
    private readonly object _gate;
    public ConnectionEvidenceStore(string? directory = null) { _directory = directory ?? OperationJournalStore.DefaultDirectory; _last = new(); _gate = new(); }
    internal bool Append(ConnectionEvidence input)
    {
        // Non-positive process ids and any state outside these six return false with nothing
        // written.
        if (input.CadProcessId <= 0 || input.State is not ("verified" or "mismatch" or "response_invalid" or "package_invalid" or "transport_failure" or "session_changed")) return false;
        var keys = new[] { "binaryHash", "contractsHash", "domainHash", "transportHash" };
        // Keeps only the four known keys with exactly 64 hex characters, uppercased so a change of
        // letter case alone is not a new record.
        Dictionary<string, string> Hash(IReadOnlyDictionary<string, string> values) => values.Where(p => keys.Contains(p.Key) && p.Value.Length == 64 && p.Value.All(Uri.IsHexDigit)).ToDictionary(p => p.Key, p => p.Value.ToUpperInvariant());
        var paths = (input.LoadedPaths ?? new Dictionary<string, string>()).Where(p => keys.Contains(p.Key) && p.Value.Length <= 1024 && !p.Value.Any(char.IsControl) && Path.IsPathFullyQualified(p.Value)).ToDictionary(p => p.Key, p => p.Value);
        // sessionId is kept only when it parses as a GUID; build strings pass through Redact.
        var record = new { hostProcessId = Environment.ProcessId, CadProcessId = input.CadProcessId, sessionId = Guid.TryParse(input.SessionId, out var g) ? input.SessionId : null, clientBuild = Redact(input.ClientBuild), cadBuild = Redact(input.CadBuild), State = input.State, expected = Hash(input.Expected), observed = Hash(input.Observed), loadedPaths = paths };
        var line = JsonSerializer.Serialize(record);
        lock (_gate)
        {
            if (_last.TryGetValue(input.CadProcessId, out var previous) && previous == line) return false;
            try
            {
                Directory.CreateDirectory(_directory);
                var body = JsonSerializer.Serialize(new { input.AtUtc, data = record }) + Environment.NewLine;
                var path = Path.Combine(_directory, "connections-" + DateTime.UtcNow.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");
                // If the write would push the daily file past 1 MiB, it goes to
                // connections-latest.json instead. For example, 1048500 bytes plus a 100-byte line
                // exceeds 1048576.
                if (File.Exists(path) && new FileInfo(path).Length + System.Text.Encoding.UTF8.GetByteCount(body) > 1048576) path = Path.Combine(_directory, "connections-latest.json");
                // The overflow file is overwritten each time; daily files are appended to.
                if (Path.GetExtension(path) == ".json") File.WriteAllText(path, body, new System.Text.UTF8Encoding(false)); else File.AppendAllText(path, body, new System.Text.UTF8Encoding(false));
                // [12..] strips "connections-" to leave yyyyMMdd. Files dated more than six days
                // before today are deleted.
                foreach (var daily in Directory.EnumerateFiles(_directory, "connections-????????.jsonl")) if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(daily)[12..], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) && day < DateTime.UtcNow.Date.AddDays(-6)) File.Delete(daily);
                // Set only after a successful write, so a failed write is not treated as a
                // duplicate next time.
                _last[input.CadProcessId] = line;
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { return false; }
        }
    }
    /// <summary>
    /// Returns null unless the value is at most 160 characters and shaped like 8.0.1 with an
    /// optional suffix such as 8.0.1-beta.
    /// </summary>
    internal static string? Redact(string v) => v.Length <= 160 && Regex.IsMatch(v, @"^\d+\.\d+\.\d+(?:[-+][A-Za-z0-9.+-]+)?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)) ? v : null;
}
