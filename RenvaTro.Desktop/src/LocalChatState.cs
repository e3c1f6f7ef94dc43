/*
 * Mutable containers for the workspace state and per-conversation drafts, with defaults so a new
 * instance already has a fresh id, empty lists and a timestamp.
 */
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace RenvaTro.Desktop;

internal sealed class LocalWorkspaceState
{
    public string? ProjectFolderPath { get; set; }
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens.
    /// </summary>
    public string CurrentConversationId { get; set; } = Guid.NewGuid().ToString("N");
    public List<LocalConversationDraft> Conversations { get; set; } = [];
}

internal sealed class LocalConversationDraft
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ProjectFolderPath { get; set; }
    public string Prompt { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public List<LocalChatEntry> Messages { get; set; } = [];
}
