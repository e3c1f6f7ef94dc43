/*
 * Sets DWM attributes on a WPF window's native frame so it follows the app theme. Layered windows
 * only get DWM frame painting switched off. Opaque windows get corner rounding, immersive dark
 * mode, and caption, title-text and border colours read from the application's brush resources.
 * The dark flag and WindowState are read only when Apply is called, so the frame reflects them as
 * of the last call.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WpfApp = System.Windows.Application;

namespace RenvaTro.Desktop;

/// <summary>
/// Applies the shell theme to the native (DWM) window frame: corner rounding,
/// dark mode, and caption, text and border colours taken from the app's brushes.
/// </summary>
internal static class NativeWindowTheme
{
    /// <summary>
    /// Returns an HRESULT. Only the dark-mode call checks it; every other call ignores failure.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Switches the native frame with the theme. Colours are COLORREF: BGR order.
    /// </summary>
    internal static void Apply(Window window, bool dark)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            // No HWND yet, so leave the window untouched.
            return;
        }

        if (window.AllowsTransparency)
        {
            // A layered window draws its own chrome: disabling the non-client
            // rendering keeps DWM from painting its own frame and shadow on top.
            int ncRenderingDisabled = 1;
            DwmSetWindowAttribute(hwnd, 2 /* DWMWA_NCRENDERING_POLICY */, ref ncRenderingDisabled, 4);
            return;
        }

        // Opaque windows keep DWM non-client rendering so the frame attributes
        // below take effect.
        int ncRenderingEnabled = 2;
        DwmSetWindowAttribute(hwnd, 2, ref ncRenderingEnabled, 4);

        // Rounded corners, except while maximized.
        int corners = window.WindowState == WindowState.Maximized ? 1 : 2;
        DwmSetWindowAttribute(hwnd, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref corners, 4);

        int useDark = dark ? 1 : 0;
        // A negative HRESULT means attribute 20 was rejected, so the same flag is retried under
        // 19.
        if (DwmSetWindowAttribute(hwnd, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref useDark, 4) < 0)
        {
            DwmSetWindowAttribute(hwnd, 19 /* pre-20H1 Win10 constant */, ref useDark, 4);
        }

        // Each of these resources must be a SolidColorBrush, or the cast throws. Channels are
        // packed as a COLORREF with red in the low byte, so R=0x20, G=0x30, B=0x40 becomes
        // 0x00403020.
        Color frame = ((SolidColorBrush)WpfApp.Current.Resources["AppShellBrush"]).Color;
        int colorref = frame.R | (frame.G << 8) | (frame.B << 16);
        DwmSetWindowAttribute(hwnd, 35 /* DWMWA_CAPTION_COLOR */, ref colorref, 4);
        Color text = ((SolidColorBrush)WpfApp.Current.Resources["AppForegroundBrush"]).Color;
        int textColor = text.R | (text.G << 8) | (text.B << 16);
        DwmSetWindowAttribute(hwnd, 36 /* DWMWA_TEXT_COLOR */, ref textColor, 4);
        Color border = ((SolidColorBrush)WpfApp.Current.Resources["AppBorderBrush"]).Color;
        int borderColor = border.R | (border.G << 8) | (border.B << 16);
        DwmSetWindowAttribute(hwnd, 34 /* DWMWA_BORDER_COLOR */, ref borderColor, 4);
    }
}
