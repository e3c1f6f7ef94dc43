/*
 * Keeps windows on screen. Attach runs for every window when it loads (App's class handler) and
 * fits it; FitToScreen shrinks a normal-state window to the work area of its monitor and moves it
 * back inside, so a placement saved on a monitor that is gone, or a side panel that widened the
 * window, never leaves part of it off screen. Maximized and minimized windows are left alone.
 */
using System.Windows;

namespace RenvaTro.Desktop;

internal static class WindowPresentation
{
    internal static void Attach(Window window) => FitToScreen(window);

    internal static void FitToScreen(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;
        var area = MiniBarWindow.CurrentWorkArea(window);
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) return;
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (width > area.Width) window.Width = width = Math.Max(window.MinWidth, area.Width);
        if (height > area.Height) window.Height = height = Math.Max(window.MinHeight, area.Height);
        // Before first placement Left and Top are NaN; WPF then places the window itself.
        if (!double.IsFinite(window.Left) || !double.IsFinite(window.Top)) return;
        window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - width));
        window.Top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
    }
}
