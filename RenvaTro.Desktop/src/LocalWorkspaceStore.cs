/*
 * Keeps the chat workspace in one JSON file under the user's local application data, and the main
 * window's normal-state bounds in a second JSON file. Load refuses schema versions above 2 by
 * making the store read-only, and falls back to the ".bak" copy when the main file cannot be read.
 * Save normalizes the state, enforces a 4,000,000-byte limit, writes a temp file and moves it over
 * the main file. Before the move, the old file goes to ".bak", or to a uniquely named recovery
 * copy when the last load was of an older schema or failed. ChatMessageView holds one displayed
 * message and raises change notifications when it is replaced in place.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Desktop;

/// <summary>
/// When the revolve specification is null it is left out of the written JSON.
/// </summary>
internal sealed record LocalChatEntry(string Role, string Content, string TaskId, DateTimeOffset At, string[]? Steps = null, long? ElapsedMilliseconds = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? RevolveSpecification = null);
internal sealed class ChatMessageView(string RoleLabel, string Content, string Metadata, bool CanReveal = false, string Process = "", bool CanConfirm = false, bool IsRunning = false, bool CanResume = false) : System.ComponentModel.INotifyPropertyChanged
{
    public string RoleLabel { get; private set; } = RoleLabel;
    public string Content { get; private set; } = Content;
    public string Metadata { get; private set; } = Metadata;
    public bool CanReveal { get; private set; } = CanReveal;
    public string Process { get; private set; } = Process;
    public bool CanConfirm { get; private set; } = CanConfirm;
    public bool IsRunning { get; private set; } = IsRunning;
    public bool CanResume { get; private set; } = CanResume;
    public bool IsProcessExpanded { get; set; }
    public bool HasProcess => !string.IsNullOrWhiteSpace(Process);
    /// <summary>
    /// Counts only non-blank lines of Process, so "a\n\nb" gives 2 steps.
    /// </summary>
    public string ProcessHeader => "执行过程 " + Process.Split('\n').Count(line => !string.IsNullOrWhiteSpace(line)) + " 步";
    /// <summary>
    /// Assistant messages are recognized only by this exact label.
    /// </summary>
    public bool IsAssistant => RoleLabel == "RENVATRO";
    public TaskActivityInfo? Activity { get; private set; }
    public void SetActivity(TaskActivityInfo? activity) { Activity = activity; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Activity))); }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Notifies only when the flag actually changes from true to false.
    /// </summary>
    public void ClearConfirmation() { if (!CanConfirm) return; CanConfirm = false; PropertyChanged?.Invoke(this, new(nameof(CanConfirm))); }
    public void Update(ChatMessageView next)
    {
        RoleLabel = next.RoleLabel;
        Content = next.Content;
        Metadata = next.Metadata;
        CanReveal = next.CanReveal;
        Process = next.Process;
        CanConfirm = next.CanConfirm;
        IsRunning = next.IsRunning;
        CanResume = next.CanResume;
        Activity = next.Activity;
        // A null property name tells WPF bindings that every property changed, so one event
        // refreshes the whole row after all fields, Activity included, are copied.
        PropertyChanged?.Invoke(this, new(null));
    }
}
internal sealed record ConversationHistoryItem(string Id, string Title, string UpdatedLabel);

internal sealed class LocalWorkspaceStore(string? path = null)
{
    /// <summary>
    /// A null path selects the per-user default location.
    /// </summary>
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "workspace-state.json");
    /// <summary>
    /// Set once a newer schema is seen and never cleared, so every later Save throws.
    /// </summary>
    private bool _readOnly;
    /// <summary>
    /// True after an older-schema or failed load, so the next successful Save keeps the old file as
    /// a recovery copy instead of overwriting ".bak".
    /// </summary>
    private bool _preserveOriginal;
    public string? Warning { get; private set; }
    public LocalWorkspaceState Load()
    {
        try
        {
            if (!File.Exists(_path)) return new();
            var state = Read(_path) ?? throw new InvalidDataException("历史文件缺少内容。");
            // Returns empty state without touching the file, so newer data on disk stays intact.
            if (state.SchemaVersion > 2)
            {
                _readOnly = true;
                Warning = "本地历史来自更高版本，本版本不会覆盖；请更新客户端。";
                return new();
            }
            // Schema 0 or 1 is upgraded by Normalize in memory, but the original file is kept on
            // first save.
            _preserveOriginal = state.SchemaVersion < 2;
            Normalize(state);
            return state;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            _preserveOriginal = true;
            Warning = "本地历史文件无法读取；原文件会保留恢复副本。";
            // A backup is used only if its schema is 2 or lower; otherwise, or if reading it
            // fails, empty state is returned with the warning kept.
            try { var backup = Read(_path + ".bak"); if (backup is not null && backup.SchemaVersion <= 2) { Normalize(backup); Warning += "已读取上一次备份。"; return backup; } }
            catch (Exception backupError) when (backupError is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
            return new();
        }
    }
    public void Save(LocalWorkspaceState state)
    {
        // Throws with the same warning text that Load set.
        if (_readOnly) throw new IOException(Warning);
        Normalize(state);
        var payload = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        // Measured on the serialized bytes before any disk write, so an oversized state leaves
        // existing files untouched.
        if (payload.Length > 4_000_000) throw new IOException("历史超过4MB，已保留现有文件；请清理不需要的对话。");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var next = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(next, payload);
            if (File.Exists(_path))
            {
                // A fresh GUID per copy means earlier recovery copies are never overwritten.
                if (_preserveOriginal) File.Copy(_path, _path + ".recovery-" + Guid.NewGuid().ToString("N") + ".json");
                else File.Copy(_path, _path + ".bak", true);
            }
            // The move runs only after the copy succeeds, and the flag resets only after the move,
            // so a failed copy keeps the recovery behaviour for the next try.
            File.Move(next, _path, true);
            _preserveOriginal = false;
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }
    private static LocalWorkspaceState? Read(string path)
    {
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 4_000_000) throw new InvalidDataException("历史文件过大。");
        return JsonSerializer.Deserialize<LocalWorkspaceState>(File.ReadAllText(path), JsonOptions);
    }
    private static void Normalize(LocalWorkspaceState state)
    {
        state.SchemaVersion = 2;
        state.Conversations ??= [];
        // Drops null or blank-id conversations and keeps the first entry per Id in input order. It
        // then keeps the 100 most recently updated, so 120 valid conversations become the 100
        // newest.
        state.Conversations = state.Conversations.Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Id)).DistinctBy(c => c.Id).OrderByDescending(c => c.UpdatedAt).Take(100).ToList();
        foreach (var c in state.Conversations)
        {
            c.Prompt ??= "";
            // Keeps only user and assistant messages with content. Content is cut to 8192
            // characters, steps to 512 each with null steps removed, and then only the last 40
            // messages stay, so 50 messages keep the last 40.
            c.Messages = (c.Messages ?? []).Where(m => m is { Role: "user" or "assistant", Content: not null }).Select(m => m with { Content = m.Content.Length > 8192 ? m.Content[..8192] : m.Content, Steps = m.Steps?.Where(s => s is not null).Select(s => s.Length > 512 ? s[..512] : s).ToArray() }).TakeLast(40).ToList();
        }
        // Any current id that does not parse as a GUID is replaced with a new one.
        if (!Guid.TryParse(state.CurrentConversationId, out _)) state.CurrentConversationId = Guid.NewGuid().ToString("N");
    }
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
internal sealed record MainWindowPlacement(double Left, double Top, double Width, double Height);
internal static class MainWindowPlacementStore
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "main-window-placement.json");
    internal static MainWindowPlacement? Load()
    {
        try
        {
            var placement = File.Exists(FilePath) ? JsonSerializer.Deserialize<MainWindowPlacement>(File.ReadAllText(FilePath)) : null;
            // Returns null unless all four values are finite and the size is at least 320 by 240;
            // read or parse errors also give null.
            return placement is not null
                && new[] { placement.Left, placement.Top, placement.Width, placement.Height }.All(double.IsFinite)
                && placement.Width >= 320 && placement.Height >= 240
                ? placement
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    internal static void Save(System.Windows.Window window)
    {
        // When maximized or minimized, RestoreBounds supplies the normal-state rectangle, so the
        // stored size is the restorable one.
        var bounds = window.WindowState == System.Windows.WindowState.Normal
            ? new System.Windows.Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        if (bounds.IsEmpty || !new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }.All(double.IsFinite)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new MainWindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
