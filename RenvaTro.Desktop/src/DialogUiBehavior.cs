/*
 * Closes a window on Escape, caught in the preview phase and marked handled so focused controls
 * never receive it.
 */
using System.Windows.Input;

namespace RenvaTro.Desktop;

/// <summary>Consistent, predictable keyboard behavior for modal forms and confirmations.</summary>
internal static class DialogUiBehavior {
 public static void CloseOnEscape(System.Windows.Window dialog) => dialog.PreviewKeyDown += (_, eventArgs) => { if (eventArgs.Key == Key.Escape) { eventArgs.Handled = true; dialog.Close(); } };
}
