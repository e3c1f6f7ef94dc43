/*
 * Opens AutoCAD at startup when the "auto-open AutoCAD" preference is on. Nothing happens while an
 * acad process already runs. Otherwise the newest installed release is found through the
 * registry keys AutoCAD writes (CurVer under HKCU/HKLM, then AcadLocation of that product) and
 * acad.exe is started with RENVATRO_NEW_DRAWING naming the plug-in's GB template in the per-user
 * RenvaTro folder, so its StartupDrawing opens a new GB drawing. The returned text is a tray
 * notice, or null when nothing needs saying.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace RenvaTro.Desktop;

internal static class CadLauncher
{
    internal static string? OpenIfClosed()
    {
        var running = Process.GetProcessesByName("acad");
        foreach (var process in running) process.Dispose();
        if (running.Length > 0) return null;
        var path = FindAcad();
        if (path is null) return "未找到已安装的 AutoCAD，请手动打开。";
        try
        {
            using var started = Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)!,
                Environment = { ["RENVATRO_NEW_DRAWING"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "Templates", "RenvaTro-GB.dwt") } });
            return "正在打开 AutoCAD…";
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return "AutoCAD 启动失败：" + exception.Message;
        }
    }

    private static string? FindAcad()
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var root = hive.OpenSubKey(@"Software\Autodesk\AutoCAD");
                if (root?.GetValue("CurVer") is not string release) continue;
                using var releaseKey = root.OpenSubKey(release);
                var product = releaseKey?.GetValue("CurVer") as string;
                using var productKey = product is null ? null : Registry.LocalMachine.OpenSubKey($@"Software\Autodesk\AutoCAD\{release}\{product}");
                if (productKey?.GetValue("AcadLocation") is string location)
                {
                    var exe = Path.Combine(location, "acad.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return null;
    }
}
