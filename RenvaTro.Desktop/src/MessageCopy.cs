/*
 * Builds clipboard text for one message or a whole conversation and copies it, briefly showing a
 * check mark on the button.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace RenvaTro.Desktop;

internal static class MessageCopy
{
    internal static string FullText(string content, string process)
        => string.IsNullOrWhiteSpace(process) ? content : content + "\n\n执行过程\n" + process;

    /// <summary>
    /// Skips blank messages; each block is the label, an optional " · metadata", a newline, then
    /// content plus process, with a blank line between blocks.
    /// </summary>
    internal static string Conversation(IEnumerable<ChatMessageView> messages)
        => string.Join("\n\n", messages.Where(m => !string.IsNullOrWhiteSpace(m.Content))
            .Select(m => m.RoleLabel + (string.IsNullOrWhiteSpace(m.Metadata) ? "" : " · " + m.Metadata) + "\n" + FullText(m.Content, m.Process)));

    internal static async Task CopyAsync(Button button, string text, string tooltip = "复制完整消息")
    {
        // On clipboard failure only the tooltip changes, and the icon stays.
        try { Clipboard.SetText(text); }
        catch (ExternalException) { button.ToolTip = "复制未完成，请重试"; return; }
        var icon = button.Content;
        button.IsEnabled = false;
        button.Content = "✓";
        button.ToolTip = "已复制";
        // After 1.2 seconds the original icon, enabled state and the given tooltip are restored,
        // even if the wait throws.
        try { await Task.Delay(1200); }
        finally { button.Content = icon; button.IsEnabled = true; button.ToolTip = tooltip; }
    }
}
